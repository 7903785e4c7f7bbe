using System;
using System.Collections.Generic;

namespace Sylevik.Core
{
    /// <summary>The local check of a quest report before it is sent, and the texts of field errors.</summary>
    public static class QuestReport
    {
        public const string Required = "required";
        public const string TooLong = "too_long";
        public const string BadUrl = "bad_url";

        /// <summary>The error code per field key; empty when the report may be sent. Values are
        /// checked as they will be sent (the caller trims them).</summary>
        public static Dictionary<string, string> Check(List<QuestField> fields, Dictionary<string, string> values)
        {
            Dictionary<string, string> errors = new Dictionary<string, string>(StringComparer.Ordinal);
            if (fields == null) return errors;
            foreach (QuestField field in fields)
            {
                if (field == null || string.IsNullOrEmpty(field.Key)) continue;
                string value;
                if (values == null || !values.TryGetValue(field.Key, out value)) value = string.Empty;
                value = value ?? string.Empty;
                if (value.Length == 0)
                {
                    if (field.Required) errors[field.Key] = Required;
                    continue;
                }
                if (field.MaxLen > 0 && value.Length > field.MaxLen) errors[field.Key] = TooLong;
                else if (field.Kind == QuestFieldKind.Url && !QuestCampaign.IsWebUrl(value)) errors[field.Key] = BadUrl;
            }
            return errors;
        }

        /// <summary>The text under a field. A code of the local check gets its sentence; the service
        /// sends its own sentence, which is shown as it is.</summary>
        public static string ErrorText(string code)
        {
            switch (code)
            {
                case Required: return "Заполните это поле";
                case TooLong: return "Слишком длинно — сократите текст";
                case BadUrl: return "Нужна ссылка вида https://…";
            }
            if (string.IsNullOrWhiteSpace(code)) return "Проверьте это поле";
            // A bare code of the service (snake_case, no spaces) is no sentence for people.
            return code.IndexOf(' ') >= 0 ? code.Trim() : "Проверьте это поле";
        }
    }
}
