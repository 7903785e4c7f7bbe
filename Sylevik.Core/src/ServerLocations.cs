using System;
using System.Collections.Generic;

namespace Sylevik.Core
{
    /// <summary>
    /// Location codes, node hosts and the catalog body of GET /app/v1/locations.
    /// </summary>
    public static class ServerLocations
    {
        /// <summary>The wire value of "no country chosen".</summary>
        public const string Auto = "auto";

        private const int MaxCodeLength = 16;

        /// <summary>
        /// Lower-case code of letters, digits and '-', or null for empty, unreadable and "auto".
        /// Null is the Auto choice everywhere.
        /// </summary>
        public static string NormalizeCode(string code)
        {
            if (code == null)
            {
                return null;
            }
            string c = code.Trim().ToLowerInvariant();
            if (c.Length < 2 || c.Length > MaxCodeLength || c == Auto)
            {
                return null;
            }
            foreach (char ch in c)
            {
                if (!((ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9') || ch == '-'))
                {
                    return null;
                }
            }
            return c;
        }

        /// <summary>The value sent with the subscription request: a code, or "auto".</summary>
        public static string HeaderValue(string choice)
        {
            return NormalizeCode(choice) ?? Auto;
        }

        /// <summary>Trimmed, lower case, without a trailing dot; null when nothing is left.</summary>
        public static string NormalizeNodeHost(string host)
        {
            if (host == null)
            {
                return null;
            }
            string h = host.Trim().TrimEnd('.').ToLowerInvariant();
            return h.Length == 0 ? null : h;
        }

        /// <summary>
        /// Parses the catalog body. Null when the body is empty, is not JSON or has no locations
        /// array. Rows without a usable code are skipped; a row without a name takes the name
        /// from LocationCountryNames.
        /// </summary>
        public static LocationsCatalog ParseCatalog(string body)
        {
            if (string.IsNullOrEmpty(body))
            {
                return null;
            }
            Dictionary<string, object> root;
            try
            {
                root = Json.Parse(body) as Dictionary<string, object>;
            }
            catch (Exception)
            {
                return null;
            }
            object node;
            List<object> rows = root != null && root.TryGetValue("locations", out node) ? node as List<object> : null;
            if (rows == null)
            {
                return null;
            }
            List<ServerLocation> locations = new List<ServerLocation>();
            foreach (object item in rows)
            {
                ServerLocation location = ParseLocation(item as Dictionary<string, object>);
                if (location != null)
                {
                    locations.Add(location);
                }
            }
            Dictionary<string, object> request = Json.GetObject(root, "request");
            bool requestEnabled = request != null
                ? Json.GetBool(request, "enabled", false)
                : Json.GetBool(root, "requestEnabled", false);
            return new LocationsCatalog(locations, requestEnabled);
        }

        private static ServerLocation ParseLocation(Dictionary<string, object> row)
        {
            if (row == null)
            {
                return null;
            }
            string code = NormalizeCode(Json.GetString(row, "code"));
            if (code == null)
            {
                return null;
            }
            string name = Localized(row, "name", "nameRu") ?? LocationCountryNames.NameOf(code) ?? code.ToUpperInvariant();
            string city = Localized(row, "city", "cityRu");
            List<LocationNode> nodes = new List<LocationNode>();
            object value;
            List<object> rawNodes = row.TryGetValue("nodes", out value) ? value as List<object> : null;
            if (rawNodes != null)
            {
                foreach (object n in rawNodes)
                {
                    Dictionary<string, object> entry = n as Dictionary<string, object>;
                    if (entry == null)
                    {
                        continue;
                    }
                    string host = NormalizeNodeHost(Json.GetString(entry, "host"));
                    int port = Json.GetInt(entry, "port", 443);
                    // A node that can't be dialled is left out rather than pinged on a bad port.
                    if (host == null || port <= 0 || port > 65535)
                    {
                        continue;
                    }
                    nodes.Add(new LocationNode(host, port));
                }
            }
            return new ServerLocation(code, name, city, ParseStatus(Json.GetString(row, "status")),
                ParseLoad(Json.GetString(row, "load")), Json.GetBool(row, "selectable", true), nodes);
        }

        /// <summary>
        /// Reads {"name":{"ru":"…"}} or the flat {"nameRu":"…"}; blank gives null.
        /// </summary>
        private static string Localized(Dictionary<string, object> row, string key, string flatKey)
        {
            Dictionary<string, object> texts = Json.GetObject(row, key);
            string text = texts != null ? Json.GetString(texts, "ru") : Json.GetString(row, flatKey);
            if (text == null && texts == null)
            {
                text = Json.GetString(row, key);
            }
            text = text == null ? null : text.Trim();
            return string.IsNullOrEmpty(text) ? null : text;
        }

        private static LocationStatus ParseStatus(string status)
        {
            switch ((status ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "busy": return LocationStatus.Busy;
                case "down": return LocationStatus.Down;
                // A missing or unknown status reads as ok, the enum's zero value.
                default: return LocationStatus.Ok;
            }
        }

        private static LocationLoad ParseLoad(string load)
        {
            switch ((load ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "low": return LocationLoad.Low;
                case "mid": return LocationLoad.Mid;
                case "high": return LocationLoad.High;
                default: return LocationLoad.None;
            }
        }
    }
}
