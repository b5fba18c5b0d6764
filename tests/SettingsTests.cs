/*
 * Checks how IniConfigService and HanseiDatabaseManager keep settings. Tag lists and import
 * timestamps are stored in both the ini file and the SystemSettings table, while free comments and
 * memos are stored only in the ini. The tests also cover how Load treats escaped, missing or
 * out-of-range values. Each test starts with no database and no ini file because the constructor
 * calls TestEnv.Reset. Most tests pair a write with a Load, so the assertions check what came back
 * from disk.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace lanlaVik.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so this reset runs before every test.
        /// </summary>
        public SettingsTests()
        {
            TestEnv.Reset();
        }

        [Fact]
        public void CheckItems_SavedTagsAreReadBack_AndBlankInputGivesDefaults()
        {
            // Saving tags writes to SystemSettings, so the database and its migration must be
            // ready first.
            TestEnv.InitializeDb();

            // ConfigWindow の保存: 区切りは読点・カンマ・改行、重複は最初のものだけ残る
            HanseiDatabaseManager.SaveConfiguredTags("トモ◎、発汗×\r\nトモ◎", "終い◎,一杯◎");
            // Load rereads the ini before the getters run. The duplicate トモ◎ is dropped, and the
            // database value is joined with LF only, as the asserts below show.
            IniConfigService.Load();
            Assert.Equal(new[] { "トモ◎", "発汗×" }, HanseiDatabaseManager.GetConfiguredPaddockTags());
            Assert.Equal(new[] { "終い◎", "一杯◎" }, HanseiDatabaseManager.GetConfiguredChokyoTags());
            Assert.Equal("トモ◎\n発汗×", TestEnv.Scalar("SELECT Value FROM SystemSettings WHERE Key = 'CustomPaddockTags'"));

            // Input that is only whitespace, or empty, falls back to the default tag lists rather
            // than an empty list.
            HanseiDatabaseManager.SaveConfiguredTags(" \r\n ", "");
            IniConfigService.Load();
            Assert.Equal(HanseiDatabaseManager.DefaultPaddockTags, HanseiDatabaseManager.GetConfiguredPaddockTags());
            Assert.Equal(HanseiDatabaseManager.DefaultChokyoTags, HanseiDatabaseManager.GetConfiguredChokyoTags());
        }

        [Fact]
        public void FreeComments_EditorDedupesAndCaps_RecordMovesToFront_EmptyClears()
        {
            // Entries are trimmed, blank lines are removed and the second 出遅れ is dropped, which
            // leaves three entries in editor order.
            IniConfigService.SetFreeCommentsFromEditor(" 出遅れ \r\n外枠\n\n出遅れ\r\n内で詰まる");
            IniConfigService.Load();
            Assert.Equal(new[] { "出遅れ", "外枠", "内で詰まる" }, IniConfigService.GetFreeCommentsSnapshot());

            // Recording an existing comment moves it to the front instead of adding a copy, and a
            // blank comment is ignored.
            IniConfigService.RecordFreeComment("内で詰まる");
            IniConfigService.RecordFreeComment("  ");
            Assert.Equal(new[] { "内で詰まる", "出遅れ", "外枠" }, IniConfigService.GetFreeCommentsSnapshot());

            // The 60 editor lines are cut to the first 50, so c50 is last. Recording 新規 then puts
            // it first and pushes c50 out, which leaves c49 last with the count still at 50.
            IniConfigService.SetFreeCommentsFromEditor(string.Join("\n", Enumerable.Range(1, 60).Select(i => "c" + i)));
            Assert.Equal(50, IniConfigService.GetFreeCommentsSnapshot().Count);
            Assert.Equal("c50", IniConfigService.GetFreeCommentsSnapshot().Last());
            IniConfigService.RecordFreeComment("新規");
            var list = IniConfigService.GetFreeCommentsSnapshot();
            Assert.Equal(50, list.Count);
            Assert.Equal("新規", list[0]);
            Assert.Equal("c49", list.Last());

            // Empty editor text clears the list, and the cleared state survives a reload.
            IniConfigService.SetFreeCommentsFromEditor("");
            IniConfigService.Load();
            Assert.Empty(IniConfigService.GetFreeCommentsSnapshot());
        }

        [Fact]
        public void ImportStageFlags_SurviveSaveAndLoad()
        {
            // ImportRangeIndex 0 differs from the default of 2. The two flags are turned off after
            // Save so that only Load can turn them back on.
            IniConfigService.HideStartup = true;
            IniConfigService.ImportRangeIndex = 0;
            IniConfigService.TestPassed = true;
            IniConfigService.AllImportDone = true;
            IniConfigService.Save();
            IniConfigService.HideStartup = false;
            IniConfigService.TestPassed = false;

            IniConfigService.Load();
            Assert.True(IniConfigService.HideStartup);
            Assert.Equal(0, IniConfigService.ImportRangeIndex);
            Assert.True(IniConfigService.TestPassed);
            Assert.True(IniConfigService.AllImportDone);
        }

        [Fact]
        public void ImportTimestamps_GoToIniAndDatabase_IniIsReadFirst_MigrationVersionStaysInDatabase()
        {
            TestEnv.InitializeDb();

            // SetSetting on an import timestamp writes to both the ini file and SystemSettings.
            HanseiDatabaseManager.SetSetting("LastTimestamp_SLOP", "20261201000000");
            Assert.Contains("LastTimestamp_SLOP=20261201000000", File.ReadAllText(IniConfigService.IniPath));
            Assert.Equal("20261201000000", TestEnv.Scalar("SELECT Value FROM SystemSettings WHERE Key = 'LastTimestamp_SLOP'"));

            // Changing only the database row shows that GetSetting reads the ini value first.
            TestEnv.Exec("UPDATE SystemSettings SET Value = '20261111000000' WHERE Key = 'LastTimestamp_SLOP'");
            Assert.Equal("20261201000000", HanseiDatabaseManager.GetSetting("LastTimestamp_SLOP"));

            // ini に無ければ DB の値を返し、ini へ書き戻す
            File.Delete(IniConfigService.IniPath);
            // The loaded value is also cleared, so neither the file nor the value in memory can
            // supply the timestamp.
            IniConfigService.LastTimestampSlop = "";
            Assert.Equal("20261111000000", HanseiDatabaseManager.GetSetting("LastTimestamp_SLOP"));
            Assert.Contains("LastTimestamp_SLOP=20261111000000", File.ReadAllText(IniConfigService.IniPath));

            // DbMigrationVersion is kept only in the database and never appears in the ini.
            HanseiDatabaseManager.SetSetting("DbMigrationVersion", "5");
            Assert.Equal("5", HanseiDatabaseManager.GetSetting("DbMigrationVersion"));
            Assert.DoesNotContain("DbMigrationVersion", File.ReadAllText(IniConfigService.IniPath));
        }

        [Fact]
        public void IniFile_RoundTripsEscapedText_AndMissingFileGivesDefaults()
        {
            // These values hold tabs, a backslash path, a literal backslash-n and CRLF, so the
            // reload tests the ini escaping: CRLF comes back as LF, while the literal backslash-n
            // stays two characters.
            IniConfigService.SetHorseMemo("2026112905040811", "2021100001", "トモ◎\tC:\\tags", "1行目\r\n2行目\\n\t末尾");
            IniConfigService.SetHorseMemo("2026112905040811", "2021100002", "トモ張り◎", "");
            IniConfigService.SetCategoryNote("GEKISO", "先行\\n有利\n外差し\t不発");
            // A comment that starts with a backslash checks that a leading escape character
            // survives the round trip.
            IniConfigService.RecordFreeComment("\\で始まる");
            IniConfigService.Load();

            Assert.Equal(("トモ◎\tC:\\tags", "1行目\n2行目\\n\t末尾"), IniConfigService.GetHorseMemo("2026112905040811", "2021100001"));
            Assert.Equal(("トモ張り◎", ""), IniConfigService.GetHorseMemo("2026112905040811", "2021100002"));
            Assert.Equal("先行\\n有利\n外差し\t不発", IniConfigService.GetCategoryNote("GEKISO"));
            Assert.Contains("\\で始まる", IniConfigService.GetFreeCommentsSnapshot());

            // With no file, Load gives defaults: a null memo, an empty note, no paddock tags,
            // range index 2 and HideStartup false.
            File.Delete(IniConfigService.IniPath);
            IniConfigService.Load();
            Assert.Null(IniConfigService.GetHorseMemo("2026112905040811", "2021100001"));
            Assert.Equal("", IniConfigService.GetCategoryNote("GEKISO"));
            Assert.Empty(IniConfigService.PaddockTags);
            Assert.Equal(2, IniConfigService.ImportRangeIndex);
            Assert.False(IniConfigService.HideStartup);
        }

        [Fact]
        public void IniFile_IgnoresSmallWindowSizes_MapsOldColumnWidths_KeepsRangeIndexInRange()
        {
            // These values must survive, because the 799 by 599 size in the file below is ignored.
            IniConfigService.WindowWidth = 1440;
            IniConfigService.WindowHeight = 960;
            File.WriteAllText(IniConfigService.IniPath,
                "[Settings]\nWindowWidth=799\nWindowHeight=599\nLeftColumnWidth=470\nImportRangeIndex=3\n");
            IniConfigService.Load();
            Assert.Equal(1440, IniConfigService.WindowWidth);
            Assert.Equal(960, IniConfigService.WindowHeight);
            // An old left column width of 470 is read as 385, and range index 3 is read as 2.
            Assert.Equal(385, IniConfigService.LeftColumnWidth);
            Assert.Equal(2, IniConfigService.ImportRangeIndex);

            // Larger sizes, including a fractional width, are taken as they are, and 500 and 1
            // pass through unchanged.
            File.WriteAllText(IniConfigService.IniPath,
                "[Settings]\nWindowWidth=1000.5\nWindowHeight=700\nLeftColumnWidth=500\nImportRangeIndex=1\n");
            IniConfigService.Load();
            Assert.Equal(1000.5, IniConfigService.WindowWidth);
            Assert.Equal(700, IniConfigService.WindowHeight);
            Assert.Equal(500, IniConfigService.LeftColumnWidth);
            Assert.Equal(1, IniConfigService.ImportRangeIndex);
        }
    }
}
