/*
 * Protocol constants: delimiter characters for fields and sub-fields, the end marker SendData
 * appends, the 2048-byte receive chunk size, and the length-prefix size.
 */
namespace Welnemex
{
    namespace KesSocket
    {
        public static class KesSocketConstants
        {
            public const int MSG_ID_ACK = 1;
            public const char MSG_DELIM = '§';
            public const char MSG_DELIM_SUB = '¦';
            public const char MSG_DELIM_SUB_SUB = '°';
            public const char MSG_DELIM_END = '»';
            public const int BUFFER_SIZE = 2048;
            public const int DATA_SIZE_INFO_SIZE = sizeof(int);
        }
    }
}
