/*
 * Decodes fixed-width text records into typed objects: RA and SE lines become race and runner
 * records, and HC and WC lines become workout records with derived laps, an intensity label and an
 * acceleration flag. Each parser checks the two-letter prefix, then encodes the line to Shift-JIS
 * bytes, so field offsets count bytes rather than chars. It reads each field through MidBytes,
 * ParseInt and ParseDouble. The HC and WC parsers skip the byte encoding when the line is pure
 * ASCII and read the same offsets straight from the chars. A line with the wrong prefix or too
 * short yields null rather than an exception.
 */
using System;
using System.Text;

namespace lanlaVik
{
    // ==========================================
    // データ解析器 (JvDataParser)
    // 担当: RA, SE, HC/WC 解析
    // ==========================================
    public static class JvDataParser
    {
        /// <summary>
        /// The same encoding turns incoming lines into bytes and decodes the extracted fields, so
        /// byte offsets stay consistent across the round trip.
        /// </summary>
        private static readonly Encoding Sjis = CreateSjis();

        private static Encoding CreateSjis()
        {
            // Code page 932 is not built into .NET Core and later. Without registering this
            // provider, GetEncoding(932) throws, which would fail the type's static
            // initialization.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(932);
        }

        // バイト配列から指定された位置・バイト数で抽出し、SJIS（ANSI）でデコード
        public static string MidBytes(byte[] bytes, int startByte, int length)
        {
            // An out-of-range start returns an empty string rather than throwing, so a field
            // beyond the end of a short record reads as blank and parses to the default.
            if (bytes == null || startByte < 0 || startByte >= bytes.Length) return string.Empty;
            // Clamps the length to the bytes left: for a 100-byte array, MidBytes(b, 95, 10)
            // decodes only bytes 95 to 99.
            int safeLen = Math.Min(length, bytes.Length - startByte);
            // Trims ASCII spaces, ideographic spaces and NULs from both ends, which is how padded
            // fields become empty strings.
            return Sjis.GetString(bytes, startByte, safeLen).Trim(' ', '　', '\0');
        }

        /// <summary>
        /// Both helpers return def for null, empty or non-numeric text, so blank fields become 0
        /// unless a caller passes another default.
        /// </summary>
        public static int ParseInt(string s, int def = 0) => int.TryParse(s, out int r) ? r : def;
        public static double ParseDouble(string s, double def = 0.0) => double.TryParse(s, out double r) ? r : def;

        // --------------------------------------------------
        // RA レース詳細データ解析
        // --------------------------------------------------
        public static ParsedRaceRecord ParseRace(string line)
        {
            // The prefix is checked on the text. The byte conversion follows because every offset
            // below counts Shift-JIS bytes, where a double-byte character takes two positions.
            if (string.IsNullOrEmpty(line) || !line.StartsWith("RA")) return null;
            byte[] b = Sjis.GetBytes(line);
            // Only 100 bytes are required, although fields are read up to offset 889. Fields past
            // the end come back empty or 0 through MidBytes.
            if (b.Length < 100) return null;

            var rec = new ParsedRaceRecord
            {
                Year = MidBytes(b, 11, 4),
                MonthDay = MidBytes(b, 15, 4),
                KeibajoCode = MidBytes(b, 19, 2),
                Kaiji = MidBytes(b, 21, 2),
                Nichiji = MidBytes(b, 23, 2),
                RaceNum = ParseInt(MidBytes(b, 25, 2)),
                RaceName = MidBytes(b, 32, 60),
                TrackCode = MidBytes(b, 705, 2),
                Kyori = ParseInt(MidBytes(b, 697, 4)),
                BabaJotaiShiba = MidBytes(b, 888, 1),
                BabaJotaiDa = MidBytes(b, 889, 1)
            };
            // D2 pads the race number, so race 5 gives a key ending in "05", and an unparseable
            // number gives "00". ParseSe builds the key in the same format, so SE records can be
            // matched to their RA record.
            rec.RaceKey = $"{rec.Year}{rec.MonthDay}{rec.KeibajoCode}{rec.Kaiji}{rec.Nichiji}{rec.RaceNum:D2}";
            return rec;
        }

