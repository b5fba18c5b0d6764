/*
 * Keeps the application's settings, tag lists, comment history, per-race horse memos and two
 * category notes in static properties, and mirrors them to a UTF-8 ini file beside the executable.
 * LoadCore resets the list and flag values, then parses the file line by line and routes each key
 * by its [section]. SaveCore rebuilds the whole file from memory and overwrites it. Every public
 * accessor takes _syncLock and uses _isLoaded to load the file on first use, so callers need not
 * call Load first. Setters change memory and, unless saveImmediately is false, rewrite the file at
 * once while still holding the lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using Microsoft.Win32;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Data.Sqlite;
using System.Collections.Concurrent;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace lanlaVik
{
    /// <summary>
    /// Plain settable record of per-horse values with empty-string or zero defaults; it carries no
    /// logic of its own.
    /// </summary>
    public class RaceHorseInput
    {
        public string KettoNum { get; set; } = "";
        public double TimeSec { get; set; } = 0;
        public double Futan { get; set; } = 0;
        public int KakuteiChakujun { get; set; } = 0;
        public int Ninki { get; set; } = 0;
    }

    /// <summary>
    /// All state is static, so every caller in the process shares one copy; public members lock
    /// _syncLock before touching it.
    /// </summary>
    public static class IniConfigService
    {
        /// <summary>
        /// 【v64.1 固定】
        /// ini に保存された softwareId / jvInitSid は使用せず、
        /// 常にこの固定 softwareId を使う。
        ///
        /// 意図:
        /// ・アップデート後もユーザー間で同一IDを保証する
        /// ・チーム共通ライセンスID は変更しない
        /// </summary>
        public const string DefaultSoftwareId = "YOUR_SOFTWARE_ID";

        /// <summary>
        /// Guards all static state below. LoadCore and SaveCore take no lock themselves, so they
        /// must only be called from inside a lock on this object.
        /// </summary>
        private static readonly object _syncLock = new object();
        /// <summary>
        /// Set to true at the start of LoadCore, even if the read then fails, so a missing or
        /// unreadable file is not retried on every access; only Load forces a fresh read.
        /// </summary>
        private static bool _isLoaded = false;

        public static List<string> PaddockTags { get; private set; } = new List<string>();
        public static List<string> ChokyoTags { get; private set; } = new List<string>();

        public static string LastTimestampRace { get; set; } = "";
        public static string LastTimestampSlop { get; set; } = "";
        public static string LastTimestampWood { get; set; } = "";
        public static string LastRaceKey { get; set; } = "";

        /// <summary>
        /// NaN means no saved position; SaveCore leaves WindowLeft and WindowTop out of the file
        /// while they are NaN.
        /// </summary>
        public static double WindowLeft { get; set; } = double.NaN;
        public static double WindowTop { get; set; } = double.NaN;
        public static double WindowWidth { get; set; } = 1440;
        public static double WindowHeight { get; set; } = 960;
        public static bool WindowMaximized { get; set; } = false;
        public static double LeftColumnWidth { get; set; } = 385;

        /// <summary>起動時スプラッシュを非表示にするか</summary>
        public static bool HideStartup { get; set; } = false;

        /// <summary>取込期間プルダウンの選択インデックス（0=本週 / 1=週末 / 2=2週間）</summary>
        public static int ImportRangeIndex { get; set; } = 2;

        /// <summary>試し取込が一度でも成功したか</summary>
        public static bool TestPassed { get; set; } = false;

        /// <summary>通常取込（初期取込）を一度でも実行したか</summary>
        public static bool AllImportDone { get; set; } = false;

        /// <summary>自由コメント履歴（最大50件・新しい順）</summary>
        public static List<string> FreeComments { get; private set; } = new List<string>();
        /// <summary>
        /// Keyed by MakeMemoKey's race key plus underscore plus horse number, compared ordinally;
        /// each value pairs a tags string with a memo text.
        /// </summary>
        private static readonly Dictionary<string, (string Tags, string Memo)> _horseMemos = new(StringComparer.Ordinal);

        public static string GekisoNote { get; private set; } = "";
        public static string BonsoNote { get; private set; } = "";

        /// <summary>iniファイルのパス（exe同一フォルダ）</summary>
        public static string IniPath => System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lanlaVik.ini");

        /// <summary>
        /// Reads the count under the lock but does not trigger a load, so it reports zero before
        /// the first load.
        /// </summary>
        public static int HorseMemoCount { get { lock (_syncLock) return _horseMemos.Count; } }

        /// <summary>
        /// Cap shared by RecordFreeComment, SetFreeCommentsFromEditor and SetHorseMemo; LoadCore
        /// applies no cap when reading the file.
        /// </summary>
        private const int MaxFreeComments = 50;

        /// <summary>未ロードならini読込を実行する（外部サービスからの初回参照対策）</summary>
        public static void EnsureLoaded()
        {
            // Only the first caller loads; later callers see _isLoaded and return without touching
            // the file.
            lock (_syncLock)
            {
                if (!_isLoaded) LoadCore();
            }
        }

        /// <summary>
        /// Rereads the file unconditionally, overwriting the in-memory values that LoadCore resets,
        /// even if they hold unsaved changes.
        /// </summary>
        public static void Load()
        {
            lock (_syncLock)
            {
                LoadCore();
            }
        }

        private static void LoadCore()
        {
            _isLoaded = true;

            // 既定値にリセット（ファイル無し時に古い値を引きずらないように）
            HideStartup = false;
            ImportRangeIndex = 2;
            TestPassed = false;
            AllImportDone = false;
            PaddockTags.Clear();
            ChokyoTags.Clear();
            FreeComments.Clear();
            _horseMemos.Clear();
            GekisoNote = "";
            BonsoNote = "";

            // With no file, the reset defaults stand. Timestamps, window geometry and the column
            // width are not part of the reset and keep whatever values they already hold.
            if (!File.Exists(IniPath)) return;

            try
            {
                string section = "";
                // ReadAllLines with UTF8 handles the byte-order mark that SaveCore writes.
                foreach (string raw in File.ReadAllLines(IniPath, Encoding.UTF8))
                {
                    // Only leading whitespace is trimmed, so a section header needs ']' as its
                    // last character.
                    string line = raw.TrimStart();
                    if (string.IsNullOrEmpty(line) || line.StartsWith(";") || line.StartsWith("#")) continue;

                    // セクション行
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        // The section name is trimmed, e.g. '[ HorseMemos ]' becomes 'HorseMemos'.
                        section = line.Substring(1, line.Length - 2).Trim();
                        continue;
                    }

                    int eq = line.IndexOf('=');
                    // Skips lines with no '=' and lines whose key would be empty, such as '=x'.
                    if (eq <= 0) continue;
                    string key = line.Substring(0, eq).Trim();
                    // The value keeps its whitespace, and each case below trims or parses it as
                    // needed. Only the first '=' splits the line, so values may contain '='.
                    string val = line.Substring(eq + 1);

                    // Keys that appear before any section header are read as Settings.
                    if (string.Equals(section, "Settings", StringComparison.OrdinalIgnoreCase) || section == "")
                    {
                        switch (key)
                        {
                            case "PaddockTags":
                                // Tag lists are stored escaped and comma-joined. This call passes
                                // an empty fallback, whereas TrySetSetting passes the default
                                // tags.
                                PaddockTags = HanseiDatabaseManager.ParseTagList(Unescape(val), Array.Empty<string>());
                                break;
                            case "ChokyoTags":
                                ChokyoTags = HanseiDatabaseManager.ParseTagList(Unescape(val), Array.Empty<string>());
                                break;
                            case "LastTimestamp_RACE":
                                LastTimestampRace = val.Trim();
                                break;
                            case "LastTimestamp_SLOP":
                                LastTimestampSlop = val.Trim();
                                break;
                            case "LastTimestamp_WOOD":
                                LastTimestampWood = val.Trim();
                                break;
                            case "LastRaceKey":
                                LastRaceKey = val.Trim();
                                break;
                            case "WindowLeft":
                                // Invariant culture matches the invariant '0.##' format SaveCore
                                // writes, so '1440.5' reads back the same on any locale.
                                if (double.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out double wl))
                                    WindowLeft = wl;
                                break;
                            case "WindowTop":
                                if (double.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out double wt))
                                    WindowTop = wt;
                                break;
                            case "WindowWidth":
                                // Widths under 800 and heights under 600 are ignored, and the
                                // current value is kept.
                                if (double.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out double ww2)
                                    && ww2 >= 800)
                                    WindowWidth = ww2;
                                break;
                            case "WindowHeight":
                                if (double.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out double wh2)
                                    && wh2 >= 600)
                                    WindowHeight = wh2;
                                break;
                            case "WindowMaximized":
                                // A boolean is true only for '1' or 'true' in any case; anything
                                // else, including 'yes', reads as false.
                                WindowMaximized = val.Trim() == "1" ||
                                    val.Trim().Equals("True", StringComparison.OrdinalIgnoreCase);
                                break;
                            case "LeftColumnWidth":
                                if (double.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out double lcw)
                                    && lcw >= 260)
                                    LeftColumnWidth = (Math.Abs(lcw - 370) < 0.01
                                        || Math.Abs(lcw - 405) < 0.01
                                        || Math.Abs(lcw - 470) < 0.01
                                        || Math.Abs(lcw - 480) < 0.01)
                                        ? 385
                                        : lcw;
                                break;
                            case "HideStartup":
                                HideStartup = val.Trim() == "1" ||
                                    val.Trim().Equals("True", StringComparison.OrdinalIgnoreCase);
                                break;
                            case "ImportRangeIndex":
                                // Only 0 to 2 are accepted; any other number keeps the default 2
                                // set by the reset.
                                if (int.TryParse(val.Trim(), out int rng) && rng >= 0 && rng <= 2)
                                    ImportRangeIndex = rng;
                                break;
                            case "TestPassed":
                                TestPassed = val.Trim() == "1" ||
                                    val.Trim().Equals("True", StringComparison.OrdinalIgnoreCase);
                                break;
                            case "AllImportDone":
                                AllImportDone = val.Trim() == "1" ||
                                    val.Trim().Equals("True", StringComparison.OrdinalIgnoreCase);
                                break;
                        }
                    }
                    else if (string.Equals(section, "FreeComments", StringComparison.OrdinalIgnoreCase))
                    {
                        // Item01=... / Item02=... の順（新しい順で保存）
                        string item = Unescape(val).Trim();
                        // Item keys are not read, so file order becomes list order; empty or
                        // repeated entries are dropped.
                        if (!string.IsNullOrEmpty(item) && !FreeComments.Contains(item))
                            FreeComments.Add(item);
                    }
                    else if (string.Equals(section, "HorseMemos", StringComparison.OrdinalIgnoreCase))
                    {
                        // Tags and memo are split at the first raw tab. Escape writes tabs inside
                        // either part as '\t', so the only raw tab is the separator. A value with
                        // no tab is read as memo only.
                        int tab = val.IndexOf('\t');
                        string tags = tab >= 0 ? Unescape(val.Substring(0, tab)) : "";
                        string memo = tab >= 0 ? Unescape(val.Substring(tab + 1)) : Unescape(val);
                        // Entries with both parts blank are not kept, which matches SetHorseMemo's
                        // removal rule.
                        if (!string.IsNullOrWhiteSpace(tags) || !string.IsNullOrWhiteSpace(memo))
                            _horseMemos[key] = (tags, memo);
                    }
                    else if (string.Equals(section, "CategoryNotes", StringComparison.OrdinalIgnoreCase))
                    {
                        // Any other key in this section is ignored.
                        if (string.Equals(key, "Gekiso", StringComparison.OrdinalIgnoreCase))
                            GekisoNote = Unescape(val);
                        else if (string.Equals(key, "Bonso", StringComparison.OrdinalIgnoreCase))
                            BonsoNote = Unescape(val);
                    }
                }
            }
            catch { }
        }

        public static void Save()
        {
            lock (_syncLock)
            {
                SaveCore();
            }
        }

        private static void SaveCore()
        {
            try
            {
                // Empty tag lists are written as copies of the default lists, so the next load
                // fills them with the defaults instead of leaving them empty.
                var paddock   = PaddockTags.Count > 0 ? PaddockTags : new List<string>(HanseiDatabaseManager.DefaultPaddockTags);
                var chokyo    = ChokyoTags.Count  > 0 ? ChokyoTags  : new List<string>(HanseiDatabaseManager.DefaultChokyoTags);

                var sb = new StringBuilder();
                sb.AppendLine("[Settings]");
                sb.AppendLine($"PaddockTags={Escape(string.Join(",", paddock))}");
                sb.AppendLine($"ChokyoTags={Escape(string.Join(",", chokyo))}");
                sb.AppendLine($"LastTimestamp_RACE={LastTimestampRace}");
                sb.AppendLine($"LastTimestamp_SLOP={LastTimestampSlop}");
                sb.AppendLine($"LastTimestamp_WOOD={LastTimestampWood}");
                sb.AppendLine($"LastRaceKey={LastRaceKey}");
                // Position lines are omitted while NaN, so the file carries no position until one
                // is set.
                if (!double.IsNaN(WindowLeft))
                    sb.AppendLine($"WindowLeft={WindowLeft.ToString("0.##", CultureInfo.InvariantCulture)}");
                if (!double.IsNaN(WindowTop))
                    sb.AppendLine($"WindowTop={WindowTop.ToString("0.##", CultureInfo.InvariantCulture)}");
                // '0.##' keeps at most two decimals; for example, 1440.456 is written as 1440.46.
                sb.AppendLine($"WindowWidth={WindowWidth.ToString("0.##", CultureInfo.InvariantCulture)}");
                sb.AppendLine($"WindowHeight={WindowHeight.ToString("0.##", CultureInfo.InvariantCulture)}");
                sb.AppendLine($"WindowMaximized={(WindowMaximized ? 1 : 0)}");
                sb.AppendLine($"LeftColumnWidth={LeftColumnWidth.ToString("0.##", CultureInfo.InvariantCulture)}");
                sb.AppendLine($"HideStartup={(HideStartup ? 1 : 0)}");
                sb.AppendLine($"ImportRangeIndex={ImportRangeIndex}");
                sb.AppendLine($"TestPassed={(TestPassed ? 1 : 0)}");
                sb.AppendLine($"AllImportDone={(AllImportDone ? 1 : 0)}");
                sb.AppendLine();
                sb.AppendLine("[FreeComments]");
                // Items are numbered from 01 in list order, newest first; LoadCore reads them back
                // by file order only.
                for (int i = 0; i < FreeComments.Count; i++)
                    sb.AppendLine($"Item{(i + 1):D2}={Escape(FreeComments[i])}");
                sb.AppendLine();
                sb.AppendLine("[HorseMemos]");
                // Memos are written in descending ordinal key order. LoadCore does not depend on
                // this order, since it keys each entry into the dictionary.
                foreach (var pair in _horseMemos.OrderByDescending(x => x.Key, StringComparer.Ordinal))
                    sb.AppendLine($"{pair.Key}={Escape(pair.Value.Tags)}\t{Escape(pair.Value.Memo)}");

                sb.AppendLine();
                sb.AppendLine("[CategoryNotes]");
                sb.AppendLine($"Gekiso={Escape(GekisoNote)}");
                sb.AppendLine($"Bonso={Escape(BonsoNote)}");

                // Overwrites the whole file with a UTF-8 byte-order mark. Exceptions from building
                // or writing are caught and discarded, and memory is left unchanged.
                File.WriteAllText(IniPath, sb.ToString(), new UTF8Encoding(true));
            }
            catch { }
        }

        public static void SetTags(IEnumerable<string> paddockTags, IEnumerable<string> chokyoTags, bool saveImmediately = true)
        {
            lock (_syncLock)
            {
                if (!_isLoaded) LoadCore();
                // ToList copies the sequences, so later changes to the caller's collections do not
                // reach the stored tags.
                PaddockTags = paddockTags.ToList();
                ChokyoTags = chokyoTags.ToList();
                if (saveImmediately)
                    SaveCore();
            }
        }

        /// <summary>
        /// 【v64.1】常に固定 softwareId を返す。ini の softwareId は参照しない。
        /// </summary>
        public static string GetActiveSoftwareId()
        {
            return DefaultSoftwareId;
        }

        /// <summary>
        /// 【v64.1】jvInitSid を固定値で生成する。
        /// ini で jvInitSid を保存していても使用しない。
        /// 要求フォーマット: "サービスID/ソフトウェアID/lanlaVik/Ver.バージョン"
        /// </summary>
        public static string GetJvInitSid()
        {
            // Joins a fixed prefix with the version string from UsageLogService.GetAppVersion on
            // every call.
            return "YOUR_SERVICE_ID/YOUR_SOFTWARE_ID/lanlaVik/Ver." + UsageLogService.GetAppVersion();
        }

        public static string GetCategoryNote(string categoryKey)
        {
            lock (_syncLock)
            {
                if (!_isLoaded) LoadCore();
                // Only 'BONSO' in any case selects BonsoNote; every other key, including null,
                // reads GekisoNote.
                return string.Equals(categoryKey, "BONSO", StringComparison.OrdinalIgnoreCase)
                    ? BonsoNote : GekisoNote;
            }
        }

        public static void SetCategoryNote(string categoryKey, string noteText, bool saveImmediately = true)
        {
            lock (_syncLock)
            {
                if (!_isLoaded) LoadCore();
                // Null becomes empty and CRLF becomes LF, so the stored note uses single newlines,
                // which Escape writes as '\n'.
                string normalized = (noteText ?? "").Replace("\r\n", "\n");
                if (string.Equals(categoryKey, "BONSO", StringComparison.OrdinalIgnoreCase))
                    BonsoNote = normalized;
                else
                    GekisoNote = normalized;
                if (saveImmediately)
                    SaveCore();
            }
        }

        /// <summary>コメント欄の履歴（新しい順）</summary>
        public static List<string> GetFreeCommentsSnapshot()
        {
            lock (_syncLock)
            {
                if (!_isLoaded) LoadCore();
                // Returns a copy, so callers can enumerate it while other calls change the
                // history.
                return new List<string>(FreeComments);
            }
        }

        /// <summary>snap 上のコメント欄へ入力したとき履歴に記録する</summary>
        public static void RecordFreeComment(string comment, bool saveImmediately = true)
        {
            // Blank input is rejected before the lock is taken; trimming after CRLF normalisation
            // can still leave nothing, so the result is checked again.
            if (string.IsNullOrWhiteSpace(comment)) return;
            string normalized = comment.Replace("\r\n", "\n").Trim();
            if (string.IsNullOrEmpty(normalized)) return;

            lock (_syncLock)
            {
                if (!_isLoaded) LoadCore();
                // Moves an existing identical comment to the front instead of adding a duplicate.
                // Example: with history [B, A] and input A, the list becomes [A, B]. If a new
                // entry makes 51, RemoveRange(50, 1) drops the oldest.
                FreeComments.RemoveAll(c => string.Equals(c, normalized, StringComparison.Ordinal));
                FreeComments.Insert(0, normalized);
                if (FreeComments.Count > MaxFreeComments)
                    FreeComments.RemoveRange(MaxFreeComments, FreeComments.Count - MaxFreeComments);
                if (saveImmediately)
                    SaveCore();
            }
        }

        /// <summary>コメント支援ウィンドウからiniを一括編集する</summary>
        public static void SetFreeCommentsFromEditor(string rawLines, bool saveImmediately = true)
        {
            lock (_syncLock)
            {
                if (!_isLoaded) LoadCore();
                var list = new List<string>();
                if (!string.IsNullOrWhiteSpace(rawLines))
                {
                    var seen = new HashSet<string>(StringComparer.Ordinal);
                    // Splits on both CR and LF, and RemoveEmptyEntries removes the empty pieces a
                    // CRLF pair leaves. The first copy of a repeated line wins, and reading stops
                    // once 50 lines are kept.
                    foreach (var line in rawLines.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string t = line.Trim();
                        if (string.IsNullOrEmpty(t)) continue;
                        if (seen.Add(t))
                        {
                            list.Add(t);
                            if (list.Count >= MaxFreeComments) break;
                        }
                    }
                }
                // Replaces the list instance, so blank editor text clears the history.
                FreeComments = list;
                if (saveImmediately)
                    SaveCore();
            }
        }

        public static void SetHorseMemo(string raceKey, string kettoNum, string tags, string memo, bool saveImmediately = true)
        {
            // An empty race key is ignored, and nothing is saved.
            if (string.IsNullOrEmpty(raceKey)) return;
            lock (_syncLock)
            {
                if (!_isLoaded) LoadCore();
                // A null horse number gives a key that ends with the underscore alone.
                string key = MakeMemoKey(raceKey, kettoNum);
                string t = tags?.Trim() ?? "";
                string m = memo?.Replace("\r\n", "\n").Trim() ?? "";
                // Clearing both tags and memo deletes the entry instead of storing an empty pair.
                if (string.IsNullOrEmpty(t) && string.IsNullOrEmpty(m))
                {
                    _horseMemos.Remove(key);
                }
                else
                {
                    _horseMemos[key] = (t, m);
                    if (!string.IsNullOrEmpty(m))
                    {
                        // A non-empty memo is also moved to the front of FreeComments, with the
                        // same 50-item cap as RecordFreeComment, so memo text appears in the
                        // comment history.
                        FreeComments.RemoveAll(c => string.Equals(c, m, StringComparison.Ordinal));
                        FreeComments.Insert(0, m);
                        if (FreeComments.Count > MaxFreeComments)
                            FreeComments.RemoveRange(MaxFreeComments, FreeComments.Count - MaxFreeComments);
                    }
                }

                if (saveImmediately)
                    SaveCore();
            }
        }

        public static (string Tags, string Memo)? GetHorseMemo(string raceKey, string kettoNum)
        {
            if (string.IsNullOrEmpty(raceKey)) return null;
            lock (_syncLock)
            {
                if (!_isLoaded) LoadCore();
                // Returns null both for an empty race key and when no memo is stored for the pair.
                return _horseMemos.TryGetValue(MakeMemoKey(raceKey, kettoNum), out var memo) ? memo : null;
            }
        }

        public static List<(string RaceKey, string Tags, string Memo)> GetPastHorseMemos(string kettoNum, string excludeRaceKey)
        {
            var results = new List<(string RaceKey, string Tags, string Memo)>();
            if (string.IsNullOrEmpty(kettoNum)) return results;
            lock (_syncLock)
            {
                if (!_isLoaded) LoadCore();
                // Relies on MakeMemoKey's layout: a key ending in '_' plus the horse number
                // belongs to that horse, and stripping the suffix gives the race key. Example:
                // horse 'K7' matches 'R3_K7', which gives race key 'R3'.
                string suffix = "_" + kettoNum;
                // Keys are visited in descending ordinal order, the excluded race is skipped, and
                // at most five results are returned.
                foreach (var pair in _horseMemos.OrderByDescending(x => x.Key, StringComparer.Ordinal))
                {
                    if (!pair.Key.EndsWith(suffix, StringComparison.Ordinal)) continue;
                    string raceKey = pair.Key.Substring(0, pair.Key.Length - suffix.Length);
                    if (string.Equals(raceKey, excludeRaceKey, StringComparison.Ordinal)) continue;
                    results.Add((raceKey, pair.Value.Tags, pair.Value.Memo));
                    if (results.Count >= 5) break;
                }
            }
            return results;
        }

        public static string? TryGetSetting(string key)
        {
            lock (_syncLock)
            {
                if (!_isLoaded) LoadCore();
                // Only these six keys are known. Tags are returned joined by newlines, and empty
                // values or unknown keys return null.
                return key switch
                {
                    "CustomPaddockTags" => PaddockTags.Count > 0 ? string.Join("\n", PaddockTags) : null,
                    "CustomChokyoTags" => ChokyoTags.Count > 0 ? string.Join("\n", ChokyoTags) : null,
                    "LastTimestamp_RACE" => string.IsNullOrEmpty(LastTimestampRace) ? null : LastTimestampRace,
                    "LastTimestamp_SLOP" => string.IsNullOrEmpty(LastTimestampSlop) ? null : LastTimestampSlop,
                    "LastTimestamp_WOOD" => string.IsNullOrEmpty(LastTimestampWood) ? null : LastTimestampWood,
                    "LastRaceKey" => string.IsNullOrEmpty(LastRaceKey) ? null : LastRaceKey,
                    _ => null,
                };
            }
        }

        public static bool TrySetSetting(string key, string val, bool saveImmediately = true)
        {
            lock (_syncLock)
            {
                if (!_isLoaded) LoadCore();
                bool isKnown = true;
                switch (key)
                {
                    case "CustomPaddockTags":
                        // Tag text is parsed with the default tags as fallback, unlike LoadCore,
                        // which passes an empty fallback.
                        PaddockTags = HanseiDatabaseManager.ParseTagList(val, HanseiDatabaseManager.DefaultPaddockTags);
                        break;
                    case "CustomChokyoTags":
                        ChokyoTags = HanseiDatabaseManager.ParseTagList(val, HanseiDatabaseManager.DefaultChokyoTags);
                        break;
                    case "LastTimestamp_RACE":
                        LastTimestampRace = val?.Trim() ?? "";
                        break;
                    case "LastTimestamp_SLOP":
                        LastTimestampSlop = val?.Trim() ?? "";
                        break;
                    case "LastTimestamp_WOOD":
                        LastTimestampWood = val?.Trim() ?? "";
                        break;
                    case "LastRaceKey":
                        LastRaceKey = val?.Trim() ?? "";
                        break;
                    // An unknown key changes nothing, skips the save and returns false.
                    default: isKnown = false; break;
                }
                if (isKnown && saveImmediately)
                    SaveCore();
                return isKnown;
            }
        }

        // ---- ヘルパー ----
        private static string MakeMemoKey(string raceKey, string kettoNum) => raceKey + "_" + kettoNum;

        /// <summary>
        /// Doubles backslashes first, so the escapes added afterwards cannot be confused with
        /// literal text. CR is dropped, and LF and tab become '\n' and '\t'. Example: the text C:\x
        /// followed by a tab becomes the plain characters C:\\x\t.
        /// </summary>
        private static string Escape(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace("\\", "\\\\")
                    .Replace("\r", "")
                    .Replace("\n", "\\n")
                    .Replace("\t", "\\t");
        }

        /// <summary>
        /// Reverses Escape in one left-to-right pass, so an escaped backslash followed by 'n' reads
        /// back as a backslash and 'n', not as a newline. A backslash before any other character,
        /// or at the end, is kept as it is.
        /// </summary>
        private static string Unescape(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\\' && i + 1 < s.Length)
                {
                    char next = s[i + 1];
                    if (next == 'n') { sb.Append('\n'); i++; continue; }
                    if (next == 't') { sb.Append('\t'); i++; continue; }
                    if (next == '\\') { sb.Append('\\'); i++; continue; }
                }
                sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
