using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace ObserverFtp.Core.Sites;

/// <summary>
/// Secrets kept in the Windows password store (Credential Manager), one generic credential
/// each, so only this Windows account can read them and nothing lands in the data folder.
/// </summary>
public sealed class WindowsCredentialStore : ISecretStore
{
    /// <summary>Every target starts with this, so Credential Manager shows whose they are.</summary>
    private const string TargetPrefix = "Observer FTP/";

    private const uint GenericCredential = 1;
    private const uint PersistLocalMachine = 2;
    private const int ErrorNotFound = 1168;

    private WindowsCredentialStore() { }

    /// <summary>The store this run of the program keeps its passwords in.</summary>
    public static WindowsCredentialStore ForThisRun() => new();

    public string? Get(string key)
    {
        if (!CredRead(TargetPrefix + key, GenericCredential, 0, out IntPtr found))
        {
            int error = Marshal.GetLastPInvokeError();
            return error == ErrorNotFound ? null : throw new Win32Exception(error);
        }
        try
        {
            var credential = Marshal.PtrToStructure<Credential>(found);
            var blob = new byte[credential.CredentialBlobSize];
            if (blob.Length > 0) Marshal.Copy(credential.CredentialBlob, blob, 0, blob.Length);
            return Encoding.Unicode.GetString(blob);
        }
        finally
        {
            CredFree(found);
        }
    }

    public void Set(string key, string secret)
    {
        // The secret is stored as UTF-16, as Credential Manager itself stores passwords.
        byte[] blob = Encoding.Unicode.GetBytes(secret);
        IntPtr buffer = Marshal.AllocHGlobal(Math.Max(blob.Length, 1));
        try
        {
            Marshal.Copy(blob, 0, buffer, blob.Length);
            var credential = new Credential
            {
                Type = GenericCredential,
                TargetName = TargetPrefix + key,
                CredentialBlobSize = (uint)blob.Length,
                CredentialBlob = buffer,
                Persist = PersistLocalMachine,
                UserName = "Observer FTP",
            };
            if (!CredWrite(ref credential, 0))
                throw new Win32Exception(Marshal.GetLastPInvokeError());
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    public void Delete(string key)
    {
        // Deleting what was never saved is not an error.
        if (!CredDelete(TargetPrefix + key, GenericCredential, 0)
            && Marshal.GetLastPInvokeError() is var error and not ErrorNotFound)
            throw new Win32Exception(error);
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Credential
    {
        public uint Flags;
        public uint Type;
        public string TargetName;
        public string? Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public uint CredentialBlobSize;
        public IntPtr CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public IntPtr Attributes;
        public string? TargetAlias;
        public string? UserName;
    }

    [DllImport("advapi32", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target, uint type, uint flags, out IntPtr credential);

    [DllImport("advapi32", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref Credential credential, uint flags);

    [DllImport("advapi32", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(string target, uint type, uint flags);

    [DllImport("advapi32", EntryPoint = "CredFree")]
    private static extern void CredFree(IntPtr buffer);
}
