/*
 * Checks the startup sync between the database and the ini. With only database rows present,
 * Initialize followed by SyncIniOnStartup creates the ini with the tags, timestamps, memos and
 * notes. A later sync copies a note that exists only in the ini back into CategoryNotes.
 */
using System.IO;
using Xunit;

namespace lanlaVik.Tests
{
    public class StartupTests
    {
        [Fact]
        public void Startup_WritesMissingIniFromDatabase_AndCopiesIniOnlyNoteIntoDatabase()
        {
            // This class has no constructor reset, so the test clears the files and prepares the
            // database itself.
            TestEnv.Reset();
            TestEnv.InitializeDb();
            TestEnv.Exec(@"INSERT INTO SystemSettings (Key, Value) VALUES
                ('CustomPaddockTags', 'トモ◎' || char(10) || '発汗×'), ('CustomChokyoTags', '終い◎'),
                ('LastTimestamp_RACE', '20261201093000'), ('LastTimestamp_WOOD', '20261130120000')");
            TestEnv.Exec("INSERT INTO HanseiMemos VALUES ('2026112905040811', '2021100001', 'トモ◎', '外から伸びた', '2026-11-30 10:00:00')");
            TestEnv.Exec("INSERT INTO CategoryNotes VALUES ('GEKISO', '先行有利', '2026-11-30 10:00:00')");
            // The ini must be absent so that the sync has to create it from the database rows.
            Assert.False(File.Exists(IniConfigService.IniPath));

            // MainWindow のコンストラクタと同じ順
            HanseiDatabaseManager.Initialize();
            HanseiDatabaseManager.SyncIniOnStartup();

            Assert.True(File.Exists(IniConfigService.IniPath));
            // Clearing the race timestamp in memory means the value asserted below can only come
            // from the reloaded file.
            IniConfigService.LastTimestampRace = "";
            IniConfigService.Load();
            Assert.Equal(new[] { "トモ◎", "発汗×" }, IniConfigService.PaddockTags);
            Assert.Equal(new[] { "終い◎" }, IniConfigService.ChokyoTags);
            Assert.Equal("20261201093000", IniConfigService.LastTimestampRace);
            Assert.Equal("20261130120000", IniConfigService.LastTimestampWood);
            Assert.Equal(("トモ◎", "外から伸びた"), IniConfigService.GetHorseMemo("2026112905040811", "2021100001"));
            Assert.Equal("先行有利", IniConfigService.GetCategoryNote("GEKISO"));

            // ini にだけあるノートは次の起動で DB へ写される
            IniConfigService.SetCategoryNote("BONSO", "人気馬の大外枠");
            HanseiDatabaseManager.SyncIniOnStartup();
            Assert.Equal("人気馬の大外枠", TestEnv.Scalar("SELECT NoteText FROM CategoryNotes WHERE CategoryKey = 'BONSO'"));
        }
    }
}
