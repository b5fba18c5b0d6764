/*
 * Checks JvDataParser on records built by Records: race and runner fields read at Shift_JIS byte
 * offsets, and null for short or foreign records. It also checks that slope and wood gallops parse
 * the same when a full-width character forces the Shift_JIS path, and the thresholds of
 * EstimateIntensity and EvaluateAccelerationFlag.
 */
using Xunit;

namespace lanlaVik.Tests
{
    public class ParserTests
    {
        private const string Key = "2026112905040811";

        [Fact]
        public void RaceAndRunner_AreReadAtShiftJisByteOffsets()
        {
            // The full-width race name makes later fields land at the right place only when
            // offsets count Shift_JIS bytes rather than characters.
            var race = JvDataParser.ParseRace(Records.Ra(Key, "ジャパンカップ", "2400", "11", "1", "0"))!;
            Assert.Equal((Key, "2026", "1129", "05", "04", "08", 11, "ジャパンカップ", 2400, "11", "1", "0"),
                (race.RaceKey, race.Year, race.MonthDay, race.KeibajoCode, race.Kaiji, race.Nichiji, race.RaceNum, race.RaceName, race.Kyori, race.TrackCode, race.BabaJotaiShiba, race.BabaJotaiDa));

            // Futan 570 → 57.0, and the change is kept as text "-006". Time 1345 → 1:34.5 and 94.5
            // s. Corners 03030201 split into two-digit pairs, odds 0032 → 3.2 and last 3F 343 →
            // 34.3.
            var se = JvDataParser.ParseSe(Records.Se(Key, 3, "2021100001", "アルファ", "570", "武豊", "480", "-006", "01", "1345", "03030201", "0032", "02", "343"))!;
            Assert.Equal((Key, 2, 3, "2021100001", "アルファ", 57.0, "武豊", 480.0, "-006", 1),
                (se.RaceKey, se.WakuNum, se.HorseNum, se.KettoNum, se.HorseName, se.Futan, se.KishuName, se.Bataiju, se.Zougen, se.KakuteiChakujun));
            Assert.Equal(("1:34.5", 94.5, "03", "03", "02", "01", 3.2, 2, 34.3),
                (se.TimeStr, se.TimeSec, se.Corner1, se.Corner2, se.Corner3, se.Corner4, se.TanshoOdds, se.Ninki, se.Kohan3F));

            // A blank time gives "-" and 0. Time 1095 gives 1:09.5 and 69.5, with seconds padded
            // to two digits.
            var blank = JvDataParser.ParseSe(Records.Se(Key, 4, "2021100002", "ベータ", "570", "川田", "", "", "00", "    ", "", "", "", ""))!;
            Assert.Equal(("-", 0.0), (blank.TimeStr, blank.TimeSec));
            var underMinute = JvDataParser.ParseSe(Records.Se(Key, 5, "2021100003", "ガンマ", "570", "", "", "", "01", "1095", "", "", "", ""))!;
            Assert.Equal(("1:09.5", 69.5), (underMinute.TimeStr, underMinute.TimeSec));
        }

        [Fact]
        public void ShortOrForeignRecords_GiveNull()
        {
            // Records of 99, 349, 57 and 102 bytes with the right type letters give null. So does
            // a WC record handed to ParseHc, or an empty string.
            Assert.Null(JvDataParser.ParseRace(Records.Build(99, (0, "RA"))));
            Assert.Null(JvDataParser.ParseSe(Records.Build(349, (0, "SE"))));
            Assert.Null(JvDataParser.ParseHc(Records.Build(57, (0, "HC"))));
            Assert.Null(JvDataParser.ParseWc(Records.Build(102, (0, "WC"))));
            Assert.Null(JvDataParser.ParseHc(Records.Wc('1', "20261126", "2021100001", "054013504051320273135138")));
            Assert.Null(JvDataParser.ParseRace(""));
        }

