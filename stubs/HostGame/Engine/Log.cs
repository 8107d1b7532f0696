// Stand-in for the host game's Log (members the mods call): writes to standard error.
namespace Engine;

public static class Log
{
    public static void Information(string message) => Write("INFO", message);
    public static void Warning(string message) => Write("WARNING", message);
    public static void Error(string message) => Write("ERROR", message);
    public static void Info(string message) => Information(message);
    public static void Warn(string message) => Warning(message);

    private static void Write(string level, string message) => Console.Error.WriteLine($"[{level}] {message}");
}
