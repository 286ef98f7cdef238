/*
 * Formats bytes as uppercase hex pairs, each followed by a space, so {0x0A, 0xFF} gives "0A FF "
 * and null gives "".
 */
namespace NSEncode
{
    public class Encode
    {
        public static string ByteArratToHexStr(byte[] bytes)
        {
            string returnStr = "";
            if (bytes != null)
            {
                for (int i = 0; i < bytes.Length; i++)
                {
                    returnStr += bytes[i].ToString("X2") + " ";
                }
            }
            return returnStr;
        }
    }
}
