// 替身：代替一台西门子 S7 PLC，只应答 ISO-on-TCP 连接请求（COTP CR），不处理读写。
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace CalbeTia.Snap7
{
    public class PlcStandIn : IDisposable
    {
        private readonly TcpListener _listener;
        private readonly byte _tsap;
        private readonly List<Socket> _open = new List<Socket>();

        public PlcStandIn(string address, int rack, int slot)
        {
            _tsap = (byte)(rack * 0x20 + slot);
            _listener = new TcpListener(IPAddress.Parse(address), 102);
            _listener.Start();
            _ = AcceptAsync();
        }

        private async Task AcceptAsync()
        {
            try
            {
                while (true)
                {
                    var socket = await _listener.AcceptSocketAsync();
                    var cr = new byte[64];
                    var n = await socket.ReceiveAsync(cr);
                    // 参数从第 11 字节开始：代码、长度、值；0xC2 为目标 TSAP
                    var accepted = false;
                    for (var i = 11; i + 3 < n; i += 2 + cr[i + 1])
                    {
                        accepted |= cr[i] == 0xC2 && cr[i + 3] == _tsap;
                    }
                    if (!accepted || cr[5] != 0xE0)
                    {
                        socket.Close();
                        continue;
                    }
                    _open.Add(socket);
                    // Replies by echoing the request with only the PDU type changed to connection
                    // confirm, so the references and parameters are the client's own, whereas a
                    // real PLC builds its own confirm.
                    cr[5] = 0xD0;
                    await socket.SendAsync(cr.AsMemory(0, n));
                }
            }
            catch (Exception)
            {
                // 已停止
            }
        }

        public void Dispose()
        {
            _listener.Stop();
            _open.ForEach(s => s.Close());
        }
    }
}
