/*
 * Persists the UI language as a short code in one text file and reads it back, treating a missing,
 * unreadable or unrecognised file as Chinese.
 */
using System;
using System.IO;

namespace DraviDex.Desktop
{
    public sealed class UiLanguageStore
    {
        private readonly string _path;

        public UiLanguageStore(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentException("Language settings path is required.", "path");
            }

            _path = path;
        }

        public UiLanguage Load()
        {
            try
            {
                // Only the Uyghur code, trimmed and compared case-insensitively, selects Uyghur;
                // any exception while reading also yields Chinese, so Load never throws.
                return File.Exists(_path) &&
                    string.Equals(File.ReadAllText(_path).Trim(), "ug", StringComparison.OrdinalIgnoreCase)
                        ? UiLanguage.Uyghur
                        : UiLanguage.Chinese;
            }
            catch
            {
                return UiLanguage.Chinese;
            }
        }

        public void Save(UiLanguage language)
        {
            var directory = Path.GetDirectoryName(Path.GetFullPath(_path));
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Writing to a side file and then swapping or moving it in keeps a half-written value
            // off the settings path.
            var temporaryPath = _path + ".tmp";
            File.WriteAllText(temporaryPath, language == UiLanguage.Uyghur ? "ug" : "zh");
            if (File.Exists(_path))
            {
                File.Replace(temporaryPath, _path, null);
                return;
            }

            File.Move(temporaryPath, _path);
        }
    }
}
