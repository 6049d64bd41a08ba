/*
 * Checks that a file has a valid Authenticode signature from an expected publisher, and works on
 * Windows only. Verify first asks the WinVerifyTrust API to validate the signature. It then reads
 * the signing certificate from the file and compares the certificate's simple subject name with
 * the expected one. VerifyWindowsTrust builds the native WinTrustData and WinTrustFileInfo
 * structures, owns the unmanaged memory for the file info, and follows its one Verify call with a
 * Close call. The offline flag turns revocation checking off and limits URL retrieval to the
 * cache.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace LorvoTor;

internal static class AuthenticodeVerifier
{
    /// <summary>
    /// The same action identifier is passed to both the verify call and the close call, so both
    /// select the same trust provider.
    /// </summary>
    private static readonly Guid WinTrustActionGenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
    private const uint ErrorSuccess = 0;

    [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern uint WinVerifyTrust(
        nint windowHandle,
        [MarshalAs(UnmanagedType.LPStruct)] Guid actionId,
        ref WinTrustData trustData);

    public static void Verify(string filePath, string expectedPublisher, bool offline = false)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Authenticode verification requires Windows.");

        // The trust check runs first, so the publisher name is only read from a signature Windows
        // has accepted; a rejection throws before the certificate is opened.
        VerifyWindowsTrust(filePath, offline);
        using var certificate = X509Certificate.CreateFromSignedFile(filePath);
        // CreateFromSignedFile returns the base X509Certificate type, so its raw bytes are
        // reloaded as an X509Certificate2 to reach GetNameInfo.
        using var certificate2 = X509CertificateLoader.LoadCertificate(certificate.GetRawCertData());
        var publisher = certificate2.GetNameInfo(X509NameType.SimpleName, forIssuer: false);
        // The comparison is ordinal, so names that differ only in letter case or accents do not
        // match.
        if (!string.Equals(publisher, expectedPublisher, StringComparison.Ordinal))
            throw new InvalidDataException($"Artifact publisher was '{publisher}', expected '{expectedPublisher}'.");
    }

    private static void VerifyWindowsTrust(string filePath, bool offline)
    {
        var filePathInfo = new WinTrustFileInfo
        {
            StructSize = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
            FilePath = filePath
        };

        // The file info is copied to unmanaged memory because WinTrustData refers to it by
        // pointer; the outer finally frees it after both native calls finish.
        var filePathInfoPointer = Marshal.AllocCoTaskMem(Marshal.SizeOf<WinTrustFileInfo>());
        try
        {
            Marshal.StructureToPtr(filePathInfo, filePathInfoPointer, false);

            var trustData = new WinTrustData
            {
                StructSize = (uint)Marshal.SizeOf<WinTrustData>(),
                UiChoice = WinTrustDataUiChoice.None,
                RevocationChecks = offline ? WinTrustDataRevocationChecks.None : WinTrustDataRevocationChecks.WholeChain,
                UnionChoice = WinTrustDataUnionChoice.File,
                FileInfoPointer = filePathInfoPointer,
                StateAction = WinTrustDataStateAction.Verify,
                ProviderFlags = offline
                    ? WinTrustDataProviderFlags.RevocationCheckNone | WinTrustDataProviderFlags.CacheOnlyUrlRetrieval
                    : WinTrustDataProviderFlags.RevocationCheckChainExcludeRoot,
                UiContext = WinTrustDataUiContext.Execute
            };

            var result = WinVerifyTrust(new IntPtr(-1), WinTrustActionGenericVerifyV2, ref trustData);
            try
            {
                // Any non-zero result counts as a rejection, and the code is reported as eight hex
                // digits.
                if (result != ErrorSuccess)
                    throw new InvalidDataException($"Windows rejected the artifact Authenticode signature (0x{result:X8}).");
            }
            finally
            {
                // Close releases the state that the verify call left in StateData. It runs even
                // when verification failed, and its own result is ignored.
                trustData.StateAction = WinTrustDataStateAction.Close;
                WinVerifyTrust(new IntPtr(-1), WinTrustActionGenericVerifyV2, ref trustData);
            }
        }
        finally
        {
            // DestroyStructure frees the native path string that StructureToPtr allocated; this
            // must happen before the block that holds the pointer is freed.
            Marshal.DestroyStructure<WinTrustFileInfo>(filePathInfoPointer);
            Marshal.FreeCoTaskMem(filePathInfoPointer);
        }
    }

    /// <summary>
    /// Sequential layout keeps the fields in the order WinVerifyTrust reads them. Fields that are
    /// never assigned, such as the callback, state and signature pointers, are passed as zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustData
    {
        public uint StructSize;
        public nint PolicyCallbackData;
        public nint SipClientData;
        public WinTrustDataUiChoice UiChoice;
        public WinTrustDataRevocationChecks RevocationChecks;
        public WinTrustDataUnionChoice UnionChoice;
        public nint FileInfoPointer;
        public WinTrustDataStateAction StateAction;
        public nint StateData;
        public nint UrlReference;
        public WinTrustDataProviderFlags ProviderFlags;
        public WinTrustDataUiContext UiContext;
        public nint SignatureSettings;
    }

    /// <summary>
    /// Only the size and path are set here, so the file handle and subject pointers reach the API
    /// as zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint StructSize;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string FilePath;
        public nint FileHandle;
        public nint KnownSubject;
    }

    /// <summary>
    /// These flag values may be combined; the offline path sets two of them together.
    /// </summary>
    [Flags]
    private enum WinTrustDataProviderFlags : uint
    {
        RevocationCheckNone = 0x00000010,
        RevocationCheckChainExcludeRoot = 0x00000080,
        CacheOnlyUrlRetrieval = 0x00001000
    }

    private enum WinTrustDataRevocationChecks : uint
    {
        None = 0x00000000,
        WholeChain = 0x00000001
    }

    private enum WinTrustDataStateAction : uint
    {
        Verify = 0x00000001,
        Close = 0x00000002
    }

    private enum WinTrustDataUiChoice : uint
    {
        None = 0x00000002
    }

    private enum WinTrustDataUiContext : uint
    {
        Execute = 0x00000000
    }

    private enum WinTrustDataUnionChoice : uint
    {
        File = 0x00000001
    }
}
