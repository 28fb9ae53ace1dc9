namespace BmcHelper;

// File log beside config.json; never stdout (in browser-spawned mode stdout is the browser's pipe)
internal static class Log
{
    private static readonly object Lock = new();
    private static string? _path;

    public static void Init()
    {
        try
        {
            string dir = Path.GetDirectoryName(HelperConfig.ConfigPath)!;
            Directory.CreateDirectory(dir);
            _path = Path.Combine(dir, "helper.log");
        }
        catch { }
    }

    public static void Write(string message)
    {
        if (_path == null) return;
        lock (Lock)
        {
            try { File.AppendAllText(_path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}"); }
            catch { }
        }
    }
}
