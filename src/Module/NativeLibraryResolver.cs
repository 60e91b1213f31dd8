/*
 * Intercepts native library loads requested by this assembly. For names in a case-insensitive
 * allow set, it loads a copy only if the copy is found in the app base directory or the current
 * directory and passes a signature check; otherwise it throws. Any other name returns zero, which
 * hands the load back to default probing. Registration happens once through a double-checked lock,
 * and the allow set can be changed at runtime under the same lock.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using PrisaTo.Common;
using PrisaTo.Infrastructure;

namespace PrisaTo.Module
{
    public static class NativeLibraryResolver
    {
        private static readonly object _lock = new();
        /// <summary>
        /// Volatile so the unlocked check in EnsureRegistered sees a write made under the lock on
        /// another thread.
        /// </summary>
        private static volatile bool _isRegistered = false;
        
        /// <summary>
        /// 관리할 네이티브 라이브러리 목록
        /// </summary>
        private static readonly HashSet<string> _supportedLibraries = new(StringComparer.OrdinalIgnoreCase)
         {
             "ALUpdate_x64.dll", 
             "ALSTS_x64.dll", 
         };

        /// <summary>
        /// 네이티브 라이브러리 리졸버를 등록
        /// </summary>
        public static void EnsureRegistered()
        {
            if (_isRegistered)
            {
                return; // 이미 등록된 경우 조기 반환
            }

            lock (_lock)
            {
                // The check is repeated because another thread may have registered while this one
                // waited for the lock. SetDllImportResolver throws if the assembly already has a
                // resolver.
                if (_isRegistered)
                {
                    return;
                }

                try
                {
                    NativeLibrary.SetDllImportResolver(
                        Assembly.GetExecutingAssembly(), 
                        DllImportResolver);
                    
                    // The flag is set only after registration succeeds, so a failed attempt
                    // rethrows and a later call can retry.
                    _isRegistered = true;
                    Logger.LogInformation("Native library resolver registered successfully");
                }
                catch (Exception ex)
                {
                    Logger.LogError("Failed to register native library resolver", ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// 리졸버 등록 상태 확인
        /// </summary>
        public static bool IsRegistered => _isRegistered;

        /// <summary>
        /// 지원하는 라이브러리 목록 조회
        /// </summary>
        public static IReadOnlySet<string> SupportedLibraries => _supportedLibraries;

        /// <summary>
        /// DLL 임포트 리졸버 메인 메서드
        /// </summary>
        private static IntPtr DllImportResolver(
            string libraryName, 
            Assembly assembly, 
            DllImportSearchPath? searchPath)
        {
            try
            {
                Logger.LogDebug($"DLL import resolver called for: {libraryName}");

                // 지원하지 않는 라이브러리는 기본 로딩 사용
                if (!_supportedLibraries.Contains(libraryName))
                {
                    Logger.LogDebug($"Library '{libraryName}' is not supported, using default loading");
                    // IntPtr.Zero tells the runtime to fall back to its own search for this name.
                    return IntPtr.Zero;
                }

                // DLL 경로 결정
                string dllPath = GetDllPath(libraryName);
                // An empty path means neither directory holds the file, or the path lookup threw.
                if (string.IsNullOrEmpty(dllPath))
                {
                    Logger.LogError($"Could not determine path for library: {libraryName}");
                    // Neither search directory holds the file; the default search is not tried,
                    // as it would load an unverified copy.
                    throw new DllNotFoundException($"Library file not found: '{libraryName}'");
                }

                // 파일 존재 확인
                if (!File.Exists(dllPath))
                {
                    // The file is checked again in case it disappeared after GetDllPath found it.
                    Logger.LogError($"Library file not found: {dllPath}");
                    throw new DllNotFoundException($"Library file not found: '{dllPath}'");
                }

                // 서명 검증
                if (!VerifyLibrarySignature(dllPath, libraryName))
                {
                    Logger.LogError($"Signature verification failed for: {dllPath}");
                    throw new DllNotFoundException($"Signature verification failed: '{libraryName}'");
                }

                Logger.LogInformation($"Loading verified library: {dllPath}");
                
                // 검증된 라이브러리 로드
                if (NativeLibrary.TryLoad(dllPath, out IntPtr handle))
                {
                    // The handle belongs to the runtime, which reuses it for every later call into
                    // this library.
                    return handle;
                }

                // TryLoad failed on a file that passed verification. The default search is not
                // tried, as it could load a different, unverified copy.
                throw new DllNotFoundException($"Failed to load verified library: '{dllPath}'");
            }
            catch (Exception ex)
            {
                // Every failure is logged and rethrown, so the DllNotFoundExceptions above are
                // logged twice and still reach the P/Invoke caller.
                Logger.LogError($"Error in DLL import resolver for '{libraryName}': {ex.Message}", ex);
                throw;
            }
        }

        /// <summary>
        /// DLL 파일의 전체 경로를 결정
        /// </summary>
        private static string GetDllPath(string libraryName)
        {
            // The base directory is searched first, so when both directories hold a copy, the
            // base-directory copy wins.
            try
            {
                // 1. 애플리케이션 베이스 디렉토리에서 찾기
                string appPath = Path.Combine(AppContext.BaseDirectory, libraryName);
                if (File.Exists(appPath))
                {
                    Logger.LogDebug($"Found library in app base directory: {appPath}");
                    return appPath;
                }

                // 2. 현재 작업 디렉토리에서 찾기
                string currentPath = Path.Combine(Environment.CurrentDirectory, libraryName);
                if (File.Exists(currentPath))
                {
                    Logger.LogDebug($"Found library in current directory: {currentPath}");
                    return currentPath;
                }

                Logger.LogWarning($"Library '{libraryName}' not found in any search path");
                return string.Empty;
            }
            catch (Exception ex)
            {
                // An exception while building or probing a path is reported the same way as not
                // found.
                Logger.LogError($"Error determining DLL path for '{libraryName}': {ex.Message}", ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// 라이브러리 서명 검증 수행
        /// </summary>
        private static bool VerifyLibrarySignature(string dllPath, string libraryName)
        {
            try
            {
                // Any exception during verification counts as a failed signature rather than
                // propagating.
                bool isValid = SignatureVerifier.IsValid(dllPath);
                
                if (isValid)
                {
                    Logger.LogDebug($"Signature verification passed for: {libraryName}");
                }
                else
                {
                    Logger.LogWarning($"Signature verification failed for: {libraryName}");
                }

                return isValid;
            }
            catch (Exception ex)
            {
                Logger.LogError($"Error during signature verification for '{libraryName}': {ex.Message}", ex);
                return false;
            }
        }

        /// <summary>
        /// 런타임에 지원 라이브러리 추가
        /// </summary>
        public static bool AddSupportedLibrary(string libraryName)
        {
            // The set compares names ignoring case, so adding "alupdate_x64.dll" returns false
            // because it duplicates an existing entry.
            if (string.IsNullOrWhiteSpace(libraryName))
            {
                return false;
            }

            lock (_lock)
            {
                bool added = _supportedLibraries.Add(libraryName);
                if (added)
                {
                    Logger.LogInformation($"Added supported library: {libraryName}");
                }
                return added;
            }
        }

        /// <summary>
        /// 런타임에 지원 라이브러리 제거
        /// </summary>
        public static bool RemoveSupportedLibrary(string libraryName)
        {
            if (string.IsNullOrWhiteSpace(libraryName))
            {
                return false;
            }

            lock (_lock)
            {
                // Removing a name only affects loads after this point; a library already loaded
                // stays loaded.
                bool removed = _supportedLibraries.Remove(libraryName);
                if (removed)
                {
                    Logger.LogInformation($"Removed supported library: {libraryName}");
                }
                return removed;
            }
        }
    }
}
