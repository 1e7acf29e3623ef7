/*
 * Checks a file's Authenticode signature in two steps: VerifyFileTrust asks the Windows
 * WinVerifyTrust API whether the signature is valid, and VerifyFileSignatureRootHash compares the
 * signing certificate's hash against a list of accepted values. AuthernicateDLL requires both to
 * pass. The native call takes only pointers, so VerifyFileTrust copies WINTRUST_DATA,
 * WINTRUST_FILE_INFO and the action GUID into unmanaged memory and frees its blocks in a finally
 * clause.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace Intel.Cyrator.Security.Authenticode
{
    public class Authenticode
    {
        /// <summary>
        /// Accepted certificate hashes as hex strings; matching ignores case.
        /// </summary>
        public static readonly string[] IntelHash = { "58A57C68EB033C6C016134AF7DBC2A40DBF967F1", "4A1981452CB1972C2426DCFBDBA291828463500D", "295C7A8CD7BD43B63AA27F8630A63C1C6223E856" };
        /// <summary>
        /// Action GUID that selects WinVerifyTrust's generic Authenticode verification policy.
        /// </summary>
        private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("{00aac56b-cd44-11d0-8cc2-00c04fc295ee}");
        /// <summary>
        /// Flag values copied into WINTRUST_DATA; together they ask for no UI, a file-based check,
        /// and a revocation check of the end certificate that uses only cached data.
        /// </summary>
        private const UInt32 WTD_REVOCATION_CHECK_END_CERT = 0x00000020;
        private const UInt32 WTD_CACHE_ONLY_URL_RETRIEVAL = 0x00001000;
        private const UInt32 WTD_STATEACTION_IGNORE = 0x00000000;
        private const UInt32 WTD_UI_NONE = 2;
        private const UInt32 WTD_UICONTEXT_EXECUTE = 0x00000000;
        private const UInt32 WTD_CHOICE_FILE = 1;
        private const UInt32 WTD_REVOKE_NONE = 0x00000000;

        private static class NativeMethods
        {
            [DllImport("Wintrust.dll", CharSet = CharSet.Auto, SetLastError = true)]
            internal static extern UInt32 WinVerifyTrust(IntPtr hWnd, IntPtr pgActionID, IntPtr pWVTData);

        }
        /// <summary>
        /// Managed mirror of the native file-info structure; its field order and types must match
        /// it for Marshal.StructureToPtr to lay it out correctly.
        /// </summary>
        private struct WINTRUST_FILE_INFO : IDisposable
        {
            public UInt32 CbStruct;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string PcwszFilePath;
            public IntPtr HFile;
            public IntPtr PgKnownSubject;
            /// <summary>
            /// Frees a known-subject GUID only when one was allocated; VerifyFileTrust leaves it
            /// zero.
            /// </summary>
            public void Dispose()
            {
                if (IntPtr.Zero != this.PgKnownSubject)
                {
                    Marshal.DestroyStructure(this.PgKnownSubject, typeof(Guid));
                    Marshal.FreeHGlobal(this.PgKnownSubject);
                }
            }
        };

        private struct WINTRUST_DATA : IDisposable
        {
            public UInt32 CbStruct;
            public IntPtr PPolicyCallbackData;
            public IntPtr PSipClientData;
            public UInt32 DwUiChoice;
            public UInt32 FdwRevocationChecks;
            public UInt32 DwUnionChoice;
            public IntPtr PFile;
            public UInt32 DwStateAction;
            public IntPtr HWvtStateData;
            public IntPtr PwszUrlReference;
            public UInt32 DwProvFlags;
            public UInt32 DwUiContext;

            /// <summary>
            /// Only the file union choice owns PFile. The structure is read back so that its nested
            /// pointer can be released, then the marshalled path string is destroyed and the block
            /// freed.
            /// </summary>
            public void Dispose()
            {
                if (WTD_CHOICE_FILE != this.DwUnionChoice)
                {
                    return;
                }
                WINTRUST_FILE_INFO fileInfo = (WINTRUST_FILE_INFO)Marshal.PtrToStructure(this.PFile, typeof(WINTRUST_FILE_INFO));
                fileInfo.Dispose();
                Marshal.DestroyStructure(this.PFile, typeof(WINTRUST_FILE_INFO));
                Marshal.FreeHGlobal(this.PFile);
            }
        }
        /// <summary>
        /// The &amp;&amp; short-circuits, so the hash comparison runs only after WinVerifyTrust
        /// accepts the file.
        /// </summary>
        public static bool AuthernicateDLL(string dllPath)
        {
            if (VerifyFileTrust(dllPath) && VerifyFileSignatureRootHash(dllPath, IntelHash))
                return true;
            else
                return false;
        }

        /// <summary>
        /// Returns true only when WinVerifyTrust returns zero. Any managed exception while building
        /// or marshalling the structures turns into false, and an empty name throws
        /// ArgumentException before anything is allocated.
        /// </summary>
        public static bool VerifyFileTrust(String fileName)
        {
            if (String.IsNullOrEmpty(fileName))
            {
                throw new ArgumentException();
            }
            // Environment variables in the name are expanded, so a path such as %SystemRoot%\x.dll
            // reaches the API as a full path.
            String fullPathFileName = Environment.ExpandEnvironmentVariables(fileName);


            IntPtr pGuid = IntPtr.Zero;
            IntPtr pData = IntPtr.Zero;
            try
            {
                // create wtd and wfd
                pGuid = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Guid)));
                pData = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_DATA)));

                WINTRUST_FILE_INFO FileInfo = new WINTRUST_FILE_INFO();
                FileInfo.PcwszFilePath = fullPathFileName;
                FileInfo.PgKnownSubject = IntPtr.Zero;
                FileInfo.HFile = IntPtr.Zero;
                // CbStruct is set from the marshalled size so the API can recognize the
                // structure's layout.
                FileInfo.CbStruct = (UInt32)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));

                WINTRUST_DATA WinTrustData = new WINTRUST_DATA();
                WinTrustData.CbStruct = (UInt32)Marshal.SizeOf(typeof(WINTRUST_DATA));
                // Revocation checking of the end certificate is requested through the provider
                // flags, while FdwRevocationChecks itself is set to none.
                WinTrustData.DwProvFlags = WTD_REVOCATION_CHECK_END_CERT | WTD_CACHE_ONLY_URL_RETRIEVAL;
                WinTrustData.DwStateAction = WTD_STATEACTION_IGNORE;
                WinTrustData.DwUiChoice = WTD_UI_NONE;
                WinTrustData.DwUiContext = WTD_UICONTEXT_EXECUTE;
                WinTrustData.DwUnionChoice = WTD_CHOICE_FILE;
                WinTrustData.FdwRevocationChecks = WTD_REVOKE_NONE;
                WinTrustData.HWvtStateData = IntPtr.Zero;
                // PFile points to its own unmanaged block, which the first StructureToPtr below
                // fills with the file info.
                WinTrustData.PFile = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
                WinTrustData.PPolicyCallbackData = IntPtr.Zero;
                WinTrustData.PSipClientData = IntPtr.Zero;
                WinTrustData.PwszUrlReference = IntPtr.Zero;

                // All three structures must be in unmanaged memory before the call, because
                // WinVerifyTrust receives only pointers.
                Marshal.StructureToPtr(FileInfo, WinTrustData.PFile, false);
                Marshal.StructureToPtr(WINTRUST_ACTION_GENERIC_VERIFY_V2, pGuid, true);
                Marshal.StructureToPtr(WinTrustData, pData, true);
                return NativeMethods.WinVerifyTrust(
                    IntPtr.Zero,
                    pGuid,
                    pData) == 0;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                // Both pointers start as zero, so a block whose allocation never happened is not
                // freed.
                if (IntPtr.Zero != pGuid)
                {
                    Marshal.FreeHGlobal(pGuid);
                }
                if (IntPtr.Zero != pData)
                {
                    Marshal.FreeHGlobal(pData);
                }
            }
        }

        public static bool VerifyFileSignatureRootHash(String fileName, String[] hashes)
        {
            if (String.IsNullOrEmpty(fileName))
                throw new ArgumentException();

            // CreateFromSignedFile reads the certificate from the file's signature, and
            // GetCertHashString returns its SHA-1 hash as uppercase hex, which is why the
            // comparison ignores case.
            var cert = X509Certificate.CreateFromSignedFile(fileName);
            string certRoothash = cert.GetCertHashString();
            // True if any listed hash matches; an empty list gives false.
            return hashes.Select(hash => string.Equals(hash, certRoothash, StringComparison.InvariantCultureIgnoreCase))
                .Any(valid => valid);
        }
    }
}
