/*
 * Holds the cashier screen's display settings and saves them as XML. PosUiPreferences keeps the
 * raw user values, the last chosen categories and the action button preferences. It derives pixel
 * sizes from clamped copies of the card level and the button scale. PosUiPreferencesStore reads
 * the object back from one fixed path, falling back to defaults, and writes it to a temporary file
 * that then replaces the target.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace DraviDex.Desktop
{
    public sealed class PosUiPreferences
    {
        public int ProductCardLevel { get; set; } = 5;
        public int ActionButtonScale { get; set; } = 100;
        public bool ShowSecondaryCategories { get; set; } = true;
        public bool VoiceAnnouncementsEnabled { get; set; } = true;
        public string LastSelectedTopCategoryId { get; set; } = string.Empty;
        public string LastSelectedSecondaryCategoryId { get; set; } = string.Empty;
        public List<PosActionButtonPreference> ActionButtons { get; set; } = new List<PosActionButtonPreference>();

        /// <summary>
        /// The stored values stay as entered. Only the derived sizes use these clamped copies:
        /// level 1 to 10 and scale 80 to 120 percent.
        /// </summary>
        private int EffectiveCardLevel => Math.Max(1, Math.Min(10, ProductCardLevel));
        private int EffectiveActionScale => Math.Max(80, Math.Min(120, ActionButtonScale));

        /// <summary>
        /// Width grows by 8 units per level, from 118 at level 1 to 190 at level 10. Level 5 gives
        /// 150, and the height and image height keep the 176:150 and 106:150 ratios, giving 176 and
        /// 106.
        /// </summary>
        public double ProductCardWidth => 110d + (EffectiveCardLevel * 8d);
        public double ProductCardHeight => Math.Round(ProductCardWidth * 176d / 150d, 0);
        public double ProductImageHeight => Math.Round(ProductCardWidth * 106d / 150d, 0);
        /// <summary>
        /// At scale 100 the button is 72 by 62 with a 24 icon. A stored 150 clamps to 120, giving
        /// 86 by 74 with a 29 icon.
        /// </summary>
        public double ActionButtonWidth => Math.Round(72d * EffectiveActionScale / 100d, 0);
        public double ActionButtonHeight => Math.Round(62d * EffectiveActionScale / 100d, 0);
        public double ActionIconSize => Math.Round(24d * EffectiveActionScale / 100d, 0);
    }

    public sealed class PosUiPreferencesStore
    {
        private readonly string _path;

        public PosUiPreferencesStore(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentException("UI preferences path is required.", "path");
            }

            // The path is made absolute once, so a later change of the working directory does not
            // move the file.
            _path = Path.GetFullPath(path);
        }

        /// <summary>
        /// Never throws. A missing file, a null result from deserialization, or any read or parse
        /// error all return fresh defaults.
        /// </summary>
        public PosUiPreferences Load()
        {
            try
            {
                if (!File.Exists(_path))
                {
                    return new PosUiPreferences();
                }

                XmlSerializer serializer = new XmlSerializer(typeof(PosUiPreferences));
                using (FileStream stream = File.OpenRead(_path))
                {
                    return (PosUiPreferences)serializer.Deserialize(stream) ?? new PosUiPreferences();
                }
            }
            catch
            {
                return new PosUiPreferences();
            }
        }

        public void Save(PosUiPreferences preferences)
        {
            if (preferences == null)
            {
                throw new ArgumentNullException("preferences");
            }

            string directory = Path.GetDirectoryName(_path);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // The unique suffix stops two saves from sharing one temporary file. The full XML is
            // written there before the old file is touched.
            string temporaryPath = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            XmlSerializer serializer = new XmlSerializer(typeof(PosUiPreferences));
            using (FileStream stream = File.Create(temporaryPath))
            {
                serializer.Serialize(stream, preferences);
            }

            // File.Move on .NET Framework will not overwrite an existing file, so the current one
            // is replaced in one step instead.
            if (File.Exists(_path))
            {
                File.Replace(temporaryPath, _path, null);
            }
            else
            {
                File.Move(temporaryPath, _path);
            }
        }
    }
}
