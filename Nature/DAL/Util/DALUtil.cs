/*
 * Forwards to Nature.Common.Util.UnCompress, turning gzip bytes into UTF-8 text.
 */
namespace Nature.DAL.Util
{
    public static class DALUtil
    {
        public static string UnCompress(byte[] data)
        {
            return Nature.Common.Util.UnCompress(data);
        }
    }
}
