using System;

namespace PrisaTo.Module
{
    /// <summary>
    /// Base of the wrappers over the maker's native DLLs. Each DllImport goes through
    /// NativeLibraryResolver's signature check. Calls made through Call are logged and skipped
    /// when the DLL is absent or refused; the licence calls do not use it.
    /// </summary>
    public abstract class NativeModule
    {
        private readonly string _name;

        protected NativeModule(string name)
        {
            _name = name;
            try
            {
                NativeLibraryResolver.EnsureRegistered();
            }
            catch (Exception ex)
            {
                Logger.LogError($"[{_name}] Failed to register resolver: {ex.Message}", ex);
            }
        }

        protected void Call(Action action, string function)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Logger.LogWarning($"[{_name}] {function} skipped: {ex.Message}");
            }
        }
    }
}
