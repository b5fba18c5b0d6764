/*
 * Runs the import step JvDataLoader.ProcessDataspec end to end. JVDTLab.JVLink is built over a
 * temporary folder of Shift_JIS record files, one subfolder per dataspec, with file write times
 * set by the test. The first test imports races, runners and gallops over several dataspecs with
 * one JVLink, then scores the races and checks the stored rows. The second shows that a read
 * stopped by too many empty files returns no next start timestamp.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using Microsoft.Data.Sqlite;
using Xunit;

namespace lanlaVik.Tests
{
    public class ImportTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own folder, named by a fresh Guid and deleted in Dispose.
        /// </summary>
        private readonly string _jvDir = Path.Combine(Path.GetTempPath(), "lanlaVikJv_" + Guid.NewGuid().ToString("N"));

        public ImportTests()
        {
            TestEnv.Reset();
            TestEnv.InitializeDb();
        }

        public void Dispose()
        {
            Directory.Delete(_jvDir, true);
        }

        /// <summary>
        /// Writes the records one per line under the dataspec's subfolder, then sets the write time
        /// that JVOpen filters and orders files by. Passing no records gives an empty file, which
        /// JVRead reports as broken.
        /// </summary>
        private void WriteJvFile(string spec, string name, DateTime writeTime, params string[] records)
        {
            string dir = Path.Combine(_jvDir, spec);
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, name);
            File.WriteAllLines(path, records, Records.Sjis);
            File.SetLastWriteTime(path, writeTime);
        }

        /// <summary>
        /// ProcessDataspec is non-public, so it is called through reflection. The argument array is
        /// kept because Invoke writes by-reference values back into it: slot 10 holds the next
        /// start timestamp and slot 11 a flag these tests expect to be false.
        /// </summary>
        private static (int Count, string Timestamp) Process(JVDTLab.JVLink jvLink, int specNo, int totalSpecs, string spec, string fromTimestamp)
        {
            MethodInfo process = typeof(JvDataLoader).GetMethod("ProcessDataspec", BindingFlags.NonPublic | BindingFlags.Instance)!;
            object?[] args = { jvLink, specNo, totalSpecs, spec, fromTimestamp, fromTimestamp.Substring(0, 8), 1, false, false, CancellationToken.None, null, null };
            int count = (int)process.Invoke(new JvDataLoader(), args)!;
            Assert.False((bool)args[11]!);
            return (count, (string)args[10]!);
        }

        [Fact]
        public void IncrementalImport_ReadsRecordsThroughJvLink_AndScoresRaces()
        {
            // Dates are relative to today, so raceDay falls inside the 14-day import window and
            // early falls before it.
            DateTime raceDay = DateTime.Today.AddDays(-7);
            string d = raceDay.ToString("yyyyMMdd");
            string early = DateTime.Today.AddDays(-30).ToString("yyyyMMdd");
            string raceKey = d + "05040811";
            DateTime now = DateTime.Now;
            // Truncated to whole seconds and set five minutes back, so every file time lies in the
            // past and formats exactly as JVOpen reports it.
            DateTime newest = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second).AddMinutes(-5);

            // Six SE records plus the RA record. The SE dated early is dropped by the yyyyMMdd
            // filter, so RACE counts 6: the RA and five runners. RA track code 11 becomes 芝 and
            // going codes 2/0 become 稍.
            WriteJvFile("RACE", "RA" + d + ".jvd", newest.AddMinutes(-5),
                Records.Ra(raceKey, "ジャパンカップ", "2400", "11", "2", "0"),
                Records.Se(raceKey, 1, "2021100001", "アルファ", "570", "武豊", "480", "+004", "01", "2235", "03030201", "0032", "02", "343"),
                Records.Se(raceKey, 2, "2021100002", "ベータ", "600", "ルメール", "500", "-002", "02", "2238", "05050403", "0021", "01", "345"),
                Records.Se(raceKey, 3, "2021100003", "ガンマ", "570", "川田", "470", "+000", "03", "2241", "07070605", "0150", "05", "350"),
                Records.Se(raceKey, 4, "2021100004", "デルタ", "570", "戸崎", "460", "+010", "04", "2250", "01010108", "0060", "03", "362"),
                Records.Se(raceKey, 5, "2021100005", "イプシロン", "570", "松山", "450", "+000", "00", "0000", "        ", "0000", "08", "000"),
                Records.Se(early + "05040811", 1, "2021100009", "オールド", "570", "武豊", "480", "+000", "01", "2235", "01010101", "0020", "01", "340"));
            // 最近書かれたが、名前の日付が取込開始より前のファイルは丸ごと読み飛ばされる
            WriteJvFile("RACE", "RA20200105.jvd", newest,
                Records.Ra(d + "06040801", "スキップ特別", "1200", "23", "0", "1"));
            // Only the gallop three days before the race passes the date filter, so SLOP counts 1.
            WriteJvFile("SLOP", "HC" + d + ".jvd", newest,
                Records.Hc('0', raceDay.AddDays(-3).ToString("yyyyMMdd"), "2021100001", "0528   0384   0250   122"),
                Records.Hc('1', early, "2021100002", "0520   0380   0250   120"));
            // One wood gallop, four days before the race, with laps given explicitly.
            WriteJvFile("WOOD", "WC" + d + ".jvd", newest,
                Records.Wc('1', raceDay.AddDays(-4).ToString("yyyyMMdd"), "2021100002", "054013504051320273135138"));

            // FetchDataAsync の差分取込と同じく 1 つの JV-Link で種別を順に開き、option 1、
            // 開始時刻とその yyyyMMdd をフィルタに渡す。該当データなし (-1) の種別の後も次の種別を開ける
            string fromTimestamp = DateTime.Today.AddDays(-14).ToString("yyyyMMdd000000");
            // DIFN has no subfolder, so JVOpen returns -1 for it. The JVLink must still be closed
            // after that spec, or the next JVOpen would get -202.
            var jvLink = new JVDTLab.JVLink(_jvDir);
            var counts = new Dictionary<string, int>();
            var stamps = new Dictionary<string, string>();
            string[] specs = { "DIFN", "RACE", "SLOP", "WOOD" };
            for (int i = 0; i < specs.Length; i++)
            {
                (counts[specs[i]], stamps[specs[i]]) = Process(jvLink, i + 1, specs.Length, specs[i], fromTimestamp);
            }
            // Scoring is a separate step after import, so the runs are scored only here.
            HanseiDatabaseManager.CalculateRaceDevScores();

            Assert.Equal(0, counts["DIFN"]);
            Assert.Equal(6, counts["RACE"]);
            Assert.Equal(1, counts["SLOP"]);
            Assert.Equal(1, counts["WOOD"]);
            // newest is the write time of RA20200105, the latest RACE file, even though its
            // contents were skipped.
            Assert.Equal(newest.ToString("yyyyMMddHHmmss"), stamps["RACE"]);

            using var conn = new SqliteConnection(HanseiDatabaseManager.ConnectionString);
            conn.Open();
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT RaceKey, RaceDate, KeibajoName, RaceName, Kyori, ShibaDa, BabaJotai FROM Races";
                using var r = cmd.ExecuteReader();
                Assert.True(r.Read());
                Assert.Equal(raceKey, r.GetString(0));
                Assert.Equal(raceDay.ToString("yyyy-MM-dd"), r.GetString(1));
                Assert.Equal("東京", r.GetString(2));
                Assert.Equal("ジャパンカップ", r.GetString(3));
                Assert.Equal(2400, r.GetInt32(4));
                Assert.Equal("芝", r.GetString(5));
                Assert.Equal("稍", r.GetString(6));
                Assert.False(r.Read());
            }

            var runners = new Dictionary<string, (string Time, string Corner, double Dev, int Good, int Bad)>();
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT KettoNum, TimeStr, CornerPass, DevScore, IsGoodRun, IsBadRun FROM RaceHorses";
                using var r = cmd.ExecuteReader();
                while (r.Read())
                    runners[r.GetString(0)] = (r.GetString(1), HanseiDatabaseManager.FormatCornerPassDisplay(r.GetString(2)), r.GetDouble(3), r.GetInt32(4), r.GetInt32(5));
            }
            Assert.Equal(5, runners.Count);
            // Worked example. Weight-adjusted times are 143.5, 143.2 (60 kg, 0.6 s faster), 144.1
            // and 145.0, so the mean is 143.95 and the population sd is about 0.6874. Scores: 50 +
            // 10 × 0.45 / 0.6874 = 56.5, then 60.9, 47.8 and 34.7.
            Assert.Equal(("2:23.5", "3-3-2-1", 56.5, 0, 0), runners["2021100001"]);
            // 60kg は 57kg より 0.6 秒速い扱いになり、偏差値 60 以上で好走
            Assert.Equal(("2:23.8", "5-5-4-3", 60.9, 1, 0), runners["2021100002"]);
            Assert.Equal(("2:24.1", "7-7-6-5", 47.8, 0, 0), runners["2021100003"]);
            // At 34.7 the fourth runner is flagged bad. Runner 5, with place 00 and blank fields,
            // shows "-" and is scored 30.
            Assert.Equal(("2:25.0", "1-1-1-8", 34.7, 0, 1), runners["2021100004"]);
            Assert.Equal(("-", "-", 30.0, 0, 1), runners["2021100005"]);

            var gallops = new List<(string Ketto, string Course, double L43, double L32, double L21, string Intensity, int Acc)>();
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT KettoNum, CourseDetail, Lap4_3, Lap3_2, Lap2_1, Intensity, IsAccelerating FROM ChokyoLogs ORDER BY KettoNum";
                using var r = cmd.ExecuteReader();
                while (r.Read())
                    gallops.Add((r.GetString(0), r.GetString(1), r.GetDouble(2), r.GetDouble(3), r.GetDouble(4), r.GetString(5), r.GetInt32(6)));
            }
            // The slope laps come from differences of cumulative times: 52.8 − 38.4 = 14.4, and so
            // on. The gallop dated early is not stored.
            Assert.Equal(new[]
            {
                ("2021100001", "美浦坂路", 14.4, 13.4, 12.8, "一杯", 1),
                ("2021100002", "栗東CW", 13.5, 13.2, 13.5, "強め", -1),
            }, gallops);
        }

        [Fact]
        public void ReadStoppedByTooManyBrokenFiles_GivesNoNextStartTimestamp()
        {
            DateTime day = DateTime.Today.AddDays(-1);
            string d = day.ToString("yyyyMMdd");
            // One good file, then 51 empty files written one second apart after it, so JVOpen
            // orders them after the good one.
            WriteJvFile("SLOP", "HC" + d + "00.jvd", day.AddHours(1), Records.Hc('0', d, "2021100001", "0528   0384   0250   122"));
            // 壊れたファイルが 50 件を超えると読込を打ち切る。読み残しがあるので次回開始時刻は返さない
            for (int i = 1; i <= 51; i++)
                WriteJvFile("SLOP", $"HC{d}{i:D2}.jvd", day.AddHours(1).AddSeconds(i));

            // Only the one gallop is stored, and the next start timestamp comes back empty.
            var (count, timestamp) = Process(new JVDTLab.JVLink(_jvDir), 1, 1, "SLOP", DateTime.Today.AddDays(-14).ToString("yyyyMMdd000000"));

            Assert.Equal(1, count);
            Assert.Equal("", timestamp);
        }
    }
}
