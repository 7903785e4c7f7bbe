using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Sylevik.Core
{
    /// <summary>
    /// Remembers which telemetry owner (account scope) a client token belongs to, so a start with a
    /// stored token can bind its diagnostics lane before the account is confirmed online. The
    /// file holds a hash of the token, never the token.
    /// </summary>
    public sealed class TelemetryOwnerCache
    {
        private const string AccountPrefix = "account:";
        private readonly string _path;

        public TelemetryOwnerCache(string path)
        {
            _path = path;
        }

        /// <summary>The owner scope of an account; null without an account id.</summary>
        public static string AccountScope(string accountId)
        {
            if (string.IsNullOrWhiteSpace(accountId)) return null;
            return AccountPrefix + accountId.Trim();
        }

        /// <summary>The cached owner of this token; null when none is cached for it or the file is unreadable.</summary>
        public string Load(string token)
        {
            if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(_path)) return null;
            try
            {
                if (!File.Exists(_path)) return null;
                Dictionary<string, object> obj = Json.ParseObject(File.ReadAllText(_path, Encoding.UTF8));
                if (Json.GetInt(obj, "schema", 0) != 1) return null;
                if (!string.Equals(Json.GetString(obj, "token"), DeviceId.Hash(token), StringComparison.Ordinal)) return null;
                string scope = Json.GetString(obj, "owner");
                return scope != null && scope.StartsWith(AccountPrefix, StringComparison.Ordinal) ? scope : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public bool Save(string token, string ownerScope)
        {
            if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(ownerScope) || string.IsNullOrEmpty(_path)) return false;
            try
            {
                string dir = Path.GetDirectoryName(_path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                string text = "{\"schema\":1,\"token\":" + Json.Quote(DeviceId.Hash(token))
                    + ",\"owner\":" + Json.Quote(ownerScope) + "}";
                AtomicFile.WriteAllText(_path, text, new UTF8Encoding(false));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
