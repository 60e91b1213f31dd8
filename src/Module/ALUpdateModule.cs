using System;
using System.Runtime.InteropServices;

namespace PrisaTo.Module
{
    /// <summary>
    /// Thin wrapper over the maker's native ALUpdate_x64.dll. Init and CheckEULA are the licence
    /// gate: a missing or refused DLL throws to their callers, so the program does not start.
    /// </summary>
    public class ALUpdateModule : NativeModule
    {
        private const string DLL_NAME = "ALUpdate_x64.dll";

        private static readonly Lazy<ALUpdateModule> _instance = new(() => new ALUpdateModule());
        public static ALUpdateModule Instance => _instance.Value;

        private ALUpdateModule() : base("ALUpdate") { }

        [DllImport(DLL_NAME, EntryPoint = "Init", CharSet = CharSet.Unicode)]
        private static extern void NativeInit(string appName);

        [DllImport(DLL_NAME, EntryPoint = "CheckEULA", CharSet = CharSet.Unicode)]
        private static extern void NativeCheckEULA();

        [DllImport(DLL_NAME, EntryPoint = "Exit", CharSet = CharSet.Unicode)]
        private static extern void NativeExit();

        public void Init(string appName) => NativeInit(appName);

        public void CheckEULA() => NativeCheckEULA();

        public void Exit() => Call(NativeExit, nameof(Exit));
    }
}
