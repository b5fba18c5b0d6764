/*
 * Keeps one SQLite file of imported race results, per-horse runs and training times, plus user
 * notes, tags and paddock video positions, and copies the user-facing parts into the INI store
 * kept by IniConfigService. Initialize creates the schema and adds a late column. It then runs
 * data migrations chosen by the DbMigrationVersion setting, partly on a background task, and ends
 * by overwriting runner data from a second SQLite file when one is found. Import code feeds parsed
 * records through the Upsert methods on a connection and transaction the caller owns, and
 * CalculateRaceDevScores then recomputes the per-race scores. Reads of settings, tags, memos and
 * notes consult one store and fall back to the other, and several writes go to both.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace lanlaVik
{
    /// <summary>
    /// Has only static members and holds no state besides the fixed tag lists and category keys.
    /// Database methods open and dispose their own connection, with two exceptions. The three
    /// public Upsert methods run on the caller's connection and transaction, so one import batch
    /// commits or rolls back as a whole. UpsertCategoryNoteDbOnly reuses a connection its caller
    /// already opened.
    /// </summary>
    public class HanseiDatabaseManager
    {
        // ==========================================
        // データベース接続・初期化
        // ==========================================
        public static string DbPath
        {
            // Resolved on every access from the application base directory, so the database file
            // always sits next to the executable.
            get
            {
                // DBはアプリケーション直下に保管
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                return Path.Combine(dir, "lanlaVik.db");
            }
        }

        /// <summary>
        /// Built afresh from DbPath on each read, with no extra connection options.
        /// </summary>
        public static string ConnectionString => $"Data Source={DbPath}";

        /// <summary>
        /// 初回アクセス時にデータベースを初期化・生成します
        /// </summary>
        public static void Initialize()
        {
            // The other methods query tables that exist only after this batch, including
            // SystemSettings, which GetSetting reads further down.
            using (var conn = new SqliteConnection(ConnectionString))
            {
                conn.Open();

                using (var cmd = conn.CreateCommand())
                {
                    // Every statement is guarded with IF NOT EXISTS, so the batch can run again on
                    // an existing file. WAL journal mode is recorded in the database file, so
                    // later connections in this class also use it. The primary keys set the upsert
                    // targets used later: one runner per race and registration number, one
                    // training row per horse, date and course detail, one memo per race and horse,
                    // and one paddock position per race and horse number.
                    cmd.CommandText = @"
                PRAGMA journal_mode = WAL;
                PRAGMA synchronous = NORMAL;

                -- システム設定 / データ取込タイムスタンプテーブル
                CREATE TABLE IF NOT EXISTS SystemSettings (
                    Key TEXT PRIMARY KEY,
                    Value TEXT
                );

                -- 1. レース基本テーブル
                CREATE TABLE IF NOT EXISTS Races (
                    RaceKey TEXT PRIMARY KEY,       -- 年月日(8)+競馬場(2)+回次(2)+日次(2)+R(2)
                    RaceDate TEXT,                  -- YYYY-MM-DD
                    KeibajoCode TEXT,               -- 01:札幌 ... 10:小倉
                    KeibajoName TEXT,               -- 競馬場名
                    RaceNum INTEGER,                -- レース番号
                    RaceName TEXT,                  -- レース名
                    Kyori INTEGER,                  -- 距離
                    TrackCode TEXT,                 -- 芝/ダ/障
                    ShibaDa TEXT,                   -- 芝/ダ
                    BabaJotai TEXT,                 -- 良/稍/重/不
                    Grade TEXT                      -- G1/G2/G3/OP/1勝/2勝/3勝/新馬/未勝利
                );

                -- 2. レース出走馬成績 & 独自偏差値テーブル
                CREATE TABLE IF NOT EXISTS RaceHorses (
                    RaceKey TEXT,
                    HorseNum INTEGER,               -- 馬番
                    WakuNum INTEGER,                -- 枠番
                    KettoNum TEXT,                  -- 血統登録番号 (10桁)
                    HorseName TEXT,                 -- 馬名
                    KishuName TEXT,                 -- 騎手名
                    Futan REAL,                     -- 負担重量
                    Bataiju REAL,                   -- 馬体重
                    Zougen REAL,                    -- 増減
                    KakuteiChakujun INTEGER,        -- 確定着順
                    TimeStr TEXT,                   -- 走破タイム (例: 1:57.1)
                    TimeSec REAL,                   -- 走破タイム秒 (例: 117.1)
                    TimeDiff REAL,                  -- 着差秒
                    Ninki INTEGER,                  -- 単勝人気
                    TanshoOdds REAL,                -- 単勝オッズ
                    Kohan3F REAL,                   -- 上がり3F秒
                    CornerPass TEXT,                -- コーナー通過順 (例: 8-8-5-3)
                    
                    -- lanlaVik 独自計算パフォーマンス偏差値
                    DevScore REAL,                  -- レース内偏差値 (平均50)
                    DevRank INTEGER,                -- 偏差値順位
                    IsGoodRun INTEGER,              -- 好走判定フラグ (偏差値60以上)
                    IsBadRun INTEGER,               -- 凡走判定フラグ (人気裏切り/低偏差値)
                    PRIMARY KEY(RaceKey, KettoNum)
                );

                -- 3. 調教タイム履歴テーブル (坂路・ウッドの全ハロン＆ラップ)
                CREATE TABLE IF NOT EXISTS ChokyoLogs (
                    KettoNum TEXT,
                    ChokyoDate TEXT,                -- 調教年月日 YYYY-MM-DD
                    RaceDate TEXT,                  -- 対象レース年月日 (直前・中間判定用)
                    CourseType TEXT,                -- 坂路 / ウッド / コース
                    CourseDetail TEXT,              -- 栗東坂路 / 栗東CW / 美浦W など
                    Intensity TEXT,                 -- タイム自動判定 (一杯 / 強め / 馬なり)
                    F4 REAL,                        -- 4F合計
                    F3 REAL,                        -- 3F合計
                    F2 REAL,                        -- 2F合計
                    F1 REAL,                        -- 1F合計
                    Lap4_3 REAL,                    -- 4F-3F区間ラップ
                    Lap3_2 REAL,                    -- 3F-2F区間ラップ
                    Lap2_1 REAL,                    -- 2F-1F区間ラップ
                    IsAccelerating INTEGER,         -- 加速ラップフラグ (1:超加速, 0:通常, -1:減速)
                    ChokyoMovieKey TEXT,            -- レーシングビュアー調教キー (日付8+血統10)
                    PRIMARY KEY(KettoNum, ChokyoDate, CourseDetail)
                );

                -- 4. ユーザー反省ログ & 相馬眼タグテーブル
                CREATE TABLE IF NOT EXISTS HanseiMemos (
                    RaceKey TEXT,
                    KettoNum TEXT,
                    Tags TEXT,                      -- カンマ区切りタグ (トモの張り◎,一杯一致 等)
                    MemoText TEXT,                  -- 反省ノート
                    UpdatedAt TEXT,
                    PRIMARY KEY(RaceKey, KettoNum)
                );

                -- 5. レース別各馬パドック頭出し秒数テーブル (実測タイム記録)
                CREATE TABLE IF NOT EXISTS PaddockTimeOffsets (
                    RaceKey TEXT,
                    HorseNum INTEGER,
                    StartSeconds INTEGER,
                    EndSeconds INTEGER DEFAULT 0,
                    PRIMARY KEY(RaceKey, HorseNum)
                );

                -- 6. 激走馬・凡走馬 まとめノートテーブル (全体共通の2区分振り返り蓄積)
                CREATE TABLE IF NOT EXISTS CategoryNotes (
                    CategoryKey TEXT PRIMARY KEY,   -- 'GEKISO' または 'BONSO'
                    NoteText TEXT,
                    UpdatedAt TEXT
                );

                -- インデックス
                CREATE INDEX IF NOT EXISTS idx_races_date ON Races(RaceDate);
                CREATE INDEX IF NOT EXISTS idx_races_venue ON Races(RaceDate, KeibajoCode);
                CREATE INDEX IF NOT EXISTS idx_racehorses_race ON RaceHorses(RaceKey);
                CREATE INDEX IF NOT EXISTS idx_racehorses_ketto ON RaceHorses(KettoNum);
                CREATE INDEX IF NOT EXISTS idx_chokyo_ketto ON ChokyoLogs(KettoNum, ChokyoDate);
            ";
                    cmd.ExecuteNonQuery();

                    // Databases whose PaddockTimeOffsets table predates the EndSeconds column keep
                    // the old table, because CREATE TABLE IF NOT EXISTS does not alter it. This
                    // block adds the column once. Any failure here is swallowed and startup
                    // continues.
                    try
                    {
                        using (var alterCmd = conn.CreateCommand())
                        {
                            alterCmd.CommandText = "PRAGMA table_info(PaddockTimeOffsets)";
                            bool hasEndSec = false;
                            using (var reader = alterCmd.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    string colName = reader.GetString(1);
                                    if (string.Equals(colName, "EndSeconds", StringComparison.OrdinalIgnoreCase))
                                    {
                                        hasEndSec = true;
                                        break;
                                    }
                                }
                            }

                            if (!hasEndSec)
                            {
                                using (var addCmd = conn.CreateCommand())
                                {
                                    // Existing rows get 0 for the new column, so the range readers
                                    // return an end of 0 for them.
                                    addCmd.CommandText = "ALTER TABLE PaddockTimeOffsets ADD COLUMN EndSeconds INTEGER DEFAULT 0";
                                    addCmd.ExecuteNonQuery();
                                }
                            }
                        }
                    }
                    catch { }

                    // GetSetting skips the INI for this key and reads only the database. It
                    // returns "0" when the row is absent or the read fails, and "0", like any
                    // other unrecognised value, leads to the full migration below.
                    string migVer = GetSetting("DbMigrationVersion", "0");
                    // At version 4 only the race-name trimming is missing, and it runs
                    // synchronously before this method returns.
                    if (migVer == "4")
                    {
                        RunDataMigrationV5Only();
                    }
                    // The task is not awaited, so Initialize returns while these migrations and
                    // the repair may still be running on other connections. Each migration writes
                    // its own target version inside its transaction. A migration that throws is
                    // never committed, so the stored version stays unchanged and the step runs
                    // again on the next start.
                    Task.Run(() =>
                    {
                        // From version 2 the steps run in order: V3 stores version 3, V4 jumps
                        // straight to 5, and V5 repeats the race-name trimming V4 already did and
                        // stores 5 again.
                        if (migVer == "2")
                        {
                            RunDataMigrationV3Only();
                            RunDataMigrationV4Only();
                            RunDataMigrationV5Only();
                        }
                        else if (migVer == "3")
                        {
                            RunDataMigrationV4Only();
                            RunDataMigrationV5Only();
                        }
                        else if (migVer != "4" && migVer != "5")
                        {
                            RunFullDataMigration();
                        }
                        // Runs on every start, whatever the version, after the migrations in this
                        // task. No race key is passed, so only runner and race rows that still
                        // look uncorrected are touched.
                        RepairRaceHorsesFromKaminoyosou();
                    });
                }
            }
        }

        /// <summary>
        /// Strips a trailing '・' from race names and stores migration version 5, all in one
        /// transaction. If anything throws, the transaction is disposed uncommitted and the error
        /// is swallowed, so the stored version does not change.
        /// </summary>
        private static void RunDataMigrationV5Only()
        {
            try
            {
                using (var conn = new SqliteConnection(ConnectionString))
                {
                    conn.Open();
                    using (var trans = conn.BeginTransaction())
                    {
                        using (var cmd = conn.CreateCommand())
                        {
                            cmd.Transaction = trans;
                            cmd.CommandTimeout = 120;
                            // Only names ending in '・' change. A name starting with a digit loses
                            // its first character, because substr counts from 1. Trailing '・' and
                            // surrounding half- and full-width spaces are then trimmed, so '1X記念・'
                            // becomes 'X記念'. The final upsert keeps SystemSettings at one row per
                            // key.
                            cmd.CommandText = @"
                    UPDATE Races
                    SET RaceName = TRIM(
                        RTRIM(
                            CASE WHEN RaceName GLOB '[0-9]*' THEN substr(RaceName, 2) ELSE RaceName END,
                            '・'
                        ),
                        ' 　'
                    )
                    WHERE RaceName LIKE '%・';

                    INSERT INTO SystemSettings (Key, Value) VALUES ('DbMigrationVersion', '5')
                    ON CONFLICT(Key) DO UPDATE SET Value = excluded.Value;
                ";
                            cmd.ExecuteNonQuery();
                            trans.Commit();
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Converts numeric track-condition codes left in Races to their display characters and
        /// applies the V5 race-name trimming. It then stores version 5 directly, all in one
        /// transaction with errors swallowed.
        /// </summary>
        private static void RunDataMigrationV4Only()
        {
            try
            {
                using (var conn = new SqliteConnection(ConnectionString))
                {
                    conn.Open();
                    using (var trans = conn.BeginTransaction())
                    {
                        using (var cmd = conn.CreateCommand())
                        {
                            cmd.Transaction = trans;
                            cmd.CommandTimeout = 120;
                            // The CASE matches DecodeBaba: '1' to '4' become '良', '稍', '重' and
                            // '不', and '0' becomes empty. The WHERE limits the change to rows
                            // whose raw value is exactly one of those codes, so rows already
                            // decoded are left as they are.
                            cmd.CommandText = @"
                    UPDATE Races
                    SET BabaJotai = CASE TRIM(BabaJotai)
                        WHEN '1' THEN '良'
                        WHEN '2' THEN '稍'
                        WHEN '3' THEN '重'
                        WHEN '4' THEN '不'
                        WHEN '0' THEN ''
                        ELSE TRIM(BabaJotai)
                    END
                    WHERE BabaJotai IN ('0', '1', '2', '3', '4');

                    UPDATE Races
                    SET RaceName = TRIM(
                        RTRIM(
                            CASE WHEN RaceName GLOB '[0-9]*' THEN substr(RaceName, 2) ELSE RaceName END,
                            '・'
                        ),
                        ' 　'
                    )
                    WHERE RaceName LIKE '%・';

                    INSERT INTO SystemSettings (Key, Value) VALUES ('DbMigrationVersion', '5')
                    ON CONFLICT(Key) DO UPDATE SET Value = excluded.Value;
                ";
                            cmd.ExecuteNonQuery();
                            trans.Commit();
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Re-evaluates the acceleration flag on training rows marked accelerating whose last
        /// furlong F1 is slower than the limit for their course type, then stores version 3.
        /// </summary>
        private static void RunDataMigrationV3Only()
        {
            try
            {
                using (var conn = new SqliteConnection(ConnectionString))
                {
                    conn.Open();
                    using (var trans = conn.BeginTransaction())
                    {
                        using (var cmd = conn.CreateCommand())
                        {
                            cmd.Transaction = trans;
                            cmd.CommandTimeout = 120;
                            // The limit is 12.5 seconds when CourseType contains '坂路' and 12.0
                            // otherwise. Rows picked by the WHERE clause can never meet the
                            // accelerating branch again, so they end as 0 or -1. A non-slope row
                            // with F1 12.4 and Lap2_1 12.6 becomes 0. F1 13.2 with Lap2_1 12.6
                            // differs by 0.6 and becomes -1.
                            cmd.CommandText = @"
                    UPDATE ChokyoLogs
                    SET IsAccelerating = CASE
                        WHEN F1 <= 0 OR Lap2_1 <= 0 THEN 0
                        WHEN ROUND(Lap2_1 - F1, 1) >= 0.1
                             AND ((CourseType LIKE '%坂路%' AND F1 <= 12.5) OR (CourseType NOT LIKE '%坂路%' AND F1 <= 12.0)) THEN 1
                        WHEN ROUND(F1 - Lap2_1, 1) >= 0.5 OR (F4 > 0 AND F4 <= 56.0 AND F1 >= 13.0) THEN -1
                        ELSE 0
                    END
                    WHERE IsAccelerating = 1
                      AND ((CourseType LIKE '%坂路%' AND F1 > 12.5) OR (CourseType NOT LIKE '%坂路%' AND F1 > 12.0));

                    INSERT INTO SystemSettings (Key, Value) VALUES ('DbMigrationVersion', '3')
                    ON CONFLICT(Key) DO UPDATE SET Value = excluded.Value;
                ";
                            cmd.ExecuteNonQuery();
                            trans.Commit();
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Rewrites every training row and the race table for databases with no recognised
        /// migration version, in one transaction. The order is fixed: race-name replacements,
        /// course-name normalisation, tenfold value correction, restoration of the cumulative 3F
        /// and 2F totals, reclassification of intensity and acceleration, then the V4 and V5
        /// race-table steps and version 5. The classification has to come after the corrections,
        /// because it reads the corrected times.
        /// </summary>
        private static void RunFullDataMigration()
        {
            try
            {
                using (var conn = new SqliteConnection(ConnectionString))
                {
                    conn.Open();
                    using (var trans = conn.BeginTransaction())
                    {
                        using (var cmd = conn.CreateCommand())
                        {
                            cmd.Transaction = trans;
                            cmd.CommandTimeout = 120;
                            // Course renames use UPDATE OR REPLACE: when the new CourseDetail
                            // would collide with an existing row for the same horse and date,
                            // SQLite deletes that row and keeps the renamed one. F1, Lap2_1 and
                            // Lap3_2 values between 100 and 350 are divided by ten, so 124 becomes
                            // 12.4. The total restoration relies on SQLite evaluating every SET
                            // expression against the old row. F3 15.2, F2 13.1 and F1 12.4 give F3
                            // 40.7, F2 25.5, Lap3_2 15.2 and Lap2_1 13.1. F3 is then above 25, so
                            // running it again leaves the row alone.
                            cmd.CommandText = @"
                    UPDATE Races SET RaceName = REPLACE(RaceName, 'e花賞', '菊花賞') WHERE RaceName LIKE '%e花賞%';
                    UPDATE Races SET RaceName = REPLACE(RaceName, 'Jノープス', 'カノープス') WHERE RaceName LIKE '%Jノープス%';
                    UPDATE Races SET RaceName = REPLACE(RaceName, '_ステークス', 'ブラジルステークス') WHERE RaceName LIKE '%_ステークス%';

                    -- 未正規化のコース名のみ補正（補正済み行はスキップ）
                    UPDATE OR REPLACE ChokyoLogs SET CourseDetail = '栗東CW' WHERE CourseDetail != '栗東CW' AND CourseDetail LIKE '栗東%' AND CourseDetail NOT LIKE '%坂路%' AND (CourseType = 'ウッド' OR CourseDetail GLOB '栗東[0-9][0-9][0-9][0-9]');
                    UPDATE OR REPLACE ChokyoLogs SET CourseDetail = '美浦W' WHERE CourseDetail != '美浦W' AND CourseDetail LIKE '美浦%' AND CourseDetail NOT LIKE '%坂路%' AND (CourseType = 'ウッド' OR CourseDetail GLOB '美浦[0-9][0-9][0-9][0-9]');
                    UPDATE OR REPLACE ChokyoLogs SET CourseDetail = '栗東坂路' WHERE CourseDetail != '栗東坂路' AND CourseDetail LIKE '栗東%' AND CourseType = '坂路';
                    UPDATE OR REPLACE ChokyoLogs SET CourseDetail = '美浦坂路' WHERE CourseDetail != '美浦坂路' AND CourseDetail LIKE '美浦%' AND CourseType = '坂路';

                    -- 調教1F・区間ラップ等の10倍値（桁ずれ・桁落ち）の自動補正
                    UPDATE ChokyoLogs SET F1 = ROUND(F1 / 10.0, 1) WHERE F1 >= 100.0 AND F1 <= 350.0;
                    UPDATE ChokyoLogs SET Lap2_1 = ROUND(Lap2_1 / 10.0, 1) WHERE Lap2_1 >= 100.0 AND Lap2_1 <= 350.0;
                    UPDATE ChokyoLogs SET Lap3_2 = ROUND(Lap3_2 / 10.0, 1) WHERE Lap3_2 >= 100.0 AND Lap3_2 <= 350.0;

                    -- 旧パーサーでF3に区間ラップ（例: 15.2秒）が入っていた場合の3F合計タイム復元
                    UPDATE ChokyoLogs 
                    SET F3 = ROUND(F3 + F2 + F1, 1),
                        F2 = ROUND(F2 + F1, 1),
                        Lap3_2 = F3,
                        Lap2_1 = F2
                    WHERE F3 > 0 AND F3 < 25.0 AND F2 > 0 AND F2 < 25.0 AND F1 > 0 AND F1 < 25.0;

                    -- 全件の調教強さ（タイム自動推定）および終い加速フラグ（2F-1F vs ラスト1F）を再判定
                    UPDATE ChokyoLogs
                    SET
                        Intensity = CASE
                            WHEN F4 <= 0 AND F3 <= 0 AND F1 <= 0 THEN '-'
                            WHEN CourseType LIKE '%坂路%' THEN
                                CASE
                                    WHEN (F4 > 0 AND F4 <= 52.5) OR (F4 > 0 AND F4 <= 53.8 AND F1 > 0 AND F1 <= 12.3) THEN '一杯'
                                    WHEN (F4 > 0 AND F4 <= 54.8) OR (F3 > 0 AND F3 <= 39.8) OR (F1 > 0 AND F1 <= 12.8) THEN '強め'
                                    ELSE '馬なり'
                                END
                            ELSE
                                CASE
                                    WHEN (F4 > 0 AND F4 <= 51.5) OR (F4 > 0 AND F4 <= 53.0 AND F1 > 0 AND F1 <= 11.6) THEN '一杯'
                                    WHEN (F4 > 0 AND F4 <= 54.0) OR (F3 > 0 AND F3 <= 39.2) OR (F1 > 0 AND F1 <= 12.2) THEN '強め'
                                    ELSE '馬なり'
                                END
                        END,
                        IsAccelerating = CASE
                            WHEN F1 <= 0 OR Lap2_1 <= 0 THEN 0
                            WHEN ROUND(Lap2_1 - F1, 1) >= 0.1
                                 AND ((CourseType LIKE '%坂路%' AND F1 <= 12.5) OR (CourseType NOT LIKE '%坂路%' AND F1 <= 12.0)) THEN 1
                            WHEN ROUND(F1 - Lap2_1, 1) >= 0.5 OR (F4 > 0 AND F4 <= 56.0 AND F1 >= 13.0) THEN -1
                            ELSE 0
                        END;

                    UPDATE Races
                    SET BabaJotai = CASE TRIM(BabaJotai)
                        WHEN '1' THEN '良'
                        WHEN '2' THEN '稍'
                        WHEN '3' THEN '重'
                        WHEN '4' THEN '不'
                        WHEN '0' THEN ''
                        ELSE TRIM(BabaJotai)
                    END
                    WHERE BabaJotai IN ('0', '1', '2', '3', '4');

                    UPDATE Races
                    SET RaceName = TRIM(
                        RTRIM(
                            CASE WHEN RaceName GLOB '[0-9]*' THEN substr(RaceName, 2) ELSE RaceName END,
                            '・'
                        ),
                        ' 　'
                    )
                    WHERE RaceName LIKE '%・';

                    INSERT INTO SystemSettings (Key, Value) VALUES ('DbMigrationVersion', '5')
                    ON CONFLICT(Key) DO UPDATE SET Value = excluded.Value;
                ";
                            // In the reclassification, a slope row with F4 53.5 and F1 12.2 passes
                            // the second '一杯' test. A non-slope row with F4 53.8 and nothing
                            // faster gets '強め', and rows whose F4, F3 and F1 are all non-positive
                            // get '-'. Acceleration is 1 when the last furlong beats the previous
                            // one by at least 0.1 within the course limit, such as Lap2_1 12.3 and
                            // F1 12.1 on a slope. It is -1 when F1 is at least 0.5 slower, or when
                            // F4 is at most 56.0 and F1 is 13.0 or slower.
                            cmd.ExecuteNonQuery();
                            trans.Commit();
                        }
                    }
                }
            }
            catch { }
        }

        // ==========================================
        // システム設定取得・ユーザーカスタムタグ永続化
        // ==========================================

        /// <summary>ユーザー設定の取得（起動時・表示時）。INI 優先、なければ DB を参照。</summary>
        public static string GetSetting(string key, string def = "")
        {
            // Every key except DbMigrationVersion is looked up in the INI first, and a non-empty
            // INI value is returned without touching the database. The migration version is read
            // only from the database.
            if (key != "DbMigrationVersion")
            {
                string iniVal = IniConfigService.TryGetSetting(key);
                if (!string.IsNullOrEmpty(iniVal))
                    return iniVal;
            }

            string val = GetSettingFromDb(key, def);

            // A database value that is non-empty and differs from the default is copied into the
            // INI and saved at once, so the next lookup for this key is answered by the INI. A
            // value equal to def is not copied.
            if (key != "DbMigrationVersion" && !string.IsNullOrEmpty(val) && val != def)
            {
                IniConfigService.TrySetSetting(key, val, saveImmediately: true);
            }

            return val;
        }

        /// <summary>
        /// Returns def when the key is missing and also when opening or querying the database
        /// throws, so callers cannot tell an absent row from a failed read.
        /// </summary>
        private static string GetSettingFromDb(string key, string def = "")
        {
            try
            {
                using (var conn = new SqliteConnection(ConnectionString))
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT Value FROM SystemSettings WHERE Key = @k";
                        cmd.Parameters.AddWithValue("@k", key);
                        object res = cmd.ExecuteScalar();
                        // ExecuteScalar yields null when no row matches. A stored NULL comes back
                        // as DBNull, whose ToString is empty, so that case returns an empty string
                        // instead of def.
                        return res != null ? (res.ToString() ?? def) : def;
                    }
                }
            }
            catch { return def; }
        }

        /// <summary>ユーザー設定の更新・保存。DbMigrationVersion は DB のみ。それ以外は INI にも書く。</summary>
        public static void SetSetting(string key, string val)
        {
            // Writes the INI before the database. The migration version never goes to the INI,
            // which matches the read side in GetSetting.
            if (key != "DbMigrationVersion")
                IniConfigService.TrySetSetting(key, val, saveImmediately: true);

            SetSettingToDb(key, val);
        }

        /// <summary>
        /// Keeps one row per key. Any database error is swallowed, so a failed write leaves the
        /// earlier value in place without notice.
        /// </summary>
        private static void SetSettingToDb(string key, string val)
        {
            try
            {
                using (var conn = new SqliteConnection(ConnectionString))
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        // Parameters carry both key and value, so keys and values of any content
                        // are stored as given.
                        cmd.CommandText = @"
                INSERT INTO SystemSettings (Key, Value) VALUES (@k, @v)
                ON CONFLICT(Key) DO UPDATE SET Value = excluded.Value;";
                        cmd.Parameters.AddWithValue("@k", key);
                        cmd.Parameters.AddWithValue("@v", val);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch { }
        }

        /// <summary>起動時の INI / DB 同期（欠損ファイル補完・設定画面表示用）。</summary>
        public static void SyncIniOnStartup()
        {
            // Loads the INI and fills each part it lacks from the database: tag lists, the three
            // import timestamps, horse memos and category notes. The iniFileMissing flag becomes
            // true whenever something is copied in, and the file is saved once at the end. When
            // the file exists and nothing needs copying, nothing is written.
            IniConfigService.Load();
            bool iniFileMissing = !File.Exists(IniConfigService.IniPath);

            var paddock = IniConfigService.PaddockTags;
            var chokyo = IniConfigService.ChokyoTags;

            // An empty tag list counts as missing. The database copy is used when present, and
            // otherwise ParseTagList falls back to the built-in defaults, so neither list is empty
            // after this step.
            if (paddock.Count == 0)
            {
                paddock = ParseTagList(GetSettingFromDb("CustomPaddockTags", ""), DefaultPaddockTags);
                iniFileMissing = true;
            }
            if (chokyo.Count == 0)
            {
                chokyo = ParseTagList(GetSettingFromDb("CustomChokyoTags", ""), DefaultChokyoTags);
                iniFileMissing = true;
            }
            IniConfigService.SetTags(paddock, chokyo, saveImmediately: false);

            // Each timestamp is copied only when the INI value is empty and the database one is
            // not. A non-empty INI value is never overwritten from the database.
            if (string.IsNullOrEmpty(IniConfigService.LastTimestampRace))
            {
                string ts = GetSettingFromDb("LastTimestamp_RACE", "");
                if (!string.IsNullOrEmpty(ts))
                {
                    IniConfigService.LastTimestampRace = ts;
                    iniFileMissing = true;
                }
            }
            if (string.IsNullOrEmpty(IniConfigService.LastTimestampSlop))
            {
                string ts = GetSettingFromDb("LastTimestamp_SLOP", "");
                if (!string.IsNullOrEmpty(ts))
                {
                    IniConfigService.LastTimestampSlop = ts;
                    iniFileMissing = true;
                }
            }
            if (string.IsNullOrEmpty(IniConfigService.LastTimestampWood))
            {
                string ts = GetSettingFromDb("LastTimestamp_WOOD", "");
                if (!string.IsNullOrEmpty(ts))
                {
                    IniConfigService.LastTimestampWood = ts;
                    iniFileMissing = true;
                }
            }

            // Horse memos are imported only when the INI holds none at all. A database failure
            // part-way is swallowed, and the memos copied so far are kept.
            if (IniConfigService.HorseMemoCount == 0)
            {
                try
                {
                    using (var conn = new SqliteConnection(ConnectionString))
                    {
                        conn.Open();
                        using (var cmd = conn.CreateCommand())
                        {
                            // Rows arrive in ascending UpdatedAt order. NULL tags or text read as
                            // empty through COALESCE, so rows with both blank are skipped just
                            // below.
                            cmd.CommandText = "SELECT RaceKey, KettoNum, COALESCE(Tags, ''), COALESCE(MemoText, '') FROM HanseiMemos ORDER BY UpdatedAt ASC";
                            using (var reader = cmd.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    string raceKey = reader.GetString(0);
                                    string ketto = reader.GetString(1);
                                    string tags = reader.GetString(2);
                                    string memo = reader.GetString(3);
                                    if (string.IsNullOrWhiteSpace(tags) && string.IsNullOrWhiteSpace(memo))
                                        continue;
                                    IniConfigService.SetHorseMemo(raceKey, ketto, tags, memo, saveImmediately: false);
                                    iniFileMissing = true;
                                }
                            }
                        }
                    }
                }
                catch { }
            }

            try
            {
                using (var conn = new SqliteConnection(ConnectionString))
                {
                    conn.Open();
                    // Category notes sync in both directions. A note found only in the database is
                    // copied into the INI, and a note found only in the INI is written to the
                    // database. When both hold text, or neither does, nothing changes.
                    foreach (string cat in new[] { CategoryGekiso, CategoryBonso })
                    {
                        string dbNote = "";
                        using (var cmd = conn.CreateCommand())
                        {
                            cmd.CommandText = "SELECT COALESCE(NoteText, '') FROM CategoryNotes WHERE CategoryKey = @k";
                            cmd.Parameters.AddWithValue("@k", cat);
                            var res = cmd.ExecuteScalar();
                            if (res != null && res != DBNull.Value) dbNote = res.ToString() ?? "";
                        }
                        string iniNote = IniConfigService.GetCategoryNote(cat);
                        if (!string.IsNullOrWhiteSpace(dbNote) && string.IsNullOrWhiteSpace(iniNote))
                        {
                            IniConfigService.SetCategoryNote(cat, dbNote, saveImmediately: false);
                            iniFileMissing = true;
                        }
                        else if (string.IsNullOrWhiteSpace(dbNote) && !string.IsNullOrWhiteSpace(iniNote))
                        {
                            UpsertCategoryNoteDbOnly(conn, cat, iniNote, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                        }
                    }
                }
            }
            catch { }

            if (iniFileMissing)
                IniConfigService.Save();
        }

        /// <summary>
        /// Splits on ASCII commas, the Japanese comma '、' and line breaks, trims each part, and
        /// keeps the first occurrence of each exact string in input order; "A, B、A\nC" gives A, B,
        /// C. When nothing survives, including for null or blank input, the fallback items are
        /// added as they are, without trimming or duplicate removal.
        /// </summary>
        public static List<string> ParseTagList(string raw, IEnumerable<string> fallback)
        {
            var list = new List<string>();
            if (!string.IsNullOrWhiteSpace(raw))
            {
                var seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (var p in raw.Split(new[] { ',', '、', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string t = p.Trim();
                    if (!string.IsNullOrEmpty(t) && seen.Add(t))
                        list.Add(t);
                }
            }
            if (list.Count == 0)
                list.AddRange(fallback);
            return list;
        }

        /// <summary>
        /// Prefers the INI list and returns a copy, so callers can change the result without
        /// affecting IniConfigService. An empty INI list falls back to the database setting and
        /// then to the defaults.
        /// </summary>
        public static List<string> GetConfiguredPaddockTags()
        {
            IniConfigService.EnsureLoaded();
            if (IniConfigService.PaddockTags.Count > 0)
                return new List<string>(IniConfigService.PaddockTags);
            return ParseTagList(GetSettingFromDb("CustomPaddockTags", ""), DefaultPaddockTags);
        }

        /// <summary>
        /// Same lookup order as GetConfiguredPaddockTags, applied to the training tags.
        /// </summary>
        public static List<string> GetConfiguredChokyoTags()
        {
            IniConfigService.EnsureLoaded();
            if (IniConfigService.ChokyoTags.Count > 0)
                return new List<string>(IniConfigService.ChokyoTags);
            return ParseTagList(GetSettingFromDb("CustomChokyoTags", ""), DefaultChokyoTags);
        }

        /// <summary>
        /// Raw text goes through ParseTagList first, so blank input stores the defaults. The
        /// database copies are joined with line breaks, which ParseTagList splits again when
        /// SyncIniOnStartup or the getters read them back.
        /// </summary>
        public static void SaveConfiguredTags(string paddockRaw, string chokyoRaw)
        {
            var paddock = ParseTagList(paddockRaw, DefaultPaddockTags);
            var chokyo = ParseTagList(chokyoRaw, DefaultChokyoTags);
            IniConfigService.SetTags(paddock, chokyo, saveImmediately: true);

            SetSettingToDb("CustomPaddockTags", string.Join("\n", paddock));
            SetSettingToDb("CustomChokyoTags", string.Join("\n", chokyo));
        }

        // レース基本のインサート/更新
        public static void UpsertRace(ParsedRaceRecord r, SqliteConnection conn, SqliteTransaction trans)
        {
            // Inserts a race. When the RaceKey already exists, only RaceName, Kyori and BabaJotai
            // are updated, and the date, venue, track and grade columns keep the values from the
            // first insert.
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = trans;
                cmd.CommandText = @"
                INSERT INTO Races (RaceKey, RaceDate, KeibajoCode, KeibajoName, RaceNum, RaceName, Kyori, TrackCode, ShibaDa, BabaJotai, Grade)
                VALUES (@RaceKey, @RaceDate, @KeibajoCode, @KeibajoName, @RaceNum, @RaceName, @Kyori, @TrackCode, @ShibaDa, @BabaJotai, @Grade)
                ON CONFLICT(RaceKey) DO UPDATE SET
                    RaceName = excluded.RaceName,
                    Kyori = excluded.Kyori,
                    BabaJotai = excluded.BabaJotai;
            ";

                // MonthDay is read as MMDD, so Year 2024 with MonthDay '1020' gives '2024-10-20'.
                // A MonthDay shorter than four characters makes Substring throw, which aborts the
                // caller's batch.
                string fmtDate = $"{r.Year}-{r.MonthDay.Substring(0, 2)}-{r.MonthDay.Substring(2, 2)}";
                string keibajo = DecodeKeibajo(r.KeibajoCode);

                // 芝(22以下) / ダ・障(23以上)
                bool isShiba = int.TryParse(r.TrackCode, out int tCode) && tCode <= 22;
                // A track code that parses to 22 or less counts as turf. Anything larger or
                // non-numeric is stored as 'ダ'.
                string shibaDaRaw = isShiba ? "芝" : "ダ";

                // 芝コースの場合は芝馬場、ダートの場合はダート馬場を読み込む
                // 有効な値でない場合は逆側の馬場データを使う
                string babaShiba = r.BabaJotaiShiba;
                string babaDa = r.BabaJotaiDa;
                string rawBaba = "";
                bool shibaValid = (babaShiba == "1" || babaShiba == "2" || babaShiba == "3" || babaShiba == "4");
                bool daValid = (babaDa == "1" || babaDa == "2" || babaDa == "3" || babaDa == "4");

                // Codes '1' to '4' count as valid conditions. A turf race uses the turf code and
                // falls back to the dirt code when the turf code is invalid; a dirt race does the
                // reverse. A turf race with turf '0' and dirt '2' stores '稍'. When neither code is
                // valid, the chosen raw value still goes through DecodeBaba.
                if (isShiba)
                {
                    rawBaba = shibaValid ? babaShiba : babaDa;
                }
                else
                {
                    rawBaba = daValid ? babaDa : babaShiba;
                }
                string babaJotai = DecodeBaba(rawBaba);

                cmd.Parameters.AddWithValue("@RaceKey", r.RaceKey);
                cmd.Parameters.AddWithValue("@RaceDate", fmtDate);
                cmd.Parameters.AddWithValue("@KeibajoCode", r.KeibajoCode);
                cmd.Parameters.AddWithValue("@KeibajoName", keibajo);
                cmd.Parameters.AddWithValue("@RaceNum", r.RaceNum);
                cmd.Parameters.AddWithValue("@RaceName", r.RaceName);
                cmd.Parameters.AddWithValue("@Kyori", r.Kyori);
                cmd.Parameters.AddWithValue("@TrackCode", r.TrackCode);
                cmd.Parameters.AddWithValue("@ShibaDa", shibaDaRaw);
                cmd.Parameters.AddWithValue("@BabaJotai", babaJotai);
                // Grade is always written empty, and the conflict update does not touch it.
                cmd.Parameters.AddWithValue("@Grade", "");

                cmd.ExecuteNonQuery();
            }
        }

        // 出走馬レコードのインサート/更新
        public static void UpsertRaceHorse(ParsedSeRecord h, SqliteConnection conn, SqliteTransaction trans)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = trans;
                // New rows start with DevScore 50, DevRank 0 and both run flags 0. The conflict
                // update refreshes only the result columns, so scores already written by
                // CalculateRaceDevScores survive a reimport of the same runner until that method
                // runs again.
                cmd.CommandText = @"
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

                // 増減符号と数値化
                double zougen = 0;
                // Parsed with the current culture: a signed string such as '+4' or '-6' becomes 4
                // or -6, and blank or unparsable text becomes 0.
                if (double.TryParse(h.Zougen, out double z)) zougen = z;

                // コーナー通過順の結合
                var passList = new List<int>();
                // Corners that are zero or not integers are dropped, so positions '3', '0', '5',
                // '2' join to '3-5-2'. With none left the value is '-'. FormatCorners applies the
                // same rule to integers.
                if (int.TryParse(h.Corner1, out int c1) && c1 > 0) passList.Add(c1);
                if (int.TryParse(h.Corner2, out int c2) && c2 > 0) passList.Add(c2);
                if (int.TryParse(h.Corner3, out int c3) && c3 > 0) passList.Add(c3);
                if (int.TryParse(h.Corner4, out int c4) && c4 > 0) passList.Add(c4);
                string cornerPass = passList.Count > 0 ? string.Join("-", passList) : "-";

                cmd.Parameters.AddWithValue("@RaceKey", h.RaceKey);
                cmd.Parameters.AddWithValue("@HorseNum", h.HorseNum);
                cmd.Parameters.AddWithValue("@WakuNum", h.WakuNum);
                cmd.Parameters.AddWithValue("@KettoNum", h.KettoNum);
                cmd.Parameters.AddWithValue("@HorseName", h.HorseName);
                // The jockey name goes through CleanKishuName before storage, so a blank name is
                // stored as '-'.
                cmd.Parameters.AddWithValue("@KishuName", CleanKishuName(h.KishuName));
                cmd.Parameters.AddWithValue("@Futan", h.Futan);
                cmd.Parameters.AddWithValue("@Bataiju", h.Bataiju);
                cmd.Parameters.AddWithValue("@Zougen", zougen);
                cmd.Parameters.AddWithValue("@KakuteiChakujun", h.KakuteiChakujun);
                cmd.Parameters.AddWithValue("@TimeStr", h.TimeStr);
                cmd.Parameters.AddWithValue("@TimeSec", h.TimeSec);
                cmd.Parameters.AddWithValue("@TimeDiff", h.TimeDiff);
                cmd.Parameters.AddWithValue("@Ninki", h.Ninki);
                cmd.Parameters.AddWithValue("@TanshoOdds", h.TanshoOdds);
                cmd.Parameters.AddWithValue("@Kohan3F", h.Kohan3F);
                cmd.Parameters.AddWithValue("@CornerPass", cornerPass);

                cmd.ExecuteNonQuery();
            }
        }

        // 調教記録のインサート/更新
        public static void UpsertChokyo(ParsedChokyoRecord c, SqliteConnection conn, SqliteTransaction trans)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = trans;
                // On conflict only the intensity and the times are refreshed, and CourseType keeps
                // its first value. CourseDetail is part of the key, so the same horse on the same
                // day on two courses gives two rows.
                cmd.CommandText = @"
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

                // The date loses its hyphens and the blood registration number is appended.
                // For example, "2024-10-20" with "2019105678" gives "202410202019105678".
                string movieKey = c.ChokyoDate.Replace("-", "") + c.KettoNum; // YYYYMMDD + 血統

                cmd.Parameters.AddWithValue("@KettoNum", c.KettoNum);
                cmd.Parameters.AddWithValue("@ChokyoDate", c.ChokyoDate);
                // RaceDate is always inserted empty here and is not in the conflict update.
                cmd.Parameters.AddWithValue("@RaceDate", "");
                cmd.Parameters.AddWithValue("@CourseType", c.CourseType);
                cmd.Parameters.AddWithValue("@CourseDetail", c.CourseDetail);
                cmd.Parameters.AddWithValue("@Intensity", c.Intensity);
                cmd.Parameters.AddWithValue("@F4", c.F4);
                cmd.Parameters.AddWithValue("@F3", c.F3);
                cmd.Parameters.AddWithValue("@F2", c.F2);
                cmd.Parameters.AddWithValue("@F1", c.F1);
                cmd.Parameters.AddWithValue("@Lap4_3", c.Lap4_3);
                cmd.Parameters.AddWithValue("@Lap3_2", c.Lap3_2);
                cmd.Parameters.AddWithValue("@Lap2_1", c.Lap2_1);
                cmd.Parameters.AddWithValue("@IsAccelerating", c.IsAccelerating);
                cmd.Parameters.AddWithValue("@ChokyoMovieKey", movieKey);

                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// レースの独自偏差値 (PerformanceScore) を算出してデータベース更新
        /// </summary>
        public static void CalculateRaceDevScores()
        {
            // Recomputes scores for every race in RaceHorses on each call, not only for new races.
            // All reads finish before one transaction applies the updates. A failure while reading
            // writes nothing, and a failure while writing rolls the whole update back before the
            // exception reaches the caller.
            using (var conn = new SqliteConnection(ConnectionString))
            {
                conn.Open();

                var raceKeys = new List<string>();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT DISTINCT RaceKey FROM RaceHorses";
                    using (var rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read()) raceKeys.Add(rdr.GetString(0));
                    }
                }

                // Collected in memory so the updates run after every read command has been
                // disposed.
                var updates = new List<(string rk, string kt, double dev, int good, int bad)>();

                foreach (var rk in raceKeys)
                {
                    var horses = new List<RaceHorseInput>();
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT KettoNum, TimeSec, Futan, KakuteiChakujun, Ninki FROM RaceHorses WHERE RaceKey = @rk";
                        cmd.Parameters.AddWithValue("@rk", rk);
                        using (var rdr = cmd.ExecuteReader())
                        {
                            while (rdr.Read())
                            {
                                // TimeSec, Futan, KakuteiChakujun and Ninki are read with typed
                                // getters, so a NULL in any of them makes the read throw.
                                horses.Add(new RaceHorseInput
                                {
                                    KettoNum = rdr.GetString(0),
                                    TimeSec = rdr.GetDouble(1),
                                    Futan = rdr.GetDouble(2),
                                    KakuteiChakujun = rdr.GetInt32(3),
                                    Ninki = rdr.GetInt32(4)
                                });
                            }
                        }
                    }

                    if (horses.Count == 0) continue;

                    var devs = CalculateDev(horses);

                    foreach (var h in horses)
                    {
                        // A horse missing from the score map falls back to 50. CalculateDev
                        // returns an entry for each horse it receives, so this only guards the
                        // lookup.
                        double dev = devs.ContainsKey(h.KettoNum) ? devs[h.KettoNum] : 50.0;
                        int isGood = dev >= 60.0 ? 1 : 0;
                        // A good run is a score of 60 or more. A bad run is a score of 45 or less,
                        // or a horse with Ninki of 3 or lower that finished fourth or worse with a
                        // score under 50. Ninki 2, position 6 and score 48 is flagged bad and not
                        // good.
                        int isBad = (dev <= 45.0 || (h.Ninki <= 3 && h.KakuteiChakujun >= 4 && dev < 50.0)) ? 1 : 0;
                        updates.Add((rk, h.KettoNum, dev, isGood, isBad));
                    }
                }

                // With no runners anywhere there is nothing to write, and no transaction is
                // opened.
                if (updates.Count == 0) return;

                using (var trans = conn.BeginTransaction())
                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = trans;
                    cmd.CommandText = @"
                UPDATE RaceHorses 
                SET DevScore = @Dev, IsGoodRun = @IsGood, IsBadRun = @IsBad
                WHERE RaceKey = @rk AND KettoNum = @kt
            ";
                    // One command with typed parameters is reused for every row, and only the
                    // values change on each pass. DevRank is not written here.
                    var pDev = cmd.Parameters.Add("@Dev", SqliteType.Real);
                    var pGood = cmd.Parameters.Add("@IsGood", SqliteType.Integer);
                    var pBad = cmd.Parameters.Add("@IsBad", SqliteType.Integer);
                    var pRk = cmd.Parameters.Add("@rk", SqliteType.Text);
                    var pKt = cmd.Parameters.Add("@kt", SqliteType.Text);

                    foreach (var upd in updates)
                    {
                        pDev.Value = upd.dev;
                        pGood.Value = upd.good;
                        pBad.Value = upd.bad;
                        pRk.Value = upd.rk;
                        pKt.Value = upd.kt;
                        cmd.ExecuteNonQuery();
                    }

                    trans.Commit();
                }
            }
        }

        /// <summary>
        /// Scores one race. Each usable runner gets perf = TimeSec - (Futan - 57) * 0.2, so lower
        /// is better and each kilogram above 57 takes 0.2 seconds off. The score is 50 plus ten
        /// times the number of population standard deviations perf lies below the race mean,
        /// rounded to one decimal.
        /// </summary>
        private static Dictionary<string, double> CalculateDev(List<RaceHorseInput> horses)
        {
            var result = new Dictionary<string, double>();
            var values = new List<double>();

            foreach (var h in horses)
            {
                // Only runners with a time above 10 seconds and a positive finishing position
                // enter the mean and the deviation.
                if (h.TimeSec > 10.0 && h.KakuteiChakujun > 0)
                {
                    double perf = h.TimeSec - ((h.Futan - 57.0) * 0.2);
                    values.Add(perf);
                }
            }

            // With fewer than two usable runners there is no spread to measure, so every horse,
            // usable or not, gets 50.
            if (values.Count < 2)
            {
                foreach (var h in horses) result[h.KettoNum] = 50.0;
                return result;
            }

            double avg = 0;
            foreach (var d in values) avg += d;
            avg /= values.Count;

            double variance = 0;
            foreach (var d in values) variance += Math.Pow(d - avg, 2);
            double stdev = Math.Sqrt(variance / values.Count);
            // The deviation is floored at 0.05 so identical times cannot divide by zero. Two perf
            // values of 120.0 give a deviation of 0, which is raised to 0.05, and both horses
            // score 50.
            if (stdev < 0.05) stdev = 0.05;

            foreach (var h in horses)
            {
                if (h.TimeSec > 10.0 && h.KakuteiChakujun > 0)
                {
                    double perf = h.TimeSec - ((h.Futan - 57.0) * 0.2);
                    // Perf values 120.0 and 121.0 give mean 120.5 and deviation 0.5, so the faster
                    // horse scores 50 + 0.5 / 0.5 * 10 = 60 and the slower 40. A horse carrying 59
                    // with TimeSec 120.4 has perf 120.0.
                    double dev = 50.0 + (avg - perf) / stdev * 10.0;
                    result[h.KettoNum] = Math.Round(dev, 1);
                }
                else
                {
                    // Once the race has at least two usable runners, any runner without a usable
                    // time or position gets a fixed 30.
                    result[h.KettoNum] = 30.0;
                }
            }

            return result;
        }

        /// <summary>
        /// インポート対象の登録済みレース数・出走馬数・調教数の合計を返します。
        /// </summary>
        public static (int Races, int Horses, int Chokyo) GetDatabaseStats()
        {
            // Runs three separate COUNT queries. If any step throws, all three counts come back as
            // 0.
            try
            {
                using (var conn = new SqliteConnection(ConnectionString))
                {
                    conn.Open();
                    int races = 0, horses = 0, chokyo = 0;
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT COUNT(*) FROM Races";
                        races = Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
                    }
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT COUNT(*) FROM RaceHorses";
                        horses = Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
                    }
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT COUNT(*) FROM ChokyoLogs";
                        chokyo = Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
                    }
                    return (races, horses, chokyo);
                }
            }
            catch
            {
                return (0, 0, 0);
            }
        }

        /// <summary>
        /// 登録済みのレース・調教データおよびパドック頭出し秒数をすべて削除し、取込タイムスタンプもリセットします。
        /// </summary>
        public static void ClearImportData()
        {
            // Deletes races, runners, training rows, paddock positions and the import timestamps
            // in one transaction, but keeps memos, category notes and other settings. An error in
            // this part propagates to the caller and leaves the data as it was.
            using (var conn = new SqliteConnection(ConnectionString))
            {
                conn.Open();
                using (var trans = conn.BeginTransaction())
                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = trans;
                    cmd.CommandText = @"
                    DELETE FROM RaceHorses;
                    DELETE FROM Races;
                    DELETE FROM ChokyoLogs;
                    DELETE FROM PaddockTimeOffsets;
                    DELETE FROM SystemSettings WHERE Key LIKE 'LastTimestamp_%';
                ";
                    cmd.ExecuteNonQuery();
                    trans.Commit();
                }
                try
                {
                    using (var cmd = conn.CreateCommand())
                    {
                        // Truncating the WAL after the bulk delete shrinks the journal file. A
                        // failure here is ignored, since the deletions are already committed.
                        cmd.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
                        cmd.ExecuteNonQuery();
                    }
                }
                catch { }
                // The INI keeps its own copies of the timestamps, and SyncIniOnStartup never
                // overwrites them once they are non-empty. They are cleared here too, along with
                // the last race key, and saved.
                IniConfigService.LastTimestampRace = "";
                IniConfigService.LastTimestampSlop = "";
                IniConfigService.LastTimestampWood = "";
                IniConfigService.LastRaceKey = "";
                IniConfigService.Save();
            }
        }

        /// <summary>
        /// Upserts on the caller's open connection with no transaction, storing a null note as an
        /// empty string. Errors propagate to the caller.
        /// </summary>
        private static void UpsertCategoryNoteDbOnly(SqliteConnection conn, string categoryKey, string noteText, string updatedAt)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"
                INSERT INTO CategoryNotes (CategoryKey, NoteText, UpdatedAt)
                VALUES (@Key, @NoteText, @UpdatedAt)
                ON CONFLICT(CategoryKey) DO UPDATE SET
                    NoteText = excluded.NoteText,
                    UpdatedAt = excluded.UpdatedAt;
            ";
                cmd.Parameters.AddWithValue("@Key", categoryKey);
                cmd.Parameters.AddWithValue("@NoteText", noteText ?? "");
                cmd.Parameters.AddWithValue("@UpdatedAt", updatedAt);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>激走馬/凡走馬 まとめノート保存（INI と DB の両方）。</summary>
        public static string SaveCategoryNote(string categoryKey, string noteText)
        {
            // Line breaks are normalised to '\n' before both writes. The same local timestamp
            // string goes to the database and is returned for display. The database write comes
            // first, so if it throws the INI is not updated.
            string normalized = (noteText ?? "").Replace("\r\n", "\n");
            string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            using (var conn = new SqliteConnection(ConnectionString))
            {
                conn.Open();
                UpsertCategoryNoteDbOnly(conn, categoryKey, normalized, now);
            }

            IniConfigService.SetCategoryNote(categoryKey, normalized, saveImmediately: true);
            return now;
        }

        /// <summary>激走馬/凡走馬 まとめノート取得。DB 優先、なければ INI。</summary>
        public static (string NoteText, string UpdatedAt) LoadCategoryNote(string categoryKey)
        {
            // Tries the database first. A row counts when either its text or its timestamp is
            // non-empty, and its line breaks are converted to the platform newline. A missing row,
            // an empty row or any database error falls back to the INI text with an empty
            // timestamp.
            try
            {
                using (var conn = new SqliteConnection(ConnectionString))
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT COALESCE(NoteText, ''), COALESCE(UpdatedAt, '') FROM CategoryNotes WHERE CategoryKey = @Key";
                        cmd.Parameters.AddWithValue("@Key", categoryKey);
                        using (var reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                string raw = reader.GetString(0);
                                string ts = reader.GetString(1);
                                if (!string.IsNullOrEmpty(raw) || !string.IsNullOrEmpty(ts))
                                    return (raw.Replace("\r\n", "\n").Replace("\n", Environment.NewLine), ts);
                            }
                        }
                    }
                }
            }
            catch { }

            string iniNote = IniConfigService.GetCategoryNote(categoryKey);
            return (iniNote.Replace("\r\n", "\n").Replace("\n", Environment.NewLine), "");
        }

        // 反省ログ・各馬タグのロード/保存
        public static void SaveMemo(string raceKey, string kettoNum, string tags, string memo)
        {
            // Writes the database row first and then the INI copy, both stamped with local time.
            // If the database write throws, the INI copy is not written.
            using (var conn = new SqliteConnection(ConnectionString))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"
                INSERT INTO HanseiMemos (RaceKey, KettoNum, Tags, MemoText, UpdatedAt)
                VALUES (@RaceKey, @KettoNum, @Tags, @MemoText, @UpdatedAt)
                ON CONFLICT(RaceKey, KettoNum) DO UPDATE SET
                    Tags = excluded.Tags,
                    MemoText = excluded.MemoText,
                    UpdatedAt = excluded.UpdatedAt;
            ";
                    cmd.Parameters.AddWithValue("@RaceKey", raceKey);
                    cmd.Parameters.AddWithValue("@KettoNum", kettoNum);
                    cmd.Parameters.AddWithValue("@Tags", tags);
                    cmd.Parameters.AddWithValue("@MemoText", memo);
                    cmd.Parameters.AddWithValue("@UpdatedAt", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    cmd.ExecuteNonQuery();

                    IniConfigService.SetHorseMemo(raceKey, kettoNum, tags, memo, saveImmediately: true);
                }
            }
        }

        /// <summary>
        /// Tries the database first, but a row whose tags and text are both blank counts as absent
        /// and the INI copy is tried next. With neither, an empty pair is returned. Connection and
        /// query errors are not caught and reach the caller.
        /// </summary>
        public static (string Tags, string Memo) LoadMemo(string raceKey, string kettoNum)
        {
            using (var conn = new SqliteConnection(ConnectionString))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT Tags, MemoText FROM HanseiMemos WHERE RaceKey = @RaceKey AND KettoNum = @KettoNum";
                    cmd.Parameters.AddWithValue("@RaceKey", raceKey);
                    cmd.Parameters.AddWithValue("@KettoNum", kettoNum);
                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            string dbTags = reader.IsDBNull(0) ? "" : reader.GetString(0);
                            string dbMemo = reader.IsDBNull(1) ? "" : reader.GetString(1);
                            if (!string.IsNullOrWhiteSpace(dbTags) || !string.IsNullOrWhiteSpace(dbMemo))
                                return (dbTags, dbMemo);
                        }

                        var iniMemo = IniConfigService.GetHorseMemo(raceKey, kettoNum);
                        if (iniMemo.HasValue)
                            return iniMemo.Value;

                        return ("", "");
                    }
                }
            }
        }

        /// <summary>反省ログ／記号が登録済みの血統登録番号（KettoNum）集合。</summary>
        public static HashSet<string> GetMemoedKettoSet(string raceKey)
        {
            // Returns the registration numbers in one race that have non-blank tags or memo text,
            // reading the database only and not the INI copies. A null or empty race key, or any
            // database error, gives an empty or partly filled set.
            var set = new HashSet<string>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(raceKey))
                return set;
            try
            {
                using (var conn = new SqliteConnection(ConnectionString))
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = @"
                    SELECT KettoNum FROM HanseiMemos
                    WHERE RaceKey = @rk
                      AND (TRIM(COALESCE(Tags, '')) <> '' OR TRIM(COALESCE(MemoText, '')) <> '')";
                        cmd.Parameters.AddWithValue("@rk", raceKey);
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                if (!reader.IsDBNull(0))
                                    set.Add(reader.GetString(0));
                            }
                        }
                    }
                }
            }
            catch { }
            return set;
        }

        // 過去5走の反省ログ・記号履歴取得
        public static List<(string RaceKey, string RaceDisplayName, string Tags, string Memo, string UpdatedAt)> LoadPastHorseMemos(string kettoNum, string excludeRaceKey)
        {
            // Collects up to five memos for a horse from other races, excluding one race. Database
            // rows come first, newest race key first, and INI copies top up the list for races the
            // database did not return. Each entry carries a display label built from the race
            // table, or from the race key itself when the race row is missing.
            var list = new List<(string, string, string, string, string)>();
            if (string.IsNullOrEmpty(kettoNum)) return list;

            var seen = new HashSet<string>(StringComparer.Ordinal);

            try
            {
                using (var conn = new SqliteConnection(ConnectionString))
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        // The LEFT JOIN keeps memos whose race row is gone, for example after
                        // ClearImportData, with blank race columns. Ordering by RaceKey descending
                        // follows date order, because the key starts with the eight-digit date.
                        cmd.CommandText = @"
                    SELECT m.RaceKey,
                           COALESCE(r.RaceDate, ''),
                           COALESCE(r.KeibajoCode, ''),
                           COALESCE(r.RaceNum, 0),
                           COALESCE(r.RaceName, ''),
                           COALESCE(m.Tags, ''),
                           COALESCE(m.MemoText, ''),
                           COALESCE(m.UpdatedAt, '')
                    FROM HanseiMemos m
                    LEFT JOIN Races r ON m.RaceKey = r.RaceKey
                    WHERE m.KettoNum = @k
                      AND m.RaceKey <> @ex
                      AND (TRIM(COALESCE(m.Tags, '')) <> '' OR TRIM(COALESCE(m.MemoText, '')) <> '')
                    ORDER BY m.RaceKey DESC
                    LIMIT 5";
                        cmd.Parameters.AddWithValue("@k", kettoNum);
                        cmd.Parameters.AddWithValue("@ex", excludeRaceKey ?? "");
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                string raceKey = reader.GetString(0);
                                seen.Add(raceKey);
                                string raceDateDb = reader.GetString(1);
                                string keibajoCode = reader.GetString(2);
                                int raceNum = reader.GetInt32(3);
                                string raceName = reader.GetString(4);

                                // Only an eight-character RaceDate is split directly. Any other
                                // length, including the ten-character form UpsertRace writes,
                                // takes the date from the first eight characters of the race key,
                                // and a key shorter than eight characters is shown as it is.
                                string dateDisp = raceDateDb.Length == 8 ? $"{raceDateDb.Substring(0, 4)}/{raceDateDb.Substring(4, 2)}/{raceDateDb.Substring(6, 2)}" : (raceKey.Length >= 8 ? $"{raceKey.Substring(0, 4)}/{raceKey.Substring(4, 2)}/{raceKey.Substring(6, 2)}" : raceKey);
                                // The venue comes from the stored code, falling back to characters
                                // 9 and 10 of the key; the race number likewise falls back to
                                // characters 15 and 16. For key '2024102008040611' with no race
                                // row, the label reads '2024/10/20 京都11R'.
                                string venue = !string.IsNullOrEmpty(keibajoCode) ? DecodeKeibajo(keibajoCode) : (raceKey.Length >= 10 ? DecodeKeibajo(raceKey.Substring(8, 2)) : "");
                                int displayRaceNum = raceNum > 0 ? raceNum : (raceKey.Length >= 16 && int.TryParse(raceKey.Substring(14, 2), out int rn) ? rn : 0);
                                
                                // The race name is appended only when the joined row supplied one.
                                string display = string.IsNullOrEmpty(raceName) ? $"{dateDisp} {venue}{displayRaceNum}R" : $"{dateDisp} {venue}{displayRaceNum}R {raceName}";

                                list.Add((
                                    raceKey,
                                    display,
                                    reader.GetString(5),
                                    reader.GetString(6),
                                    reader.GetString(7)
                                ));
                            }
                        }
                    }
                }
            }
            catch { }

            // The INI top-up is skipped once the database has returned five entries. The seen set
            // stops a race already listed from appearing twice, and INI entries carry no update
            // time.
            if (list.Count < 5)
            {
                foreach (var entry in IniConfigService.GetPastHorseMemos(kettoNum, excludeRaceKey ?? ""))
                {
                    if (!seen.Add(entry.RaceKey)) continue;
                    string dateDisp = entry.RaceKey.Length >= 8 ? $"{entry.RaceKey.Substring(0, 4)}/{entry.RaceKey.Substring(4, 2)}/{entry.RaceKey.Substring(6, 2)}" : entry.RaceKey;
                    string venue = entry.RaceKey.Length >= 10 ? DecodeKeibajo(entry.RaceKey.Substring(8, 2)) : "";
                    int raceNum = entry.RaceKey.Length >= 16 && int.TryParse(entry.RaceKey.Substring(14, 2), out int rn) ? rn : 0;
                    string display = $"{dateDisp} {venue}{raceNum}R".Trim();
                    list.Add((entry.RaceKey, display, entry.Tags, entry.Memo, ""));
                    if (list.Count >= 5) break;
                }
            }

            return list;
        }

        // パドック位置オフセットの保存・取得
        public static void SavePaddockOffset(string raceKey, int horseNum, int startSeconds)
        {
            // Records only the start second. A new row gets an end of 0, and an existing row keeps
            // its earlier end value.
            using (var conn = new SqliteConnection(ConnectionString))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"
                INSERT INTO PaddockTimeOffsets (RaceKey, HorseNum, StartSeconds, EndSeconds)
                VALUES (@rk, @hn, @sec, 0)
                ON CONFLICT(RaceKey, HorseNum) DO UPDATE SET StartSeconds = @sec;
            ";
                    cmd.Parameters.AddWithValue("@rk", raceKey);
                    cmd.Parameters.AddWithValue("@hn", horseNum);
                    cmd.Parameters.AddWithValue("@sec", startSeconds);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Overwrites both ends of the range for one horse in one race, inserting the row when
        /// needed. The end is stored as given, with no comparison against the start.
        /// </summary>
        public static void SavePaddockChapterRange(string raceKey, int horseNum, int startSeconds, int endSeconds)
        {
            using (var conn = new SqliteConnection(ConnectionString))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"
                INSERT INTO PaddockTimeOffsets (RaceKey, HorseNum, StartSeconds, EndSeconds)
                VALUES (@rk, @hn, @s, @e)
                ON CONFLICT(RaceKey, HorseNum) DO UPDATE SET
                    StartSeconds = @s,
                    EndSeconds = @e;
            ";
                    cmd.Parameters.AddWithValue("@rk", raceKey);
                    cmd.Parameters.AddWithValue("@hn", horseNum);
                    cmd.Parameters.AddWithValue("@s", startSeconds);
                    cmd.Parameters.AddWithValue("@e", endSeconds);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Returns the start second for one horse. It returns null when no row exists or the stored
        /// start is NULL, since DBNull's empty string fails to parse. Database errors are not
        /// caught.
        /// </summary>
        public static int? GetPaddockOffset(string raceKey, int horseNum)
        {
            using (var conn = new SqliteConnection(ConnectionString))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT StartSeconds FROM PaddockTimeOffsets WHERE RaceKey = @rk AND HorseNum = @hn";
                    cmd.Parameters.AddWithValue("@rk", raceKey);
                    cmd.Parameters.AddWithValue("@hn", horseNum);
                    var res = cmd.ExecuteScalar();
                    if (res != null && int.TryParse(res.ToString(), out int sec))
                        return sec;
                    return null;
                }
            }
        }

        /// <summary>
        /// Returns null when the row is missing or its start is NULL. An end stored as NULL reads
        /// as 0 through COALESCE.
        /// </summary>
        public static (int Start, int End)? GetPaddockChapterRange(string raceKey, int horseNum)
        {
            using (var conn = new SqliteConnection(ConnectionString))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT StartSeconds, COALESCE(EndSeconds, 0) FROM PaddockTimeOffsets WHERE RaceKey = @rk AND HorseNum = @hn";
                    cmd.Parameters.AddWithValue("@rk", raceKey);
                    cmd.Parameters.AddWithValue("@hn", horseNum);
                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.Read() && !reader.IsDBNull(0))
                        {
                            return (reader.GetInt32(0), reader.IsDBNull(1) ? 0 : reader.GetInt32(1));
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Maps horse number to range for one race. A null or empty key, or any database error,
        /// returns an empty or partial map.
        /// </summary>
        public static Dictionary<int, (int Start, int End)> GetRacePaddockRanges(string raceKey)
        {
            var dict = new Dictionary<int, (int Start, int End)>();
            if (string.IsNullOrEmpty(raceKey)) return dict;
            try
            {
                using (var conn = new SqliteConnection(ConnectionString))
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT HorseNum, StartSeconds, COALESCE(EndSeconds, 0) FROM PaddockTimeOffsets WHERE RaceKey = @rk";
                        cmd.Parameters.AddWithValue("@rk", raceKey);
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Horse number is part of the table's primary key with the race,
                                // so each key appears once per race.
                                dict[reader.GetInt32(0)] = (reader.GetInt32(1), reader.IsDBNull(2) ? 0 : reader.GetInt32(2));
                            }
                        }
                    }
                }
            }
            catch { }
            return dict;
        }

        /// <summary>
        /// Maps the two-digit venue codes '01' to '10' to their names. Any other code, including
        /// null, returns '競馬場' instead of failing.
        /// </summary>
        public static string DecodeKeibajo(string code)
        {
            switch (code)
            {
                case "01": return "札幌";
                case "02": return "函館";
                case "03": return "福島";
                case "04": return "新潟";
                case "05": return "東京";
                case "06": return "中山";
                case "07": return "中京";
                case "08": return "京都";
                case "09": return "阪神";
                case "10": return "小倉";
                default: return "競馬場";
            }
        }

        /// <summary>
        /// Accepts either the letter or the digit form of the surface code. Unknown codes are
        /// returned unchanged, and null stays null.
        /// </summary>
        public static string DecodeShibaDa(string code)
        {
            switch (code)
            {
                case "S": case "1": return "芝";
                case "D": case "2": return "ダ";
                case "J": case "3": return "障";
                default: return code;
            }
        }

        /// <summary>
        /// Trims first, so ' 2' reads as '稍'. '0', blank and null all give an empty string, and any
        /// other value, such as an already decoded '良', comes back trimmed, so calling it twice
        /// gives the same result.
        /// </summary>
        public static string DecodeBaba(string code)
        {
            string c = code?.Trim();
            switch (c)
            {
                case "1": return "良";
                case "2": return "稍";
                case "3": return "重";
                case "4": return "不";
                case "0": case "": case null: return ""; // 未確定は空文字として表示
                default: return c;
            }
        }

        /// <summary>騎手名の前に付く先頭の数字・スペース等のノイズを除去して綺麗な氏名を返します。</summary>
        public static string CleanKishuName(string raw)
        {
            // Turns full-width spaces into ASCII spaces, trims, and removes one leading digit when
            // more name follows. '1酒井' becomes '酒井' and a lone digit such as '5' is kept. Blank
            // input, or an empty result, gives '-'.
            if (string.IsNullOrWhiteSpace(raw)) return "-";
            string clean = raw.Replace("　", " ").Trim();
            // 先頭が数字で始まる場合は削除（例: "1酒井"、"0西村淳也"）
            if (clean.Length > 1 && char.IsDigit(clean[0]))
            {
                clean = clean.Substring(1).Trim();
            }
            return string.IsNullOrEmpty(clean) ? "-" : clean;
        }

        /// <summary>
        /// Non-positive seconds display as '-'. Under a minute only seconds show, so 59.3 gives
        /// '59.3'. Otherwise minutes are followed by zero-padded seconds: 117.1 gives '1:57.1' and
        /// 65.4 gives '1:05.4'.
        /// </summary>
        public static string FormatTimeSec(double sec)
        {
            if (sec <= 0) return "-";
            int m = (int)(sec / 60);
            double s = sec - m * 60;
            if (m <= 0) return $"{s:F1}";
            return $"{m}:{s:00.0}";
        }

        /// <summary>
        /// Joins the positive corner positions with '-', skipping zeros anywhere in the sequence,
        /// and returns '-' when none are positive.
        /// </summary>
        public static string FormatCorners(int c1, int c2, int c3, int c4)
        {
            var arr = new List<int>();
            if (c1 > 0) arr.Add(c1);
            if (c2 > 0) arr.Add(c2);
            if (c3 > 0) arr.Add(c3);
            if (c4 > 0) arr.Add(c4);
            return arr.Count > 0 ? string.Join("-", arr) : "-";
        }

        // ==========================================
        // 全角半角や空白が混入したコーナー通過順フォーマット浄化処理
        // ==========================================
        public static string FormatCornerPassDisplay(string raw)
        {
            // Text containing '赤' or '星' is shown as '-' without further parsing.
            if (string.IsNullOrWhiteSpace(raw) || raw.Contains("赤") || raw.Contains("星")) return "-";

            // NFKC turns full-width digits and the full-width hyphen into ASCII, so '８－８－５－３'
            // becomes '8-8-5-3' before splitting.
            var normalized = raw.Normalize(NormalizationForm.FormKC);
            // Splits on ASCII and other dash forms, the long vowel mark, commas and spaces. Empty
            // pieces are dropped, and non-numeric or non-positive pieces are skipped, so '8 - 0 -
            // 5' yields '8-5'.
            var splits = normalized.Split(new[] { '-', '−', 'ー', '―', '—', ',', '、', ' ' }, StringSplitOptions.RemoveEmptyEntries);

            var arr = new List<string>();
            foreach (var s in splits)
            {
                if (int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int val))
                {
                    if (val > 0)
                    {
                        arr.Add(val.ToString(CultureInfo.InvariantCulture));
                    }
                }
            }
            return arr.Count > 0 ? string.Join("-", arr) : "-";
        }

        /// <summary>kaminoyosou の SQLite パスを解決（HanseiDatabaseManager.DbPath とは別ファイル）。</summary>
        public static string GetKaminoyosouDbPath()
        {
            // Checks a path relative to the application folder first, then fixed absolute
            // locations, and returns the full path of the first file that exists. A candidate that
            // cannot be resolved is skipped, and null means none was found.
            var candidates = new[]
            {
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "kaminoyosou", "kaminoyosou.db"),
                @"C:\MyTools\kaminoyosou\kaminoyosou.db",
                @"R:\MyTools\kaminoYosou\Server\kaminoyosou\kaminoyosou.db",
                @"R:\MyTools\kaminoYosou\Client\kaminoyosou\kaminoyosou.db"
            };
            foreach (var c in candidates)
            {
                try
                {
                    string full = Path.GetFullPath(c);
                    if (File.Exists(full)) return full;
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// 上位DB（kaminoyosou）から着順・オッズ・人気・タイム・通過順等を SQL で直接 `RaceHorses` に補正上書きします。
        /// 馬場状態も同DBから補正します。
        /// </summary>
        public static void RepairRaceHorsesFromKaminoyosou(string specificRaceKey = null)
        {
            // Returns at once when the second database is not found. Otherwise it attaches that
            // file to one connection, updates runner results and then race track conditions with
            // two UPDATE ... FROM statements, and detaches. Any error is swallowed; the two
            // updates are not in one transaction, so a failure in the second keeps the first.
            string yosouDb = GetKaminoyosouDbPath();
            if (string.IsNullOrEmpty(yosouDb)) return;

            try
            {
                using (var conn = new Microsoft.Data.Sqlite.SqliteConnection(ConnectionString))
                {
                    conn.Open();

                    // ATTACH DATABASE
                    using (var cmd = conn.CreateCommand())
                    {
                        // The path goes in as a parameter, which ATTACH accepts as an expression.
                        // Both updates below use the alias 'yosou'.
                        cmd.CommandText = "ATTACH DATABASE @yosouDb AS yosou;";
                        cmd.Parameters.AddWithValue("@yosouDb", yosouDb);
                        cmd.ExecuteNonQuery();
                    }

                    // 1. 着順、オッズ、人気、通過順、タイムの同期修正
                    string whereClause = string.IsNullOrEmpty(specificRaceKey) 
                        ? "(RaceHorses.KakuteiChakujun = 0 OR RaceHorses.CornerPass LIKE '%-%-%-%' OR RaceHorses.CornerPass LIKE '%赤%' OR RaceHorses.TimeStr LIKE '%@%')" 
                        : "RaceHorses.RaceKey = @rk";

                    // Without a race key, only runners matching one of these tests are updated:
                    // finishing position 0, a corner string with three or more hyphens, text
                    // containing '赤', or a time containing '@'. With a key, every matched runner
                    // in that race is overwritten.
                    using (var cmd = conn.CreateCommand())
                    {
                        // A runner matches when the race codes are equal and either the
                        // registration numbers are equal or a ten-character local number without
                        // its first two characters equals the other file's. Only runners with a
                        // positive finishing position in the other file are updated. Jockey name,
                        // weight and body weight are replaced only by non-blank or positive
                        // values.
                        cmd.CommandText = $@"
                    UPDATE RaceHorses
                    SET 
                        KakuteiChakujun = u.KAKUTEI_CHAKUJUN,
                        TanshoOdds = u.TANSHO_ODDS,
                        Ninki = u.NINKI,
                        TimeSec = u.TIME,
                        TimeStr = CASE 
                            WHEN u.TIME > 0 THEN 
                                CAST(CAST(u.TIME / 60 AS INT) AS TEXT) || ':' || 
                                CASE WHEN (u.TIME - CAST(u.TIME / 60 AS INT) * 60) < 10 THEN '0' ELSE '' END || 
                                PRINTF('%.1f', u.TIME - CAST(u.TIME / 60 AS INT) * 60)
                            ELSE '-' 
                        END,
                        Kohan3F = u.KOHAN_3F,
                        CornerPass = TRIM(
                            COALESCE(NULLIF(u.CORNER1_JUNI, 0) || '-', '') ||
                            COALESCE(NULLIF(u.CORNER2_JUNI, 0) || '-', '') ||
                            COALESCE(NULLIF(u.CORNER3_JUNI, 0) || '-', '') ||
                            COALESCE(NULLIF(u.CORNER4_JUNI, 0), ''),
                            '-'
                        ),
                        KishuName = COALESCE(NULLIF(TRIM(REPLACE(k.KISHUMEI, '　', ' ')), ''), RaceHorses.KishuName),
                        Futan = CASE WHEN u.FUTAN_JURYO > 0 THEN u.FUTAN_JURYO ELSE RaceHorses.Futan END,
                        Bataiju = CASE WHEN u.BATAIJU > 0 THEN u.BATAIJU ELSE RaceHorses.Bataiju END
                    FROM yosou.Uma_Race u
                    LEFT JOIN yosou.Kishu k ON u.KISHU_CODE = k.KISHU_CODE
                    WHERE RaceHorses.RaceKey = u.RACE_CODE 
                      AND (RaceHorses.KettoNum = u.KETTO_TOROKU_BANGO OR (length(RaceHorses.KettoNum)=10 AND substr(RaceHorses.KettoNum, 3) = u.KETTO_TOROKU_BANGO))
                      AND u.KAKUTEI_CHAKUJUN > 0
                      AND {whereClause};
                ";
                        if (!string.IsNullOrEmpty(specificRaceKey))
                        {
                            cmd.Parameters.AddWithValue("@rk", specificRaceKey);
                        }
                        // TimeStr is rebuilt in SQL, so TIME 117.1 gives '1:57.1' and 65.4 gives
                        // '1:05.4', the same as FormatTimeSec. NULLIF turns a zero corner into
                        // NULL, so COALESCE drops its '-' suffix, and the final TRIM removes a
                        // trailing '-'. Corners 8, 8, 0, 3 give '8-8-3', and 8, 8, 5, 0 give
                        // '8-8-5'.
                        cmd.ExecuteNonQuery();
                    }

                    // 2. Races.BabaJotai の補正 (未設定または数値コードのままの場合に補正)
                    string whereClauseRace = string.IsNullOrEmpty(specificRaceKey)
                        ? "(Races.BabaJotai IS NULL OR Races.BabaJotai = '' OR Races.BabaJotai IN ('0', '1', '2', '3', '4'))"
                        : "Races.RaceKey = @rk";

                    // Track conditions are replaced only by codes '1' to '4' from the other file's
                    // race row. Without a race key, only rows that are empty, NULL or still hold a
                    // numeric code are candidates, so already decoded text is kept.
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = $@"
                    UPDATE Races
                    SET BabaJotai = CASE TRIM(yr.BABAJOTAI_CODE)
                        WHEN '1' THEN '良'
                        WHEN '2' THEN '稍'
                        WHEN '3' THEN '重'
                        WHEN '4' THEN '不'
                        ELSE Races.BabaJotai
                    END
                    FROM yosou.Race yr
                    WHERE Races.RaceKey = yr.RACE_CODE
                      AND yr.BABAJOTAI_CODE IN ('1', '2', '3', '4')
                      AND {whereClauseRace};
                ";
                        if (!string.IsNullOrEmpty(specificRaceKey))
                        {
                            cmd.Parameters.AddWithValue("@rk", specificRaceKey);
                        }
                        cmd.ExecuteNonQuery();
                    }

                    // DETACH DATABASE
                    using (var cmd = conn.CreateCommand())
                    {
                        // Detaching releases the alias. If an earlier step throws, this is
                        // skipped, but an attachment belongs to its connection and ends when the
                        // connection is disposed.
                        cmd.CommandText = "DETACH DATABASE yosou;";
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch { }
        }
        // ==========================================
        // 相馬眼相記号（タグ）定義体系
        // ==========================================
        public static readonly string[] DefaultPaddockTags = new[]
        {
            "トモ張り◎",
            "気配良◎",
            "落ち着き◎",
            "太め×",
            "細め×",
            "入れ込み・発汗×",
            "歩様硬い×",
            "展開利×",
            "実戦派"
        };

        /// <summary>
        /// The paddock list above and this training list are the fallbacks ParseTagList receives
        /// whenever a configured list is empty or unreadable, used in the order written.
        /// </summary>
        public static readonly string[] DefaultChokyoTags = new[]
        {
            "終い鋭加速◎",
            "自己ベスト◎",
            "一杯追い一致◎",
            "終い減速バテ×",
            "負荷不足×",
            "次走過信禁物×"
        };

        /// <summary>
        /// Keys of the two rows in CategoryNotes. SyncIniOnStartup visits exactly these two when
        /// syncing notes.
        /// </summary>
        public const string CategoryGekiso = "GEKISO";
        public const string CategoryBonso = "BONSO";
    }
}
