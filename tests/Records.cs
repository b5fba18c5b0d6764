/*
 * Builds fixed-length JV-Data records as strings for the parser tests. Build starts from a buffer
 * of ASCII spaces, writes each field's Shift_JIS bytes at its byte offset, then decodes the whole
 * buffer back to a string. Ra, Se, Hc and Wc only supply the record length and the field offsets
 * for one record type, with the two-letter type code always at offset 0.
 */
using System;
using System.Text;

namespace lanlaVik.Tests
{
    /// <summary>JvDataParser が読むバイト位置に値を置いた固定長の JV-Data レコードを作る</summary>
    internal static class Records
    {
        public static readonly Encoding Sjis = CreateSjis();

        private static Encoding CreateSjis()
        {
            // On .NET Core, code page 932 can only be fetched after the code pages provider has
            // been registered.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(932);
        }

        public static string Build(int length, params (int Offset, string Text)[] fields)
        {
            byte[] b = new byte[length];
            Array.Fill(b, (byte)' ');
            foreach (var f in fields)
            {
                // Offsets count bytes, not characters, so a kanji field takes two bytes per
                // character; text that runs past the buffer length makes Array.Copy throw.
                byte[] t = Sjis.GetBytes(f.Text);
                Array.Copy(t, 0, b, f.Offset, t.Length);
            }
            return Sjis.GetString(b);
        }

        /// <summary>raceKey は 年月日(8)+場(2)+回(2)+日(2)+R(2)</summary>
        public static string Ra(string raceKey, string name, string kyori, string trackCode, string babaShiba, string babaDa)
        {
            return Build(1272, (0, "RA"), (11, raceKey), (32, name), (697, kyori), (705, trackCode), (888, babaShiba), (889, babaDa));
        }

        /// <summary>corners は 2桁×4、time は "分秒秒秒"、odds・futan・kohan は 0.1 単位</summary>
        public static string Se(string raceKey, int umaban, string ketto, string name, string futan, string kishu,
            string bataiju, string zougen, string chakujun, string time, string corners, string odds, string ninki, string kohan)
        {
            // The frame number is derived from the horse number: umaban 7 gives (7+1)/2 = 4 at
            // offset 27, with "07" at offset 28.
            return Build(555, (0, "SE"), (11, raceKey), (27, ((umaban + 1) / 2).ToString()), (28, umaban.ToString("D2")),
                (30, ketto), (40, name), (288, futan), (306, kishu), (324, bataiju), (327, zougen), (334, chakujun),
                (338, time), (351, corners), (359, odds), (363, ninki), (390, kohan));
        }

        /// <summary>times は F4(4) ラップ(3) F3(4) ラップ(3) F2(4) ラップ(3) F1(3) の 24 文字</summary>
        public static string Hc(char center, string date8, string ketto, string times)
        {
            return Build(60, (0, "HC"), (11, center.ToString()), (12, date8), (24, ketto), (34, times));
        }

        public static string Wc(char center, string date8, string ketto, string times)
        {
            return Build(105, (0, "WC"), (11, center.ToString()), (12, date8), (24, ketto), (79, times));
        }
    }
}
