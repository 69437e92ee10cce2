using BelneVik.Core.Diag;
using Microsoft.Extensions.Logging;

namespace BelneVik.Service.Diag;

/// <summary>
/// Tiny <see cref="ILoggerProvider"/> that pipes every ILogger message from
/// the Service process into the shared <c>service</c> log through
/// <c>FileLog.Write</c>. We do NOT use Microsoft.Extensions.Logging.File (extra
/// NuGet package + opinionated formatting); this is a one-screen implementation.
/// </summary>
public sealed class FileLoggerProvider : ILoggerProvider
{
    /// <summary>
    /// A new logger is made for every call. All of them write to the same "service" log.
    /// </summary>
    public ILogger CreateLogger(string categoryName) => new FileLogger(categoryName);

    public void Dispose() { /* nothing per-provider to release */ }

    private sealed class FileLogger : ILogger
    {
        private readonly string _category;

        public FileLogger(string category)
        {
            // Strip namespaces down to the last segment.
            var lastDot = category.LastIndexOf('.');
            // Example: "BelneVik.Service.Ipc.RpcDispatcher" is written as "RpcDispatcher".
            _category = lastDot >= 0 ? category[(lastDot + 1)..] : category;
        }

        /// <summary>
        /// Scopes are accepted but their state never appears in the output.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => NullScope.Instance;

        /// <summary>
        /// Trace is always dropped here, whatever filters the host configures.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Debug;

        public void Log<TState>(
            LogLevel logLevel,
            EventId eventId,
            TState state,
            Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            var msg = formatter(state, exception);
            FileLog.Write("service", ShortLevel(logLevel), $"{_category}: {msg}");
            // The exception text may appear twice: once through the formatter message and once in
            // full through FileLog.Exception.
            if (exception is not null) FileLog.Exception("service", _category, exception);
        }

        /// <summary>
        /// Unmapped values such as LogLevel.None are labelled INFO.
        /// </summary>
        private static string ShortLevel(LogLevel l) => l switch
        {
            LogLevel.Trace => "TRACE",
            LogLevel.Debug => "DEBUG",
            LogLevel.Information => "INFO",
            LogLevel.Warning => "WARN",
            LogLevel.Error => "ERROR",
            LogLevel.Critical => "CRIT",
            _ => "INFO",
        };

        private sealed class NullScope : IDisposable
        {
            public static readonly NullScope Instance = new();
            public void Dispose() { }
        }
    }
}
