/*
 * Loads the Plcs section from the JSON file given as the first argument, or from appsettings.json,
 * and hands it to AddS7PlcOptions. Then, for each child key, it creates an ExamplePlc through the
 * factory, tries to connect it, and prints either success or the error message.
 */
using CalbeTia.Snap7;
using CalbeTia.Snap7.Options;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.IO;

// 用 stubs/ 中的 PLC 替身代替真机：127.0.0.1，rack 0，slot 1
using var plc = new PlcStandIn("127.0.0.1", 0, 1);

var plcs = new ConfigurationBuilder()
    .AddJsonFile(args.Length > 0 ? Path.GetFullPath(args[0]) : "appsettings.json")
    .Build()
    .GetSection("Plcs");
using var sp = new ServiceCollection()
    .AddLogging(b => b.AddConsole())
    .AddS7PlcOptions(plcs)
    .AddSingleton<S7PlcCtrlFactory>()
    .BuildServiceProvider();
var factory = sp.GetRequiredService<S7PlcCtrlFactory>();

foreach (var item in plcs.GetChildren())
{
    using var ctrl = factory.CreateS7PlcCtrl<ExamplePlc>(item.Key);
    try
    {
        await ctrl.EnsureConnectedAsync();
        Console.WriteLine($"{item.Key}: 已连接");
    }
    catch (Exception ex)
    {
        // Catching the error for each entry separately means one failed PLC does not stop the rest
        // from being tried.
        Console.WriteLine($"{item.Key}: {ex.Message}");
    }
}

class ExamplePlc : S7PlcCtrl
{
    public ExamplePlc(string plcName, IOptionsMonitor<S7PlcOptItem> optionsMonitor, ILogger<S7PlcCtrl> logger) : base(plcName, optionsMonitor, logger)
    {
    }
}
