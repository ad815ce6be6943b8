/*
 * Turns one line of scale output into a weight, a unit and an optional stability flag. Parse
 * strips framing characters and a leading marker, then routes by protocol name either to one
 * parser or, for auto and unknown names, through a fixed chain of parsers. Several parsers fall
 * through to others, so the first pattern that matches wins, and null means no weight was
 * recognized. Units come out as kg or g, with kg used when the line gives none.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace DraviDex.Hardware.Scales
{
    public static class ScaleProtocolParser
    {
        /// <summary>
        /// Matches frames marked GS or NT, such as GS,1.250,kg; GS makes the reading stable and NT
        /// unstable.
        /// </summary>
        private static readonly Regex DahuaStable=new Regex(
            @"^(?:ST,)?\s*(GS|NT)\s*,\s*([+\-]?\d+\.?\d*)\s*,?\s*(kg|g)?",
            RegexOptions.IgnoreCase|RegexOptions.Compiled);
        // Some Dahua/TM scales use a grams-only variable stream: W000080 /0
        private static readonly Regex DahuaGrams=new Regex(
            @"^W\s*([+\-]?\d{6})(?:\s|$)",
            RegexOptions.IgnoreCase|RegexOptions.Compiled);
        /// <summary>
        /// Not anchored at the end, so W12.5kg yields 12.5 kg and any trailing text is ignored.
        /// </summary>
        private static readonly Regex WPrefix=new Regex(
            @"^W\s*([+\-]?\d+\.?\d*)\s*(kg|g)?",
            RegexOptions.IgnoreCase|RegexOptions.Compiled);
        private static readonly Regex Toledo=new Regex(
            @"^([+\-]?\d+\.?\d*)\s*(kg|g)?",
            RegexOptions.IgnoreCase|RegexOptions.Compiled);
        private static readonly Regex DecimalNumber=new Regex(
            @"([+\-]?\d+\.\d+)\s*(kg|g)?",
            RegexOptions.IgnoreCase|RegexOptions.Compiled);
        /// <summary>
        /// Takes the first number anywhere in the line, with up to six integer digits and four
        /// decimals.
        /// </summary>
        private static readonly Regex CashRegisterNumber=new Regex(
            @"([+\-]?\d{1,6}\.?\d{0,4})\s*(kg|g)?",
            RegexOptions.IgnoreCase|RegexOptions.Compiled);

        public static ScaleReading Parse(string line,string protocol)
        {
            // The framing bytes STX, ETX and EOT, along with NUL, spaces and line breaks, are
            // trimmed from both ends.
            string value=(line??string.Empty).Trim('\r','\n','\0',' ','\u0002','\u0003','\u0004');
            if(value.Length==0)return null;
            // Only one leading marker is removed, together with a comma, semicolon or colon that
            // follows it.
            value=Regex.Replace(value,@"^(?:\u0002|\u0003|\u0004|STX|SOH|ETX|ENQ|ST)\s*[,;:]?\s*","", RegexOptions.IgnoreCase);

            switch((protocol??"auto").Trim().ToLowerInvariant())
            {
                case "dahua":
                case "tm":
                    return ParseDahua(value);
                case "dingjian":
                case "cas":
                case "top":
                    return ParseDingjian(value);
                case "toledo":
                    return ParseToledo(value);
                case "yaohua":
                    return ParseYaohua(value);
                case "cashreg":
                    return ParseCashRegister(value);
                default:
                    // Each parser returns null when nothing matches, so the chain stops at the
                    // first parser that recognizes the line.
                    return ParseDahua(value)??ParseDingjian(value)??ParseToledo(value)
                        ??ParseYaohua(value)??ParseCashRegister(value)??ParseGeneric(value);
            }
        }

        private static ScaleReading ParseDahua(string line)
        {
            var stable=DahuaStable.Match(line);
            if(stable.Success && TryDecimal(stable.Groups[2].Value,out var weight))
            {
                bool isStable=stable.Groups[1].Value.Equals("GS",StringComparison.OrdinalIgnoreCase);
                return new ScaleReading(weight,Unit(stable.Groups[3].Value),isStable);
            }

            // Tried before the W-prefix parser: W000080 becomes 80 grams, or 0.080 kg, whereas the
            // W-prefix pattern would read 000080 as 80 kg.
            var grams=DahuaGrams.Match(line);
            // A null stability flag leaves the decision to the tracker's repeated-sample rule.
            if(grams.Success && TryDecimal(grams.Groups[1].Value,out var gramsValue))
                return new ScaleReading(gramsValue/1000m,"kg",null);
            return ParseDingjian(line);
        }

        private static ScaleReading ParseDingjian(string line)
        {
            var match=WPrefix.Match(line);
            if(!match.Success)
            {
                // Status frames with an optional US prefix; as in the Dahua pattern, GS sets
                // stable and NT unstable.
                match=Regex.Match(line,
                    @"^(?:US\s*,?\s*)?(GS|NT)\s*,?\s*([+\-]?\d+\.?\d*)\s*,?\s*(kg|g)?",
                    RegexOptions.IgnoreCase);
                if(match.Success)
                {
                    if(!TryDecimal(match.Groups[2].Value,out var gs))
                        return null;
                    bool isStable=match.Groups[1].Value.Equals("GS",StringComparison.OrdinalIgnoreCase);
                    return new ScaleReading(gs,Unit(match.Groups[3].Value),isStable);
                }
            }
            if(!match.Success)
            {
                match=Regex.Match(line,@"^((?:\+|-)?\d{1,4}\.?\d{1,4})\s*(kg|g)?",RegexOptions.IgnoreCase);
                if(match.Success) return FromMatch(match,1,2);
            }
            if(!match.Success)return null;
            return FromMatch(match,1,2);
        }

        private static ScaleReading ParseToledo(string line)
        {
            var match=Toledo.Match(line);
            if(!match.Success)return null;
            return FromMatch(match,1,2);
        }

        private static ScaleReading ParseYaohua(string line)
        {
            // Drops one leading SOI, equals sign or W marker, then searches for a number with a
            // decimal point; bare integers do not match.
            string value=Regex.Replace(line,@"^(SOI|=|W)\s*",string.Empty,RegexOptions.IgnoreCase);
            var match=DecimalNumber.Match(value);
            if(!match.Success)return null;
            return FromMatch(match,1,2);
        }

        private static ScaleReading ParseCashRegister(string line)
        {
            return ParseDahua(line)??ParseDingjian(line)??ParseYaohua(line)??ParseCashRegisterCompact(line);
        }

        private static ScaleReading ParseCashRegisterCompact(string line)
        {
            var match=CashRegisterNumber.Match(line);
            if(!match.Success)return null;
            // Values of 100000 or more are rejected, so 123456 fails even though the pattern
            // matches it.
            if(!TryDecimal(match.Groups[1].Value,out var value)||value>=100000m)return null;
            return new ScaleReading(value,Unit(match.Groups[2].Value),null);
        }

        private static ScaleReading ParseGeneric(string line)
        {
            // Last resort: the first decimal number anywhere in the line, recorded in kg.
            var match=DecimalNumber.Match(line);
            if(!match.Success)return null;
            if(!TryDecimal(match.Groups[1].Value,out var value))return null;
            return new ScaleReading(value,"kg",null);
        }

        private static ScaleReading FromMatch(Match match,int group,int unitGroup)
        {
            // Weights above 99999 are treated as unrecognized; 99999 itself is accepted.
            if(!TryDecimal(match.Groups[group].Value,out var weight)||weight>99999m)
                return null;
            return new ScaleReading(weight,Unit(match.Groups[unitGroup].Value),null);
        }

        private static bool TryDecimal(string value,out decimal weight)
        {
            // Invariant culture keeps the point as the decimal separator whatever the machine's
            // regional settings are.
            return decimal.TryParse(value,NumberStyles.Float,CultureInfo.InvariantCulture,out weight);
        }

        private static string Unit(string raw)
        {
            return string.IsNullOrWhiteSpace(raw)?"kg":raw.ToLowerInvariant();
        }
    }
}
