namespace Sylevik.Core
{
    // How loaded a location is.
    public enum LocationLoad
    {
        /// <summary>
        /// Zero value; values rise from None 0 to High 3 with load.
        /// </summary>
        None,
        Low,
        Mid,
        High
    }
}
