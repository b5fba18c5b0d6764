/*
 * Runs all JV-Link COM work on one background STA thread that the constructor starts and a
 * blocking queue of actions feeds. The worker first creates the COM object and calls JVInit, then
 * sets an event so queued actions can check whether initialization succeeded. Each public method
 * wraps its COM call in a queued action and returns a task that the worker thread completes, so
 * callers never touch the COM object directly. Training-video listings are cached per 8-character
 * date key once a fetch succeeds. Dispose closes the queue; the worker then drains the remaining
 * actions, calls JVClose and releases the object.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace lanlaVik
{
    /// <summary>
    /// Owns one worker thread and one COM instance for its lifetime, so each instance must be
    /// disposed to stop its thread.
    /// </summary>
    public class JvMovieManager : IDisposable
    {
        // ===== 専用STAスレッド ワークキュー方式 =====
        // COM操作は全て専用STAスレッド上で実行することで確実に動作させる
        private readonly BlockingCollection<Action> _workQueue = new BlockingCollection<Action>();
        /// <summary>
        /// A background thread, so it does not keep the process alive if Dispose is never called.
        /// </summary>
        private readonly Thread _workerThread;
        /// <summary>
        /// Set once by the worker when initialization has ended, whether it succeeded or failed.
        /// </summary>
        private readonly ManualResetEventSlim _initEvent = new ManualResetEventSlim(false);

        /// <summary>
        /// Created, used and released only on the worker thread; it is dynamic because the COM type
        /// is looked up at run time.
        /// </summary>
        private dynamic _jvLink = null;
        /// <summary>
        /// True only when JVInit returned 0, and false after any load or init failure.
        /// </summary>
        private bool _isInitialized = false;

        /// <summary>
        /// パドックAIを開くURL
        /// </summary>
        public const string PaddockAiUrl = "https://paddock-ai.jra-van.jp/";

        /// <summary>
        /// 外部ブラウザでパドックAIを開く
        /// </summary>
        public static void OpenPaddockAiInBrowser()
        {
            // UseShellExecute hands the address to the shell so the default browser opens it,
            // rather than trying to start it as an executable.
            Process.Start(new ProcessStartInfo
            {
                FileName = PaddockAiUrl,
                UseShellExecute = true
            });
        }
        /// <summary>
        /// Invoked from the worker thread for every log line, so a handler that updates UI must
        /// marshal to its own thread.
        /// </summary>
        public Action<string> OnLog { get; set; }

        /// <summary>
        /// 調教映像一覧キャッシュ (取得済みの結果を再利用して二重呼出を防ぐ)
        /// </summary>
        private readonly ConcurrentDictionary<string, Dictionary<string, (string Type, string Key)>> _chokyoCacheByDate
            = new ConcurrentDictionary<string, Dictionary<string, (string, string)>>();

        public JvMovieManager()
        {
            // STAスレッドを1本起動し、JV-Link 初期化とすべてのCOM操作を担当させる
            _workerThread = new Thread(WorkerLoop)
            {
                IsBackground = true,
                Name = "JvMovieWorkerThread"
            };
            // The apartment state must be set before Start, because setting it on a started thread
            // throws.
            _workerThread.SetApartmentState(ApartmentState.STA);
            _workerThread.Start();
        }

        /// <summary>
        /// 専用STAスレッド上のワーカーループ
        /// </summary>
        private void WorkerLoop()
        {
            // A failure here is logged and leaves _isInitialized false, but the queue is still
            // served afterwards, so queued actions complete with a failure result instead of
            // hanging.
            try
            {
                // JV-Link COMオブジェクトの生成
                Type jvLinkType = Type.GetTypeFromProgID("JVDTLab.JVLink")
                    ?? Type.GetTypeFromCLSID(new Guid("{2AB1774D-0C41-11D7-916F-0003479BEB3F}"));

                if (jvLinkType != null)
                {
                    _jvLink = Activator.CreateInstance(jvLinkType);

                    if (_jvLink != null)
                    {
                        // JVInit によるCOMコンポーネント初期化 (引数にソフトウェアIDを渡す)
                        try
                        {
                            // The software ID is read from the INI configuration and passed as
                            // JVInit's only argument.
                            string sid = IniConfigService.GetJvInitSid();
                            int res = (int)_jvLink.GetType().InvokeMember("JVInit",
                                System.Reflection.BindingFlags.InvokeMethod,
                                null, _jvLink, new object[] { sid });
                            OnLog?.Invoke($"[JV-Link 初期化] JVInit({IniConfigService.GetActiveSoftwareId()}) => res={res}");
                            _isInitialized = (res == 0);
                        }
                        catch (Exception ex)
                        {
                            OnLog?.Invoke($"[JV-Link 初期化例外] {ex.Message}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                OnLog?.Invoke($"[JV-Link 読込エラー] {ex.Message}");
            }
            finally
            {
                // Set in finally so that waiters in EnsureInitialized are released even when
                // creation or JVInit failed.
                _initEvent.Set();
            }

            // ワークキューを処理し続ける (Dispose まで待機)
            foreach (var work in _workQueue.GetConsumingEnumerable())
            {
                // Actions run one at a time in the order they were added, so COM calls never
                // overlap; the loop ends only after CompleteAdding and once the queue is empty.
                work();
            }

            // 後片付け (JVClose + COM解放)
            if (_jvLink != null)
            {
                try
                {
                    // JVClose runs before the reference is released, while the object is still
                    // usable; errors from either step are ignored.
                    _jvLink.GetType().InvokeMember("JVClose", System.Reflection.BindingFlags.InvokeMethod, null, _jvLink, new object[0]);
                }
                catch { }

                try { Marshal.ReleaseComObject(_jvLink); } catch { }
                _jvLink = null;
            }
        }

        /// <summary>
        /// 初期化完了を待ち、JV-Link が利用可能かを返す
        /// </summary>
        private bool EnsureInitialized()
        {
            // On the worker thread the event is already set before any action runs, so this
            // returns at once; the 3-second limit applies only to callers on other threads.
            _initEvent.Wait(3000);
            return _isInitialized && _jvLink != null;
        }

        /// <summary>
        /// パドック映像再生 (JVMVPlayWithType movieType=01)
        /// </summary>
        public Task<int> PlayPaddockMovieAsync(string raceKey)
        {
            return PlayMovieWithTypeAsync("01", raceKey);
        }

        /// <summary>
        /// レース映像 (JVMVPlayWithType movieType=00)
        /// </summary>
        public Task<int> PlayRaceMovieAsync(string raceKey)
        {
            return PlayMovieWithTypeAsync("00", raceKey);
        }

        /// <summary>
        /// 調教映像一覧を取得し、内部キャッシュに保存する (JVMVOpen -> JVMVRead -> JVClose)
        /// </summary>
        /// <param name="dateKey">8桁の開催日キー (YYYYMMDD)</param>
        /// <returns>
        /// Success: JVMVOpen が 0 または -1 を返した場合 true
        /// Entries: 識別子 -> (映像種別, 調教映像キー)
        /// </returns>
        public Task<(bool Success, Dictionary<string, (string Type, string Key)> Entries)> FetchChokyoMovieEntriesAsync(string dateKey)
        {
            var dict = new Dictionary<string, (string Type, string Key)>();
            // A null or empty key fails at once, without queuing any COM work.
            if (string.IsNullOrEmpty(dateKey)) return Task.FromResult((false, dict));
            // Longer keys are cut to 8 characters, e.g. "ABCDEFGHIJ" becomes "ABCDEFGH", so the
            // cache lookup and JVMVOpen use the same key.
            if (dateKey.Length > 8) dateKey = dateKey.Substring(0, 8);

            // 既に取得済みならキャッシュから即返却
            if (_chokyoCacheByDate.TryGetValue(dateKey, out var cached))
                return Task.FromResult((true, cached));

            // The worker thread completes this task, so callers await the result instead of
            // blocking on the COM call.
            var tcs = new TaskCompletionSource<(bool, Dictionary<string, (string Type, string Key)>)>();
            _workQueue.Add(() =>
            {
                var innerDict = new Dictionary<string, (string Type, string Key)>();
                if (!EnsureInitialized() || _jvLink == null)
                {
                    tcs.SetResult((false, innerDict));
                    return;
                }

                // Becomes true if JVMVOpen returns 0 or -1 for either type; e.g. "11" giving -1
                // and "12" giving an error still counts as success, with whatever entries were
                // read.
                bool hardSuccess = false;

                try
                {
                    // Each type gets its own JVMVOpen, read loop and JVClose, and the results go
                    // into one shared dictionary.
                    var mvTypes = new[] { "11", "12" };

                    // Marks JVMVRead's first argument as by-reference so the COM call can write
                    // the record back into buffArgs[0]; the size stays by-value.
                    var pm = new System.Reflection.ParameterModifier(2);
                    pm[0] = true; // buffs ByRef
                    pm[1] = false; // size
                    var modifiers = new[] { pm };

                    foreach (var mtype in mvTypes)
                    {
                        try
                        {
                            object[] args = new object[] { mtype, dateKey };
                            int res = (int)_jvLink.GetType().InvokeMember("JVMVOpen",
                                System.Reflection.BindingFlags.InvokeMethod, null, _jvLink, args);

                            // 0または-1が正常処理終了
                            if (res == 0 || res == -1) hardSuccess = true;

                            if (res == 0)
                            {
                                while (true)
                                {
                                    // Every read gets a fresh buffer of 100 spaces together with
                                    // its length.
                                    object[] buffArgs = new object[] { new string(' ', 100), 100 };
                                    int ret = (int)_jvLink.GetType().InvokeMember("JVMVRead",
                                        System.Reflection.BindingFlags.InvokeMethod, null, _jvLink, buffArgs, modifiers, null, null);

                                    if (ret <= 0) break; // 0以下で読込終了

                                    // Positions are taken from the trimmed text, and records
                                    // shorter than 18 characters after trimming are skipped.
                                    string rt = ((string)buffArgs[0]).Trim();
                                    // 固定長切り出し
                                    if (rt.Length >= 18)
                                    {
                                        string key = rt.Substring(0, 18); // 1から18文字目
                                        string kettoNum = rt.Substring(8, 10); // 9-18文字目
                                        // Both substrings come from the first 18 characters of the
                                        // trimmed record, so key covers 0-17 and kettoNum is its last
                                        // 10 characters (8-17). Only the first entry for each kettoNum
                                        // is kept, and type "11" is read before "12", so a "11"
                                        // entry wins over a "12" entry with the same kettoNum.
                                        if (!innerDict.ContainsKey(kettoNum)) innerDict[kettoNum] = (mtype, key);
                                    }
                                }
                            }
                        }
                        finally
                        {
                            try
                            {
                                // Runs after each type even when JVMVOpen or a read threw, so the
                                // next type starts from a closed state.
                                _jvLink.GetType().InvokeMember("JVClose", System.Reflection.BindingFlags.InvokeMethod, null, _jvLink, new object[0]);
                            }
                            catch { }
                        }
                    }

                    // 本当に成功(または正規の0件)した場合のみキャッシュに保存 (エラー時は何度でもリトライさせる)
                    if (hardSuccess)
                        _chokyoCacheByDate[dateKey] = innerDict;

                    OnLog?.Invoke($"[調教動画取得] 開催日={dateKey} 調教映像登録数={innerDict.Count}件 (OK={hardSuccess})");
                    // A failed fetch still returns the entries that were read, but flagged false
                    // and not cached, so the next call queries again.
                    tcs.SetResult((hardSuccess, innerDict));
                }
                catch (Exception ex)
                {
                    OnLog?.Invoke($"[調教動画取得エラー] {ex.Message}");
                    // An exception outside the per-type blocks still completes the task, so
                    // awaiting callers are not left waiting.
                    tcs.SetResult((hardSuccess, innerDict));
                }
            });

            return tcs.Task;
        }

        /// <summary>
        /// 調教映像キーを一括取得する
        /// </summary>
        public async Task<Dictionary<string, string>> FetchChokyoMovieKeysAsync(string dateKey)
        {
            // The success flag is discarded, so a failed fetch yields an empty or partial map.
            var (_, entries) = await FetchChokyoMovieEntriesAsync(dateKey);
            var simple = new Dictionary<string, string>(entries.Count);
            // The movie type is dropped here. Callers get only kettoNum mapped to the 18-character
            // key.
            foreach (var kvp in entries) simple[kvp.Key] = kvp.Value.Key;
            return simple;
        }

        /// <summary>
        /// 調教映像再生 (指定した movieType と調教キーで JVMVPlayWithType を呼ぶ)
        /// 戻り値: 0=成功, その他=COMエラー
        /// </summary>
        public Task<int> PlayChokyoMovieAsync(string movieType, string chokyoKey)
        {
            return PlayMovieWithTypeAsync(movieType, chokyoKey);
        }

        /// <summary>
        /// 汎用映像再生 (movieTypeとキーを指定して JVMVPlayWithType を呼ぶ)
        /// 戻り値: 0=成功, その他=COMエラー
        /// </summary>
        public Task<int> PlayMovieWithTypeAsync(string movieType, string key)
        {
            var tcs = new TaskCompletionSource<int>();
            _workQueue.Add(() =>
            {
                if (!EnsureInitialized())
                {
                    // -1 means JV-Link was not initialized, and the COM object is never called in
                    // that case.
                    tcs.SetResult(-1);
                    return;
                }

                try
                {
                    object[] args = { movieType, key };
                    int res = (int)_jvLink.GetType().InvokeMember("JVMVPlayWithType",
                        System.Reflection.BindingFlags.InvokeMethod, null, _jvLink, args);
                    OnLog?.Invoke($"[レーシングビュアー] JVMVPlayWithType({movieType}, {key}) => res={res}");
                    tcs.SetResult(res);
                }
                catch (Exception ex)
                {
                    OnLog?.Invoke("[レーシングビュアー再生例外] " + ex.Message);
                    // -99 marks an exception thrown by the COM call; any other value is
                    // JVMVPlayWithType's own result.
                    tcs.SetResult(-99);
                }
            });

            return tcs.Task;
        }

        public void Dispose()
        {
            // Stops accepting work, and any later Add throws InvalidOperationException; actions
            // already queued still run before the worker closes JV-Link.
            _workQueue.CompleteAdding();
            // The join waits at most 1 second, so a long queued call can still be running on the
            // background thread after Dispose returns. The event it waits on is then left undisposed.
            try { if (!_workerThread.Join(1000)) return; } catch { }
            _initEvent.Dispose();
        }
    }
}
