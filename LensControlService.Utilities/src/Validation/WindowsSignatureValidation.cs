/*
 * Decides whether a file is signed by a given publisher. VerifyAuthenticodeSignature first calls
 * VerifyTrust, which runs WinVerifyTrust on the file and returns its result code. Only on zero
 * does it read the signer certificate and compare the subject's simple name with the required
 * name. Exceptions from either step are logged and give false, as does any mismatch.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using LensControlService.Interfaces.Validation;

namespace LensControlService.Utilities.Validation;

/// <summary>
/// Checks a file's Authenticode signature with WinVerifyTrust, then that the signing certificate's
/// subject name is the required publisher. Any failure counts as not valid.
/// </summary>
public class WindowsSignatureValidation : ISignatureValidation
{
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
    /// <summary>
    /// No UI, no revocation check, a file given by path, and the verify and close state actions
    /// used in VerifyTrust's two calls.
    /// </summary>
    private const uint UiNone = 2;
    private const uint RevokeNone = 0;
    private const uint ChoiceFile = 1;
    private const uint StateActionVerify = 1;
    private const uint StateActionClose = 2;

    private readonly ILogger<WindowsSignatureValidation> logger;

    public WindowsSignatureValidation(ILogger<WindowsSignatureValidation> logger)
    {
        this.logger = logger;
    }

    public bool VerifyAuthenticodeSignature(string filePath, string requiredPublisherName)
    {
        try
        {
            var trust = VerifyTrust(filePath);
            // Zero means the signature is trusted; any other code is logged as eight hex digits.
            if (trust != 0)
            {
                logger.LogWarning("{FilePath} has no trusted signature ({Result:X8})", Logging.Logger.SanitizeForLogs(filePath), trust);
                return false;
            }

            // The loader that replaces it reads no signed files, so the signer comes from here.
#pragma warning disable SYSLIB0057
            using var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath));
#pragma warning restore SYSLIB0057
            var publisher = certificate.GetNameInfo(X509NameType.SimpleName, false);
            // The comparison is exact and case-sensitive, so a name that differs only in case is
            // rejected.
            if (publisher != requiredPublisherName)
            {
                logger.LogWarning("{FilePath} is signed by {Publisher}, not {RequiredPublisher}",
                    Logging.Logger.SanitizeForLogs(filePath), publisher, requiredPublisherName);
                return false;
            }

            return true;
        }
        catch (Exception e)
        {
            logger.LogError(e, "Cannot check the signature of {FilePath}", Logging.Logger.SanitizeForLogs(filePath));
            return false;
        }
    }

    private static int VerifyTrust(string filePath)
    {
        var fileInfo = new WinTrustFileInfo { cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(), pcwszFilePath = filePath };
        // WinTrustData holds only a pointer to the file info, so the structure, path string
        // included, is marshalled into unmanaged memory.
        var filePointer = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        try
        {
            Marshal.StructureToPtr(fileInfo, filePointer, false);
            var data = new WinTrustData
            {
                cbStruct = (uint)Marshal.SizeOf<WinTrustData>(),
                dwUIChoice = UiNone,
                fdwRevocationChecks = RevokeNone,
                dwUnionChoice = ChoiceFile,
                pFile = filePointer,
                dwStateAction = StateActionVerify,
            };
            var action = GenericVerifyV2;
            // A handle of -1 tells WinVerifyTrust there is no interactive window. data is passed
            // by ref so that the state handle written into hWVTStateData is there for the close
            // call.
            var result = WinVerifyTrust(-1, ref action, ref data);

            // The verification state is released with a second call.
            data.dwStateAction = StateActionClose;
            WinVerifyTrust(-1, ref action, ref data);
            // The verify call's result is returned; the close call's result is ignored.
            return result;
        }
        finally
        {
            // DestroyStructure frees the native copy of the path string inside the block, so it
            // must come before FreeHGlobal frees the block itself.
            Marshal.DestroyStructure<WinTrustFileInfo>(filePointer);
            Marshal.FreeHGlobal(filePointer);
        }
    }

    /// <summary>
    /// Field order and types mirror the native structures, which WinVerifyTrust reads by offset;
    /// cbStruct carries their marshalled size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint cbStruct;
        public string pcwszFilePath;
        public nint hFile;
        public nint pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
    {
        public uint cbStruct;
        public nint pPolicyCallbackData;
        public nint pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public nint pFile;
        public uint dwStateAction;
        public nint hWVTStateData;
        public nint pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public nint pSignatureSettings;
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(nint hwnd, ref Guid pgActionID, ref WinTrustData pWVTData);
}
