/*
 * Drives the main review window: it picks a Friday-to-Thursday week of race dates from the local
 * SQLite database, shows two of that week's dates as venue rows of race buttons, and loads the
 * chosen race's runners into a grid with in-race deviation scores and training-data flags.
 * Selecting a runner starts a background load of its training logs and past races, which are
 * merged into a comparison grid and passed to AdviceEngine for a written diagnosis. Two free-text
 * category notes are kept in step with the database through saved snapshots. Window geometry, the
 * last race key and changed notes are written back through IniConfigService on closing. A second
 * database, whose path comes from HanseiDatabaseManager, supplies results when the local rows have
 * none, and _jvMovie plays race and training videos.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace lanlaVik
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Stays null when its constructor throws in the MainWindow constructor; the video handlers
        /// and RefreshChokyoAvailabilityAsync check for null and return early in that case.
        /// </summary>
        private readonly JvMovieManager _jvMovie;
        private const string JraKeibajoFilter = "KeibajoCode IN ('01','02','03','04','05','06','07','08','09','10')";
        /// <summary>
        /// Selects which pair of the week's last three race dates is shown: 1 shows the third-last
        /// and second-last dates, and 0 shows the last two. NavigateToWeek clamps it to 0..Count−2
        /// and forces 0 when the week has fewer than three dates.
        /// </summary>
        private int _visibleDateOffset;
        /// <summary>
        /// The row whose details are shown. GetRowAndSelect falls back to it when a button's
        /// DataContext is not a runner row, and ClearHorseDetail resets it to null.
        /// </summary>
        private RaceHorseRow? _selectedHorseRow;
        /// <summary>
        /// Generation counter for horse-detail loads. DisplayHorseDetail takes the next value
        /// before its await and drops its result if the counter has moved since then.
        /// ClearHorseDetail also bumps it, so any load still running is discarded.
        /// </summary>
        private int _detailLoadSeq;
        private readonly JvDataLoader _dataLoader = new JvDataLoader();
        /// <summary>
        /// Key of the current race, or empty when the week has no dates. Its first eight characters
        /// are read as YYYYMMDD for the race date in DisplayHorseDetail and
        /// PlayChokyoForHorseAsync.
        /// </summary>
        private string _selectedRaceKey = "";
        /// <summary>
        /// The race name (or venue plus race number when the race has no name) and the track text
        /// of the selected race. SelectRace fills them, and BuildCurrentRacePastRow copies them
        /// into the top row of the past-race grid.
        /// </summary>
        private string _curRaceShortName = "";
        private string _curRaceTrackKyori = "";
        /// <summary>
        /// Position of _selectedRaceKey in _allRaceKeys, or −1 when the key is absent. The four
        /// arrow buttons step it with wrap-around.
        /// </summary>
        private int _currentRaceIndex = -1;
        /// <summary>
        /// Race keys of the visible date columns in on-screen order: column, then venue code, then
        /// race number, as BuildDateCol appends them. Each NavigateToWeek clears the list and
        /// rebuilds it.
        /// </summary>
        private readonly List<string> _allRaceKeys = new List<string>();
        /// <summary>
        /// The Friday that starts the shown week, as set from GetWeekRange. The week and year
        /// buttons compute their targets from it.
        /// </summary>
        private DateTime _currentWeekAnchor = DateTime.Today;
        /// <summary>
        /// Distinct race dates of the shown week as stored strings in ascending order.
        /// SwitchHoldDateHalf reads the last three of them.
        /// </summary>
        private List<string> _currentWeekDates = new List<string>();
        private int _selectedHorseNum = 1;
        private string _selectedKettoNum = "";
        private string _selectedHorseName = "";
        /// <summary>
        /// Note bodies as last loaded or saved. SaveCategoryNotesFromUi compares the editors
        /// against these with ordinal equality, so an unchanged note is not written again.
        /// </summary>
        private string _savedGekisoSnapshot = "";
        private string _savedBonsoSnapshot = "";
        /// <summary>
        /// Paddock and training tag boxes together, in build order. The append, clear and detail
        /// routines all walk this one list through GetAllTagCheckBoxes.
        /// </summary>
        private readonly List<CheckBox> _dynamicTagCheckBoxes = new List<CheckBox>();

        public MainWindow()
        {
            InitializeComponent();

            // The database and the INI sync run first, because the tag boxes and notes loaded
            // below read their data through the same HanseiDatabaseManager.
            HanseiDatabaseManager.Initialize();
            HanseiDatabaseManager.SyncIniOnStartup();
            
            UsageLogService.RecordStartup();
            // The active software id is only shown in the status line once the video manager has
            // been created.
            string activeId = IniConfigService.GetActiveSoftwareId();
            var currentVer = UsageLogService.GetAppVersion();
            Title = $"かみのはんせいかい v{currentVer}";

            ApplyIniWindowSettings();
            RebuildTagCheckBoxes();
            LoadCategoryNotesToUi();

            // If the video manager cannot be created, the window still opens. The field stays null
            // and the status line shows the exception message.
            try
            {
                _jvMovie = new JvMovieManager();
                TxtStatus.Text = $"JRAレーシングビュアーCOM ({activeId}) 連携準備完了";
            }
            catch (Exception ex)
            {
                TxtStatus.Text = $"レーシングビュアーCOMの初期化に失敗しました: {ex.Message}";
            }

            // Race loading waits for Loaded, so the date panels and grid exist before they are
            // filled and the update check can be awaited.
            Loaded += MainWindow_Loaded;
        }

        /// <summary>
        /// Applies the saved geometry one value at a time. Each value is used only when it passes
        /// its own check, so a single bad value only leaves that property at its XAML default. Any
        /// exception silently stops the remaining steps.
        /// </summary>
        private void ApplyIniWindowSettings()
        {
            try
            {
                // A saved size below the window's minimums is ignored.
                if (IniConfigService.WindowWidth >= MinWidth)
                {
                    Width = IniConfigService.WindowWidth;
                }

                if (IniConfigService.WindowHeight >= MinHeight)
                {
                    Height = IniConfigService.WindowHeight;
                }

                // NaN means no position was saved, and both coordinates must be present before
                // either one is used.
                if (!double.IsNaN(IniConfigService.WindowLeft) && !double.IsNaN(IniConfigService.WindowTop))
                {
                    double vLeft = SystemParameters.VirtualScreenLeft;
                    double vTop = SystemParameters.VirtualScreenTop;
                    double vRight = vLeft + SystemParameters.VirtualScreenWidth;
                    double vBottom = vTop + SystemParameters.VirtualScreenHeight;

                    // The saved top-left corner must lie within the combined desktop. It may sit
                    // up to 50 units off the left edge and 20 off the top, and it needs at least
                    // 100 units of room to the right and bottom. Example: for a virtual screen
                    // spanning 0 to 1920 wide, Left must be in [−50, 1820).
                    if (IniConfigService.WindowLeft >= vLeft - 50 && IniConfigService.WindowLeft < (vRight - 100) &&
                        IniConfigService.WindowTop >= vTop - 20 && IniConfigService.WindowTop < (vBottom - 100))
                    {
                        // A manual startup location is needed; with any other setting WPF
                        // positions the window itself when showing it and ignores the Left and Top
                        // set here.
                        WindowStartupLocation = WindowStartupLocation.Manual;
                        Left = IniConfigService.WindowLeft;
                        Top = IniConfigService.WindowTop;
                    }
                }

                // Maximizing after the size and position are set keeps those values as the normal
                // bounds for restoring.
                if (IniConfigService.WindowMaximized)
                {
                    WindowState = WindowState.Maximized;
                }

                // The left grid column width is accepted only within 260–900 units.
                if (IniConfigService.LeftColumnWidth >= 260 && IniConfigService.LeftColumnWidth <= 900)
                {
                    ColLeftHorses.Width = new GridLength(IniConfigService.LeftColumnWidth);
                }
            }
            catch
            {
                /* ignore any ini parsing errors quietly */
            }
        }

        /// <summary>
        /// Writes the geometry, splitter width, last race key and any changed notes to the INI
        /// store and saves it. Every exception is swallowed and e.Cancel is never set, so a failed
        /// save never stops the window from closing.
        /// </summary>
        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                IniConfigService.WindowMaximized = WindowState == WindowState.Maximized;
                
                // When the window is maximized or minimized, Left, Top, Width and Height describe
                // that state. RestoreBounds gives the normal-size rectangle to store instead.
                System.Windows.Rect bounds = WindowState == WindowState.Normal
                    ? new System.Windows.Rect(Left, Top, Width, Height)
                    : RestoreBounds;

                // Bounds smaller than the minimums are not stored, so the previously saved
                // geometry stays in place.
                if (bounds.Width >= MinWidth && bounds.Height >= MinHeight)
                {
                    IniConfigService.WindowLeft = bounds.Left;
                    IniConfigService.WindowTop = bounds.Top;
                    IniConfigService.WindowWidth = bounds.Width;
                    IniConfigService.WindowHeight = bounds.Height;
                }

                // Uses the same 260 lower bound that ApplyIniWindowSettings checks when loading.
                if (ColLeftHorses.ActualWidth >= 260)
                {
                    IniConfigService.LeftColumnWidth = ColLeftHorses.ActualWidth;
                }

                // An empty key, which means no data was loaded, does not overwrite the last saved
                // race.
                if (!string.IsNullOrEmpty(_selectedRaceKey))
                {
                    IniConfigService.LastRaceKey = _selectedRaceKey;
                }

                // Only notes that differ from their snapshots are written, and silent mode leaves
                // the status line unchanged during shutdown.
                SaveCategoryNotesFromUi(force: false, silent: true);
                IniConfigService.Save();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds the 更新 label shown beside a note. A timestamp that parses is reformatted to
        /// month/day hour:minute. A value that does not parse but is not blank is shown as it is. A
        /// blank value gives an empty label.
        /// </summary>
        private static string FormatUpdatedLabel(string updatedAt)
        {
            if (DateTime.TryParse(updatedAt, out DateTime dt))
            {
                return $"更新 {dt:MM/dd HH:mm}";
            }
            return !string.IsNullOrWhiteSpace(updatedAt) ? $"更新 {updatedAt}" : "";
        }

        /// <summary>
        /// Loads both category notes and resets their snapshots to the loaded text, so the notes
        /// count as unchanged until the user edits them.
        /// </summary>
        private void LoadCategoryNotesToUi()
        {
            var (gekisoBody, gekisoUpdated) = HanseiDatabaseManager.LoadCategoryNote("GEKISO");
            var (bonsoBody, bonsoUpdated) = HanseiDatabaseManager.LoadCategoryNote("BONSO");

            TxtGekisoNote.Text = gekisoBody;
            TxtBonsoNote.Text = bonsoBody;
            _savedGekisoSnapshot = gekisoBody;
            _savedBonsoSnapshot = bonsoBody;
            TxtGekisoUpdated.Text = FormatUpdatedLabel(gekisoUpdated);
            TxtBonsoUpdated.Text = FormatUpdatedLabel(bonsoUpdated);
        }

        /// <summary>
        /// Saves one editor's text under the category key and records that text as the category's
        /// snapshot. Any key other than GEKISO is treated as BONSO, both for the snapshot and for
        /// the status name. The label shows the timestamp returned by SaveCategoryNote.
        /// </summary>
        private void SaveCategoryNoteSingle(string categoryKey, TextBox editor, TextBlock updatedLabel, bool silent)
        {
            string? bodyText = editor.Text ?? "";
            string updatedAt = HanseiDatabaseManager.SaveCategoryNote(categoryKey, bodyText);
            if (categoryKey == "GEKISO")
            {
                _savedGekisoSnapshot = bodyText;
            }
            else
            {
                _savedBonsoSnapshot = bodyText;
            }

            updatedLabel.Text = FormatUpdatedLabel(updatedAt);
            if (!silent)
            {
                string categoryName = categoryKey == "GEKISO" ? "🔥 激走馬まとめ" : "💧 凡走馬まとめ";
                TxtStatus.Text = $"💾 {categoryName} を保存しました（{FormatUpdatedLabel(updatedAt)}）";
            }
        }

        /// <summary>
        /// With force set, both notes are written regardless of their snapshots. Every caller in
        /// this class passes false, so only edited notes are saved on focus loss, pattern review or
        /// close.
        /// </summary>
        private void SaveCategoryNotesFromUi(bool force, bool silent)
        {
            if (force || !string.Equals(TxtGekisoNote.Text, _savedGekisoSnapshot, StringComparison.Ordinal))
            {
                SaveCategoryNoteSingle("GEKISO", TxtGekisoNote, TxtGekisoUpdated, silent);
            }

            if (force || !string.Equals(TxtBonsoNote.Text, _savedBonsoSnapshot, StringComparison.Ordinal))
            {
                SaveCategoryNoteSingle("BONSO", TxtBonsoNote, TxtBonsoUpdated, silent);
            }
        }

        /// <summary>
        /// Appends one bullet line to a category note, built from the checked tag boxes in list
        /// order. Example: checked tags A and B give '・A / B ', with a trailing space so typing can
        /// continue. Existing text is trimmed at the end first, which removes blank lines and
        /// trailing spaces before the new line.
        /// </summary>
        private void AppendCheckedTagsToCategory(string categoryKey, TextBox editor, TextBlock updatedLabel)
        {
            var checkedTags = GetAllTagCheckBoxes()
                .Where(cb => cb.IsChecked == true)
                .Select(cb => cb.Content?.ToString() ?? "")
                .Where(s => !string.IsNullOrEmpty(s))
                .ToList();

            // チェックが入っていない場合は空の新しい行だけ作る
            string appendText = checkedTags.Count > 0
                ? $"・{string.Join(" / ", checkedTags)} "
                : "・";

            // A blank editor receives the bullet without a leading newline.
            if (string.IsNullOrWhiteSpace(editor.Text))
            {
                editor.Text = appendText;
            }
            else
            {
                editor.Text = editor.Text.TrimEnd() + Environment.NewLine + appendText;
            }

            // Only a line that contains tags is saved right away, and all tag boxes are then
            // cleared. An empty bullet is not saved here; it is saved later by the focus-loss or
            // close handling once it differs from the snapshot.
            if (checkedTags.Count > 0)
            {
                foreach (var cb in GetAllTagCheckBoxes())
                {
                    cb.IsChecked = false;
                }

                SaveCategoryNoteSingle(categoryKey, editor, updatedLabel, silent: false);
            }
            else
            {
                string categoryName = categoryKey == "GEKISO" ? "激走馬まとめ" : "凡走馬まとめ";
                TxtStatus.Text = $"📝 {categoryName} に新規行を追加しました（そのまま気づきを入力してください）";
            }

            // Focus and caret move to the end of the text, so typing continues on the new line.
            editor.Focus();
            editor.CaretIndex = editor.Text.Length;
            editor.ScrollToEnd();
        }



        /// <summary>
        /// An async void WPF event handler. The race grid is filled before the update check is
        /// awaited, so race data is already on screen while that check runs.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            LoadRaceGrid(restoreLastRaceKey: true);
            
            // Perform background self-update check
            await AutoUpdateService.CheckForUpdatesAsync(isManual: false);

            // IsLoaded is tested after the await because the window may have closed while waiting.
            // The settings dialog opens only for a window that is still loaded and only when the
            // startup setting does not hide it.
            if (!IniConfigService.HideStartup && IsLoaded)
            {
                OpenSettingsDialog();
            }
        }

        /// <summary>
        /// Goes to the week that contains the latest race date of the listed venues. It uses
        /// today's week when the database has no such date or cannot be read. With
        /// restoreLastRaceKey set, NavigateToWeek prefers the saved last race.
        /// </summary>
        private void LoadRaceGrid(bool restoreLastRaceKey = true)
        {
            DateTime defaultDate = DateTime.Today;
            try
            {
                using (var conn = new SqliteConnection(HanseiDatabaseManager.ConnectionString))
                {
                    conn.Open();
                    var bounds = GetJraDateBounds(conn);
                    if (bounds.maxDate.HasValue)
                    {
                        defaultDate = bounds.maxDate.Value;
                    }
                }
            }
            catch
            {
            }

            NavigateToWeek(defaultDate, 0, restoreLastRaceKey ? IniConfigService.LastRaceKey : null, autoDetectOffset: true);
        }

        /// <summary>
        /// Returns the Friday on or before anchorDate and the Thursday six days later, both at
        /// midnight.
        /// </summary>
        private static (DateTime weekStart, DateTime weekEnd) GetWeekRange(DateTime anchorDate)
        {
            // Week starts on Friday and runs through Thursday.
            int daysSinceFriday = ((int)anchorDate.DayOfWeek - (int)DayOfWeek.Friday + 7) % 7;
            // Example: a Sunday anchor gives (0 − 5 + 7) % 7 = 2, so the week starts on the Friday
            // two days earlier. A Friday anchor gives 0 and starts its own week.
            DateTime startDate = anchorDate.Date.AddDays(-daysSinceFriday);
            return (startDate, startDate.AddDays(6));
        }

        /// <summary>
        /// Returns the MIN and MAX of the RaceDate text for the listed venue codes. An aggregate
        /// query returns one row even when nothing matches, with NULLs, so an empty table yields
        /// (null, null) through the IsDBNull checks. Text that does not parse also gives null.
        /// </summary>
        private static (DateTime? minDate, DateTime? maxDate) GetJraDateBounds(SqliteConnection conn)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT MIN(RaceDate), MAX(RaceDate) FROM Races WHERE KeibajoCode IN ('01','02','03','04','05','06','07','08','09','10')";
            using var reader = cmd.ExecuteReader();
            if (!reader.Read())
            {
                return (null, null);
            }

            DateTime? minDate = !reader.IsDBNull(0) && DateTime.TryParse(reader.GetString(0), out var min) ? min : null;
            DateTime? maxDate = !reader.IsDBNull(1) && DateTime.TryParse(reader.GetString(1), out var max) ? max : null;
            return (minDate, maxDate);
        }

        /// <summary>
        /// Lists the distinct race dates between weekStart and weekEnd inclusive, as stored strings
        /// in ascending order. The bounds are passed as yyyy-MM-dd text, so the comparison is
        /// textual and only works if RaceDate uses the same format.
        /// </summary>
        private static List<string> QueryWeekJraDates(SqliteConnection conn, DateTime weekStart, DateTime weekEnd)
        {
            var dates = new List<string>();
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"SELECT DISTINCT RaceDate FROM Races
WHERE RaceDate >= @ws AND RaceDate <= @we
  AND KeibajoCode IN ('01','02','03','04','05','06','07','08','09','10')
ORDER BY RaceDate ASC";
                cmd.Parameters.AddWithValue("@ws", weekStart.ToString("yyyy-MM-dd"));
                cmd.Parameters.AddWithValue("@we", weekEnd.ToString("yyyy-MM-dd"));
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    dates.Add(reader.GetString(0));
                }
            }

            return dates;
        }

        /// <summary>
        /// With backward set, finds the latest race date on or before boundaryDate; otherwise finds
        /// the earliest race date on or after it. Returns null when no such date exists or the
        /// value does not parse.
        /// </summary>
        private static DateTime? QueryNearestJraDate(SqliteConnection conn, DateTime boundaryDate, bool backward)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = backward
                ? @"SELECT MAX(RaceDate) FROM Races
