/*
 * xUnit tests that check how named PLC settings reach IOptionsMonitor, both from code through
 * S7PlcOptsBuilder and from configuration. They also check how S7PlcCtrlFactory and
 * EnsureConnectedAsync behave against PlcStandIn listeners on separate loopback addresses. TestPlc
 * exposes the base Client, so tests can see which S7Client instance is in use and whether it is
 * connected.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xunit;

namespace CalbeTia.Snap7.Options.Tests
{
    public class TestPlc : S7PlcCtrl
    {
        public TestPlc(string plcName, IOptionsMonitor<S7PlcOptItem> optionsMonitor, ILogger<S7PlcCtrl> logger) : base(plcName, optionsMonitor, logger)
        {
        }

        public S7Client Conn => Client;
    }

    public class S7PlcTests
    {
        /// <summary>
        /// Logging and the factory are registered for every test, and the delegate adds that test's
        /// PLC options on top. J3 passes s =&gt; s, so its factory runs with no PLC registered.
        /// </summary>
        private static ServiceProvider Build(Func<IServiceCollection, IServiceCollection> addOptions)
        {
            return addOptions(new ServiceCollection().AddLogging().AddSingleton<S7PlcCtrlFactory>()).BuildServiceProvider();
        }

        private static IConfigurationRoot Config(Dictionary<string, string> values)
        {
            return new ConfigurationBuilder().AddInMemoryCollection(values).Build();
        }

        private static S7PlcOptItem Item(string ip, short rack = 0, short slot = 1)
        {
            return new S7PlcOptItem { IpAddr = ip, Rack = rack, Slot = slot };
        }

        /// <summary>
        /// Packs the three settings of the named entry into a tuple, so one Assert.Equal checks
        /// them together.
        /// </summary>
        private static (string, short, short) Of(ServiceProvider sp, string name)
        {
            var item = sp.GetRequiredService<IOptionsMonitor<S7PlcOptItem>>().Get(name);
            return (item.IpAddr, item.Rack, item.Slot);
        }

        [Fact]
        public void J1_SettingsInCode()
        {
            var sp = Build(s => s.AddS7PlcOptions(b => b.AddPlcItem("A", Item("127.0.0.2", 1, 2)).AddPlcItem("B", Item("127.0.0.3"))));
            Assert.Equal(("127.0.0.2", (short)1, (short)2), Of(sp, "A"));
            Assert.Equal(("127.0.0.3", (short)0, (short)1), Of(sp, "B"));
            // A duplicate name must make the builder throw exactly System.Exception, since
            // Assert.Throws rejects subclasses.
            Assert.Throws<Exception>(() => new S7PlcOptsBuilder().AddPlcItem("A", Item("")).AddPlcItem("A", Item("")));
        }

        [Fact]
        public void J2_SettingsFromConfiguration()
        {
            var config = Config(new() { ["A:IpAddr"] = "127.0.0.2", ["A:Rack"] = "1", ["A:Slot"] = "2", ["B:Slot"] = "3" });
            var sp = Build(s => s.AddS7PlcOptions(config));
            Assert.Equal(("127.0.0.2", (short)1, (short)2), Of(sp, "A"));
            Assert.Equal(("127.0.0.1", (short)0, (short)3), Of(sp, "B"));
        }

        [Fact]
        public void J3_FactoryCreatesNamedCtrl()
        {
            var factory = Build(s => s).GetRequiredService<S7PlcCtrlFactory>();
            Assert.Equal("A", factory.CreateS7PlcCtrl<TestPlc>("A").Name);
            // An empty name must be rejected with exactly ArgumentException.
            Assert.Throws<ArgumentException>(() => factory.CreateS7PlcCtrl<TestPlc>(""));
        }

        [Fact]
        public async Task J4_ConnectAndItsFailures()
        {
            using var plc = new PlcStandIn("127.0.0.4", 1, 2);
            var factory = Build(s => s.AddS7PlcOptions(b => b.AddPlcItem("ok", Item("127.0.0.4", 1, 2)).AddPlcItem("refused", Item("127.0.0.4", 1, 3)).AddPlcItem("nobody", Item("127.0.0.5"))))
                .GetRequiredService<S7PlcCtrlFactory>();
            var ctrl = factory.CreateS7PlcCtrl<TestPlc>("ok");
            await ctrl.EnsureConnectedAsync();
            var client = ctrl.Conn;
            // A second call while already connected must keep the same S7Client rather than
            // reconnect.
            await ctrl.EnsureConnectedAsync();
            Assert.True(client.Connected());
            Assert.Same(client, ctrl.Conn);

            var ex = await Assert.ThrowsAsync<Exception>(() => factory.CreateS7PlcCtrl<TestPlc>("refused").EnsureConnectedAsync());
            Assert.Contains("连接结果=65536：ISO 连接被PLC拒绝", ex.Message);
            ex = await Assert.ThrowsAsync<Exception>(() => factory.CreateS7PlcCtrl<TestPlc>("nobody").EnsureConnectedAsync());
            Assert.Contains("TCP 连接失败，套接字错误=10061", ex.Message);
            Assert.Equal("未知错误 0x00200000", Snap7ErrorCodeHelper.InterpretErrorCode(0x00200000));
        }

        [Fact]
        public async Task J5_ForceReconnectAfterSettingsChange()
        {
            using var first = new PlcStandIn("127.0.0.6", 0, 1);
            using var second = new PlcStandIn("127.0.0.7", 0, 1);
            var config = Config(new() { ["P:IpAddr"] = "127.0.0.6" });
            var ctrl = Build(s => s.AddS7PlcOptions(config)).GetRequiredService<S7PlcCtrlFactory>().CreateS7PlcCtrl<TestPlc>("P");
            await ctrl.EnsureConnectedAsync();
            var old = ctrl.Conn;
            // Stopping the first PLC before the address changes means the forced reconnect can
            // only succeed against 127.0.0.7.
            first.Dispose();
            config["P:IpAddr"] = "127.0.0.7";
            config.Reload();
            await ctrl.EnsureConnectedAsync(true);
            Assert.True(ctrl.Conn.Connected());
            Assert.False(old.Connected());
        }

        [Fact]
        public async Task J6_DisposeDisconnects()
        {
            using var plc = new PlcStandIn("127.0.0.8", 0, 1);
            var factory = Build(s => s.AddS7PlcOptions(b => b.AddPlcItem("P", Item("127.0.0.8")))).GetRequiredService<S7PlcCtrlFactory>();
            var ctrl = factory.CreateS7PlcCtrl<TestPlc>("P");
            await ctrl.EnsureConnectedAsync();
            var client = ctrl.Conn;
            ctrl.Dispose();
            Assert.False(client.Connected());
            // Disposing a control that never connected must not throw.
            factory.CreateS7PlcCtrl<TestPlc>("P").Dispose();
        }
    }
}
