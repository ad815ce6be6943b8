/*
 * Turns one text line from a scale into a ScaleReading, or returns null when nothing is
 * recognised. Parse trims line-ending, NUL and space characters, then picks a parser by protocol
 * name. For "auto" and any unknown name it tries each format in turn and ends with a generic
 * search for a decimal number. Several parsers fall through to others, so a line that misses its
 * own format may still be read by a looser one.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace DraviDex.Hardware.Scales
{
    public static class ScaleProtocolParser
    {
        /// <summary>
        /// Matches an optional ST prefix, a GS or NT state, a signed number and an optional kg or g
        /// unit; "ST,GS,+1.250,kg" gives 1.250 kg, stable.
        /// </summary>
        private static readonly Regex DahuaStable = new Regex(
            @"^(?:ST,)?\s*(GS|NT)\s*,\s*([+\-]?\d+\.?\d*)\s*,?\s*(kg|g)?",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Exactly six digits after W are read as grams, so W001250 becomes 1.25 kg.
        /// </summary>
        private static readonly Regex DahuaGrams = new Regex(
            @"^W\s*([+\-]?\d{6})(?:\s|$)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Regex WPrefix = new Regex(
            @"^W\s*([+\-]?\d+\.?\d*)\s*(kg|g)?",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Accepts one or two integer digits with up to five decimals at the very start of the
        /// line.
        /// </summary>
        private static readonly Regex Toledo = new Regex(
            @"^([+\-]?\d{1,2}\.?\d{0,5})\s*(kg|g)?",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Regex DecimalNumber = new Regex(
            @"([+\-]?\d+\.\d+)\s*(kg|g)?",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public static ScaleReading? Parse(string? line, string protocol)
        {
            var text = (line ?? string.Empty).Trim('\r', '\n', '\0', ' ');
            if (text.Length == 0)
                return null;
            // Protocol names are compared case-insensitively, and "dahua" and "tm" share one
            // parser.
            switch ((protocol ?? "auto").Trim().ToLowerInvariant())
            {
                case "dahua":
                case "tm":
                    return ParseDahua(text);
                case "dingjian":
                    return ParseDingjian(text);
                case "toledo":
                    return ParseToledo(text);
                case "yaohua":
                    return ParseYaohua(text);
                case "cashreg":
                    return ParseCashRegister(text);
                default:
                    // Order matters. ParseDahua itself falls back to ParseDingjian, and the Toledo
                    // pattern accepts any line that starts with a digit, so later parsers only see
                    // lines the earlier ones reject.
                    return ParseDahua(text) ?? ParseDingjian(text) ?? ParseToledo(text) ?? ParseYaohua(text) ??
                           ParseCashRegister(text) ?? ParseGeneric(text);
            }
        }

        private static ScaleReading? ParseDahua(string line)
        {
            var stable = DahuaStable.Match(line);
            if (stable.Success && TryDecimal(stable.Groups[2].Value, out var weight))
            {
                // Only GS gives a stable reading. NT gives false rather than null, which leaves
                // stability to the tracker's sample count.
                var state = stable.Groups[1].Value.Equals("GS", StringComparison.OrdinalIgnoreCase);
                return new ScaleReading(weight, Unit(stable.Groups[3].Value), state);
            }
            var grams = DahuaGrams.Match(line);
            if (grams.Success && TryDecimal(grams.Groups[1].Value, out var raw))
                return new ScaleReading(raw / 1000m, "kg", null);
            return ParseDingjian(line);
        }

        private static ScaleReading? ParseDingjian(string line)
        {
            var match = WPrefix.Match(line);
            return match.Success ? FromMatch(match, 1, 2) : null;
        }

        private static ScaleReading? ParseToledo(string line)
        {
            var match = Toledo.Match(line);
            return match.Success ? FromMatch(match, 1, 2) : null;
        }

        private static ScaleReading? ParseYaohua(string line)
        {
            // Strips one leading SOI, = or W marker, then searches the rest for a number that has
            // a decimal point.
            var prepared = Regex.Replace(line, @"^(SOI|=|W)\s*", string.Empty, RegexOptions.IgnoreCase);
            var match = DecimalNumber.Match(prepared);
            return match.Success ? FromMatch(match, 1, 2) : null;
        }

        private static ScaleReading? ParseCashRegister(string line)
        {
            return ParseDahua(line) ?? ParseDingjian(line) ?? ParseYaohua(line);
        }

        private static ScaleReading? ParseGeneric(string line)
        {
            var match = DecimalNumber.Match(line);
            if (!match.Success || !TryDecimal(match.Groups[1].Value, out var weight))
                return null;
            return new ScaleReading(weight, "kg", null);
        }

        private static ScaleReading? FromMatch(Match match, int group, int unitGroup)
        {
            // A weight above 99999 is rejected and returns null.
            if (!TryDecimal(match.Groups[group].Value, out var weight) || weight > 99999m)
                return null;
            return new ScaleReading(weight, Unit(match.Groups[unitGroup].Value), null);
        }

        private static bool TryDecimal(string value, out decimal weight)
        {
            return decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out weight);
        }

        private static string Unit(string? raw)
        {
            // A missing unit defaults to kg; any other unit is lower-cased, so KG and G compare
            // equal to kg and g.
            return string.IsNullOrWhiteSpace(raw) ? "kg" : raw!.ToLowerInvariant();
        }
    }
}
