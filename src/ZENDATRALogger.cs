using System.Text;

namespace MelveVo.Plugin.Payments.PayPalFastlane;

/// <summary>
/// Writes the plugin's debug log to a text file when enabled
/// </summary>
public class ZENDATRALogger
{
    private static readonly SemaphoreSlim _lock = new(1, 1);
    private readonly bool _enabled;

    public ZENDATRALogger(bool enabled)
    {
        _enabled = enabled;
    }

    /// <summary>
    /// Gets the path of the log file
    /// </summary>
    public string GetLogFilePath()
    {
        return Path.Combine(AppContext.BaseDirectory, "App_Data", "Logs", $"{PayPalFastlaneDefaults.SystemName}.log");
    }

    public Task LogMessageAsync(string message)
    {
        return LogAsync("DEBUG", "Fastlane", message);
    }

    public async Task LogAsync(string level, string category, string message)
    {
        if (!_enabled)
            return;

        var path = GetLogFilePath();
        await _lock.WaitAsync();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            await File.AppendAllTextAsync(path, $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.fff} [{level}] {category}: {message}{Environment.NewLine}", Encoding.UTF8);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Reads the log file; null when there is none
    /// </summary>
    public async Task<byte[]> ReadAllBytesAsync()
    {
        var path = GetLogFilePath();
        return File.Exists(path) ? await File.ReadAllBytesAsync(path) : null;
    }

    public void ClearLogFile()
    {
        var path = GetLogFilePath();
        if (File.Exists(path))
            File.Delete(path);
    }
}
