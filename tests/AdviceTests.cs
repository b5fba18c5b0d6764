/*
 * Checks that AdviceEngine.GenerateAdvice picks the right branch from a horse's last result,
 * popularity, change value and current and previous gallop summaries. Each theory row gives one
 * branch and checks a title fragment, the positive and fluke flags, one suggested tag and a
 * non-empty body. The separate fact checks that an unmeasured last furlong earns no acceleration
 * tag.
 */
using Xunit;

namespace lanlaVik.Tests
{
    public class AdviceTests
    {
        [Theory]
        // 出走前: 上位人気 × 加速 / 減速 / 平凡、下位人気 × 加速 / 平凡
        [InlineData(0, 0, 2, 0, 52.0, 12.4, 12.0, "", "好調キープ", true, false, "終い加速ラップ◎")]
        [InlineData(0, 0, 1, 0, 55.0, 12.8, 13.4, "", "危険な人気馬", false, false, "過信禁物サイン⚠️")]
        [InlineData(0, 0, 4, 0, 54.0, 12.4, 12.4, "", "仕上がり良好", true, false, "上位人気チェック")]
        [InlineData(0, 0, 9, 0, 52.0, 12.4, 12.0, "", "大穴・激走候補", true, false, "大穴激走サイン🔥")]
        [InlineData(0, 0, 5, 0, 55.0, 12.8, 13.4, "", "状態見極め", false, false, "伏兵状態見極め")]
        // 好走だが調教は終い減速、または馬体重の大幅増減
        [InlineData(2, 58.0, 6, 0, 55.0, 12.8, 13.4, "強め", "フロック疑い", false, true, "次走過信禁物×")]
        [InlineData(5, 61.0, 6, -14, 52.0, 12.4, 12.0, "強め", "フロック疑い", false, true, "展開恵まれ・フロック疑い×")]
        // 好走: 前走と同じく一杯追い、終い加速
        [InlineData(1, 65.0, 3, 2, 51.8, 12.0, 11.4, "一杯", "好走の要因分析", true, false, "勝負の一杯追い一致◎")]
        // 凡走: 上位人気の着外、終い減速
        [InlineData(8, 40.0, 2, 0, 55.0, 12.8, 13.4, "馬なり", "凡走の要因分析", false, false, "調教終い減速バテ×")]
        public void GenerateAdvice_PicksTheBranchForResultAndGallop(int rank, double dev, int ninki, double zougen,
            double f4, double lap2_1, double f1, string intensity, string titlePart, bool positive, bool fluke, string tag)
        {
            var cur = new ChokyoSummary { Course = "栗東CW", F4 = f4, Lap2_1 = lap2_1, F1 = f1, Intensity = intensity };
            // The previous gallop is always 一杯 here. So only the row whose current intensity is
            // also 一杯 expects the matching-一杯 tag.
            var prev = new ChokyoSummary { Course = "栗東CW", Intensity = "一杯" };

            // Every row passes the same fixed 480 as the sixth argument. Only rank, deviation,
            // popularity, the change value and the current gallop vary between cases.
            var advice = AdviceEngine.GenerateAdvice("テスト馬", rank, dev, ninki, 480, zougen, cur, prev);

            Assert.Contains(titlePart, advice.Title);
            Assert.Equal(positive, advice.IsPositive);
            Assert.Equal(fluke, advice.IsContradictionFluke);
            Assert.Contains(tag, advice.SuggestedTags);
            Assert.False(string.IsNullOrWhiteSpace(advice.Body));
        }

        [Fact]
        public void GenerateAdvice_MissingLastFurlong_IsNotPraisedAsAcceleration()
        {
            // ラスト1F 未計測は 0 のまま渡される
            var cur = new ChokyoSummary { Course = "栗東CW", F4 = 53.0, Intensity = "強め" };

            // A winner at deviation 65 and first favourite, with Lap2_1 and F1 both left at their
            // default 0 and no previous gallop. The strongest acceleration tag must still be
            // absent.
            var advice = AdviceEngine.GenerateAdvice("テスト馬", 1, 65.0, 1, 480, 0, cur, null);

            Assert.DoesNotContain("終い鋭加速ラップ◎", advice.SuggestedTags);
        }
    }
}
