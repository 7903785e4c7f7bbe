using System.Collections.Generic;

namespace Sylevik.Core
{
    /// <summary>
    /// The parsed location catalog. Built by ServerLocations.ParseCatalog; Empty stands for "no
    /// catalog", which hides the location button.
    /// </summary>
    public sealed class LocationsCatalog
    {
        public static readonly LocationsCatalog Empty = new LocationsCatalog(new List<ServerLocation>(), false);

        public LocationsCatalog(List<ServerLocation> locations, bool requestEnabled)
        {
            Locations = locations ?? new List<ServerLocation>();
            RequestEnabled = requestEnabled;
        }

        public List<ServerLocation> Locations { get; private set; }

        /// <summary>The server accepts requests for new countries.</summary>
        public bool RequestEnabled { get; private set; }

        public bool IsEmpty
        {
            get { return Locations.Count == 0; }
        }

        /// <summary>Some location lists a node, so there is something to ping.</summary>
        public bool HasNodes
        {
            get
            {
                foreach (ServerLocation location in Locations)
                {
                    if (location.Nodes.Count > 0)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>The first location with this code, or null (also for Auto).</summary>
        public ServerLocation ByCode(string code)
        {
            string wanted = ServerLocations.NormalizeCode(code);
            if (wanted == null)
            {
                return null;
            }
            foreach (ServerLocation location in Locations)
            {
                if (location.Code == wanted)
                {
                    return location;
                }
            }
            return null;
        }

        /// <summary>The code of the location that lists this node host, or null.</summary>
        public string CountryOfHost(string host)
        {
            string wanted = ServerLocations.NormalizeNodeHost(host);
            if (wanted == null)
            {
                return null;
            }
            foreach (ServerLocation location in Locations)
            {
                foreach (LocationNode node in location.Nodes)
                {
                    if (node.Host == wanted)
                    {
                        return location.Code;
                    }
                }
            }
            return null;
        }
    }
}
