using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Sylevik.Core
{
    /// <summary>Links split into those a configuration can be built for and descriptions of
    /// those that were dropped.
    /// </summary>
    public sealed class BuildableLinkSet
    {
        public BuildableLinkSet(IList<VlessLink> links, IList<string> dropped)
        {
            // Null lists become empty, so Links and Dropped are never null. The collections are
            // read-only views of the lists passed in, not copies.
            Links = new ReadOnlyCollection<VlessLink>(links ?? new List<VlessLink>());
            Dropped = new ReadOnlyCollection<string>(dropped ?? new List<string>());
        }

        /// <summary>Links a configuration can be built for.
        /// </summary>
        public IList<VlessLink> Links { get; private set; }

        /// <summary>Descriptions of the links that were dropped.
        /// </summary>
        public IList<string> Dropped { get; private set; }

        public bool AnyDropped { get { return Dropped.Count > 0; } }

        /// <summary>The dropped descriptions joined with commas.</summary>
        public string Summary
        {
            get
            {
                // Gives an empty string when nothing was dropped; entries are separated by a comma
                // with no space.
                string[] parts = new string[Dropped.Count];
                Dropped.CopyTo(parts, 0);
                return string.Join(",", parts);
            }
        }
    }
}
