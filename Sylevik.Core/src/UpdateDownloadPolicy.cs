using System;
using System.IO;
using System.Net;

namespace Sylevik.Core
{
    /// <summary>Which installer addresses are trusted, which download failures are tried again and
    /// how long to wait, and the texts of a failed write.</summary>
    public static class UpdateDownloadPolicy
    {
        /// <summary>Retries after the first failure; the fourth failure ends the download.</summary>
        public const int MaxRetries = 3;

        /// <summary>Only https on the default port, on the primary host or one of the backend's own hosts.</summary>
        public static bool IsTrustedDownloadUrl(string raw, string primaryBaseUrl, BackendEndpoints endpoints)
        {
            Uri uri;
            if (string.IsNullOrEmpty(raw) || !Uri.TryCreate(raw, UriKind.Absolute, out uri)) return false;
            if (uri.Scheme != Uri.UriSchemeHttps || !uri.IsDefaultPort || !string.IsNullOrEmpty(uri.UserInfo)) return false;
            Uri primary;
            if (Uri.TryCreate(primaryBaseUrl ?? string.Empty, UriKind.Absolute, out primary)
                && string.Equals(primary.Host, uri.Host, StringComparison.OrdinalIgnoreCase)) return true;
            if (endpoints != null && string.Equals(endpoints.ActiveHost, uri.Host, StringComparison.OrdinalIgnoreCase)) return true;
            return BackendEndpoints.IndexOf(uri.Host) >= 0;
        }

        /// <summary>Failures that another attempt may cure: no answer, a broken transfer, 408, 416, 429 and 5xx.
        /// A 404 is not one: the manifest is stale and is read again instead.</summary>
        public static bool IsRetryableTransport(Exception ex)
        {
            if (ex is IOException) return true;
            WebException web = ex as WebException;
            if (web == null) return false;
            HttpStatusCode? status = StatusOf(web);
            if (!status.HasValue) return true;
            int code = (int)status.Value;
            return code == 408 || code == 416 || code == 429 || code >= 500;
        }

        public static HttpStatusCode? StatusOf(Exception ex)
        {
            WebException web = ex as WebException;
            HttpWebResponse response = web == null ? null : web.Response as HttpWebResponse;
            return response == null ? (HttpStatusCode?)null : response.StatusCode;
        }

        public static bool ShouldRetry(int failures, HttpStatusCode? status)
        {
            return failures <= MaxRetries;
        }

        /// <summary>2, 4, then 8 seconds.</summary>
        public static int RetryDelayMs(int failures)
        {
            int n = Math.Max(1, Math.Min(failures, 4));
            return 1000 << n;
        }

        /// <summary>The file the manifest promised is gone (404): read the manifest again.</summary>
        public static bool ShouldRefreshManifest(HttpStatusCode? status)
        {
            return status.HasValue && status.Value == HttpStatusCode.NotFound;
        }

        /// <summary>The installer could not be written; what helps depends on whether the program runs elevated.</summary>
        public static string WriteDeniedText(bool? elevated)
        {
            if (elevated == true)
                return "Нет доступа к папке программы даже с правами администратора — возможно, её держит антивирус. Скачайте установщик с сайта sylevik.example.";
            if (elevated == false)
                return "Нет прав на запись в папку программы. Запустите Sylevik от имени администратора и повторите обновление.";
            return "Нет доступа к папке программы. Запустите Sylevik от имени администратора или скачайте установщик с сайта sylevik.example.";
        }
    }
}
