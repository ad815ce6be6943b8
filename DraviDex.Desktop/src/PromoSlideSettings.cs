/*
 * Holds the XML-serialized promo slideshow interval in seconds, defaulting to 5.
 */
using System;

namespace DraviDex.Desktop
{
    [System.Xml.Serialization.XmlRoot("promoSlides")]
    public sealed class PromoSlideSettings
    {
        private int _intervalSeconds = 5;

        [System.Xml.Serialization.XmlElement("intervalSeconds")]
        public int IntervalSeconds
        {
            get => _intervalSeconds;
            // Clamps to 3–60, e.g. 1 becomes 3.
            set => _intervalSeconds = Math.Max(3, Math.Min(60, value));
        }
    }
}