        // --------------------------------------------------
        // SE 出走馬・確定成績解析
        // --------------------------------------------------
        public static ParsedSeRecord ParseSe(string line)
        {
            if (string.IsNullOrEmpty(line) || !line.StartsWith("SE")) return null;
            byte[] b = Sjis.GetBytes(line);
            if (b.Length < 350) return null;

            // Fields divided by 10.0 hold tenths in the record: a TanshoOdds field of "0125"
            // becomes 12.5, and a blank field becomes 0. Fields up to offset 534 are read, past
            // the 350-byte minimum, so those beyond a shorter record read as blank.
            var rec = new ParsedSeRecord
            {
                Year = MidBytes(b, 11, 4),
                MonthDay = MidBytes(b, 15, 4),
                KeibajoCode = MidBytes(b, 19, 2),
                Kaiji = MidBytes(b, 21, 2),
                Nichiji = MidBytes(b, 23, 2),
                RaceNum = ParseInt(MidBytes(b, 25, 2)),
                WakuNum = ParseInt(MidBytes(b, 27, 1)),
                HorseNum = ParseInt(MidBytes(b, 28, 2)),
                KettoNum = MidBytes(b, 30, 10),
                HorseName = MidBytes(b, 40, 36),
                Futan = ParseDouble(MidBytes(b, 288, 3)) / 10.0,
                KishuName = MidBytes(b, 306, 8),
                Bataiju = ParseDouble(MidBytes(b, 324, 3)),
                Zougen = MidBytes(b, 327, 4),
                KakuteiChakujun = ParseInt(MidBytes(b, 334, 2)),
                TimeStr = MidBytes(b, 338, 4),
                Corner1 = MidBytes(b, 351, 2),
                Corner2 = MidBytes(b, 353, 2),
                Corner3 = MidBytes(b, 355, 2),
                Corner4 = MidBytes(b, 357, 2),
                TanshoOdds = ParseDouble(MidBytes(b, 359, 4)) / 10.0,
                Ninki = ParseInt(MidBytes(b, 363, 2)),
                Kohan3F = ParseDouble(MidBytes(b, 390, 3)) / 10.0,
                TimeDiff = ParseDouble(MidBytes(b, 531, 4)) / 10.0
            };

            // The key is built after the initializer because it reads the parsed fields.
            rec.RaceKey = $"{rec.Year}{rec.MonthDay}{rec.KeibajoCode}{rec.Kaiji}{rec.Nichiji}{rec.RaceNum:D2}";

            // タイムをセカンド（秒）数値化 (例: 1345 -> 1分34秒5 -> 94.5s)
            if (rec.TimeStr.Length >= 4 && int.TryParse(rec.TimeStr, out int rawTime) && rawTime > 0)
            {
                // The first digit is minutes and the next three are tenths of a second. "2052"
                // gives min 2, secPart 5.2, TimeSec 125.2 and TimeStr "2:05.2"; the zero is added
                // because secPart is under 10.
                int min = ParseInt(rec.TimeStr.Substring(0, 1));
                double secPart = ParseDouble(rec.TimeStr.Substring(1, 3)) / 10.0;
                rec.TimeSec = min * 60 + secPart;
                rec.TimeStr = $"{min}:{(secPart < 10 ? "0" : "")}{secPart:F1}";
            }
            else
            {
                // Blank, non-numeric and zero times become "-" and TimeSec stays 0, so 0 means no
                // time.
                rec.TimeStr = "-";
            }

            return rec;
        }

        /// <summary>
        /// In Shift-JIS each ASCII char encodes to one byte, so for an all-ASCII line a char index
        /// equals a byte offset and the span path can read fields directly.
        /// </summary>
        private static bool IsAllAscii(string s)
        {
            for (int i = 0; i < s.Length; i++)
                if (s[i] > 127) return false;
            return true;
        }

