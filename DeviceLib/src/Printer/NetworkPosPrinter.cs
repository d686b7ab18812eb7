/*
 * Drives a raw TCP connection to a network receipt printer through a TcpClient and its
 * NetworkStream. ConnectAsync resolves host and port from the config, opens the socket under a
 * timeout, marks the instance connected and then starts a background loop that reads whatever the
 * printer sends and raises OnReceived. Both PrintAsync overloads serialize writes through a
 * one-slot semaphore and probe the socket shortly after each write to notice a closed peer. Every
 * failure path funnels into CleanupConnection, which drops the stream and client and raises
 * OnDisconnected when the connection was still live. Dispose stops later connects from starting.
 */
using System.Net;
using System.Net.Sockets;
using com.maui.devices.models;
using Microsoft.Extensions.Logging;

namespace com.maui.devices.printer
{
    /// <summary>
    /// 网络POS打印机实现（线程安全）
    /// </summary>
    public class NetworkPosPrinter : IPosPrinter
    {
        /// <summary>
        /// May be null; every logging helper below uses null-conditional calls, so a missing logger
        /// only silences output.
        /// </summary>
        private readonly ILogger<NetworkPosPrinter> _logger;
        private TcpClient? _tcpClient;
        private NetworkStream? _stream;
        private CancellationTokenSource? _receiveCts;
        private Task? _receiveTask;

        /// <summary>
        /// Not readonly, because ConnectAsync replaces it whenever it is given a non-null config.
        /// </summary>
        private models.Printer _config;

        // 默认超时时间（毫秒）
        private const int DefaultConnectTimeoutMs = 5000;
        /// <summary>
        /// Applied as the socket's SendTimeout when the client is created.
        /// </summary>
        private const int DefaultWriteTimeoutMs = 3000;
        /// <summary>
        /// Size of the reused read buffer, so each OnReceived call carries at most this many bytes.
        /// </summary>
        private const int ReceiveBufferSize = 1024;

        // 线程安全的状态变量
        private volatile bool _connected = false;
        /// <summary>
        /// Set once by Dispose and never cleared; ConnectAsync, StartReceiving and the semaphore
        /// release in both PrintAsync overloads check it.
        /// </summary>
        private volatile bool _disposed = false;

        // 锁对象
        private readonly SemaphoreSlim _writeLock = new(1, 1);
        /// <summary>
        /// _stateLock guards the _connected flag through the Connected property, and _receiveLock
        /// guards the swap of _receiveTask and _receiveCts in StartReceiving and
        /// StopReceivingAsync.
        /// </summary>
        private readonly object _stateLock = new();
        private readonly object _receiveLock = new();

        /// <summary>
        /// IP地址
        /// </summary>
        public IPAddress IP { get; private set; } = IPAddress.Loopback;

        /// <summary>
        /// 端口
        /// </summary>
        public int Port { get; private set; } = 9100;

        /// <summary>
        /// 连接成功后调用
        /// </summary>
        public event Action<object> OnConnected = (_) => { };

        /// <summary>
        /// 接收到数据时调用
        /// </summary>
        public event Action<object, byte[]>? OnReceived;

        /// <summary>
        /// 断开连接后调用
        /// </summary>
        public event Action<object, string>? OnDisconnected;

        /// <summary>
        /// The address is resolved here as well, so IP and Port hold values before the first
        /// connect. The result is ignored: if resolution fails, IP stays at loopback and Port at
        /// 9100 until a later ConnectAsync resolves again.
        /// </summary>
        public NetworkPosPrinter(models.Printer config, ILogger<NetworkPosPrinter>? logger = null)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _logger = logger!;
            TryParseAddress(config.Host, config.Port);
        }

        public models.Printer Config => _config;
        
        /// <summary>
        /// 是否已连接
        /// </summary>
        public bool Connected
        {
            get
            {
                lock (_stateLock)
                {
                    // Both must hold, the flag set after a successful connect and the TcpClient's
                    // own view, so this can read false after a socket failure even before
                    // CleanupConnection has run.
                    return _connected && _tcpClient?.Connected == true;
                }
            }
            private set
            {
                lock (_stateLock)
                {
                    _connected = value;
                }
            }
        }

