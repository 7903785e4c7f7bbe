using System.Collections.Generic;

namespace Sylevik.Core
{
    /// <summary>
    /// One country of the location catalog (GET /app/v1/locations).
    /// </summary>
    public sealed class ServerLocation
    {
        public ServerLocation(string code, string nameRu, string cityRu, LocationStatus status,
            LocationLoad load, bool selectable, List<LocationNode> nodes)
        {
            Code = code;
            NameRu = nameRu;
            CityRu = cityRu;
            Status = status;
            Load = load;
            // A location that is down can't be chosen, whatever the server says.
            Selectable = selectable && status != LocationStatus.Down;
            Nodes = nodes ?? new List<LocationNode>();
        }

        public string Code { get; private set; }

        public string NameRu { get; private set; }

        /// <summary>Null when the catalog names no city; the picker then shows the load.</summary>
        public string CityRu { get; set; }

        public LocationStatus Status { get; private set; }

        public LocationLoad Load { get; private set; }

        public bool Selectable { get; private set; }

        public List<LocationNode> Nodes { get; private set; }
    }
}
