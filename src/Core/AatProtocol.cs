using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace EvvoNia.AAT.Core
{
    /// <summary>
    /// Protocol layer of the AAT Multiroom PMR integration.
    ///
    /// The device is a TCP line protocol:
    ///   - Commands are framed between square brackets with a "T001 " prefix, for
    ///     example "[T001 R1VOLUME]"; answers are bracketed as well.
    ///   - An answer body starts with one letter and a number, followed by the
    ///     function and its value. Only 'R' and 'N' answers are accepted.
    ///
    /// Everything here is static and has no dependency on the Crestron programs, so
    /// it can be tested with a plain compiler.
    /// </summary>
    public static class AatProtocol
    {
        /// <summary>Upper bound of the receive buffer.</summary>
        public const int MaxBuffer = 16384;

        /// <summary>Highest device volume level.</summary>
        public const int VolumeMax = 87;
        /// <summary>Width of the device tone range.</summary>
        public const int ToneMax = 14;
        /// <summary>Width of the device balance range.</summary>
        public const int BalanceMax = 20;

        /// <summary>
        /// Groups are the letter, the number, the function word, then any run of punctuation and
        /// spaces before the value. "N1 POWER ON" gives letter N, function POWER and value "ON". A
        /// space is required between the number and the function.
        /// </summary>
        private static readonly Regex MessageRx = new Regex(
            @"^([A-Za-z])(\d+)\s([A-Za-z]+)[^\sA-Za-z0-9]*\s*(.*)$",
            RegexOptions.Singleline | RegexOptions.CultureInvariant);

        /// <summary>
        /// Captures the model, the version, the power word, skips one word, then captures the
        /// timeout and all remaining zone tokens. The version allows dots, so "V2.00" stays one
        /// token.
        /// </summary>
        private static readonly Regex GetAllRx = new Regex(
            @"^(\w+)\s([\w.]+)\s(\w+)\s\w+\s(\w+)\s(.+)$",
            RegexOptions.Singleline | RegexOptions.CultureInvariant);

        /// <summary>Frame a command the way the device expects it.</summary>
        public static string Frame(string command)
        {
            return "[T001 " + command + "]";
        }

        /// <summary>
        /// Remove and return the complete bracketed messages of a receive buffer. A
        /// partial message at the end stays in the buffer. A buffer that grows beyond
        /// the limit without a complete message is discarded.
        /// </summary>
        public static List<string> Extract(StringBuilder buffer)
        {
            var result = new List<string>();
            var text = buffer.ToString();
            var index = 0;
            var end = text.Length;

            while (index < text.Length)
            {
                var open = text.IndexOf('[', index);
                // Without another '[' the rest cannot start a message, so all of it is dropped,
                // including any text before the first bracket.
                if (open < 0) { end = text.Length; break; }
                var close = text.IndexOf(']', open + 1);
                // An unclosed message is kept from its '[' so the next read can complete it. Text
                // before that bracket is dropped.
                if (close < 0) { end = open; break; }
                // "[]" yields an empty body, and a '[' inside a message stays in the body, so
                // "[a[b]" gives "a[b".
                result.Add(text.Substring(open + 1, close - open - 1));
                index = close + 1;
            }

            buffer.Remove(0, Math.Min(end, buffer.Length));
            // Only an unfinished message can remain at this point, so the limit only drops a
            // partial message longer than 16384 characters.
            if (buffer.Length > MaxBuffer) buffer.Clear();

            return result;
        }

        /// <summary>
        /// Parse one message body. Returns null for answers that do not match the
        /// expected shape.
        /// </summary>
        public static AatMessage Parse(string body)
        {
            if (body == null)
            {
                return null;
            }

            // The untrimmed body is still passed on unchanged as the last argument.
            var match = MessageRx.Match(body.Trim());
            if (!match.Success)
            {
                return null;
            }

            // The first token of a message is one letter plus a number ('R1').
            var prefix = match.Groups[1].Value;
            // Lower-case letters are accepted, so "r1 ..." reads as 'R'.
            var letter = char.ToUpperInvariant(prefix[0]);
            if (letter != 'R' && letter != 'N')
            {
                return null;
            }

            // The function is upper-cased and the value trimmed, so callers compare function names
            // in upper case.
            return new AatMessage(letter,
                match.Groups[3].Value.ToUpperInvariant(),
                match.Groups[4].Value.Trim(),
                body);
        }

        /// <summary>
        /// Parse the answer of the bulk GET ALL ZONES command into global state and
        /// one record per zone group (seven tokens: input, volume, mute, bass, treble,
        /// balance and one more). Returns null when the data does not match the
        /// expected shape.
        /// </summary>
        public static AatGetAll ParseGetAll(string data)
        {
            // Null data is matched as empty, which fails and returns null.
            var match = GetAllRx.Match(data ?? string.Empty);
            if (!match.Success)
            {
                return null;
            }

            // PowerOn is true only for ON in any case, and a non-numeric timeout becomes 0.
            var result = new AatGetAll
            {
                Model = match.Groups[1].Value,
                Firmware = FirmwareNumber(match.Groups[2].Value),
                PowerOn = string.Equals(match.Groups[3].Value, "ON", StringComparison.OrdinalIgnoreCase),
                TcpTimeout = ToInt(match.Groups[4].Value, 0)
            };

            // Runs of spaces or line breaks between tokens are dropped, so they cannot shift the
            // seven-token grouping.
            var tokens = match.Groups[5].Value.Split(new[] { ' ', '\t', '\r', '\n' },
                StringSplitOptions.RemoveEmptyEntries);

            // Each zone group holds seven tokens; an incomplete trailing group is
            // ignored and a group with non-numeric values is skipped.
            var position = 0;
            var zone = 1;
            // position + 6 is the last token of a group. For example, 15 tokens give two zones and
            // leave one token unused.
            while (position + 6 < tokens.Length)
            {
                int input;
                int volume;
                int bass;
                int treble;
                int balance;
                // Token 2 (mute) is read as text and token 6 is not read, so only these five must
                // be numeric.
                if (TryInt(tokens[position + 0], out input) &&
                    TryInt(tokens[position + 1], out volume) &&
                    TryInt(tokens[position + 3], out bass) &&
                    TryInt(tokens[position + 4], out treble) &&
                    TryInt(tokens[position + 5], out balance))
                {
                    result.Zones.Add(new AatZoneStatus
                    {
                        Zone = zone,
                        Input = input,
                        Volume = volume,
                        Muted = IsOn(tokens[position + 2]),
                        Bass = bass,
                        Treble = treble,
                        Balance = balance
                    });
                }

                position += 7;
                // The zone number advances for skipped groups too, so every zone keeps the number
                // of its position.
                zone++;
            }

            return result;
        }

        /// <summary>
        /// Split a "zone+value" payload around the zone number at its start.
        /// </summary>
        public static (int, string) SplitZone(string data)
        {
            data = (data ?? string.Empty).Trim();
            var index = 0;
            while (index < data.Length && char.IsDigit(data[index]))
            {
                index++;
            }

            if (index == 0)
            {
                // Text with no leading digits gives zone 0 and the whole trimmed text.
                return (0, data);
            }

            // "3ON" gives (3, "ON") and "12 40" gives (12, "40"). A digit run too long for int
            // gives zone 0.
            return (ToInt(data.Substring(0, index), 0), data.Substring(index).Trim());
        }

        /// <summary>Whether the value reads as ON (case-insensitive).</summary>
        public static bool IsOn(string value)
        {
            return string.Equals((value ?? string.Empty).Trim(), "ON", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Number part of a firmware version string ('V2.00' gives '2.00'). Strings
        /// without a 'V' are returned as they are.
        /// </summary>
        public static string FirmwareNumber(string version)
        {
            version = (version ?? string.Empty).Trim();
            // An upper-case 'V' anywhere wins over an earlier lower-case one, and everything after
            // it is kept, so "PMR V2.00" gives "2.00".
            var marker = version.IndexOf('V');
            if (marker < 0)
            {
                marker = version.IndexOf('v');
            }

            return marker < 0 ? version : version.Substring(marker + 1);
        }

        /// <summary>
        /// Whether a firmware number is at least a minimum ('2.00' against '1.13'),
        /// comparing the numeric groups.
        /// </summary>
        public static bool FirmwareAtLeast(string version, string minimum)
        {
            var v = Numbers(version);
            var m = Numbers(minimum);
            // Missing groups count as zero, so "2" equals "2.0".
            var size = Math.Max(v.Count, m.Count);
            for (var index = 0; index < size; index++)
            {
                var a = index < v.Count ? v[index] : 0;
                var b = index < m.Count ? m[index] : 0;
                if (a != b)
                {
                    // Groups compare as integers, not decimals. "1.13" is newer than "1.2", and
                    // "1.05" equals "1.5".
                    return a > b;
                }
            }

            // Equal versions, or two texts without digits, count as meeting the minimum.
            return true;
        }

        /// <summary>
        /// Only digit runs count; letters and separators between them are ignored.
        /// </summary>
        private static List<int> Numbers(string text)
        {
            var result = new List<int>();
            foreach (Match match in Regex.Matches(text ?? string.Empty, @"\d+"))
            {
                result.Add(ToInt(match.Value, 0));
            }

            return result;
        }

        /// <summary>Invariant integer parse; false when the text is not a number.</summary>
        public static bool TryInt(string text, out int value)
        {
            // Whitespace is trimmed and a leading sign is allowed. Values outside the int range
            // fail.
            return int.TryParse((text ?? string.Empty).Trim(), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out value);
        }

        /// <summary>Invariant integer parse with a fallback for non-numbers.</summary>
        public static int ToInt(string text, int fallback)
        {
            int value;
            return TryInt(text, out value) ? value : fallback;
        }
    }

    /// <summary>
    /// Conversions between the device's level ranges and the percentages the panel
    /// UI shows, either linear or logarithmic.
    /// </summary>
    public static class VolumeMath
    {
        /// <summary>
        /// ln(101) scales ln(percent + 1) so that 0 maps to 0 and 100 maps to 100.
        /// </summary>
        private static readonly double Log101 = Math.Log(101);

        /// <summary>Map a 0 to 100 percentage to a device level.</summary>
        public static int ToDevice(double percent, int maxLevel, bool logarithmic)
        {
            // Out-of-range percentages are clamped first, so 150 behaves as 100 and -5 as 0.
            percent = Math.Max(0, Math.Min(100, percent));
            if (logarithmic)
            {
                // The curve raises low percentages: 50% becomes about 85.2 before scaling.
                percent = Math.Log(percent + 1) * 100 / Log101;
            }

            // Math.Round rounds halves to even. Linear 50% of 87 is 43.5 and gives 44; logarithmic
            // 50% gives 74.
            return (int)Math.Round(percent * maxLevel / 100);
        }

        /// <summary>Map a device level back to a 0 to 100 percentage.</summary>
        public static int ToPercent(int deviceLevel, int maxLevel, bool logarithmic)
        {
            // Keeps the division below away from a zero or negative range.
            if (maxLevel <= 0)
            {
                return 0;
            }

            var percent = (double)deviceLevel / maxLevel * 100;
            if (logarithmic)
            {
                // Inverse of the curve in ToDevice. Level 74 of 87 is 85.06%, which gives about
                // 49.7 and rounds to 50.
                percent = Math.Exp(percent / 100 * Log101) - 1;
            }

            // The clamp covers levels outside 0 to maxLevel.
            return (int)Math.Max(0, Math.Min(100, Math.Round(percent)));
        }

        /// <summary>
        /// Device level a configured maximum percentage corresponds to (never below
        /// one, so a zone can still be raised).
        /// </summary>
        public static int MaxDeviceLevel(int maxPercent, bool logarithmic)
        {
            // The percentage is clamped to 10..100 first, so 10% gives level 9 linear or 45
            // logarithmic.
            return Math.Max(1, ToDevice(Math.Max(10, Math.Min(100, maxPercent)), AatProtocol.VolumeMax, logarithmic));
        }
    }
}
