// 替代品：Snap7 的 S7Client（原生 Snap7 及其 .NET 绑定）的小型可用替代，只含本项目调用的成员。
using System.IO;
using System.Net.Sockets;

namespace CalbeTia.Snap7
{
    public class S7Client
    {
        private TcpClient _tcp;

        /// <summary>
        /// 通过 ISO-on-TCP（RFC 1006 TPKT + COTP CR）连接到 PLC 的 102 端口。
        /// <para>成功返回 0；TCP 失败返回低 16 位的套接字错误；ISO 连接被拒绝返回 0x00010000（errIsoConnect）。</para>
        /// </summary>
        public int ConnectTo(string address, int rack, int slot)
        {
            Disconnect();
            var tcp = new TcpClient { ReceiveTimeout = 3000 };
            try
            {
                tcp.Connect(address, 102);
                var stream = tcp.GetStream();
                // 源 TSAP 0x0100，目标 TSAP 0x01 和 rack * 0x20 + slot
                stream.Write(new byte[] { 3, 0, 0, 22, 17, 0xE0, 0, 0, 0, 1, 0, 0xC0, 1, 0x0A, 0xC1, 2, 1, 0, 0xC2, 2, 1, (byte)(rack * 0x20 + slot) });
                var reply = new byte[22];
                // Unlike Snap7, which also negotiates the PDU size after the ISO connect, this
                // stub stops at the connection confirm.
                if (stream.ReadAtLeast(reply, 6, false) >= 6 && reply[5] == 0xD0)
                {
                    _tcp = tcp;
                    return 0;
                }
            }
            catch (SocketException ex)
            {
                tcp.Dispose();
                return (int)ex.SocketErrorCode & 0xFFFF;
            }
            catch (IOException)
            {
            }
            tcp.Dispose();
            return 0x00010000;
        }

        public bool Connected()
        {
            return _tcp?.Connected == true;
        }

        public void Disconnect()
        {
            _tcp?.Dispose();
            _tcp = null;
        }
    }
}
