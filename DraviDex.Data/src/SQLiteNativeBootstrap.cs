/*
 * Loads the bundled SQLite.Interop.dll that matches the process bitness, from an x86 or x64 folder
 * under the application base directory. This happens once per process, before any SQLite
 * connection opens. The bootstrapper and each repository call EnsureLoaded before connecting.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace DraviDex.Data
{
    public static class SQLiteNativeBootstrap
    {
        private static readonly object Sync = new object();
        /// <summary>
        /// Stays zero until a load succeeds, so a failed load is attempted again on the next call.
        /// This code never releases the handle.
        /// </summary>
        private static IntPtr _handle = IntPtr.Zero;

        public static void EnsureLoaded()
        {
            // Unlocked fast path. The check is repeated inside the lock, so threads racing past it
            // still load the module only once.
            if (_handle != IntPtr.Zero)
            {
                return;
            }
            lock (Sync)
            {
                if (_handle != IntPtr.Zero)
                {
                    return;
                }
                // IntPtr.Size 4 means a 32-bit process; any other size selects x64.
                string architecture = IntPtr.Size == 4 ? "x86" : "x64";
                string expected = Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory,
                    architecture,
                    "SQLite.Interop.dll");
                if (!File.Exists(expected))
                {
                    throw new DllNotFoundException(
                        "缺少 " + architecture + " 版 SQLite 原生组件：" + expected);
                }
                _handle = LoadLibrary(expected);
                if (_handle == IntPtr.Zero)
                {
                    // SetLastError on the import makes this the error code left by LoadLibrary.
                    int error = Marshal.GetLastWin32Error();
                    throw new DllNotFoundException(
                        "无法加载 SQLite 原生组件：" + expected +
                        "（Win32 错误 " + error + "）");
                }
            }
        }

        /// <summary>
        /// Same path computation as EnsureLoaded, without checking or loading the file.
        /// </summary>
        public static string NativePath
        {
            get
            {
                string architecture = IntPtr.Size == 4 ? "x86" : "x64";
                return Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory,
                    architecture,
                    "SQLite.Interop.dll");
            }
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibrary(string fileName);
    }
}
