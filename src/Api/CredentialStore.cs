using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Orate.Api;

/// <summary>
/// Secrets in the Windows Credential Manager: one generic credential per key, readable only by
/// this Windows user, rather than in the plain preferences file.
/// </summary>
/// <remarks>
/// Raw advapi32 through DllImport: four functions are the whole API, not worth a package.
/// </remarks>
public static class CredentialStore
{
    /// <summary>The app's name leads every target, so its entries are recognisable in Credential Manager.</summary>
    private static string Target(string key) => "Orate:" + key;

    /// <summary>The secret stored under <paramref name="key"/>, or null where there is none.</summary>
    public static string? Read(string key)
    {
        // Any failure reads as no secret: not found is the usual one, and for the session token
        // any other means signing in again.
        if (!CredReadW(Target(key), CRED_TYPE_GENERIC, 0, out var pointer))
        {
            return null;
        }
        try
        {
            var credential = Marshal.PtrToStructure<CREDENTIAL>(pointer);
            if (credential.CredentialBlob == nint.Zero)
            {
                return "";
            }
            // Saved as UTF-16 with no terminator, so the size in bytes gives the length.
            return Marshal.PtrToStringUni(credential.CredentialBlob, (int)credential.CredentialBlobSize / 2);
        }
        finally
        {
            // The credential is one allocation of advapi32's own, so it goes back through it.
            CredFree(pointer);
        }
    }

    /// <summary>Stores <paramref name="secret"/> under <paramref name="key"/>, replacing any earlier one.</summary>
    public static void Save(string key, string secret)
    {
        var blob = Marshal.StringToCoTaskMemUni(secret);
        try
        {
            var credential = new CREDENTIAL
            {
                Type = CRED_TYPE_GENERIC,
                TargetName = Target(key),
                CredentialBlobSize = (uint)(secret.Length * 2),
                CredentialBlob = blob,
                // Kept across sign-outs of Windows on this machine, but not roamed to others: the
                // session belongs to this device.
                Persist = CRED_PERSIST_LOCAL_MACHINE,
            };
            // A failed write throws, so sign-in reports it instead of believing it is signed in.
            if (!CredWriteW(ref credential, 0))
            {
                throw new Win32Exception(Marshal.GetLastPInvokeError());
            }
        }
        finally
        {
            // The copy is zeroed before it is freed, so the secret does not linger in freed memory.
            Marshal.ZeroFreeCoTaskMemUnicode(blob);
        }
    }

    /// <summary>Removes the secret under <paramref name="key"/>; nothing there is not an error.</summary>
    public static void Delete(string key)
    {
        // The result is ignored: signing out clears the key whether or not one was ever saved.
        CredDeleteW(Target(key), CRED_TYPE_GENERIC, 0);
    }

    // --- advapi32 -----------------------------------------------------------

    private const uint CRED_TYPE_GENERIC = 1;
    private const uint CRED_PERSIST_LOCAL_MACHINE = 2;

    /// <summary>
    /// CREDENTIALW. Field order and sizes must match the native struct, which advapi32 both reads
    /// (CredWriteW) and hands back (CredReadW).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CREDENTIAL
    {
        public uint Flags;
        public uint Type;
        public string TargetName;
        public string? Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public uint CredentialBlobSize;
        public nint CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public nint Attributes;
        public string? TargetAlias;
        public string? UserName;
    }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    private static extern bool CredReadW(string target, uint type, uint flags, out nint credential);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    private static extern bool CredWriteW(ref CREDENTIAL credential, uint flags);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    private static extern bool CredDeleteW(string target, uint type, uint flags);

    [DllImport("advapi32.dll", ExactSpelling = true)]
    private static extern void CredFree(nint buffer);
}
