/*
 * Appends timestamped lines to one log file beside the plug-in's assembly, but only when the
 * instance was built with enabled set; reading and clearing work either way. One static semaphore,
 * shared by all instances, keeps appends and deletes from overlapping. Reads do not take it.
 */
using System.Globalization;
using System.Text;

namespace MelveVo.Plugin.Misc.UKPostcodeLookup;

/// <summary>The plug-in's own log file, kept in its folder; the admin page downloads and clears it.</summary>
public class ZENDATRALogger
{
    private static readonly SemaphoreSlim FileLock = new(1, 1);
    private readonly bool _enabled;

    public ZENDATRALogger(bool enabled) => _enabled = enabled;

    /// <summary>
    /// Falls back to the app's base directory when the assembly's location yields no directory.
    /// </summary>
    public string GetLogFilePath()
        => Path.Combine(Path.GetDirectoryName(typeof(ZENDATRALogger).Assembly.Location) ?? AppContext.BaseDirectory, "Logs", "UKPostcodeLookup.log");

    public async Task LogMessageAsync(string message)
    {
        if (!_enabled)
            return;

        var path = GetLogFilePath();
        await FileLock.WaitAsync();
        try
        {
            // The Logs folder is made on every write, so a write never fails because the folder is
            // missing.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await File.AppendAllTextAsync(path,
                DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) + "\t" + message + Environment.NewLine, Encoding.UTF8);
        }
        finally
        {
            FileLock.Release();
        }
    }

    /// <summary>The log's content, or null when there is no log.</summary>
    public async Task<byte[]?> ReadAllBytesAsync()
    {
        var path = GetLogFilePath();
        return File.Exists(path) ? await File.ReadAllBytesAsync(path) : null;
    }

    public void ClearLogFile()
    {
        // Blocks the calling thread until a running append releases the lock. File.Delete does not
        // throw when the file is absent.
        FileLock.Wait();
        try
        {
            File.Delete(GetLogFilePath());
        }
        finally
        {
            FileLock.Release();
        }
    }
}