WHERE RaceDate <= @bd AND KeibajoCode IN ('01','02','03','04','05','06','07','08','09','10')"
                : @"SELECT MIN(RaceDate) FROM Races
WHERE RaceDate >= @bd AND KeibajoCode IN ('01','02','03','04','05','06','07','08','09','10')";
            cmd.Parameters.AddWithValue("@bd", boundaryDate.ToString("yyyy-MM-dd"));
            var raw = cmd.ExecuteScalar();
            if (raw != null && raw != DBNull.Value && DateTime.TryParse(raw.ToString(), out var d))
            {
                return d;
            }

            return null;
        }

        /// <summary>
        /// Gives the single kanji for the weekday, used in the hold-date button captions.
        /// </summary>
        private static string GetDayOfWeekKanji(DateTime dt)
        {
            return dt.DayOfWeek switch
            {
                DayOfWeek.Sunday => "日",
                DayOfWeek.Monday => "月",
                DayOfWeek.Tuesday => "火",
                DayOfWeek.Wednesday => "水",
                DayOfWeek.Thursday => "木",
                DayOfWeek.Friday => "金",
                DayOfWeek.Saturday => "土",
                _ => ""
            };
        }

        /// <summary>
        /// Looks up the stored RaceDate text of a race key. Returns null for an empty key or a race
        /// that is not in the database.
        /// </summary>
        private static string? QueryRaceDateByKey(SqliteConnection conn, string? raceKey)
        {
            if (string.IsNullOrEmpty(raceKey))
            {
                return null;
            }

            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT RaceDate FROM Races WHERE RaceKey = @rk LIMIT 1";
            cmd.Parameters.AddWithValue("@rk", raceKey);
            var raw = cmd.ExecuteScalar();
            return raw != null && raw != DBNull.Value ? raw.ToString() : null;
        }

        /// <summary>
        /// Tries the dates in the order given and returns the first race key found, taking the
        /// lowest venue code and then the lowest race number on the first date that has any race.
        /// Empty dates are skipped. It opens its own connection, and any database error makes it
        /// return null.
        /// </summary>
        private static string? QueryFirstRaceKeyOnDates(IEnumerable<string> raceDatesDescending)
        {
            try
            {
                using var conn = new SqliteConnection(HanseiDatabaseManager.ConnectionString);
                conn.Open();
                foreach (var raceDate in raceDatesDescending)
                {
                    if (string.IsNullOrEmpty(raceDate))
                    {
                        continue;
                    }

                    using var cmd = conn.CreateCommand();
                    cmd.CommandText = "SELECT RaceKey FROM Races WHERE RaceDate = @rd AND KeibajoCode IN ('01','02','03','04','05','06','07','08','09','10') ORDER BY KeibajoCode, RaceNum LIMIT 1";
                    cmd.Parameters.AddWithValue("@rd", raceDate);
                    var raw = cmd.ExecuteScalar();
                    if (raw != null && raw != DBNull.Value)
                    {
                        var key = raw.ToString();
                        if (!string.IsNullOrEmpty(key))
                        {
                            return key;
                        }
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Rebuilds the whole race-selection area for the week that contains targetDate. It clears
        /// the date columns and _allRaceKeys, queries the week's dates and, if there are none,
        /// snaps to the nearest week that has races. It then chooses which two dates to show,
        /// builds their columns, and selects a race. Selection order: preferredRaceKey if it is
        /// visible, else today's first race if today is visible, else the first visible race. A
        /// positive snapDirection searches forward first; zero or negative searches backward first.
        /// </summary>
        private void NavigateToWeek(DateTime targetDate, int snapDirection, string? preferredRaceKey = null, bool autoDetectOffset = true)
        {
            PnlDateCol1.Children.Clear();
            PnlDateCol2.Children.Clear();
            _allRaceKeys.Clear();

            var raceDatesInWeek = new List<string>();
            string? preferredRaceDate = null;
            DateTime? jraMin = null;
            DateTime? jraMax = null;
            var (weekStart, weekEnd) = GetWeekRange(targetDate);

            try
            {
                using (var conn = new SqliteConnection(HanseiDatabaseManager.ConnectionString))
                {
                    conn.Open();

                    var bounds = GetJraDateBounds(conn);
                    jraMin = bounds.minDate;
                    jraMax = bounds.maxDate;

                    // Both bounds are null when no race exists for the listed venues, and the week
                    // is then left empty.
                    if (jraMin.HasValue && jraMax.HasValue)
                    {
                        raceDatesInWeek = QueryWeekJraDates(conn, weekStart, weekEnd);

                        if (raceDatesInWeek.Count == 0)
                        {
                            // Example: moving forward into an empty week takes the first race date
                            // on or after its Friday, or, if there is none, the latest date on or
                            // before its Thursday. Moving backward searches in the opposite order.
                            DateTime? snappedDate = snapDirection > 0
                                ? (QueryNearestJraDate(conn, weekStart, backward: false) ?? QueryNearestJraDate(conn, weekEnd, backward: true))
                                : (QueryNearestJraDate(conn, weekEnd, backward: true) ?? QueryNearestJraDate(conn, weekStart, backward: false));

                            // The week is recalculated around the date that was found, so the
                            // display jumps to the nearest week that has races.
                            if (snappedDate.HasValue)
                            {
                                (weekStart, weekEnd) = GetWeekRange(snappedDate.Value);
                                raceDatesInWeek = QueryWeekJraDates(conn, weekStart, weekEnd);
                            }
                        }
                    }

                    // The preferred race's date is looked up here so the offset choice below can
                    // show the pair of dates that contains it.
                    if (!string.IsNullOrEmpty(preferredRaceKey))
                    {
                        preferredRaceDate = QueryRaceDateByKey(conn, preferredRaceKey);
                    }
                }
            }
            catch
            {
            }

            _currentWeekAnchor = weekStart;
            _currentWeekDates = raceDatesInWeek;

            TxtWeekStart.Text = $"{weekStart:yy/M/d}";
            TxtWeekEnd.Text = $"{weekEnd:yy/M/d}";

            // When there are no race dates, either because the database is empty or a query
            // failed, navigation is disabled and the race, grid and detail panes are cleared
            // before returning. _allRaceKeys stays empty in this case.
            if (raceDatesInWeek.Count == 0)
            {
                BtnPrevYear.IsEnabled = false;
                BtnPrevWeek.IsEnabled = false;
                BtnThisWeek.IsEnabled = false;
                BtnNextWeek.IsEnabled = false;
                BtnNextYear.IsEnabled = false;
                PnlDateSwitchButtons.Visibility = Visibility.Collapsed;

                _selectedRaceKey = "";
                _currentRaceIndex = -1;
                DgRaceHorses.ItemsSource = null;
                ClearHorseDetail();
                TxtRaceTitle.Text = "データ未取込（⚙️ 設定から「テスト取込」→「全件取込」を行ってください）";
                TxtStatus.Text = "ステータス: DB未取込 | ⚙️ 設定画面から「テスト取込」→「1か月 / 1年 / 3年」を選択して「全件取込」を実行してください";
                return;
            }

            // With three or more dates, two overlapping pairs can be shown. Only the last three
            // dates of the week take part.
            if (raceDatesInWeek.Count >= 3)
            {
                string date1 = raceDatesInWeek[raceDatesInWeek.Count - 3];
                string date2 = raceDatesInWeek[raceDatesInWeek.Count - 2];
                string date3 = raceDatesInWeek[raceDatesInWeek.Count - 1];

                // Automatic choice: the first pair is shown when today is on or before the
                // third-last date, otherwise the last pair. A preferred race on the third-last
                // date forces the first pair, and one on the last date forces the last pair. A
                // preferred race on the middle date keeps the today-based choice, because both
                // pairs contain that date.
                if (autoDetectOffset && DateTime.TryParse(date1, out DateTime d1))
                {
                    _visibleDateOffset = DateTime.Today <= d1.Date ? 1 : 0;
                    if (preferredRaceDate == date1)
                    {
                        _visibleDateOffset = 1;
                    }
                    else if (preferredRaceDate == date3)
                    {
                        _visibleDateOffset = 0;
                    }
                }

                // Clamps the offset into 0..Count−2, so the Skip below never starts before the
                // beginning of the list.
                int maxOffset = Math.Max(0, raceDatesInWeek.Count - 2);
                if (_visibleDateOffset > maxOffset)
                {
                    _visibleDateOffset = maxOffset;
                }

                if (_visibleDateOffset < 0)
                {
                    _visibleDateOffset = 0;
                }

                // The two button captions show the weekdays and the month/day span of each pair.
                // The active pair's Tag is set to Active for the button style, and its sub-caption
                // gets a different brush.
                if (DateTime.TryParse(date1, out DateTime dt1) &&
                    DateTime.TryParse(date2, out DateTime dt2) &&
                    DateTime.TryParse(date3, out DateTime dt3))
                {
                    TxtHoldFirstMain.Text = $"{GetDayOfWeekKanji(dt1)} ・ {GetDayOfWeekKanji(dt2)}";
                    TxtHoldFirstSub.Text = $"({dt1:M/d}〜{dt2:M/d})";
                    BtnHoldFirstHalf.Tag = _visibleDateOffset == 1 ? "Active" : "Inactive";
                    TxtHoldFirstSub.Foreground = new SolidColorBrush(_visibleDateOffset == 1
                        ? Color.FromRgb(255, 240, 220)
                        : Color.FromRgb(245, 245, 245));

                    TxtHoldSecondMain.Text = $"{GetDayOfWeekKanji(dt2)} ・ {GetDayOfWeekKanji(dt3)}";
                    TxtHoldSecondSub.Text = $"({dt2:M/d}〜{dt3:M/d})";
                    BtnHoldSecondHalf.Tag = _visibleDateOffset == 0 ? "Active" : "Inactive";
                    TxtHoldSecondSub.Foreground = new SolidColorBrush(_visibleDateOffset == 0
                        ? Color.FromRgb(255, 240, 220)
                        : Color.FromRgb(245, 245, 245));
                }

                PnlDateSwitchButtons.Visibility = Visibility.Visible;
            }
            else
            {
                // With one or two dates there is nothing to switch between, so the offset is reset
                // to 0.
                PnlDateSwitchButtons.Visibility = Visibility.Collapsed;
                _visibleDateOffset = 0;
            }

            // The week buttons are limited by the weeks of the first and last race dates, and the
            // year buttons use the same limits. This-week stays enabled unless the last week is
            // already shown with its last pair.
            if (jraMin.HasValue && jraMax.HasValue)
            {
                var (firstWeekStart, _) = GetWeekRange(jraMin.Value);
                var (lastWeekStart, _) = GetWeekRange(jraMax.Value);
                BtnPrevYear.IsEnabled = weekStart > firstWeekStart;
                BtnPrevWeek.IsEnabled = weekStart > firstWeekStart;
                BtnNextWeek.IsEnabled = weekStart < lastWeekStart;
                BtnNextYear.IsEnabled = weekStart < lastWeekStart;
                BtnThisWeek.IsEnabled = weekStart != lastWeekStart || _visibleDateOffset != 0;
            }

            List<string> visibleDatesInForce;
            if (raceDatesInWeek.Count >= 2)
            {
                // Takes two dates that end offset places before the end of the list. Example with
                // four dates [A,B,C,D]: offset 0 skips 2 and shows C and D; offset 1 skips 1 and
                // shows B and C. With exactly two dates the offset is 0, so both are shown.
                var skipped = raceDatesInWeek.Skip(raceDatesInWeek.Count - 2 - _visibleDateOffset);
                visibleDatesInForce = skipped.Take(2).ToList();
            }
            else
            {
                visibleDatesInForce = raceDatesInWeek;
            }

            if (visibleDatesInForce.Count >= 1)
            {
                BuildDateCol(PnlDateCol1, visibleDatesInForce[0]);
            }

            if (visibleDatesInForce.Count >= 2)
            {
                BuildDateCol(PnlDateCol2, visibleDatesInForce[1]);
            }

            if (_allRaceKeys.Count > 0)
            {
                // The preferred race is used only if it was built into a visible column. A key
                // from another week or from the hidden date is ignored.
                string? targetRaceKey = (!string.IsNullOrEmpty(preferredRaceKey) && _allRaceKeys.Contains(preferredRaceKey))
                    ? preferredRaceKey
                    : null;
                if (string.IsNullOrEmpty(targetRaceKey))
                {
                    // When today's date is one of the visible dates, today's first race is chosen,
                    // taking the lowest venue code and then the lowest race number.
                    string todayKey = DateTime.Today.ToString("yyyy-MM-dd");
                    if (visibleDatesInForce.Contains(todayKey))
                    {
                        targetRaceKey = QueryFirstRaceKeyOnDates(new[] { todayKey });
                    }
                }

                // Otherwise the first button that was built is selected, which is the first race
                // of the first venue in the left column.
                string? firstKey = (!string.IsNullOrEmpty(targetRaceKey) && _allRaceKeys.Contains(targetRaceKey))
                    ? targetRaceKey
                    : _allRaceKeys[0];
                SelectRace(firstKey, null);
            }
        }

        /// <summary>
        /// Moves two days from the week's Friday to its Sunday, then back one year. GetWeekRange
        /// then snaps that date to the Friday that starts its own week. If the target week has no
        /// races, the search goes backward first.
        /// </summary>
        private void BtnPrevYear_Click(object sender, RoutedEventArgs e)
        {
            NavigateToWeek(_currentWeekAnchor.AddDays(2).AddYears(-1), -1, autoDetectOffset: true);
        }

        private void BtnPrevWeek_Click(object sender, RoutedEventArgs e)
        {
            // Goes to the previous Friday. snapDirection −1 means an empty week resolves to
            // earlier race dates first.
            NavigateToWeek(_currentWeekAnchor.AddDays(-7), -1, autoDetectOffset: true);
        }

        private void BtnThisWeek_Click(object sender, RoutedEventArgs e)
        {
            // Returns to the latest race week and lets NavigateToWeek choose the race instead of
            // using the saved one.
            LoadRaceGrid(restoreLastRaceKey: false);
        }

        private void BtnNextWeek_Click(object sender, RoutedEventArgs e)
        {
            // Goes to the next Friday. A positive snapDirection means an empty week resolves to
            // later race dates first.
            NavigateToWeek(_currentWeekAnchor.AddDays(7), 1, autoDetectOffset: true);
        }

        private void BtnNextYear_Click(object sender, RoutedEventArgs e)
        {
            // Same Sunday shift as the previous-year button, moved forward one year, with an empty
            // week searched forward first.
            NavigateToWeek(_currentWeekAnchor.AddDays(2).AddYears(1), 1, autoDetectOffset: true);
        }

        /// <summary>
        /// Switches between the first pair (1) and the last pair (0) of the week's last three
        /// dates, then redraws the same week with that offset fixed. If the current race is on the
        /// date about to be hidden, the first race of the nearest remaining date becomes the
        /// preferred race, so the selection stays on screen. Does nothing when that pair is already
        /// shown or the week has fewer than three dates.
        /// </summary>
        private void SwitchHoldDateHalf(int targetOffset)
        {
            if (_visibleDateOffset == targetOffset || _currentWeekDates.Count < 3)
            {
                return;
            }

            _visibleDateOffset = targetOffset;
            string dateFirst = _currentWeekDates[_currentWeekDates.Count - 3];
            string dateMiddle = _currentWeekDates[_currentWeekDates.Count - 2];
            string dateLast = _currentWeekDates[_currentWeekDates.Count - 1];

            string preferredKey = _selectedRaceKey;
            if (!string.IsNullOrEmpty(_selectedRaceKey))
            {
                try
                {
                    using var conn = new SqliteConnection(HanseiDatabaseManager.ConnectionString);
                    conn.Open();
                    string? curDate = QueryRaceDateByKey(conn, _selectedRaceKey);

                    // Showing the first pair hides the last date, so the middle date is tried
                    // first, then the first date.
                    if (targetOffset == 1 && curDate == dateLast)
                    {
                        preferredKey = QueryFirstRaceKeyOnDates(new[] { dateMiddle, dateFirst }) ?? preferredKey;
                    }
                    else if (targetOffset == 0 && curDate == dateFirst)
                    {
                        // Showing the last pair hides the first date, so the last date is tried
                        // first, then the middle date.
                        preferredKey = QueryFirstRaceKeyOnDates(new[] { dateLast, dateMiddle }) ?? preferredKey;
                    }
                }
                catch
                {
                }
            }

            // autoDetectOffset false keeps the offset just set instead of recomputing it from
            // today's date.
            NavigateToWeek(_currentWeekAnchor, 0, preferredKey, autoDetectOffset: false);
        }

        private void BtnHoldFirstHalf_Click(object sender, RoutedEventArgs e)
        {
            SwitchHoldDateHalf(1);
        }

        private void BtnHoldSecondHalf_Click(object sender, RoutedEventArgs e)
        {
            SwitchHoldDateHalf(0);
        }

        private void BuildMockGrid(StackPanel panel, string dateLabel, string fullDate)
        {
            var mockCourses = new[]
            {
                (Code: "04", Name: "新潟"),
                (Code: "05", Name: "東京"),
                (Code: "08", Name: "京都")
            };

            foreach (var course in mockCourses)
            {
                StackPanel row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };

                Border venueBorder = new Border
                {
                    Width = 84,
                    Height = 24,
                    Background = new SolidColorBrush(Color.FromRgb(255, 255, 230)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(200, 200, 200)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(3),
                    Margin = new Thickness(0, 0, 4, 0),
                    Child = new TextBlock
                    {
                        Text = $"{dateLabel} {course.Name}",
                        FontWeight = FontWeights.Bold,
                        FontSize = 11,
                        Foreground = Brushes.Black,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                };
                row.Children.Add(venueBorder);

                for (int r = 1; r <= 12; r++)
                {
                    string mockRaceKey = $"{fullDate.Replace("-", "")}{course.Code}0101{r:D2}";
                    _allRaceKeys.Add(mockRaceKey);

                    Button btn = new Button
                    {
                        Content = r.ToString(),
                        DataContext = mockRaceKey,
                        Style = (Style)FindResource("RaceNumButton"),
                        Tag = (mockRaceKey == _selectedRaceKey) ? "Selected" : "Normal"
                    };
                    int raceNum = r;
                    string rk = mockRaceKey;
                    string venueName = course.Name;
                    btn.Click += (s, evt) => SelectRace(rk, $"{fullDate} {venueName} {raceNum}R");
                    row.Children.Add(btn);
                }

                panel.Children.Add(row);
            }
        }

        /// <summary>
        /// Fills one date column with one row per venue, ordered by venue code. Each row holds a
        /// label and one button per race in race-number order. Each race key is appended to
        /// _allRaceKeys in the same order and stored as the button's DataContext, which
        /// UpdateButtonsInPanel reads later.
        /// </summary>
        private void BuildDateCol(StackPanel panel, string dateStr)
        {
            // If the date does not parse, dt stays at its default value and the label reads 1/1.
            DateTime.TryParse(dateStr, out DateTime dt);
            string dateLbl = $"{dt.Month}/{dt.Day}";

            // An exception stops building the column at the point where it occurred; rows already
            // added stay in the panel.
            try
            {
                using (var conn = new SqliteConnection(HanseiDatabaseManager.ConnectionString))
                {
                    conn.Open();
                    var venues = new List<(string Code, string Name)>();

                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT DISTINCT KeibajoCode, KeibajoName FROM Races WHERE RaceDate = @rd AND KeibajoCode IN ('01','02','03','04','05','06','07','08','09','10') ORDER BY KeibajoCode";
                        cmd.Parameters.AddWithValue("@rd", dateStr);
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                venues.Add((reader.GetString(0), reader.GetString(1)));
                            }
                        }
                    }

                    // All venues are read first, and the same connection then runs one race query
                    // per venue.
                    foreach (var venue in venues)
                    {
                        string vCode = venue.Code;
                        string vName = venue.Name;

                        StackPanel row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };

                        Border venueBorder = new Border
                        {
                            Width = 84,
                            Height = 24,
                            Background = new SolidColorBrush(Color.FromRgb(255, 255, 230)),
                            BorderBrush = new SolidColorBrush(Color.FromRgb(200, 200, 200)),
                            BorderThickness = new Thickness(1),
                            CornerRadius = new CornerRadius(3),
                            Margin = new Thickness(0, 0, 4, 0),
                            Child = new TextBlock
                            {
                                Text = $"{dateLbl} {vName}",
                                FontWeight = FontWeights.Bold,
                                FontSize = 11,
                                Foreground = Brushes.Black,
                                HorizontalAlignment = HorizontalAlignment.Center,
                                VerticalAlignment = VerticalAlignment.Center
                            }
                        };
                        row.Children.Add(venueBorder);

                        using (var rCmd = conn.CreateCommand())
                        {
                            rCmd.CommandText = "SELECT RaceKey, RaceNum, RaceName FROM Races WHERE RaceDate = @rd AND KeibajoCode = @vc ORDER BY RaceNum";
                            rCmd.Parameters.AddWithValue("@rd", dateStr);
                            rCmd.Parameters.AddWithValue("@vc", vCode);

                            using (var rReader = rCmd.ExecuteReader())
                            {
                                while (rReader.Read())
                                {
                                    // rk is declared inside the loop, so each button's click
                                    // handler captures its own key.
                                    string rk = rReader.GetString(0);
                                    int rNum = rReader.GetInt32(1);
                                    string rName = CleanRaceName(rReader.IsDBNull(2) ? "" : rReader.GetString(2));

                                    _allRaceKeys.Add(rk);

                                    Button btn = new Button
                                    {
                                        Content = rNum.ToString(),
                                        DataContext = rk,
                                        Style = (Style)FindResource("RaceNumButton"),
                                        Tag = (rk == _selectedRaceKey) ? "Selected" : "Normal"
                                    };

                                    // A click goes back through SelectRace, which also updates the
                                    // highlight of every button in both columns.
                                    btn.Click += (s, evt) => SelectRace(rk);
                                    row.Children.Add(btn);
                                }
                            }
                        }
                        panel.Children.Add(row);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Tidies a race name for display. A name that ends in '・' loses a single leading digit and
        /// all trailing '・', ASCII and full-width spaces; e.g. '2XYZ・・' becomes 'XYZ'. Three fixed
        /// substrings are then replaced, and outer spaces of both widths are trimmed. A null or
        /// empty name gives an empty string.
        /// </summary>
        private static string CleanRaceName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return "";
            }

            string cleaned = name;
            if (cleaned.EndsWith("・", StringComparison.Ordinal))
            {
                if (cleaned.Length > 0 && char.IsDigit(cleaned[0]))
                {
                    cleaned = cleaned[1..];
                }

                cleaned = cleaned.TrimEnd('・', ' ', '　');
            }

            return cleaned
                .Replace("e花賞", "菊花賞")
                .Replace("Jノープス", "カノープス")
                .Replace("_ステークス", "ブラジルステークス")
                .Trim(' ', '　');
        }

        /// <summary>
        /// Makes raceKey the current race. It updates the key, its INI value and its index,
        /// highlights its button, builds the title from the Races row, and loads the runners. The
        /// short name and track text are reset first, so a failed lookup does not keep the previous
        /// race's values.
        /// </summary>
        private void SelectRace(string raceKey, string? fallbackTitle = null)
        {
            _selectedRaceKey = raceKey;
            IniConfigService.LastRaceKey = raceKey;
            // IndexOf returns −1 for a key that is not in the visible columns, and the arrow
            // buttons then step from that value.
            _currentRaceIndex = _allRaceKeys.IndexOf(raceKey);
            _curRaceShortName = "";
            _curRaceTrackKyori = "";

            UpdateRaceButtonHighlight();

            string raceTitleText = "";
            try
            {
                using (var conn = new SqliteConnection(HanseiDatabaseManager.ConnectionString))
                {
                    conn.Open();
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText = "SELECT RaceDate, KeibajoName, RaceNum, RaceName, Kyori, ShibaDa, BabaJotai FROM Races WHERE RaceKey = @rk LIMIT 1";
                    cmd.Parameters.AddWithValue("@rk", raceKey);
                    using var reader = cmd.ExecuteReader();
                    if (reader.Read())
                    {
                        string rDate = reader.IsDBNull(0) ? "" : reader.GetString(0);
                        string rVenue = reader.IsDBNull(1) ? "" : reader.GetString(1);
                        int rNum = reader.IsDBNull(2) ? 0 : reader.GetInt32(2);
                        string rName = CleanRaceName(reader.IsDBNull(3) ? "" : reader.GetString(3));
                        int dKyori = reader.IsDBNull(4) ? 0 : reader.GetInt32(4);
                        string dShibaDa = reader.IsDBNull(5) ? "" : reader.GetString(5);
                        string dBabajotai = reader.IsDBNull(6) ? "" : HanseiDatabaseManager.DecodeBaba(reader.GetString(6));

                        string raceNameSuffix = string.IsNullOrEmpty(rName) ? "" : $" {rName}";
                        string trackKyoriStr = (!string.IsNullOrEmpty(dShibaDa) && dKyori > 0) ? $" {dShibaDa} {dKyori}m" : "";
                        string babaStr = string.IsNullOrEmpty(dBabajotai) ? "" : $" {dBabajotai}";
                        raceTitleText = $"{rDate} {rVenue} {rNum}R{raceNameSuffix}{trackKyoriStr}{babaStr}";

                        // Example: venue V, race 11 with no race name gives the short name V11R.
                        // The track text joins venue, surface and distance without spaces, adds
                        // the decoded going after one space, and is trimmed.
                        _curRaceShortName = string.IsNullOrEmpty(rName) ? $"{rVenue}{rNum}R" : rName;
                        _curRaceTrackKyori = $"{rVenue}{dShibaDa}{dKyori}{(string.IsNullOrEmpty(dBabajotai) ? "" : " " + dBabajotai)}".Trim();
                    }
                }
            }
            catch
            {
            }

            // Title priority: first the database row, then the caller's fallback text after
            // cleaning, and last the raw key.
            if (!string.IsNullOrEmpty(raceTitleText))
            {
                TxtRaceTitle.Text = raceTitleText;
            }
            else if (!string.IsNullOrEmpty(fallbackTitle))
            {
                TxtRaceTitle.Text = CleanRaceName(fallbackTitle);
                if (string.IsNullOrEmpty(_curRaceShortName))
                {
                    _curRaceShortName = CleanRaceName(fallbackTitle);
                }
            }
            else
            {
                TxtRaceTitle.Text = $"選択中レース: {raceKey}";
            }

            TxtStatus.Text = $"選択中: {_selectedRaceKey} | 馬名をクリックするとパドック・調教詳細が即座に同期表示されます";
            LoadRaceHorses(raceKey);
        }

        private void UpdateRaceButtonHighlight()
        {
            UpdateButtonsInPanel(PnlDateCol1);
            UpdateButtonsInPanel(PnlDateCol2);
        }

        /// <summary>
        /// Walks each column's venue rows and sets Tag on every button whose DataContext is a race
        /// key. The venue label is a Border, not a Button, so it is skipped.
        /// </summary>
        private void UpdateButtonsInPanel(StackPanel col)
        {
            foreach (var child in col.Children)
            {
                if (child is StackPanel rowPanel)
                {
                    foreach (var btn in rowPanel.Children)
                    {
                        if (btn is Button b)
                        {
                            string? raceKey = b.DataContext as string;
                            if (raceKey != null)
                            {
                                b.Tag = string.Equals(raceKey, _selectedRaceKey, StringComparison.Ordinal) ? "Selected" : "Normal";
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Loads the runners of raceKey into the grid. Local rows are ordered by finishing position
        /// when it is positive and by horse number otherwise. If reading a row fails, the loop ends
        /// and the rows read so far are kept.
        /// </summary>
        private void LoadRaceHorses(string raceKey)
        {
            var horses = new List<RaceHorseRow>();
            try
            {
                using (var conn = new SqliteConnection(HanseiDatabaseManager.ConnectionString))
                {
                    conn.Open();
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText = @"
                    SELECT HorseName, WakuNum, HorseNum, KakuteiChakujun, Ninki, TanshoOdds,
                           DevScore, TimeStr, TimeSec, Kohan3F, KettoNum, Bataiju, Zougen, CornerPass,
                           KishuName, Futan
                    FROM RaceHorses
                    WHERE RaceKey = @rk
                    ORDER BY CASE WHEN KakuteiChakujun > 0 THEN KakuteiChakujun ELSE HorseNum END ASC
                ";
                    cmd.Parameters.AddWithValue("@rk", raceKey);

                    using var reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        var h = new RaceHorseRow
                        {
                            HorseName = reader.GetString(0),
                            WakuNum = reader.GetInt32(1),
                            HorseNum = reader.GetInt32(2),
                            KakuteiChakujun = reader.GetInt32(3),
                            Ninki = reader.GetInt32(4),
                            TanshoOdds = reader.GetDouble(5),
                            DevScore = reader.GetDouble(6),
                            TimeStr = reader.GetString(7),
                            TimeSec = reader.GetDouble(8),
                            Kohan3F = reader.GetDouble(9),
                            KettoNum = reader.GetString(10),
                            Bataiju = reader.GetDouble(11),
                            Zougen = reader.GetDouble(12),
                            CornerPass = !reader.IsDBNull(13) ? reader.GetString(13) : "-",
                            KishuName = !reader.IsDBNull(14) ? HanseiDatabaseManager.CleanKishuName(reader.GetString(14)) : "",
                            Futan = !reader.IsDBNull(15) ? reader.GetDouble(15) : 0
                        };
                        horses.Add(h);
                    }
                }
            }
            catch
            {
            }

            if (horses.Count > 0)
            {
                // When no runner has a finishing position, the second database (path from
                // GetKaminoyosouDbPath) is searched for results. An empty path skips this step.
                bool allUnfinished = horses.All(h => h.KakuteiChakujun <= 0);
                if (allUnfinished)
                {
                    string yosouDbPath = HanseiDatabaseManager.GetKaminoyosouDbPath();
                    if (!string.IsNullOrEmpty(yosouDbPath))
                    {
                        try
                        {
                            using var yConn = new SqliteConnection($"Data Source={yosouDbPath}");
                            yConn.Open();
                            using var yCmd = yConn.CreateCommand();
                            yCmd.CommandText = @"
                            SELECT u.UMABAN, u.KAKUTEI_CHAKUJUN, u.NINKI, u.TANSHO_ODDS, u.TIME, u.KOHAN_3F,
                                   u.CORNER1_JUNI, u.CORNER2_JUNI, u.CORNER3_JUNI, u.CORNER4_JUNI,
                                   k.KISHUMEI, u.FUTAN_JURYO, u.BATAIJU
                            FROM Uma_Race u
                            LEFT JOIN Kishu k ON u.KISHU_CODE = k.KISHU_CODE
                            WHERE u.RACE_CODE = @rk
                        ";
                            yCmd.Parameters.AddWithValue("@rk", raceKey);

                            using var yReader = yCmd.ExecuteReader();
                            // Results are keyed by horse number. A repeated number keeps the last
                            // row read, and a NULL number maps to key 0.
                            var yResults = new Dictionary<int, (int Chakujun, int Ninki, double Odds, double TimeSec, double Kohan, string CornerPass, string Kishu, double Futan, double Bataiju)>();
                            while (yReader.Read())
                            {
                                int umaban = yReader.IsDBNull(0) ? 0 : yReader.GetInt32(0);
                                int pos = yReader.IsDBNull(1) ? 0 : yReader.GetInt32(1);
                                int nin = yReader.IsDBNull(2) ? 0 : yReader.GetInt32(2);
                                double odds = yReader.IsDBNull(3) ? 0.0 : yReader.GetDouble(3);
                                double timeSec = yReader.IsDBNull(4) ? 0.0 : yReader.GetDouble(4);
                                double kohan = yReader.IsDBNull(5) ? 0.0 : yReader.GetDouble(5);
                                int c1 = yReader.IsDBNull(6) ? 0 : yReader.GetInt32(6);
                                int c2 = yReader.IsDBNull(7) ? 0 : yReader.GetInt32(7);
                                int c3 = yReader.IsDBNull(8) ? 0 : yReader.GetInt32(8);
                                int c4 = yReader.IsDBNull(9) ? 0 : yReader.GetInt32(9);
                                string corner = HanseiDatabaseManager.FormatCorners(c1, c2, c3, c4);
                                string kishu = !yReader.IsDBNull(10) ? HanseiDatabaseManager.CleanKishuName(yReader.GetString(10)) : "";
                                double futan = yReader.IsDBNull(11) ? 0.0 : yReader.GetDouble(11);
                                double bataiju = yReader.IsDBNull(12) ? 0.0 : yReader.GetDouble(12);
                                yResults[umaban] = (pos, nin, odds, timeSec, kohan, corner, kishu, futan, bataiju);
                            }

                            if (yResults.Count > 0)
                            {
                                foreach (var h in horses)
                                {
                                    // Runners without a match keep their local values. For a
                                    // matched runner, position, popularity, odds, time, last 3F,
                                    // corners and jockey are always overwritten. Weight carried
                                    // and body weight are overwritten only when the second
                                    // database has a positive value.
                                    if (yResults.TryGetValue(h.HorseNum, out var res))
                                    {
                                        h.KakuteiChakujun = res.Chakujun;
                                        h.Ninki = res.Ninki;
                                        h.TanshoOdds = res.Odds;
                                        h.TimeSec = res.TimeSec;
                                        h.TimeStr = HanseiDatabaseManager.FormatTimeSec(res.TimeSec);
                                        h.Kohan3F = res.Kohan;
                                        h.CornerPass = res.CornerPass;
                                        h.KishuName = res.Kishu;
                                        if (res.Futan > 0.0) h.Futan = res.Futan;
                                        if (res.Bataiju > 0.0) h.Bataiju = res.Bataiju;
                                    }
                                }
                                // The list is sorted again because the positions changed.
                                // Finishers come first by position, and non-finishers follow by
                                // horse number shifted by 1000. Example: positions 1 and 2 plus an
                                // unplaced horse 5 give the keys 1, 2 and 1005.
                                horses.Sort((a, b) =>
                                {
                                    int aKey = a.KakuteiChakujun > 0 ? a.KakuteiChakujun : a.HorseNum + 1000;
                                    int bKey = b.KakuteiChakujun > 0 ? b.KakuteiChakujun : b.HorseNum + 1000;
                                    return aKey.CompareTo(bKey);
                                });
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }

            // The order of these calls matters. Tiers and scores are set before the grid binds.
            // PopulateDbChokyoFlags runs synchronously, so HasDbChokyoData is ready when the
            // availability check combines it with the movie list.
            ApplyTopBottomTierFlags(horses);
            PopulateDbChokyoFlags(horses, raceKey);
            SetupRaceNariScores(horses);
            DgRaceHorses.ItemsSource = horses;
            // Not awaited. It applies its result only if this race is still selected when the
            // movie list arrives.
            _ = RefreshChokyoAvailabilityAsync(raceKey, horses);
            // Selection is cleared after binding, so no runner's detail is shown until one is
            // picked.
            DgRaceHorses.SelectedIndex = -1;
            ClearHorseDetail();
        }

        /// <summary>
        /// Scores each finisher's first part, last 3F and total time against the other finishers of
        /// the race, as deviation values centred on 50. Only runners with a positive position and a
        /// positive time enter the statistics.
        /// </summary>
        private static void SetupRaceNariScores(List<RaceHorseRow> horses)
        {
            var prepared = new List<(RaceHorseRow Horse, double TimeSec, double Zenhan, double Last3F)>(horses.Count);
            var validTimes = new List<double>();
            var validZenhan = new List<double>();
            var validKohan = new List<double>();

            foreach (var h in horses)
            {
                // Falls back to parsing TimeStr when TimeSec is not positive. The first part is
                // the time minus the last 3F, rounded to 0.1; e.g. 117.1 − 34.3 = 82.8.
                double timeSec = h.TimeSec > 0 ? h.TimeSec : ParseTimeSeconds(h.TimeStr);
                double last3F = h.Kohan3F > 0 ? h.Kohan3F : 0.0;
                double zenhan = (timeSec > 0 && last3F > 0) ? Math.Round(timeSec - last3F, 1) : 0.0;
                prepared.Add((h, timeSec, zenhan, last3F));

                if (h.KakuteiChakujun > 0 && timeSec > 0)
                {
                    validTimes.Add(timeSec);
                    if (zenhan > 0) validZenhan.Add(zenhan);
                    if (last3F > 0) validKohan.Add(last3F);
                }
            }

            var (avgTime, divTime) = CalcMeanAndDivisor(validTimes);
            var (avgZen, divZen) = CalcMeanAndDivisor(validZenhan);
            var (avgKohan, divKohan) = CalcMeanAndDivisor(validKohan);
            bool hasStats = validTimes.Count > 0;

            foreach (var item in prepared)
            {
                RaceHorseRow h = item.Horse;
                // Non-finishers, runners without a time, and races with no finisher times get
                // empty text, sort key −1 and plain styling.
                if (h.KakuteiChakujun <= 0 || item.TimeSec <= 0 || !hasStats)
                {
                    h.RaceNariZenhanText = "";
                    h.RaceNariZenhanSortKey = -1.0;
                    h.RaceNariZenhanBrush = Brushes.Transparent;
                    h.RaceNariZenhanWeight = FontWeights.Normal;

                    h.RaceNariKohanText = "";
                    h.RaceNariKohanSortKey = -1.0;
                    h.RaceNariKohanBrush = Brushes.Transparent;
                    h.RaceNariKohanWeight = FontWeights.Normal;

                    h.RaceNariTimeText = "";
                    h.RaceNariTimeSortKey = -1.0;
                    h.RaceNariTimeBrush = Brushes.Transparent;
                    h.RaceNariTimeWeight = FontWeights.Normal;
                }
                else
                {
                    // With a single finisher, every score is 50. A runner without a first-part or
                    // last-3F value, or a race whose average for that value is 0, gets the time
                    // score in that column.
                    double timeDev = validTimes.Count > 1 ? CalcRaceNariDeviation(avgTime, divTime, item.TimeSec) : 50.0;
                    double zenhanDev = validTimes.Count > 1
                        ? (item.Zenhan > 0 && avgZen > 0 ? CalcRaceNariDeviation(avgZen, divZen, item.Zenhan) : timeDev)
                        : 50.0;
                    double kohanDev = validTimes.Count > 1
                        ? (item.Last3F > 0 && avgKohan > 0 ? CalcRaceNariDeviation(avgKohan, divKohan, item.Last3F) : timeDev)
                        : 50.0;

                    // The text shows the score rounded to a whole number, while the sort key keeps
                    // the value with one decimal.
                    h.RaceNariZenhanText = $"{Math.Round(zenhanDev, 0):0}";
                    h.RaceNariZenhanSortKey = zenhanDev;
                    h.RaceNariZenhanBrush = GetRaceNariBrush(zenhanDev);
                    h.RaceNariZenhanWeight = GetRaceNariWeight(zenhanDev);

                    h.RaceNariKohanText = $"{Math.Round(kohanDev, 0):0}";
                    h.RaceNariKohanSortKey = kohanDev;
                    h.RaceNariKohanBrush = GetRaceNariBrush(kohanDev);
                    h.RaceNariKohanWeight = GetRaceNariWeight(kohanDev);

                    h.RaceNariTimeText = $"{Math.Round(timeDev, 0):0}";
                    h.RaceNariTimeSortKey = timeDev;
                    h.RaceNariTimeBrush = GetRaceNariBrush(timeDev);
                    h.RaceNariTimeWeight = GetRaceNariWeight(timeDev);
                }
            }
        }

        /// <summary>
        /// Converts 'm:ss.f' or plain seconds to seconds using the invariant culture; e.g. '1:57.1'
        /// gives 60 + 57.1 = 117.1. Blank text, '-', any text containing '@', or a value that does
        /// not parse gives 0, which the callers treat as no time.
        /// </summary>
        private static double ParseTimeSeconds(string? timeStr)
        {
            if (string.IsNullOrWhiteSpace(timeStr) || timeStr == "-" || timeStr.Contains("@"))
            {
                return 0.0;
            }

            string t = timeStr.Trim();
            int colonIdx = t.IndexOf(':');
            if (colonIdx > 0)
            {
                if (int.TryParse(t[..colonIdx], NumberStyles.Integer, CultureInfo.InvariantCulture, out int min) &&
                    double.TryParse(t[(colonIdx + 1)..], NumberStyles.Float, CultureInfo.InvariantCulture, out double sec))
                {
                    return min * 60.0 + sec;
                }

                return 0.0;
            }

            if (double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out double plainSec))
            {
                return plainSec;
            }

            return 0.0;
        }

        /// <summary>
        /// Returns the mean and the population standard deviation, computed as the square root of
        /// (mean of squares − square of mean). The variance is clamped at 0 to absorb rounding
        /// errors. A deviation of 0.01 or less becomes 1, so the divisor is never zero. An empty
        /// list gives (0, 1). Example: 117.0 and 119.0 give mean 118.0 and deviation 1.0.
        /// </summary>
        private static (double Average, double Divisor) CalcMeanAndDivisor(List<double> values)
        {
            if (values.Count == 0)
            {
                return (0.0, 1.0);
            }

            double sum = 0.0;
            double sumSq = 0.0;
            foreach (var v in values)
            {
                sum += v;
                sumSq += v * v;
            }

            double avg = sum / values.Count;
            double variance = Math.Max(0.0, (sumSq / values.Count) - (avg * avg));
            double div = Math.Sqrt(variance);
            return (avg, div > 0.01 ? div : 1.0);
        }

        /// <summary>
        /// Lower values score higher: 50 + 10·(avg − value)/div, clamped to 0..100 and rounded to
        /// 0.1. Example: avg 118.0, div 1.0 and value 117.1 give 59.0.
        /// </summary>
        private static double CalcRaceNariDeviation(double avg, double div, double value)
        {
            return Math.Round(Math.Max(0.0, Math.Min(100.0, 50.0 + (10.0 * ((avg - value) / div)))), 1);
        }

        /// <summary>
        /// Returns one brush for scores of 60 and above, another for 45 and below, and a neutral
        /// one in between. GetRaceNariWeight uses bold for the same two outer ranges. Each call
        /// creates a new brush.
        /// </summary>
        private static Brush GetRaceNariBrush(double score)
        {
            if (score >= 60.0) return new SolidColorBrush(Color.FromRgb(52, 211, 153));
            if (score <= 45.0) return new SolidColorBrush(Color.FromRgb(248, 113, 113));
            return new SolidColorBrush(Color.FromRgb(226, 232, 240));
        }

        private static FontWeight GetRaceNariWeight(double score)
        {
            return score >= 60.0 || score <= 45.0 ? FontWeights.Bold : FontWeights.Normal;
        }

        private List<RaceHorseRow> GenerateMockRaceHorses(string raceKey)
        {
            var list = new List<RaceHorseRow>
            {
                new RaceHorseRow { HorseNum = 9, WakuNum = 5, HorseName = "チェルヴィニア", KishuName = "C.ルメール", Futan = 55.0, KakuteiChakujun = 1, Ninki = 1, TanshoOdds = 3.2, DevScore = 68.4, TimeStr = "1:57.1", TimeSec = 117.1, Kohan3F = 34.3, KettoNum = "2021105315", Bataiju = 490, Zougen = 2, CornerPass = "8-8-5-3" },
                new RaceHorseRow { HorseNum = 10, WakuNum = 5, HorseName = "ボンドガール", KishuName = "武豊", Futan = 55.0, KakuteiChakujun = 2, Ninki = 4, TanshoOdds = 8.6, DevScore = 66.8, TimeStr = "1:57.3", TimeSec = 117.3, Kohan3F = 33.9, KettoNum = "2021105432", Bataiju = 452, Zougen = 0, CornerPass = "14-14-12-8" },
                new RaceHorseRow { HorseNum = 14, WakuNum = 7, HorseName = "ステレンボッシュ", KishuName = "戸崎圭太", Futan = 55.0, KakuteiChakujun = 3, Ninki = 2, TanshoOdds = 2.8, DevScore = 65.2, TimeStr = "1:57.4", TimeSec = 117.4, Kohan3F = 34.6, KettoNum = "2021104921", Bataiju = 468, Zougen = 0, CornerPass = "6-6-6-4" },
                new RaceHorseRow { HorseNum = 3, WakuNum = 2, HorseName = "クイーンズウォーク", KishuName = "川田将雅", Futan = 55.0, KakuteiChakujun = 4, Ninki = 3, TanshoOdds = 5.4, DevScore = 63.8, TimeStr = "1:57.6", TimeSec = 117.6, Kohan3F = 34.9, KettoNum = "2021105211", Bataiju = 512, Zougen = -4, CornerPass = "4-4-3-2" },
                new RaceHorseRow { HorseNum = 1, WakuNum = 1, HorseName = "クリスマスパレード", KishuName = "石川裕紀人", Futan = 55.0, KakuteiChakujun = 5, Ninki = 6, TanshoOdds = 15.2, DevScore = 58.1, TimeStr = "1:57.8", TimeSec = 117.8, Kohan3F = 35.6, KettoNum = "2021103211", Bataiju = 460, Zougen = 4, CornerPass = "2-2-2-1" },
                new RaceHorseRow { HorseNum = 5, WakuNum = 3, HorseName = "タガノエルピーダ", KishuName = "団野大成", Futan = 55.0, KakuteiChakujun = 12, Ninki = 7, TanshoOdds = 18.2, DevScore = 44.5, TimeStr = "1:59.2", TimeSec = 119.2, Kohan3F = 36.4, KettoNum = "2021103011", Bataiju = 432, Zougen = -6, CornerPass = "1-1-1-10" },
                new RaceHorseRow { HorseNum = 11, WakuNum = 6, HorseName = "ランスオブクイーン", KishuName = "松山弘平", Futan = 55.0, KakuteiChakujun = 14, Ninki = 5, TanshoOdds = 14.5, DevScore = 42.1, TimeStr = "1:59.8", TimeSec = 119.8, Kohan3F = 36.8, KettoNum = "2021102874", Bataiju = 478, Zougen = 14, CornerPass = "2-2-3-12" },
                new RaceHorseRow { HorseNum = 7, WakuNum = 4, HorseName = "ラヴァンダ", KishuName = "岩田望来", Futan = 55.0, KakuteiChakujun = 15, Ninki = 9, TanshoOdds = 35.0, DevScore = 41.0, TimeStr = "2:00.1", TimeSec = 120.1, Kohan3F = 37.1, KettoNum = "2021104112", Bataiju = 460, Zougen = 8, CornerPass = "11-11-14-15" }
            };
            ApplyTopBottomTierFlags(list);
            SetupRaceNariScores(list);
            return list;
        }

        /// <summary>
        /// Clears every tier, then marks the winner Top1 and positions 2–3 Top3. The last three
        /// finishers placed below third are marked Bottom3. Example: finishers at positions 1–8
        /// mark 6, 7 and 8; with only positions 1–5, both 4 and 5 become Bottom3. Runners without a
        /// position keep an empty tier.
        /// </summary>
        private static void ApplyTopBottomTierFlags(List<RaceHorseRow> horses)
        {
            foreach (var h in horses)
            {
                h.FinishTier = "";
            }

            var finished = horses.Where(h => h.KakuteiChakujun > 0).OrderBy(h => h.KakuteiChakujun).ToList();
            if (finished.Count == 0)
            {
                return;
            }

            foreach (var h in finished)
            {
                if (h.KakuteiChakujun == 1)
                {
                    h.FinishTier = "Top1";
                }
                else if (h.KakuteiChakujun <= 3)
                {
                    h.FinishTier = "Top3";
                }
            }

            // nonTop3 keeps the position order, so TakeLast(3) takes the three worst-placed
            // finishers.
            var nonTop3 = finished.Where(h => h.KakuteiChakujun > 3).ToList();
            foreach (var h in nonTop3.TakeLast(3))
            {
                h.FinishTier = "Bottom3";
            }
        }

        /// <summary>
        /// Any selection that is not a row, including the −1 set by LoadRaceHorses, clears the
        /// detail pane.
        /// </summary>
        private void DgRaceHorses_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DgRaceHorses.SelectedItem is RaceHorseRow rh)
            {
                DisplayHorseDetail(rh);
            }
            else
            {
                ClearHorseDetail();
            }
        }

        private IEnumerable<CheckBox> GetAllTagCheckBoxes() => _dynamicTagCheckBoxes;

        /// <summary>
        /// Rebuilds all tag boxes from the configured paddock and training tag lists, which drops
        /// their previous check states. Called at startup and after the settings dialog closes with
        /// OK.
        /// </summary>
        private void RebuildTagCheckBoxes()
        {
            _dynamicTagCheckBoxes.Clear();
            WpPaddockTags.Children.Clear();
            WpChokyoTags.Children.Clear();

            foreach (var label in HanseiDatabaseManager.GetConfiguredPaddockTags())
            {
                var cb = new CheckBox
                {
                    Content = label,
                    Foreground = ResolveTagBrush(label),
                    Margin = new Thickness(0, 0, 5, 1),
                    FontSize = 9.5
                };
                WpPaddockTags.Children.Add(cb);
                _dynamicTagCheckBoxes.Add(cb);
            }

            foreach (var label in HanseiDatabaseManager.GetConfiguredChokyoTags())
            {
                var cb = new CheckBox
                {
                    Content = label,
                    Foreground = ResolveTagBrush(label),
                    Margin = new Thickness(0, 0, 8, 1),
                    FontSize = 10
                };
                WpChokyoTags.Children.Add(cb);
                _dynamicTagCheckBoxes.Add(cb);
            }
        }

        /// <summary>
        /// The first matching substring decides the colour, and labels that match neither check are
        /// white.
        /// </summary>
        private static Brush ResolveTagBrush(string label)
        {
            if (label.Contains("展開利") || label.Contains("過信禁物"))
            {
                return new SolidColorBrush(Color.FromRgb(245, 158, 11)); // Warning/Gold
            }
            if (label.Contains("実戦派"))
            {
                return new SolidColorBrush(Color.FromRgb(56, 189, 248)); // Sky blue
            }
            return Brushes.White;
        }

        /// <summary>
        /// Resets the detail pane and the selection fields. _detailLoadSeq is incremented first, so
        /// any detail load still awaiting its data discards the result.
        /// </summary>
        private void ClearHorseDetail()
        {
            _detailLoadSeq++;
            _selectedHorseRow = null;
            _selectedHorseNum = 0;
            _selectedKettoNum = "";
            _selectedHorseName = "";

            TxtDetailHorseBadge.Text = "-";
            BrdDetailHorseBadge.Background = Brushes.Transparent;
            TxtDetailHorseBadge.Foreground = Brushes.LightGray;
            TxtDetailHorseName.Text = "出走馬を選択してください";
            TxtDetailHorseMeta.Text = "騎手: - | 斤量: - | 馬体重: -";
            TxtDetailRank.Text = "-";
            TxtDetailOddsNinki.Text = "-";
            TxtDetailDevScore.Text = "-";
            foreach (var cb in GetAllTagCheckBoxes())
            {
                cb.IsChecked = false;
            }

            DgSelectedChokyoHistory.ItemsSource = null;
            DgSelectedPastChokyoHistory.ItemsSource = null;
            TxtChokyoAdviceHeader.Text = "✨ 調教診断・反省ポイント";
            TxtChokyoAdvice.Text = "・馬を選択すると調教データと過去好走比較が表示されます。";
            TxtSelectedPastComparison.Text = "";
        }

        /// <summary>
        /// An async void selection handler. It fills the header synchronously and runs
        /// LoadHorseChokyoFromDb on a worker thread. Afterwards it fills the training grid, the
        /// past-race grid with the current race row on top, and the advice text. The seq check
        /// after the await discards the result if another horse was selected or the pane was
        /// cleared in the meantime.
        /// </summary>
        private async void DisplayHorseDetail(RaceHorseRow h)
        {
            int seq = _detailLoadSeq + 1;
            _detailLoadSeq = seq;

            _selectedHorseRow = h;
            _selectedHorseNum = h.HorseNum;
            _selectedKettoNum = h.KettoNum;
            _selectedHorseName = h.HorseName;

            TxtDetailHorseBadge.Text = $"{h.WakuNum}枠{h.HorseNum}番";
            BrdDetailHorseBadge.Background = h.WakuColorBrush;
            TxtDetailHorseBadge.Foreground = h.WakuTextColorBrush;
            TxtDetailHorseName.Text = h.HorseName;

            string jockeyStr = !string.IsNullOrEmpty(h.KishuName) ? $"騎手: {h.KishuName}" : "";
            string futanStr = h.Futan > 0 ? $" | 斤量: {h.Futan:F1}kg" : "";
            string bodyStr = h.Bataiju > 0
                ? $"{h.Bataiju:F0}kg ({(h.Zougen >= 0 ? "+" : "")}{h.Zougen:F0}kg)"
                : "計量前";
            TxtDetailHorseMeta.Text = $"{jockeyStr}{futanStr} | 馬体重: {bodyStr}";
            TxtDetailRank.Text = h.KakuteiChakujun > 0 ? $"{h.KakuteiChakujun}着" : "出走前";
            TxtDetailOddsNinki.Text = $"{(h.Ninki > 0 ? $"{h.Ninki}番人気 " : "")}{(h.TanshoOdds > 0 ? $"{h.TanshoOdds:F1}倍" : "")}";
            TxtDetailDevScore.Text = h.DevScore > 0 ? $"偏差値 {h.DevScore:F1}" : "";

            foreach (var cb in GetAllTagCheckBoxes())
            {
                cb.IsChecked = false;
            }

            DgSelectedChokyoHistory.ItemsSource = null;
            DgSelectedPastChokyoHistory.ItemsSource = null;
            TxtSelectedPastComparison.Text = "🔄 データ確認中...";
            TxtChokyoAdviceHeader.Text = "🔄 データ確認中...";
            TxtChokyoAdvice.Text = "・調教履歴および過去出走データを取得しています...";
            TxtStatus.Text = $"🔄 {h.HorseName} のデータ確認中...";

            string rDateStr = "";
            // The race date comes from the first eight characters of the key, read as YYYYMMDD and
            // turned into YYYY-MM-DD. A shorter key leaves the date empty, and the loader then
            // uses today.
            if (_selectedRaceKey.Length >= 8)
            {
                rDateStr = $"{_selectedRaceKey[..4]}-{_selectedRaceKey.Substring(4, 2)}-{_selectedRaceKey.Substring(6, 2)}";
            }

            // LoadHorseChokyoFromDb is static and opens its own connection, so it touches no UI
            // state on the worker thread.
            var (chokyoList, pastChokyoList, summary, prevSummary) =
                await Task.Run(() => LoadHorseChokyoFromDb(h.KettoNum, rDateStr));

            if (seq != _detailLoadSeq)
            {
                return;
            }

            if (chokyoList.Count > 0)
            {
                DgSelectedChokyoHistory.ItemsSource = chokyoList;
            }
            else
            {
                DgSelectedChokyoHistory.ItemsSource = GetFallbackChokyoList();
            }

            // The current race's training columns use the row the loader flagged IsFastest, or the
            // newest row when none is flagged.
            var curMainChokyo = chokyoList.FirstOrDefault(c => c.IsFastest) ?? chokyoList.FirstOrDefault();
            var mergedPastList = new List<PastRaceChokyoRow> { BuildCurrentRacePastRow(h, curMainChokyo, rDateStr) };

            int pastCount = pastChokyoList.Count;
            if (pastCount > 0)
            {
                mergedPastList.AddRange(pastChokyoList);
                TxtSelectedPastComparison.Text = $"🔄 最上段:今回結果 ＋ 過去 {pastCount} 走を表示中";
            }
            else
            {
                TxtSelectedPastComparison.Text = "🔄 最上段:今回結果＋本追い切りを表示中";
            }

            DgSelectedPastChokyoHistory.ItemsSource = mergedPastList;

            // When no training row had a positive 4F time, a fixed summary is chosen by finishing
            // position: positions above 3 get one set of values, and the others, including
            // unplaced (0), get the other set. When the training list is empty, the last argument
            // to GenerateAdvice follows the same split and passes 8 or 3.
            if (summary == null)
            {
                if (h.KakuteiChakujun > 3)
                {
                    summary = new ChokyoSummary
                    {
                        Course = "栗東坂路",
                        Intensity = "馬なり",
                        F4 = 55.8,
                        F3 = 40.2,
                        F1 = 13.4,
                        Lap2_1 = 13.4,
                        Lap3_2 = 13.1,
                        TotalChokyoCount = 3
                    };
                }
                else
                {
                    summary = new ChokyoSummary
                    {
                        Course = "栗東CW",
                        Intensity = "一杯",
                        F4 = 51.6,
                        F3 = 36.8,
                        F1 = 11.3,
                        Lap2_1 = 11.3,
                        Lap3_2 = 12.1,
                        TotalChokyoCount = 8
                    };
                }
            }

            // A missing previous summary becomes an empty one on the same course.
            if (prevSummary == null)
            {
                prevSummary = new ChokyoSummary { Course = summary.Course };
            }

            var advice = AdviceEngine.GenerateAdvice(
                h.HorseName,
                h.KakuteiChakujun,
                h.DevScore,
                h.Ninki,
                h.Bataiju,
                h.Zougen,
                summary,
                prevSummary,
                chokyoList.Count > 0 ? chokyoList.Count : (h.KakuteiChakujun <= 3 ? 8 : 3));

            TxtChokyoAdviceHeader.Text = advice.Title;
            TxtChokyoAdvice.Text = advice.Body;
            TxtStatus.Text = $"✅ {h.HorseName} のデータを表示しました";
        }

        /// <summary>
        /// Builds the top row of the past-race grid for the selected race from the runner row and
        /// its main training row.
        /// </summary>
        private PastRaceChokyoRow BuildCurrentRacePastRow(RaceHorseRow h, ChokyoRow? curMainChokyo, string rDateStr)
        {
            var currentRow = PastRaceChokyoRow.FromChokyoRow(curMainChokyo);
            currentRow.IsCurrentRace = true;
            var sourceRows = DgRaceHorses.ItemsSource as IEnumerable<RaceHorseRow>;
            // The race counts as run if any row has a position, time or corner text (the "-" that
            // loading gives a missing corner does not count). Only then does the current row get a
            // race key, which enables its video button.
            bool isRaceFinished = sourceRows != null
                ? sourceRows.Any(r => r.KakuteiChakujun > 0 || r.TimeSec > 0 || (!string.IsNullOrEmpty(r.CornerPass) && r.CornerPass != "-"))
                : h.KakuteiChakujun > 0 || h.TimeSec > 0 || (!string.IsNullOrEmpty(h.CornerPass) && h.CornerPass != "-");
            currentRow.PastRaceKey = isRaceFinished ? _selectedRaceKey ?? "" : "";

            // The date prefix keeps a trailing space, and Trim removes it when the short name is
            // empty.
            string dateStr = "";
            if (DateTime.TryParse(rDateStr, out DateTime rdtX))
            {
                dateStr = rdtX.ToString("yy.MM.dd ");
            }

            currentRow.RaceInfo = $"{dateStr}{_curRaceShortName}".Trim();
            currentRow.TrackKyori = _curRaceTrackKyori;
            currentRow.RankText = PastRaceChokyoRow.FormatPaddedRank(h.KakuteiChakujun);
            currentRow.NinkiText = PastRaceChokyoRow.FormatPaddedNinki(h.Ninki);
            currentRow.OddsValue = h.TanshoOdds;
            currentRow.OddsText = PastRaceChokyoRow.FormatOddsText(h.TanshoOdds);
            currentRow.TimeStr = !string.IsNullOrEmpty(h.TimeText) ? h.TimeText : "-";
            currentRow.Kohan3F = !string.IsNullOrEmpty(h.KohanText) ? h.KohanText : "-";
            currentRow.CornerPass = HanseiDatabaseManager.FormatCornerPassDisplay(h.CornerPass);
            currentRow.BataijuText = h.Bataiju > 0 ? $"{h.Bataiju:F0}({(h.Zougen >= 0 ? "+" : "")}{h.Zougen:F0})" : "-";

            // The jockey text gets the weight carried, with one decimal, after a space when that
            // weight is positive. It shows '-' when there is no jockey name.
            string kishName = string.IsNullOrEmpty(h.KishuName) ? "-" : HanseiDatabaseManager.CleanKishuName(h.KishuName);
            if (h.Futan > 0)
            {
                currentRow.KishuText = $"{kishName} {h.Futan:F1}".Trim();
            }
            else
            {
                currentRow.KishuText = kishName.Trim();
            }

            return currentRow;
        }

        /// <summary>
        /// Reduces a training course description to one fixed course label. Trailing digits are
        /// stripped, then checks run in a fixed order: 坂路, then ウッド or any W, then 芝, ダ, and ポリ or
        /// P. The first match wins and is prefixed 美浦 when the text mentions it, otherwise 栗東. If
        /// no keyword matches, a location alone maps to its default track; otherwise the stripped
        /// text is returned, or the raw detail if stripping left nothing. An empty cDetail falls
        /// back to cType, and if both are empty the result is '-'.
        /// </summary>
        public static string CleanCourseName(string? cDetail, string? cType = "")
        {
            string detail = cDetail ?? "";
            string ct = cType ?? "";
            
            if (string.IsNullOrWhiteSpace(detail))
            {
                detail = ct;
            }
            if (string.IsNullOrWhiteSpace(detail))
            {
                return "-";
            }
            
            // A four-digit tail is removed first, then any remaining trailing digits; e.g.
            // 'XCW1234' becomes 'XCW'.
            string rawTrack = System.Text.RegularExpressions.Regex.Replace(detail, @"\d{4}$", "").Trim();
            rawTrack = System.Text.RegularExpressions.Regex.Replace(rawTrack, @"\d+$", "").Trim();
            
            bool isRitto = detail.Contains("栗東") || rawTrack.Contains("栗東");
            bool isMiho = detail.Contains("美浦") || rawTrack.Contains("美浦");
            
            if (rawTrack.Contains("坂路") || ct.Contains("坂路") || detail.Contains("坂路"))
            {
                return isMiho ? "美浦坂路" : "栗東坂路";
            }
            
            if (rawTrack.Contains("ウッド") || ct.Contains("ウッド") || detail.Contains("ウッド") ||
                rawTrack.EndsWith("W") || rawTrack.EndsWith("CW") || rawTrack.Contains("W") || rawTrack.Contains("CW"))
            {
                return isMiho ? "美浦W" : "栗東CW";
            }
            
            if (rawTrack.Contains("芝") || ct.Contains("芝"))
            {
                return isMiho ? "美浦芝" : "栗東芝";
            }
            
            if (rawTrack.Contains("ダ") || ct.Contains("ダ"))
            {
                return isMiho ? "美浦ダ" : "栗東ダ";
            }
            
            if (rawTrack.Contains("ポリ") || ct.Contains("ポリ") || rawTrack.Contains("P"))
            {
                return isMiho ? "美浦P" : "栗東P";
            }
            
            if (isRitto) return "栗東CW";
            if (isMiho) return "美浦W";
            
            return string.IsNullOrEmpty(rawTrack) ? detail : rawTrack;
        }

        /// <summary>
        /// Returns all training rows of one horse up to maxDateStr, newest first. Dates are
        /// compared as text, so the stored ChokyoDate must use yyyy-MM-dd.
        /// </summary>
        private static List<(string Date, ChokyoRow Row)> QueryChokyoByKetto(SqliteConnection conn, string ketto, string maxDateStr)
        {
            var list = new List<(string, ChokyoRow)>();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
                SELECT ChokyoDate, CourseType, CourseDetail, Intensity, F4, F3, F2, F1, Lap2_1, Lap3_2, IsAccelerating
                FROM ChokyoLogs
                WHERE KettoNum = @kt
                  AND ChokyoDate <= @rd
                ORDER BY ChokyoDate DESC
            ";
            cmd.Parameters.AddWithValue("@kt", ketto);
            cmd.Parameters.AddWithValue("@rd", maxDateStr);

            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                string dt = r.IsDBNull(0) ? "" : r.GetString(0);
                list.Add((dt, ParseChokyoRow(r)));
            }
            return list;
        }

        /// <summary>
        /// Picks the main training row for a race from the rows dated between the cutoff and the
        /// race date. Ranking: rows with a positive 4F come first, then rows with only a positive
        /// 3F, then the rest. Within a rank the smaller time wins, and ties go to the later date. A
        /// '-' string does not parse, so such a row falls into the last rank. With nothing in the
        /// window, it returns the newest row on or before the race date, because the input is
        /// ordered newest first.
        /// </summary>
        private static ChokyoRow? SelectMainChokyoForWindow(List<(string Date, ChokyoRow Row)> allChokyo, string raceDateStr, string cutoffDateStr)
        {
            var inWindow = allChokyo
                .Where(x => string.CompareOrdinal(x.Date, raceDateStr) <= 0 && string.CompareOrdinal(x.Date, cutoffDateStr) >= 0)
                .ToList();

            if (inWindow.Count > 0)
            {
                return inWindow
                    .OrderBy(x =>
                    {
                        double f4Val = 0;
                        if (double.TryParse(x.Row.F4, out f4Val) && f4Val > 0) return 0;
                        
                        double f3Val = 0;
                        if (double.TryParse(x.Row.F3, out f3Val) && f3Val > 0) return 1;
                        return 2;
                    })
                    .ThenBy(x =>
                    {
                        double f4Val = 0;
                        if (double.TryParse(x.Row.F4, out f4Val) && f4Val > 0) return f4Val;
                        
                        double f3Val = 0;
                        if (double.TryParse(x.Row.F3, out f3Val) && f3Val > 0) return f3Val;
                        
                        return 999.0;
                    })
                    .ThenByDescending(x => x.Date, StringComparer.Ordinal)
                    .Select(x => x.Row)
                    .FirstOrDefault();
            }

            return allChokyo.Where(x => string.CompareOrdinal(x.Date, raceDateStr) <= 0)
                            .Select(x => x.Row)
                            .FirstOrDefault();
        }

        /// <summary>
        /// Gathers the data for one horse and race date: the recent training rows, up to ten past
        /// races each paired with its own main training row, and summaries of the current and the
        /// most recent past training. It runs on a worker thread and opens its own connection. Any
        /// exception returns whatever was built up to that point.
        /// </summary>
        private static (List<ChokyoRow> ChokyoList, List<PastRaceChokyoRow> PastChokyoList, ChokyoSummary? Summary, ChokyoSummary? PrevSummary) LoadHorseChokyoFromDb(string kettoNum, string raceDateStr)
        {
            var chokyoList = new List<ChokyoRow>();
            var pastChokyoList = new List<PastRaceChokyoRow>();
            ChokyoSummary? summary = null;
            ChokyoSummary? prevSummary = null;

            if (string.IsNullOrEmpty(kettoNum))
            {
                return (chokyoList, pastChokyoList, null, null);
            }

            // Without a race date that parses, today is used. The 28-day cutoff limits which
            // training rows are listed, and the 14-day cutoff limits the pool for the main
            // workout.
            DateTime thisRaceDate = DateTime.TryParse(raceDateStr, out var rdt) ? rdt : DateTime.Today;
            string rdStr = thisRaceDate.ToString("yyyy-MM-dd");

            string curCutoffStr = thisRaceDate.AddDays(-28).ToString("yyyy-MM-dd");
            string recentCutoffStr = thisRaceDate.AddDays(-14).ToString("yyyy-MM-dd");

            try
            {
                using var conn = new SqliteConnection(HanseiDatabaseManager.ConnectionString);
                conn.Open();

                var allChokyo = QueryChokyoByKetto(conn, kettoNum, rdStr);
                // A ten-character key that finds no rows is retried without its first two
                // characters. The past-race queries below use the same retry.
                if (allChokyo.Count == 0 && kettoNum.Length == 10)
                {
                    allChokyo = QueryChokyoByKetto(conn, kettoNum.Substring(2), rdStr);
                }

                // Takes up to 30 rows from the last 28 days. When there are none, it takes the 15
                // newest rows regardless of age.
                var recentRawList = allChokyo.Where(x => string.CompareOrdinal(x.Date, curCutoffStr) >= 0).Take(30).ToList();

                if (recentRawList.Count == 0)
                {
                    recentRawList = allChokyo.Take(15).ToList();
                }

                foreach (var x in recentRawList)
                {
                    chokyoList.Add(x.Row);
                    // The summary comes from the newest row whose 4F parses as positive, because
                    // TryCreateChokyoSummary returns null for every other row.
                    if (summary == null)
                    {
                        summary = TryCreateChokyoSummary(x.Row);
                    }
                }

                if (recentRawList.Count > 0)
                {
                    // The main-workout pool is the rows of the last 14 days, or all listed rows
                    // when none fall in that span. It is ranked the same way as in
                    // SelectMainChokyoForWindow.
                    var recentPool = recentRawList.Where(x => string.CompareOrdinal(x.Date, recentCutoffStr) >= 0).ToList();
                    if (recentPool.Count == 0)
                    {
                        recentPool = recentRawList;
                    }

                    var bestMain = recentPool
                        .OrderBy(x =>
                        {
                            double f4Val = 0;
                            if (double.TryParse(x.Row.F4, out f4Val) && f4Val > 0) return 0;
                            
                            double f3Val = 0;
                            if (double.TryParse(x.Row.F3, out f3Val) && f3Val > 0) return 1;
                            return 2;
                        })
                        .ThenBy(x =>
                        {
                            double f4Val = 0;
                            if (double.TryParse(x.Row.F4, out f4Val) && f4Val > 0) return f4Val;
                            
                            double f3Val = 0;
                            if (double.TryParse(x.Row.F3, out f3Val) && f3Val > 0) return f3Val;
                            
                            return 999.0;
                        })
                        .ThenByDescending(x => x.Date, StringComparer.Ordinal)
                        .Select(x => x.Row)
                        .FirstOrDefault();

                    // IsFastest is set only when the chosen row has a positive 4F or 3F. A pool
                    // without any times leaves no row flagged, and DisplayHorseDetail then uses
                    // the newest row.
                    if (bestMain != null)
                    {
                        if ((double.TryParse(bestMain.F4, out double f4) && f4 > 0) ||
                            (double.TryParse(bestMain.F3, out double f3) && f3 > 0))
                        {
                            bestMain.IsFastest = true;
                        }
                    }
                }

                var pastRaces = new List<(string RaceKey, string RaceDate, string RaceName, string VenueName, int RaceKyori, string ShibaDa, string BabaJotai, int KChakujun, int Ninki, double TanshoOdds, string TimeStr, double Kohan3F, string CornerPass, double Bataiju, double Zougen, string KishuName, double Futan)>();

                // Reads up to ten races of the horse before the race date from the local database,
                // newest first, and appends them to pastRaces.
                void LoadLocalPastResults(string ktParam)
                {
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText = @"
                        SELECT 
                            r.RaceKey, r.RaceDate, r.RaceName, r.KeibajoName, r.Kyori, r.ShibaDa, r.BabaJotai,
                            rh.KakuteiChakujun, rh.Ninki, rh.TanshoOdds, rh.TimeStr, rh.Kohan3F, rh.CornerPass, rh.Bataiju, rh.Zougen, rh.KishuName, rh.Futan, r.RaceNum
                        FROM RaceHorses rh
                        JOIN Races r ON rh.RaceKey = r.RaceKey
                        WHERE rh.KettoNum = @kt
                          AND r.RaceDate < @rd
                        ORDER BY r.RaceDate DESC
                        LIMIT 10
                    ";
                    cmd.Parameters.AddWithValue("@kt", ktParam);
                    cmd.Parameters.AddWithValue("@rd", rdStr);
                    using var r = cmd.ExecuteReader();
                    while (r.Read())
                    {
                        string pKey = r.IsDBNull(0) ? "" : r.GetString(0);
                        string pDate = r.IsDBNull(1) ? "" : r.GetString(1);
                        string pName = CleanRaceName(r.IsDBNull(2) ? "" : r.GetString(2));
                        string pVenue = r.IsDBNull(3) ? "" : r.GetString(3);
                        int pKyori = r.IsDBNull(4) ? 0 : r.GetInt32(4);
                        string pShibaDa = r.IsDBNull(5) ? "" : r.GetString(5);
                        string pBabajotai = r.IsDBNull(6) ? "" : r.GetString(6);
                        int pChak = r.IsDBNull(7) ? 0 : r.GetInt32(7);
                        int pNinki = r.IsDBNull(8) ? 0 : r.GetInt32(8);
                        double pOdds = r.IsDBNull(9) ? 0.0 : r.GetDouble(9);
                        string pTime = r.IsDBNull(10) ? "" : r.GetString(10);
                        double pKohan = r.IsDBNull(11) ? 0.0 : r.GetDouble(11);
                        string pCorner = r.IsDBNull(12) ? "" : r.GetString(12);
                        double pBataiju = r.IsDBNull(13) ? 0.0 : r.GetDouble(13);
                        double pZougen = r.IsDBNull(14) ? 0.0 : r.GetDouble(14);
                        string pKishu = r.IsDBNull(15) ? "" : r.GetString(15);
                        double pFutan = r.IsDBNull(16) ? 0.0 : r.GetDouble(16);
                        int pRaceNum = r.IsDBNull(17) ? 0 : r.GetInt32(17);

                        // A race without a name is labelled with the venue plus the race number. A
                        // missing number is taken from the last two characters of the race key
                        // when they parse; if the number is still not positive, only the venue is
                        // shown.
                        if (string.IsNullOrEmpty(pName))
                        {
                            if (pRaceNum <= 0 && pKey.Length >= 2)
                            {
                                if (int.TryParse(pKey[^2..], out int extractedNum))
                                {
                                    pRaceNum = extractedNum;
                                }
                            }
                            pName = pRaceNum > 0 ? $"{pVenue}{pRaceNum}R" : pVenue;
                        }

                        pastRaces.Add((pKey, pDate, pName, pVenue, pKyori, pShibaDa, pBabajotai,
                                       pChak, pNinki, pOdds, pTime, pKohan, pCorner, pBataiju, pZougen, pKishu, pFutan));
                    }
                }

                LoadLocalPastResults(kettoNum);
                if (pastRaces.Count == 0 && kettoNum.Length == 10)
                {
                    LoadLocalPastResults(kettoNum.Substring(2));
                }

                // The second database is used when the local list is empty or none of its races
                // has a positive finishing position. Its rows replace the local list only when it
                // returns at least one.
                if (pastRaces.Count == 0 || pastRaces.All(pr => pr.KChakujun <= 0))
                {
                    string yosouDbPath = HanseiDatabaseManager.GetKaminoyosouDbPath();
                    if (!string.IsNullOrEmpty(yosouDbPath))
                    {
                        try
                        {
                            using var yConn = new SqliteConnection($"Data Source={yosouDbPath}");
                            yConn.Open();

                            // Has the same shape as the local query, but codes are decoded through
                            // HanseiDatabaseManager, the time arrives in seconds and is formatted,
                            // and corners come as four positions. Column 17 is a literal 0.0, so
                            // the body-weight change is always 0 on this path.
                            List<(string RaceKey, string RaceDate, string RaceName, string VenueName, int RaceKyori, string ShibaDa, string BabaJotai, int KChakujun, int Ninki, double TanshoOdds, string TimeStr, double Kohan3F, string CornerPass, double Bataiju, double Zougen, string KishuName, double Futan)> LoadYosouPastResults(string ktParam)
                            {
                                var results = new List<(string, string, string, string, int, string, string, int, int, double, string, double, string, double, double, string, double)>();
                                using var yCmd = yConn.CreateCommand();
                                yCmd.CommandText = @"
                                    SELECT 
                                        r.RACE_CODE, r.NENGAPPI, r.KYOSOMEI_RYAKUSHO, r.KEIBAJO_CODE, r.KYORI, r.SHIBADA, r.BABAJOTAI_CODE,
                                        u.KAKUTEI_CHAKUJUN, u.NINKI, u.TANSHO_ODDS, u.TIME, u.KOHAN_3F,
                                        u.CORNER1_JUNI, u.CORNER2_JUNI, u.CORNER3_JUNI, u.CORNER4_JUNI,
                                        u.BATAIJU, 0.0, k.KISHUMEI, u.FUTAN_JURYO, r.RACE_BANGO
                                    FROM Uma_Race u
                                    JOIN Race r ON u.RACE_CODE = r.RACE_CODE
                                    LEFT JOIN Kishu k ON u.KISHU_CODE = k.KISHU_CODE
                                    WHERE u.KETTO_TOROKU_BANGO = @kt
                                      AND r.NENGAPPI < @rd
                                    ORDER BY r.NENGAPPI DESC
                                    LIMIT 10
                                ";
                                yCmd.Parameters.AddWithValue("@kt", ktParam);
                                yCmd.Parameters.AddWithValue("@rd", rdStr);
                                using var yr = yCmd.ExecuteReader();
                                while (yr.Read())
                                {
                                    string ypKey = yr.IsDBNull(0) ? "" : yr.GetString(0);
                                    string ypDate = yr.IsDBNull(1) ? "" : yr.GetString(1);
                                    string ypName = CleanRaceName(yr.IsDBNull(2) ? "" : yr.GetString(2));
                                    string ypVenue = HanseiDatabaseManager.DecodeKeibajo(yr.IsDBNull(3) ? "" : yr.GetString(3));
                                    int ypKyori = yr.IsDBNull(4) ? 0 : yr.GetInt32(4);
                                    string ypShibaDa = HanseiDatabaseManager.DecodeShibaDa(yr.IsDBNull(5) ? "" : yr.GetString(5));
                                    string ypBabajotai = HanseiDatabaseManager.DecodeBaba(yr.IsDBNull(6) ? "" : yr.GetString(6));
                                    int ypChak = yr.IsDBNull(7) ? 0 : yr.GetInt32(7);
                                    int ypNinki = yr.IsDBNull(8) ? 0 : yr.GetInt32(8);
                                    double ypOdds = yr.IsDBNull(9) ? 0.0 : yr.GetDouble(9);
                                    string ypTime = HanseiDatabaseManager.FormatTimeSec(yr.IsDBNull(10) ? 0.0 : yr.GetDouble(10));
                                    double ypKohan = yr.IsDBNull(11) ? 0.0 : yr.GetDouble(11);
                                    int ypC1 = yr.IsDBNull(12) ? 0 : yr.GetInt32(12);
                                    int ypC2 = yr.IsDBNull(13) ? 0 : yr.GetInt32(13);
                                    int ypC3 = yr.IsDBNull(14) ? 0 : yr.GetInt32(14);
                                    int ypC4 = yr.IsDBNull(15) ? 0 : yr.GetInt32(15);
                                    string ypCorner = HanseiDatabaseManager.FormatCorners(ypC1, ypC2, ypC3, ypC4);
                                    double ypBataiju = yr.IsDBNull(16) ? 0.0 : yr.GetDouble(16);
                                    double ypZougen = yr.IsDBNull(17) ? 0.0 : yr.GetDouble(17);
                                    string ypKishu = HanseiDatabaseManager.CleanKishuName(yr.IsDBNull(18) ? "" : yr.GetString(18));
                                    double ypFutan = yr.IsDBNull(19) ? 0.0 : yr.GetDouble(19);
                                    int ypRaceNum = yr.IsDBNull(20) ? 0 : yr.GetInt32(20);

                                    // On this path a missing name always becomes venue plus race
                                    // number, even when the number is 0.
                                    if (string.IsNullOrEmpty(ypName))
                                    {
                                        ypName = $"{ypVenue}{ypRaceNum}R";
                                    }

                                    results.Add((ypKey, ypDate, ypName, ypVenue, ypKyori, ypShibaDa, ypBabajotai,
                                                 ypChak, ypNinki, ypOdds, ypTime, ypKohan, ypCorner, ypBataiju, ypZougen, ypKishu, ypFutan));
                                }
                                return results;
                            }

                            var yosouPast = LoadYosouPastResults(kettoNum);
                            if (yosouPast.Count == 0 && kettoNum.Length == 10)
                            {
                                yosouPast = LoadYosouPastResults(kettoNum.Substring(2));
                            }

                            if (yosouPast.Count > 0)
                            {
                                pastRaces = yosouPast;
                            }
                        }
                        catch
                        {
                        }
                    }
                }

                // Turns each past race into a display row and attaches its main training row,
                // taken from a 14-day window before that race in the same allChokyo list.
                for (int i = 0; i < pastRaces.Count; i++)
                {
                    var pr = pastRaces[i];
                    string pastDateFormatted = "";
                    if (DateTime.TryParse(pr.RaceDate, out DateTime rdt2))
                    {
                        pastDateFormatted = rdt2.ToString("yy.MM.dd ");
                    }
                    string pRaceInfo = $"{pastDateFormatted}{pr.RaceName}".Trim();

                    string pastBabajotai = HanseiDatabaseManager.DecodeBaba(pr.BabaJotai);
                    string pastTrackKyori = $"{pr.VenueName}{pr.ShibaDa}{pr.RaceKyori}{(string.IsNullOrEmpty(pastBabajotai) ? "" : " " + pastBabajotai)}".Trim();

                    string pRankText = PastRaceChokyoRow.FormatPaddedRank(pr.KChakujun);
                    string pNinkiText = PastRaceChokyoRow.FormatPaddedNinki(pr.Ninki);
                    string pOddsText = PastRaceChokyoRow.FormatOddsText(pr.TanshoOdds);

                    // A blank time, '-', or a time containing '@' is shown as '-'.
                    string pTimeVal = !string.IsNullOrEmpty(pr.TimeStr) && pr.TimeStr != "-" && !pr.TimeStr.Contains("@") ? pr.TimeStr : "-";
                    string pKohanVal = pr.Kohan3F > 0 ? $"{pr.Kohan3F:F1}" : "-";
                    string pCornerVal = HanseiDatabaseManager.FormatCornerPassDisplay(pr.CornerPass);
                    string pBataijuVal = pr.Bataiju > 0 ? $"{pr.Bataiju:F0}({(pr.Zougen >= 0 ? "+" : "")}{pr.Zougen:F0})" : "-";

                    string pKishuClean = string.IsNullOrEmpty(pr.KishuName) ? "-" : HanseiDatabaseManager.CleanKishuName(pr.KishuName);
                    string pKishuVal = pr.Futan > 0 ? $"{pKishuClean} {pr.Futan:F1}".Trim() : pKishuClean.Trim();

                    DateTime pastRaceDate = DateTime.TryParse(pr.RaceDate, out DateTime prd) ? prd : DateTime.Today;
                    string pastCutoffStr = pastRaceDate.AddDays(-14).ToString("yyyy-MM-dd");
                    var pastChokyoAnchor = SelectMainChokyoForWindow(allChokyo, pr.RaceDate, pastCutoffStr);

                    var pastRowItem = PastRaceChokyoRow.FromChokyoRow(pastChokyoAnchor);
                    pastRowItem.PastRaceKey = pr.RaceKey;
                    pastRowItem.RaceInfo = pRaceInfo;
                    pastRowItem.TrackKyori = pastTrackKyori;
                    pastRowItem.RankText = pRankText;
                    pastRowItem.NinkiText = pNinkiText;
                    pastRowItem.OddsValue = pr.TanshoOdds;
                    pastRowItem.OddsText = pOddsText;
                    pastRowItem.TimeStr = pTimeVal;
                    pastRowItem.Kohan3F = pKohanVal;
                    pastRowItem.CornerPass = pCornerVal;
                    pastRowItem.BataijuText = pBataijuVal;
                    pastRowItem.KishuText = pKishuVal;

                    pastChokyoList.Add(pastRowItem);

                    // prevSummary comes from the most recent past race whose main training row has
                    // a positive 4F.
                    if (pastChokyoAnchor != null && prevSummary == null)
                    {
                        prevSummary = TryCreateChokyoSummary(pastChokyoAnchor);
                    }
                }
            }
            catch
            {
            }

            return (chokyoList, pastChokyoList, summary, prevSummary);
        }

        /// <summary>
        /// Only a row with a positive 4F gives a summary. A 3F or 1F value that does not parse
        /// becomes 0, and the '-' written by ParseChokyoRow counts as not parsing.
        /// </summary>
        private static ChokyoSummary? TryCreateChokyoSummary(ChokyoRow row)
        {
            if (!double.TryParse(row.F4, out double f4Acc) || f4Acc <= 0.0)
            {
                return null;
            }

            double.TryParse(row.F3, out double f3Acc);
            double.TryParse(row.F1, out double f1Acc);

            return new ChokyoSummary
            {
                Course = row.Course,
                Intensity = row.Intensity,
                F4 = f4Acc,
                F3 = f3Acc,
                F1 = f1Acc,
                Lap2_1 = row.RawLap21,
                Lap3_2 = row.RawLap32,
                TotalChokyoCount = 1
            };
        }

        /// <summary>
        /// Turns a ChokyoLogs reader row into display strings. Values inside the listed ranges are
        /// read as tenths and divided by 10; e.g. F1 stored as 113 becomes 11.3, and F4 stored as
        /// 528 becomes 52.8. The columns are read without NULL checks, so a NULL in any of them
        /// throws to the caller.
        /// </summary>
        private static ChokyoRow ParseChokyoRow(SqliteDataReader reader)
        {
            string cDate = reader.GetString(0);
            string cType = reader.GetString(1);
            string cDetail = reader.GetString(2);
            string cIntensity = reader.GetString(3);
            double f4 = reader.GetDouble(4);
            double f3 = reader.GetDouble(5);
            double f2 = reader.GetDouble(6);
            double f1 = reader.GetDouble(7);
            double lap21 = reader.GetDouble(8);
            double lap32 = reader.GetDouble(9);
            int isAccel = reader.GetInt32(10);

            if (f1 >= 100 && f1 <= 350) f1 /= 10.0;
            if (f2 >= 100 && f2 <= 500) f2 /= 10.0;
            if (f3 >= 100 && f3 <= 900) f3 /= 10.0;
            if (f4 >= 120 && f4 <= 999) f4 /= 10.0;
            if (lap21 >= 100 && lap21 <= 350) lap21 /= 10.0;
            if (lap32 >= 100 && lap32 <= 350) lap32 /= 10.0;

            // A 3F value under 25 is replaced by its sum with any F2 and F1 that are also under
            // 25. F2 becomes F2+F1 when both are present, and the laps default to the original 3F
            // and F2. Example: 12.2, 11.8 and 11.3 give F3 35.3 and F2 23.1; if the stored laps
            // lie outside 0–30, Lap3_2 becomes 12.2 and Lap2_1 becomes 11.8.
            if (f3 > 0 && f3 < 25.0)
            {
                double h1 = f3;
                double h2 = (f2 > 0 && f2 < 25.0) ? f2 : 0.0;
                double h3 = (f1 > 0 && f1 < 25.0) ? f1 : 0.0;

                f3 = Math.Round(h1 + h2 + h3, 1);
                if (h2 > 0.0 && h3 > 0.0)
                {
                    f2 = Math.Round(h2 + h3, 1);
                }

                if (lap32 <= 0 || lap32 > 30) lap32 = h1;
                if (lap21 <= 0 || lap21 > 30) lap21 = h2;
            }

            System.DateTime.TryParse(cDate, out DateTime dt);
            // A date that does not parse leaves dt at its default, and the raw text is shown;
            // otherwise the date is shown as MM/dd.
            string formattedDate = dt != default(DateTime) ? $"{dt.Month:D2}/{dt.Day:D2}" : cDate;

            // Intensity is recomputed from the times when any of them is positive. The stored text
            // is used only when all of them are zero.
            string intensity = (f4 > 0 || f3 > 0 || f1 > 0)
                ? JvDataParser.EstimateIntensity(cType, f4, f3, f1)
                : cIntensity;

            string lapStr = "-";
            // Lap text needs a positive 2-1 lap and a positive 1F; e.g. '12.2 - 11.8 - 11.3', or
            // only two parts when there is no 3-2 lap. The acceleration label is judged on the
            // course type, or on the course detail when the type is empty.
            if (lap21 > 0 && f1 > 0)
            {
                lapStr = (lap32 > 0) ? $"{lap32:F1} - {lap21:F1} - {f1:F1}" : $"{lap21:F1} - {f1:F1}";
                int accelFlag = JvDataParser.EvaluateAccelerationFlag(
                    !string.IsNullOrEmpty(cType) ? cType : cDetail,
                    f4,
                    lap21,
                    f1);
                if (accelFlag == 1)
                {
                    lapStr += " (終い加速◎)";
                }
                else if (accelFlag == -1)
                {
                    lapStr += " (減速バテ×)";
                }
            }

            // Display limits: 4F below 90, 3F below 70 and 1F below 30. Values out of range or not
            // positive show '-'. The raw laps are kept as numbers for the summaries.
            return new ChokyoRow
            {
                DateStr = formattedDate,
                Course = CleanCourseName(cDetail, cType),
                Intensity = intensity,
                F4 = (f4 > 0 && f4 < 90) ? $"{f4:F1}" : "-",
                F3 = (f3 > 0 && f3 < 70) ? $"{f3:F1}" : "-",
                F1 = (f1 > 0 && f1 < 30) ? $"{f1:F1}" : "-",
                LapStr = lapStr,
                RawLap21 = lap21,
                RawLap32 = lap32
            };
        }

        /// <summary>
        /// Returns one row stating that no training data is registered, so the training grid never
        /// appears empty.
        /// </summary>
        private List<ChokyoRow> GetFallbackChokyoList()
        {
            return new List<ChokyoRow>
            {
                new ChokyoRow { DateStr = "-", Course = "調教データなし", Intensity = "-", F4 = "-", F3 = "-", F1 = "-", LapStr = "調教データ未登録" }
            };
        }

        private List<PastRaceChokyoRow> GetFallbackPastChokyoList()
        {
            return new List<PastRaceChokyoRow>
            {
                new PastRaceChokyoRow { RaceInfo = "24.09.15 ローズS(G2)", TrackKyori = "中京芝2000 良", RankText = " 2着", NinkiText = " 2人", OddsValue = 3.4, OddsText = "  3.4", TimeStr = "1:59.9", Kohan3F = "33.5", CornerPass = " 6- 6", BataijuText = "488(+2)", KishuText = "川田 55.0", DateStr = "09/11", Course = "栗東CW", Intensity = "一杯", F4 = "51.8", F3 = "36.9", F1 = "11.4", LapStr = "12.2 - 11.4 (終い加速◎)" },
                new PastRaceChokyoRow { RaceInfo = "24.05.19 オークス(G1)", TrackKyori = "東京芝2400 良", RankText = " 1着", NinkiText = " 1人", OddsValue = 2.8, OddsText = "  2.8", TimeStr = "2:24.0", Kohan3F = "34.0", CornerPass = " 8- 8- 5- 3", BataijuText = "486(-2)", KishuText = "ルメール 55.0", DateStr = "05/15", Course = "美浦W", Intensity = "馬なり", F4 = "52.4", F3 = "37.5", F1 = "11.6", LapStr = "12.0 - 11.6 (終い加速◎)" },
                new PastRaceChokyoRow { RaceInfo = "24.04.07 桜花賞(G1)", TrackKyori = "阪神芝1600 良", RankText = " 2着", NinkiText = " 2人", OddsValue = 3.8, OddsText = "  3.8", TimeStr = "1:32.3", Kohan3F = "33.8", CornerPass = " 7- 7", BataijuText = "488(+4)", KishuText = "モレイラ 55.0", DateStr = "04/03", Course = "美浦W", Intensity = "強め", F4 = "51.2", F3 = "36.5", F1 = "11.5", LapStr = "12.1 - 11.5 (終い加速◎)" },
                new PastRaceChokyoRow { RaceInfo = "23.12.10 阪神JF(G1)", TrackKyori = "阪神芝1600 良", RankText = " 1着", NinkiText = " 1人", OddsValue = 2.4, OddsText = "  2.4", TimeStr = "1:32.6", Kohan3F = "33.7", CornerPass = " 5- 5", BataijuText = "484(+6)", KishuText = "ルメール 55.0", DateStr = "12/06", Course = "栗東CW", Intensity = "一杯", F4 = "50.9", F3 = "36.2", F1 = "11.3", LapStr = "12.0 - 11.3 (終い加速◎)" }
            };
        }

        private void BtnNavLeft_Click(object sender, RoutedEventArgs e)
        {
            if (_allRaceKeys.Count == 0) return;
            // Steps one race to the left with wrap-around. From index −1 this lands on Count − 2,
            // or on 0 when there is a single key.
            _currentRaceIndex = (_currentRaceIndex - 1 + _allRaceKeys.Count) % _allRaceKeys.Count;
            SelectRace(_allRaceKeys[_currentRaceIndex]);
        }

        private void BtnNavRight_Click(object sender, RoutedEventArgs e)
        {
            if (_allRaceKeys.Count == 0) return;
            // Steps one race to the right with wrap-around; from index −1 this gives 0.
            _currentRaceIndex = (_currentRaceIndex + 1) % _allRaceKeys.Count;
            SelectRace(_allRaceKeys[_currentRaceIndex]);
        }

        private void BtnNavUp_Click(object sender, RoutedEventArgs e)
        {
            if (_allRaceKeys.Count == 0) return;
            // A step of 12 moves by one 12-race venue row. Example: with 24 keys, index 3 moves up
            // to ((3 − 12) % 24 + 24) % 24 = 15; fewer than 12 keys or index −1 still wrap.
            _currentRaceIndex = ((_currentRaceIndex - 12) % _allRaceKeys.Count + _allRaceKeys.Count) % _allRaceKeys.Count;
            SelectRace(_allRaceKeys[_currentRaceIndex]);
        }

        private void BtnNavDown_Click(object sender, RoutedEventArgs e)
        {
            if (_allRaceKeys.Count == 0) return;
            // Moves down by a 12-race row with wrap-around; from index −1 this gives 11 % Count.
            _currentRaceIndex = (_currentRaceIndex + 12) % _allRaceKeys.Count;
            SelectRace(_allRaceKeys[_currentRaceIndex]);
        }

        /// <summary>
        /// Opens the external paddock page in the default browser. The status names the selected
        /// runner when a row with a positive horse number is passed. Failures show a warning box
        /// instead.
        /// </summary>
        private void OpenPaddockAiWithStatus(RaceHorseRow? selectedRow = null)
        {
            try
            {
                JvMovieManager.OpenPaddockAiInBrowser();
                if (selectedRow != null && selectedRow.HorseNum > 0)
                {
                    TxtStatus.Text = $"既定のブラウザで JRA-VAN 公式「パドックアイ」を開きました（{selectedRow.HorseNum}番 {selectedRow.HorseName} 選択中）。";
                }
                else
                {
                    TxtStatus.Text = "既定のブラウザで JRA-VAN 公式「パドックアイ」を開きました。";
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("ブラウザでパドックアイを開けませんでした: " + ex.Message, "確認", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void BtnOpenPaddockAi_Click(object sender, RoutedEventArgs e)
        {
            OpenPaddockAiWithStatus(null);
        }

        /// <summary>
        /// Resolves the row for a per-row button: the button's DataContext, or else the current
        /// detail row. Selecting that row in the grid raises SelectionChanged, which starts
        /// DisplayHorseDetail.
        /// </summary>
        private RaceHorseRow? GetRowAndSelect(object? sender)
        {
            var row = (sender as FrameworkElement)?.DataContext as RaceHorseRow ?? _selectedHorseRow;
            if (row != null && !ReferenceEquals(DgRaceHorses.SelectedItem, row))
            {
                DgRaceHorses.SelectedItem = row;
            }
            return row;
        }

        /// <summary>
        /// Plays the race video of a past-race grid row. Rows without a race key, including the
        /// current race before it has been run, do nothing. A result of 0 counts as played, and any
        /// other code is shown in the status line.
        /// </summary>
        private async void BtnPastRaceVideo_Click(object sender, RoutedEventArgs e)
        {
            if (_jvMovie == null)
            {
                return;
            }

            object? dataContext = (sender as FrameworkElement)?.DataContext;
            if (!(dataContext is PastRaceChokyoRow pastRow) || string.IsNullOrEmpty(pastRow.PastRaceKey))
            {
                return;
            }

            string displayLabel = pastRow.IsCurrentRace ? "レース映像" : "前走レース映像";
            TxtStatus.Text = $"{displayLabel}を呼び出し中 ({pastRow.RaceInfo} / RaceKey: {pastRow.PastRaceKey})...";

            int result = await _jvMovie.PlayRaceMovieAsync(pastRow.PastRaceKey);
            if (result == 0)
            {
                TxtStatus.Text = $"{displayLabel}を再生しました ({pastRow.RaceInfo})。";
            }
            else
            {
                TxtStatus.Text = $"{displayLabel}再生結果: {result} (RaceKey: {pastRow.PastRaceKey})";
            }
        }

        private async void BtnRowChokyo_Click(object sender, RoutedEventArgs e)
        {
            RaceHorseRow? row = GetRowAndSelect(sender);
            if (row == null || string.IsNullOrEmpty(row.KettoNum)) return;
            await PlayChokyoForHorseAsync(row.HorseNum, row.KettoNum, row.HorseName);
        }

        /// <summary>
        /// Resolves a training-video key in three steps and plays it, retrying once with the other
        /// movie type if playback fails. The date part is the race key's first eight characters, or
        /// today as yyyyMMdd.
        /// </summary>
        private async Task PlayChokyoForHorseAsync(int horseNum, string kettoNum, string? horseName)
        {
            if (_jvMovie == null) return;

            if (string.IsNullOrEmpty(kettoNum))
            {
                TxtStatus.Text = "調教映像を再生する馬を選択してください。";
                return;
            }

            string datePart = (!string.IsNullOrEmpty(_selectedRaceKey) && _selectedRaceKey.Length >= 8)
                ? _selectedRaceKey[..8]
                : DateTime.Today.ToString("yyyyMMdd");

            string dispName = !string.IsNullOrEmpty(horseName) ? horseName : "選択馬";
            TxtStatus.Text = $"{dispName} の調教映像キーを取得中...";

            // 1. 指定日の調教映像リストから血統登録番号で映像キー(movieKey)を取得
            string movieType = "11";
            string? movieKey = null;
            var detailedList = (await _jvMovie.FetchChokyoMovieEntriesAsync(datePart)).Entries;
            // A listed entry that has a key also replaces the default movie type with the entry's
            // own type.
            if (detailedList.TryGetValue(kettoNum, out var entry) && !string.IsNullOrEmpty(entry.Key))
            {
                movieType = entry.Type;
                movieKey = entry.Key;
            }

            // 2. ローカルDBにある直近の映像キーがあればそれを使用
            if (string.IsNullOrEmpty(movieKey))
            {
                try
                {
                    using (var conn = new SqliteConnection(HanseiDatabaseManager.ConnectionString))
                    {
                        conn.Open();
                        using var cmd = conn.CreateCommand();
                        cmd.CommandText = "SELECT ChokyoMovieKey, ChokyoDate FROM ChokyoLogs WHERE KettoNum = @k ORDER BY ChokyoDate DESC LIMIT 1";
                        cmd.Parameters.AddWithValue("@k", kettoNum);
                        using var r = cmd.ExecuteReader();
                        if (r.Read())
                        {
                            string dbKey = r.IsDBNull(0) ? "" : r.GetString(0);
                            // A stored key of 18 or more characters is used as it is. Otherwise
                            // the last training date as yyyyMMdd followed by kettoNum forms the
                            // key.
                            if (!string.IsNullOrEmpty(dbKey) && dbKey.Length >= 18)
                            {
                                movieKey = dbKey;
                            }
                            else if (!r.IsDBNull(1))
                            {
                                string lastDate = r.GetString(1).Replace("-", "");
                                if (lastDate.Length >= 8)
                                {
                                    movieKey = lastDate[..8] + kettoNum;
                                }
                            }
                        }
                    }
                }
                catch
                {
                }
            }

            // Last resort: the race date part followed by kettoNum.
            if (string.IsNullOrEmpty(movieKey))
            {
                movieKey = datePart + kettoNum;
            }

            TxtStatus.Text = $"{dispName} の調教映像を呼び出し中 (Key: {movieKey})...";

            // 3. 調教動画 (movieType=11|12) を再生
            string fallbackType = (movieType == "11") ? "12" : "11";

            int retCode = await _jvMovie.PlayChokyoMovieAsync(movieType, movieKey);

            // もしも稀にmovieTypeが逆だった場合はもう一方で再試行
            if (retCode != 0)
            {
                retCode = await _jvMovie.PlayChokyoMovieAsync(fallbackType, movieKey);
            }

            // 結果のステータス表示
            if (retCode == 0)
            {
                TxtStatus.Text = $"{dispName} の調教映像を再生しました (Key: {movieKey})";
            }
            else
            {
                string errReason = retCode switch
                {
                    -301 => "code=-301(該当映像なし: 調教動画は重賞・一部特別戦のみ提供されます)",
                    -304 => "code=-304(連携未承認SID: JRA-VANに登録確認要)",
                    -203 => "code=-203(JV-Link初期化エラー)",
                    _ => $"code={retCode}"
                };
                TxtStatus.Text = $"{dispName} の調教映像を再生できませんでした ({errReason})";
            }
        }

        /// <summary>
        /// The button is disabled during the fetch and re-enabled in finally, so a failure cannot
        /// leave it disabled. After a successful fetch the grid reloads and restores the saved last
        /// race.
        /// </summary>
        private async void BtnFetchData_Click(object sender, RoutedEventArgs e)
        {
            TxtStatus.Text = "JRA-VANから週末レース成績および坂路・ウッド調教データを差分更新中...";
            BtnFetchData.IsEnabled = false;

            try
            {
                int count = await _dataLoader.FetchDataAsync();
                LoadRaceGrid();
                MessageBox.Show($"JRA-VAN (SLOP/WOOD/RACE) の差分取り込みが完了しました！\n更新レコード数: {count:N0} 件\nレース内パフォーマンス偏差値の再計算を完了しました。",
                    "データ更新完了", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("データ更新中にエラーが発生しました:\n" + ex.Message, "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                BtnFetchData.IsEnabled = true;
            }
        }

        private void BtnAppendTagsGekiso_Click(object sender, RoutedEventArgs e)
        {
            AppendCheckedTagsToCategory("GEKISO", TxtGekisoNote, TxtGekisoUpdated);
        }

        private void BtnAppendTagsBonso_Click(object sender, RoutedEventArgs e)
        {
            AppendCheckedTagsToCategory("BONSO", TxtBonsoNote, TxtBonsoUpdated);
        }

        private void BtnSaveGekiso_Click(object sender, RoutedEventArgs e)
        {
            SaveCategoryNoteSingle("GEKISO", TxtGekisoNote, TxtGekisoUpdated, silent: false);
        }

        private void BtnSaveBonso_Click(object sender, RoutedEventArgs e)
        {
            SaveCategoryNoteSingle("BONSO", TxtBonsoNote, TxtBonsoUpdated, silent: false);
        }

        private void TxtCategoryNote_LostFocus(object sender, RoutedEventArgs e)
        {
            SaveCategoryNotesFromUi(force: false, silent: true);
        }

        /// <summary>
        /// Pending edits are saved first, so the timestamps read next match the text passed to the
        /// dialog. After OK with IsSaved set, the notes and their snapshots are reloaded from the
        /// database.
        /// </summary>
        private void BtnReviewPatterns_Click(object sender, RoutedEventArgs e)
        {
            SaveCategoryNotesFromUi(force: false, silent: true);

            string gekisoUpdatedAt = HanseiDatabaseManager.LoadCategoryNote("GEKISO").UpdatedAt;
            string bonsoUpdatedAt = HanseiDatabaseManager.LoadCategoryNote("BONSO").UpdatedAt;

            var reviewWindow = new PatternReviewWindow(
                TxtGekisoNote.Text,
                TxtBonsoNote.Text,
                gekisoUpdatedAt,
                bonsoUpdatedAt)
            {
                Owner = this
            };

            bool? result = reviewWindow.ShowDialog();
            if (result == true && reviewWindow.IsSaved)
            {
                LoadCategoryNotesToUi();
                TxtStatus.Text = "📖 激走馬・凡走馬まとめの更新内容を反映・保存しました";
            }
        }

        /// <summary>
        /// Shows the settings dialog modally. Its OnDataUpdated callback reloads the grid on the UI
        /// thread, going through Dispatcher.Invoke when it is called from another thread. An OK
        /// result rebuilds the tag boxes, and DataUpdated triggers one more reload after the dialog
        /// closes.
        /// </summary>
        private void OpenSettingsDialog()
        {
            var configWin = new ConfigWindow
            {
                Owner = this,
                OnDataUpdated = () =>
                {
                    if (Dispatcher.CheckAccess())
                    {
                        LoadRaceGrid(restoreLastRaceKey: false);
                    }
                    else
                    {
                        Dispatcher.Invoke(() => LoadRaceGrid(restoreLastRaceKey: false));
                    }
                }
            };

            bool? result = configWin.ShowDialog();
            if (result == true)
            {
                RebuildTagCheckBoxes();
            }

            if (configWin.DataUpdated)
            {
                LoadRaceGrid(restoreLastRaceKey: false);
            }
        }

        private void BtnOpenSettings_Click(object sender, RoutedEventArgs e)
        {
            OpenSettingsDialog();
        }

        private void BtnCheckUpdate_Click(object sender, RoutedEventArgs e)
        {
            AutoUpdateService.CheckForUpdates(isManual: true);
        }

        private void BtnCloseApp_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Sets HasDbChokyoData for runners that have at least one training log on or before the
        /// race date, using one query with one parameter per distinct kettoNum. A key shorter than
        /// eight characters uses a far-future constant date, so every log counts. When no runner
        /// has a kettoNum, it returns without touching the flags.
        /// </summary>
        private void PopulateDbChokyoFlags(List<RaceHorseRow> horses, string raceKey)
        {
            string runDate = (raceKey.Length >= 8)
                ? $"{raceKey[..4]}-{raceKey.Substring(4, 2)}-{raceKey.Substring(6, 2)}"
                : "9999-12-31";

            var kettoList = horses.Select(h => h.KettoNum).Where(k => !string.IsNullOrEmpty(k)).Distinct().ToList();
            if (kettoList.Count == 0)
            {
                return;
            }

            try
            {
                using var conn = new SqliteConnection(HanseiDatabaseManager.ConnectionString);
                conn.Open();

                var dbChokyoKetto = new HashSet<string>(StringComparer.Ordinal);
                using (var cmd = conn.CreateCommand())
                {
                    var parms = new List<string>(kettoList.Count);
                    for (int i = 0; i < kettoList.Count; i++)
                    {
                        string p = $"@k{i}";
                        parms.Add(p);
                        cmd.Parameters.AddWithValue(p, kettoList[i]);
                    }

                    cmd.Parameters.AddWithValue("@rd", runDate);
                    cmd.CommandText = "SELECT DISTINCT KettoNum FROM ChokyoLogs WHERE ChokyoDate <= @rd AND KettoNum IN (" + string.Join(",", parms) + ")";

                    using var r = cmd.ExecuteReader();
                    while (r.Read())
                    {
                        if (!r.IsDBNull(0))
                        {
                            dbChokyoKetto.Add(r.GetString(0));
                        }
                    }

                    foreach (var horse in horses)
                    {
                        // Runners without a matching log, or without a kettoNum, get false.
                        horse.HasDbChokyoData = !string.IsNullOrEmpty(horse.KettoNum) && dbChokyoKetto.Contains(horse.KettoNum);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Combines the database flag with the movie list for the race date. HasChokyoData is true
        /// only when a database log exists and either the list could not be obtained or it contains
        /// the horse. The result is dropped if another race was selected during the await, and
        /// errors are swallowed.
        /// </summary>
        private async Task RefreshChokyoAvailabilityAsync(string raceKey, List<RaceHorseRow> horses)
        {
            if (_jvMovie == null || horses.Count == 0) return;

            string datePart = raceKey.Length >= 8
                ? raceKey[..8]
                : DateTime.Today.ToString("yyyyMMdd");

            try
            {
                var (listOk, detailedList) = await _jvMovie.FetchChokyoMovieEntriesAsync(datePart);

                if (_selectedRaceKey != raceKey) return;

                foreach (var row in horses)
                {
                    bool hasFileChokyo = !listOk
                        || (!string.IsNullOrEmpty(row.KettoNum) && detailedList.ContainsKey(row.KettoNum));
                    row.HasChokyoData = row.HasDbChokyoData && hasFileChokyo;
                }
            }
            catch
            {
            }
        }
    }
}
