namespace Sylevik.Core
{
    /// <summary>The outcome of one account refresh (<see cref="TrialApi.TryGetMe"/>).</summary>
    public sealed class MeRefresh
    {
        public MeRefreshKind Kind { get; set; }

        /// <summary>The account; only with <see cref="MeRefreshKind.Ok"/>.</summary>
        public AccountState Account { get; set; }

        /// <summary>The refusal behind a failed kind; null for an unreadable answer.</summary>
        public ApiException Error { get; set; }
    }
}
