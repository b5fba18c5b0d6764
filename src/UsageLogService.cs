/*
 * Returns the assembly version as a three-part string and appends one startup line to a log file
 * beside the executable. The line holds the local start time and that version.
 */
using System;
using System.IO;
using System.Reflection;

namespace lanlaVik
{
    public static class UsageLogService
    {
        /// <summary>アセンブリのバージョンを "1.2.0" 形式で返す（タイトル・SID・更新確認用）</summary>
        public static string GetAppVersion()
        {
            Version? ver = Assembly.GetExecutingAssembly().GetName().Version;
            return ver != null ? ver.ToString(3) : "0.0.0";
        }

        /// <summary>
        /// 起動時刻とバージョンを exe 同一フォルダの利用ログへ1行追記する。書込失敗は無視する。
        /// </summary>
        public static void RecordStartup()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lanlaVik_usage.log");
            try { File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} 起動 Ver.{GetAppVersion()}{Environment.NewLine}"); } catch { }
        }
    }
}
