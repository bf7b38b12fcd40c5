/*
 * Counts line endings and compares file contents while ignoring CRLF versus LF. ScanFile and Scan
 * classify content as text or binary and count CRLF and bare LF endings, which CompareEngine uses
 * to predict converted sizes. ToUnix and SameContent let ContentCheck accept two files that differ
 * only in their line endings.
 */
namespace ObserverFtp.Core.Compare;

/// <summary>
/// Scans file content as a byte stream, so the whole file is never
/// held in memory to count its line endings.
/// </summary>
public static class LineEndings
{
    /// <summary>
    /// Files larger than this are reported as binary rather than scanned.
    /// </summary>
    public const long MaxScanBytes = 64 * 1024 * 1024;

    public static LineEndingInfo ScanFile(string path)
    {
        // FileShare.ReadWrite lets a file that is still open for writing elsewhere be read.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536);
        return fs.Length > MaxScanBytes ? LineEndingInfo.Binary : Scan(fs);
    }

    public static LineEndingInfo Scan(byte[] data)
    {
        using var cursor = new MemoryStream(data, writable: false);
        return Scan(cursor);
    }

    public static LineEndingInfo Scan(Stream stream)
    {
        var buffer = new byte[64 * 1024];
        long crlf = 0, bare = 0;
        byte previous = 0;
        int read;
        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            for (int i = 0; i < read; i++)
            {
                byte b = buffer[i];
                // A single NUL byte marks the whole stream as binary and ends the scan.
                if (b == 0) return LineEndingInfo.Binary;
                if (b == (byte)'\n')
                {
                    if (previous == (byte)'\r') crlf++; else bare++;
                }
                // previous carries across buffer reads, so a CR at the end of one chunk still
                // pairs with an LF at the start of the next.
                previous = b;
            }
        }
        return new LineEndingInfo(true, crlf, bare);
    }

    public static byte[] ToUnix(byte[] data)
    {
        var outBytes = new byte[data.Length];
        int o = 0;
        for (int i = 0; i < data.Length; i++)
        {
            // Only a CR directly before an LF is dropped, and a lone CR is kept.
            if (data[i] == (byte)'\r' && i + 1 < data.Length && data[i + 1] == (byte)'\n') continue;
            outBytes[o++] = data[i];
        }
        Array.Resize(ref outBytes, o);
        return outBytes;
    }

    public static bool SameContent(byte[] a, byte[] b)
    {
        if (a.AsSpan().SequenceEqual(b)) return true;
        if (Array.IndexOf(a, (byte)0) >= 0 || Array.IndexOf(b, (byte)0) >= 0) return false;
        return ToUnix(a).AsSpan().SequenceEqual(ToUnix(b));
    }
}