        public Type PrinterType => typeof(NetworkPosPrinter);

        /// <summary>
        /// Returns false only when the address is neither an IP literal nor resolvable by DNS, and
        /// then IP and Port are left unchanged. A bad port never fails: "0", "70000" or "abc" all
        /// fall back to 9100.
        /// </summary>
        private bool TryParseAddress(string addr, string port)
        {
            if (!IPAddress.TryParse(addr, out var ip))
            {
                // 尝试DNS解析
                try
                {
                    // This is a blocking lookup, and the first address in the resolver's list is
                    // used.
                    var addresses = Dns.GetHostAddresses(addr);
                    if (addresses.Length > 0)
                        ip = addresses[0];
                    else
                        return false;
                }
                catch
                {
                    return false;
                }
            }

            IP = ip;

            if (int.TryParse(port, out int p) && p > 0 && p <= 65535)
            {
                Port = p;
                return true;
            }

            Port = 9100; // 默认端口
            return true;
        }

        public async Task<bool> ConnectAsync(CancellationToken token = default)
        {
            return await ConnectAsync(_config, token);
        }

        public async Task<bool> ConnectAsync(Printer cfg, CancellationToken token = default)
        {
            // A non-null cfg replaces the stored config for later calls, and a null one reuses the
            // stored config.
            var effectiveCfg = cfg ?? _config;
            if (cfg != null)
            {
                _config = cfg;
            }
            if (_disposed)
            {
                LogWarning("打印机已释放，无法连接");
                return false;
            }

            // While a live connection exists this returns true at once, so a new cfg passed now is
            // stored but its address only takes effect on the next connect.
            if (Connected)
            {
                LogDebug("已连接，无需重复连接");
                return true;
            }

            // The address is resolved again on each attempt, so a changed Host or Port in the
            // config is picked up.
            if (!TryParseAddress(effectiveCfg.Host, effectiveCfg.Port))
            {
                LogError($"无法解析地址: {effectiveCfg.Host}:{effectiveCfg.Port}");
                return false;
            }

            try
            {
                // 重连：先停掉旧的接收循环并释放旧连接
                await StopReceivingAsync();
                // The old read loop is stopped before the socket is torn down so that it exits
                // through cancellation instead of hitting an IO error and reporting a disconnect
                // of its own. CleanupConnection then disposes any leftover client.
                CleanupConnection("重新连接");
                _tcpClient = new TcpClient
                {
                    // 设置发送超时
                    SendTimeout = DefaultWriteTimeoutMs,
                    ReceiveTimeout = 0, // 禁用ReceiveTimeout，让ReadAsync自己控制
                    NoDelay = true // 禁用Nagle算法，提高实时性
                };

                LogDebug($"正在连接到 {IP}:{Port}...");

                // The linked source ends the connect either when the caller's token fires or after
                // 5000 ms; the catch filters below use the caller's token to tell the two apart.
                using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(token);
                connectCts.CancelAfter(DefaultConnectTimeoutMs);

                // 带超时的连接
                await _tcpClient.ConnectAsync(IP, Port, connectCts.Token);

                if (!_tcpClient.Connected)
                {
                    LogWarning("连接失败");
                    CleanupConnection("连接失败");
                    return false;
                }

                _stream = _tcpClient.GetStream();
                if (_stream == null)
                {
                    LogWarning("无法获取网络流");
                    CleanupConnection("无法获取网络流");
                    return false;
                }

                // The flag must be true before StartReceiving, because the read loop's condition
                // checks Connected and would otherwise exit on its first pass.
                Connected = true;
                LogDebug($"已连接到 {IP}:{Port}");

                // 启动接收数据的任务
                StartReceiving();
                // OnConnected starts as a no-op delegate, so it is invoked without a null check.
                // Handlers run synchronously before this method returns, and an exception from one
                // falls into the general catch, which tears the new connection down and returns
                // false.
                OnConnected(this);
                return true;
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // A cancel through the caller's token is reported as a cancel; the next catch
                // treats any other OperationCanceledException as the 5000 ms timeout.
                LogDebug("连接操作已取消");
                CleanupConnection("用户取消");
                return false;
            }
            catch (OperationCanceledException)
            {
                LogWarning($"连接超时: {IP}:{Port}");
                CleanupConnection("连接超时");
                return false;
            }
            catch (SocketException ex)
            {
                LogError($"Socket错误: {ex.SocketErrorCode}", ex);
                CleanupConnection($"Socket错误: {ex.SocketErrorCode}");
                return false;
            }
            catch (Exception ex)
            {
                LogError("连接失败", ex);
                CleanupConnection($"连接失败: {ex.Message}");
                return false;
            }
        }

