namespace Sylevik.Core
{
    // How a location is doing.
    public enum LocationStatus
    {
        /// <summary>
        /// Zero value: an unset status reads as Ok.
        /// </summary>
        Ok,
        Busy,
        Down
    }

    /// <summary>
    /// None is the zero value, so an unset alignment reads as None.
    /// </summary>
    public enum QuestAlign
    {
        None,
        Left,
        Center
    }

    public enum QuestAnim
    {
        None,
        Pulse,
        Glow,
        Shine
    }

    public enum QuestAnimSpeed
    {
        /// <summary>
        /// Zero value: an unset speed reads as Slow, not Normal.
        /// </summary>
        Slow,
        Normal,
        Fast
    }

    public enum QuestBadgeKind
    {
        None,
        Dot,
        Fresh
    }

    public enum QuestCtaKind
    {
        /// <summary>
        /// Zero value: an unset CTA kind reads as Filled.
        /// </summary>
        Filled,
        Tonal,
        Outlined
    }

    public enum QuestCtaSize
    {
        /// <summary>
        /// Zero value: an unset CTA size reads as Md.
        /// </summary>
        Md,
        Lg
    }

    // What kind of answer a quest field takes.
    public enum QuestFieldKind
    {
        Url,
        Text,
        Multiline
    }

    // Where the visitor stands with a quest.
    public enum QuestState
    {
        /// <summary>
        /// Zero value: an unset quest state reads as Available.
        /// </summary>
        Available,
        Started,
        Submitted,
        Approved,
        Rejected,
        Unknown
    }

    // Whether a quest is running.
    public enum QuestStatus
    {
        /// <summary>
        /// Zero value: an unset status reads as Active.
        /// </summary>
        Active,
        Paused,
        Ended
    }

    public enum QuestTextSize
    {
        None,
        Sm,
        Md,
        Lg,
        Xl
    }

    public enum QuestWeight
    {
        None,
        Normal,
        Medium,
        Bold
    }
}