        /// <summary>
        /// 数字のみの区間を 10 で割って秒に正規化する。数字以外を含む場合は 0。
        /// </summary>
        private static double ParseTenthsSpan(ReadOnlySpan<char> span)
        {
            // Any non-digit, including a sign or decimal point, gives 0, matching the empty-field
            // result of ParseDouble. Padding is trimmed as MidBytes does, NULs included.
            span = span.Trim(" \0");
            if (span.IsEmpty) return 0;
            int n = 0;
            for (int i = 0; i < span.Length; i++)
            {
                char c = span[i];
                if (c < '0' || c > '9') return 0;
                // With the three- and four-char slices used here, n stays small: "0539" gives 539
                // and then 53.9.
                n = n * 10 + (c - '0');
            }
            return n / 10.0;
        }

        // --------------------------------------------------
        // HC 坂路調教データ解析 (※JVDT仕様の全角混入を考慮し数値はトリム安全ガード)
        // --------------------------------------------------
        public static ParsedChokyoRecord ParseHc(string line)
        {
            if (string.IsNullOrEmpty(line) || !line.StartsWith("HC")) return null;

            string courseDetail;
            string chokyoDate;
            string ketto;
            double f4;
            double rawLap4_3;
            double f3;
            double rawLap3_2;
            double f2;
            double rawLap2_1;
            double f1;

            if (IsAllAscii(line))
            {
                // 58 covers the last slice, 55 plus 3 chars, so every Slice call below stays in
                // range.
                if (line.Length < 58) return null;
                var span = line.AsSpan();
                // Any value other than '0', including blank, falls through to the second course.
                courseDetail = span[11] == '0' ? "美浦坂路" : "栗東坂路";
                // Joins the chars at 12–15, 16–17 and 18–19 with hyphens without trimming them,
                // whereas the byte path trims each part.
                chokyoDate = $"{span.Slice(12, 4)}-{span.Slice(16, 2)}-{span.Slice(18, 2)}";
                ketto = span.Slice(24, 10).Trim(" \0").ToString();
                f4 = ParseTenthsSpan(span.Slice(34, 4));
                rawLap4_3 = ParseTenthsSpan(span.Slice(38, 3));
                f3 = ParseTenthsSpan(span.Slice(41, 4));
                rawLap3_2 = ParseTenthsSpan(span.Slice(45, 3));
                f2 = ParseTenthsSpan(span.Slice(48, 4));
                rawLap2_1 = ParseTenthsSpan(span.Slice(52, 3));
                f1 = ParseTenthsSpan(span.Slice(55, 3));
            }
            else
            {
                // Lines with any non-ASCII char take the byte path. Its numbers match the span
                // path except that ParseDouble accepts signs and decimal points, which
                // ParseTenthsSpan turns into 0.
                byte[] b = Sjis.GetBytes(line);
                if (b.Length < 58) return null;
                courseDetail = MidBytes(b, 11, 1) == "0" ? "美浦坂路" : "栗東坂路";
                chokyoDate = $"{MidBytes(b, 12, 4)}-{MidBytes(b, 16, 2)}-{MidBytes(b, 18, 2)}";
                ketto = MidBytes(b, 24, 10);
                f4 = ParseDouble(MidBytes(b, 34, 4)) / 10.0;
                rawLap4_3 = ParseDouble(MidBytes(b, 38, 3)) / 10.0;
                f3 = ParseDouble(MidBytes(b, 41, 4)) / 10.0;
                rawLap3_2 = ParseDouble(MidBytes(b, 45, 3)) / 10.0;
                f2 = ParseDouble(MidBytes(b, 48, 4)) / 10.0;
                rawLap2_1 = ParseDouble(MidBytes(b, 52, 3)) / 10.0;
                f1 = ParseDouble(MidBytes(b, 55, 3)) / 10.0;
            }

            // A lap stored as 0 or blank is derived from the cumulative times: f4 53.0 and f3 39.0
            // give l4_3 14.0. Rounding to one decimal removes floating-point noise from the
            // subtraction, and if either time is missing the lap stays 0.
            double l4_3 = rawLap4_3 > 0 ? rawLap4_3 : (f4 > 0 && f3 > 0 ? Math.Round(f4 - f3, 1) : 0);
            double l3_2 = rawLap3_2 > 0 ? rawLap3_2 : (f3 > 0 && f2 > 0 ? Math.Round(f3 - f2, 1) : 0);
            double l2_1 = rawLap2_1 > 0 ? rawLap2_1 : (f2 > 0 && f1 > 0 ? Math.Round(f2 - f1, 1) : 0);

            var rec = new ParsedChokyoRecord
            {
                CourseType = "坂路",
                CourseDetail = courseDetail,
                ChokyoDate = chokyoDate,
                KettoNum = ketto,
                Intensity = EstimateIntensity("坂路", f4, f3, f1),
                F4 = f4,
                F3 = f3,
                F2 = f2,
                F1 = f1,
                Lap4_3 = l4_3,
                Lap3_2 = l3_2,
                Lap2_1 = l2_1
            };
            // Called after the initializer so that it reads Lap2_1 after the fallback above has
            // filled it.
            rec.IsAccelerating = EvaluateAccelerationFlag(rec.CourseType, rec.F4, rec.Lap2_1, rec.F1);
            return rec;
        }

