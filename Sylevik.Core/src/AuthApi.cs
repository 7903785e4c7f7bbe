using System;
using System.Collections.Generic;
using System.Globalization;

namespace Sylevik.Core
{
    /// <summary>
    /// Client of the account sign-in API (<c>/app/v1/auth/...</c>): sign-in by e-mail and password,
    /// registration of an e-mail on the current account with a mailed code, password recovery,
    /// and the e-mail check and claim of the payment form. Sign-in, verification and reset answer
    /// with the account state of <see cref="TrialApi.ReadAccountState"/>.
    /// </summary>
    public sealed class AuthApi
    {
        /// <summary>What is wrong with a typed e-mail address.</summary>
        public enum EmailProblem
        {
            /// <summary>Zero value: no problem.</summary>
            None,
            Empty,
            /// <summary>Letters outside ASCII (a Cyrillic "с" typed for "c" is the usual case).</summary>
            NonAscii,
            /// <summary>Not of the form name@domain.tld.</summary>
            Format,
            TooLong,
        }

        public const int MinPasswordLength = 8;
        public const int MaxEmailLength = 254;
        public const int CodeLength = 6;

        public string DeviceId { get => _call.DeviceId; set => _call.DeviceId = value; }

        private readonly ApiCall _call;
        // The token of the last Register, for VerifyEmail, and the address of the last Recover,
        // for ResetPassword: the form asks for the code on a later screen.
        private string _registerToken;
        private string _recoverEmail;

        public AuthApi(string baseUrl, string deviceId, string appTag, int timeoutMs = 20000)
        {
            _call = new ApiCall(baseUrl ?? TrialApi.DefaultBaseUrl, deviceId, appTag, timeoutMs);
        }

        /// <summary>Sign-in; the answer carries the new <c>clientToken</c> and the ended sessions.</summary>
        public AccountState Login(string email, string password, string deviceName, string os, string appVersion)
        {
            string body = "{\"email\":" + Json.Quote(NormalizeEmail(email))
                + ",\"password\":" + Json.Quote(password ?? string.Empty)
                + ",\"deviceName\":" + Json.Quote(deviceName ?? string.Empty)
                + ",\"os\":" + Json.Quote(os ?? string.Empty)
                + ",\"appVersion\":" + Json.Quote(appVersion ?? string.Empty) + "}";
            return ReadAccount(Execute("/app/v1/auth/login", body, null));
        }

        /// <summary>Binds an e-mail and password to the account of <paramref name="clientToken"/>; the
        /// server mails a code that <see cref="VerifyEmail"/> confirms.</summary>
        public void Register(string clientToken, string email, string password)
        {
            string body = "{\"email\":" + Json.Quote(NormalizeEmail(email))
                + ",\"password\":" + Json.Quote(password ?? string.Empty) + "}";
            Execute("/app/v1/auth/register", body, clientToken);
            _registerToken = clientToken;
        }

        /// <summary>Confirms the code of the last <see cref="Register"/>.</summary>
        public AccountState VerifyEmail(string code)
        {
            string body = "{\"code\":" + Json.Quote((code ?? string.Empty).Trim()) + "}";
            return ReadAccount(Execute("/app/v1/auth/verify", body, _registerToken));
        }

        /// <summary>Asks for a password-reset code; the server answers the same whether or not the address has an account.</summary>
        public void Recover(string email)
        {
            string normalized = NormalizeEmail(email);
            Execute("/app/v1/auth/recover", "{\"email\":" + Json.Quote(normalized) + "}", null);
            _recoverEmail = normalized;
        }

        /// <summary>Sets a new password with the code of the last <see cref="Recover"/>; other sessions end.</summary>
        public AccountState ResetPassword(string code, string password)
        {
            string body = "{\"email\":" + Json.Quote(_recoverEmail ?? string.Empty)
                + ",\"code\":" + Json.Quote((code ?? string.Empty).Trim())
                + ",\"password\":" + Json.Quote(password ?? string.Empty) + "}";
            return ReadAccount(Execute("/app/v1/auth/reset", body, null));
        }

        public EmailCheck CheckEmail(string clientToken, string email)
        {
            var obj = Json.ParseObject(Execute("/app/v1/auth/email/check", "{\"email\":" + Json.Quote(NormalizeEmail(email)) + "}", clientToken));
            string suggestion = Json.GetString(obj, "suggestion");
            return new EmailCheck
            {
                Deliverable = Json.GetBool(obj, "deliverable", false),
                Exists = Json.GetBool(obj, "exists", false),
                Mine = Json.GetBool(obj, "mine", false),
                Suggestion = string.IsNullOrWhiteSpace(suggestion) ? null : suggestion.Trim(),
            };
        }

        public EmailClaim ClaimEmail(string clientToken, string email)
        {
            var obj = Json.ParseObject(Execute("/app/v1/auth/email/claim", "{\"email\":" + Json.Quote(NormalizeEmail(email)) + "}", clientToken));
            return new EmailClaim { MailSent = Json.GetBool(obj, "mailSent", false) };
        }

