using System;
using com.maui.devices.models;

namespace com.maui.devices
{
    /// <summary>
    /// POS打印机接口
    /// </summary>
    public interface IPosPrinter : IDisposable
    {
        /// <summary>
        /// 打印机配置
        /// </summary>
        models.Printer Config { get; }
        /// <summary>
        /// 打印机类型
        /// </summary>
        Type PrinterType { get; }

        /// <summary>
        /// 连接状态
        /// </summary>
        bool Connected { get; }

        /// <summary>
        /// 连接成功事件
        /// </summary>
        event Action<object> OnConnected;

        /// <summary>
        /// 断开连接事件
        /// 参数：object 发送者，string 断开原因
        /// </summary>
        event Action<object, string> OnDisconnected;

        /// <summary>
        /// 异步连接打印机
        /// </summary>
        Task<bool> ConnectAsync(CancellationToken token = default);

        /// <summary>
        /// Connects using the given configuration. Unlike the other overload, the token has no
        /// default, so callers must pass one.
        /// </summary>
        Task<bool> ConnectAsync(Printer cfg, CancellationToken token);

        /// <summary>
        /// 异步发送数据到打印机
        /// </summary>
        Task<bool> PrintAsync(byte[] escposData, CancellationToken token = default);

        /// <summary>
        /// 连续发送多段数据到打印机
        /// </summary>
        Task<bool> PrintAsync(List<byte[]> escposDataList, CancellationToken token = default);
    }
}
