/*
 * View-model for one horse in a race-entry grid. It holds entry, odds and result values and
 * exposes display text, sort keys, brushes and font weights derived from them. Result columns stay
 * blank until KakuteiChakujun is above zero, and sort keys push missing values to the end. Finish
 * colouring combines the rank with a FinishTier string, while the RaceNari column values are
 * stored as given rather than derived.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace lanlaVik
{
    public class RaceHorseRow : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing field for HasChokyoData; every other property is an auto-property or computed
        /// getter without notification.
        /// </summary>
        private bool _hasChokyoData;

        public event PropertyChangedEventHandler PropertyChanged;

        public string KettoNum { get; set; } = "";
        public bool HasDbChokyoData { get; set; }
        
        /// <summary>
        /// Of all properties only this one raises PropertyChanged, and only when the value actually
        /// changes, so assigning the same value twice notifies once.
        /// </summary>
        public bool HasChokyoData
        {
            get => _hasChokyoData;
            set
            {
                if (_hasChokyoData != value)
                {
                    _hasChokyoData = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasChokyoData)));
                }
            }
        }

        public int HorseNum { get; set; }
        public string HorseName { get; set; } = "";
        public int WakuNum { get; set; }
        public string KishuName { get; set; } = "";
        public double Futan { get; set; }
        public bool HasMemo { get; set; }
        public string MemoBadge { get { return HasMemo ? "📝" : ""; } }
        public double Bataiju { get; set; }
        public double Zougen { get; set; }
        /// <summary>
        /// Zero or below means no confirmed finish; most result texts, several sort keys and the
        /// rank badge depend on this being positive.
        /// </summary>
        public int KakuteiChakujun { get; set; }
        public double TimeSec { get; set; }
        public string TimeStr { get; set; } = "";
        public int Ninki { get; set; }
        public double TanshoOdds { get; set; }
        public double Kohan3F { get; set; }
        public string CornerPass { get; set; } = "";
        public double DevScore { get; set; }
        /// <summary>
        /// Unset values of 0 or below become 999, so horses without a popularity or finish sort
        /// after all real ones in ascending order.
        /// </summary>
        public int NinkiSortKey { get { return Ninki > 0 ? Ninki : 999; } }
        public int RankSortKey { get { return KakuteiChakujun > 0 ? KakuteiChakujun : 999; } }
        /// <summary>
        /// The last-3F and time keys also require a finish rank; a horse with Kohan3F 34.5 but no
        /// rank still sorts at 999.9.
        /// </summary>
        public double KohanSortKey { get { return (KakuteiChakujun > 0 && Kohan3F > 0) ? Kohan3F : 999.9; } }
        public double TimeSortKey { get { return (KakuteiChakujun > 0 && TimeSec > 0) ? TimeSec : 9999.9; } }

        /// <summary>
        /// Reuses the past-race formatter with an empty fallback, so Ninki 0 shows nothing and 3
        /// shows " 3人".
        /// </summary>
        public string NinkiText
        { 
            get { return PastRaceChokyoRow.FormatPaddedNinki(Ninki, ""); }
        }

        public string RankText
        { 
            get { return PastRaceChokyoRow.FormatPaddedRank(KakuteiChakujun, ""); }
        }
        public System.Windows.Visibility RankBadgeVisibility
        { 
            get { return KakuteiChakujun > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed; }
        }

        public string KohanText
        { 
            get { return (KakuteiChakujun > 0 && Kohan3F > 0) ? $"{Kohan3F:F1}" : ""; }
        }

        /// <summary>
        /// Time is hidden when there is no finish rank or when TimeStr is empty, "-" or contains
        /// "@".
        /// </summary>
        public string TimeText
        { 
            get { return (KakuteiChakujun > 0 && !string.IsNullOrEmpty(TimeStr) && TimeStr != "-" && !TimeStr.Contains("@")) ? TimeStr : ""; }
        }

        /// <summary>
        /// Odds show even before a finish, unlike the other result texts.
        /// </summary>
        public string OddsText
        { 
            get { return TanshoOdds > 0 ? $"{TanshoOdds:F1}" : ""; }
        }

        public string DevText
        { 
            get { return (KakuteiChakujun > 0 && DevScore > 0) ? $"{DevScore:F1}" : ""; }
        }

        /// <summary>
        /// These values are stored as given; the -1 sort-key default sorts before any value of zero
        /// or more.
        /// </summary>
        public string RaceNariZenhanText { get; set; } = "";
        public double RaceNariZenhanSortKey { get; set; } = -1;
        public System.Windows.Media.Brush RaceNariZenhanBrush { get; set; } = System.Windows.Media.Brushes.Transparent;
        public System.Windows.FontWeight RaceNariZenhanWeight { get; set; } = System.Windows.FontWeights.Normal;

        public string RaceNariKohanText { get; set; } = "";
        public double RaceNariKohanSortKey { get; set; } = -1;
        public System.Windows.Media.Brush RaceNariKohanBrush { get; set; } = System.Windows.Media.Brushes.Transparent;
        public System.Windows.FontWeight RaceNariKohanWeight { get; set; } = System.Windows.FontWeights.Normal;

        public string RaceNariTimeText { get; set; } = "";
        public double RaceNariTimeSortKey { get; set; } = -1;
        public System.Windows.Media.Brush RaceNariTimeBrush { get; set; } = System.Windows.Media.Brushes.Transparent;
        public System.Windows.FontWeight RaceNariTimeWeight { get; set; } = System.Windows.FontWeights.Normal;


        /// <summary>
        /// Each read builds a new brush; frame numbers outside 1 to 8, including an unset 0, get
        /// the slate default.
        /// </summary>
        public System.Windows.Media.Brush WakuColorBrush
        {
            get
            {
                switch (WakuNum)
                {
                    case 1: return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 255, 255)); // 白
                    case 2: return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 41, 59));   // 黒
                    case 3: return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(220, 38, 38));  // 赤
                    case 4: return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(37, 99, 235));  // 青
                    case 5: return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(234, 179, 8));  // 黄
                    case 6: return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(22, 163, 74));  // 緑
                    case 7: return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(234, 88, 12));  // 橙
                    case 8: return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(219, 39, 119)); // 桃
                    default: return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(71, 85, 105));
                }
            }
        }

        public System.Windows.Media.Brush WakuTextColorBrush
        {
            // Black text is used on the two light frame colours, white and yellow; every other
            // frame gets white text.
            get { return (WakuNum == 1 || WakuNum == 5) ? System.Windows.Media.Brushes.Black : System.Windows.Media.Brushes.White; }
        }

        // 着順に応じた馬名の文字色マッピング
        public string FinishTier { get; set; } = ""; // "Top1" | "Top3" | "Bottom3" | ""

        /// <summary>
        /// Follows FinishTier only, not KakuteiChakujun, so the tier must be set for the name
        /// colour to change; any unrecognised string falls to white.
        /// </summary>
        public System.Windows.Media.Brush HorseNameBrush
        {
            get
            {
                switch (FinishTier)
                {
                    case "Top1": return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(254, 240, 138)); // 優勝: 黄色系
                    case "Top3": return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(167, 243, 208)); // 3着以内: エメラルド系
                    case "Bottom3": return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(252, 165, 165)); // 下位3頭: 赤系
                    default: return System.Windows.Media.Brushes.White; // 通常: 白
                }
            }
        }

        // 着順バッジの背景色と文字色をデザインに合わせて適用
        public System.Windows.Media.Brush RankBadgeBrush
        {
            get
            {
                // Bottom3 overrides the rank colour, so a horse in the bottom three gets the red
                // badge whatever its rank number.
                if (FinishTier == "Bottom3") return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(185, 28, 28));
                switch (KakuteiChakujun)
                {
                    case 1: return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(5, 150, 105));
                    case 2: return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(4, 120, 87));
                    case 3: return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(13, 148, 136));
                    default: return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 41, 59));
                }
            }
        }

        public System.Windows.Media.Brush RankTextBrush
        {
            get
            {
                // Text tones step down by rank: 1 gets a yellow tint, 2 and 3 white, 4 and 5 light
                // grey, above 5 a darker grey, and 0 or negative the darkest.
                if (FinishTier == "Bottom3") return System.Windows.Media.Brushes.White;
                switch (KakuteiChakujun)
                {
                    case 1: return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(254, 240, 138));
                    case 2:
                    case 3: return System.Windows.Media.Brushes.White;
                    case 4:
                    case 5: return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(203, 213, 225));
                    default:
                        if (KakuteiChakujun > 5) return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(148, 163, 184));
                        return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(100, 116, 139));
                }
            }
        }

        public System.Windows.Media.Brush KohanBrush
        {
            get
            {
                // Thresholds are checked from the lowest up: 33.9 gets the first brush, 34.6 the
                // second, and 35.0 or an unset 0 the default.
                if (Kohan3F > 0 && Kohan3F <= 34.0) return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(250, 204, 21));
                if (Kohan3F > 0 && Kohan3F <= 34.8) return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(52, 211, 153));
                return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(226, 232, 240));
            }
        }

        /// <summary>
        /// The bold cut-off of 34.5 sits between the two colour limits: 34.3 gets the second brush
        /// in bold, while 34.7 gets the same brush at normal weight.
        /// </summary>
        public System.Windows.FontWeight KohanWeight
        {
            get { return (Kohan3F > 0 && Kohan3F <= 34.5) ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal; }
        }

        public System.Windows.Media.Brush DevBrush
        {
            get
            {
                // A score of 60 or more, or a positive score of 45 or less, is highlighted; 0
                // counts as no score and keeps the default.
                if (DevScore >= 60.0) return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(52, 211, 153));
                if (DevScore <= 45.0 && DevScore > 0) return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(248, 113, 113));
                return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(226, 232, 240));
            }
        }

        /// <summary>
        /// Bold exactly when DevBrush uses one of its two highlight colours.
        /// </summary>
        public System.Windows.FontWeight DevWeight
        {
            get { return (DevScore >= 60.0 || (DevScore <= 45.0 && DevScore > 0)) ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal; }
        }
    }
}
