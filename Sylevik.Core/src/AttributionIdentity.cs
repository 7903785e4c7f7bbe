using System;
using System.Collections.Generic;

namespace Sylevik.Core
{
    /// <summary>
    /// The install identity of attribution: a random install id and, for an ad install, the
    /// install token handed over by the installer. Stored once in install.json.
    /// </summary>
    public sealed class AttributionIdentity
    {
        public AttributionIdentity(string installId, string installToken)
        {
            if (!AttributionFormat.IsUuidV4(installId))
                throw new FormatException("invalid attribution install_id");
            // Lowercase, so ordinal comparisons with stored markers match.
            InstallId = installId.ToLowerInvariant();
            // An empty token is the organic case, the same as none.
            InstallToken = string.IsNullOrEmpty(installToken) ? null : installToken;
        }

        public string InstallId { get; private set; }
        public string InstallToken { get; private set; }

        // Reads the stored form written by ToStoredJson; anything else throws FormatException.
        public static AttributionIdentity FromJson(Dictionary<string, object> json)
        {
            if (json == null || Json.GetInt(json, "schema", 0) != 1)
                throw new FormatException("invalid attribution identity");
            object token;
            if (json.TryGetValue("install_token", out token) && token != null && !(token is string))
                throw new FormatException("invalid attribution install_token");
            return new AttributionIdentity(Json.GetString(json, "install_id"), token as string);
        }

        public string ToStoredJson()
        {
            return "{\"schema\":1,\"install_id\":" + Json.Quote(InstallId)
                + ",\"install_token\":" + Json.Quote(InstallToken) + "}";
        }
    }
}
