/*
 * A small logging interface with region-tagged child loggers, and two implementations.
 * NullAviLogger discards everything and is the fallback when a provider has no logger.
 * ConsoleAviLogger prints Info, Warn and Error lines to standard output.
 */
namespace ElviZo.Logging;

public interface IAviLogger
{
    /// <summary>
    /// A logger whose lines are tagged with the given region.
    /// </summary>
    IAviLogger ForRegion(string region);
    void Trace(string message);
    void Debug(string message);
    void Info(string message);
    void Warn(string message);
    void Error(string message);
    void Error(Exception exception, string message);
}

public sealed class NullAviLogger : IAviLogger
{
    public static readonly NullAviLogger Instance = new();

    /// <summary>
    /// Returns the same shared instance, because a discarding logger has no region to keep.
    /// </summary>
    public IAviLogger ForRegion(string region) => this;
    public void Trace(string message) { }
    public void Debug(string message) { }
    public void Info(string message) { }
    public void Warn(string message) { }
    public void Error(string message) { }
    public void Error(Exception exception, string message) { }
}

/// <summary>
/// Writes Info and above to the console, one line each: time, level, region, message.
/// </summary>
public sealed class ConsoleAviLogger(string region = "") : IAviLogger
{
    /// <summary>
    /// The new logger carries only the given region; the parent's region is replaced, not prefixed.
    /// </summary>
    public IAviLogger ForRegion(string region) => new ConsoleAviLogger(region);
    public void Trace(string message) { }
    public void Debug(string message) { }
    public void Info(string message) => Write("INFO", message);
    public void Warn(string message) => Write("WARN", message);
    public void Error(string message) => Write("ERROR", message);
    /// <summary>
    /// Only the exception's Message is printed; its type, stack trace and inner exceptions are
    /// dropped.
    /// </summary>
    public void Error(Exception exception, string message) => Write("ERROR", $"{message}: {exception.Message}");

    private void Write(string level, string message) =>
        Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {level} [{region}] {message}");
}
