// JV-Link COM コンポーネント (JVDTLab.JVLink) の代替。テストだけがコンパイルする。
// 本物は Windows 専用で入手できないため、JvDataLoader.ProcessDataspec が呼ぶメンバーだけを
// その呼び出し方（引数と参照渡しで書き戻される値）から書き起こした。
// コンストラクタに渡したフォルダの下、データ種別ごとのサブフォルダ (RACE / SLOP / WOOD) に
// 置いた JV-Data ファイル（1行1レコード、Shift_JIS）を実際に読んで返す。
// JVInit は利用キー認証にあたるため常に拒否する。
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace JVDTLab
{
    public class JVLink
    {
        private static readonly Encoding Sjis = CreateSjis();

        private readonly string _rootDir;
        private List<string> _files = new List<string>();
        private int _fileIndex;
        private string[]? _records;
        private int _recordIndex;
        private bool _isOpen;

        /// <summary>
        /// The COM class is created without arguments and serves data it downloads itself. This
        /// stub instead reads only the files under the folder passed here.
        /// </summary>
        public JVLink(string rootDir)
        {
            _rootDir = rootDir;
        }

        private static Encoding CreateSjis()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(932);
        }

        /// <summary>利用キー認証。代替では常に拒否する。</summary>
        public int JVInit(string sid)
        {
            return -1;
        }

        /// <summary>
        /// fromtime（"yyyyMMddHHmmss" または "from-to"）の開始時刻以降に作られたファイルを選ぶ。
        /// レコード内の日付ではなくファイルの作成（書込）時刻で選ぶ。
        /// 該当ファイルが無ければ -1。どちらも JVClose するまで次の JVOpen は -202 で失敗する。
        /// </summary>
        public int JVOpen(string dataspec, string fromtime, int option, ref int readcount, ref int downloadcount, ref string lastfiletimestamp)
        {
            if (_isOpen) return -202;
            _isOpen = true;
            DateTime from = DateTime.ParseExact(fromtime.Split('-')[0].PadRight(14, '0').Substring(0, 14),
                "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            string dir = Path.Combine(_rootDir, dataspec);
            if (Directory.Exists(dir))
            {
                _files = Directory.GetFiles(dir)
                    .Where(f => File.GetLastWriteTime(f) >= from)
                    .OrderBy(f => File.GetLastWriteTime(f))
                    .ToList();
            }

            readcount = _files.Count;
            downloadcount = 0;
            lastfiletimestamp = _files.Count > 0 ? File.GetLastWriteTime(_files[^1]).ToString("yyyyMMddHHmmss") : "";
            return _files.Count > 0 ? 0 : -1;
        }

        /// <summary>ダウンロード済みファイル数。代替は全ファイルが手元にあるので何も落とさない。</summary>
        public int JVStatus()
        {
            return 0;
        }

        /// <summary>
        /// 次のレコードとそのバイト長を返す。ファイルの終わりで -1、最後のファイルの後は 0。
        /// 中身の無い（壊れた）ファイルは -402 を返して次のファイルへ進む。
        /// </summary>
        public int JVRead(ref string buff, ref int size, ref string filename)
        {
            if (_fileIndex >= _files.Count) return 0;

            _records ??= File.ReadAllLines(_files[_fileIndex], Sjis);
            filename = Path.GetFileName(_files[_fileIndex]);
            if (_records.Length == 0)
            {
                _fileIndex++;
                _records = null;
                return -402;
            }
            if (_recordIndex < _records.Length)
            {
                buff = _records[_recordIndex++];
                return Sjis.GetByteCount(buff);
            }

            _fileIndex++;
            _records = null;
            _recordIndex = 0;
            return -1;
        }

        /// <summary>読込中ファイルの残りを読み飛ばす。</summary>
        public void JVSkip()
        {
            if (_records != null) _recordIndex = _records.Length;
        }

        public int JVClose()
        {
            _isOpen = false;
            _files = new List<string>();
            _fileIndex = 0;
            _records = null;
            _recordIndex = 0;
            return 0;
        }
    }
}
