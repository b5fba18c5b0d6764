/*
 * Tests HanseiDatabaseManager against a database that TestEnv resets and initialises before each
 * test. The tests cover category notes and horse memos with their ini fallback, and per-horse
 * paddock offsets and chapter ranges. They also cover clearing imported data without losing user
 * notes, deviation scoring, and repairing unfinished runners from a companion database. Schema
 * migration of older databases and the code and text decoders used for display are covered last.
 * Rows are written straight through TestEnv.Exec and read back either through the manager or with
 * plain SQL.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using Xunit;

namespace lanlaVik.Tests
{
    public class DatabaseTests
    {
        /// <summary>
        /// Year 2026, month-day 1129, track code 05, kaiji 04, nichiji 08 and race 11, in the
        /// layout ParserTests reads from the same key.
        /// </summary>
        private const string RaceKey = "2026112905040811";

        /// <summary>
        /// xUnit creates a new instance for each test. So every test starts from a reset and
        /// freshly initialised database, and the reset must come before initialisation.
        /// </summary>
        public DatabaseTests()
        {
            TestEnv.Reset();
            TestEnv.InitializeDb();
        }

        /// <summary>
        /// Only the fields the tests vary are parameters. Every other column gets a neutral
        /// default, such as body weight 480, DevScore 50 and both run flags 0, which later asserts
        /// expect to see unchanged.
        /// </summary>
        private static void InsertRunner(string raceKey, string ketto, int horseNum, double timeSec, double futan, int chakujun, int ninki)
        {
            TestEnv.Exec(@"INSERT INTO RaceHorses (RaceKey, HorseNum, WakuNum, KettoNum, HorseName, KishuName, Futan, Bataiju, Zougen,
                KakuteiChakujun, TimeStr, TimeSec, TimeDiff, Ninki, TanshoOdds, Kohan3F, CornerPass, DevScore, DevRank, IsGoodRun, IsBadRun)
                VALUES (@rk, @hn, 1, @kt, '', '', @f, 480, 0, @c, '', @t, 0, @n, 0, 0, '', 50, 0, 0, 0)",
                ("@rk", raceKey), ("@hn", horseNum), ("@kt", ketto), ("@f", futan), ("@c", chakujun), ("@t", timeSec), ("@n", ninki));
        }

        /// <summary>
        /// Reads back the stored score and both flags for one runner. Assert.True on Read makes a
        /// missing row fail the test instead of giving default values.
        /// </summary>
        private static (double Dev, long Good, long Bad) DevOf(string raceKey, string ketto)
        {
            using var conn = new SqliteConnection(HanseiDatabaseManager.ConnectionString);
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT DevScore, IsGoodRun, IsBadRun FROM RaceHorses WHERE RaceKey = @rk AND KettoNum = @kt";
            cmd.Parameters.AddWithValue("@rk", raceKey);
            cmd.Parameters.AddWithValue("@kt", ketto);
            using var r = cmd.ExecuteReader();
            Assert.True(r.Read());
            return (r.GetDouble(0), r.GetInt64(1), r.GetInt64(2));
        }

        [Fact]
        public void CategoryNotes_SaveThenLoad_WithLineBreaks_AndIniNoteWhenRowIsEmpty()
        {
            // SaveCategoryNote stores CRLF as LF and returns the timestamp it wrote.
            // LoadCategoryNote turns LF back into Environment.NewLine and returns that same
            // timestamp.
            string updatedAt = HanseiDatabaseManager.SaveCategoryNote("BONSO", "人気馬の大外\r\n道悪で凡走");
            Assert.Equal("人気馬の大外\n道悪で凡走", TestEnv.Scalar("SELECT NoteText FROM CategoryNotes WHERE CategoryKey = 'BONSO'"));
            Assert.Equal(("人気馬の大外" + Environment.NewLine + "道悪で凡走", updatedAt), HanseiDatabaseManager.LoadCategoryNote("BONSO"));
            Assert.True(DateTime.TryParse(updatedAt, out _));

            // With the database row blanked, loading falls back to the note kept in the ini, but
            // the timestamp comes back empty. A category never saved gives two empty strings.
            TestEnv.Exec("UPDATE CategoryNotes SET NoteText = '', UpdatedAt = '' WHERE CategoryKey = 'BONSO'");
            Assert.Equal(("人気馬の大外" + Environment.NewLine + "道悪で凡走", ""), HanseiDatabaseManager.LoadCategoryNote("BONSO"));
            Assert.Equal(("", ""), HanseiDatabaseManager.LoadCategoryNote("GEKISO"));
        }

        [Fact]
        public void HorseMemos_DatabaseFirstThenIni_AndPastMemosAreListed()
        {
            // SaveMemo writes the memo where LoadMemo can still find it after the database row is
            // blanked. GetMemoedKettoSet lists the horse while its row has content.
            HanseiDatabaseManager.SaveMemo(RaceKey, "2021100001", "トモ◎", "外から伸びた");
            Assert.Equal(("トモ◎", "外から伸びた"), HanseiDatabaseManager.LoadMemo(RaceKey, "2021100001"));
            Assert.Equal(new[] { "2021100001" }, HanseiDatabaseManager.GetMemoedKettoSet(RaceKey));

            // DB の行が空なら ini のメモを返す
            TestEnv.Exec("UPDATE HanseiMemos SET Tags = '', MemoText = ''");
            // The blanked row still yields the ini memo. GetMemoedKettoSet counts only rows with
            // text, so it becomes empty. A horse with no memo at all gives two empty strings.
            Assert.Equal(("トモ◎", "外から伸びた"), HanseiDatabaseManager.LoadMemo(RaceKey, "2021100001"));
            Assert.Empty(HanseiDatabaseManager.GetMemoedKettoSet(RaceKey));
            Assert.Equal(("", ""), HanseiDatabaseManager.LoadMemo(RaceKey, "2021100002"));

            // Only the first past race gets a Races row, so only its display name can carry a race
            // name.
            TestEnv.Exec("INSERT INTO Races (RaceKey, RaceDate, KeibajoCode, KeibajoName, RaceNum, RaceName) VALUES ('2026110809030411', '2026-11-08', '09', '阪神', 11, 'みやこS')");
            // Six past races dated 2026-11-08 back to 2026-08-24, plus the current race.
            foreach (string key in new[] { "2026110809030411", "2026102505040510", "2026101105040201", "2026092106030409", "2026090709020112", "2026082410010803" })
                HanseiDatabaseManager.SaveMemo(key, "2021100009", "", "メモ" + key);
            HanseiDatabaseManager.SaveMemo(RaceKey, "2021100009", "", "今回");

            // The current race is excluded and only the five newest past races are kept, newest
            // first, so 2026082410010803 drops out. Without a Races row the name comes from the
            // key alone: 2026102505040510 gives 2026/10/25, track 05 = 東京 and race 10.
            var past = HanseiDatabaseManager.LoadPastHorseMemos("2021100009", RaceKey);
            Assert.Equal(5, past.Count);
            Assert.Equal("2026/11/08 阪神11R みやこS", past[0].RaceDisplayName);
            Assert.Equal("2026/10/25 東京10R", past[1].RaceDisplayName);
            Assert.DoesNotContain(past, p => p.RaceKey == RaceKey || p.RaceKey == "2026082410010803");

            // DB に行が無くても ini のメモがレースキーから表示される
            TestEnv.Exec("DELETE FROM HanseiMemos");
            // With the memos coming only from the ini, the name is built from the key alone. So
            // みやこS no longer appears, even though the Races row still exists.
            past = HanseiDatabaseManager.LoadPastHorseMemos("2021100009", RaceKey);
            Assert.Equal(5, past.Count);
            Assert.Equal(("2026110809030411", "2026/11/08 阪神11R", "メモ2026110809030411"), (past[0].RaceKey, past[0].RaceDisplayName, past[0].Memo));
        }

        [Fact]
        public void PaddockOffsets_StartAndChapterRange_AreStoredPerHorse()
        {
            // A horse with no saved paddock data gives null for both the offset and the range.
            Assert.Null(HanseiDatabaseManager.GetPaddockOffset(RaceKey, 3));
            Assert.Null(HanseiDatabaseManager.GetPaddockChapterRange(RaceKey, 3));

            // Saving only a start offset makes the range read as (start, 0).
            HanseiDatabaseManager.SavePaddockOffset(RaceKey, 3, 120);
            Assert.Equal(120, HanseiDatabaseManager.GetPaddockOffset(RaceKey, 3));
            Assert.Equal((120, 0), HanseiDatabaseManager.GetPaddockChapterRange(RaceKey, 3));

            // Saving an offset after a range replaces only the start (100 → 110) and keeps the end
            // 160. Horse 5 and the other race key are stored apart, so the race's range map has
            // exactly two entries keyed by horse number.
            HanseiDatabaseManager.SavePaddockChapterRange(RaceKey, 3, 100, 160);
            HanseiDatabaseManager.SavePaddockOffset(RaceKey, 3, 110);
            HanseiDatabaseManager.SavePaddockChapterRange(RaceKey, 5, 200, 240);
            HanseiDatabaseManager.SavePaddockChapterRange("2026112905040812", 3, 1, 2);

            var ranges = HanseiDatabaseManager.GetRacePaddockRanges(RaceKey);
            Assert.Equal(2, ranges.Count);
            Assert.Equal((110, 160), ranges[3]);
            Assert.Equal((200, 240), ranges[5]);
        }

        [Fact]
        public void ClearImportData_EmptiesImportedData_KeepsMemosAndNotes()
        {
            // Imported data and user data are set up side by side. Imported data: one race, two
            // runners, one gallop, a paddock offset and a LastTimestamp setting. User data: a memo
            // and a category note. The stats tuple counts races, runners and gallops.
            TestEnv.Exec("INSERT INTO Races (RaceKey, RaceDate) VALUES (@rk, '2026-11-29')", ("@rk", RaceKey));
            InsertRunner(RaceKey, "2021100001", 1, 100.0, 57, 1, 1);
            InsertRunner(RaceKey, "2021100002", 2, 100.5, 57, 2, 2);
            TestEnv.Exec("INSERT INTO ChokyoLogs (KettoNum, ChokyoDate, CourseDetail) VALUES ('2021100001', '2026-11-26', '栗東坂路')");
            HanseiDatabaseManager.SavePaddockOffset(RaceKey, 1, 30);
            HanseiDatabaseManager.SetSetting("LastTimestamp_RACE", "20261201000000");
            IniConfigService.LastRaceKey = RaceKey;
            HanseiDatabaseManager.SaveMemo(RaceKey, "2021100001", "トモ◎", "伸びた");
            HanseiDatabaseManager.SaveCategoryNote("GEKISO", "先行有利");
            Assert.Equal((1, 2, 1), HanseiDatabaseManager.GetDatabaseStats());

            // Clearing removes the imported rows, the paddock offset and every LastTimestamp_
            // setting. It also resets the ini's race timestamp and last race key, while memos and
            // category notes remain.
            HanseiDatabaseManager.ClearImportData();

            Assert.Equal((0, 0, 0), HanseiDatabaseManager.GetDatabaseStats());
            Assert.Null(HanseiDatabaseManager.GetPaddockOffset(RaceKey, 1));
            Assert.Equal(0L, TestEnv.Scalar("SELECT COUNT(*) FROM SystemSettings WHERE Key LIKE 'LastTimestamp_%'"));
            // Reloading from the ini shows that the cleared values were written to the file.
            IniConfigService.Load();
            Assert.Equal("", IniConfigService.LastTimestampRace);
            Assert.Equal("", IniConfigService.LastRaceKey);
            Assert.Equal(("トモ◎", "伸びた"), HanseiDatabaseManager.LoadMemo(RaceKey, "2021100001"));
            Assert.Equal("先行有利", HanseiDatabaseManager.LoadCategoryNote("GEKISO").NoteText);
        }

        [Fact]
        public void DevScores_AdjustForWeight_FlagGoodAndBadRuns_AndNeedTwoTimedFinishers()
        {
            // Worked example. Weight-adjusted times are A 100.0, B 100.6, C 100.4 and D 100.3, so
            // the mean is 100.325 and the population standard deviation is about 0.2165. Score =
            // 50 + 10 × (mean − time) / sd, rounded to one decimal. A: 50 + 10 × 0.325 / 0.2165 =
            // 65.0. B gives 37.3, C gives 46.5, D gives 51.2.
            InsertRunner(RaceKey, "A", 1, 100.0, 57, 1, 4);
            // 55kg は 0.4 秒遅い扱い (100.6)
            InsertRunner(RaceKey, "B", 2, 100.2, 55, 2, 5);
            // 1番人気の4着は偏差値 45 超でも凡走
            InsertRunner(RaceKey, "C", 3, 100.4, 57, 4, 1);
            InsertRunner(RaceKey, "D", 4, 100.3, 57, 3, 2);
            // E has no time and no finishing place; it is scored 30 and flagged as a bad run.
            InsertRunner(RaceKey, "E", 5, 0, 57, 0, 3);
            // In this second race only F is timed. Both F and the untimed G keep the 50 and
            // cleared flags that InsertRunner wrote.
            const string single = "2026112905040812";
            InsertRunner(single, "F", 1, 95.0, 57, 1, 1);
            InsertRunner(single, "G", 2, 0, 57, 0, 2);

            // One call scores every race in the table, so both race keys are processed.
            HanseiDatabaseManager.CalculateRaceDevScores();

            // A at 65.0 gets the good-run flag. D at 51.2 gets neither flag, while B at 37.3 is
            // flagged bad.
            Assert.Equal((65.0, 1L, 0L), DevOf(RaceKey, "A"));
            Assert.Equal((37.3, 0L, 1L), DevOf(RaceKey, "B"));
            Assert.Equal((46.5, 0L, 1L), DevOf(RaceKey, "C"));
            Assert.Equal((51.2, 0L, 0L), DevOf(RaceKey, "D"));
            Assert.Equal((30.0, 0L, 1L), DevOf(RaceKey, "E"));
            Assert.Equal((50.0, 0L, 0L), DevOf(single, "F"));
            Assert.Equal((50.0, 0L, 0L), DevOf(single, "G"));
        }

        [Fact]
        public void CompanionDatabase_FillsUnfinishedRunnersAndGoing_LeavesOthersAlone()
        {
            // The manager looks for kaminoyosou/kaminoyosou.db in a folder next to the test
            // binaries' folder. The test builds that file and deletes the whole folder in finally.
            string path = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "kaminoyosou", "kaminoyosou.db"));
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            try
            {
                using (var y = new SqliteConnection($"Data Source={path}"))
                {
                    y.Open();
                    using var cmd = y.CreateCommand();
                    // Only the columns the repair reads are created. The first horse is stored
                    // under the 8-digit id 21100001 while RaceHorses holds 2021100001, and it is
                    // still expected to be matched and repaired.
                    cmd.CommandText = @"
                        CREATE TABLE Uma_Race (RACE_CODE TEXT, KETTO_TOROKU_BANGO TEXT, KAKUTEI_CHAKUJUN INTEGER, TANSHO_ODDS REAL, NINKI INTEGER,
                            TIME REAL, KOHAN_3F REAL, CORNER1_JUNI INTEGER, CORNER2_JUNI INTEGER, CORNER3_JUNI INTEGER, CORNER4_JUNI INTEGER,
                            KISHU_CODE TEXT, FUTAN_JURYO REAL, BATAIJU REAL);
                        CREATE TABLE Kishu (KISHU_CODE TEXT, KISHUMEI TEXT);
                        CREATE TABLE Race (RACE_CODE TEXT, BABAJOTAI_CODE TEXT);
                        INSERT INTO Uma_Race VALUES ('2026112905040811', '21100001', 2, 4.5, 3, 94.5, 34.1, 3, 3, 2, 0, '01', 57.0, 486);
                        INSERT INTO Uma_Race VALUES ('2026112905040811', '2021100002', 1, 2.0, 1, 94.2, 33.9, 1, 1, 1, 1, '02', 57.0, 470);
                        INSERT INTO Kishu VALUES ('01', '武　豊');
                        INSERT INTO Race VALUES ('2026112905040811', '3');";
                    cmd.ExecuteNonQuery();
                }
                // Releases pooled connections that would otherwise keep the new file open.
                SqliteConnection.ClearAllPools();
                Assert.Equal(path, HanseiDatabaseManager.GetKaminoyosouDbPath());

                TestEnv.Exec("INSERT INTO Races (RaceKey, RaceDate, BabaJotai) VALUES (@rk, '2026-11-29', '')", ("@rk", RaceKey));
                // This runner is unfinished: no time, place 0 and popularity 0. The repair fills
                // it from the companion row, including weight 55 → 57.0 and body weight 480 → 486.
                InsertRunner(RaceKey, "2021100001", 1, 0, 55, 0, 0);
                // 確定済み・通過順2角の行は補正対象外
                InsertRunner(RaceKey, "2021100002", 2, 95.0, 57, 2, 2);
                // Its companion row has place 1, odds 2.0 and time 94.2. None of these appear in
                // its expected row afterwards.
                TestEnv.Exec("UPDATE RaceHorses SET CornerPass = '2-2' WHERE KettoNum = '2021100002'");
                // 上位DBに無い未確定馬はそのまま
                InsertRunner(RaceKey, "2021100003", 3, 0, 57, 0, 0);

                HanseiDatabaseManager.RepairRaceHorsesFromKaminoyosou();

                using var conn = new SqliteConnection(HanseiDatabaseManager.ConnectionString);
                conn.Open();
                using var q = conn.CreateCommand();
                q.CommandText = "SELECT KettoNum, KakuteiChakujun, TanshoOdds, Ninki, TimeSec, Kohan3F, CornerPass, KishuName, Futan, Bataiju FROM RaceHorses ORDER BY KettoNum";
                using var r = q.ExecuteReader();
                var rows = Enumerable.Range(0, 3).Select(_ =>
                {
                    Assert.True(r.Read());
                    return (r.GetString(0), r.GetInt32(1), r.GetDouble(2), r.GetInt32(3), r.GetDouble(4), r.GetDouble(5), r.GetString(6), r.GetString(7), r.GetDouble(8), r.GetDouble(9));
                }).ToList();
                // Corner positions 3, 3, 2, 0 give "3-3-2" without the trailing 0. The full-width
                // space in the jockey name becomes a normal space.
                Assert.Equal(("2021100001", 2, 4.5, 3, 94.5, 34.1, "3-3-2", "武 豊", 57.0, 486.0), rows[0]);
                // 秒の小数も表示タイムに残る
                Assert.Equal("1:34.5", TestEnv.Scalar("SELECT TimeStr FROM RaceHorses WHERE KettoNum = '2021100001'"));
                // The completed horse keeps every value InsertRunner wrote. The third horse, with
                // no companion row, stays all zero.
                Assert.Equal(("2021100002", 2, 0.0, 2, 95.0, 0.0, "2-2", "", 57.0, 480.0), rows[1]);
                Assert.Equal(("2021100003", 0, 0.0, 0, 0.0, 0.0, "", "", 57.0, 480.0), rows[2]);
                // Companion going code 3 fills the empty BabaJotai with 重, the same mapping
                // DecodeBaba gives for "3".
                Assert.Equal("重", TestEnv.Scalar("SELECT BabaJotai FROM Races"));
            }
            finally
            {
                SqliteConnection.ClearAllPools();
                Directory.Delete(Path.GetDirectoryName(path)!, true);
            }
        }

        [Fact]
        public void Migration_ConvertsOlderDatabases_ToVersion5()
        {
            // 版 2: PaddockTimeOffsets に EndSeconds が無く、馬場は数値、レース名末尾に「・」
            void MakeOldDatabase(string? version)
            {
                // Rebuilds the older shape: PaddockTimeOffsets without EndSeconds, a race name
                // with a leading digit and trailing " ・", and going code 2. It also adds a slope
                // gallop whose F1 and laps are stored as ten times the seconds.
                TestEnv.Exec(@"DROP TABLE PaddockTimeOffsets;
                    CREATE TABLE PaddockTimeOffsets (RaceKey TEXT, HorseNum INTEGER, StartSeconds INTEGER, PRIMARY KEY(RaceKey, HorseNum));
                    INSERT INTO PaddockTimeOffsets VALUES ('2024101305040511', 1, 90);
                    DELETE FROM SystemSettings;
                    INSERT INTO Races (RaceKey, RaceDate, RaceName, BabaJotai) VALUES ('2024101305040511', '2024-10-13', '1アイルランドT ・', '2');
                    INSERT INTO ChokyoLogs (KettoNum, ChokyoDate, CourseType, CourseDetail, F4, F3, F2, F1, Lap3_2, Lap2_1, IsAccelerating)
                        VALUES ('2021100001', '2024-10-09', '坂路', '栗東坂路', 53.0, 39.0, 25.8, 128.0, 132.0, 130.0, 1);");
                // A null version leaves SystemSettings without DbMigrationVersion, which makes
                // InitializeDb run the full migration.
                if (version != null)
                    TestEnv.Exec("INSERT INTO SystemSettings VALUES ('DbMigrationVersion', @v)", ("@v", version));
                // Drops pooled connections before InitializeDb opens the rebuilt database.
                SqliteConnection.ClearAllPools();
                TestEnv.InitializeDb();
                // In both cases the name loses the leading 1 and the trailing " ・", and code 2
                // becomes 稍. The new EndSeconds column reads 0 and afterwards stores chapter ends.
                Assert.Equal(("アイルランドT", "稍"), (TestEnv.Scalar("SELECT RaceName FROM Races"), TestEnv.Scalar("SELECT BabaJotai FROM Races")));
                Assert.Equal(0L, TestEnv.Scalar("SELECT EndSeconds FROM PaddockTimeOffsets"));
                HanseiDatabaseManager.SavePaddockChapterRange("2024101305040511", 1, 90, 150);
                Assert.Equal((90, 150), HanseiDatabaseManager.GetPaddockChapterRange("2024101305040511", 1));
            }

            MakeOldDatabase("2");
            // 版 2 から先は 1F が坂路の基準 12.5 より遅い加速フラグだけ見直す
            Assert.Equal(-1L, TestEnv.Scalar("SELECT IsAccelerating FROM ChokyoLogs"));
            // F1 keeps 128.0, so the version-2 path does not divide stored values by ten.
            Assert.Equal(128.0, TestEnv.Scalar("SELECT F1 FROM ChokyoLogs"));

            // 版の無い DB は全面移行: 10倍値のラップ・1F も秒に直す
            TestEnv.Reset();
            // Starts from a fresh database, so the rows from the first run are gone before the
            // same rows are inserted again.
            TestEnv.InitializeDb();
            MakeOldDatabase(null);
            // Divided by ten, 128, 132 and 130 become F1 12.8, Lap3_2 13.2 and Lap2_1 13.0.
            Assert.Equal((12.8, 13.2, 13.0), (TestEnv.Scalar("SELECT F1 FROM ChokyoLogs"), TestEnv.Scalar("SELECT Lap3_2 FROM ChokyoLogs"), TestEnv.Scalar("SELECT Lap2_1 FROM ChokyoLogs")));
            // With those seconds the acceleration flag becomes 0, and intensity is estimated as 強め
            // from F4 53.0 on the slope.
            Assert.Equal((0L, "強め"), (TestEnv.Scalar("SELECT IsAccelerating FROM ChokyoLogs"), TestEnv.Scalar("SELECT Intensity FROM ChokyoLogs")));
        }

        [Fact]
        public void DisplayRules_DecodeCodesAndCleanText()
        {
            // DecodeBaba trims and maps 1–4 to going names. 0, empty and null give an empty
            // string, and any other code comes back trimmed.
            Assert.Equal(new[] { "良", "稍", "重", "不", "", "", "", "X" }, new[] { "1", "2", "3", " 4 ", "0", "", null, " X" }.Select(HanseiDatabaseManager.DecodeBaba));
            // DecodeKeibajo maps known track codes; 30 gives the generic 競馬場.
            Assert.Equal(new[] { "札幌", "東京", "小倉", "競馬場" }, new[] { "01", "05", "10", "30" }.Select(HanseiDatabaseManager.DecodeKeibajo));
            // DecodeShibaDa accepts both the letters S/D/J and the digits 1/2/3; anything else is
            // returned unchanged.
            Assert.Equal(new[] { "芝", "ダ", "障", "芝", "ダ", "障", "9" }, new[] { "S", "D", "J", "1", "2", "3", "9" }.Select(HanseiDatabaseManager.DecodeShibaDa));
            // CleanKishuName drops one leading digit, turns full-width spaces into normal ones and
            // trims. A blank name gives "-", while a lone digit stays as it is.
            Assert.Equal(new[] { "酒井", "西村淳也", "武 豊", "-", "3" }, new[] { "1酒井", "0西村淳也", "　武　豊 ", "  ", "3" }.Select(HanseiDatabaseManager.CleanKishuName));
            // 117.1 → 1:57.1 and 69.5 → 1:09.5, with seconds padded to two digits. Times under a
            // minute show seconds only, and 0 gives "-".
            Assert.Equal(new[] { "1:57.1", "1:09.5", "58.3", "-" }, new[] { 117.1, 69.5, 58.3, 0 }.Select(HanseiDatabaseManager.FormatTimeSec));
            // Full-width digits and dashes are normalised, and a leading 0 is dropped (0-3-2 →
            // 3-2). 、 also separates positions. Text without digits, blanks and all-zero positions
            // give "-".
            Assert.Equal(new[] { "8-8-5-3", "3-2", "12-10", "-", "-", "-" }, new[] { "８－８－５－３", "0-3-2", "12、10", "赤", "  ", "0-0" }.Select(HanseiDatabaseManager.FormatCornerPassDisplay));
        }
    }
}
