/*
 * Imports records from the JV-Link COM component into the SQLite tables Races, RaceHorses and
 * ChokyoLogs. Each fetch creates the COM object on its own STA thread, runs JVInit, then opens
 * each data kind (RACE only in test runs, otherwise RACE, SLOP and WOOD) over a time window.
 * FetchDataAsync chooses the windows, either one per calendar year in setup mode or from a
 * timestamp saved per kind, and passes each one to ProcessDataspec. ProcessDataspec waits on
 * JVStatus for downloads, loops over JVRead and upserts RA, SE, HC and WC records in batched
 * transactions. While JVOpen runs, DialogAutoDismissScope confirms dialogs owned by this process,
 * and the file timestamp each kind returns is saved as the next start point.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace lanlaVik
{
    /// <summary>
    /// One loader instance carries the three progress callbacks and LogLines, so one instance
    /// should run one fetch at a time; FetchDataAsync clears LogLines when it starts.
    /// </summary>
    public class JvDataLoader
    {
        /// <summary>
        /// ProgID looked up in the registry by Type.GetTypeFromProgID; if it is not registered,
        /// both the check and the fetch stop before any COM call.
        /// </summary>
        private const string PROGID = "JVDTLab.JVLink";

        /// <summary>
        /// Depth of the widest import range; GetRangeStartDate subtracts it in years for any
        /// rangeIndex other than 0 or 1.
        /// </summary>
        public const int ImportYears = 3;

        /// <summary>
        /// Receives every message passed to Report, on the worker or STA thread that produced it,
        /// not on the caller's thread.
        /// </summary>
        public Action<string>? OnProgress;
        public Action<int, int>? OnCountProgress;
        /// <summary>
        /// Receives a percentage and a status text. Reading uses 0 to 95, the post-import steps use
        /// 96 and 98, the setup wait uses 1, and 0 marks a cancel or an error.
        /// </summary>
        public Action<double, string>? OnProgressDetail;

        /// <summary>
        /// The value passed to JVInit in both CheckRegistrationAsync and FetchDataAsync comes from
        /// here.
        /// </summary>
        public static string GetSid() => IniConfigService.GetJvInitSid();

        /// <summary>
        /// Maps rangeIndex to a start date relative to today: 0 gives one month back, 1 gives one
        /// year back, and every other value, including negative ones, gives ImportYears (3) years
        /// back.
        /// </summary>
        public static DateTime GetRangeStartDate(int rangeIndex)
        {
            return rangeIndex switch
            {
                0 => DateTime.Today.AddMonths(-1),
                1 => DateTime.Today.AddYears(-1),
                _ => DateTime.Today.AddYears(-ImportYears),
            };
        }

        /// <summary>
        /// Display labels that match GetRangeStartDate case for case, so the catch-all arm here is
        /// the three-year label.
        /// </summary>
        public static string GetRangeLabel(int rangeIndex)
        {
            return rangeIndex switch
            {
                0 => "最新１か月",
                1 => "最新１年",
                _ => "最新３年",
            };
        }

        /// <summary>
        /// Tests whether JV-Link can be created and initialised, returning JVInit's code and an
        /// empty message on a normal run. -201 with a message means the ProgID is missing or
        /// creation failed, and -1 with the exception text means anything threw.
        /// </summary>
        public Task<(int retCode, string errMsg)> CheckRegistrationAsync()
        {
            return Task.Run(() =>
            {
                // These locals are written by the STA thread and read after Join, which makes the
                // writes visible to the task thread.
                int retCode = -1;
                string errMsg = "";

                // The COM object is created and used on a dedicated STA thread, because the pool
                // thread running Task.Run is not STA.
                var thread = new Thread(() =>
                {
                    dynamic? jvLinkPre = null;
                    try
                    {
                        Type? jvType = Type.GetTypeFromProgID(PROGID);
                        if (jvType == null)
                        {
                            retCode = -201;
                            errMsg = "JV-Link COM (JVDTLab.JVLink) がインストールされていません。";
                            return;
                        }
                        jvLinkPre = Activator.CreateInstance(jvType);
                        if (jvLinkPre == null)
                        {
                            retCode = -201;
                            errMsg = "JV-Link のインスタンス生成に失敗しました。";
                            return;
                        }

                        string sid = GetSid();
                        // JVInit is called by late-bound reflection; the cast assumes the COM call
                        // returns a boxed int.
                        retCode = (int)jvLinkPre!.GetType().InvokeMember(
                            "JVInit", System.Reflection.BindingFlags.InvokeMethod,
                            null, jvLinkPre, new object[] { sid });
                    }
                    catch (Exception ex)
                    {
                        retCode = -1;
                        errMsg = ex.Message;
                    }
                    finally
                    {
                        // JVClose runs whether or not JVInit succeeded, and errors from it are
                        // swallowed so they cannot replace the result set above.
                        try
                        {
                            if (jvLinkPre != null)
                            {
                                jvLinkPre.GetType().InvokeMember(
                                    "JVClose", System.Reflection.BindingFlags.InvokeMethod,
                                    null, jvLinkPre, null);
                            }
                        }
                        catch { }
                    }
                });
                // The apartment state has to be set before Start; SetApartmentState throws once
                // the thread is running.
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                // Join blocks the pool thread until the check finishes, which is why the whole
                // body is wrapped in Task.Run.
                thread.Join();

                return (retCode, errMsg);
            });
        }
        /// <summary>
        /// While in scope, polls every 50 ms for dialog windows owned by this process and presses
        /// OK on them (or closes them), so a JVOpen call blocked on a confirmation dialog can
        /// continue. Titles that look like setup, disc, notice, consent or license prompts are left
        /// for the user.
        /// </summary>
        private class DialogAutoDismissScope : IDisposable
        {
            [DllImport("user32.dll")]
            private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

            [DllImport("user32.dll", SetLastError = true)]
            private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

            [DllImport("user32.dll", CharSet = CharSet.Auto)]
            private static extern int GetClassName(IntPtr hWnd, System.Text.StringBuilder lpClassName, int nMaxCount);

            [DllImport("user32.dll", CharSet = CharSet.Auto)]
            private static extern int GetWindowText(IntPtr hWnd, System.Text.StringBuilder lpString, int nMaxCount);

            [DllImport("user32.dll")]
            private static extern bool PostMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

            [DllImport("user32.dll")]
            private static extern IntPtr GetDlgItem(IntPtr hDlg, int nIDDlgItem);

            private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

            /// <summary>
            /// Cancelled by Dispose to stop the polling loop; the Task.Delay inside the loop also
            /// observes it.
            /// </summary>
            private readonly CancellationTokenSource _cts = new CancellationTokenSource();
            private readonly Task _task;
            /// <summary>
            /// Handles already acted on, so a dialog that is still closing after a posted message
            /// is not clicked a second time on the next 50 ms pass. Only the polling task touches
            /// this set.
            /// </summary>
            private readonly HashSet<IntPtr> _dismissedWindows = new HashSet<IntPtr>();

            /// <summary>
            /// Polling starts as soon as the object is constructed, so the using block around
            /// JVOpen is covered from its first line.
            /// </summary>
            public DialogAutoDismissScope(Action<string>? logger)
            {
                // Captured once; EnumWindows lists top-level windows of every process, and the
                // callback compares each window's owner against this id.
                uint pid = (uint)Process.GetCurrentProcess().Id;
                _task = Task.Run(async () =>
                {
                    // Returning true from the callback on every path keeps EnumWindows going
                    // through all windows, so several dialogs can be handled in one pass.
                    EnumWindowsProc callback = (hWnd, lParam) =>
                    {
                        uint windowPid;
                        GetWindowThreadProcessId(hWnd, out windowPid);

                        if (windowPid == pid)
                        {
                            var classNameBuilder = new System.Text.StringBuilder(256);
                            GetClassName(hWnd, classNameBuilder, classNameBuilder.Capacity);
                            
                            // Only windows with this exact class name are handled. Message boxes
                            // and other windows of this process are filtered out by it.
                            if (classNameBuilder.ToString() == "#32770")
                            {
                                // A handle already in the set is skipped before its title is read
                                // again.
                                if (_dismissedWindows.Contains(hWnd))
                                {
                                    return true;
                                }

                                var textBuilder = new System.Text.StringBuilder(256);
                                GetWindowText(hWnd, textBuilder, textBuilder.Capacity);
                                string winText = textBuilder.ToString();

                                // CD挿入や初期セットアップ、規約同意ダイアログは自動処理しない
                                if (winText.Contains("セットアップ") || winText.Contains("Setup") || winText.Contains("設定") ||
                                    winText.Contains("CD") || winText.Contains("DVD") || winText.Contains("ディスク") || winText.Contains("挿入") ||
                                    winText.Contains("ご注意事項") || winText.Contains("ご注意") || winText.Contains("同意") || winText.Contains("規約") ||
                                    winText.Contains("利用規約") || winText.Contains("承諾") || winText.Contains("ライセンス") || winText.Contains("License"))
                                {
                                    return true;
                                }

                                // The handle is recorded before the message is posted, and only
                                // after the exclusion check has passed, so excluded dialogs are
                                // looked at again on every pass but never clicked.
                                _dismissedWindows.Add(hWnd);

                                // IDOK = 1
                                IntPtr btnOk = GetDlgItem(hWnd, 1);
                                if (btnOk != IntPtr.Zero)
                                {
                                    // WM_COMMAND (0x0111), BN_CLICKED = 0
                                    PostMessage(hWnd, 0x0111, (IntPtr)1, btnOk);
                                }
                                else
                                {
                                    // フォールバック: WM_CLOSE (0x0010)
                                    PostMessage(hWnd, 0x0010, IntPtr.Zero, IntPtr.Zero);
                                }

                                logger?.Invoke($"[JV-Link] 確認ダイアログ「{winText}」を自動処理しました。");
                            }
                        }
                        return true;
                    };

                    // The loop runs until Dispose cancels. An exception from EnumWindows is
                    // swallowed so that one failed pass does not end polling.
                    while (!_cts.Token.IsCancellationRequested)
                    {
                        try
                        {
                            EnumWindows(callback, IntPtr.Zero);
                        }
                        catch { }

                        try
                        {
                            // A cancel during the delay throws OperationCanceledException, which
                            // breaks the loop at once instead of after the next enumeration.
                            await Task.Delay(50, _cts.Token);
                        }
                        catch (OperationCanceledException) { break; }
                    }
                });
            }

            /// <summary>
            /// Stops polling when the JVOpen call returns: it cancels, waits at most 200 ms for the
            /// loop task, then disposes the token source.
            /// </summary>
            public void Dispose()
            {
                _cts.Cancel();
                try
                {
                    // The bounded wait keeps the STA thread from hanging here; an exception or a
                    // timeout only ends the wait.
                    _task.Wait(200);
                }
                catch { }
                _cts.Dispose();
            }
        }

        /// <summary>
        /// Default fetch: no test run, rangeIndex 2 (the three-year range) and no cancellation.
        /// </summary>
        public Task<int> FetchDataAsync(bool isFullSetup = false)
        {
            return FetchDataAsync(false, 2, isFullSetup, CancellationToken.None);
        }

        /// <summary>
        /// Runs the whole import on a dedicated STA thread and returns the number of rows written.
        /// isTestRun reads only RACE from 14 days back, stops after the first file with saved rows
        /// and does not save timestamps. isFullSetup without isTestRun takes the setup path with
        /// per-year windows; otherwise each kind continues from its saved timestamp.
        /// </summary>
        public Task<int> FetchDataAsync(bool isTestRun, int rangeIndex, bool isFullSetup, CancellationToken ct)
        {
            // Cleared on the caller's thread before the task starts, so LogLines holds only this
            // run's messages.
            LogLines.Clear();
            return Task.Run(() =>
            {
                int totalProcessed = 0;
                // Set only when the STA body reaches its end without cancel or exception; it
                // controls whether the score calculation runs afterwards.
                bool staCompletedOk = false;
                // Signalled from the STA thread's finally before the COM object is released, so
                // waiting on it does not depend on the release finishing.
                using var staWorkDone = new ManualResetEventSlim(initialState: false);

                // JV-Link is created, initialised and used from this single thread, and
                // ProcessDataspec is only called from inside it, so all COM calls stay in one
                // apartment.
                var staThread = new Thread(() =>
                {
                    dynamic? jvLink = null;
                    try
                    {
                        Type? jvType = Type.GetTypeFromProgID(PROGID);
                        if (jvType == null)
                        {
                            Report("❌ JV-Link COM (JVDTLab.JVLink) が登録されていません。");
                            return;
                        }
                        jvLink = Activator.CreateInstance(jvType);
                        if (jvLink == null)
                        {
                            Report("❌ JV-Link のインスタンス生成に失敗しました。");
                            return;
                        }

                        string sid = GetSid();
                        int retCode = (int)jvLink.GetType().InvokeMember(
                            "JVInit", System.Reflection.BindingFlags.InvokeMethod,
                            null, jvLink, new object[] { sid });

                        // Any non-zero JVInit result ends the fetch with a report; staCompletedOk
                        // stays false, so no scores are calculated.
                        if (retCode != 0)
                        {
                            Report($"❌ JVInit 失敗: エラーコード {retCode}");
                            return;
                        }

                        Report($"✅ JV-Link 認証成功 (SID: {IniConfigService.GetActiveSoftwareId()})。");

                        // Collection expressions; a test run reads only race data.
                        string[] dataspecs = isTestRun
                            ? ["RACE"]
                            : ["RACE", "SLOP", "WOOD"];

                        // Setup path. A first JVOpen on DIFN with option 3 brings up the setup
                        // dialog for the user. Each year window is then read with option 4,
                        // falling back to option 1 if JV-Link rejects it.
                        if (isFullSetup && !isTestRun)
                        {
                            Report("ℹ️ JRA-VAN セットアップダイアログが開いたら「OK」を押してください...");
                            OnProgressDetail?.Invoke(1, "セットアップダイアログの「OK」待ち...");

                            // Arguments 3 to 5 are marked by-ref so JVOpen can write its counts
                            // and timestamp back into this array; they are not read here.
                            object[] setupOpenArgs = ["DIFN", "19860101000000", 3, 0, 0, ""];
                            var setupModifier = new ParameterModifier(6);
                            setupModifier[3] = true;
                            setupModifier[4] = true;
                            setupModifier[5] = true;

                            // JVOpen runs without DialogAutoDismissScope here, so the setup dialog
                            // stays open until the user answers it.
                            int setupRet = (int)jvLink.GetType().InvokeMember(
                                "JVOpen", System.Reflection.BindingFlags.InvokeMethod,
                                null, jvLink, setupOpenArgs, new[] { setupModifier }, null, null);

                            // Close opened setup dataspec
                            try { jvLink.GetType().InvokeMember("JVClose", System.Reflection.BindingFlags.InvokeMethod, null, jvLink, null); } catch { }

                            // Negative results other than -1 are treated as the user cancelling
                            // and end the fetch. -1 and any non-negative result continue with the
                            // range downloads.
                            if (setupRet < 0 && setupRet != -1)
                            {
                                Report($"⏹ セットアップダイアログがキャンセルされました (コード: {setupRet})。");
                                OnProgressDetail?.Invoke(0, "進捗: 中止しました");
                                return;
                            }

                            // startFrom is the range start as yyyyMMdd; it becomes the
                            // minimum-date filter for every year window, which drops older records
                            // from the first year.
                            DateTime mainStart = GetRangeStartDate(rangeIndex);
                            string startFrom = mainStart.ToString("yyyyMMdd");
                            var ranges = new List<string>();
                            // For the one-month range a single window from the start date to
                            // midnight tomorrow is used. Otherwise one window per calendar year is
                            // built, for example two windows for rangeIndex 1 (last year and this
                            // year) and four for the three-year range.
                            if (rangeIndex == 0)
                            {
                                ranges.Add($"{startFrom}000000-{DateTime.Today.AddDays(1):yyyyMMdd}000000");
                            }
                            else
                            {
                                // Each window is 'Y0101000000-(Y+1)0101000000', running from New
                                // Year to New Year in the yyyyMMddHHmmss form JVOpen receives.
                                for (int y = mainStart.Year; y <= DateTime.Today.Year; y++)
                                {
                                    ranges.Add($"{y}0101000000-{y + 1}0101000000");
                                }
                            }

                            // Steps count window by kind pairs, for example 4 windows times 3
                            // kinds gives 12, and ProcessDataspec spreads the 0 to 95 percent bar
                            // over them.
                            int totalSteps = ranges.Count * dataspecs.Length;
                            int currentStep = 0;
                            bool earlyExit = false;

                            foreach (var curRange in ranges)
                            {
                                if (ct.IsCancellationRequested) break;

                                for (int i = 0; i < dataspecs.Length; i++)
                                {
                                    if (ct.IsCancellationRequested) break;

                                    currentStep++;
                                    string spec = dataspecs[i];
                                    string lastFileTimestamp = "";
                                    bool usedFallback;

                                    // Option 4 asks for setup data; usedFallback comes back true
                                    // when ProcessDataspec had to retry this window with option 1.
                                    int recordsProcessed = ProcessDataspec(jvLink, currentStep, totalSteps, spec, curRange, startFrom, 4, isTestRun, isFullSetup, ct, out lastFileTimestamp, out usedFallback);
                                    totalProcessed += recordsProcessed;

                                    // The timestamp is saved after every window, so a later window
                                    // overwrites an earlier one and the last one read wins. A
                                    // cancel leaves the stored value untouched.
                                    if (!ct.IsCancellationRequested && !string.IsNullOrEmpty(lastFileTimestamp))
                                    {
                                        HanseiDatabaseManager.SetSetting($"LastTimestamp_{spec}", lastFileTimestamp);
                                    }

                                    // After a fallback the remaining kinds are each read once with
                                    // option 1 from startFrom, and the remaining year windows are
                                    // skipped.
                                    if (usedFallback)
                                    {
                                        // セットアップ取得が拒否されたため、残りのデータ種別は通常モードで取得して終了
                                        for (int j = i + 1; j < dataspecs.Length && !ct.IsCancellationRequested; j++)
                                        {
                                            string restSpec = dataspecs[j];
                                            string restTimestamp = "";
                                            bool restFallback;
                                            // These calls count steps against dataspecs.Length
                                            // instead of totalSteps, so the progress bar restarts
                                            // its scale for them.
                                            int restRecords = ProcessDataspec(jvLink, j + 1, dataspecs.Length, restSpec, startFrom + "000000", startFrom, 1, isTestRun, isFullSetup, ct, out restTimestamp, out restFallback);
                                            totalProcessed += restRecords;

                                            if (!ct.IsCancellationRequested && !string.IsNullOrEmpty(restTimestamp))
                                            {
                                                HanseiDatabaseManager.SetSetting($"LastTimestamp_{restSpec}", restTimestamp);
                                            }
                                        }
                                        earlyExit = true;
                                        break;
                                    }
                                }

                                if (earlyExit) break;
                            }
                        }
                        else
                        {
                            // Normal path: each kind starts from its own saved LastTimestamp_
                            // setting and is read with option 1.
                            for (int i = 0; i < dataspecs.Length; i++)
                            {
                                if (ct.IsCancellationRequested) break;

                                string spec = dataspecs[i];
                                string settingKey = $"LastTimestamp_{spec}";
                                string savedTimestamp = HanseiDatabaseManager.GetSetting(settingKey, "");
                                string fromTimestamp;
                                int option = 1;

                                // A test run always looks back 14 days and ignores the saved
                                // timestamp.
                                if (isTestRun)
                                {
                                    fromTimestamp = DateTime.Today.AddDays(-14).ToString("yyyyMMdd000000");
                                }
                                else if (isFullSetup || string.IsNullOrEmpty(savedTimestamp))
                                {
                                    fromTimestamp = GetRangeStartDate(rangeIndex).ToString("yyyyMMdd000000");
                                }
                                else
                                {
                                    // The saved start is moved back to 14 days ago when it is more
                                    // recent, so the last two weeks are read again on every run. A
                                    // timestamp from 3 days ago therefore becomes 14 days ago,
                                    // while one from 30 days ago stays as it is. The upserts make
                                    // the re-read rows overwrite the existing ones.
                                    fromTimestamp = savedTimestamp;
                                    string twoWeeksAgo = DateTime.Today.AddDays(-14).ToString("yyyyMMdd000000");
                                    // Both strings are fixed-length digit timestamps, so comparing
                                    // them as strings orders them as dates.
                                    if (string.Compare(twoWeeksAgo, fromTimestamp) < 0)
                                    {
                                        fromTimestamp = twoWeeksAgo;
                                    }
                                }

                                // The first eight characters (yyyyMMdd) become the per-file and
                                // per-record date filter; a shorter value turns filtering off.
                                string filterMinDate = fromTimestamp.Length >= 8 ? fromTimestamp.Substring(0, 8) : "";
                                string lastFileTimestamp = "";
                                bool usedFallback;

                                int recordsProcessed = ProcessDataspec(jvLink, i + 1, dataspecs.Length, spec, fromTimestamp, filterMinDate, option, isTestRun, isFullSetup, ct, out lastFileTimestamp, out usedFallback);
                                totalProcessed += recordsProcessed;

                                // Stored only when reading was not cancelled, was not a test run
                                // and a timestamp came back (none after a broken-off read).
                                if (!ct.IsCancellationRequested && !isTestRun && !string.IsNullOrEmpty(lastFileTimestamp))
                                {
                                    HanseiDatabaseManager.SetSetting(settingKey, lastFileTimestamp);
                                }
                            }
                        }

                        // Cancellation is checked once more after the loops, so a cancel between
                        // kinds still reports the stop and leaves staCompletedOk false.
                        if (ct.IsCancellationRequested)
                        {
                            Report("⏹ データ取込を中止しました。");
                            OnProgressDetail?.Invoke(0, "進捗: 中止しました");
                            return;
                        }

                        // This point is reached only without an exception, JVInit error, setup
                        // cancel or token cancel.
                        staCompletedOk = true;
                    }
                    catch (Exception ex)
                    {
                        Report($"❌ データ取得エラー: {ex.Message}");
                        OnProgressDetail?.Invoke(0, $"エラー: {ex.Message}");
                    }
                    finally
                    {
                        // Release happens after the signal; the outer Join(3000) gives it up to
                        // three seconds before the task goes on.
                        staWorkDone.Set();
                        // COM オブジェクトを確実に解放する
                        if (jvLink != null && System.Runtime.InteropServices.Marshal.IsComObject(jvLink))
                        {
                            try
                            {
                                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(jvLink);
                            }
                            catch { }
                        }
                    }
                });
                // As a background thread it cannot keep the process alive if the release in
                // finally hangs past the Join timeout.
                staThread.IsBackground = true;
                staThread.SetApartmentState(ApartmentState.STA);
                staThread.Start();

                // Waiting on the event, not on Join alone, lets the task continue as soon as the
                // work is done, even if the COM release is slow.
                staWorkDone.Wait();
                staThread.Join(3000); // give it a chance to exit cleanly

                // Scores are calculated only after a complete, uncancelled run, and this runs on
                // the pool thread after the STA thread has finished with JV-Link.
                if (staCompletedOk && !ct.IsCancellationRequested)
                {
                    OnProgressDetail?.Invoke(96, "📊 レース内パフォーマンス偏差値を計算中...");
                    if (!isTestRun) Report("📊 レース内パフォーマンス偏差値を自動計算中...");
                    HanseiDatabaseManager.CalculateRaceDevScores();
                    OnProgressDetail?.Invoke(98, "最終処理中（画面とDB統計を更新しています）...");

                    if (!isTestRun)
                        Report($"🎉 データ取り込みと偏差値計算が完了しました！ (合計: {totalProcessed:N0} 件)");
                }

                return totalProcessed;
            });
        }

        /// <summary>
        /// Opens one data kind over one window, waits for its download, reads every record and
        /// upserts it, then closes JV-Link in every path that returns. It returns the number of
        /// rows written, or after an exception only the rows already committed. lastFileTimestamp
        /// is the timestamp JVOpen reported, cleared when reading was cut short; usedFallback is
        /// set when option 4 was rejected and option 1 was used instead.
        /// </summary>
        private int ProcessDataspec(
            dynamic jvLink,
            int specNo,
            int totalSpecs,
            string dataspec,
            string fromDate,
            string filterMinDate,
            int option,
            bool isTestRun,
            bool isFullSetup,
            CancellationToken ct,
            out string lastFileTimestamp,
            out bool usedFallback)
        {
            int parsedRecords = 0;
            int committedRecords = 0;
            lastFileTimestamp = "";
            usedFallback = false;

            try
            {
                // A range such as 'A-B' passes unchanged. A plain date has slashes removed and is
                // padded with zeros to 14 characters, so 'yyyyMMdd' becomes 'yyyyMMdd000000'.
                string normalizedTs = fromDate.Contains('-') ? fromDate : fromDate.Replace("-", "").Replace("/", "").PadRight(14, '0');
                string topLabel = dataspec switch
                {
                    "RACE" => "レース成績",
                    "SLOP" => "坂路調教",
                    "WOOD" => "ウッド調教",
                    _ => dataspec
                };

                if (!isTestRun) Report($"📥 [{specNo}/{totalSpecs}] {topLabel} ({dataspec}) を確認中 ({normalizedTs})...");
                // The bar starts each kind at its share of 95, for example kind 2 of 3 starts at
                // (2-1)/3*95 ≈ 31.7.
                OnProgressDetail?.Invoke((specNo - 1.0) / totalSpecs * 95.0, isTestRun ? $"テスト取込: {topLabel} を確認中..." : $"[{specNo}/{totalSpecs}] {topLabel} を確認中...");

                // The last three arguments are placeholders that JVOpen fills in through the
                // by-ref modifier: the number of files to read, the number to download, and the
                // last file timestamp.
                object[] openArgs = [dataspec, normalizedTs, option, 0, 0, ""];
                var modifier = new ParameterModifier(6);
                modifier[3] = true;
                modifier[4] = true;
                modifier[5] = true;

                int retCode;
                // Dialogs that JVOpen raises while it blocks this thread are confirmed by the
                // scope's polling task; the scope ends as soon as JVOpen returns.
                using (var dialogScope = new DialogAutoDismissScope(msg => { if (!isTestRun) Report(msg); }))
                {
                    retCode = (int)jvLink.GetType().InvokeMember(
                        "JVOpen", System.Reflection.BindingFlags.InvokeMethod,
                        null, jvLink, openArgs, new[] { modifier }, null, null);
                }

                // option=4 (セットアップ) が JV-Link側に拒否された場合（NOT_COMPLETED等）、option=1（通常データ更新）で確実にフォールバック
                if (retCode < 0 && option == 4)
                {
                    usedFallback = true;
                    Report($"⚠️ {topLabel} セットアップ取得(option=4)が拒否されました(戻り値 {retCode})。通常モード(option=1)で再試行します。");
                    
                    // 前回のセットアップオープンハンドラを確実にクローズ
                    try
                    {
                        jvLink.GetType().InvokeMember("JVClose", System.Reflection.BindingFlags.InvokeMethod, null, jvLink, null);
                    }
                    catch { }

                    // The retry uses the same modifier, so the new array's last three slots are
                    // also written back.
                    option = 1; // 通常モードに切り替え
                    
                    // 期間指定の開始側のみを使用する
                    normalizedTs = normalizedTs.Split('-')[0];

                    openArgs = [dataspec, normalizedTs, option, 0, 0, ""];

                    using (var dialogScope = new DialogAutoDismissScope(msg => { if (!isTestRun) Report(msg); }))
                    {
                        retCode = (int)jvLink.GetType().InvokeMember(
                            "JVOpen", System.Reflection.BindingFlags.InvokeMethod,
                            null, jvLink, openArgs, new[] { modifier }, null, null);
                    }
                }

                // These slots hold what JVOpen wrote back, from whichever call ran last, the retry
                // if there was one.
                int totalFilesToRead = (int)openArgs[3];
                int downloadCount = (int)openArgs[4];
                // The timestamp may come back padded with NUL characters, which are trimmed. It is
                // set before the result check, so the early returns below also hand it to the
                // caller.
                lastFileTimestamp = ((string)openArgs[5] ?? "").Trim('\0').Trim();

                if (!isTestRun) Report($"ℹ️ {topLabel} JVOpen戻り値: {retCode} (読込対象: {totalFilesToRead}件, ダウンロード: {downloadCount}件)");

                // Any non-zero result, including positive ones, is treated as "nothing to read".
                // JV-Link is closed here, so the next data type can be opened.
                if (retCode != 0)
                {
                    if (!isTestRun) Report($"ℹ️ {topLabel} 戻り値: {retCode} (更新対象なし)");
                    try { jvLink.GetType().InvokeMember("JVClose", System.Reflection.BindingFlags.InvokeMethod, null, jvLink, null); } catch { }
                    return 0;
                }

                // The wait runs only when JVOpen reported files to download; with none, reading
                // starts at once.
                if (downloadCount > 0)
                {
                    // ── JVStatus でダウンロード完了を待つ ──
                    Report($"📦 {topLabel} JRA-VANサーバーからダウンロード中... (0/{downloadCount:N0} ファイル)");
                    var sw = Stopwatch.StartNew();
                    int prevStatus = -1;
                    var stallTimer = Stopwatch.StartNew();
                    var logTimer = Stopwatch.StartNew(); // 報告ログ間引き用

                    // 初回セットアップ (option=4) 時、JRAの撒布サーバは低速なためタイムアウトを緩和し
                    // 撒布ダウンロードの進捗が続く限りDLループを延命し続ける
                    double stallTimeoutSec = (isFullSetup || option == 4) ? 300.0 : 30.0;
                    // With setup (isFullSetup or option 4) there is no overall limit, only the 300
                    // s stall limit. A normal update gives up after 120 s overall or 30 s without
                    // progress.
                    double downloadTimeoutSec = (isFullSetup || option == 4) ? double.MaxValue : 120.0;

                    // Each pass polls JVStatus, which returns the number of files downloaded so
                    // far.
                    while (!ct.IsCancellationRequested)
                    {
                        int statusResult = (int)jvLink.GetType().InvokeMember(
                            "JVStatus", System.Reflection.BindingFlags.InvokeMethod,
                            null, jvLink, null);

                        // The wait ends when the count reaches downloadCount or JVStatus reports a
                        // negative error.
                        if (statusResult >= downloadCount || statusResult < 0) break;

                        // Progress is published only when the count changes, and each change also
                        // resets the stall timer.
                        if (statusResult != prevStatus)
                        {
                            prevStatus = statusResult;
                            stallTimer.Restart();

                            int pct = statusResult * 100 / downloadCount;
                            // Downloading takes the first half of a kind's share. Kind 1 of 3 with
                            // 50 of 100 files gives (0 + 0.5*50/100)/3*95 ≈ 7.9.
                            double downloadProgress = (specNo - 1.0 + 0.5 * statusResult / downloadCount) / totalSpecs * 95.0;
                            OnProgressDetail?.Invoke(downloadProgress, $"[{specNo}/{totalSpecs}] {topLabel} DL中 {statusResult:N0}/{downloadCount:N0} ({pct}%) 経過 {sw.Elapsed:mm\\:ss}");

                            // Log lines are limited to one per 10 s, and only on passes where the
                            // count changed.
                            if (logTimer.Elapsed.TotalSeconds >= 10)
                            {
                                logTimer.Restart();
                                Report($"⏳ {topLabel} ダウンロード中... {statusResult:N0}/{downloadCount:N0} ファイル ({pct}%)");
                            }
                        }

                        // A stall is measured from the last change of the count, or from the start
                        // of the wait if it has not changed yet.
                        if (stallTimer.Elapsed.TotalSeconds > stallTimeoutSec) break;
                        if (sw.Elapsed.TotalSeconds > downloadTimeoutSec) break;

                        Thread.Sleep(300);
                    }
                    if (!ct.IsCancellationRequested)
                        Report($"✅ {topLabel} ダウンロード完了 (所要 {sw.Elapsed:mm\\:ss})");
                }

                // Reading starts even if the wait above ended on a timeout or an error. The -3
                // handling in the read loop covers files that are still arriving.
                // With zero files, JV-Link is closed here, because the close at the end of reading
                // is never reached.
                if (totalFilesToRead == 0)
                {
                    // 読込対象なし。JV-Link を閉じて終了
                    try { jvLink.GetType().InvokeMember("JVClose", System.Reflection.BindingFlags.InvokeMethod, null, jvLink, null); } catch { }
                    Report($"ℹ️ {topLabel}: 読込対象ファイル 0 件");
                    return 0;
                }

                if (!isTestRun) Report($"📦 {topLabel} 読込中 (総ファイル数: {totalFilesToRead})...");

                // A connection is opened for each ProcessDataspec call and closed when the call
                // finishes; the three prepared commands share it.
                using (var conn = new SqliteConnection(HanseiDatabaseManager.ConnectionString))
                {
                    conn.Open();

                    // ── DB書き込み高速化: WAL / 同期OFF / キャッシュ拡大 ──
                    using (var pragmaCmd = conn.CreateCommand())
                    {
                        // WAL journal, no fsync, a cache of about 100,000 KiB (negative cache_size
                        // is read as KiB) and temp tables in memory, all set on this connection
                        // only. synchronous is set back to NORMAL after a normal finish.
                        pragmaCmd.CommandText = "PRAGMA journal_mode = WAL; PRAGMA synchronous = OFF; PRAGMA cache_size = -100000; PRAGMA temp_store = MEMORY;";
                        pragmaCmd.ExecuteNonQuery();
                    }

                    // tx is replaced at every flush, so it is a plain variable disposed by hand,
                    // not a using.
                    var tx = conn.BeginTransaction();

                    using (var cmdRace = conn.CreateCommand())
                    {
                        cmdRace.Transaction = tx;
                        // Upsert keyed on RaceKey. On conflict RaceDate, the course code and name,
                        // RaceNum and Grade keep their first values, and a blank BabaJotai does
                        // not overwrite a stored one.
                        cmdRace.CommandText = @"
                    INSERT INTO Races (RaceKey, RaceDate, KeibajoCode, KeibajoName, RaceNum, RaceName, Kyori, TrackCode, ShibaDa, BabaJotai, Grade)
                    VALUES (@RaceKey, @RaceDate, @KeibajoCode, @KeibajoName, @RaceNum, @RaceName, @Kyori, @TrackCode, @ShibaDa, @BabaJotai, @Grade)
                    ON CONFLICT(RaceKey) DO UPDATE SET
                        RaceName = excluded.RaceName,
                        Kyori = excluded.Kyori,
                        TrackCode = excluded.TrackCode,
                        ShibaDa = excluded.ShibaDa,
                        BabaJotai = CASE WHEN excluded.BabaJotai <> '' THEN excluded.BabaJotai ELSE Races.BabaJotai END;
                ";
                        var pRaceKey = cmdRace.Parameters.Add("@RaceKey", SqliteType.Text);
                        var pRaceDate = cmdRace.Parameters.Add("@RaceDate", SqliteType.Text);
                        var pKeibajoCode = cmdRace.Parameters.Add("@KeibajoCode", SqliteType.Text);
                        var pKeibajoName = cmdRace.Parameters.Add("@KeibajoName", SqliteType.Text);
                        var pRaceNum = cmdRace.Parameters.Add("@RaceNum", SqliteType.Integer);
                        var pRaceName = cmdRace.Parameters.Add("@RaceName", SqliteType.Text);
                        var pKyori = cmdRace.Parameters.Add("@Kyori", SqliteType.Integer);
                        var pTrackCode = cmdRace.Parameters.Add("@TrackCode", SqliteType.Text);
                        var pShibaDa = cmdRace.Parameters.Add("@ShibaDa", SqliteType.Text);
                        var pBabaJotai = cmdRace.Parameters.Add("@BabaJotai", SqliteType.Text);
                        var pGrade = cmdRace.Parameters.Add("@Grade", SqliteType.Text);

                        using (var cmdHorse = conn.CreateCommand())
                        {
                            cmdHorse.Transaction = tx;
                            // Upsert keyed on RaceKey and KettoNum. New rows get DevScore 50.0 and
                            // zero ranks and flags; the update list leaves those columns out, so
                            // an import does not overwrite them.
                            cmdHorse.CommandText = @"
                    INSERT INTO RaceHorses (
                        RaceKey, HorseNum, WakuNum, KettoNum, HorseName, KishuName, Futan,
                        Bataiju, Zougen, KakuteiChakujun, TimeStr, TimeSec, TimeDiff, Ninki,
                        TanshoOdds, Kohan3F, CornerPass, DevScore, DevRank, IsGoodRun, IsBadRun
                    ) VALUES (
                        @RaceKey, @HorseNum, @WakuNum, @KettoNum, @HorseName, @KishuName, @Futan,
                        @Bataiju, @Zougen, @KakuteiChakujun, @TimeStr, @TimeSec, @TimeDiff, @Ninki,
                        @TanshoOdds, @Kohan3F, @CornerPass, 50.0, 0, 0, 0
                    )
                    ON CONFLICT(RaceKey, KettoNum) DO UPDATE SET
                        HorseNum = excluded.HorseNum,
                        WakuNum = excluded.WakuNum,
                        HorseName = excluded.HorseName,
                        KishuName = excluded.KishuName,
                        Futan = excluded.Futan,
                        Bataiju = excluded.Bataiju,
                        Zougen = excluded.Zougen,
                        KakuteiChakujun = excluded.KakuteiChakujun,
                        TimeStr = excluded.TimeStr,
                        TimeSec = excluded.TimeSec,
                        TimeDiff = excluded.TimeDiff,
                        Ninki = excluded.Ninki,
                        TanshoOdds = excluded.TanshoOdds,
                        Kohan3F = excluded.Kohan3F,
                        CornerPass = excluded.CornerPass;
                ";
                            var pHRaceKey = cmdHorse.Parameters.Add("@RaceKey", SqliteType.Text);
                            var pHorseNum = cmdHorse.Parameters.Add("@HorseNum", SqliteType.Integer);
                            var pWakuNum = cmdHorse.Parameters.Add("@WakuNum", SqliteType.Integer);
                            var pKettoNum = cmdHorse.Parameters.Add("@KettoNum", SqliteType.Text);
                            var pHorseName = cmdHorse.Parameters.Add("@HorseName", SqliteType.Text);
                            var pKishuName = cmdHorse.Parameters.Add("@KishuName", SqliteType.Text);
                            var pFutan = cmdHorse.Parameters.Add("@Futan", SqliteType.Real);
                            var pBataiju = cmdHorse.Parameters.Add("@Bataiju", SqliteType.Real);
                            var pZougen = cmdHorse.Parameters.Add("@Zougen", SqliteType.Real);
                            var pKakutei = cmdHorse.Parameters.Add("@KakuteiChakujun", SqliteType.Integer);
                            var pTimeStr = cmdHorse.Parameters.Add("@TimeStr", SqliteType.Text);
                            var pTimeSec = cmdHorse.Parameters.Add("@TimeSec", SqliteType.Real);
                            var pTimeDiff = cmdHorse.Parameters.Add("@TimeDiff", SqliteType.Real);
                            var pNinki = cmdHorse.Parameters.Add("@Ninki", SqliteType.Integer);
                            var pTanshoOdds = cmdHorse.Parameters.Add("@TanshoOdds", SqliteType.Real);
                            var pKohan3F = cmdHorse.Parameters.Add("@Kohan3F", SqliteType.Real);
                            var pCornerPass = cmdHorse.Parameters.Add("@CornerPass", SqliteType.Text);

                            using (var cmdChokyo = conn.CreateCommand())
                            {
                                cmdChokyo.Transaction = tx;
                                // Upsert keyed on KettoNum, ChokyoDate and CourseDetail.
                                // CourseType, RaceDate and ChokyoMovieKey keep the values from the
                                // first insert.
                                cmdChokyo.CommandText = @"
                    INSERT INTO ChokyoLogs (
                        KettoNum, ChokyoDate, RaceDate, CourseType, CourseDetail, Intensity,
                        F4, F3, F2, F1, Lap4_3, Lap3_2, Lap2_1, IsAccelerating, ChokyoMovieKey
                    ) VALUES (
                        @KettoNum, @ChokyoDate, @RaceDate, @CourseType, @CourseDetail, @Intensity,
                        @F4, @F3, @F2, @F1, @Lap4_3, @Lap3_2, @Lap2_1, @IsAccelerating, @ChokyoMovieKey
                    )
                    ON CONFLICT(KettoNum, ChokyoDate, CourseDetail) DO UPDATE SET
                        Intensity = excluded.Intensity,
                        F4 = excluded.F4,
                        F3 = excluded.F3,
                        F2 = excluded.F2,
                        F1 = excluded.F1,
                        Lap4_3 = excluded.Lap4_3,
                        Lap3_2 = excluded.Lap3_2,
                        Lap2_1 = excluded.Lap2_1,
                        IsAccelerating = excluded.IsAccelerating;
                ";
                                var pCKettoNum = cmdChokyo.Parameters.Add("@KettoNum", SqliteType.Text);
                                var pChokyoDate = cmdChokyo.Parameters.Add("@ChokyoDate", SqliteType.Text);
                                var pCRaceDate = cmdChokyo.Parameters.Add("@RaceDate", SqliteType.Text);
                                var pCourseType = cmdChokyo.Parameters.Add("@CourseType", SqliteType.Text);
                                var pCourseDetail = cmdChokyo.Parameters.Add("@CourseDetail", SqliteType.Text);
                                var pIntensity = cmdChokyo.Parameters.Add("@Intensity", SqliteType.Text);
                                var pF4 = cmdChokyo.Parameters.Add("@F4", SqliteType.Real);
                                var pF3 = cmdChokyo.Parameters.Add("@F3", SqliteType.Real);
                                var pF2 = cmdChokyo.Parameters.Add("@F2", SqliteType.Real);
                                var pF1 = cmdChokyo.Parameters.Add("@F1", SqliteType.Real);
                                var pLap4_3 = cmdChokyo.Parameters.Add("@Lap4_3", SqliteType.Real);
                                var pLap3_2 = cmdChokyo.Parameters.Add("@Lap3_2", SqliteType.Real);
                                var pLap2_1 = cmdChokyo.Parameters.Add("@Lap2_1", SqliteType.Real);
                                var pIsAcc = cmdChokyo.Parameters.Add("@IsAccelerating", SqliteType.Integer);
                                var pKey = cmdChokyo.Parameters.Add("@ChokyoMovieKey", SqliteType.Text);

                                // トランザクション切替時に全コマンドの Transaction を同期する
                                void SyncTransactions(SqliteTransaction newTrans)
                                {
                                    cmdRace.Transaction = newTrans;
                                    cmdHorse.Transaction = newTrans;
                                    cmdChokyo.Transaction = newTrans;
                                }

                                // ステートメントを事前コンパイルして SQLite ネイティブ実行計画をループ外で一度だけビルド
                                try { cmdRace.Prepare(); cmdHorse.Prepare(); cmdChokyo.Prepare(); } catch { }

                                // 取込対象の最小日付フィルター (yyyyMMdd)
                                string filterDateStr = !string.IsNullOrEmpty(filterMinDate)
                                    ? filterMinDate
                                    : (fromDate.Length >= 8 ? fromDate.Substring(0, 8) : "");

                                // procCount counts records of at least two characters that pass
                                // the filters, whatever their type; parsedRecords counts rows
                                // actually written; lastFlushCount is procCount at the last
                                // commit; totalRead counts file ends.
                                int procCount = 0;
                                int lastFlushCount = 0;
                                int totalRead = 0;
                                int readErrorCount = 0;

                                // The type is fetched once for the hot JVRead call; the other
                                // calls in the loop fetch it each time.
                                Type jvLinkType = jvLink.GetType();
                                // Buffer of 200,001 NULs with 200,000 passed as its size; JVRead
                                // is expected to return the record through this by-ref slot.
                                string rawData = new string('\0', 200001);
                                string fileName = new string('\0', 256);
                                object[] jvReadArgs = [rawData, 200000, fileName];
                                var jvReadModifiers = new[] { new ParameterModifier(3) { [0] = true, [1] = true, [2] = true } };

                                while (!ct.IsCancellationRequested)
                                {
                                    // The by-ref call replaces the array slots with the returned
                                    // strings, so the buffer, size and name are reset before every
                                    // read.
                                    jvReadArgs[0] = rawData;
                                    jvReadArgs[1] = 200000;
                                    jvReadArgs[2] = fileName;

                                    int res = (int)jvLinkType.InvokeMember(
                                        "JVRead", System.Reflection.BindingFlags.InvokeMethod,
                                        null, jvLink, jvReadArgs, jvReadModifiers, null, null);

                                    // res is the record length when positive, or a status code
                                    // when zero or negative; the checks below handle each case in
                                    // turn.
                                    string recordText = (string)jvReadArgs[0];
                                    string currentFileName = (string)jvReadArgs[2];

                                    // 0 ends the loop normally and leaves lastFileTimestamp as
                                    // JVOpen reported it.
                                    if (res == 0) break; // 全件消費済
                                    if (res == -3) // ダウンロード中
                                    {
                                        Thread.Sleep(50);
                                        continue;
                                    }

                                    if (res == -1) // ファイル切り替わり
                                    {
                                        // A test run commits at every file end; a normal run
                                        // commits here only when at least 20,000 records have
                                        // passed since the last flush.
                                        totalRead++;
                                        // ── 途中フラッシュ: 20,000レコードごとにコミット＆カーソルリセット ──
                                        if (isTestRun || (procCount - lastFlushCount) >= 20000)
                                        {
                                            tx.Commit();
                                            committedRecords = parsedRecords;
                                            tx.Dispose();
                                            tx = conn.BeginTransaction();
                                            SyncTransactions(tx);
                                            lastFlushCount = procCount;
                                        }
                                        // readPct is the plain file share, used only in the label;
                                        // calcProg adds the download half when there was one. Kind
                                        // 1 of 3 with a download and 10 of 20 files read gives (0
                                        // + 0.5 + 0.5*10/20)/3*95 = 23.75.
                                        int readPct = totalFilesToRead > 0 ? (totalRead * 100 / totalFilesToRead) : 0;
                                        double downloadWeight = downloadCount > 0 ? 0.5 : 0;
                                        double fileReadWeight = 1.0 - downloadWeight;
                                        double calcProg = (specNo - 1.0 + downloadWeight + fileReadWeight * totalRead / Math.Max(1, totalFilesToRead)) / totalSpecs * 95.0;
                                        OnProgressDetail?.Invoke(calcProg,
                                            isTestRun ? $"テスト取込中... 保存済 {parsedRecords:N0}件"
                                                      : $"[{specNo}/{totalSpecs}] {topLabel} 読込 {totalRead:N0}/{totalFilesToRead:N0} ({readPct}%) 保存済 {parsedRecords:N0}件");
                                        // A test run stops at the first file end after at least
                                        // one row was saved.
                                        if (isTestRun && parsedRecords > 0) break;
                                        continue;
                                    }

                                    // These two codes skip the current file with JVSkip and read
                                    // on; each one is counted toward the limit of 50.
                                    if (res == -402 || res == -403)
                                    {
                                        readErrorCount++;
                                        Report($"⚠️ 読込エラー {res} ({currentFileName.Trim()}) → このファイルをスキップして続行します");
                                        // ストリームが途中のファイルはスキップ（hang防止）
                                        try
                                        {
                                            jvLink.GetType().InvokeMember(
                                                "JVSkip", System.Reflection.BindingFlags.InvokeMethod,
                                                null, jvLink, null);
                                        }
                                        catch { }
                                        // Above 50 skipped files the loop stops and clears the
                                        // timestamp, so the next run starts again from the old
                                        // point.
                                        if (readErrorCount > 50)
                                        {
                                            lastFileTimestamp = ""; // 読み残しがあるため次回開始TSは保存させない
                                            break; // 50件超は安全に中断
                                        }
                                        continue;
                                    }

                                    // Any other negative code ends reading for this kind and
                                    // clears the timestamp for the same reason.
                                    if (res < 0)
                                    {
                                        Report($"⚠️ JVRead エラー {res} で {topLabel} の読込を終了します");
                                        lastFileTimestamp = "";
                                        break;
                                    }

                                    // A file whose name holds a date earlier than the filter is
                                    // skipped whole. A name without a recognisable date is read,
                                    // and its records face the per-record checks below.
                                    if (!string.IsNullOrEmpty(filterDateStr))
                                    {
                                        string fileDateStr = ParseDateFromFileName(currentFileName);
                                        if (!string.IsNullOrEmpty(fileDateStr) && string.Compare(fileDateStr, filterDateStr) < 0)
                                        {
                                            try
                                            {
                                                jvLink.GetType().InvokeMember(
                                                    "JVSkip", System.Reflection.BindingFlags.InvokeMethod,
                                                    null, jvLink, null);
                                            }
                                            catch { }
                                            continue; // ファイル内容・ParseRace を一切スキップ!
                                        }
                                    }

                                    // NULs at both ends are removed, and the text is cut to res
                                    // characters when it is at least that long. The first two
                                    // characters pick the record type; records shorter than two
                                    // characters are dropped without being counted.
                                    if (!string.IsNullOrEmpty(recordText))
                                    {
                                        recordText = recordText.TrimStart('\0');
                                        string content = recordText.Length >= res ? recordText.Substring(0, res) : recordText;
                                        content = content.Trim('\0');
                                        if (content.Length >= 2)
                                        {
                                            string head = content.Substring(0, 2);

                                            // Each branch below filters its record by date. A
                                            // filtered record leaves through continue, which also
                                            // skips the procCount increment, the flush and the
                                            // progress update at the bottom of the loop.
                                            if (head == "RA")
                                            {
                                                var race = JvDataParser.ParseRace(content);
                                                if (race != null)
                                                {
                                                    // レースごとにフィルタ判定
                                                    if (!string.IsNullOrEmpty(filterDateStr) && race.RaceKey.Length >= 8 && string.Compare(race.RaceKey.Substring(0, 8), filterDateStr) < 0)
                                                        continue;
                                                    // Builds yyyy-MM-dd from Year and the MMdd field. A
                                                    // MonthDay shorter than four characters throws and
                                                    // ends this kind through the outer catch.
                                                    string rDate = $"{race.Year}-{race.MonthDay.Substring(0, 2)}-{race.MonthDay.Substring(2, 2)}";

                                                    pRaceKey.Value = race.RaceKey;
                                                    pRaceDate.Value = rDate;
                                                    pKeibajoCode.Value = race.KeibajoCode;
                                                    pKeibajoName.Value = HanseiDatabaseManager.DecodeKeibajo(race.KeibajoCode);
                                                    pRaceNum.Value = race.RaceNum;
                                                    pRaceName.Value = race.RaceName;
                                                    pKyori.Value = race.Kyori;
                                                    pTrackCode.Value = race.TrackCode;

                                                    // A numeric TrackCode of 22 or less counts as turf;
                                                    // anything higher, or anything that does not parse,
                                                    // counts as dirt.
                                                    bool isShibaCode = int.TryParse(race.TrackCode, out int tc) && tc <= 22;
                                                    pShibaDa.Value = isShibaCode ? "芝" : "ダ";

                                                    // The condition code of the race's own surface is
                                                    // used when it is one of 1 to 4, otherwise the other
                                                    // surface's code. A turf race with turf code '0' and
                                                    // dirt code '2' stores the decoded '2'.
                                                    string babaCode = isShibaCode
                                                        ? (race.BabaJotaiShiba is "1" or "2" or "3" or "4" ? race.BabaJotaiShiba : race.BabaJotaiDa)
                                                        : (race.BabaJotaiDa is "1" or "2" or "3" or "4" ? race.BabaJotaiDa : race.BabaJotaiShiba);

                                                    pBabaJotai.Value = HanseiDatabaseManager.DecodeBaba(babaCode);
                                                    // Grade is always written as blank on insert, and
                                                    // the update list does not touch it.
                                                    pGrade.Value = "";
                                                    cmdRace.ExecuteNonQuery();
                                                    parsedRecords++;
                                                }
                                            }
                                            else if (head == "SE")
                                            {
                                                var se = JvDataParser.ParseSe(content);
                                                if (se != null)
                                                {
                                                    if (!string.IsNullOrEmpty(filterDateStr) && se.RaceKey.Length >= 8 && string.Compare(se.RaceKey.Substring(0, 8), filterDateStr) < 0)
                                                        continue;
                                                    // A Zougen that does not parse is stored as 0.
                                                    double zougen = 0;
                                                    if (double.TryParse(se.Zougen, out double zg)) zougen = zg;

                                                    // The four corner positions are joined with '-', and
                                                    // only the outer dashes are trimmed. Corners
                                                    // '3','3','','' give '3-3', and '','5','5','4' give
                                                    // '5-5-4'.
                                                    string crnPass = $"{se.Corner1}-{se.Corner2}-{se.Corner3}-{se.Corner4}".Trim('-');

                                                    pHRaceKey.Value = se.RaceKey;
                                                    pHorseNum.Value = se.HorseNum;
                                                    pWakuNum.Value = se.WakuNum;
                                                    pKettoNum.Value = se.KettoNum;
                                                    pHorseName.Value = se.HorseName;
                                                    pKishuName.Value = se.KishuName;
                                                    pFutan.Value = se.Futan;
                                                    pBataiju.Value = se.Bataiju;
                                                    pZougen.Value = zougen;
                                                    pKakutei.Value = se.KakuteiChakujun;
                                                    pTimeStr.Value = se.TimeStr;
                                                    pTimeSec.Value = se.TimeSec;
                                                    pTimeDiff.Value = se.TimeDiff;
                                                    pNinki.Value = se.Ninki;
                                                    pTanshoOdds.Value = se.TanshoOdds;
                                                    pKohan3F.Value = se.Kohan3F;
                                                    pCornerPass.Value = crnPass;
                                                    cmdHorse.ExecuteNonQuery();
                                                    parsedRecords++;
                                                }
                                            }
                                            else if (head == "HC")
                                            {
                                                var ch = JvDataParser.ParseHc(content);
                                                if (ch != null)
                                                {
                                                    // Dashes are removed so the date compares with the
                                                    // yyyyMMdd filter.
                                                    string chDate = ch.ChokyoDate.Replace("-", "");
                                                    if (!string.IsNullOrEmpty(filterDateStr) && chDate.Length >= 8 && string.Compare(chDate.Substring(0, 8), filterDateStr) < 0)
                                                        continue;
                                                    // The movie key is the dash-free training date
                                                    // followed by KettoNum; it is set only when a row is
                                                    // first inserted.
                                                    string chokyoId = ch.ChokyoDate.Replace("-", "") + ch.KettoNum;

                                                    pCKettoNum.Value = ch.KettoNum;
                                                    pChokyoDate.Value = ch.ChokyoDate;
                                                    pCRaceDate.Value = "";
                                                    pCourseType.Value = ch.CourseType;
                                                    pCourseDetail.Value = ch.CourseDetail;
                                                    pIntensity.Value = ch.Intensity;
                                                    pF4.Value = ch.F4;
                                                    pF3.Value = ch.F3;
                                                    pF2.Value = ch.F2;
                                                    pF1.Value = ch.F1;
                                                    pLap4_3.Value = ch.Lap4_3;
                                                    pLap3_2.Value = ch.Lap3_2;
                                                    pLap2_1.Value = ch.Lap2_1;
                                                    pIsAcc.Value = ch.IsAccelerating;
                                                    pKey.Value = chokyoId;
                                                    cmdChokyo.ExecuteNonQuery();
                                                    parsedRecords++;
                                                }
                                            }
                                            else if (head == "WC")
                                            {
                                                // WC records go into the same table through the same
                                                // command and field mapping as HC records.
                                                var ch = JvDataParser.ParseWc(content);
                                                if (ch != null)
                                                {
                                                    string chDate = ch.ChokyoDate.Replace("-", "");
                                                    if (!string.IsNullOrEmpty(filterDateStr) && chDate.Length >= 8 && string.Compare(chDate.Substring(0, 8), filterDateStr) < 0)
                                                        continue;
                                                    string chokyoId = ch.ChokyoDate.Replace("-", "") + ch.KettoNum;

                                                    pCKettoNum.Value = ch.KettoNum;
                                                    pChokyoDate.Value = ch.ChokyoDate;
                                                    pCRaceDate.Value = "";
                                                    pCourseType.Value = ch.CourseType;
                                                    pCourseDetail.Value = ch.CourseDetail;
                                                    pIntensity.Value = ch.Intensity;
                                                    pF4.Value = ch.F4;
                                                    pF3.Value = ch.F3;
                                                    pF2.Value = ch.F2;
                                                    pF1.Value = ch.F1;
                                                    pLap4_3.Value = ch.Lap4_3;
                                                    pLap3_2.Value = ch.Lap3_2;
                                                    pLap2_1.Value = ch.Lap2_1;
                                                    pIsAcc.Value = ch.IsAccelerating;
                                                    pKey.Value = chokyoId;
                                                    cmdChokyo.ExecuteNonQuery();
                                                    parsedRecords++;
                                                }
                                            }

                                            // ── 途中フラッシュ: 20,000レコードごとにコミット＆カーソルリセット ──
                                            procCount++;
                                            // Commits every 20,000 counted records so that no
                                            // single transaction grows without limit.
                                            // committedRecords records what an exception would
                                            // leave saved, and every command is given the new
                                            // transaction before the next insert.
                                            if ((procCount - lastFlushCount) >= 20000)
                                            {
                                                tx.Commit();
                                                committedRecords = parsedRecords;
                                                tx.Dispose();
                                                tx = conn.BeginTransaction();
                                                SyncTransactions(tx);
                                                lastFlushCount = procCount;
                                            }

                                            // ── 進捗報告：2000レコードごとにバー更新 ──
                                            if (procCount % 2000 == 0)
                                            {
                                                // Published every 2,000 counted records. totalRead
                                                // only changes at file ends, so within a file the
                                                // bar stays still while the saved count rises.
                                                int procPct = totalFilesToRead > 0 ? (totalRead * 100 / totalFilesToRead) : 0;
                                                double downloadWeight = downloadCount > 0 ? 0.5 : 0;
                                                double fileReadWeight = 1.0 - downloadWeight;
                                                double calcProg = (specNo - 1.0 + downloadWeight + fileReadWeight * totalRead / Math.Max(1, totalFilesToRead)) / totalSpecs * 95.0;
                                                OnProgressDetail?.Invoke(calcProg,
                                                    isTestRun ? $"テスト取込中... 保存済 {parsedRecords:N0}件"
                                                              : $"[{specNo}/{totalSpecs}] {topLabel} 読込 {totalRead:N0}/{totalFilesToRead:N0} ({procPct}%) 保存済 {parsedRecords:N0}件");
                                            }
                                        }
                                    }
                                } // end while

                                // Final commit for whatever remains, including after a cancel, an
                                // error break or a test-run break.
                                tx.Commit();
                                committedRecords = parsedRecords;
                                tx.Dispose();

                                // Puts the connection back to normal durability before it closes;
                                // the exception path skips this step.
                                using (var cmdNormal = conn.CreateCommand())
                                {
                                    cmdNormal.CommandText = "PRAGMA synchronous = NORMAL;";
                                    cmdNormal.ExecuteNonQuery();
                                }

                                // JV-Link is closed here on the normal path, so the next kind or
                                // window can call JVOpen.
                                try { jvLink.GetType().InvokeMember("JVClose", System.Reflection.BindingFlags.InvokeMethod, null, jvLink, null); } catch { }

                                if (isTestRun)
                                    Report($"✅ {topLabel} テスト読込完了: {parsedRecords:N0} 件保存");
                                else
                                    Report($"✅ {topLabel} 完了: {parsedRecords:N0} 件保存 (次回開始TS: {lastFileTimestamp})");
                            }
                        }
                    }
                } // conn closed here
            }
            catch (Exception ex)
            {
                // The full exception text is logged. Only records from flushes that were already
                // committed are counted, and no next start point is returned for a broken read.
                Report($"❌ {dataspec} 処理例外: {ex}");
                // JVClose is attempted before returning so that later kinds can still open, even
                // after a failure partway through reading.
                try { jvLink.GetType().InvokeMember("JVClose", System.Reflection.BindingFlags.InvokeMethod, null, jvLink, null); } catch { }
                parsedRecords = committedRecords;
                lastFileTimestamp = "";
            }

            return parsedRecords;
        }

        /// <summary>ダウンロードしたJVファイル名（例: KART20260527111.jvd）から日付(yyyyMMdd)を抽出する</summary>
        private static string ParseDateFromFileName(string fn)
        {
            // Returns the first run of eight characters that parses as a number from 19860101 to
            // 20351231, or "" for an empty name or none found. Only the numeric range is checked,
            // not whether month and day are real.
            try
            {
                if (string.IsNullOrEmpty(fn)) return "";
                fn = fn.Trim();
                // Each start position is tried left to right, so with several eight-digit runs the
                // leftmost valid one wins. A name shorter than eight characters skips the loop and
                // returns "".
                for (int i = 0; i <= fn.Length - 8; i++)
                {
                    string part = fn.Substring(i, 8);
                    if (long.TryParse(part, out long val) && val >= 19860101 && val <= 20351231)
                    {
                        return part;
                    }
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Plain List written by Report from the STA thread, so readers should not touch it while a
        /// fetch is running.
        /// </summary>
        public List<string> LogLines = [];

        /// <summary>
        /// Log file kept next to the executable; Report appends to it and never truncates it.
        /// </summary>
        public static readonly string LogPath =
            System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lanlaVik_import.log");

        /// <summary>
        /// Every status message goes to LogLines, to the log file with an HH:mm:ss prefix, and to
        /// OnProgress, in that order.
        /// </summary>
        private void Report(string msg)
        {
            LogLines.Add(msg);
            // A failed write to the log file is ignored, so logging problems never stop the
            // import.
            try { File.AppendAllText(LogPath, $"{DateTime.Now:HH:mm:ss} {msg}{Environment.NewLine}"); } catch { }
            OnProgress?.Invoke(msg);
        }
    }
}
