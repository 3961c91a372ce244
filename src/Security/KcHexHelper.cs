using System.Text;

namespace RENMETO.Util.Security
{
    /// <summary>
    /// Hex string helper.
    /// </summary>
    public static class KcHexHelper
    {
        /// <summary>
        /// Converts bytes to two upper-case hex digits a byte, without separators.
        /// </summary>
        public static string ToString(byte[] data)
        {
            StringBuilder sb = new StringBuilder(data.Length * 2);
            foreach (byte b in data)
                sb.Append(b.ToString("X2"));
            return sb.ToString();
        }
    }
}
