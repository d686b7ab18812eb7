/*
 * Holds the stored settings for one POS printer and derives values the drivers need from them. It
 * turns the paper width into a row width in characters, and it parses the USB vendor and product
 * IDs out of the Host and Port strings, whose meaning changes with the connection category.
 */
namespace com.maui.devices.models
{
    public class Printer
    {
        /// <summary>
        /// 打印机唯一标识（VarChar）
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// 打印机名称
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// 打印机类型（DeviceCategory: 1=网络 2=蓝牙 3=USB 4=串口）
        /// </summary>
        public int Category { get; set; } = (int)DeviceCategory.Network;

        /// <summary>
        /// 网络打印机IP地址 / USB打印机厂商ID(VID，如0x04b8) / 串口波特率
        /// </summary>
        public string Host { get; set; } = string.Empty;

        /// <summary>
        /// 网络打印机端口 / USB打印机产品ID(PID，如0x0202) / 串口名称（如COM1）
        /// </summary>
        public string Port { get; set; } = string.Empty;

        /// <summary>
        /// 纸张宽度（单位：mm）
        /// </summary>
        public int PaperWidth { get; set; } = 80;        
        
        public Printer()
        {
            // Each new instance gets a fresh time-ordered version 7 GUID, which the public Id
            // setter can overwrite.
            Id = Guid.CreateVersion7();
        }

        /// <summary>
        /// 用于每行打印字符的字节数 
        /// 根据纸张宽度 PaperWidth 计算出
        /// </summary>
        public int RowWidth { get; set; } = 0;

        /// <summary>
        /// 根据打印机纸张宽度获取
        /// </summary>
        public int getRowWithByPaperWidth()
        {
            // Maps paper width in mm to characters per row: 80 gives 48, 72 and 76 give 40, 58 and
            // 60 give 32, and any other width falls back to 48. The result is returned and never
            // stored into RowWidth.
            return PaperWidth switch
            {
                80 => 48,
                76 => 40,
                72 => 40,
                60 => 32,
                58 => 32,
                _ => 48,
            };
        }

        /// <summary>
        /// 获取USB打印机的厂商ID(VID)
        /// </summary>
        /// <returns>厂商ID，解析失败返回0</returns>
        public int GetUsbVendorId()
        {
            return ParseUsbId(Host);
        }

        /// <summary>
        /// 获取USB打印机的产品ID(PID)
        /// </summary>
        /// <returns>产品ID，解析失败返回0</returns>
        public int GetUsbProductId()
        {
            return ParseUsbId(Port);
        }

        /// <summary>
        /// 解析USB设备ID（支持十六进制或十进制格式）
        /// </summary>
        /// <param name="value">设备ID字符串</param>
        /// <returns>整数ID，解析失败返回0</returns>
        internal static int ParseUsbId(string? value)
        {
            // Null, empty or blank input gives 0, the same value a failed parse returns.
            if (string.IsNullOrWhiteSpace(value))
                return 0;

            value = value.Trim();

            // A 0x prefix selects base 16, and Convert.ToInt32 accepts the prefix as part of the
            // string, so "0x04b8" returns 1208; a malformed or too-large hex string throws, and
            // the catch turns that into 0.
            if (value.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    return Convert.ToInt32(value, 16);
                }
                catch
                {
                    return 0;
                }
            }

            // Anything without the prefix is read as decimal, so "1208" also gives 1208, while
            // "04b8" fails and gives 0.
            if (int.TryParse(value, out var result))
                return result;

            return 0;
        }

    }
}
