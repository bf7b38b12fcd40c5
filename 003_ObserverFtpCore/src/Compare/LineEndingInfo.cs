namespace ObserverFtp.Core.Compare;

/// <summary>How a file's bytes line up across its converted line endings.</summary>
public readonly record struct LineEndingInfo(bool IsText, long CrLf, long BareLf)
{
    public static readonly LineEndingInfo Binary = new(false, 0, 0);

    /// <summary>
    /// LF-only size drops one byte per CRLF; CRLF size adds one per bare LF. Example: 1000 bytes
    /// with 20 CRLF and 5 LF give 980 and 1005.
    /// </summary>
    public long SizeAsUnix(long size) => size - CrLf;
    public long SizeAsWindows(long size) => size + BareLf;

    public string Describe() => IsText ? (CrLf, BareLf) switch
    {
        ( > 0, 0) => "CRLF (Windows)",
        (0, > 0) => "LF (Unix)",
        (0, 0) => "None",
        _ => "Mixed"
    } : "Binary";
}
