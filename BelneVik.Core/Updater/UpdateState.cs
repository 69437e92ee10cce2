namespace BelneVik.Core.Updater;

/// <summary>
/// Represents the result of an update check: unknown, up to date, an optional update
/// or a required update.
/// </summary>
public abstract record UpdateState
{
    /// <summary>
    /// Only derived types can call this constructor; outside code never instantiates UpdateState
    /// directly.
    /// </summary>
    protected UpdateState() { }

    public sealed record Unknown : UpdateState
    {
        /// <summary>
        /// The private constructor blocks new, but record equality still makes every Unknown equal
        /// Instance.
        /// </summary>
        public static readonly Unknown Instance = new();
        private Unknown() { }
    }

    public sealed record UpToDate : UpdateState
    {
        public static readonly UpToDate Instance = new();
        private UpToDate() { }
    }

    /// <summary>
    /// Available and Required carry the same fields, so only the type tells them apart.
    /// </summary>
    public sealed record Available(string Latest, string UpdateUrl, string Sha256)
        : UpdateState
    {
    }

    public sealed record Required(string Latest, string UpdateUrl, string Sha256)
        : UpdateState
    {
    }
}
