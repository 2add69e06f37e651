/*
 * Turns a Snap7 connect result into a message. Only 1 to 0xFFFF and exactly 0x00010000 are
 * recognised, so 0, negative values and other codes read as unknown.
 */
namespace CalbeTia.Snap7.Options
{
    /// <summary>
    /// 解读 Snap7 错误码：低 16 位为 TCP（套接字）错误，其上为 ISO 错误，再往上为客户端错误。
    /// </summary>
    public static class Snap7ErrorCodeHelper
    {
        public static string InterpretErrorCode(int code)
        {
            if (code > 0 && code <= 0xFFFF)
            {
                return $"TCP 连接失败，套接字错误={code}";
            }
            if (code == 0x00010000)
            {
                return "ISO 连接被PLC拒绝（errIsoConnect）";
            }
            // X8 pads to eight hex digits, so 0x00200000 prints as 00200000.
            return $"未知错误 0x{code:X8}";
        }
    }
}