        [Fact]
        public void Gallops_GiveTheSameRecordOnAsciiAndShiftJisPaths()
        {
            // 区間ラップが空なら累計タイムの差から求める
            string hc = Records.Hc('0', "20261126", "2021100001", "0528   0384   0250   122");
            var slope = JvDataParser.ParseHc(hc)!;
            Assert.Equal(("坂路", "美浦坂路", "2026-11-26", "2021100001", 52.8, 38.4, 25.0, 12.2), (slope.CourseType, slope.CourseDetail, slope.ChokyoDate, slope.KettoNum, slope.F4, slope.F3, slope.F2, slope.F1));
            Assert.Equal((14.4, 13.4, 12.8, "一杯", 1), (slope.Lap4_3, slope.Lap3_2, slope.Lap2_1, slope.Intensity, slope.IsAccelerating));
            // 末尾に全角文字があると Shift_JIS のバイト位置で読む
            Assert.Equivalent(slope, JvDataParser.ParseHc(hc + "　"), strict: true);
            // NUL で埋めた数値・ID 欄も空白埋めと同じに読む
            var padded = JvDataParser.ParseHc(Records.Hc('0', "20261126", "21100001\0\0", "528\0   0384   0250   122"))!;
            Assert.Equal(("21100001", 52.8, 14.4), (padded.KettoNum, padded.F4, padded.Lap4_3));

            string wc = Records.Wc('1', "20261125", "2021100002", "054013504051320273135138");
            // The wood field carries each cumulative time followed by its lap. F4 54.0, Lap4_3
            // 13.5, F3 40.5, Lap3_2 13.2, F2 27.3, Lap2_1 13.5 and F1 13.8. F1 slower than Lap2_1
            // gives the flag -1.
            var wood = JvDataParser.ParseWc(wc)!;
            Assert.Equal(("ウッド", "栗東CW", "2026-11-25", 54.0, 40.5, 27.3, 13.8), (wood.CourseType, wood.CourseDetail, wood.ChokyoDate, wood.F4, wood.F3, wood.F2, wood.F1));
            Assert.Equal((13.5, 13.2, 13.5, "強め", -1), (wood.Lap4_3, wood.Lap3_2, wood.Lap2_1, wood.Intensity, wood.IsAccelerating));
            Assert.Equivalent(wood, JvDataParser.ParseWc(wc + "　"), strict: true);
        }

        /// <summary>
        /// Columns are course, F4, F3, F1 and the expected label, and 0 stands for an unmeasured
        /// time.
        /// </summary>
        [Theory]
        [InlineData("坂路", 52.5, 0, 0, "一杯")]
        [InlineData("坂路", 53.8, 0, 12.3, "一杯")]
        [InlineData("坂路", 53.8, 0, 12.4, "強め")]
        [InlineData("坂路", 54.8, 0, 0, "強め")]
        [InlineData("坂路", 54.9, 39.8, 0, "強め")]
        [InlineData("坂路", 0, 0, 12.8, "強め")]
        [InlineData("坂路", 54.9, 39.9, 12.9, "馬なり")]
        [InlineData("ウッド", 51.5, 0, 0, "一杯")]
        [InlineData("ウッド", 53.0, 0, 11.6, "一杯")]
        [InlineData("ウッド", 52.5, 0, 0, "強め")]
        [InlineData("ウッド", 54.1, 39.3, 12.3, "馬なり")]
        [InlineData("ウッド", 0, 0, 0, "-")]
        public void EstimateIntensity_Thresholds(string course, double f4, double f3, double f1, string expected)
        {
            // Slope: F4 52.5 is 一杯, and 53.8 is 一杯 only with F1 12.3 (12.4 gives 強め). F4 54.8, F3
            // 39.8 or F1 12.8 gives 強め, and 54.9/39.9/12.9 gives 馬なり. On wood, all zeros gives
            // "-".
            Assert.Equal(expected, JvDataParser.EstimateIntensity(course, f4, f3, f1));
        }

        /// <summary>
        /// Columns are course, F4, Lap2_1, F1 and the expected flag.
        /// </summary>
        [Theory]
        [InlineData("坂路", 0, 12.6, 12.5, 1)]
        [InlineData("坂路", 0, 12.7, 12.6, 0)]
        [InlineData("坂路", 0, 12.5, 13.0, -1)]
        [InlineData("坂路", 0, 12.5, 12.9, 0)]
        [InlineData("ウッド", 0, 12.1, 12.0, 1)]
        [InlineData("ウッド", 0, 12.2, 12.1, 0)]
        [InlineData("ウッド", 56.0, 13.0, 13.0, -1)]
        [InlineData("ウッド", 56.1, 13.0, 13.0, 0)]
        [InlineData("ウッド", 52.0, 0, 11.0, 0)]
        public void EvaluateAccelerationFlag_Thresholds(string course, double f4, double lap2_1, double f1, int expected)
        {
            // Slope: 12.6 → 12.5 gives 1, 12.7 → 12.6 gives 0, and a 0.5 s slowdown gives -1 while
            // 0.4 s gives 0. Wood: 12.1 → 12.0 gives 1, and 12.2 → 12.1 gives 0. Equal laps give
            // -1 at F4 56.0 but 0 at 56.1, and Lap2_1 0 gives 0.
            Assert.Equal(expected, JvDataParser.EvaluateAccelerationFlag(course, f4, lap2_1, f1));
        }
    }
}
