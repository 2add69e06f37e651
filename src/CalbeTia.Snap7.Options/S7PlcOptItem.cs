namespace CalbeTia.Snap7.Options
{
    /// <summary>
    /// S7PLC 连接对应的配置项
    /// </summary>
    public class S7PlcOptItem
    {
        /// <summary>
        /// Defaults remain when bound configuration omits a key.
        /// </summary>
        public string IpAddr { get; set; } = "127.0.0.1";

        public short Rack { get; set; } = 0;

        public short Slot { get; set; } = 1;
    }
}
