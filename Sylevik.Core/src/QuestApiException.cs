using System;
using System.Collections.Generic;

namespace Sylevik.Core
{
    /// <summary>The quest service refused a request: the HTTP status, the error code and, for a
    /// refused report, the text per field key (<c>context.fields</c>).</summary>
    public sealed class QuestApiException : Exception
    {
        public QuestApiException(int status, string code, string detail, Dictionary<string, string> fields)
            : base(string.IsNullOrEmpty(detail) ? code : detail)
        {
            Status = status;
            Code = code;
            Fields = fields;
        }

        public int Status { get; private set; }
        public string Code { get; private set; }

        /// <summary>Null unless the service named fields.</summary>
        public Dictionary<string, string> Fields { get; private set; }
    }
}
