using System;

namespace Sylevik.Core
{
    /// <summary>
    /// A refusal or a failed call of the backend API. <see cref="StatusCode"/> is the HTTP status,
    /// or 0 when no HTTP answer came (DNS, connect, TLS, timeout; then the inner exception is the
    /// <see cref="System.Net.WebException"/>). <see cref="Code"/> is the server's <c>code</c> or
    /// <c>http_NNN</c>; the message is the server's <c>detail</c>.
    /// </summary>
    public class ApiException : Exception
    {
        public ApiException(int statusCode, string code, string detail)
            : this(statusCode, code, detail, null, 0, -1, null, null)
        {
        }

        public ApiException(int statusCode, string code, string detail, Exception inner)
            : this(statusCode, code, detail, inner, 0, -1, null, null)
        {
        }

        public ApiException(int statusCode, string code, string detail, Exception inner, int retryAfterSeconds)
            : this(statusCode, code, detail, inner, retryAfterSeconds, -1, null, null)
        {
        }

        public ApiException(int statusCode, string code, string detail, Exception inner, int retryAfterSeconds, int attemptsLeft)
            : this(statusCode, code, detail, inner, retryAfterSeconds, attemptsLeft, null, null)
        {
        }

        public ApiException(int statusCode, string code, string detail, int retryAfterSeconds)
            : this(statusCode, code, detail, null, retryAfterSeconds, -1, null, null)
        {
        }

        public ApiException(int statusCode, string code, string detail, int retryAfterSeconds, int attemptsLeft)
            : this(statusCode, code, detail, null, retryAfterSeconds, attemptsLeft, null, null)
        {
        }

        public ApiException(int statusCode, string code, string detail, int retryAfterSeconds, int attemptsLeft,
            string suggestion, string emailHint)
            : this(statusCode, code, detail, null, retryAfterSeconds, attemptsLeft, suggestion, emailHint)
        {
        }

        private ApiException(int statusCode, string code, string detail, Exception inner, int retryAfterSeconds,
            int attemptsLeft, string suggestion, string emailHint)
            : base(detail ?? string.Empty, inner)
        {
            StatusCode = statusCode;
            Code = code;
            RetryAfterSeconds = retryAfterSeconds;
            AttemptsLeft = attemptsLeft;
            Suggestion = suggestion;
            EmailHint = emailHint;
        }

        /// <summary>HTTP status; 0 when no HTTP answer came.</summary>
        public int StatusCode { get; }

        /// <summary>The server's error code, or <c>http_NNN</c>, or a client-side code such as <c>network_error</c>.</summary>
        public string Code { get; }

        /// <summary><c>context.retry_after_s</c>; 0 when not given.</summary>
        public int RetryAfterSeconds { get; }

        /// <summary><c>context.attempts_left</c>; -1 when the server did not say.</summary>
        public int AttemptsLeft { get; }

        /// <summary><c>context.suggestion</c>, e.g. a corrected e-mail address.</summary>
        public string Suggestion { get; }

        /// <summary>The masked e-mail of the account from the error context.</summary>
        public string EmailHint { get; }

        /// <summary>Why the session ended: only for 401 <c>invalid_token</c>.</summary>
        public SessionEndContext SessionEnd { get; set; }

        /// <summary>The code exactly as the server sent it; <c>null</c> when the body had none.</summary>
        public string ServerCode { get; set; }
    }
}
