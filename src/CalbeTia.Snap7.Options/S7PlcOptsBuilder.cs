using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace CalbeTia.Snap7.Options
{
    /// <summary>
    /// s7的配置
    /// <para>可以自定义配置，比如 Rack，Slot 和 IpAddr 等。</para>
    /// </summary>
    public class S7PlcOptsBuilder
    {
        // 并发字典
        private ConcurrentDictionary<string, S7PlcOptItem> _maps;


        public S7PlcOptsBuilder()
        {
            _maps = new ConcurrentDictionary<string, S7PlcOptItem>();
        }


        /// <summary>
        /// 为 S7PLC 客户端（比如模拟器或真机）添加连接配置
        /// </summary>
        /// <param name="name"></param>
        /// <param name="item"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public S7PlcOptsBuilder AddPlcItem(string name, S7PlcOptItem item)
        {
            // Names must be unique; adding an existing name throws instead of replacing the
            // earlier item.
            if (!_maps.TryAdd(name, item))
            {
                throw new Exception("添加" + name + "失败！");
            }
            return this;
        }

        internal ConcurrentDictionary<string, S7PlcOptItem> BuildMaps()
        {
            // Returns the builder's own dictionary, not a copy.
            return _maps;
        }
    }
}
