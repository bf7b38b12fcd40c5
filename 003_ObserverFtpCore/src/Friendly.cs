using System.Net.Sockets;

namespace ObserverFtp.Core;

/// <summary>
/// Turns things the network throws at us into a sentence a person would actually want to read.
///
/// "No such host is known" answers nobody's question, and neither does a .NET stack. This is
/// the one place that translation happens, so the same failure always reads the same way.
/// </summary>
public static class Friendly
{
    public static string Describe(Exception e, string? host = null, int? port = null)
    {
        // Every message below starts with this, so it reads "The server" when no host is known.
        string server = host is null ? "The server" : host;

        while (e is AggregateException a && e.InnerException is not null) e = a.InnerException;

        // Below the protocol layer: .NET could not even reach the computer.
        var socket = Find<SocketException>(e);
        if (socket is not null)
        {
            return socket.SocketErrorCode switch
            {
                SocketError.HostNotFound or SocketError.NoData =>
                    $"Can't find {server}. Check the address.",
                SocketError.ConnectionRefused =>
                    $"{server} refused the connection" + (port is null ? "" : $" on port {port}")
                    + ". Check the port and protocol.",
                SocketError.TimedOut =>
                    $"{server} didn't answer in time. Check the address, or whether a firewall is blocking it.",
                SocketError.ConnectionAborted or SocketError.ConnectionReset =>
                    $"{server} dropped the connection. Try again.",
                SocketError.NetworkUnreachable or SocketError.HostUnreachable =>
                    "This PC can't reach the network. Check the internet connection.",
                _ => $"Couldn't connect to {server}: {socket.Message}",
            };
        }

        // FTP said no.
        if (e is FluentFTP.Exceptions.FtpAuthenticationException)
            return $"{server} refused the username or password.";

        // The reply code decides the wording; the server's own text is kept because it often says
        // which file or limit.
        if (e is FluentFTP.Exceptions.FtpCommandException cmd)
        {
            return cmd.CompletionCode switch
            {
                "550" => $"The server refused: {cmd.Message.Trim()} The file may be missing, "
                         + "or this login may not have permission.",
                "553" or "552" => $"The server wouldn't store the file: {cmd.Message.Trim()}",
                _ => $"The server said: {cmd.Message.Trim()}",
            };
        }

        // SFTP said no.
        if (e is Renci.SshNet.Common.SshAuthenticationException)
            return $"{server} refused the username or password.";
        if (e is Renci.SshNet.Common.SftpPermissionDeniedException)
            return "The server denied permission. This login may not be allowed to change that folder.";
        if (e is Renci.SshNet.Common.SftpPathNotFoundException)
            return "That file or folder isn't on the server any more. Refresh and try again.";
        // Checked after the specific SFTP cases so those keep their own wording.
        if (e is TimeoutException or Renci.SshNet.Common.SshOperationTimeoutException)
            return $"{server} took too long to answer. Try again.";
        if (e is Renci.SshNet.Common.SshConnectionException)
            return $"{server} closed the SFTP connection: {e.Message}";

        // This computer said no.
        if (e is UnauthorizedAccessException)
            return $"Windows won't let Observer FTP use that file or folder. {e.Message}";
        if (e is PathTooLongException)
            return "That path is too long for Windows.";
        // Placed after PathTooLongException, which is also an IOException, so the more specific
        // message wins.
        if (e is IOException)
            return e.Message;
        // Task cancellation also lands here, since TaskCanceledException derives from this.
        if (e is OperationCanceledException)
            return "Cancelled.";

        // Anything not recognised falls back to its own message rather than a stack.
        return e.Message;
    }

    private static T? Find<T>(Exception e) where T : Exception
    {
        for (Exception? current = e; current is not null; current = current.InnerException)
            if (current is T t) return t;
        return null;
    }
}