        // ---- checks of typed values ----------------------------------------------------------

        /// <summary>Trimmed and lower-case; null gives an empty string.</summary>
        public static string NormalizeEmail(string email)
        {
            return (email ?? string.Empty).Trim().ToLowerInvariant();
        }

        public static EmailProblem CheckEmail(string email)
        {
            string value = NormalizeEmail(email);
            if (value.Length == 0) return EmailProblem.Empty;
            if (value.Length > MaxEmailLength) return EmailProblem.TooLong;
            foreach (char c in value)
            {
                if (c > 127) return EmailProblem.NonAscii;
            }
            int at = value.IndexOf('@');
            if (at <= 0 || at != value.LastIndexOf('@')) return EmailProblem.Format;
            string domain = value.Substring(at + 1);
            int dot = domain.LastIndexOf('.');
            if (dot <= 0 || dot >= domain.Length - 2 || domain.Contains("..")) return EmailProblem.Format;
            foreach (char c in value)
            {
                if (char.IsWhiteSpace(c) || char.IsControl(c)) return EmailProblem.Format;
            }
            return EmailProblem.None;
        }

        public static string EmailProblemText(EmailProblem problem)
        {
            switch (problem)
            {
                case EmailProblem.None: return string.Empty;
                case EmailProblem.Empty: return "Укажите почту";
                case EmailProblem.NonAscii: return "В адресе есть русские буквы — наберите его латиницей";
                case EmailProblem.TooLong: return "Слишком длинный адрес почты";
                default: return "Проверьте адрес почты: он должен быть вида name@example.com";
            }
        }

        public static bool IsValidPassword(string password)
        {
            return password != null && password.Length >= MinPasswordLength;
        }

        /// <summary>Digits only, at most <see cref="CodeLength"/> of them (the form also demands the full length).</summary>
        public static bool IsValidCode(string code)
        {
            if (string.IsNullOrEmpty(code) || code.Length > CodeLength) return false;
            foreach (char c in code)
            {
                if (c < '0' || c > '9') return false;
            }
            return true;
        }

        /// <summary>The text for a failed auth call.</summary>
        public static string ErrorMessage(Exception error)
        {
            var api = error as ApiException;
            // The new-account refusals, some raised on this computer with status 0, have texts
            // of their own.
            string own = NewAccountPolicy.TextFor(api == null ? null : api.Code);
            if (own != null) return own;
            if (api == null || api.StatusCode == 0)
                return SecureTransport.DescribeNetworkFailure("Нет соединения с сервером. Проверьте интернет.");
            switch (api.Code)
            {
                case "invalid_credentials": return "Неверная почта или пароль.";
                case "email_taken": return "Эта почта уже привязана к другому аккаунту. Войдите в него.";
                case "bad_email_domain":
                    return string.IsNullOrEmpty(api.Suggestion)
                        ? "На этот адрес не доходит почта. Проверьте его."
                        : "На этот адрес не доходит почта. Может быть, " + api.Suggestion + "?";
                case "bad_code":
                case "code_expired":
                    return api.AttemptsLeft > 0
                        ? "Неверный код. Осталось попыток: " + api.AttemptsLeft.ToString(CultureInfo.InvariantCulture) + "."
                        : "Неверный код. Запросите новый.";
                case "account_not_recoverable": return "Этот аккаунт нельзя восстановить по почте. Напишите в поддержку.";
                case "invalid_token": return "Сессия завершена. Войдите снова.";
            }
            if (api.StatusCode == 429 || api.Code == "rate_limited")
            {
                return api.RetryAfterSeconds > 0
                    ? "Слишком много попыток. Повторите через " + Math.Max(1, (api.RetryAfterSeconds + 59) / 60).ToString(CultureInfo.InvariantCulture) + " мин."
                    : "Слишком много попыток. Повторите позже.";
            }
            if (api.StatusCode >= 500) return "Сервер временно недоступен. Попробуйте позже.";
            return "Не получилось. Попробуйте ещё раз.";
        }

        // ---- transport -----------------------------------------------------------------------

        private static AccountState ReadAccount(string body)
        {
            var obj = Json.ParseObject(body);
            var account = TrialApi.ReadAccountState(obj);
            account.EndedSessions = EndedSessionsPolicy.Parse(obj);
            return account;
        }

        /// <summary>POSTs the JSON body with the repeat rule of <see cref="ApiRetry"/>; returns the answer text.</summary>
        private string Execute(string path, string jsonBody, string bearerToken)
        {
            return ApiRetry.Run(ApiRetry.Schedule("POST", path), () => ExecuteOnce(path, jsonBody, bearerToken));
        }

        private string ExecuteOnce(string path, string jsonBody, string bearerToken)
        {
            ApiCall.Answer answer = _call.Send("POST", path, jsonBody, bearerToken);
            if (!answer.Ok) throw TrialApi.ParseError(answer.Status, answer.Body);
            return answer.Body;
        }
    }
}
