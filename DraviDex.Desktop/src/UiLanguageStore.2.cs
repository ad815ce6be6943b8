/*
 * Persists the UI language choice as a short code in a single text file.
 */
using System;
using System.IO;

namespace DraviDex.Desktop;

public sealed class UiLanguageStore
{
    private readonly string _path;
    public UiLanguageStore(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Language settings path is required.", nameof(path));
        _path = path;
    }
    public UiLanguage Load()
    {
        // Only a file whose trimmed text equals "ug", ignoring case, yields Uyghur; a missing
        // file, any other text or a read error gives Chinese.
        try { return File.Exists(_path) && string.Equals(File.ReadAllText(_path).Trim(), "ug", StringComparison.OrdinalIgnoreCase) ? UiLanguage.Uyghur : UiLanguage.Chinese; }
        catch { return UiLanguage.Chinese; }
    }
    public void Save(UiLanguage language)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(_path));
        if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
        // Writes a temporary file first, then replaces or moves it into place, so the target is
        // swapped in whole rather than written in stages.
        var temp = _path + ".tmp";
        File.WriteAllText(temp, language == UiLanguage.Uyghur ? "ug" : "zh");
        if (File.Exists(_path)) File.Replace(temp, _path, null); else File.Move(temp, _path);
    }
}
