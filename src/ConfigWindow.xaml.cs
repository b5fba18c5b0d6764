/*
 * Runs a settings dialog that starts data imports through a JvDataLoader, edits the check-item tag
 * lists and free comments, and stores preferences through IniConfigService. Every import handler
 * takes the same path: it returns at once if _isProcessing is set, checks registration, sets the
 * flag and refreshes the buttons, creates _importCts and awaits the loader. Its finally then
 * clears the flag, disposes the token source, calls UpdateUiState and only after that runs a
 * deferred outcome message. UpdateUiState derives each button's enabled state from _isProcessing,
 * the stored TestPassed and AllImportDone flags and the race count, so the buttons lead from test
 * import to full import to differential import. Loader events are queued to the Dispatcher, and
 * the window refuses to close while an operation runs.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace lanlaVik;

/// <summary>
/// ConfigWindow.xaml の相互作用ロジック
/// </summary>
public partial class ConfigWindow : Window
{
    /// <summary>
    /// Non-null only while an import awaits the loader. BtnCancelImport_Click signals it, and each
    /// import's finally disposes it and sets it back to null.
    /// </summary>
    private CancellationTokenSource? _importCts;
    /// <summary>
    /// Set while any import or delete runs. It gates every handler, the progress callback, the
    /// button choices in UpdateUiState and window closing.
    /// </summary>
    private bool _isProcessing = false;
    /// <summary>
    /// True while LoadCurrentSettings fills the controls, so the checkbox and text-change handlers
    /// ignore the events that this filling raises.
    /// </summary>
    private bool _isLoadingUi = false;

    private readonly JvDataLoader _loader = new();
    /// <summary>
    /// Snapshots of the three editors' text as loaded. HasCheckItemsChanged compares the editors
    /// against these to decide whether Save is enabled.
    /// </summary>
    private string _initialPaddockTagsText = "";
    private string _initialChokyoTagsText = "";
    private string _initialFreeCommentsText = "";

    /// <summary>取込完了によりデータが更新された（親画面の再取得要否）</summary>
    public bool DataUpdated { get; private set; } = false;
    /// <summary>
    /// Called on the UI thread each time the database changes, which can happen more than once per
    /// run. A full import calls it after clearing and again after the fetch ends.
    /// </summary>
    public Action? OnDataUpdated { get; set; }

    public ConfigWindow()
    {
        InitializeComponent();
        Title = "かみのはんせいかい v" + UsageLogService.GetAppVersion();

        // Loader events may arrive from another thread, so each message is queued to the
        // dispatcher instead of touching TxtImportLog directly.
        _loader.OnProgress += msg =>
            Dispatcher.BeginInvoke(() => AppendLog(msg));
        _loader.OnProgressDetail += (pct, text) =>
            Dispatcher.BeginInvoke(() =>
            {
                // Detail updates that were queued during an import can run after its finally has
                // reset the bar. This guard drops them so they don't overwrite the completion
                // text.
                if (!_isProcessing) return;
                // A negative percentage switches the bar to indeterminate. Other values are
                // clamped, so 112.5 shows as 100.
                if (pct < 0)
                {
                    PbImportProgress.IsIndeterminate = true;
                }
                else
                {
                    PbImportProgress.IsIndeterminate = false;
                    PbImportProgress.Value = Math.Clamp(pct, 0d, 100d);
                }
                TxtProgressText.Text = text;
            });

        LoadCurrentSettings();
    }

    private void LoadCurrentSettings()
    {
        // The flag is raised before any control is assigned. The finally clears it even if a
        // service call throws; otherwise the checkbox and text handlers would stay muted.
        _isLoadingUi = true;
        try
        {
            TxtJvLinkStatus.Text = "✅ JRA-VAN DataLab 認証ID: " + IniConfigService.GetActiveSoftwareId() + " 対応済み";

            _initialPaddockTagsText = string.Join(Environment.NewLine, HanseiDatabaseManager.GetConfiguredPaddockTags());
            TxtPaddockTagDefs.Text = _initialPaddockTagsText;
            _initialChokyoTagsText = string.Join(Environment.NewLine, HanseiDatabaseManager.GetConfiguredChokyoTags());
            TxtChokyoTagDefs.Text = _initialChokyoTagsText;
            // Each free comment is shown on one line: CR is removed and LF becomes a space, so
            // "a\r\nb" shows as "a b". The editor therefore holds one comment per line.
            _initialFreeCommentsText = string.Join(Environment.NewLine, IniConfigService.GetFreeCommentsSnapshot()
                .Select(c => c.Replace("\r", "").Replace("\n", " ")));
            TxtFreeCommentDefs.Text = _initialFreeCommentsText;

            IniConfigService.EnsureLoaded();
            ChkHideStartup.IsChecked = IniConfigService.HideStartup;
            // This runs while the loading flag is still set, and the editors equal their snapshots
            // at this point, so the UpdateSaveButtonState call inside leaves Save disabled.
            UpdateUiState();
        }
        finally
        {
            _isLoadingUi = false;
        }
    }

    private void AppendLog(string msg)
    {
        // Blank or whitespace-only messages are dropped and produce no timestamped line.
        if (string.IsNullOrWhiteSpace(msg)) return;
        var line = $"[{DateTime.Now:HH:mm:ss}] {msg}";
        // The first line is assigned rather than appended, so the log doesn't begin with an empty
        // line.
        if (string.IsNullOrEmpty(TxtImportLog.Text))
            TxtImportLog.Text = line;
        else
            TxtImportLog.AppendText(Environment.NewLine + line);
        TxtImportLog.ScrollToEnd();
    }

    private void UpdateUiState()
    {
        // Statistics are queried on every refresh. hasData needs at least one race, so horse or
        // training rows alone don't count.
        var stats = HanseiDatabaseManager.GetDatabaseStats();
        bool hasData = stats.Races > 0;

        TxtDbStats.Text = $"現在DB: レース {stats.Races:N0}件 / 出走馬 {stats.Horses:N0}件 / 調教 {stats.Chokyo:N0}件";

        bool canInteract = !_isProcessing;

        BtnCancelImport.IsEnabled = _isProcessing;
        BtnJvDownload.IsEnabled = canInteract;
        BtnJvLinkConfig.IsEnabled = canInteract;
        BtnResetDefaultTags.IsEnabled = canInteract;
        ChkHideStartup.IsEnabled = canInteract;
        // Cancel is offered only after a finished full import that left races in the database.
        // Before that, the window can be left only through Save or by closing it.
        BtnCancel.IsEnabled = canInteract && IniConfigService.AllImportDone && hasData;
        UpdateSaveButtonState();

        // At most one import step is offered at a time. None is offered while busy. After a full
        // import with data, differential import and delete are offered; after a passed test, full
        // import; otherwise only the test import. If AllImportDone is set but no races exist, the
        // TestPassed branch applies and full import is offered again.
        if (_isProcessing)
        {
            BtnTestImport.IsEnabled = false;
            BtnAllImport.IsEnabled = false;
            BtnDiffImport.IsEnabled = false;
            BtnDeleteAll.IsEnabled = false;
        }
        else if (IniConfigService.AllImportDone && hasData)
        {
            BtnTestImport.IsEnabled = false;
            BtnAllImport.IsEnabled = false;
            BtnDiffImport.IsEnabled = true;
            BtnDeleteAll.IsEnabled = true;
            // The hint is written only while the bar is empty and determinate. The outcome
            // callbacks run after this method, so their text is what remains on screen.
            if (PbImportProgress.Value == 0 && !PbImportProgress.IsIndeterminate)
                TxtProgressText.Text = "進捗: 全件取込完了（最新取込・全件削除が可能です）";
        }
        else if (IniConfigService.TestPassed)
        {
            BtnTestImport.IsEnabled = false;
            BtnAllImport.IsEnabled = true;
            BtnDiffImport.IsEnabled = false;
            BtnDeleteAll.IsEnabled = false;
            if (PbImportProgress.Value == 0 && !PbImportProgress.IsIndeterminate)
                TxtProgressText.Text = "進捗: テスト取込完了（「全件取込 (3年分)」を実行してください）";
        }
        else
        {
            BtnTestImport.IsEnabled = true;
            BtnAllImport.IsEnabled = false;
            BtnDiffImport.IsEnabled = false;
            BtnDeleteAll.IsEnabled = false;
            if (PbImportProgress.Value == 0 && !PbImportProgress.IsIndeterminate)
                TxtProgressText.Text = "待機中...（最初に「テスト取込」を実行してください）";
        }
    }

    // ---------- JV-Link接続確認 ----------

    private async Task<bool> CheckJvLinkReadyAsync()
    {
        // Code 0 confirms registration. Any other code ends with false after at most one dialog or
        // log entry.
        var (code, msg) = await _loader.CheckRegistrationAsync();
        if (code == 0) return true;

        // In a 64-bit process, a missing JVDTLab.JVLink ProgID or code -201 shows the 64-bit
        // install message and stops here. In a 32-bit process these cases fall through to the
        // general warning.
        if (Environment.Is64BitProcess)
        {
            var t = Type.GetTypeFromProgID("JVDTLab.JVLink");
            if (t == null || code == -201)
            {
                MessageBox.Show("64Bit版のJV-Linkが必要です。\nJRA-VAN公式サイトより64Bit版JV-Linkをインストールしてください。",
                    "JV-Linkエラー", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        // Code -203 is reported only in the log and the progress text, with no dialog.
        if (code == -203)
        {
            AppendLog("【JRA-VANメンテナンス】現在JRA-VANのサーバーメンテナンス中です。終了までお待ちください。");
            TxtProgressText.Text = "進捗: JRA-VANサーバーメンテナンス中";
            return false;
        }

        // The general warning names the current bitness and points to the other executable; a
        // 64-bit process suggests the 32-bit build. An empty msg is replaced by the numeric code.
        string bit = Environment.Is64BitProcess ? "64Bit" : "32Bit";
        string otherExe = Environment.Is64BitProcess ? "lanlaVik.exe (32Bit版)" : "lanlaVik_x64.exe (64Bit版)";
        string detail = string.IsNullOrEmpty(msg) ? $"コード: {code}" : msg;
        MessageBox.Show(
            $"{bit} JRA-VANの利用キーが未登録、または契約が確認できません（{detail}）。\n" +
            $"『② JV-Link 設定画面を開く』から設定を確認してください。\n" +
            $"（もう一方のビット版をお使いの場合は【{otherExe}】をご利用ください）",
            "JRA-VAN接続確認エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    // ---------- 取込実行 ----------

    private async void BtnTestImport_Click(object sender, RoutedEventArgs e)
    {
        if (_isProcessing) return;

        // The registration check runs before _isProcessing is set. A failed check returns early
        // and leaves the UI untouched, and so does a second click whose check ends after the
        // first import has started.
        if (!await CheckJvLinkReadyAsync() || _isProcessing) return;

        // From here until finally the flag stays set, so other handlers and close requests are
        // rejected.
        _isProcessing = true;
        PbImportProgress.Value = 0;
        PbImportProgress.IsIndeterminate = false;
        TxtProgressText.Text = "テスト取込を開始しています...";
        AppendLog("【テスト取込】JV-Link 接続・サンプル取込テストを開始します...");
        UpdateUiState();

        // A fresh token source is made for each run. The cancel button acts only while this field
        // is non-null.
        _importCts = new CancellationTokenSource();
        // The outcome's log line and bar state are stored in this action. It runs at the end of
        // finally, after UpdateUiState, so UpdateUiState's generic hint can't overwrite them.
        Action? onUiCompleted = null;

        try
        {
            int count = await _loader.FetchDataAsync(isTestRun: true, rangeIndex: 2, isFullSetup: false, ct: _importCts.Token);
            // Success needs both no cancellation and at least one row. TestPassed is saved before
            // the parent is notified.
            if (!_importCts.IsCancellationRequested && count > 0)
            {
                TxtProgressText.Text = "テスト取込の最終反映中（画面とDB統計を更新しています）...";
                IniConfigService.TestPassed = true;
                IniConfigService.Save();
                DataUpdated = true;
                OnDataUpdated?.Invoke();
                onUiCompleted = () =>
                {
                    AppendLog($"✅ 【テスト取込完了】{count:N0} 件のテスト取込に成功しました。「全件取込 (3年分)」を実行できます。");
                    PbImportProgress.Value = 100;
                    TxtProgressText.Text = $"進捗: テスト取込完了 ({count:N0}件)";
                };
            }
            else if (!_importCts.IsCancellationRequested)
            {
                onUiCompleted = () =>
                {
                    AppendLog("⚠️ 【テスト取込失敗】取り込めたデータが 0 件でした。JV-Link の設定や接続状態を確認してください。");
                    PbImportProgress.Value = 0;
                    TxtProgressText.Text = "進捗: テスト取込失敗（0件）";
                };
            }
        }
        catch (Exception ex)
        {
            // The exception is logged by its message only. TestPassed stays unchanged, and finally
            // still restores the buttons.
            AppendLog("❌ テスト取込エラー: " + ex.Message);
        }
        finally
        {
            // Indeterminate mode is reset here because a negative progress value may have switched
            // it on during the fetch.
            PbImportProgress.IsIndeterminate = false;
            _isProcessing = false;
            _importCts?.Dispose();
            _importCts = null;
            UpdateUiState();
            onUiCompleted?.Invoke();
        }
    }

    private async void BtnAllImport_Click(object sender, RoutedEventArgs e)
    {
        // The full import always uses range index 2, and the same value is written to
        // ImportRangeIndex before the fetch.
        const int defaultRangeIndex = 2;

        if (_isProcessing) return;

        if (MessageBox.Show(
            $"JRA-VANから「過去3年分」のレース成績および坂路・ウッド調教データを全件取り込みます。\n" +
            $"※初期設定は5分程度かかります。\n\n開始してよろしいですか？",
            "全件取込の確認", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        // The confirmation comes before the registration check. A Yes answer can therefore still
        // end with no change if the check fails.
        if (!await CheckJvLinkReadyAsync() || _isProcessing) return;

        _isProcessing = true;
        PbImportProgress.Value = 0;
        PbImportProgress.IsIndeterminate = false;
        TxtProgressText.Text = "全件取込 (過去3年分) の準備中...";
        AppendLog("【全件取込】対象期間: 過去3年分 / 既存レース・調教データを初期化しています...");
        UpdateUiState();

        _importCts = new CancellationTokenSource();
        Action? onUiCompleted = null;

        try
        {
            // Existing import data is cleared first, and AllImportDone is saved as false before
            // fetching. If the fetch then fails or is stopped, the stored state never claims a
            // finished full import over partial data, and the parent is told the data was cleared.
            await Task.Run(() => HanseiDatabaseManager.ClearImportData());
            DataUpdated = true;
            OnDataUpdated?.Invoke();

            IniConfigService.ImportRangeIndex = defaultRangeIndex;
            IniConfigService.AllImportDone = false;
            IniConfigService.Save();

            // isFullSetup set to true is the only argument that sets this call apart from the
            // differential fetch, which uses the same range index.
            int count = await _loader.FetchDataAsync(isTestRun: false, rangeIndex: defaultRangeIndex, isFullSetup: true, ct: _importCts.Token);
            if (!_importCts.IsCancellationRequested && count > 0)
            {
                TxtProgressText.Text = "全件取込の最終反映中（画面とDB統計を更新しています）...";
                // Both flags are stored together, so UpdateUiState moves to the branch that offers
                // differential import and delete.
                IniConfigService.TestPassed = true;
                IniConfigService.AllImportDone = true;
                IniConfigService.Save();
                DataUpdated = true;
                OnDataUpdated?.Invoke();
                onUiCompleted = () =>
                {
                    string rangeLabel = "過去3年分";
                    AppendLog($"🎉 【全件取込完了】{rangeLabel} のデータ {count:N0} 件を取り込みました。");
                    PbImportProgress.Value = 100;
                    TxtProgressText.Text = $"進捗: 全件取込完了 ({rangeLabel} / {count:N0}件)";
                };
            }
            else if (!_importCts.IsCancellationRequested)
            {
                onUiCompleted = () =>
                {
                    AppendLog("⚠️ 【全件取込失敗】取り込めたデータが 0 件でした。再度「全件取込」を実行してください。");
                    PbImportProgress.Value = 0;
                    TxtProgressText.Text = "進捗: 全件取込失敗（0件）";
                };
            }
            else
            {
                // After a cancellation the parent is told again that the data changed, because the
                // database was cleared and may have received rows before the stop.
                DataUpdated = true;
                OnDataUpdated?.Invoke();
            }
        }
        catch (Exception ex)
        {
            // On an exception AllImportDone stays false from the earlier save. The full import
            // button is enabled only once TestPassed is set, so full import is offered again.
            AppendLog("❌ 全件取込エラー: " + ex.Message);
        }
        finally
        {
            PbImportProgress.IsIndeterminate = false;
            _isProcessing = false;
            _importCts?.Dispose();
            _importCts = null;
            UpdateUiState();
            onUiCompleted?.Invoke();
        }
    }

    private async void BtnDiffImport_Click(object sender, RoutedEventArgs e)
    {
        // The differential update neither clears data nor changes the stored flags.
        if (_isProcessing) return;

        if (!await CheckJvLinkReadyAsync() || _isProcessing) return;

        _isProcessing = true;
        PbImportProgress.Value = 0;
        PbImportProgress.IsIndeterminate = false;
        TxtProgressText.Text = "最新取込（差分更新）を開始しています...";
        AppendLog("【最新取込】前回以降の差分データを確認・更新します...");
        UpdateUiState();

        _importCts = new CancellationTokenSource();
        Action? onUiCompleted = null;

        try
        {
            int count = await _loader.FetchDataAsync(isTestRun: false, rangeIndex: 2, isFullSetup: false, ct: _importCts.Token);
            // Any count that isn't cancelled, including 0, is reported as completed, unlike the
            // test and full imports.
            if (!_importCts.IsCancellationRequested)
            {
                TxtProgressText.Text = "最新取込の最終反映中（画面とDB統計を更新しています）...";
                DataUpdated = true;
                OnDataUpdated?.Invoke();
                onUiCompleted = () =>
                {
                    AppendLog($"✅ 【最新取込完了】{count:N0} 件を更新しました。");
                    PbImportProgress.Value = 100;
                    TxtProgressText.Text = $"進捗: 最新取込完了 ({count:N0}件)";
                };
            }
        }
        catch (Exception ex)
        {
            AppendLog("❌ 最新取込エラー: " + ex.Message);
        }
        finally
        {
            PbImportProgress.IsIndeterminate = false;
            _isProcessing = false;
            _importCts?.Dispose();
            _importCts = null;
            UpdateUiState();
            onUiCompleted?.Invoke();
        }
    }

    private async void BtnDeleteAll_Click(object sender, RoutedEventArgs e)
    {
        if (_isProcessing) return;

        if (MessageBox.Show(
            "取込済みのレース成績・出走馬・調教データをすべて削除しますか？\n" +
            "（※「激走馬・凡走馬まとめ」やチェック項目設定は削除されません）",
            "全件削除の確認", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        // Delete creates no token source, so it can't be stopped once started.
        _isProcessing = true;
        PbImportProgress.IsIndeterminate = true;
        TxtProgressText.Text = "進捗: 全件削除中...";
        UpdateUiState();

        try
        {
            await Task.Run(() => HanseiDatabaseManager.ClearImportData());
            // Both flags are reset, so UpdateUiState goes back to offering only the test import.
            IniConfigService.TestPassed = false;
            IniConfigService.AllImportDone = false;
            IniConfigService.Save();
            DataUpdated = true;
            OnDataUpdated?.Invoke();
            AppendLog("🗑️ 全件削除完了（レース・出走馬・調教データをクリアしました）。");
            PbImportProgress.IsIndeterminate = false;
            PbImportProgress.Value = 0;
            TxtProgressText.Text = "進捗: 全件削除完了";
        }
        catch (Exception ex)
        {
            AppendLog("❌ 全件削除エラー: " + ex.Message);
        }
        finally
        {
            PbImportProgress.IsIndeterminate = false;
            _isProcessing = false;
            UpdateUiState();
        }
    }

    private void BtnCancelImport_Click(object sender, RoutedEventArgs e)
    {
        // Only the first click during a run has an effect. The button is disabled at once, and the
        // running handler sees IsCancellationRequested after the loader returns, so its finally
        // restores the UI.
        if (_importCts != null && !_importCts.IsCancellationRequested)
        {
            BtnCancelImport.IsEnabled = false;
            TxtProgressText.Text = "進捗: 停止中...";
            AppendLog("⏹ 中止リクエストを受け付けました。現在のファイル区切りで安全に停止します...");
            _importCts.Cancel();
        }
    }

    private void ChkHideStartup_Changed(object sender, RoutedEventArgs e)
    {
        // Changes raised while loading are ignored. A change made by the user is saved at once,
        // apart from the Save button.
        if (_isLoadingUi) return;
        IniConfigService.HideStartup = ChkHideStartup.IsChecked == true;
        IniConfigService.Save();
    }

    private bool HasCheckItemsChanged()
    {
        // Ordinal comparison means any edit, even a whitespace or line-ending change, enables
        // Save. Typing the text back to its loaded value disables Save again.
        return !string.Equals(TxtPaddockTagDefs.Text, _initialPaddockTagsText, StringComparison.Ordinal)
            || !string.Equals(TxtChokyoTagDefs.Text, _initialChokyoTagsText, StringComparison.Ordinal)
            || !string.Equals(TxtFreeCommentDefs.Text, _initialFreeCommentsText, StringComparison.Ordinal);
    }

    private void UpdateSaveButtonState()
    {
        BtnSave.IsEnabled = !_isProcessing && HasCheckItemsChanged();
    }

    private void CheckItems_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isLoadingUi) return;
        UpdateSaveButtonState();
    }

    private void BtnResetDefaultTags_Click(object sender, RoutedEventArgs e)
    {
        // Only the paddock and training lists are reset, and the free comments stay as they are.
        // Nothing is stored until Save.
        TxtPaddockTagDefs.Text = string.Join(Environment.NewLine, HanseiDatabaseManager.DefaultPaddockTags);
        TxtChokyoTagDefs.Text = string.Join(Environment.NewLine, HanseiDatabaseManager.DefaultChokyoTags);
        UpdateSaveButtonState();
    }

    // ---------- JV-Link ボタン ----------

    private void BtnJvDownload_Click(object sender, RoutedEventArgs e)
    {
        // The page chosen depends on the process bitness, matching the bitness-specific message
        // shown by CheckJvLinkReadyAsync.
        string downloadUrl = Environment.Is64BitProcess
            ? "https://jra-van.jp/dlb/dlrt_web_x64.html"
            : "https://jra-van.jp/dlb/#tab5";

        try
        {
            // UseShellExecute passes the address to the shell, which opens it in the default
            // browser.
            Process.Start(new ProcessStartInfo { FileName = downloadUrl, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show("ブラウザ起動に失敗しました: " + ex.Message, "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnJvLinkConfig_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // A null result means no COM class is registered under this ProgID, and the user is
            // sent to the download button.
            Type? jvType = Type.GetTypeFromProgID("JVDTLab.JVLink");
            if (jvType == null)
            {
                MessageBox.Show("JV-Link COM (JVDTLab.JVLink) が登録されていません。\n先に『① JV-Link ダウンロード』からインストールを行ってください。",
                    "未インストール", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The object is late-bound through dynamic. Method names are resolved at runtime, and
            // any failure there lands in the outer catch.
            dynamic? jvLink = Activator.CreateInstance(jvType);
            if (jvLink != null)
            {
                jvLink.JVSetUIProperties();
                // JVClose failures are swallowed, so an error after the settings dialog isn't
                // reported as a failed launch.
                try { jvLink.JVClose(); } catch { }
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("JV-Link設定画面の起動に失敗しました: " + ex.Message, "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // ---------- 設定の保存 ----------

    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        if (_isProcessing) return;

        // The tag lists are always saved, even when unchanged.
        HanseiDatabaseManager.SaveConfiguredTags(TxtPaddockTagDefs.Text, TxtChokyoTagDefs.Text);
        // Free comments are rewritten only when their text changed. The file is written once by
        // Save below.
        if (!string.Equals(TxtFreeCommentDefs.Text, _initialFreeCommentsText, StringComparison.Ordinal))
            IniConfigService.SetFreeCommentsFromEditor(TxtFreeCommentDefs.Text, saveImmediately: false);
        // HideStartup is written again and ImportRangeIndex is forced to 2 before a single Save
        // writes everything.
        IniConfigService.HideStartup = ChkHideStartup.IsChecked == true;
        IniConfigService.ImportRangeIndex = 2;
        IniConfigService.Save();

        // DialogResult true tells a ShowDialog caller that the settings were saved. Cancel reports
        // false instead.
        DialogResult = true;
        Close();
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        if (_isProcessing) return;
        DialogResult = false;
        Close();
    }

    private void ConfigWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Every close request is refused while an operation runs, so the user must stop the import
        // first.
        if (_isProcessing)
        {
            MessageBox.Show("データ取込の処理中です。先に「⏹ 中止」を押して停止してください。",
                "処理中", MessageBoxButton.OK, MessageBoxImage.Information);
            e.Cancel = true;
        }
    }
}
