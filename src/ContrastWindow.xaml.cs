/*
 * Shows a side-by-side comparison of two horses, labelled good and bad, whose text is filled by
 * SetData, and lets the user open a paddock view in the browser or play a chokyo movie for either
 * side. SetData must run before the chokyo buttons do anything, because it supplies the
 * JvMovieManager; until then those handlers return silently and the key fields keep their initial
 * values. Each chokyo key is the first eight characters of the race key followed by that side's
 * ketto.
 */
using System.Windows;

namespace lanlaVik
{
    public partial class ContrastWindow : Window
    {
        /// <summary>
        /// Stays null until SetData runs; the chokyo handlers check it and do nothing while it is
        /// null.
        /// </summary>
        private JvMovieManager? _jvMovie;
        /// <summary>
        /// Only its first eight characters are ever read, through RaceDate.
        /// </summary>
        private string _raceKey = "2024101808040511";
        private string _goodKetto = "2021105315";
        private string _badKetto = "2021102874";

        public ContrastWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Each argument is copied into its matching text block with no checks or formatting; the
        /// manager, race key and both kettos are kept for the button handlers.
        /// </summary>
        public void SetData(JvMovieManager jvMovie, string raceTitle, string raceKey,
            string goodName, string goodRank, string goodDev, string goodSummary, string goodCourse, string goodLaps, string goodDiff, string goodWeight, string goodAdvice, string goodKetto,
            string badName, string badRank, string badDev, string badSummary, string badCourse, string badLaps, string badDiff, string badWeight, string badAdvice, string badKetto)
        {
            _jvMovie = jvMovie;
            _raceKey = raceKey;
            _goodKetto = goodKetto;
            _badKetto = badKetto;

            TxtRaceTitle.Text = raceTitle;
            TxtGoodName.Text = goodName;
            TxtGoodRank.Text = goodRank;
            TxtGoodDev.Text = goodDev;
            TxtGoodSummary.Text = goodSummary;
            TxtGoodCourse.Text = goodCourse;
            TxtGoodLaps.Text = goodLaps;
            TxtGoodDiff.Text = goodDiff;
            TxtGoodWeight.Text = goodWeight;
            TxtGoodAdvice.Text = goodAdvice;

            TxtBadName.Text = badName;
            TxtBadRank.Text = badRank;
            TxtBadDev.Text = badDev;
            TxtBadSummary.Text = badSummary;
            TxtBadCourse.Text = badCourse;
            TxtBadLaps.Text = badLaps;
            TxtBadDiff.Text = badDiff;
            TxtBadWeight.Text = badWeight;
            TxtBadAdvice.Text = badAdvice;
        }

        private string RaceDate()
        {
            // Falls back to the constant when the key is null or shorter than eight characters;
            // with the initial key "2024101808040511" the result is "20241018".
            return _raceKey != null && _raceKey.Length >= 8 ? _raceKey.Substring(0, 8) : "20241018";
        }

        /// <summary>
        /// Any exception from the static call becomes a warning box instead of escaping the click
        /// handler.
        /// </summary>
        private void OpenPaddockAiSafely()
        {
            try
            {
                JvMovieManager.OpenPaddockAiInBrowser();
            }
            catch (System.Exception ex)
            {
                MessageBox.Show($"ブラウザでパドックアイを開けませんでした: {ex.Message}", "確認", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Opens the same page as the bad side's button, since no horse-specific value is passed.
        /// </summary>
        private void BtnGoodPaddock_Click(object sender, RoutedEventArgs e)
        {
            OpenPaddockAiSafely();
        }

        private async void BtnGoodChokyo_Click(object sender, RoutedEventArgs e)
        {
            if (_jvMovie == null) return;
            // For example, "20241018" + "2021105315" gives "202410182021105315".
            string chokyoKey = RaceDate() + _goodKetto;
            // Kind "11" is tried first and "12" only when it returns non-zero; when both fail,
            // the second code is shown.
            int result = await _jvMovie.PlayChokyoMovieAsync("11", chokyoKey);
            if (result != 0)
            {
                result = await _jvMovie.PlayChokyoMovieAsync("12", chokyoKey);
            }
            if (result != 0)
                MessageBox.Show($"調教映像を再生できませんでした (code={result})", "確認", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private void BtnBadPaddock_Click(object sender, RoutedEventArgs e)
        {
            OpenPaddockAiSafely();
        }

        /// <summary>
        /// Same flow as BtnGoodChokyo_Click, but keyed on the bad horse's ketto.
        /// </summary>
        private async void BtnBadChokyo_Click(object sender, RoutedEventArgs e)
        {
            if (_jvMovie == null) return;
            string chokyoKey = RaceDate() + _badKetto;
            int result = await _jvMovie.PlayChokyoMovieAsync("11", chokyoKey);
            if (result != 0)
            {
                result = await _jvMovie.PlayChokyoMovieAsync("12", chokyoKey);
            }
            if (result != 0)
                MessageBox.Show($"調教映像を再生できませんでした (code={result})", "確認", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
