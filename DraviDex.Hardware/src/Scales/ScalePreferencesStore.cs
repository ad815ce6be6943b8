/*
 * Loads and saves scale preferences as XML at one full path fixed at construction. Loading never
 * throws: a missing or unreadable file yields defaults. Saving writes a sibling temporary file,
 * forces it to disk, then swaps it into place, so a half-written file never replaces the existing
 * settings.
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
            if(string.IsNullOrWhiteSpace(path))throw new ArgumentException("Scale settings path is required.",nameof(path));
            _path=Path.GetFullPath(path);
        }

        public ScalePreferences Load()
        {
            if(!File.Exists(_path))return new ScalePreferences();
            try
            {
                var serializer=new XmlSerializer(typeof(ScalePreferences));
                // A deserialized null still yields defaults, so callers always get an object.
                using(var stream=File.OpenRead(_path))
                    return (ScalePreferences)serializer.Deserialize(stream)??new ScalePreferences();
            }
            catch
            {
                // Migration/config rot should not block POS startup.
                return new ScalePreferences();
            }
        }

        public void Save(ScalePreferences preferences)
        {
            if(preferences==null)throw new ArgumentNullException(nameof(preferences));
            string directory=Path.GetDirectoryName(_path);
            if(!string.IsNullOrWhiteSpace(directory))Directory.CreateDirectory(directory);
            // The temporary file sits beside the target, for example settings.xml.tmp, which keeps
            // the final replace or move within one directory.
            string temp=_path+".tmp";
            var serializer=new XmlSerializer(typeof(ScalePreferences));
            using(var stream=new FileStream(temp,FileMode.Create,FileAccess.Write,FileShare.None))
            {
                serializer.Serialize(stream,preferences);
                stream.Flush(true);
            }
            if(File.Exists(_path))File.Replace(temp,_path,null);
            else File.Move(temp,_path);
        }
    }
}
