/*
 * The promo slides the customer display rotates through: image files kept in a "promo-slides"
 * folder under the root directory, and the slideshow interval kept as PromoSlideSettings in
 * promo-slides.xml beside it. Changed is raised after every add, removal or interval change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace DraviDex.Desktop
{
    public sealed class PromoSlideLibrary
    {
        private static readonly string[] ImageExtensions = { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp" };
        private readonly string _folder;
        private readonly string _settingsPath;
        private PromoSlideSettings _settings;

        public PromoSlideLibrary(string rootDirectory)
        {
            if (string.IsNullOrWhiteSpace(rootDirectory)) throw new ArgumentException("Root directory is required.", nameof(rootDirectory));
            _folder = Path.Combine(rootDirectory, "promo-slides");
            _settingsPath = Path.Combine(rootDirectory, "promo-slides.xml");
            _settings = LoadSettings();
        }

        public event EventHandler Changed;

        /// <summary>The slide files, in name order, which is the order they were added in.</summary>
        public IReadOnlyList<string> Files =>
            Directory.Exists(_folder)
                ? Directory.GetFiles(_folder).Where(IsImage).OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ToList()
                : new List<string>();

        public int IntervalSeconds => _settings.IntervalSeconds;

        /// <summary>Copies an image into the library; the copy's name starts with the time it was added.</summary>
        public string Add(string sourcePath)
        {
            return AddBytes(Path.GetFileName(sourcePath), File.ReadAllBytes(sourcePath));
        }

        public string AddBytes(string fileName, byte[] content)
        {
            if (!IsImage(fileName)) throw new ArgumentException("不是支持的图片文件：" + fileName);
            Directory.CreateDirectory(_folder);
            string target = Path.Combine(_folder, DateTime.Now.ToString("yyyyMMddHHmmssfff") + "-" + Path.GetFileName(fileName));
            File.WriteAllBytes(target, content);
            OnChanged();
            return target;
        }

        public void Remove(string path)
        {
            string full = Path.GetFullPath(path);
            if (!string.Equals(Path.GetDirectoryName(full), Path.GetFullPath(_folder), StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("图片不在宣传图片库中：" + path);
            File.Delete(full);
            OnChanged();
        }

        public void SetIntervalSeconds(int seconds)
        {
            var settings = new PromoSlideSettings { IntervalSeconds = seconds };
            Directory.CreateDirectory(Path.GetDirectoryName(_settingsPath));
            using (var stream = File.Create(_settingsPath)) new XmlSerializer(typeof(PromoSlideSettings)).Serialize(stream, settings);
            _settings = settings;
            OnChanged();
        }

        private PromoSlideSettings LoadSettings()
        {
            try
            {
                using (var stream = File.OpenRead(_settingsPath))
                    return (PromoSlideSettings)new XmlSerializer(typeof(PromoSlideSettings)).Deserialize(stream);
            }
            catch (Exception)
            {
                return new PromoSlideSettings();
            }
        }

        private static bool IsImage(string path) =>
            ImageExtensions.Contains(Path.GetExtension(path ?? string.Empty).ToLowerInvariant());

        private void OnChanged() => Changed?.Invoke(this, EventArgs.Empty);
    }
}
