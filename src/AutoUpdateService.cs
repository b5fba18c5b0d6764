/*
 * Checks whether a newer build of the running executable is available and, if the user agrees,
 * replaces it and restarts. CheckForUpdates discards the task from CheckForUpdatesAsync, which
 * runs the core check on the thread pool. The core reads the current version, clears leftovers
 * from an earlier update, and fetches version text over HTTP. If that fails it reads version text
 * from a local release folder instead, then compares dotted numeric versions. On confirmation it
 * writes the new executable beside the current one with a ".new" suffix. It then starts a batch
 * script that waits for this process to end, copies the file over, and restarts it. All dialogs
 * are marshalled onto the WPF dispatcher, and isManual decides whether informational and error
 * dialogs appear at all.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows;

namespace lanlaVik
{
    public static class AutoUpdateService
    {
        /// <summary>
        /// Set at the start of the core check and cleared in its finally block, so a later call can
        /// run again after any outcome.
        /// </summary>
        private static bool _isChecking = false;

        /// <summary>
        /// Process bitness selects both the remote subfolder and the executable name. The local
        /// fallback uses the same name.
        /// </summary>
        private static string ArchSubPath => Environment.Is64BitProcess ? "x64" : "x86";
        private static string ExeFileName => Environment.Is64BitProcess ? "lanlaVik_x64.exe" : "lanlaVik.exe";

        private static string WebVersionUrl => "https://updates.example/update/lanlaVik/" + ArchSubPath + "/version.txt";
        private static string WebExeUrl => "https://updates.example/update/lanlaVik/" + ArchSubPath + "/" + ExeFileName;

        /// <summary>
        /// Fire-and-forget: the task is discarded, and the core catches its own exceptions.
        /// </summary>
        public static void CheckForUpdates(bool isManual = false)
        {
            _ = CheckForUpdatesAsync(isManual);
        }

        public static Task CheckForUpdatesAsync(bool isManual = false)
        {
            // Skips queuing new work while a check is running. The core re-checks the flag because
            // it is only set once the thread-pool work actually starts.
            if (_isChecking) return Task.CompletedTask;
            return Task.Run(() => CheckForUpdatesCoreAsync(isManual));
        }

        private static async Task CheckForUpdatesCoreAsync(bool isManual)
        {
            if (_isChecking) return;
            _isChecking = true;

            try
            {
                string currentVersion = UsageLogService.GetAppVersion();
                string? exePath = Environment.ProcessPath;
                if (string.IsNullOrEmpty(exePath))
                {
                    if (isManual) ShowInfo("実行ファイルパスを取得できませんでした。", "バージョン確認");
                    return;
                }

                string baseDir = Path.GetDirectoryName(exePath) ?? AppDomain.CurrentDomain.BaseDirectory;
                string exeName = Path.GetFileName(exePath);

                // Cleanup must happen first: a stale ".new" file would otherwise pass the
                // existence check before launch even if nothing was fetched this time.
                CleanupLeftoverUpdateFiles(baseDir, exeName);

                // 1. バージョン確認
                string latestVersion = "";
                byte[]? downloadedExeBytes = null;

                // Any network failure, including the 3-second timeout, is swallowed. The empty
                // version string then triggers the local fallback.
                try
                {
                    using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
                    string txt = await client.GetStringAsync(WebVersionUrl).ConfigureAwait(false);
                    latestVersion = CleanVersion(txt);
                }
                catch (Exception) { }

                // WAN到達不能の場合、ローカル配信ディレクトリを参照
                if (string.IsNullOrEmpty(latestVersion))
                {
                    string releaseDir = "R:\\MyTools\\lanlaVik\\publish";
                    string localVerPath = Path.Combine(releaseDir, ArchSubPath, "version.txt");
                    // The architecture-specific version file is preferred, and the folder root is
                    // the fallback. The local version is used only if the root executable also
                    // exists.
                    if (!File.Exists(localVerPath))
                    {
                        localVerPath = Path.Combine(releaseDir, "version.txt");
                    }
                    string localExePath = Path.Combine(releaseDir, ExeFileName);

                    if (File.Exists(localVerPath) && File.Exists(localExePath))
                    {
                        latestVersion = CleanVersion(File.ReadAllText(localVerPath, Encoding.UTF8));
                    }
                }

                // Automatic checks stay silent when no version is found. Only a manual check
                // reports it.
                if (string.IsNullOrEmpty(latestVersion))
                {
                    if (isManual) ShowInfo($"配信用バージョン情報を取得できませんでした。\n現在のバージョン: ({currentVersion})", "バージョン確認");
                    return;
                }

                // 2. バージョン比較
                if (IsNewerVersion(latestVersion, currentVersion))
                {
                    var res = ShowConfirm(
                        $"【かみのはんせいかい】の新しいバージョン ({latestVersion}) が配信されています。\n" +
                        $"現在のバージョン: ({currentVersion})\n\n" +
                        $"バージョンアップしますか？\n" +
                        $"（[はい] を押すと自動更新して再起動します）",
                        "バージョンアップ確認");

                    if (res != MessageBoxResult.Yes) return;
                    // 更新を承認した後の失敗は自動確認でも知らせる
                    isManual = true;

                    string releaseDir = "R:\\MyTools\\lanlaVik\\publish";

                    string tempExe = Path.Combine(baseDir, exeName + ".new");
                    try
                    {
                        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
                        downloadedExeBytes = await client.GetByteArrayAsync(WebExeUrl).ConfigureAwait(false);
                    }
                    catch (Exception) { }

                    // A response of 1000 bytes or fewer, or a failed download, falls back to
                    // copying the executable from the local release folder.
                    if (downloadedExeBytes != null && downloadedExeBytes.Length > 1000)
                    {
                        File.WriteAllBytes(tempExe, downloadedExeBytes);
                    }
                    else
                    {
                        // 固定ローカルディスク配信ファイルを直接コピー
                        string localExePath = Path.Combine(releaseDir, ExeFileName);
                        if (File.Exists(localExePath))
                        {
                            File.Copy(localExePath, tempExe, overwrite: true);
                        }
                    }

                    // Without a temporary file there is nothing for the batch to copy, so the
                    // update stops before this process exits.
                    if (!File.Exists(tempExe))
                    {
                        ShowError("最新プログラムの取得に失敗しました。", "エラー");
                        return;
                    }

                    LaunchSelfReplaceBatchAndExit(baseDir, exeName);
                }
                else
                {
                    if (isManual) ShowInfo($"お使いのバージョン ({currentVersion}) は最新です。", "バージョン確認");
                }
            }
            catch (Exception ex)
            {
                if (isManual) ShowError($"バージョン確認中にエラーが発生しました。\n{ex.Message}", "バージョン確認");
            }
            finally
            {
                _isChecking = false;
            }
        }

        /// <summary>
        /// Removes the temporary executable and script left beside the executable. Errors such as a
        /// locked file are ignored, so a failed cleanup never blocks the check.
        /// </summary>
        private static void CleanupLeftoverUpdateFiles(string baseDir, string exeName)
        {
            try
            {
                // 前回更新時の残骸ファイルが存在すれば削除
                string tempExe = Path.Combine(baseDir, exeName + ".new");
                if (File.Exists(tempExe))
                {
                    File.Delete(tempExe);
                }

                string updateBat = Path.Combine(baseDir, "update.bat");
                if (File.Exists(updateBat))
                {
                    File.Delete(updateBat);
                }
            }
            catch { }
        }

        /// <summary>
        /// The script polls the task list once per second until this process ID is gone, which
        /// releases the lock on the executable. It then retries the copy after one-second pauses,
        /// deletes the temporary file, starts the executable and deletes itself.
        /// </summary>
        private static void LaunchSelfReplaceBatchAndExit(string baseDir, string exeName)
        {
            string batPath = Path.Combine(baseDir, "update.bat");
            int currentPid = Process.GetCurrentProcess().Id;

            string batContent =
$@"@echo off
cd /d ""%~dp0""
set currentPid={currentPid}
set exeName={exeName}
set tempExe={exeName}.new

:loop
tasklist /fi ""PID eq %currentPid%"" 2>nul | find ""%currentPid%"" >nul
if %errorlevel%==0 (
    timeout /t 1 /nobreak > nul
    goto loop
)

set retry=0
:copy_loop
copy /y ""%tempExe%"" ""%exeName%"" >nul 2>&1
if %errorlevel% neq 0 (
    set /a retry+=1
    if %retry% lss 10 (
        timeout /t 1 /nobreak > nul
        goto copy_loop
    )
)

del ""%tempExe%"" >nul 2>&1
start """" ""%exeName%""
del ""%~f0""
";
            // MS932で保存
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            // Code page 932 is not built into .NET unless the code-pages provider is registered,
            // so registration must come before GetEncoding.
            File.WriteAllText(batPath, batContent, Encoding.GetEncoding(932));

            // UseShellExecute lets the shell run the batch file directly.
            var psi = new ProcessStartInfo
            {
                FileName = batPath,
                WorkingDirectory = baseDir,
                CreateNoWindow = true,
                UseShellExecute = true
            };
            Process.Start(psi);
            // Exiting ends this process ID so the script's wait loop can finish and overwrite the
            // executable.
            Environment.Exit(0);
        }

        /// <summary>
        /// Compares dot-separated segments numerically, with missing or non-numeric segments
        /// counting as 0. "1.2.10" against "1.2.9" is newer because 10 &gt; 9. "1.2" against
        /// "1.2.0" is equal and returns false.
        /// </summary>
        private static bool IsNewerVersion(string latest, string current)
        {
            try
            {
                string l = CleanVersion(latest);
                string c = CleanVersion(current);
                if (string.IsNullOrEmpty(l) || string.IsNullOrEmpty(c)) return false;

                var lParts = l.Split('.');
                var cParts = c.Split('.');

                int length = Math.Max(lParts.Length, cParts.Length);
                for (int i = 0; i < length; i++)
                {
                    int lVal = (i < lParts.Length && int.TryParse(lParts[i], out int lv)) ? lv : 0;
                    int cVal = (i < cParts.Length && int.TryParse(cParts[i], out int cv)) ? cv : 0;

                    if (lVal != cVal)
                    {
                        return lVal > cVal;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Strips a byte-order mark, surrounding whitespace, one leading v or V, and everything
        /// from the first plus sign. For example, "v1.4.2+abc\r\n" becomes "1.4.2".
        /// </summary>
        private static string CleanVersion(string ver)
        {
            if (string.IsNullOrEmpty(ver)) return "";
            ver = ver.Trim('\uFEFF', ' ', '\r', '\n', '\t');
            if (ver.StartsWith("v", StringComparison.OrdinalIgnoreCase))
            {
                ver = ver.Substring(1);
            }
            // SemVerのビルドメタデータ（+以降）を除去
            if (ver.Contains('+'))
            {
                ver = ver.Split('+')[0];
            }
            return ver.Trim();
        }

        private static MessageBoxResult ShowConfirm(string message, string title)
        {
            return ShowDialogBox(message, title, MessageBoxButton.YesNo, MessageBoxImage.Information, MessageBoxResult.No);
        }

        private static void ShowInfo(string message, string title)
        {
            ShowDialogBox(message, title, MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK);
        }

        private static void ShowError(string message, string title)
        {
            ShowDialogBox(message, title, MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);
        }

        /// <summary>
        /// The owner window brings the dialog to the front. If dispatching throws, the fallback is
        /// returned, so a failed confirmation counts as No and no update happens.
        /// </summary>
        private static MessageBoxResult ShowDialogBox(
            string message,
            string title,
            MessageBoxButton buttons,
            MessageBoxImage icon,
            MessageBoxResult fallback)
        {
            return InvokeOnUi(() =>
            {
                Window? ownerWindow = GetTopVisibleWindow();
                if (ownerWindow != null)
                {
                    ownerWindow.Activate();
                    return MessageBox.Show(ownerWindow, message, title, buttons, icon);
                }

                return MessageBox.Show(message, title, buttons, icon);
            }, fallback);
        }

        /// <summary>
        /// Scans the window collection from its end and takes the first loaded, visible window.
        /// Failing that, it uses the main window as long as it is loaded, even if hidden.
        /// </summary>
        private static Window? GetTopVisibleWindow()
        {
            Application? application = Application.Current;
            if (application == null)
            {
                return null;
            }

            for (int i = application.Windows.Count - 1; i >= 0; i--)
            {
                Window? candidate = application.Windows[i];
                if (candidate != null && candidate.IsLoaded && candidate.IsVisible)
                {
                    return candidate;
                }
            }

            if (application.MainWindow != null && application.MainWindow.IsLoaded)
            {
                return application.MainWindow;
            }

            return null;
        }

        /// <summary>
        /// Runs the function directly when there is no dispatcher or the caller is already on the
        /// UI thread. Otherwise Invoke blocks the worker thread until the dialog closes. Any
        /// exception yields the fallback.
        /// </summary>
        private static T InvokeOnUi<T>(Func<T> func, T fallback)
        {
            try
            {
                var dispatcher = Application.Current?.Dispatcher;
                if (dispatcher == null || dispatcher.CheckAccess())
                {
                    return func();
                }

                return dispatcher.Invoke(func);
            }
            catch
            {
                return fallback;
            }
        }
    }
}
