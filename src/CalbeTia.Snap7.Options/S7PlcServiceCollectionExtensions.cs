/*
 * Registers one named S7PlcOptItem entry per PLC, taken either from a builder callback or from
 * configuration children, so that S7PlcCtrl can fetch its settings by name.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System;

namespace CalbeTia.Snap7.Options
{
    public static class S7PlcServiceCollectionExtensions
    {
        /// <summary>
        /// 添加s7连接配置
        /// </summary>
        /// <param name="services"></param>
        /// <param name="configure"></param>
        /// <returns></returns>
        public static IServiceCollection AddS7PlcOptions(this IServiceCollection services,Action<S7PlcOptsBuilder> configure)
        {
            var builder = new S7PlcOptsBuilder();
            // A null callback leaves the builder empty and registers nothing; a duplicate name
            // throws inside AddPlcItem.
            configure?.Invoke(builder);

            var maps = builder.BuildMaps();
            foreach (var mapping in maps)
            {
                // Each entry's values are copied onto the instance the options system creates
                // under that name.
                services.AddOptions<S7PlcOptItem>(mapping.Key).Configure(item =>
                {
                    item.IpAddr = mapping.Value.IpAddr;
                    item.Rack = mapping.Value.Rack;
                    item.Slot = mapping.Value.Slot;
                });
            }

            return services;
        }

        /// <summary>
        /// 添加s7连接配置
        /// </summary>
        /// <param name="services"></param>
        /// <param name="plcsConfig">可以考虑使用读取 appsettings.json，然后一键配置。</param>
        /// <returns></returns>
        public static IServiceCollection AddS7PlcOptions(this IServiceCollection services, IConfiguration plcsConfig)
        {
            // Each child key becomes a PLC name; for example, a section with children Line1 and
            // Line2 gives two entries. Missing IpAddr, Rack or Slot keys keep their defaults, and
            // configuration reloads reach IOptionsMonitor.
            foreach (var item in plcsConfig.GetChildren())
            {
                services.AddOptions<S7PlcOptItem>(item.Key).Bind(item);
            }

            return services;
        }

    }
}