        public async Task DisconnectAsync()
        {
            // Returns at once when Connected is false; otherwise it stops the read loop before
            // disposing the socket, the same order ConnectAsync uses.
            if (!Connected) return;

            LogDebug("正在断开连接...");

            // 先停止接收
            await StopReceivingAsync();

            // 清理连接
            CleanupConnection("手动断开");
        }

        /// <summary>
        /// 发送数据到打印机（线程安全）
        /// </summary>
        public async Task<bool> PrintAsync(byte[] data, CancellationToken token = default)
        {
            // Not being connected throws, unlike the later failures, which return false; null or
            // empty data returns true without taking the lock.
            if (!Connected)
                throw new InvalidOperationException("未连接到打印机");

            if (data == null || data.Length == 0)
                return true;

            // Only one write runs at a time across both overloads. A cancel while waiting here
            // throws out of the method instead of returning false, because the wait sits outside
            // the try.
            await _writeLock.WaitAsync(token);
            try
            {
                if (_stream == null || !_stream.CanWrite)
                {
                    LogWarning("网络流不可写");
                    return false;
                }

                // Captured before the write because CleanupConnection, possibly run by the read
                // loop in the meantime, sets _tcpClient to null.
                var socket = _tcpClient?.Client;

                await _stream.WriteAsync(data, token);
                await _stream.FlushAsync(token);

                if (socket != null)
                {
                    try
                    {
                        // After a short pause, a socket that polls readable yet has no bytes
                        // available means the peer has closed, and an error poll means a socket
                        // fault; either one drops the connection and returns false even though the
                        // write itself completed. Other exceptions from this probe are ignored,
                        // and the print counts as sent.
                        await Task.Delay(50, token);
                        if (socket.Poll(0, SelectMode.SelectRead) && socket.Available == 0)
                        {
                            LogWarning("发送后检测到连接已关闭");
                            CleanupConnection("发送后连接关闭");
                            return false;
                        }
                        if (socket.Poll(0, SelectMode.SelectError))
                        {
                            LogWarning("发送后检测到 Socket 错误状态");
                            CleanupConnection("发送后 Socket 错误");
                            return false;
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        LogDebug("发送后检测已取消");
                        // A cancel during the pause returns false although the bytes were already
                        // written and flushed.
                        return false;
                    }
                    catch
                    {
                    }
                }

                LogDebug($"已发送 {data.Length} 字节");
                return true;
            }
            catch (OperationCanceledException)
            {
                LogDebug("写入操作已取消");
                return false;
            }
            catch (IOException ex)
            {
                LogError("写入失败", ex);
                CleanupConnection($"写入失败: {ex.Message}");
                return false;
            }
            catch (Exception ex)
            {
                LogError("写入异常", ex);
                CleanupConnection($"写入异常: {ex.Message}");
                return false;
            }
            finally
            {
                // Dispose disposes the semaphore, and releasing a disposed SemaphoreSlim throws,
                // so the release is skipped once the instance is disposed.
                if (!_disposed)
                    _writeLock.Release();
            }
        }

        /// <summary>
        /// 连续发送多段数据到打印机（一次性发送完毕）
        /// </summary>
        public async Task<bool> PrintAsync(List<byte[]> dataList, CancellationToken token = default)
        {
            if (!Connected)
                throw new InvalidOperationException("未连接到打印机");

            if (dataList == null || dataList.Count == 0)
                return true;

            await _writeLock.WaitAsync(token);
            try
            {
                if (_stream == null || !_stream.CanWrite)
                {
                    LogWarning("网络流不可写");
                    return false;
                }

                var socket = _tcpClient?.Client;

                // 计算总大小
                var totalLength = dataList.Sum(d => d?.Length ?? 0);
                using var ms = new MemoryStream(totalLength);

                // 将所有数据写入内存流
                foreach (var data in dataList)
                {
                    if (data != null && data.Length > 0)
                    {
                        ms.Write(data, 0, data.Length);
                    }
                }

                var combinedData = ms.ToArray();

                // 一次性发送所有数据
                await _stream.WriteAsync(combinedData, token);
                await _stream.FlushAsync(token);

                if (socket != null)
                {
                    try
                    {
                        // Uses the same closed-peer and error probes as the single-buffer
                        // overload, with the same handling of cancels and ignored exceptions,
                        // after a longer pause.
                        await Task.Delay(150, token); // 延长检测时间，确保数据已发送
                        if (socket.Poll(0, SelectMode.SelectRead) && socket.Available == 0)
                        {
                            LogWarning("发送后检测到连接已关闭");
                            CleanupConnection("发送后连接关闭");
                            return false;
                        }
                        if (socket.Poll(0, SelectMode.SelectError))
                        {
                            LogWarning("发送后检测到 Socket 错误状态");
                            CleanupConnection("发送后 Socket 错误");
                            return false;
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        LogDebug("发送后检测已取消");
                        return false;
                    }
                    catch
                    {
                    }
                }

                // The count includes null and empty entries that added no bytes.
                LogDebug($"已发送 {combinedData.Length} 字节 ({dataList.Count} 条数据)");
                return true;
            }
            catch (OperationCanceledException)
            {
                LogDebug("写入操作已取消");
                return false;
            }
            catch (IOException ex)
            {
                LogError("写入失败", ex);
                CleanupConnection($"写入失败: {ex.Message}");
                return false;
            }
            catch (Exception ex)
            {
                LogError("写入异常", ex);
                CleanupConnection($"写入异常: {ex.Message}");
                return false;
            }
            finally
            {
                if (!_disposed)
                    _writeLock.Release();
            }
        }

        /// <summary>
        /// 启动接收数据的任务
        /// </summary>
        private void StartReceiving()
        {
            lock (_receiveLock)
            {
                // Nothing starts after Dispose, or while the loop tracked here is still running.
                if (_disposed) return;
                if (_receiveTask != null && !_receiveTask.IsCompleted)
                    return; // 已经在运行

                // A fresh token source for each loop lets StopReceivingAsync cancel exactly the
                // loop it took; the loop captures the token itself rather than reading _receiveCts
                // later.
                _receiveCts?.Dispose();
                _receiveCts = new CancellationTokenSource();
                var token = _receiveCts.Token;

                _receiveTask = Task.Run(() => ReceiveLoopAsync(token));
            }
        }

        /// <summary>
        /// 停止接收数据的任务
        /// </summary>
        private async Task StopReceivingAsync()
        {
            CancellationTokenSource? ctsToDispose;
            Task? taskToWait;

            // The fields are taken and cleared under the lock, while the cancel and the wait
            // happen outside it, because a lock statement cannot contain an await.
            lock (_receiveLock)
            {
                ctsToDispose = _receiveCts;
                _receiveCts = null;
                taskToWait = _receiveTask;
                _receiveTask = null;
            }

            // When no token source is stored, the old task is not awaited at all.
            if (ctsToDispose != null)
            {
                await ctsToDispose.CancelAsync();
                try
                {
                    // Waits at most two seconds. On timeout the loop may still be running; the
                    // warning is logged and the token source is disposed anyway.
                    if (taskToWait != null)
                        await taskToWait.WaitAsync(TimeSpan.FromSeconds(2));
                }
                catch (TimeoutException)
                {
                    LogWarning("等待接收任务停止超时");
                }
                catch (OperationCanceledException)
                {
                    // 正常取消
                }
                finally
                {
                    ctsToDispose.Dispose();
                }
            }
        }

        /// <summary>
        /// 接收数据的循环
        /// </summary>
        private async Task ReceiveLoopAsync(CancellationToken token)
        {
            var buffer = new byte[ReceiveBufferSize];

            try
            {
                // Each pass checks the token, the connection flag and the stream again, so a
                // cleanup from any thread ends the loop at the next iteration.
                while (!token.IsCancellationRequested && Connected && _stream != null)
                {
                    try
                    {
                        // ReadAsync completes once any bytes arrive, from 1 to 1024 here, and 0
                        // means the remote side closed the stream.
                        var bytesRead = await _stream.ReadAsync(buffer, token);

                        if (bytesRead == 0)
                        {
                            LogDebug("远端关闭了连接");
                            CleanupConnection("远端关闭连接");
                            return;
                        }

                        if (OnReceived != null)
                        {
                            // A fresh copy is made for each callback because the buffer is reused
                            // by the next read, and none is made when nobody subscribes. Handlers
                            // run on the loop's thread; an exception from one reaches the outer
                            // catch and drops the connection.
                            var data = new byte[bytesRead];
                            Array.Copy(buffer, data, bytesRead);
                            OnReceived(this, data);
                        }
                    }
                    catch (IOException) when (!token.IsCancellationRequested)
                    {
                        // 连接中断
                        LogDebug("读取时连接断开");
                        // An IOException raised after cancellation skips this branch and reaches
                        // the outer catch, which stays silent for a cancelled token.
                        CleanupConnection("连接断开");
                        return;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // 正常取消，不处理
            }
            catch (Exception ex)
            {
                if (!token.IsCancellationRequested)
                {
                    LogError("接收循环异常", ex);
                    CleanupConnection($"接收异常: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// 清理连接（线程安全）
        /// </summary>
        private void CleanupConnection(string reason)
        {
            // Connected is read before it is cleared, so OnDisconnected fires only when a live
            // connection ends and a second cleanup afterwards stays silent.
            var wasConnected = Connected;

            Connected = false;

            try
            {
                // The stream is disposed before its client, and the finally sets both fields to
                // null even if disposal throws.
                _stream?.Dispose();
                _tcpClient?.Dispose();
            }
            catch (Exception ex)
            {
                LogError($"清理连接时出错: {ex.Message}");
            }
            finally
            {
                _stream = null;
                _tcpClient = null;
            }

            if (wasConnected)
            {
                LogDebug($"连接已断开: {reason}");
                // Handlers run synchronously on whichever thread called cleanup: the read loop, a
                // writer, ConnectAsync or Dispose.
                OnDisconnected?.Invoke(this, reason);
            }
        }

        private void LogDebug(string message) => _logger?.LogDebug("[NetworkPosPrinter] {Message}", message);
        private void LogWarning(string message) => _logger?.LogWarning("[NetworkPosPrinter] {Message}", message);
        private void LogError(string message, Exception? ex = null)
        {
            if (ex != null)
            {
                _logger?.LogError(ex, "[NetworkPosPrinter] {Message}", message);
            }
            else
            {
                _logger?.LogError("[NetworkPosPrinter] {Message}", message);
            }
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            if (_disposed) 
                return;

            // _disposed is set first so that later ConnectAsync and StartReceiving calls refuse
            // new work; a second Dispose returns at once.
            _disposed = true;
            
            try
            {
                // 先取消接收循环
                _receiveCts?.Cancel();

                // 清理连接
                CleanupConnection("Disposed");
                // The receive loop is cancelled but not awaited, so it may still be finishing
                // after Dispose returns.
                _receiveCts?.Dispose();

                // 释放信号量
                _writeLock.Dispose();

            }
            catch (Exception ex)
            {
                LogError($"Dispose时出错", ex);
            }

            GC.SuppressFinalize(this);
        }
    }
}
