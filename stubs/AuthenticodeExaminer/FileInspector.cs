// Stand-in for the AuthenticodeExaminer package, which no registry here serves. Written from
// PrisaTo's caller: checks a file's Authenticode signature through wintrust's WinVerifyTrust.
using System;
using System.Runtime.InteropServices;

namespace AuthenticodeExaminer
{
    public enum SignatureCheckResult
    {
        Valid,
        NoSignature,
        BadDigest,
        UntrustedRoot,
        Revoked,
        Expired,
        UnknownError,
    }

    public class FileInspector
    {
        private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        private const uint WTD_UI_NONE = 2;
        private const uint WTD_REVOKE_NONE = 0;
        private const uint WTD_CHOICE_FILE = 1;
        private const uint WTD_STATEACTION_VERIFY = 1;
        private const uint WTD_STATEACTION_CLOSE = 2;

        private readonly string _path;

        public FileInspector(string path) => _path = path;

        public SignatureCheckResult Validate()
        {
            var fileInfo = new WINTRUST_FILE_INFO
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
                pcwszFilePath = _path,
            };
            IntPtr pFile = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
            Marshal.StructureToPtr(fileInfo, pFile, false);
            try
            {
                var data = new WINTRUST_DATA
                {
                    cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                    dwUIChoice = WTD_UI_NONE,
                    fdwRevocationChecks = WTD_REVOKE_NONE,
                    dwUnionChoice = WTD_CHOICE_FILE,
                    pFile = pFile,
                    dwStateAction = WTD_STATEACTION_VERIFY,
                };
                var action = WINTRUST_ACTION_GENERIC_VERIFY_V2;
                uint result = WinVerifyTrust(new IntPtr(-1), ref action, ref data);

                // The state that the verify step opened is always closed again.
                data.dwStateAction = WTD_STATEACTION_CLOSE;
                WinVerifyTrust(new IntPtr(-1), ref action, ref data);

                return result switch
                {
                    0 => SignatureCheckResult.Valid,
                    0x800B0100 => SignatureCheckResult.NoSignature,      // TRUST_E_NOSIGNATURE
                    0x80096010 => SignatureCheckResult.BadDigest,        // TRUST_E_BAD_DIGEST
                    0x800B0109 => SignatureCheckResult.UntrustedRoot,    // CERT_E_UNTRUSTEDROOT
                    0x800B010C => SignatureCheckResult.Revoked,          // CERT_E_REVOKED
                    0x800B0101 => SignatureCheckResult.Expired,          // CERT_E_EXPIRED
                    _ => SignatureCheckResult.UnknownError,
                };
            }
            finally
            {
                Marshal.DestroyStructure<WINTRUST_FILE_INFO>(pFile);
                Marshal.FreeHGlobal(pFile);
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WINTRUST_DATA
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

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern uint WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, ref WINTRUST_DATA pWVTData);
    }
}
