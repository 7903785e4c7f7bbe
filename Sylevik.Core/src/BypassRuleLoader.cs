using System.Collections.Generic;

namespace Sylevik.Core
{
    /// <summary>
    /// The rules a connect attempt loaded (own rules composed with the server list). The attempt
    /// keeps them in a Loaded so that every step of it uses the same rules.
    /// </summary>
    public static class BypassRuleLoader
    {
        public sealed class Loaded
        {
            public Loaded(BypassRules rules)
            {
                Rules = rules ?? BypassRules.Default;
            }

            public BypassRules Rules { get; private set; }

            public IList<string> ActiveServerApps
            {
                get { return Rules.ActiveServerApps; }
            }

            public static implicit operator Loaded(BypassRules rules)
            {
                return rules == null ? null : new Loaded(rules);
            }

            public static implicit operator BypassRules(Loaded loaded)
            {
                return loaded == null ? null : loaded.Rules;
            }
        }
    }
}
