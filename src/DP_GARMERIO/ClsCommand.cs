// 電文送受信処理

using System;

namespace DP_GARMERIO
{
    /// <summary>
    /// Builds outgoing telegrams and decodes big-endian fields from received ones; the frame is a
    /// 0xA5 header, a 2-byte length MSB first, a command byte, the data, then a 2-byte CRC.
    /// </summary>
    class ClsCommand
    {

        // 共通部分
        public const byte COMMAND_HEADER = 0xA5; // ヘッダ
        /// <summary>
        /// Values found at POS_COMMAND of a reply; Communication.SendAndReceive returns on ACK and
        /// resends on NAK or DISABLE.
        /// </summary>
        public const byte COMMAND_ACK = 0x00; // ACK
        public const byte COMMAND_NAK = 0x01; // NAK
        public const byte COMMAND_DISABLE = 0x02;

        // 各電文上のデータ組立て用 
        public const int POS_HEADER = 0;
        public const int POS_LENGTH = 1;
        public const int POS_COMMAND = 3;
        public const int POS_DATA = 4;
        /// <summary>
        /// The CRC covers everything from the length field up to, but not including, the CRC
        /// itself, so the header byte is excluded.
        /// </summary>
        public const int POS_CRC_START = 1;

        public const int SIZE_HEADER = 1;
        public const int SIZE_LENGTH = 2;
        public const int SIZE_COMMAND = 1;
        public const int SIZE_CRC = 2;



        /// <summary>
        /// コマンドを生成する
        /// </summary>
        public static byte[] GetSendCommand(byte pCommandId, byte[] pValue)
        {
            byte[] result;
            int datalen = pValue.Length;

            // 入力に対して、長さプラス6バイト増えている
            result = new byte[SIZE_HEADER + datalen + SIZE_LENGTH + SIZE_CRC + SIZE_COMMAND];
            result[POS_HEADER] = COMMAND_HEADER;
            // The length field counts command, data and CRC but not the header or the field
            // itself, so 2 data bytes give 5; bytes [1] and [0] are written so the MSB comes first
            // on a little-endian host.
            byte[] bytelength = BitConverter.GetBytes((ushort)(SIZE_COMMAND + datalen + SIZE_CRC));
            result[POS_LENGTH] = bytelength[1]; // 長さのMSBをセット
            result[POS_LENGTH + 1] = bytelength[0]; // 長さのLSBをセット
            result[POS_COMMAND] = pCommandId;

            // Dataをコピー
            System.Buffer.BlockCopy(pValue, 0, result, POS_DATA, datalen);

            // CRC生成
            byte[] Crc = GetCRC(result, POS_CRC_START, SIZE_LENGTH + SIZE_COMMAND + datalen);
            result[result.Length - 2] = Crc[0];
            result[result.Length - 1] = Crc[1];

            return result;
        }

        /// <summary>
        /// CRCを生成する
        /// </summary>
        public static byte[] GetCRC(byte[] pValue, int pStart, int pLength)
        {
            // The requested range is copied into its own array because the CRC routine takes a
            // whole array.
            byte[] tmpBuffer = new byte[pLength];
            Array.Copy(pValue, pStart, tmpBuffer, 0, pLength);
            byte[] ret = BitConverter.GetBytes(ClsCRC.GetCRC16_CCIT_MSB(tmpBuffer));
            // Intel→Motrolaの変換
            Array.Reverse(ret); 
            return ret;
        }

