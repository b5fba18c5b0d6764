/*
 * Holds one training-time record per row and turns its raw strings into colour, weight and label
 * values that can be bound for display. ChokyoRow parses F4, F3 and F1 as numbers and grades each
 * against two thresholds. Which pair of thresholds applies depends on whether Course contains
 * "坂路". The grade then picks a colour and a bold flag. PastRaceChokyoRow adds past-race result
 * fields, odds highlighting, padded-text formatters also used by RaceHorseRow, and a factory that
 * copies a ChokyoRow or fills placeholders when there is none.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace lanlaVik
{
    /// <summary>
    /// Every derived property is recomputed on each read from the current strings, so changing F4
    /// or Course changes the colours the next time they are read; no change notification is raised.
    /// </summary>
    public class ChokyoRow
    {
        public string RaceInfo { get; set; } = "";
        public string DateStr { get; set; } = "";
        public string Course { get; set; } = "";
        public string Intensity { get; set; } = "";
        // ターゲット列
        public string F4 { get; set; } = "";
        public string F3 { get; set; } = "";
        public string F1 { get; set; } = "";
        public string LapStr { get; set; } = "";

        public double RawLap21 { get; set; } = 0;
        public double RawLap32 { get; set; } = 0;

        // 自己ベスト1着争いのトラッキング
        public bool IsFastest { get; set; } = false;

        // 表示文字列
        public string DisplayDateStr { get { return IsFastest ? "👑 " + DateStr : DateStr; } }
        
        // 1着時の日付色・太字適用
        public string DateColor { get { return IsFastest ? "#FBBF24" : "#FFFFFF"; } }
        public string DateFontWeight { get { return IsFastest ? "Bold" : "Normal"; } }

        // 調教コースに応じて「Good / Fair」のしきい値を切り替えます
        private int GetTimeTier(string text, double hanroGood, double hanroFair, double woodGood, double woodFair)
        {
            // Returns 2 at or under the good threshold, 1 at or under the fair one, else 0; text
            // that does not parse as a number, such as "-", grades 0. Example: F3 "38.0" on a
            // course containing "坂路" is at most 38.3, so tier 2.
            double val;
            if (!double.TryParse(text, out val)) return 0; 
            // Any course whose name lacks "坂路" uses the second pair of thresholds.
            bool isHanro = Course.Contains("坂路");
            double threshGood = isHanro ? hanroGood : woodGood;
            double threshFair = isHanro ? hanroFair : woodFair;
            if (val <= threshGood) return 2; 
            if (val <= threshFair) return 1; 
            return 0;                        
        }

        private static string GetTierColor(int tier)
        {
            switch (tier)
            {
                case 2: return "#FF4D4F";
                case 1: return "#FBBF24";
                default: return "#FFFFFF";
            }
        }

        /// <summary>
        /// Arguments are the "坂路" good and fair limits, then the limits for other courses. Example:
        /// F4 "52.0" on another course is above 51.5 but within 53.0, so tier 1, colour "#FBBF24",
        /// normal weight.
        /// </summary>
        private int F4Tier { get { return GetTimeTier(F4, 52.5, 53.8, 51.5, 53.0); } }
        private int F3Tier { get { return GetTimeTier(F3, 38.3, 39.2, 37.0, 37.8); } }
        private int F1Tier { get { return GetTimeTier(F1, 12.3, 12.6, 11.5, 12.0); } }

        /// <summary>
        /// Only tier 2 counts as good, so tier 1 gets its colour but not bold weight.
        /// </summary>
        public bool IsF4Good { get { return F4Tier == 2; } }
        public bool IsF3Good { get { return F3Tier == 2; } }
        public bool IsF1Good { get { return F1Tier == 2; } }
        /// <summary>
        /// Lap grading is text-based: any LapStr containing "加速" or "猛時計" is flagged.
        /// </summary>
        public bool IsLapGood { get { return LapStr.Contains("加速") || LapStr.Contains("猛時計"); } }

        public string F4Color { get { return GetTierColor(F4Tier); } }
        public string F3Color { get { return GetTierColor(F3Tier); } }
        public string F1Color { get { return GetTierColor(F1Tier); } }

        public string F4Weight { get { return IsF4Good ? "Bold" : "Normal"; } }
        public string F3Weight { get { return IsF3Good ? "Bold" : "Normal"; } }
        public string F1Weight { get { return IsF1Good ? "Bold" : "Normal"; } }
        public string LapColor { get { return IsLapGood ? "#FF7875" : "#FFFFFF"; } }
    }

    public class PastRaceChokyoRow : ChokyoRow
    {
        public string PastRaceKey { get; set; } = "";
        public string TrackKyori { get; set; } = "";
        // 同一レース行は別色にして視認できるようにする。
        public bool IsCurrentRace { get; set; } = false;
        /// <summary>
        /// The past-race button appears only on rows that carry a PastRaceKey.
        /// </summary>
        public System.Windows.Visibility PastRaceButtonVisibility { get { return string.IsNullOrEmpty(PastRaceKey) ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible; } }
        public string RankText { get; set; } = "";
        public string NinkiText { get; set; } = "";
        public string OddsText { get; set; } = "";
        public string TimeStr { get; set; } = "";
        public string Kohan3F { get; set; } = "";
        public string CornerPass { get; set; } = "";
        public string BataijuText { get; set; } = "";
        public string KishuText { get; set; } = "";

        public string RaceInfoBrush
        {
            get { return IsCurrentRace ? "#6EE7B7" : "#FFFFFF"; }
        }
        public string RaceInfoWeight
        {
            get { return IsCurrentRace ? "Bold" : "Normal"; }
        }

        public double OddsValue { get; set; } = 0;
        /// <summary>
        /// Odds above 0 and up to 9.9 are highlighted; 0 means no odds and stays white.
        /// </summary>
        public string OddsColor { get { return (OddsValue > 0 && OddsValue <= 9.9) ? "#FF4D4F" : "#FFFFFF"; } }
        public string OddsWeight { get { return (OddsValue > 0 && OddsValue <= 9.9) ? "Bold" : "Normal"; } }

        // 着順・人気・オッズの桁揃え
        public static string FormatPaddedRank(int rank, string emptyFallback = "-") { return rank <= 0 ? emptyFallback : rank.ToString().PadLeft(2, ' ') + "着"; }
        /// <summary>
        /// Zero or negative values return the fallback; otherwise the number is right-aligned to
        /// two characters, so 5 becomes " 5人" and 12 stays "12人". The rank formatter above works
        /// the same way with "着".
        /// </summary>
        public static string FormatPaddedNinki(int ninki, string emptyFallback = "-") { return ninki <= 0 ? emptyFallback : ninki.ToString().PadLeft(2, ' ') + "人"; }
        /// <summary>
        /// The negated test also sends NaN to the fallback; 5.3 becomes "  5.3", padded to five
        /// characters.
        /// </summary>
        public static string FormatOddsText(double odds, string emptyFallback = "-") { return !(odds > 0) ? emptyFallback : odds.ToString("F1").PadLeft(5, ' '); }

        public static PastRaceChokyoRow FromChokyoRow(ChokyoRow chokyo)
        {
            // Only the seven training fields are copied; RaceInfo, the raw lap values and
            // IsFastest keep their defaults. A null source gives "-" placeholders, which grade 0
            // and stay white.
            var row = new PastRaceChokyoRow();
            if (chokyo != null)
            {
                row.DateStr = chokyo.DateStr;
                row.Course = chokyo.Course;
                row.Intensity = chokyo.Intensity;
                row.F4 = chokyo.F4;
                row.F3 = chokyo.F3;
                row.F1 = chokyo.F1;
                row.LapStr = chokyo.LapStr;
            }
            else
            {
                row.DateStr = "-";
                row.Course = "-";
                row.Intensity = "-";
                row.F4 = "-";
                row.F3 = "-";
                row.F1 = "-";
                row.LapStr = "調教記録なし";
            }
            return row;
        }

    }
}
