using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Sylevik.Core
{
    /// <summary>
    /// One round of location pings (LocationPinger.Measure). Bypass rounds were measured around
    /// the running tunnel; they carry no adapter/direct counts.
    /// </summary>
    public sealed class PingRound
    {
        public PingRound(DateTime measuredUtc, bool bypassTunnel, List<CountryPing> countries)
            : this(measuredUtc, bypassTunnel, countries, null, null, 0)
        {
        }

        public PingRound(DateTime measuredUtc, bool bypassTunnel, List<CountryPing> countries,
            int? viaCard, int? viaDirect, int reResolved)
        {
            MeasuredUtc = measuredUtc;
            BypassTunnel = bypassTunnel;
            Countries = countries ?? new List<CountryPing>();
            ViaCard = viaCard;
            ViaDirect = viaDirect;
            ReResolved = reResolved < 0 ? 0 : reResolved;
        }

        public DateTime MeasuredUtc { get; private set; }

        public bool BypassTunnel { get; private set; }

        public List<CountryPing> Countries { get; private set; }

        public int? ViaCard { get; private set; }

        public int? ViaDirect { get; private set; }

        /// <summary>Nodes timed again on a second DNS opinion.</summary>
        public int ReResolved { get; private set; }

        /// <summary>The pings of a location, or null when it was not measured.</summary>
        public CountryPing this[string code]
        {
            get
            {
                string wanted = ServerLocations.NormalizeCode(code);
                foreach (CountryPing country in Countries)
                {
                    if (wanted != null && country.Code == wanted)
                    {
                        return country;
                    }
                }
                return null;
            }
        }

        /// <summary>The location's ping, or null when it was not measured or did not answer.</summary>
        public int? MsOf(string code)
        {
            CountryPing country = this[code];
            return country == null ? null : country.Ms;
        }

        /// <summary>
        /// The code with the lowest ping among the given ones; the earlier code wins a tie. Null
        /// when none of them was measured.
        /// </summary>
        public string FastestOf(List<string> codes)
        {
            string fastest = null;
            int best = int.MaxValue;
            if (codes == null)
            {
                return null;
            }
            foreach (string code in codes)
            {
                int? ms = MsOf(code);
                if (ms.HasValue && ms.Value < best)
                {
                    best = ms.Value;
                    fastest = ServerLocations.NormalizeCode(code);
                }
            }
            return fastest;
        }

        /// <summary>Number of node results a report would carry.</summary>
        public int ReportCount
        {
            get
            {
                int count = 0;
                foreach (CountryPing country in Countries)
                {
                    count += country.Nodes.Count;
                }
                return count;
            }
        }

        /// <summary>Log form: "de=38 nl=46 kz=timeout", one pair per location.</summary>
        public string Wire
        {
            get
            {
                StringBuilder line = new StringBuilder();
                foreach (CountryPing country in Countries)
                {
                    if (line.Length > 0)
                    {
                        line.Append(' ');
                    }
                    line.Append(country.Code).Append('=');
                    int? ms = country.Ms;
                    line.Append(ms.HasValue ? ms.Value.ToString(CultureInfo.InvariantCulture) : FailureWire(country));
                }
                return line.Length == 0 ? "none" : line.ToString();
            }
        }

        /// <summary>"path=card:N,direct:M"; null for bypass rounds, which have no counts.</summary>
        public string PathWire
        {
            get
            {
                if (!ViaCard.HasValue && !ViaDirect.HasValue)
                {
                    return null;
                }
                return "path=card:" + ViaCard.GetValueOrDefault().ToString(CultureInfo.InvariantCulture)
                    + ",direct:" + ViaDirect.GetValueOrDefault().ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>"redns=N" when nodes were re-resolved; null otherwise.</summary>
        public string ReDnsWire
        {
            get { return ReResolved > 0 ? "redns=" + ReResolved.ToString(CultureInfo.InvariantCulture) : null; }
        }

        /// <summary>
        /// Body of POST /app/v1/locations/pings:
        /// {"measuredAt":"…","vpn":false,"pings":[{"code":"de","host":"…","ms":38},{"code":"kz","host":"…","ms":null,"error":"timeout"}]}
        /// </summary>
        public string ToReportJson()
        {
            StringBuilder json = new StringBuilder("{\"measuredAt\":");
            json.Append(Json.Quote(MeasuredUtc.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)));
            json.Append(",\"vpn\":").Append(BypassTunnel ? "true" : "false");
            json.Append(",\"pings\":[");
            bool first = true;
            foreach (CountryPing country in Countries)
            {
                foreach (NodePing node in country.Nodes)
                {
                    if (!first)
                    {
                        json.Append(',');
                    }
                    first = false;
                    json.Append("{\"code\":").Append(Json.Quote(country.Code));
                    json.Append(",\"host\":").Append(Json.Quote(node.Host));
                    json.Append(",\"ms\":").Append(node.Ms.HasValue ? node.Ms.Value.ToString(CultureInfo.InvariantCulture) : "null");
                    if (!node.Ms.HasValue)
                    {
                        json.Append(",\"error\":").Append(Json.Quote(ErrorWire(node.Error)));
                    }
                    json.Append('}');
                }
            }
            json.Append("]}");
            return json.ToString();
        }

        private static string FailureWire(CountryPing country)
        {
            // The first node's reason names the failure; a location without nodes shows "-".
            return country.Nodes.Count == 0 ? "-" : ErrorWire(country.Nodes[0].Error);
        }

        private static string ErrorWire(PingError? error)
        {
            return error.GetValueOrDefault(PingError.Other).ToString().ToLowerInvariant();
        }
    }
}
