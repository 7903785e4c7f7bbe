namespace Sylevik.Core
{
    /// <summary>
    /// A request for a country that the catalog lacks, as the request form fills it in
    /// (POST /app/v1/locations/request).
    /// </summary>
    public sealed class LocationRequest
    {
        public const int MaxCountryLength = 64;
        public const int MaxReasonLength = 500;

        /// <summary>The country as typed.</summary>
        public string Country { get; set; }

        /// <summary>Code recognised from the typed name; null when unknown.</summary>
        public string Code { get; set; }

        /// <summary>The chosen reason; null until one is picked.</summary>
        public LocationReasonKind? Kind { get; set; }

        /// <summary>Free text; required only for LocationReasonKind.Other.</summary>
        public string Reason { get; set; }

        public string CountryTrimmed
        {
            get { return (Country ?? string.Empty).Trim(); }
        }

        private string ReasonTrimmed
        {
            get { return (Reason ?? string.Empty).Trim(); }
        }

        /// <summary>The first thing that stops sending, in the order the form shows them.</summary>
        public LocationRequestProblem Problem
        {
            get
            {
                string country = CountryTrimmed;
                if (country.Length == 0)
                {
                    return LocationRequestProblem.NoCountry;
                }
                if (country.Length > MaxCountryLength)
                {
                    return LocationRequestProblem.CountryTooLong;
                }
                if (Kind == null)
                {
                    return LocationRequestProblem.NoReason;
                }
                string reason = ReasonTrimmed;
                if (Kind.Value == LocationReasonKind.Other && reason.Length == 0)
                {
                    return LocationRequestProblem.NoReasonText;
                }
                if (reason.Length > MaxReasonLength)
                {
                    return LocationRequestProblem.ReasonTooLong;
                }
                return LocationRequestProblem.None;
            }
        }

        /// <summary>The wire and log name of a reason kind.</summary>
        public static string Wire(LocationReasonKind kind)
        {
            switch (kind)
            {
                case LocationReasonKind.Games: return "games";
                case LocationReasonKind.Service: return "service";
                case LocationReasonKind.Speed: return "speed";
                case LocationReasonKind.Work: return "work";
                default: return "other";
            }
        }
    }
}
