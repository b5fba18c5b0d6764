/*
 * Shared helpers that put each test on a known database and ini state and run raw SQL against the
 * database the program uses. Reset deletes the files, InitializeDb waits for the background
 * migration, and Exec and Scalar open a fresh connection for each call from
 * HanseiDatabaseManager.ConnectionString.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Data.Sqlite;
using Xunit;

// DB・ini・ログは exe（テストアセンブリ）と同じフォルダの固定ファイルなので並列実行しない
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace lanlaVik.Tests
{
    internal static class TestEnv
    {
        /// <summary>lanlaVik.db (-wal/-shm) と lanlaVik.ini の無い状態から始める</summary>
        public static void Reset()
        {
            // Pooled connections keep the database files open, so the pools are cleared before
            // deleting; File.Delete does nothing when a file is already gone.
            SqliteConnection.ClearAllPools();
            foreach (string p in new[] { HanseiDatabaseManager.DbPath, HanseiDatabaseManager.DbPath + "-wal", HanseiDatabaseManager.DbPath + "-shm", IniConfigService.IniPath })
                File.Delete(p);
            // The in-memory timestamps and race key are cleared by hand so that values from an
            // earlier test cannot carry into the next Load.
            IniConfigService.LastTimestampRace = "";
            IniConfigService.LastTimestampSlop = "";
            IniConfigService.LastTimestampWood = "";
            IniConfigService.LastRaceKey = "";
            IniConfigService.Load();
        }

        /// <summary>起動時と同じく Initialize し、裏で走る移行が版 5 になるまで待つ</summary>
        public static void InitializeDb()
        {
            HanseiDatabaseManager.Initialize();
            var sw = Stopwatch.StartNew();
            // Polls every 20 ms and gives up with a TimeoutException after 20 seconds.
            while (HanseiDatabaseManager.GetSetting("DbMigrationVersion") != "5")
            {
                if (sw.Elapsed > TimeSpan.FromSeconds(20)) throw new TimeoutException("DB migration did not reach version 5");
                Thread.Sleep(20);
            }
        }

        public static void Exec(string sql, params (string Name, object Value)[] args)
        {
            using var conn = new SqliteConnection(HanseiDatabaseManager.ConnectionString);
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            foreach (var a in args) cmd.Parameters.AddWithValue(a.Name, a.Value);
            cmd.ExecuteNonQuery();
        }

        public static object? Scalar(string sql, params (string Name, object Value)[] args)
        {
            using var conn = new SqliteConnection(HanseiDatabaseManager.ConnectionString);
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            foreach (var a in args) cmd.Parameters.AddWithValue(a.Name, a.Value);
            // Returns the first column of the first row, or null when the query returns no rows.
            return cmd.ExecuteScalar();
        }
    }
}
