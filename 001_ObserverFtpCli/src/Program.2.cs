/*
 * Parses command-line arguments into a command name, flags, repeatable option values and
 * positionals, reporting bad input as a CliError with exit code 2. Args scans argv once in its
 * constructor. Help and version flags win over any positional command; otherwise the first
 * positional, lowercased, becomes the command and is removed, so positional indexes start after
 * it. Immediate calls its callback directly inside Report.
 */
namespace ObserverFtp.Cli;

/// <summary>A CLI failure that is already a finished, user-facing sentence.</summary>
internal sealed class CliError : Exception
{
    public CliError(string message, int code) : base(message) => Code = code;
    public int Code { get; }
}

/// <summary>Immediate-execution progress callback: no captured-synchronization-context queueing.</summary>
internal sealed class Immediate<T>(Action<T> report) : IProgress<T>
{
    public void Report(T value) => report(value);
}

internal sealed class Args
{
    private static readonly HashSet<string> Flags = new()
    {
        "--yes", "--changed", "--json", "--no-default-excludes", "--include-conflicts", "--all",
        "--help", "-h", "--version"
    };
    private static readonly HashSet<string> WithValue = new()
        { "--local", "--remote", "--exclude" };
    private readonly HashSet<string> _flags = new();
    private readonly List<string> _positional = [];
    private readonly Dictionary<string, List<string>> _values = new();

    public Args(string[] argv)
    {
        for (var i = 0; i < argv.Length; i++)
        {
            var a = argv[i];

            if (Flags.Contains(a))
            {
                _flags.Add(a);
            }
            else if (WithValue.Contains(a))
            {
                // A value option given as the last argument fails here, for example
                // ["sync","--local"].
                if (i + 1 >= argv.Length)
                {
                    throw new CliError(a + " needs a value.", 2);
                }

                if (!_values.TryGetValue(a, out var list))
                {
                    _values[a] = list = [];
                }

                // Pre-incrementing i consumes the value so the loop skips it; a value starting
                // with "--" is taken as-is.
                list.Add(argv[++i]);
            }
            else
            {
                // Only double-dash tokens are rejected, so "-x" becomes a positional.
                if (a.StartsWith("--"))
                {
                    throw new CliError("Unknown option " + a + ". Run observer-ftp help.", 2);
                }

                _positional.Add(a);
            }
        }

        if (_flags.Contains("--help") || _flags.Contains("-h"))
        {
            Command = "help";
        }
        else if (_flags.Contains("--version"))
        {
            Command = "version";
        }
        else if (_positional.Count > 0)
        {
            Command = _positional[0].ToLowerInvariant();
            _positional.RemoveAt(0);
        }
    }

    public string? Command { get; }
    public bool Has(string flag) => _flags.Contains(flag);
    /// <summary>
    /// Repeated options keep every value and Value returns the last, so "--local a --local b" gives
    /// "b".
    /// </summary>
    public string? Value(string option) => _values.TryGetValue(option, out var list) ? list[^1] : null;
    public IReadOnlyList<string> Values(string option) => _values.TryGetValue(option, out var list) ? list : [];
    /// <summary>
    /// Past the end, the caller's message is thrown with code 2.
    /// </summary>
    public string Positional(int index, string missing) =>
        index < _positional.Count ? _positional[index] : throw new CliError(missing, 2);
    public List<string> PositionalFrom(int index) => _positional.Skip(index).ToList();
}