        // --------------------------------------------------
        // WC ウッド調教データ解析 (※JVDT仕様の全角混入を考慮し数値はトリム安全ガード)
        // --------------------------------------------------
        public static ParsedChokyoRecord ParseWc(string line)
        {
            if (string.IsNullOrEmpty(line) || !line.StartsWith("WC")) return null;

            string courseDetail;
            string chokyoDate;
            string ketto;
            double f4;
            double rawLap4_3;
            double f3;
            double rawLap3_2;
            double f2;
            double rawLap2_1;
            double f1;

            if (IsAllAscii(line))
            {
                // 103 covers the last slice, 100 plus 3, matching the byte-length check in the
                // other branch.
                if (line.Length < 103) return null;
                var span = line.AsSpan();
                // As in ParseHc, any value other than '0', blank included, selects the second
                // course name.
                courseDetail = span[11] == '0' ? "美浦W" : "栗東CW";
                chokyoDate = $"{span.Slice(12, 4)}-{span.Slice(16, 2)}-{span.Slice(18, 2)}";
                ketto = span.Slice(24, 10).Trim(" \0").ToString();
                f4 = ParseTenthsSpan(span.Slice(79, 4));
                rawLap4_3 = ParseTenthsSpan(span.Slice(83, 3));
                f3 = ParseTenthsSpan(span.Slice(86, 4));
                rawLap3_2 = ParseTenthsSpan(span.Slice(90, 3));
                f2 = ParseTenthsSpan(span.Slice(93, 4));
                rawLap2_1 = ParseTenthsSpan(span.Slice(97, 3));
                f1 = ParseTenthsSpan(span.Slice(100, 3));
            }
            else
            {
                byte[] b = Sjis.GetBytes(line);
                if (b.Length < 103) return null;
                courseDetail = MidBytes(b, 11, 1) == "0" ? "美浦W" : "栗東CW";
                chokyoDate = $"{MidBytes(b, 12, 4)}-{MidBytes(b, 16, 2)}-{MidBytes(b, 18, 2)}";
                ketto = MidBytes(b, 24, 10);
                f4 = ParseDouble(MidBytes(b, 79, 4)) / 10.0;
                rawLap4_3 = ParseDouble(MidBytes(b, 83, 3)) / 10.0;
                f3 = ParseDouble(MidBytes(b, 86, 4)) / 10.0;
                rawLap3_2 = ParseDouble(MidBytes(b, 90, 3)) / 10.0;
                f2 = ParseDouble(MidBytes(b, 93, 4)) / 10.0;
                rawLap2_1 = ParseDouble(MidBytes(b, 97, 3)) / 10.0;
                f1 = ParseDouble(MidBytes(b, 100, 3)) / 10.0;
            }

            // Same lap fallback as ParseHc, applied to the values from WC's later offsets.
            double l4_3 = rawLap4_3 > 0 ? rawLap4_3 : (f4 > 0 && f3 > 0 ? Math.Round(f4 - f3, 1) : 0);
            double l3_2 = rawLap3_2 > 0 ? rawLap3_2 : (f3 > 0 && f2 > 0 ? Math.Round(f3 - f2, 1) : 0);
            double l2_1 = rawLap2_1 > 0 ? rawLap2_1 : (f2 > 0 && f1 > 0 ? Math.Round(f2 - f1, 1) : 0);

            var rec = new ParsedChokyoRecord
            {
                CourseType = "ウッド",
                CourseDetail = courseDetail,
                ChokyoDate = chokyoDate,
                KettoNum = ketto,
                Intensity = EstimateIntensity("ウッド", f4, f3, f1),
                F4 = f4,
                F3 = f3,
                F2 = f2,
                F1 = f1,
                Lap4_3 = l4_3,
                Lap3_2 = l3_2,
                Lap2_1 = l2_1
            };
            rec.IsAccelerating = EvaluateAccelerationFlag(rec.CourseType, rec.F4, rec.Lap2_1, rec.F1);
            return rec;
        }

