/*
 * Shared helpers for the device tools: millisecond timing and waits used around communication,
 * range checks for setting-screen input, character checks for serial-number text, and conversions
 * between big-endian telegram bytes and 16-bit values, floats, a packed 5-byte date and time, and
 * version strings. The static constructor registers the code-page provider before any member runs,
 * so the Shift-JIS lookup in isHankaku can succeed. Apart from that registration and the public
 * BaudRateItems array, the methods keep no state.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace DP_GARMERIO
{
    /// <summary>
    /// 共通部分
    /// </summary>
    class ClsCommon
    {
        /// <summary>
        /// 静的コンストラクタ（isHankakuが使うShift-JIS(932)を登録する）
        /// </summary>
        static ClsCommon()
        {
            // On .NET Core and later, code page 932 is not available until this provider is
            // registered, and Encoding.GetEncoding(932) would throw without it.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        #region 共通定数

        /// <summary>
        /// 通信 送信タイムアウト保管
        /// </summary>
        public const int TIMEOUT_SEND_MSEC = 500;

        /// <summary>
        /// 通信 受信タイムアウト保管
        /// </summary>
        public const int TIMEOUT_RECEIVE_MSEC = 10000;


        /// <summary>
        /// 各コマンドの返答用タイムアウト
        /// </summary>
        public const int TIMEOUT_COMMAND_RESPONSE = 1000;

        /// <summary>
        /// 通信時リトライ回数
        /// </summary>
        public const int RETRY_COUNT = 4;

        #endregion


        #region 時間を扱うメソッド

        /// <summary>
        /// 指定時間から経過時間を計算する（戻り値：経過時間（ミリ秒））
        /// </summary>
        public static int GetElapsedTime(DateTime pFromDateTime)
        {
            // A tick is 100 ns, so dividing by 10000 gives milliseconds. DateTime.Now follows the
            // local clock, so a clock change alters the result, and the int cast overflows after
            // about 24.8 days.
            return (int)((DateTime.Now.Ticks - pFromDateTime.Ticks) / 10000);
        }

        /// <summary>
        /// 指定時間から、待機時間分経過するまでスリープさせる
        /// 指定した時間までスリープさせたい場合に、利用する
        /// </summary>
        public static void WaitInterval(int pWaitTime, DateTime pFromDateTime)
        {
            int totalMsec = GetElapsedTime(pFromDateTime);
            // For pWaitTime 500 with 120 ms already elapsed, this sleeps 380 ms; if the time has
            // already passed, it sleeps 0 and returns at once.
            int waitMsec = pWaitTime - totalMsec;
            if (waitMsec < 0)
            {
                waitMsec = 0;
            }
            Thread.Sleep(waitMsec);
        }
        #endregion


        #region システム設定画面（更新可能パラメータ）用メソッド

        /// <summary>
        /// int型チェック
        /// （値・数字以外、最小値・最大値チェック）
        /// </summary>
        public static bool isValidValue(string pValue, int pMinValue, int pMaxValue)
        {
            bool ret = false;
            try
            {
                // Null, empty, non-numeric or out-of-int-range text throws here and falls through
                // to false; the min and max bounds are inclusive.
                int val = int.Parse(pValue);
                if (val >= pMinValue && val <= pMaxValue)
                {
                    ret = true;
                }
            }
            catch
            {
                // do nothing
            }
            return ret;
        }

        /// <summary>
        /// byte型チェック
        /// （値・数字以外、最小値・最大値チェック）
        /// </summary>
        public static bool isValidValue(string pValue, byte pMinValue, byte pMaxValue)
        {
            bool ret = false;
            try
            {
                // byte.Parse rejects anything outside 0 to 255, so "300" or "-1" returns false
                // before the range test.
                byte val = byte.Parse(pValue);
                if (val >= pMinValue && val <= pMaxValue)
                {
                    ret = true;
                }
            }
            catch
            {
                // do nothing
            }
            return ret;
        }

        /// <summary>
        /// 半角チェック（WEBのシリアル番号書き込み）
        /// </summary>
        public static bool isHankaku(string pValue)
        {
            // Shift-JIS uses one byte for ASCII and half-width characters and two for full-width
            // ones, so the byte count equals the character count only when every character is
            // single-byte: "AB1" passes, "Ａ" gives 2 against 1 and fails.
            return Encoding.GetEncoding(932).GetByteCount(pValue) == pValue.Length;
        }



        /// <summary>
        /// 半角英数記号チェック　（大文字小文字半角英数のチェック）
        /// （WEBのシリアル番号書き込み）
        /// </summary>
        /// <param name="pValue"></param>
        /// <param name="pIncludeSymbol">true:半角英数記号 false:半角英数</param>
        /// <returns></returns>
        public static bool isNumAlpha(string pValue,bool pIncludeSymbol = false)
        {
            bool ret = false;

            if (pIncludeSymbol)
            {
                // 半角英数記号
                ret = Regex.IsMatch(pValue, @"^[a-zA-Z0-9!-/:-@¥[-`{-~]+$");
            }
            else
            {
                // 半角英数
                ret = Regex.IsMatch(pValue, @"^[a-zA-Z0-9]+$");
            }
            return ret;
        }


        #endregion


        #region バイト配列を扱うメソッド

        /// <summary>
        /// 指定バイト（pValue）が0xFFで足りているかを判定する
        /// </summary>
        /// <param name="pValue">対象のバイト</param>
        /// <param name="pIndex">探す位置</param>
        /// <param name="pLength">探す長さ</param>
        /// <returns>判定結果</returns>
        public static bool IsNothingItem(byte[] pValue, int pIndex, int pLength)
        {
            // A range running past the end returns false rather than throwing; a zero pLength
            // within the array returns true.
            if (pIndex + pLength > pValue.Length)
            {
                return false;
            }

            for (int i = 0; i < pLength; i++)
            {
                // Any byte other than 0xFF in the range means the item holds data.
                if (pValue[i + pIndex] != 0xFF)
                {
                    return false;
                }
            }

            return true;
        }
        public static bool IsNothingItem(byte[] pValue)
        {
            return IsNothingItem(pValue, 0, pValue.Length);
        }

        /// <summary>
        /// byteの2進数の中から、指定したビット位置の値を取得する
        /// （最下位をビット番号0とする）
        /// </summary>
        /// <param name="pValue">指定バイト</param>
        /// <param name="pIndex">ビットの位置</param>
        /// <returns>右からpIndex番目のビットの値(0or1)</returns>
        public static bool GetBit(byte pValue, int pIndex)
        {
            // 指定されたビットより右・左はクリアして、右端のビットの値を取得する。
            if (((byte)(pValue << (7 - pIndex)) >> 7) == 1)
            {
                // The shift left by 7 - pIndex moves the wanted bit to bit 7, the byte cast drops
                // the higher bits, and >> 7 leaves only that bit; for 0x04 with pIndex 2, 0x04 <<
                // 5 is 0x80 and 0x80 >> 7 is 1.
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// バイト配列の中の、指定したビット位置の値を取得する
        /// </summary>
        /// <param name="pValue">指定バイト配列</param>
        /// <param name="pIndex">バイト配列の位置</param>
        /// <param name="pBitIndex">ビットの位置</param>
        /// <param name="pBitLength">ビット抽出長</param>
        /// <returns>指定したビット範囲の値</returns>
        public static ushort GetUInt16FromBit(byte[] pValue, int pIndex, int pBitIndex, int pBitLength)
        {
            byte[] tmpFlag = new byte[2];
            Array.Copy(pValue, pIndex, tmpFlag, 0, 2);
            // The two bytes are read MSB first before bits are extracted.
            Array.Reverse(tmpFlag);

            UInt16 tmpVal = BitConverter.ToUInt16(tmpFlag, 0);

            int left = pBitIndex + pBitLength;
            // Shifting left by 16 - left drops the bits above the field, then shifting right by 16
            // - pBitLength drops the bits below it. For 0x1234 with pBitIndex 4 and pBitLength 8,
            // left is 12, 0x1234 << 4 is 0x2340 after truncation, and >> 8 gives 0x23.
            return (UInt16)((UInt16)(tmpVal << (16 - left)) >> (16 - pBitLength));
        }

        /// <summary>
        /// byte配列からuint16に変換する（主に電文解析用）
        /// </summary>
        public static ushort toUint16(byte[] data, ref int offset)
        {
            byte[] tmp = new byte[2] { data[offset + 1], data[offset] };
            // The offset is advanced so successive calls walk through a telegram field by field.
            offset += 2;

            return BitConverter.ToUInt16(tmp, 0);
        }

        /// <summary>
        /// byte配列からfloatに変換する（主に電文解析用）
        /// </summary>
        public static float toFloat(byte[] data, ref int offset)
        {
            // The 4 bytes are reversed so that a big-endian float from the telegram decodes
            // correctly on a little-endian host; the offset then moves by 4.
            byte[] tmp = new byte[4] { data[offset + 3], data[offset + 2], data[offset + 1], data[offset] };
            offset += 4;

            return BitConverter.ToSingle(tmp, 0);
        }

        /// <summary>
        /// DateTimeからyymmdd HH:mm:ss 5byteのbyte配列に変換する
        /// （主に電文の作成用）
        /// </summary>
        /// <param name="pDateTime"></param>
        /// <returns></returns>
        public static byte[] ConvertDateTimeTo5Byte(DateTime pDateTime)
        {
            // Only the last two digits of the year are kept, so 2024 becomes 24.
            byte yy = byte.Parse(pDateTime.ToString("yyyy").Substring(2, 2));
            byte mm = byte.Parse(pDateTime.ToString("MM"));
            byte dd = byte.Parse(pDateTime.ToString("dd"));
            byte hh = byte.Parse(pDateTime.ToString("HH"));
            byte mi = byte.Parse(pDateTime.ToString("mm"));
            byte ss = byte.Parse(pDateTime.ToString("ss"));

            return ConvertDateTimeTo5Byte(yy, mm, dd, hh, mi, ss);
        }

        /// <summary>
        /// 整数日付をyymmdd HH:mm:ss 5byteのbyte配列に変換する
        /// （主に電文の作成用）
        /// </summary>
        public static byte[] ConvertDateTimeTo5Byte(byte pYearYY, byte pMonth, byte pDay, byte pHour, byte pMinute, byte pSecond)
        {
            byte[] ret = new byte[5] { pYearYY, 0x00, 0x00, 0x00, 0x00 };

            // The 16-bit middle holds the month in bits 12 to 15, the day from bit 6 and the hour
            // in bits 0 to 5. Month 12, day 31 and hour 23 give 0xC000 | 0x07C0 | 0x17 = 0xC7D7,
            // stored as 0xC7 then 0xD7.
            byte[] tmp = BitConverter.GetBytes((short)(0 | (pMonth << 12) | (pDay << 6) | (pHour)));

            ret[1] = tmp[1];
            ret[2] = tmp[0];
            ret[3] = pMinute; 
            ret[4] = pSecond;

            return ret;
        }

        /// <summary>
        /// Reverses ConvertDateTimeTo5Byte and advances pos by 5. For 0xC7 0xD7 the month is 0xC =
        /// 12, the day is (7 &lt;&lt; 2) | 3 = 31 and the hour is 0x17 = 23; the year stays the raw
        /// two-digit byte.
        /// </summary>
        public static void getDatetime(byte[] data, ref int pos, out int year, out int month, out int day, out int hour, out int minite, out int second)
        {
            year = data[pos++];
            byte tmp1 = data[pos++];
            byte tmp2 = data[pos++];

            month = tmp1 >> 4;
            day = ((tmp1 & 0xf) << 2) | (tmp2 >> 6 & 3);
            hour = tmp2 & 0x3F;
            minite = data[pos++];
            second = data[pos++];
        }


        /// <summary>
        /// BCDを整数型に変換する
        /// 要件：0x20 = 20
        /// </summary>
        /// <param name="pValue">BCD</param>
        /// <returns>整数</returns>
        public static int GetHexToInt(byte pValue)
        {
            // ToString of one byte gives its two hex digits, which are then read as decimal, so
            // 0x20 becomes "20" and then 20; a byte with a nibble above 9, such as 0x1A, makes
            // int.Parse throw.
            return int.Parse(BitConverter.ToString(new byte[] { pValue }));
        }

        /// <summary>
        /// バイト配列からASCII文字配列を取得する
        /// </summary>
        /// <param name="pValue">対象のバイト配列</param>
        /// <param name="pIndex">切出し開始インデックス</param>
        /// <param name="pLength">文字数</param>
        /// <returns>指定領域を文字列に変換したもの</returns>
        public static string GetTrimString(byte[] pValue, int pIndex, int pLength)
        {
            string ret = string.Empty;

            // 0または0xFFが入っていたら、スペースに変換する
            for (int i = 0; i < pLength; i++)
            {
                int j = pIndex + i;
                // This writes into the caller's array, so the 0x00 and 0xFF bytes in the range
                // stay replaced by spaces afterwards.
                if (pValue[j] == 0 || pValue[j] == 0xFF)
                {
                    pValue[j] = 0x20;
                }
            }

            // 末尾の空白削除
            return Encoding.ASCII.GetString(pValue, pIndex, pLength).TrimEnd();
        }

        /// <summary>
        /// バイト配列の領域を指定した値で埋める
        /// </summary>
        /// <param name="pValue">埋めたい値</param>
        /// <param name="pLength">埋め込み長</param>
        /// <returns>指定値で埋めたバイト配列</returns>
        public static byte[] FillByte(byte pValue, int pLength)
        {
            byte[] ret = new byte[pLength];
            for (int i = 0; i < pLength; i++)
            {
                ret[i] = pValue;
            }
            return ret;
        }

        /// <summary>
        /// 校正曲線バージョン
        /// </summary>
        /// <param name="pValue"></param>
        /// <returns></returns>
        public static string GetCalibCurveVer(byte[] pValue)
        {
            string radValue = string.Empty;
            try
            {
                // The first byte's two hex digits are the major part, with a leading zero dropped;
                // the second byte's high and low nibbles are the minor and micro parts. 0x01 0x23
                // gives "1.2.3", and 0x12 0x05 gives "12.0.5". An array with fewer than 2 bytes
                // ends in the catch and returns an empty string.
                byte[] lan = new byte[1] { pValue[0] };
                string radMajor = BitConverter.ToString(lan);
                string radMinor = string.Empty;

                if (radMajor.Substring(0, 1) == "0") { radMajor = radMajor.Substring(1, 1); }
                lan[0] = pValue[1];

                radMinor = BitConverter.ToString(lan).Substring(0, 1);
                string radMicro = BitConverter.ToString(lan).Substring(1, 1);

                radValue = radMajor + "." + radMinor + "." + radMicro;
            }
            catch
            {
                // do nothing
            }
            return radValue;
        }

        /// <summary>
        /// 校正曲線バージョン
        /// </summary>
        /// <param name="pValue"></param>
        /// <returns></returns>
        public static string GetCalibCurveVer(ushort pValue)
        {
            byte[] radValue = BitConverter.GetBytes(pValue);
            // The bytes are reversed so the high byte comes first on a little-endian host: 0x0123
            // (291) gives "1.2.3".
            Array.Reverse(radValue);

            return GetCalibCurveVer(radValue);
        }
        public static string GetCalibCurveVer(string pValue)
        {
            // The text is read as a decimal ushort; empty, null or unparsable text leaves 0, which
            // formats as "0.0.0".
            ushort radValue = 0;
            if (pValue != string.Empty)
            {
                try
                {
                    radValue = ushort.Parse(pValue);
                }
                catch
                {
                    // do nothing
                }
            }

            return GetCalibCurveVer(radValue);
        }


        #endregion


        /// <summary>
        /// 通信速度を示す
        /// </summary>
        public static String[] BaudRateItems = new String[] { "1200", "2400", "4800", "9600", "19200" };

    }
}
