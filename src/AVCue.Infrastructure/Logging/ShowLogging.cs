/*
 * Builds a logger factory whose single provider is a FileLoggerProvider made from the given path,
 * dropping messages below the chosen minimum level.
 */
using Microsoft.Extensions.Logging;

namespace AVCue.Infrastructure.Logging;

public static class ShowLogging
{
    public static ILoggerFactory Create(
        string logFilePath,
        LogLevel minimum = LogLevel.Information)
    {
        // A blank path throws here, before any provider is created.
        ArgumentException.ThrowIfNullOrWhiteSpace(logFilePath);

        var provider = new FileLoggerProvider(logFilePath);
        return LoggerFactory.Create(builder =>
        {
            builder.SetMinimumLevel(minimum);
            builder.AddProvider(provider);
        });
    }
}
