/*
 * Starts real FTP, FTPS and SFTP servers on the loopback address for integration tests and builds
 * sites that point at them. The constructor makes a temporary folder, a self-signed certificate,
 * host and client keys, starts the servers and records their ports, then waits for sshd to accept
 * connections. NewSite writes a site and its password through the app's own store and files the
 * server's fingerprint in the trust file, so tests connect without a trust prompt. Cli runs the
 * built program against the same data folder. Dispose kills every process started and removes the
 * temporary folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using ObserverFtp.Core;
using ObserverFtp.Core.Sites;

namespace ObserverFtp.Tests;

/// <summary>
/// Real servers on 127.0.0.1, started once for the tests that need them and stopped after:
/// pyftpdlib serving plain FTP, explicit FTPS and implicit FTPS from one folder, and OpenSSH's
/// sshd (run as root) serving SFTP and the shell with a key login.
/// </summary>
public sealed class Servers : IDisposable
{
    public const string FtpUser = "tester";
    public const string FtpPassword = "ftp-secret";

    /// <summary>
    /// Every process started is kept here so Dispose can stop it.
    /// </summary>
    private readonly List<Process> _processes = new();
    /// <summary>
    /// The port for each protocol, filled by the constructor and read by NewSite.
    /// </summary>
    private readonly Dictionary<Protocol, int> _ports = new();
    private readonly string _dir = Directory.CreateTempSubdirectory("observer-servers-").FullName;

    public Servers()
    {
        FtpRoot = Directory.CreateDirectory(Path.Combine(_dir, "ftp")).FullName;
        var certificate = WriteCertificate(Path.Combine(_dir, "ftps.pem"));
        // The certificate fingerprint is the uppercase hex of SHA-256 over its DER bytes, prefixed
        // "SHA256:".
        CertificateFingerprint = "SHA256:" + Convert.ToHexString(SHA256.HashData(certificate.RawData));
        // All three FTP modes serve the same FtpRoot, each on its own port that the script
        // reports.
        _ports[Protocol.Ftp] = StartFtp("plain");
        _ports[Protocol.FtpsExplicit] = StartFtp("explicit", Path.Combine(_dir, "ftps.pem"));
        _ports[Protocol.FtpsImplicit] = StartFtp("implicit", Path.Combine(_dir, "ftps.pem"));

        // Empty passphrase (-N "") so sshd and the client can use the keys without a prompt.
        Run("ssh-keygen", "-q", "-t", "ed25519", "-N", "", "-f", Path.Combine(_dir, "host_key"));
        Run("ssh-keygen", "-q", "-t", "ed25519", "-N", "", "-f", ClientKey);
        File.Copy(ClientKey + ".pub", Path.Combine(_dir, "authorized_keys"));
        var hostKey = File.ReadAllText(Path.Combine(_dir, "host_key.pub")).Split(' ');
        // The second field of the .pub line is the base64 key blob; its SHA-256 in base64 without
        // padding, after the key type, gives the usual OpenSSH fingerprint form.
        HostKeyFingerprint = hostKey[0] + " SHA256:" + Convert.ToBase64String(SHA256.HashData(Convert.FromBase64String(hostKey[1]))).TrimEnd('=');
        // sshd expects this privilege separation folder to exist before it starts.
        Directory.CreateDirectory("/run/sshd");
        SshPort = FreePort();
        _ports[Protocol.Sftp] = SshPort;
        // -D keeps sshd in the foreground so Kill stops it; -f /dev/null means only the -o options
        // below apply, and PermitRootLogin allows the key login when tests run as root.
        Start("/usr/sbin/sshd", "-D", "-e", "-f", "/dev/null", "-p", SshPort.ToString(), "-h", Path.Combine(_dir, "host_key"),
            "-o", "ListenAddress=127.0.0.1", "-o", $"AuthorizedKeysFile={_dir}/authorized_keys", "-o", "StrictModes=no",
            "-o", "PidFile=none", "-o", "Subsystem=sftp internal-sftp", "-o", "PermitRootLogin=prohibit-password");
        // The port is free again between FreePort and sshd's bind, so tests begin only once a
        // connection succeeds.
        WaitForPort(SshPort);
    }

    public AppPaths Paths { get; } = AppPaths.Default();
    public string FtpRoot { get; }
    public string ClientKey => Path.Combine(_dir, "client_key");
    public string CertificateFingerprint { get; }
    public string HostKeyFingerprint { get; }
    public int SshPort { get; }

    /// <summary>
    /// A file site saved as the app saves it, with automation on, its identity approved and a
    /// pair of empty folders: Local on this computer, ServerDir the server's side on disk.
    /// </summary>
    public TestSite NewSite(Protocol protocol, bool approve = true, bool automation = true, string? password = FtpPassword)
    {
        // Ten hex characters of a new GUID keep site folders apart across tests sharing one
        // fixture.
        string name = "site-" + Guid.NewGuid().ToString("N")[..10];
        string local = Directory.CreateDirectory(Path.Combine(_dir, name, "local")).FullName;
        // For SFTP the remote folder is an absolute path on this disk; for FTP it is relative to
        // FtpRoot, so ServerDir joins the two.
        string remote = protocol == Protocol.Sftp ? Path.Combine(_dir, name, "server") : "/" + name;
        string serverDir = protocol == Protocol.Sftp ? remote : FtpRoot + remote;
        Directory.CreateDirectory(serverDir);
        var site = new Site
        {
            Name = name, Protocol = protocol, Host = "127.0.0.1", Port = _ports[protocol],
            LocalFolder = local, RemoteFolder = remote, AllowAutomation = automation,
            Username = protocol == Protocol.Sftp ? Environment.UserName : FtpUser,
            KeyFile = protocol == Protocol.Sftp ? ClientKey : null,
        };
        // SFTP sites save no password because they log in with ClientKey.
        new SiteStore(Paths, WindowsCredentialStore.ForThisRun()).Save(site, protocol == Protocol.Sftp ? null : password, null, null);
        Approve(site, approve);
        return new TestSite(site, local, serverDir);
    }

    /// <summary>Files the site's server identity as approved, as the app's trust prompt does, or takes it back.</summary>
    public void Approve(Site site, bool approved = true)
    {
        // The whole trust file is read, changed for one key and written back, keeping entries for
        // other sites.
        string file = Path.Combine(Paths.DataDir, "trusted-servers.json");
        var trusted = File.Exists(file)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file))!
            : new Dictionary<string, string>();
        bool sftp = site.Protocol == Protocol.Sftp;
        // Plain FTP and both FTPS modes share the "ftps" key kind and so store the certificate
        // fingerprint.
        string key = TrustedServers.Key(sftp ? "sftp" : "ftps", site.Host, site.EffectivePort);
        if (approved) trusted[key] = sftp ? HostKeyFingerprint : CertificateFingerprint;
        else trusted.Remove(key);
        File.WriteAllText(file, JsonSerializer.Serialize(trusted));
    }

    private int StartFtp(string mode, params string[] cert)
    {
        var process = Start("/usr/bin/python3", [Path.Combine(AppContext.BaseDirectory, "ftp_server.py"), FtpRoot, FtpUser, FtpPassword, mode, .. cert]);
        // The script's first output line must be the port it listens on; ReadLine blocks until it
        // appears.
        return int.Parse(process.StandardOutput.ReadLine()!);
    }

    private Process Start(string program, params string[] args)
    {
        var start = new ProcessStartInfo(program, args) { RedirectStandardInput = true, RedirectStandardOutput = true };
        var process = Process.Start(start)!;
        _processes.Add(process);
        return process;
    }

    private static void Run(string program, params string[] args) => Process.Start(program, args).WaitForExit();

    private static X509Certificate2 WriteCertificate(string path)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Valid from a day ago to a day ahead, so clock skew does not make it not yet valid.
        var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        // Certificate and private key go in one PEM file, which StartFtp passes to the FTPS modes.
        File.WriteAllText(path, certificate.ExportCertificatePem() + "\n" + key.ExportRSAPrivateKeyPem() + "\n");
        return certificate;
    }

    private static int FreePort()
    {
        // Port 0 lets the system pick a free port, which is read and released for sshd to take.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static void WaitForPort(int port)
    {
        // Tries every 100 ms; after 20 seconds the filter no longer matches, so the
        // SocketException escapes and the fixture fails.
        for (var until = DateTime.UtcNow.AddSeconds(20); ; Thread.Sleep(100))
        {
            try { using var client = new TcpClient("127.0.0.1", port); return; }
            catch (SocketException) when (DateTime.UtcNow < until) { }
        }
    }

    public void Dispose()
    {
        foreach (var process in _processes)
        {
            // InvalidOperationException is caught so one process that cannot be stopped does not
            // keep the rest running or the folder undeleted.
            try { process.Kill(entireProcessTree: true); process.WaitForExit(); } catch (InvalidOperationException) { }
        }
        Directory.Delete(_dir, recursive: true);
    }
}

public sealed record TestSite(Site Site, string Local, string ServerDir);

/// <summary>
/// xUnit shares one Servers instance across all classes marked [Collection("servers")] and disposes
/// it after them.
/// </summary>
[CollectionDefinition("servers")]
public sealed class ServersCollection : ICollectionFixture<Servers>;

/// <summary>Runs the built observer-ftp as a person would, with the test run's data folder.</summary>
public static class Cli
{
    public static (int Code, string Out, string Error) Run(params string[] args)
    {
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "observer-ftp"), args)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        using var process = Process.Start(start)!;
        // Standard error is read in the background while standard output is read here, so a full
        // pipe on either side cannot stall the child.
        var error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output, error.Result);
    }
}
