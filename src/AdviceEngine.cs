/*
 * Builds a piece of advice for one horse: a title, a body of message lines, a list of tags and two
 * flags. It works from the finishing rank, deviation score, popularity rank, body-weight change
 * and the current and previous workout summaries. A rank of zero or less is handled as an upcoming
 * race, judged only on popularity and the workout acceleration flag. For a real result, a good
 * finish paired with a decelerating workout or a large weight swing returns early as a suspected
 * fluke. Any other result falls to a good-performance or poor-performance analysis that appends
 * reason lines and tags.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace lanlaVik
{
    /// <summary>
    /// Workout summary that feeds the advice. The messages print the F-values as seconds, and the
    /// code compares them against fixed thresholds such as 11.5, 13.0 and 56.0. A value of zero or
    /// less is excluded from those checks.
    /// </summary>
    public class ChokyoSummary
    {
        public string Course { get; set; } = "";
        public double F4 { get; set; }
        public double F3 { get; set; }
        public double F2 { get; set; }
        public double F1 { get; set; }
        public double Lap2_1 { get; set; }
        public double Lap3_2 { get; set; }
        public string Intensity { get; set; } = "";
        public int TotalChokyoCount { get; set; }
    }

    /// <summary>
    /// IsContradictionFluke is set to true only on the early fluke path of GenerateAdvice. Each
    /// other path leaves it false.
    /// </summary>
    public class AdviceResult
    {
        public string Title { get; set; } = "";
        public string Body { get; set; } = "";
        public bool IsPositive { get; set; }
        public List<string> SuggestedTags { get; set; } = new List<string>();
        public bool IsContradictionFluke { get; set; }
    }

    public static class AdviceEngine
    {
        /// <summary>
        /// Every path sets IsPositive explicitly. totalWorkouts defaults to 6, which is below the
        /// threshold of 8 used for the workout-volume line, so that line appears only when a caller
        /// passes a larger count.
        /// </summary>
        public static AdviceResult GenerateAdvice(
            string horseName,
            int rank,
            double devScore,
            int ninki,
            double bataiju,
            double zougen,
            ChokyoSummary? curChokyo,
            ChokyoSummary? prevChokyo,
            int totalWorkouts = 6)
        {
            var result = new AdviceResult();
            var tags = new List<string>();
            var sb = new StringBuilder();

            // A rank of zero or less means there is no finishing position yet. This path never
            // reaches the performance analysis below.
            if (rank <= 0) 
            {
                // Unknown result (未来レース予測)
                bool isHighNinki = ninki <= 4;
                // When curChokyo is null, both flags are false and the neutral branch is taken.
                // That is why the null-forgiving uses inside the accelerating and decelerating
                // branches are sound.
                bool isAccelerating = curChokyo != null && JvDataParser.EvaluateAccelerationFlag(curChokyo.Course, curChokyo.F4, curChokyo.Lap2_1, curChokyo.F1) == 1;
                bool isDecelerating = curChokyo != null && JvDataParser.EvaluateAccelerationFlag(curChokyo.Course, curChokyo.F4, curChokyo.Lap2_1, curChokyo.F1) == -1;

                if (isHighNinki)
                {
                    // A popular horse is positive unless its workout decelerated, so the neutral
                    // case also counts as positive.
                    result.IsPositive = !isDecelerating;
                    if (isAccelerating)
                    {
                        result.Title = "🔥 【好調キープ】上位人気 × 終い加速ラップの万全仕上げ";
                        sb.AppendLine($"単勝 {(ninki > 0 ? $"{ninki}番人気" : "上位人気")}の有力馬。直前追い切りでラスト1F {curChokyo!.F1:F1}秒の鋭い伸びを見せており、状態面・勝負気配ともに申し分なし。パドックの歩様が力強ければ信頼度大！");
                        tags.Add("終い加速ラップ◎");
                        tags.Add("有力馬万全仕上げ◎");
                    }
                    else if (isDecelerating)
                    {
                        result.Title = "⚠️ 【危険な人気馬？】人気先行だが調教の終い減速が顕著";
                        sb.AppendLine($"単勝 {(ninki > 0 ? $"{ninki}番人気" : "上位人気")}に推されていますが、直前追い切りでラスト1F {curChokyo!.F1:F1}秒と脚が上がっており急減速。パドックで重め残りや気合不足がないか厳重警戒！");
                        tags.Add("調教終い減速バテ×");
                        tags.Add("過信禁物サイン⚠️");
                    }
                    else
                    {
                        result.Title = "💡 【仕上がり良好】上位人気馬のパドック・最終確認";
                        sb.AppendLine("上位人気馬として順調な仕上がり。パドックでの落ち着き、トモの踏み込みの深さを最終確認してください。");
                        tags.Add("上位人気チェック");
                    }
                }
                else
                {
                    // An unpopular horse is positive only when the workout shows acceleration.
                    result.IsPositive = isAccelerating;
                    if (isAccelerating)
                    {
                        result.Title = "✨ 【大穴・激走候補！】下位人気だが調教抜群の勝負気配";
                        sb.AppendLine($"単勝 {(ninki > 0 ? $"{ninki}番人気" : "下位人気")}（伏兵）ですが、調教でラスト1F {curChokyo!.F1:F1}秒の鋭加速をマーク！人気薄でも状態は最高潮。パドックで集中していれば激走配当を狙える注目穴馬！");
                        tags.Add("穴馬調教一変◎");
                        tags.Add("大穴激走サイン🔥");
                    }
                    else
                    {
                        result.Title = "⚠️ 【状態見極め】下位人気の調教・気配チェック";
                        sb.AppendLine("下位人気の伏兵馬。調教時計は標準的。パドックでの一変や馬体重の絞れ具合をチェック。");
                        tags.Add("伏兵状態見極め");
                    }
                }

                result.Body = sb.ToString().TrimEnd();
                result.SuggestedTags = tags;
                return result;
            }

            // Either condition is enough: rank 7 with a score of 61.2 counts as outstanding, and
            // so does rank 2 with a score of 40.
            bool isOutstandingPerf = devScore >= 60.0 || rank <= 3;
            bool isCurrentDecelerating = curChokyo != null && JvDataParser.EvaluateAccelerationFlag(curChokyo.Course, curChokyo.F4, curChokyo.Lap2_1, curChokyo.F1) == -1;
            // The weight change is tested in both directions. For example, -12.0 qualifies and
            // -11.9 does not.
            bool hasBodyFluctuation = Math.Abs(zougen) >= 12.0;

            // 【矛盾・棚ぼたパターン判定】
            // 「着順・偏差値が好走なのに、状態（調教終い減速・大幅馬体重変動）が低調な矛盾ケース」
            if (isOutstandingPerf && (isCurrentDecelerating || hasBodyFluctuation))
            {
                result.IsPositive = false;
                result.IsContradictionFluke = true;
                result.Title = "⚠️ 【要注意】好走したがパドック・調教は低調 (展開利・フロック疑い)";
                sb.AppendLine("【結果と状態の矛盾！次走過信は禁物のサイン】");
                sb.AppendLine($"着順は {rank}着（偏差値 {devScore:F1}）と好走しましたが、調教・パドックの数字は決して褒められる状態ではありませんでした。");
                if (isCurrentDecelerating && curChokyo != null)
                {
                    sb.AppendLine($"・調教ラスト1Fが 【{curChokyo.F1:F1}秒】 と明確に減速しており、仕上がり途上・脚が上がっていた状態。");
                }
                if (hasBodyFluctuation)
                {
                    // A positive change gets an explicit plus sign, and a negative one prints its
                    // own minus. F0 rounds, so 12.4 prints as +12.
                    sb.AppendLine($"・馬体重 {(zougen >= 0 ? "+" : "")}{zougen:F0}kg の大幅増減で、本来のベスト体重から乖離。");
                }
                sb.AppendLine("状態による激走というより、「超スロー前残り展開のド恵まれ」「内ラチ沿いのトラックバイアス恩恵」または「調教で全く動かない実戦派タイプ」の可能性大。");
                sb.AppendLine("➔ 次走で人気になった場合は絶対に過信してはいけない反省パターン！");

                tags.Add("展開恵まれ・フロック疑い×");
                tags.Add("次走過信禁物×");
                tags.Add("調教動かない実戦派");

                result.Body = sb.ToString().TrimEnd();
                result.SuggestedTags = tags;
                return result;
            }

            if (isOutstandingPerf)
            {
                // --- 好走・手応えパターン ---
                result.IsPositive = true;
                result.Title = "💡 好走の要因分析 (状態・勝負気配の裏付けあり)";

                // 1. 一杯・叩き合いシグナル
                if (curChokyo != null && curChokyo.Intensity == "一杯")
                {
                    if (prevChokyo != null && prevChokyo.Intensity == "一杯")
                    {
                        sb.AppendLine("【メイチ勝負パターン完全一致！】");
                        sb.AppendLine("前走で一杯に追われて好走した時と全く同じく、今回も最終追いで「一杯」に強い負荷をかけて好走。叩き台ではなく明確な勝負レースでした。");
                        tags.Add("勝負の一杯追い一致◎");
                    }
                    else
                    {
                        sb.AppendLine("【負荷強化による状態一変！】");
                        sb.AppendLine("最終追いでビッシリ一杯に追われ、負荷を高めたことが実戦での勝負根性に直結。");
                        tags.Add("負荷強化・一杯追い◎");
                    }
                }

                // 2. 終い加速ラップ
                if (curChokyo != null)
                {
                    // A finish of 11.5 or faster is reported first. The else-if keeps the same tag
                    // from being added twice when the acceleration flag would also be 1.
                    bool isExtremeFinish = curChokyo.F1 > 0 && curChokyo.F1 <= 11.5;
                    if (isExtremeFinish)
                    {
                        sb.AppendLine($"・ラスト1F 【{curChokyo.F1:F1}秒】 の極限加速時計。直線のキレ味が調教段階で保証されていました。");
                        tags.Add("終い鋭加速ラップ◎");
                    }
                    else if (JvDataParser.EvaluateAccelerationFlag(curChokyo.Course, curChokyo.F4, curChokyo.Lap2_1, curChokyo.F1) == 1)
                    {
                        sb.AppendLine($"・2F-1F➔1F区間で終い加速ラップ ({curChokyo.Lap2_1:F1} ➔ {curChokyo.F1:F1}) を計測。最後まで力強く伸びていました。");
                        tags.Add("終い鋭加速ラップ◎");
                    }
                }

                // 3. 馬体重・成長度
                if (Math.Abs(zougen) <= 2.0)
                {
                    sb.AppendLine("・馬体重は過去好走時と完全合致。体調の波がなく高いデキを維持。");
                    tags.Add("好調維持・馬体重安定◎");
                }
                else if (zougen >= 10.0)
                {
                    sb.AppendLine($"・馬体重 +{zougen:F0}kg ですが、トモの張りが良く成長分（実入り良）でした。");
                    tags.Add("馬体ふっくら (実入り良)◎");
                }

                if (totalWorkouts >= 8)
                {
                    sb.AppendLine($"・中間から計 {totalWorkouts} 本の豊富な調教量を消化。入念な乗り込みが好走の土台。");
                    tags.Add("調教本数充実 (8本以上)◎");
                }

                // These two tags are added on every good-performance result, whatever the workout
                // data.
                tags.Add("トモの張り・踏み込み◎");
                tags.Add("落ち着き・集中◎");
            }
            else
            {
                // --- 凡走・ボロ負けパターン ---
                result.IsPositive = false;
                // Reaching here means devScore < 60 and rank > 3.
                result.Title = "⚠️ 凡走の要因分析 (危険サインの見落とし反省)";

                // 上位人気なのに着外
                if (ninki <= 3 && rank >= 4)
                {
                    sb.AppendLine($"【人気裏切り（単勝{ninki}人気 ➔ {rank}着）の危険サイン】");
                }
                else
                {
                    sb.AppendLine($"【パフォーマンス低迷（偏差値 {devScore:F1}）の要因】");
                }

                // 1. 調教終い減速
                if (curChokyo != null)
                {
                    // Fixed thresholds are used here instead of the acceleration flag. F4 52.0
                    // with F1 13.2 counts as deceleration. Lap2_1 12.4 with F1 13.0 gives a gap of
                    // 0.6, which counts as a fading lap. Both cases add the same tag, and the
                    // else-if prevents adding it twice.
                    bool isDeceleration = curChokyo.F4 > 0 && curChokyo.F4 <= 56.0 && curChokyo.F1 >= 13.0;
                    bool isFadingLap = curChokyo.F1 > 0 && curChokyo.Lap2_1 > 0 && (curChokyo.F1 - curChokyo.Lap2_1 >= 0.5);

                    if (isDeceleration)
                    {
                        sb.AppendLine($"・最終調教のラスト1Fが 【{curChokyo.F1:F1}秒】 と急減速・脚が上がっており、調教通りの失速。");
                        tags.Add("調教終い減速バテ×");
                    }
                    else if (isFadingLap)
                    {
                        sb.AppendLine($"・区間ラップが {curChokyo.Lap2_1:F1} ➔ {curChokyo.F1:F1} と終い失速の減速ラップを露呈。");
                        tags.Add("調教終い減速バテ×");
                    }
                }

                // 2. 叩き・追い切り馬なり
                if (curChokyo != null && curChokyo.Intensity == "馬なり" && prevChokyo != null && prevChokyo.Intensity == "一杯")
                {
                    sb.AppendLine("・前走の一杯追いに比べ、今回は馬なりのみで本気度が低下（叩き台気配）。");
                    tags.Add("負荷不足・叩き台気配×");
                }

                // 3. 馬体重変動
                if (zougen >= 12.0)
                {
                    sb.AppendLine($"・馬体重 +{zougen:F0}kg は明らかな太め残り。パドックでの重苦しさが直結。");
                    tags.Add("太め残り×");
                }
                else if (zougen <= -10.0)
                {
                    sb.AppendLine($"・馬体重 -{Math.Abs(zougen):F0}kg の大幅減。長距離輸送や連戦による馬体消耗。");
                    tags.Add("馬体寂しい・テンション高×");
                }

                // These two tags are added to every poor-performance result.
                tags.Add("後肢の送り浅い×");
                tags.Add("首の使い方が硬い×");
            }

            // TrimEnd removes the newline left by the last AppendLine. The good-performance path
            // can yield an empty body, for example with no workout data, a weight change of 5 and
            // 6 workouts.
            result.Body = sb.ToString().TrimEnd();
            result.SuggestedTags = tags;
            return result;
        }
    }
}