        // --------------------------------------------------
        // 調教強度（一杯／強め／馬なり）推定
        // --------------------------------------------------
        public static string EstimateIntensity(string courseType, double f4, double f3, double f1)
        {
            // With all three times missing there is no basis for a label, so "-" is returned.
            // Otherwise a missing time is skipped by the > 0 guards.
            if (f4 <= 0 && f3 <= 0 && f1 <= 0) return "-";

            // Any course name not containing the slope text, including the WC value, falls to the
            // second threshold set.
            if (courseType.Contains("坂路"))
            {
                // Rules run from strongest to weakest and the first match wins. f4 53.5 with f1
                // 12.2 meets the second clause here, while f4 53.5 with f1 12.6 falls to the next
                // line through f4 <= 54.8.
                if ((f4 > 0 && f4 <= 52.5) || (f4 > 0 && f4 <= 53.8 && f1 > 0 && f1 <= 12.3)) return "一杯";
                if ((f4 > 0 && f4 <= 54.8) || (f3 > 0 && f3 <= 39.8) || (f1 > 0 && f1 <= 12.8)) return "強め";
                return "馬なり";
            }
            else // ウッド
            {
                // Wood thresholds are tighter: f4 52.0 alone misses this rule but meets the next
                // one through f4 <= 54.0.
                if ((f4 > 0 && f4 <= 51.5) || (f4 > 0 && f4 <= 53.0 && f1 > 0 && f1 <= 11.6)) return "一杯";
                if ((f4 > 0 && f4 <= 54.0) || (f3 > 0 && f3 <= 39.2) || (f1 > 0 && f1 <= 12.2)) return "強め";
                return "馬なり";
            }
        }

        /// <summary>
        /// ラスト1Fがその前のラップより加速したかを判定する。
        /// 1: 加速、0: 維持、-1: 鈍化。
        /// </summary>
        public static int EvaluateAccelerationFlag(string courseType, double f4, double lap2_1, double f1)
        {
            // Without both the last 1F time and the preceding lap no comparison is possible, so
            // the result is neutral.
            if (f1 <= 0 || lap2_1 <= 0) return 0;
            // A positive diff means the last 1F was faster. Rounding keeps 12.6 minus 12.5 at
            // exactly 0.1, so it passes the >= 0.1 test.
            double diff = Math.Round(lap2_1 - f1, 1);
            bool isSlope = !string.IsNullOrEmpty(courseType) && courseType.Contains("坂路");
            double fastThreshold = isSlope ? 12.5 : 12.0;

            // On the slope, lap2_1 12.6 and f1 12.3 give diff 0.3 with f1 within 12.5, so the
            // result is 1. The same times on wood give 0 because 12.3 exceeds 12.0.
            if (diff >= 0.1 && f1 <= fastThreshold) return 1;
            // Slowing by half a second or more, or a quick overall f4 with a last 1F of 13.0 or
            // slower, returns -1.
            if (diff <= -0.5 || (f4 > 0 && f4 <= 56.0 && f1 >= 13.0)) return -1;
            return 0;
        }
    }
}
