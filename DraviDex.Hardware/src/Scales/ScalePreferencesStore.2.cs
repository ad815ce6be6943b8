/*
 * Loads and saves ScalePreferences as XML at one path, which is made absolute in the constructor.
 * Load returns defaults instead of throwing for a missing, unreadable or malformed file. Save
 * writes a sibling .tmp file first and then replaces or moves it onto the real path.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace DraviDex.Hardware.Scales
{
    public sealed class ScalePreferencesStore
    {
        private readonly string _path;

        public ScalePreferencesStore(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentException("Scale settings path is required.", nameof(path));
            _path = Path.GetFullPath(path);
        }

        public ScalePreferences Load()
        {
            if (!File.Exists(_path))
                return new ScalePreferences();
            try
            {
                var serializer = new XmlSerializer(typeof(ScalePreferences));
                using (var stream = File.OpenRead(_path))
                    return (ScalePreferences)serializer.Deserialize(stream) ?? new ScalePreferences();
            }
            catch
            {
                return new ScalePreferences();
            }
        }

        public void Save(ScalePreferences preferences)
        {
            if (preferences == null)
                throw new ArgumentNullException(nameof(preferences));
            var directory = Path.GetDirectoryName(_path);
            if (!string.IsNullOrWhiteSpace(directory))
                Directory.CreateDirectory(directory);
            var temporaryPath = _path + ".tmp";
            var serializer = new XmlSerializer(typeof(ScalePreferences));
            using (var stream = new FileStream(temporaryPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                serializer.Serialize(stream, preferences);
                // Flush(true) pushes the bytes through to disk before the temporary file is
                // swapped in.
                stream.Flush(true);
            }
            // File.Replace needs an existing destination, so the first save moves the temporary
            // file instead.
            if (File.Exists(_path))
                File.Replace(temporaryPath, _path, null);
            else
                File.Move(temporaryPath, _path);
        }
    }
}
