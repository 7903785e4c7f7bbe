using System;

namespace Sylevik.Core
{
    /// <summary>Where a promo tile, button or inline link leads: a screen of the program or a web address.</summary>
    public sealed class PromoLink
    {
        /// <summary>A checked http(s) address; null for a screen link.</summary>
        public string Url { get; set; }

        /// <summary>The program's screen; null for a web link.</summary>
        public PromoScreen? Screen { get; set; }

        /// <summary>The host of <see cref="Url"/> as shown under the link ("opens sylevik.ru"); null for a screen.</summary>
        public string Host
        {
            get
            {
                Uri uri;
                if (Screen != null || string.IsNullOrEmpty(Url) || !Uri.TryCreate(Url, UriKind.Absolute, out uri)) return null;
                return uri.Host;
            }
        }

        /// <summary>The link leaves the program for the browser.</summary>
        public bool External
        {
            get { return Screen == null && !string.IsNullOrEmpty(Url); }
        }
    }
}
