/*
 * Verifies a file's Authenticode signature through WinVerifyTrust, with no UI and revocation
 * checked for the whole chain. Only when Windows accepts the signature does it read the signer
 * certificate's subject. A non-zero WinVerifyTrust code becomes an invalid result whose message
 * shows the code in hex, plus a short description for the codes listed in Describe.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PellaDex.Setup.Infrastructure;

/// <summary>Checks a file's Authenticode signature with Windows' WinVerifyTrust.</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsAuthenticodeVerifier : IAuthenticodeVerifier
{
    public SignatureResult Verify(string path)
    {
        var code = WinVerifyTrustFile(path);
        if (code != 0)
        {
            // Example: code -2146762496 formats as 0x800B0100 followed by the not-signed note; an
            // unlisted code gets the hex alone.
            return new SignatureResult(false, null, $"Windows reported error 0x{code:X8}{Describe(code)} when checking it.");
        }
        try
        {
            // X509CertificateLoader cannot read the signer of a signed file; this is still the way to do it.
#pragma warning disable SYSLIB0057
            using var cert = X509Certificate.CreateFromSignedFile(path);
#pragma warning restore SYSLIB0057
            return new SignatureResult(true, cert.Subject, null);
        }
        catch (CryptographicException ex)
        {
            return new SignatureResult(false, null, "Its signing certificate could not be read: " + ex.Message);
        }
    }

    /// <summary>
    /// WinVerifyTrust returns an int, so it is cast to uint to compare with the listed hex codes,
    /// which all lie above int.MaxValue.
    /// </summary>
    private static string Describe(int code) => (uint)code switch
    {
        0x800B0100 => " (the file is not signed)",
        0x80096010 => " (the file was changed after it was signed)",
        0x800B0109 => " (the certificate chain ends in an untrusted root)",
        0x800B010C => " (the certificate has been revoked)",
        0x80092013 => " (the revocation server could not be reached)",
        0x800B0101 => " (the certificate has expired)",
        _ => "",
    };

    private static int WinVerifyTrustFile(string path)
    {
        // Both buffers are unmanaged because WinVerifyTrust reads the path and file info through
        // raw pointers; the finally block frees them whatever happens.
        var pathPtr = Marshal.StringToHGlobalUni(path);
        var filePtr = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        try
        {
            Marshal.StructureToPtr(new WinTrustFileInfo
            {
                cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
                pcwszFilePath = pathPtr,
            }, filePtr, false);
            var data = new WinTrustData
            {
                cbStruct = (uint)Marshal.SizeOf<WinTrustData>(),
                dwUIChoice = WTD_UI_NONE,
                fdwRevocationChecks = WTD_REVOKE_WHOLECHAIN,
                dwUnionChoice = WTD_CHOICE_FILE,
                pFile = filePtr,
                dwStateAction = WTD_STATEACTION_VERIFY,
            };
            var action = WINTRUST_ACTION_GENERIC_VERIFY_V2;
            var result = WinVerifyTrust(new IntPtr(-1), ref action, ref data);
            // The second call, with the close action, releases the state that the verify call left
            // in hWVTStateData. Its own return value is ignored, and the verify result is
            // returned.
            data.dwStateAction = WTD_STATEACTION_CLOSE;
            WinVerifyTrust(new IntPtr(-1), ref action, ref data);
            return result;
        }
        finally
        {
            Marshal.FreeHGlobal(filePtr);
            Marshal.FreeHGlobal(pathPtr);
        }
    }

    private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
    private const uint WTD_UI_NONE = 2;
    private const uint WTD_REVOKE_WHOLECHAIN = 1;
    private const uint WTD_CHOICE_FILE = 1;
    private const uint WTD_STATEACTION_VERIFY = 1;
    private const uint WTD_STATEACTION_CLOSE = 2;

    /// <summary>
    /// Field order and types follow the native WINTRUST_FILE_INFO layout; Sequential keeps them in
    /// this order for marshalling.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustFileInfo
    {
        public uint cbStruct;
        public IntPtr pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    /// <summary>
    /// Mirrors the native WINTRUST_DATA layout; cbStruct is set to its marshalled size so Windows
    /// knows which fields are present.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, ref WinTrustData pWVTData);
}
