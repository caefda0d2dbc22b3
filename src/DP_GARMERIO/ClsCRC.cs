// CRC計算処理

namespace DP_GARMERIO
{
    class ClsCRC
    {
        /// <summary>
        /// CRC-16/CCITTを計算する（多項式0x1021、MSBファースト、初期値0xFFFF、最終XORなし）
        /// </summary>
        public static ushort GetCRC16_CCIT_MSB(byte[] pValue)
        {
            // With empty input the loop never runs, and the initial 0xFFFF is returned.
            ushort crc = 0xFFFF;

            for (int i = 0; i < pValue.Length; i++)
            {
                crc ^= (ushort)(pValue[i] << 8);
                for (int bit = 0; bit < 8; bit++)
                {
                    // If the top bit is set, it is shifted out and the polynomial is XORed in. The
                    // ushort cast drops the bit pushed past bit 15. For ASCII "123456789" this
                    // variant gives the well-known check value 0x29B1.
                    if ((crc & 0x8000) != 0)
                    {
                        crc = (ushort)((crc << 1) ^ 0x1021);
                    }
                    else
                    {
                        crc = (ushort)(crc << 1);
                    }
                }
            }

            return crc;
        }
    }
}
