/*
 * Plain data holders filled by JvDataParser: one for each RA line, one for each SE line, and one
 * shared by HC and WC lines. Every string property starts as an empty string, so a record built
 * directly has no null text. Numeric properties default to 0, which the parser also uses for
 * missing values.
 */
namespace lanlaVik
{
    /// <summary>
    /// RaceKey joins the date, venue and race fields. ParseSe builds the same format, so equal keys
    /// tie runners to a race.
    /// </summary>
    public class ParsedRaceRecord
    {
        public string RaceKey { get; set; } = "";
        public string Year { get; set; } = "";
        public string MonthDay { get; set; } = "";
        public string KeibajoCode { get; set; } = "";
        public string Kaiji { get; set; } = "";
        public string Nichiji { get; set; } = "";
        public int RaceNum { get; set; }
        public string RaceName { get; set; } = "";
        public string TrackCode { get; set; } = "";
        public int Kyori { get; set; }
        public string BabaJotaiShiba { get; set; } = "";
        public string BabaJotaiDa { get; set; } = "";
    }

    public class ParsedSeRecord
    {
        public string RaceKey { get; set; } = "";
        public string Year { get; set; } = "";
        public string MonthDay { get; set; } = "";
        public string KeibajoCode { get; set; } = "";
        public string Kaiji { get; set; } = "";
        public string Nichiji { get; set; } = "";
        public int RaceNum { get; set; }
        public int WakuNum { get; set; }
        public int HorseNum { get; set; }
        public string KettoNum { get; set; } = "";
        public string HorseName { get; set; } = "";
        public double Futan { get; set; }
        public string KishuName { get; set; } = "";
        public double Bataiju { get; set; }
        public string Zougen { get; set; } = "";
        public int KakuteiChakujun { get; set; }
        /// <summary>
        /// After parsing, this holds either "m:ss.s" text or "-", never the raw four digits.
        /// </summary>
        public string TimeStr { get; set; } = "";
        /// <summary>
        /// Seconds derived from TimeStr; 0 when the time was absent.
        /// </summary>
        public double TimeSec { get; set; }
        public double TimeDiff { get; set; }
        public string Corner1 { get; set; } = "";
        public string Corner2 { get; set; } = "";
        public string Corner3 { get; set; } = "";
        public string Corner4 { get; set; } = "";
        public double TanshoOdds { get; set; }
        public int Ninki { get; set; }
        public double Kohan3F { get; set; }
    }

    /// <summary>
    /// Times are in seconds. A 0 in F4 to F1 or in a lap means the value was missing and could not
    /// be derived.
    /// </summary>
    public class ParsedChokyoRecord
    {
        public string CourseType { get; set; } = "";
        public string CourseDetail { get; set; } = "";
        public string ChokyoDate { get; set; } = "";
        public string KettoNum { get; set; } = "";
        public string Intensity { get; set; } = "";
        public double F4 { get; set; }
        public double F3 { get; set; }
        public double F2 { get; set; }
        public double F1 { get; set; }
        public double Lap4_3 { get; set; }
        public double Lap3_2 { get; set; }
        public double Lap2_1 { get; set; }
        /// <summary>
        /// An int rather than a bool: 1 accelerating, 0 steady or unknown, -1 slowing, as returned
        /// by EvaluateAccelerationFlag.
        /// </summary>
        public int IsAccelerating { get; set; }
    }
}
