/*
 * Hands a downloaded, verified update package over to DraviDex.Updater.exe. The updater is first
 * copied to a temporary folder, so that it can replace its own file in the install directory, and
 * is then started with administrator rights ("runas"), since the install directory may need them.
 * A declined elevation prompt surfaces as Win32Exception from Start.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace DraviDex.Updater
{
    public sealed class UpdateLauncher
    {
        public Process Start(string updaterPath, string packagePath, string installDirectory, int processId, bool relaunch)
        {
            if (!File.Exists(updaterPath)) throw new FileNotFoundException("未找到更新程序。", updaterPath);
            if (!File.Exists(packagePath)) throw new FileNotFoundException("未找到更新包。", packagePath);
            string folder = Path.Combine(Path.GetTempPath(), "DraviDex.Updater-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string copy = Path.Combine(folder, Path.GetFileName(updaterPath));
            File.Copy(updaterPath, copy);
            var arguments = "--package " + Quote(packagePath) + " --install " + Quote(installDirectory) + " --pid " + processId + (relaunch ? " --relaunch" : string.Empty);
            return Process.Start(new ProcessStartInfo(copy, arguments) { UseShellExecute = true, Verb = "runas", WorkingDirectory = folder });
        }

        internal static string Quote(string value) => "\"" + (value ?? string.Empty).TrimEnd('\\') + "\"";
    }
}
