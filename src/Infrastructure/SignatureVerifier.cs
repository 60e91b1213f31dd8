using AuthenticodeExaminer;

namespace PrisaTo.Infrastructure
{
    /// <summary>
    /// Authenticode check for the native libraries that NativeLibraryResolver loads.
    /// </summary>
    public static class SignatureVerifier
    {
        public static bool IsValid(string path)
        {
            return new FileInspector(path).Validate() == SignatureCheckResult.Valid;
        }
    }
}