        /// <summary>
        /// 受信電文の長さを取得する
        /// </summary>
        public static int GetResponseLength(byte[] pValue)
        {
            // Returns the raw length field, which excludes the first 3 bytes; the caller adds them
            // back. With fewer than 3 bytes it returns 0, and ToInt16 is signed, so a field of
            // 0x8000 or more comes back negative.
            if (pValue.Length >= (POS_LENGTH + SIZE_LENGTH))
            {
                return BitConverter.ToInt16(new byte[] { pValue[POS_LENGTH + 1], pValue[POS_LENGTH] }, 0);
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// 16ビット単位で取得（LSM=typeBase）
        /// </summary>
        public static ushort[] GetUInt16List(byte[] pValue, int pStartPos, int pCount)
        {
            // Reads pCount consecutive big-endian 16-bit values: bytes 0x12 0x34 give 0x1234 on a
            // little-endian host. A range past the end of pValue throws.
            ushort[] ret = new ushort[pCount];
            int datalen = sizeof(ushort);
            byte[] tmp = new byte[datalen];

            for (int i = 0; i < pCount; i++)
            {
                Array.Copy(pValue, pStartPos + (datalen * i), tmp, 0, datalen);
                Array.Reverse(tmp);
                ret[i] = BitConverter.ToUInt16(tmp, 0);
            }

            return ret;

        }

        /// <summary>
        /// 32ビット単位で取得（LSM=typeBase）
        /// </summary>
        public static uint[] GetUInt32List(byte[] pValue, int pStartPos, int pCount)
        {
            uint[] ret = new uint[pCount];
            int datalen = sizeof(uint);
            byte[] tmp = new byte[datalen];

            // Same big-endian decoding as GetUInt16List, in 4-byte steps.
            for (int i = 0; i < pCount; i++)
            {
                Array.Copy(pValue, pStartPos + (datalen * i), tmp, 0, datalen);
                Array.Reverse(tmp);
                ret[i] = BitConverter.ToUInt32(tmp, 0);
            }

            return ret;
        }

        /// <summary>
        /// Floatデータ取得 （LSM=typeBase）
        /// </summary>
        /// <param name="pValue"></param>
        /// <param name="pStartPos"></param>
        /// <param name="pCount"></param>
        /// <returns></returns>
        public static float[] GetFloatList(byte[] pValue, int pStartPos, int pCount)
        {
            float[] ret = new float[pCount];
            int datalen = sizeof(float);
            byte[] tmp = new byte[datalen];

            // Same big-endian decoding in 4-byte steps; the reversed bytes are read as an IEEE
            // single.
            for (int i = 0; i < pCount; i++)
            {
                Array.Copy(pValue, pStartPos + (datalen * i), tmp, 0, datalen);
                Array.Reverse(tmp);
                ret[i] = BitConverter.ToSingle(tmp, 0);
            }

            return ret;
        }




        /// <summary>
        /// Uint16のデータをバイト配列にセットする（LSM=typeBase）
        /// </summary>
        /// <param name="pSrcValue"></param>
        /// <param name="pDstValue"></param>
        /// <param name="pDstStartPos"></param>
        public static void SetUInt16List(ushort[] pSrcValue, ref byte[] pDstValue, int pDstStartPos)
        {
            int datalen = sizeof(ushort);
            // Writes each value MSB first at pDstStartPos + 2*i; pDstValue must already be large
            // enough, and the array is filled in place rather than replaced.
            for (int i = 0; i < pSrcValue.Length; i++)
            {
                byte[] tmp = BitConverter.GetBytes(pSrcValue[i]);
                Array.Reverse(tmp);
                Array.Copy(tmp, 0, pDstValue, pDstStartPos + (datalen * i), datalen);
            }
        }

        /// <summary>
        /// Floatのデータをバイト配列にセットする（LSM=typeBase）
        /// </summary>
        /// <param name="pSrcValue"></param>
        /// <param name="pDstValue"></param>
        /// <param name="pDstStartPos"></param>
        public static void SetFloatList(float[] pSrcValue, ref byte[] pDstValue, int pDstStartPos)
        {
            int datalen = sizeof(float);
            // Writes each float as 4 bytes MSB first; the destination must already have room for 4
            // * pSrcValue.Length bytes from pDstStartPos.
            for (int i = 0; i < pSrcValue.Length; i++)
            {
                byte[] tmp = BitConverter.GetBytes(pSrcValue[i]);
                Array.Reverse(tmp);
                Array.Copy(tmp, 0, pDstValue, pDstStartPos + (datalen * i), datalen);
            }
        }



    }
}
