/*
 * Base class that holds one S7Client connection to a PLC and looks up that PLC's settings by name
 * from a named options entry. EnsureConnectedAsync is the entry point. It returns early while the
 * current client reports connected, unless forced. Otherwise it asks CreateClientAndConnectAsync
 * for a freshly connected client, which reads IpAddr, Rack and Slot on a dedicated thread and
 * reports either the client or a message as an F# Result. On success the previous client is
 * disconnected and replaced. Dispose disconnects whichever client is current.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.FSharp.Core;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CalbeTia.Snap7.Options
{
    /// <summary>
    /// <list type="bullet">
    /// <item>继承 <see cref="S7PlcCtrl"/> 抽象类，然后重写 <see cref="CreateClientAndConnectAsync"/> 方法，可以做自定义连接。</item>
    /// <item>实现 自定义 IOptions 接口，可以动态修改 ip 和 rack slot，修改 ip、rack slot 后可以
    /// 调用 <see cref="EnsureConnectedAsync(bool)"/> 方法并重新创建连接。</item>
    /// </list>
    /// </summary>
    public abstract class S7PlcCtrl : IDisposable
    {
        private readonly string _plcName;
        private readonly IOptionsMonitor<S7PlcOptItem> _optionsMonitor;
        private readonly ILogger<S7PlcCtrl> _logger;

        /// <summary>
        /// Null until the first successful EnsureConnectedAsync; the protected setter lets derived
        /// classes swap it.
        /// </summary>
        protected S7Client Client { get; set; }


        // 设备类操作加锁
        protected SemaphoreSlim Signal { get; set; } = new SemaphoreSlim(1, 1);


        /// <summary>
        /// plcName is the key passed to IOptionsMonitor.Get, so it must match a name registered by
        /// AddS7PlcOptions; only plcName is checked here.
        /// </summary>
        public S7PlcCtrl(string plcName, IOptionsMonitor<S7PlcOptItem> optionsMonitor, ILogger<S7PlcCtrl> logger)
        {
            if (string.IsNullOrEmpty(plcName))
            {
                throw new ArgumentException($"'{nameof(plcName)}' cannot be null or empty", nameof(plcName));
            }
            _plcName = plcName;
            _optionsMonitor = optionsMonitor;
            _logger = logger;
        }


        public virtual string Name => _plcName;


        /// <summary>
        /// Disconnect failures are logged as warnings and not rethrown, so disposal never throws
        /// from here.
        /// </summary>
        public virtual void Dispose()
        {
            if (Client is not null)
            {
                if (Client.Connected())
                {
                    try
                    {
                        _logger.LogInformation($"西门子PLC={_plcName} 正在断开连接...");
                        Client.Disconnect();
                        _logger.LogInformation($"西门子PLC={_plcName} 断开连接完成!");
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning($"西门子PLC{_plcName}释放异常:" + ex.Message);
                    }
                }
            }
        }


        /// <summary>
        /// 确保已经建立连接。
        /// <para>force = true 则强制重连，false 则除非连接断开才重新连接。</para>
        /// </summary>
        /// <param name="force"></param>
        public virtual async Task EnsureConnectedAsync(bool force = false)
        {
            // A null Client yields null, not true, so the first call always connects.
            if (!force && Client?.Connected() == true)
            {
                return;
            }

            // The new client is built before the old one is touched, so on failure the old client
            // stays in place.
            var cr = await CreateClientAndConnectAsync();
            if (cr.IsError)
            {
                _logger.LogError(cr.ErrorValue);
                // Raised as a plain Exception carrying the same text that was logged.
                throw new Exception(cr.ErrorValue);
            }

            _logger.LogInformation($"当前和PLC={this.Name}的连接已经建立");
            // The previous client may still be connected when force is true, so it is disconnected
            // before being replaced.
            Client?.Disconnect();
            Client = cr.ResultValue;
        }


        protected virtual Task<FSharpResult<S7Client, string>> CreateClientAndConnectAsync()
        {
            // 不使用 Task.Run 的原因是官方文档上说：
            // Do not use this property(IsBackground) to schedule work on the thread pool.
            // All tasks scheduled via Task.Run() run on background thread pool threads by default.
            var tcs = new TaskCompletionSource<FSharpResult<S7Client, string>>();
            // Thread defaults to a foreground thread, so a pending connect keeps the process alive
            // until ConnectTo returns; the caller only awaits the task.
            var thread = new Thread(() =>
            {
                var client = new S7Client();
                try
                {
                    // Options are read on every attempt, so changed IP, rack or slot values take
                    // effect on the next reconnect.
                    var opt = _optionsMonitor.Get(_plcName);
                    var connRet = client.ConnectTo(opt.IpAddr, opt.Rack, opt.Slot);
                    // Zero from ConnectTo means connected; any other code is turned into readable
                    // text by the helper.
                    if (connRet == 0)
                    {
                        tcs.SetResult(FSharpResult<S7Client, string>.NewOk(client));
                    }
                    else
                    {
                        var code = Snap7ErrorCodeHelper.InterpretErrorCode(connRet);
                        var msg = $"无法连接到西门子PLC（{_plcName}），连接结果={connRet}：{code}";
                        tcs.SetResult(FSharpResult<S7Client, string>.NewError(msg));
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions become Error results, so the task always completes with a result
                    // instead of faulting.
                    var msg = $"连接到PLC={_plcName} 时报错：{ex.Message}\r\n{ex.StackTrace}";
                    tcs.SetResult(FSharpResult<S7Client, string>.NewError(msg));
                }
            });
            thread.Start();

            return tcs.Task;
        }

    }
}
