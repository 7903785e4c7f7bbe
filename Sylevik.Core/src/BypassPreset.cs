using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Sylevik.Core
{
    /// <summary>
    /// A ready-made set of sites the user can add to the bypass list with one click.
    /// </summary>
    public sealed class BypassPreset
    {
        public BypassPreset(string title, params string[] sites)
        {
            Title = title;
            Sites = new ReadOnlyCollection<string>(new List<string>(sites));
        }

        public string Title { get; private set; }

        public IList<string> Sites { get; private set; }
    }
}
