/*
 * Dialog for editing two free-text note lists, saved under the keys "GEKISO" and "BONSO", with
 * live line counts and a keyword search across both. The constructor loads the texts and shows
 * each count with its last-updated stamp. Any edit recounts without the stamp and reruns the
 * search. Save writes both texts through HanseiDatabaseManager and reports success through IsSaved
 * and DialogResult; the close button leaves edits unsaved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace lanlaVik
{
    public partial class PatternReviewWindow : Window
    {
        /// <summary>
        /// Read live from the editors, so after the dialog closes these hold whatever was last
        /// typed, saved or not.
        /// </summary>
        public string GekisoText => TxtGekisoEditor.Text;
        public string BonsoText => TxtBonsoEditor.Text;
        public bool IsSaved { get; private set; }

        public PatternReviewWindow(string gekisoText, string bonsoText, string gekisoUpdatedAt = "", string bonsoUpdatedAt = "")
        {
            InitializeComponent();

            TxtGekisoEditor.Text = gekisoText ?? "";
            TxtBonsoEditor.Text = bonsoText ?? "";

            UpdateMetaText(TxtGekisoMeta, TxtGekisoEditor.Text, gekisoUpdatedAt);
            UpdateMetaText(TxtBonsoMeta, TxtBonsoEditor.Text, bonsoUpdatedAt);
        }

        private static void UpdateMetaText(System.Windows.Controls.TextBlock target, string text, string updatedAt)
        {
            // Counts only non-blank lines, splitting on both CRLF and LF; "a\r\n\r\nb" gives "2行".
            int lines = string.IsNullOrWhiteSpace(text) ? 0 : text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None).Count(l => !string.IsNullOrWhiteSpace(l));
            string datePart = string.IsNullOrEmpty(updatedAt) ? "" : " | 更新 " + updatedAt;
            target.Text = $"{lines}行{datePart}";
        }

        private void Editor_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // ライブ反映: 編集中は更新日時を出さずに行数のみを更新する。
            UpdateMetaText(TxtGekisoMeta, TxtGekisoEditor.Text, "");
            UpdateMetaText(TxtBonsoMeta, TxtBonsoEditor.Text, "");
            RefreshSearchResults();
        }

        private void TxtSearchKeyword_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            RefreshSearchResults();
        }

        private void BtnClearSearch_Click(object sender, RoutedEventArgs e)
        {
            TxtSearchKeyword.Text = "";
        }

        private void RefreshSearchResults()
        {
            // The keyword is trimmed, so a search of only spaces hides the results panel just like
            // an empty one.
            string keyword = (TxtSearchKeyword.Text ?? "").Trim();
            if (string.IsNullOrEmpty(keyword))
            {
                PnlSearchResults.Visibility = Visibility.Collapsed;
                TxtSearchHits.Text = "";
                return;
            }

            var hits = new System.Collections.Generic.List<string>();
            int geCount = 0, boCount = 0;

            foreach (var l in TxtGekisoEditor.Text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
            {
                if (string.IsNullOrWhiteSpace(l)) continue;
                // Matching is a case-insensitive substring test. Each matching line is trimmed and
                // listed once, with GEKISO hits before BONSO hits.
                if (!l.Contains(keyword, StringComparison.OrdinalIgnoreCase)) continue;
                hits.Add("[🔥 激走] " + l.Trim());
                geCount++;
            }
            foreach (var l in TxtBonsoEditor.Text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
            {
                if (string.IsNullOrWhiteSpace(l)) continue;
                if (!l.Contains(keyword, StringComparison.OrdinalIgnoreCase)) continue;
                hits.Add("[💧 凡走] " + l.Trim());
                boCount++;
            }

            PnlSearchResults.Visibility = Visibility.Visible;
            TxtSearchSummary.Text = $"「{keyword}」の該当行: 激走 {geCount}件 / 凡走 {boCount}件";
            // A keyword with no hits still shows the panel, with zero counts and a placeholder
            // message.
            TxtSearchHits.Text = hits.Count > 0 ? string.Join(Environment.NewLine, hits) : "（該当する記述はありません）";
        }

        private void BtnSaveAndClose_Click(object sender, RoutedEventArgs e)
        {
            // Trailing whitespace and blank lines are trimmed before saving; IsSaved is set only
            // on this path, so a caller can tell a save from a cancel.
            HanseiDatabaseManager.SaveCategoryNote("GEKISO", TxtGekisoEditor.Text.TrimEnd());
            HanseiDatabaseManager.SaveCategoryNote("BONSO", TxtBonsoEditor.Text.TrimEnd());

            IsSaved = true;
            DialogResult = true;
            Close();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // 保存せずに閉じる。
            DialogResult = false;
            Close();
        }
    }
}
