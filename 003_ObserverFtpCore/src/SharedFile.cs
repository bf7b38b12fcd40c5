using System.Security.Cryptography;
using System.Text;

namespace ObserverFtp.Core;

/// <summary>
/// History, settings and cached listings are each kept in one file, and another copy of
/// Observer FTP may be running on the same computer. Without this, two copies reading and
/// rewriting the same file can lose each other's changes.
///
/// A named mutex is the cheapest way to let several processes take turns on one file.
/// </summary>
internal static class SharedFile
{
    public static T? Read<T>(string path) where T : class
    {
        using var _ = Lock(path);
        return JsonFile.Read<T>(path);
    }

    /// <summary>Read, change and write back without another copy of Observer FTP in between.</summary>
    public static T Update<T>(string path, Func<T?, T> change) where T : class
    {
        // The lock is held across read and write, so another copy's change cannot slip in between
        // and be overwritten.
        using var _ = Lock(path);
        T value = change(JsonFile.Read<T>(path));
        JsonFile.Write(path, value);
        return value;
    }

    private static IDisposable Lock(string path)
    {
        // The path is hashed so the separator is kept out of the name and it is always a legal mutex name.
        string name = "Local\\ObserverFtp-" + Convert.ToHexString(SHA1.HashData(
            Encoding.UTF8.GetBytes(Path.GetFullPath(path).ToLowerInvariant())));

        var mutex = new Mutex(false, name);
        try
        {
            // Waiting is harmless here: these files are small and are written quickly.
            if (!mutex.WaitOne(TimeSpan.FromSeconds(15)))
            {
                // Not returned as held, so it is disposed here without being released.
                mutex.Dispose();
                throw new IOException(
                    $"Another copy of Observer FTP is still busy with {Path.GetFileName(path)}. Try again in a moment.");
            }
        }
        catch (AbandonedMutexException)
        {
            // A copy of Observer FTP was stopped without letting this go. The data may be
            // out of date, but the file itself is written atomically, so it is not corrupt.
        }

        return new Held(mutex);
    }

    private sealed class Held(Mutex mutex) : IDisposable
    {
        public void Dispose()
        {
            // Must run on the same thread that acquired it, so callers must not await between
            // locking and disposing.
            mutex.ReleaseMutex();
            mutex.Dispose();
        }
    }
}
