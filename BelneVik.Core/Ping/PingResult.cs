namespace BelneVik.Core.Ping;

/// <summary>Состояние «пинга» узла.</summary>
public abstract record PingResult
{
    /// <summary>Проверка узла идёт.</summary>
    public sealed record Probing : PingResult
    {
        /// <summary>
        /// A record with no fields compares equal to any other Probing, so this shared instance
        /// only avoids allocations.
        /// </summary>
        public static readonly Probing Instance = new();
    }
    /// <summary>Задержка получена, в миллисекундах.</summary>
    public sealed record Ok(int LatencyMs) : PingResult;

    /// <summary>UDP‑пакет ушёл без ошибки, но ответа за таймаут не было —
    /// узел считается доступным, задержка неизвестна.
    /// </summary>
    public sealed record QuicReachable : PingResult
    {
        /// <summary>
        /// Like Probing, this type has no fields, so one shared instance is enough.
        /// </summary>
        public static readonly QuicReachable Instance = new();
    }

    /// <summary>Проверка не удалась; `Reason` — причина.
    /// </summary>
    public sealed record Failed(string Reason) : PingResult;
}
