/*
 * Classifies a serial number by the number in its five characters starting at index 4: values in
 * allowCodeRGB give DP_RGB, values in allowCode4DG give TC_4DG, and any other value gives DENY.
 */
namespace DP_BRARAZO
{
    static class AllowedCode
    {
        public enum TYPE
        {
            DP_RGB,
            TC_4DG,
            DENY
        }

        // 許可コードチェック
        static ushort[] allowCodeRGB = { 0, 5300, 5301};
        static ushort[] allowCode4DG = { 5302 };


        public static TYPE isOK(string serial_no)
        {
            // Characters 4 to 8 are parsed as an integer, so "XXXX05300" yields 5300 and returns
            // DP_RGB; a string shorter than 9 characters or a non-numeric slice throws instead of
            // returning DENY.
            int x = int.Parse(serial_no.Substring(4, 5));

            foreach (ushort i in allowCodeRGB)
            {
                if (i == x) return TYPE.DP_RGB;
            }
            foreach (ushort i in allowCode4DG)
            {
                if (i == x) return TYPE.TC_4DG;
            }
            return TYPE.DENY;
        }
    }
}
