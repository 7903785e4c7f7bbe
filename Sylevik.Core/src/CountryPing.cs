using System.Collections.Generic;

namespace Sylevik.Core
{
    /// <summary>
    /// The pings of one location's nodes. The location's ping is its fastest node.
    /// </summary>
    public sealed class CountryPing
    {
        public CountryPing(string code, List<NodePing> nodes)
        {
            Code = ServerLocations.NormalizeCode(code);
            Nodes = new List<NodePing>();
            if (nodes != null)
            {
                foreach (NodePing node in nodes)
                {
                    if (node != null)
                    {
                        Nodes.Add(node);
                    }
                }
            }
        }

        public string Code { get; private set; }

        public List<NodePing> Nodes { get; private set; }

        /// <summary>The fastest node's time; null when no node answered.</summary>
        public int? Ms
        {
            get
            {
                int? best = null;
                foreach (NodePing node in Nodes)
                {
                    if (node.Ms.HasValue && (!best.HasValue || node.Ms.Value < best.Value))
                    {
                        best = node.Ms;
                    }
                }
                return best;
            }
        }

        /// <summary>Nodes were timed and none answered.</summary>
        public bool Unreachable
        {
            get { return Nodes.Count > 0 && !Ms.HasValue; }
        }
    }
}
