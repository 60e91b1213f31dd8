using System;
using System.Runtime.InteropServices;

namespace PrisaTo.Module
{
    /// <summary>
    /// Thin wrapper over the maker's native ALSTS_x64.dll.
    /// </summary>
    public class ALSTSModule : NativeModule
    {
        private const string DLL_NAME = "ALSTS_x64.dll";

        /// <summary>
        /// Lazy builds the single instance on first access to Instance. Its default mode is
        /// thread-safe, so the constructor runs once.
        /// </summary>
        private static readonly Lazy<ALSTSModule> _instance = new(() => new ALSTSModule());
        public static ALSTSModule Instance => _instance.Value;

        private ALSTSModule() : base("ALSTS") { }

        /// <summary>
        /// CharSet.Unicode passes strings to the exports as UTF-16.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "Initialize", CharSet = CharSet.Unicode)]
        private static extern void NativeInitialize(string appName);

        [DllImport(DLL_NAME, EntryPoint = "ExecuteAction", CharSet = CharSet.Unicode)]
        private static extern void NativeExecuteAction(string actionId);

        [DllImport(DLL_NAME, EntryPoint = "Exit", CharSet = CharSet.Unicode)]
        private static extern void NativeExit();

        public void Initialize(string appName) => Call(() => NativeInitialize(appName), nameof(Initialize));

        public void ExecuteAction(string actionId) => Call(() => NativeExecuteAction(actionId), nameof(ExecuteAction));

        public void Exit() => Call(NativeExit, nameof(Exit));
    }
}
