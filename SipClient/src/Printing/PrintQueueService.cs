/*
 * Keeps a queue of raw print jobs for POS printers on disk, prints them in the background with
 * retries, and reports each status change to the page in a BridgeWebView. EnqueueAsync adds a job
 * under _gate, saves the list to a JSON file and releases _signal. WorkerLoopAsync then picks the
 * oldest due job whose printer is idle and runs it through RunJobAsync and ProcessOneAsync.
 * ProcessOneAsync's outcome goes to ScheduleRetryAsync or FailFinalAsync, which update the job and
 * save. Printer instances are reused through a pool guarded by _poolLock. Notifications are posted
 * on the main thread, buffered in _pendingWebMessages while the page is not ready, and flushed in
 * order later.
 */
using System.Collections.Concurrent;
using System.Text.Json;

using com.maui.devices;
using com.maui.devices.models;

using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;

using Serilog;

using SipClient.WebViewBridge;

namespace SipClient.Printing;

public sealed class PrintQueueService : IDisposable
{
	private readonly BridgeWebView _webView;
	private readonly JsonSerializerOptions _jsonOptions;
	/// <summary>
	/// Serialized notification JSON waiting for the page, oldest first.
	/// </summary>
	private readonly ConcurrentQueue<string> _pendingWebMessages = new();

	/// <summary>
	/// Volatile because navigation events set it on the UI thread while worker and job tasks read
	/// it.
	/// </summary>
	private volatile bool _webReady;
	/// <summary>
	/// Holds 0 or 1 and is swapped with Interlocked so only one flush runs at a time.
	/// </summary>
	private int _flushInProgress;

	/// <summary>
	/// Guards _jobs, _runningPrinterKeys, _runningCount and every write of the store file. It is
	/// not reentrant, so no method may take it twice on one path.
	/// </summary>
	private readonly SemaphoreSlim _gate = new(1, 1);
	/// <summary>
	/// One key per printer that has a job in flight, so a printer never runs two jobs at once.
	/// </summary>
	private readonly HashSet<string> _runningPrinterKeys = new(StringComparer.Ordinal);
	/// <summary>
	/// Starts at zero. Each Release wakes the worker once, and extra releases only cause extra
	/// scans.
	/// </summary>
	private readonly SemaphoreSlim _signal = new(0);
	private readonly CancellationTokenSource _cts = new();

	private readonly int _maxParallelPrinters;
	/// <summary>
	/// Number of RunJobAsync tasks in flight, capped at _maxParallelPrinters.
	/// </summary>
	private int _runningCount;

	private Task? _worker;

	private readonly List<PrintJob> _jobs = new();
	private readonly string _storePath;
	private readonly int _maxRetryCount = 10;
    private readonly int[] _retryIntervalsSeconds = new[] { 5, 10, 15, 20, 25, 30 };

	private readonly Dictionary<string, IPosPrinter> _printerPool = new();
	private readonly SemaphoreSlim _poolLock = new(1, 1);

	/// <summary>
	/// Hooks navigation, then loads saved jobs, then starts the worker, so the worker sees the
	/// loaded list.
	/// </summary>
	public PrintQueueService(BridgeWebView webView, JsonSerializerOptions jsonOptions, int maxRetryCount = 4, int[]? retryIntervalsSeconds = null, int maxParallelPrinters = 2)
	{
		_webView = webView ?? throw new ArgumentNullException(nameof(webView));
		_jsonOptions = jsonOptions ?? throw new ArgumentNullException(nameof(jsonOptions));
		// Counts retries after the first attempt. A negative value becomes 0, which allows one
		// attempt only.
		_maxRetryCount = Math.Max(0, maxRetryCount);
        _retryIntervalsSeconds = NormalizeRetryIntervalsSeconds(retryIntervalsSeconds);
		_maxParallelPrinters = Math.Max(1, maxParallelPrinters);

		_webView.Navigating += OnWebViewNavigating;
		_webView.Navigated += OnWebViewNavigated;

		var dir = FileSystem.AppDataDirectory;
		_storePath = Path.Combine(dir, "print-queue.json");

		LoadFromDisk();
		Start();
	}

	/// <summary>
	/// A job without a printer gets a key unique to that job, so it never blocks other jobs. A
	/// printer with category C, host h and port 9100 maps to "C:h:9100".
	/// </summary>
	private static string GetPrinterKey(PrintJob job)
	{
		if (job.Printer is null) return "null:" + job.JobId;
		return $"{job.Printer.Category}:{job.Printer.Host}:{job.Printer.Port}";
	}

	private static int[] NormalizeRetryIntervalsSeconds(int[]? retryIntervalsSeconds)
	{
        // A null or empty array falls back to the default intervals.
        var source = retryIntervalsSeconds is { Length: > 0 } arr ? arr : new[] { 5, 10, 15, 20, 25, 30 };

		var result = new int[source.Length];
		for (int i = 0; i < source.Length; i++)
		{
			// Negative intervals become 0, which makes the retry due at once.
			result[i] = Math.Max(0, source[i]);
		}
		return result;
	}

	/// <summary>
	/// With no override and _maxRetryCount 4, this returns 5 attempts. An override of -3 gives 1
	/// attempt.
	/// </summary>
	private int GetMaxAttempts(int? maxRetryCountOverride)
	{
		var retryCount = Math.Max(0, maxRetryCountOverride ?? _maxRetryCount);
		return 1 + retryCount;
	}

	private void OnWebViewNavigating(object? sender, WebNavigatingEventArgs e)
	{
		// Buffers notifications while a new page loads.
		_webReady = false;
	}

	private void OnWebViewNavigated(object? sender, WebNavigatedEventArgs e)
	{
        // A failed or cancelled navigation leaves _webReady false, so messages stay buffered.
        if (e.Result != WebNavigationResult.Success) return;

		_webReady = true;
		// Flushes after a 200 ms pause on a pool thread rather than inside the event handler.
		_ = Task.Run(async () =>
		{
			try { await Task.Delay(200); } catch
			{
				// ignored
			}
			await FlushPendingWebMessagesAsync();
		});
	}

	/// <summary>
	/// Lets the page declare readiness directly. The flush is not awaited.
	/// </summary>
	public void MarkWebReady()
	{
		_webReady = true;
		_ = FlushPendingWebMessagesAsync();
	}

	public async Task<string> EnqueueAsync(Printer printer, string dataBase64, string? jobContent = null, int? maxRetryCount = null, CancellationToken token = default)
	{
		ArgumentNullException.ThrowIfNull(printer);
		if (string.IsNullOrWhiteSpace(dataBase64))
		{
			throw new ArgumentException("Print data is empty", nameof(dataBase64));
		}

		// Decodes only to validate. A bad string throws FormatException before anything is queued.
		_ = Convert.FromBase64String(dataBase64);

		var job = new PrintJob
		{
			Printer = printer,
			DataBase64 = dataBase64,
			JobContent = jobContent ?? string.Empty,
			MaxAttempts = GetMaxAttempts(maxRetryCount),
			Status = PrintJobStatus.Queued,
			NextAttemptAt = DateTimeOffset.UtcNow,
		};

		await _gate.WaitAsync(token);
		try
		{
			_jobs.Add(job);
			// Saves while still holding the gate, so the file matches the list.
			await SaveToDiskAsync(token);
		}
		finally
		{
			_gate.Release();
		}

		// The worker also polls every 2 s, so the job may start even before this Release.
		await NotifyAsync(job, "queued", $"已加入打印队列：{printer.Name}");
		_signal.Release();
		return job.JobId;
	}

	/// <summary>
	/// Lists only Retrying and Failed jobs, newest first. Queued and Printing jobs are not shown.
	/// </summary>
	public async Task<IReadOnlyList<object>> ListTasksAsync(CancellationToken token = default)
	{
		await _gate.WaitAsync(token);
		try
		{
			return _jobs
				.Where(j => j.Status is PrintJobStatus.Retrying or PrintJobStatus.Failed)
				.OrderByDescending(j => j.CreatedAt)
				.Select(BuildPrintTaskDto)
				.ToList();
		}
		finally
		{
			_gate.Release();
		}
	}

	public async Task<bool> CancelAsync(string jobId, CancellationToken token = default)
	{
		if (string.IsNullOrWhiteSpace(jobId)) return false;

		await _gate.WaitAsync(token);
		try
		{
			// A job already past the start check in ProcessOneAsync keeps printing. Later status
			// updates change only that detached object, and it is never picked again.
			var removed = _jobs.RemoveAll(j => j.JobId == jobId) > 0;
			if (removed)
			{
				await SaveToDiskAsync(token);
			}
			return removed;
		}
		finally
		{
			_gate.Release();
		}
	}

	/// <summary>
	/// The old job's retry budget carries over. MaxAttempts 5 gives maxRetryCount 4, which
	/// GetMaxAttempts turns back into 5 for the new job.
	/// </summary>
	public async Task<string?> RetryAsNewAsync(string jobId, CancellationToken token = default)
	{
		if (string.IsNullOrWhiteSpace(jobId)) return null;

		Printer? printer;
		string dataBase64;
		string jobContent;
		int maxRetryCount;

		await _gate.WaitAsync(token);
		try
		{
			var oldJob = _jobs.FirstOrDefault(j => j.JobId == jobId);
			if (oldJob is null) return null;

			printer = oldJob.Printer;
			dataBase64 = oldJob.DataBase64;
			jobContent = oldJob.JobContent;
			maxRetryCount = Math.Max(0, oldJob.MaxAttempts - 1);

			_jobs.RemoveAll(j => j.JobId == jobId);
			await SaveToDiskAsync(token);
		}
		finally
		{
			_gate.Release();
		}

		// Runs after the gate is released, because EnqueueAsync takes _gate itself and calling it
		// inside would deadlock.
		if (printer is null || string.IsNullOrWhiteSpace(dataBase64)) return null;
		return await EnqueueAsync(printer, dataBase64, jobContent, maxRetryCount, token);
	}

	private void Start()
	{
		var worker = _worker;
		// Returns without starting a second worker while one is still running.
		if (worker is { IsCompleted: false }) return;
		_worker = Task.Run(() => WorkerLoopAsync(_cts.Token));

		try
		{
			if (_jobs.Any(j => j.Status is PrintJobStatus.Queued or PrintJobStatus.Retrying))
			{
				_ = _signal.Release();
			}
		}
		catch
		{
			// ignored
		}
	}

	private async Task WorkerLoopAsync(CancellationToken token)
	{
		while (!token.IsCancellationRequested)
		{
			try
			{
				// A timeout returns false and the scan runs anyway. This is how a Retrying job
				// gets picked within about 2 s of its NextAttemptAt without a signal.
				await _signal.WaitAsync(TimeSpan.FromSeconds(2), token);

				while (!token.IsCancellationRequested)
				{
					PrintJob? jobToSchedule;
					string? printerKey = null;

					await _gate.WaitAsync(token);
					try
					{
						// At the cap, scheduling stops until RunJobAsync frees a slot and releases
						// _signal.
						if (_runningCount >= _maxParallelPrinters) break;

						var now = DateTimeOffset.UtcNow;

						// Picks the oldest due job whose printer key is free. A null NextAttemptAt
						// counts as due.
						jobToSchedule = _jobs
							.Where(j => j.Status is PrintJobStatus.Queued or PrintJobStatus.Retrying)
							.Where(j => (j.NextAttemptAt ?? now) <= now)
							.OrderBy(j => j.CreatedAt)
							.FirstOrDefault(j => !_runningPrinterKeys.Contains(GetPrinterKey(j)));

						if (jobToSchedule is null) break;

						printerKey = GetPrinterKey(jobToSchedule);
						// Reserves the key and slot under the gate. The job stays Queued until
						// ProcessOneAsync runs, so this reservation is what keeps the next
						// iteration from picking it again.
						_ = _runningPrinterKeys.Add(printerKey);
						_runningCount++;
					}
					finally
					{
						_gate.Release();
					}

					// Not awaited. The inner loop goes on scheduling jobs for other printers.
					_ = Task.Run(() => RunJobAsync(jobToSchedule!, printerKey!, token), token);
				}
			}
			catch (OperationCanceledException)
			{
				break;
			}
			catch (Exception ex)
			{
				Log.Error(ex, "[PrintQueue] worker loop error");
				// If cancellation arrives during this delay, the exception leaves the loop and
				// ends the worker.
				await Task.Delay(500, token);
			}
		}
	}

	/// <summary>
	/// Whatever ProcessOneAsync does, the finally block gives back the printer key and slot and
	/// wakes the worker.
	/// </summary>
	private async Task RunJobAsync(PrintJob job, string printerKey, CancellationToken token)
	{
		try
		{
			try
			{
				await ProcessOneAsync(job, token);
			}
			catch (OperationCanceledException) when (token.IsCancellationRequested)
			{
				// ignore
			}
			catch (Exception ex)
			{
				Log.Error(ex, "[PrintQueue] Job runner error. job={JobId}", job.JobId);
			}
		}
		finally
		{
			try
			{
				// Uses CancellationToken.None so the reservation is released even after shutdown.
				// If the gate is already disposed, the catch swallows the error.
				await _gate.WaitAsync(CancellationToken.None);
				try
				{
					_ = _runningPrinterKeys.Remove(printerKey);
					_runningCount = Math.Max(0, _runningCount - 1);
				}
				finally
				{
					_gate.Release();
				}
			}
			catch
			{
				// ignored
			}

			// Wakes the worker so another job for the freed printer can start.
			try { _ = _signal.Release(); } catch
			{
				// ignored
			}
		}
	}

	private async Task ProcessOneAsync(PrintJob job, CancellationToken token)
	{
		await _gate.WaitAsync(token);
		try
		{
			// Skips jobs removed by CancelAsync or RetryAsNewAsync after they were scheduled.
			var isRemoved = _jobs.All(j => j.JobId != job.JobId);
			if (isRemoved)
			{
				Log.Information("[PrintQueue] Job {JobId} skipped (removed/canceled)", job.JobId);
				return;
			}
		}
		finally
		{
			_gate.Release();
		}

		await _gate.WaitAsync(token);
		PrintJobStatus statusBefore;
		int attemptCount;
		int maxAttempts;
		DateTimeOffset? nextRetryAt;
		string printerName;
		try
		{
			statusBefore = job.Status;
			// The attempt is counted and saved as Printing before any device I/O, so a crash
			// mid-print still uses up the attempt.
			job.AttemptCount++;
			job.Status = PrintJobStatus.Printing;
			job.LastError = null;
			job.NextAttemptAt = null;

			await SaveToDiskAsync(token);

			attemptCount = job.AttemptCount;
			maxAttempts = job.MaxAttempts;
			nextRetryAt = job.NextAttemptAt;
			printerName = job.Printer?.Name ?? string.Empty;
		}
		finally
		{
			_gate.Release();
		}

		Log.Information("[PrintQueue] Processing job {JobId}, status={Status}, attempt={Attempt}/{MaxAttempts}, next={NextAttemptAt}", job.JobId, statusBefore, attemptCount, maxAttempts, nextRetryAt);
		await NotifyAsync(job, "printing", $"正在打印：{printerName}（第{attemptCount}/{maxAttempts}次）");

		var bytes = Convert.FromBase64String(job.DataBase64);
		var printerKey = GetPrinterKey(job);

		try
		{
			// Its 6 s limit applies only to ConnectAsync, while PrintAsync uses the outer token. A
			// connect timeout throws OperationCanceledException with the outer token not
			// cancelled, which the catch below turns into a retry.
			using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(token);
			connectCts.CancelAfter(TimeSpan.FromSeconds(6));
			// The non-null assertion relies on EnqueueAsync rejecting a null printer.
			var posPrinter = await GetOrCreatePrinterAsync(printerKey, job.Printer!);
			// A null result means the factory has no driver for the category. This fails the job
			// for good, with no retry.
			if (posPrinter is null)
			{
				await FailFinalAsync(job, "未找到打印机驱动(Category类型不支持)", token);
				return;
			}

			try
			{
				if (!posPrinter.Connected)
				{
					if (!await posPrinter.ConnectAsync(connectCts.Token))
					{
						// Eviction makes the next attempt build a fresh instance instead of
						// reusing a broken one.
						await EvictPrinterAsync(printerKey, posPrinter);
						await ScheduleRetryAsync(job, "连接打印机失败:可能超出WiFi/蓝牙范围", token);
						return;
					}
				}

				if (!await posPrinter.PrintAsync(bytes, token))
				{
					await EvictPrinterAsync(printerKey, posPrinter);
					await ScheduleRetryAsync(job, "打印数据发送失败:可能连接中断或设备忙", token);
					return;
				}
			}
			catch
			{
				// Any exception from connect or print evicts the instance, then goes to the outer
				// catches.
				await EvictPrinterAsync(printerKey, posPrinter);
				throw;
			}

			await _gate.WaitAsync(token);
			try
			{
				// On success the job is removed from the list and file, so Succeeded is never kept
				// on disk.
				job.Status = PrintJobStatus.Succeeded;
				job.LastError = null;
				// 打印成功后立即删除任务，不需要保存到磁盘再删除
				_ = _jobs.RemoveAll(j => j.JobId == job.JobId);
				await SaveToDiskAsync(token);
			}
			finally
			{
				_gate.Release();
			}

			// Only Bluetooth printers supply a characteristic id. For other printers it is null.
			var characteristicId = (posPrinter as BluetoothPosPrinter)?.CharacteristicId;
			await NotifyAsync(job, "succeeded", "打印完成:数据已发送", characteristicId);
		}
		catch (OperationCanceledException) when (!token.IsCancellationRequested)
		{
			await ScheduleRetryAsync(job, "打印超时:可能网络不稳定或设备不可达", token);
		}
		catch (FormatException)
		{
			await FailFinalAsync(job, "打印数据无效:Base64解析失败", token);
		}
		catch (Exception ex)
		{
			await ScheduleRetryAsync(job, "打印异常：" + ex.Message, token);
		}
	}

	/// <summary>
	/// Returns the pooled instance if it is still connected. A disconnected one is removed and
	/// disposed, and a new one is made outside the lock. The worker runs only one job per key at a
	/// time, so two calls never race for the same key.
	/// </summary>
	private async Task<IPosPrinter?> GetOrCreatePrinterAsync(string printerKey, Printer config)
	{
		await _poolLock.WaitAsync();
		try
		{
			if (_printerPool.TryGetValue(printerKey, out var existing))
			{
				// 已存在且连接正常
				if (existing.Connected) return existing;

				// 连接已断开, 移除并创建新的
				_ = _printerPool.Remove(printerKey);
				TryDisposePrinter(existing);
			}
		}
		finally
		{
			_poolLock.Release();
		}

		// 创建新打印机实例
		var printer = PrinterFactory.Create(config);
		if (printer is not null)
		{
			await _poolLock.WaitAsync();
			try
			{
				_printerPool[printerKey] = printer;
			}
			finally
			{
				_poolLock.Release();
			}
		}

		return printer;
	}

	/// <summary>
	/// Removes the entry only if the pool still holds this exact instance, so a newer instance is
	/// not dropped. It disposes the instance in every case.
	/// </summary>
	private async Task EvictPrinterAsync(string printerKey, IPosPrinter posPrinter)
	{
		await _poolLock.WaitAsync();
		try
		{
			if (_printerPool.TryGetValue(printerKey, out var p) && ReferenceEquals(p, posPrinter))
			{
				_ = _printerPool.Remove(printerKey);
			}
		}
		finally
		{
			_poolLock.Release();
		}
		TryDisposePrinter(posPrinter);
	}

	private static void TryDisposePrinter(IPosPrinter posPrinter)
	{
		try
		{
			posPrinter.Dispose();
		}
		catch
		{
			// ignored
		}
	}

	/// <summary>
	/// With the default intervals, attempt 1 gives 5 s and attempt 3 gives 15 s. Attempt 9 is
	/// clamped to the last index and gives 30 s.
	/// </summary>
	private TimeSpan ComputeRetryDelay(int attemptCount)
	{
		if (_retryIntervalsSeconds.Length == 0) return TimeSpan.Zero;
		var index = Math.Clamp(attemptCount - 1, 0, _retryIntervalsSeconds.Length - 1);
		return TimeSpan.FromSeconds(_retryIntervalsSeconds[index]);
	}

	private async Task ScheduleRetryAsync(PrintJob job, string reason, CancellationToken token)
	{
        // The snapshot is read under the gate right after saving. With MaxAttempts 5, attempt 2
        // becomes Retrying after 10 s, and attempt 5 becomes Failed.
        var (isFinal, nextAt, attemptCount, maxAttempts) = await UpdateAndSaveAsync(() =>
			{
				job.LastError = reason;

				if (job.AttemptCount >= job.MaxAttempts)
				{
					job.Status = PrintJobStatus.Failed;
					job.NextAttemptAt = null;
					return;
				}

				job.Status = PrintJobStatus.Retrying;
				job.NextAttemptAt = DateTimeOffset.UtcNow.Add(ComputeRetryDelay(job.AttemptCount));
			},
			() => (job.Status == PrintJobStatus.Failed, job.NextAttemptAt, job.AttemptCount, job.MaxAttempts), token);

		if (isFinal)
		{
			await NotifyAsync(job, "failed", reason);
		}
		else
		{
			await NotifyAsync(job, "retrying", $"{reason}，将于{nextAt?.ToLocalTime():HH:mm:ss}重试({attemptCount}/{maxAttempts})");
			// The job is not due yet. This only prompts a rescan, and the 2 s poll picks the job
			// up when its time comes.
			_ = _signal.Release();
		}
	}

	/// <summary>
	/// Fails the job for good whatever attempts remain.
	/// </summary>
	private async Task FailFinalAsync(PrintJob job, string reason, CancellationToken token)
	{
		await UpdateAndSaveAsync(() =>
		{
			job.LastError = reason;
			job.Status = PrintJobStatus.Failed;
			job.NextAttemptAt = null;
		}, token);
		await NotifyAsync(job, "failed", reason);
	}

	/// <summary>
	/// Runs synchronously in the constructor. A missing, blank or unparsable file leaves the list
	/// empty.
	/// </summary>
	private void LoadFromDisk()
	{
		try
		{
			if (!File.Exists(_storePath)) return;
			var json = File.ReadAllText(_storePath);
			if (string.IsNullOrWhiteSpace(json)) return;

			var loaded = JsonSerializer.Deserialize<List<PrintJob>>(json, _jsonOptions);
			if (loaded is not { Count: > 0 }) return;

			_jobs.Clear();
			_jobs.AddRange(loaded);

			// 避免重启后状态残留导致卡住:未成功的一律按“失败(保留记录)”展示
			foreach (var j in _jobs.Where(j => j.Status != PrintJobStatus.Succeeded))
			{
				j.Status = PrintJobStatus.Failed;
				j.NextAttemptAt = null;
			}

			Log.Information("[PrintQueue] Loaded jobs: {Count}", _jobs.Count);
		}
		catch (Exception ex)
		{
			Log.Error(ex, "[PrintQueue] LoadFromDisk failed");
		}
	}

	/// <summary>
	/// Exits if the page is not ready or another flush holds _flushInProgress. Messages are posted
	/// one at a time on the main thread. On the first failure the message is put back, the page is
	/// marked not ready and the loop stops.
	/// </summary>
	private async Task FlushPendingWebMessagesAsync()
	{
		if (!_webReady) return;
		if (Interlocked.Exchange(ref _flushInProgress, 1) == 1) return;

		try
		{
			await Microsoft.Maui.ApplicationModel.MainThread.InvokeOnMainThreadAsync(async () =>
			{
				int flushed = 0;
				try
				{
					while (_webReady && _pendingWebMessages.TryDequeue(out var msg))
					{
						try
						{
							var result = await _webView.PostMessageWithResultAsync(msg);
							flushed++;
							Log.Information("[PrintQueue] Flush notify result: {Result}", result);
						}
						catch (Exception ex)
						{
							_webReady = false;
							_pendingWebMessages.Enqueue(msg);
							Log.Warning(ex, "[PrintQueue] Flush notify failed (buffered)");
							break;
						}
					}
				}
				finally
				{
					if (flushed > 0)
					{
						Log.Information("[PrintQueue] Flushed {Count} buffered notify message(s)", flushed);
					}
				}
			});
		}
		finally
		{
			_ = Interlocked.Exchange(ref _flushInProgress, 0);
		}
	}

	/// <summary>
	/// Callers hold _gate, so writes never overlap. The list is written to a temp file first, then
	/// moved into place.
	/// </summary>
	private async Task SaveToDiskAsync(CancellationToken token)
	{
		var json = JsonSerializer.Serialize(_jobs, _jsonOptions);
		var dir = Path.GetDirectoryName(_storePath);
		if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
		{
			_ = Directory.CreateDirectory(dir);
		}

		var tmp = _storePath + ".tmp";
		await File.WriteAllTextAsync(tmp, json, token);
		// Deletes first because File.Move without overwrite throws when the target exists.
		if (File.Exists(_storePath)) File.Delete(_storePath);
		File.Move(tmp, _storePath);
	}

	private async Task UpdateAndSaveAsync(Action update, CancellationToken token)
	{
		await _gate.WaitAsync(token);
		try
		{
			update();
			await SaveToDiskAsync(token);
		}
		finally
		{
			_gate.Release();
		}
	}

    /// <summary>
    /// Returns values captured inside the gate, so callers read a consistent job state after
    /// saving.
    /// </summary>
    private async Task<T> UpdateAndSaveAsync<T>(Action update, Func<T> snapshot, CancellationToken token)
	{
		await _gate.WaitAsync(token);
		try
		{
			update();
			await SaveToDiskAsync(token);
			return snapshot();
		}
		finally
		{
			_gate.Release();
		}
	}

	/// <summary>
	/// Copies the job's fields at call time. A message is sent directly only when the page is ready
	/// and nothing older is buffered.
	/// </summary>
	private async Task NotifyAsync(PrintJob job, string status, string message, string? characteristicId = null)
	{
		try
		{
			var notification = new PrintStatusNotification
			{
				jobId = job.JobId,
				jobContent = string.IsNullOrWhiteSpace(job.JobContent) ? null : job.JobContent,
				printerKey = job.Printer is null ? null : $"{job.Printer.Category}:{job.Printer.Host}:{job.Printer.Port}",
				status = status,
				attempt = job.AttemptCount,
				maxAttempts = job.MaxAttempts,
				nextRetryAt = job.NextAttemptAt,
				printerName = job.Printer?.Name,
				message = message,
				characteristicId = characteristicId,
			};

			var json = JsonSerializer.Serialize(notification, _jsonOptions);

			// 还有缓冲的旧消息时也排到队尾，保持先后顺序
			if (!_webReady || !_pendingWebMessages.IsEmpty)
			{
				Log.Information("[PrintQueue] Notify buffered (web not ready or older messages pending). job={JobId}, status={Status}, bufferedPending=unknown", job.JobId, status);
				_pendingWebMessages.Enqueue(json);
				// Starts a flush, which returns at once if the page is still not ready.
				_ = FlushPendingWebMessagesAsync();
				return;
			}

			await Microsoft.Maui.ApplicationModel.MainThread.InvokeOnMainThreadAsync(async () =>
			{
				try
				{
					var result = await _webView.PostMessageWithResultAsync(json);
					Log.Information("[PrintQueue] Notify sent to web. job={JobId}, status={Status}, result={Result}", job.JobId, status, result);
				}
				catch (Exception ex)
				{
					_webReady = false;
					_pendingWebMessages.Enqueue(json);
					Log.Warning(ex, "[PrintQueue] Notify web failed (buffered)");
				}
			});

			// Sends anything buffered while the direct post was in flight.
			_ = FlushPendingWebMessagesAsync();
		}
		catch (Exception ex)
		{
			// Errors are only logged, so a failed notification never fails a print job.
			Log.Debug(ex, "[PrintQueue] Build notification failed");
		}
	}

	/// <summary>
	/// Builds the item shape returned by ListTasksAsync. printerName falls back to the printer key,
	/// and name always carries the key.
	/// </summary>
	private object BuildPrintTaskDto(PrintJob job)
	{
		var printerKey = job.Printer is null ? "" : $"{job.Printer.Category}:{job.Printer.Host}:{job.Printer.Port}";
		
		return new
		{
			id = job.JobId,
			content = string.IsNullOrWhiteSpace(job.JobContent) ? null : job.JobContent,
			type = "maui.print.status",
			printerName = job.Printer?.Name ?? printerKey,
			name = printerKey,
			port = job.Printer?.Port?.ToString() ?? "",
			status = job.Status switch
			{
				PrintJobStatus.Queued => "queued",
				PrintJobStatus.Printing => "printing",
				PrintJobStatus.Retrying => "retrying",
				PrintJobStatus.Succeeded => "succeeded",
				PrintJobStatus.Failed => "failed",
				_ => job.Status.ToString().ToLowerInvariant()
			},
			attempt = job.AttemptCount,
			maxAttempts = job.MaxAttempts,
			nextRetryAt = job.NextAttemptAt,
			printerName2 = job.Printer?.Name ?? "",
			message = job.LastError ?? "",
		};
	}

	/// <summary>
	/// Unsubscribes from navigation, cancels the worker, disposes pooled printers, then disposes
	/// the semaphores. Each step swallows its own errors so later steps still run.
	/// </summary>
	public void Dispose()
	{
		try
		{
			_webView.Navigating -= OnWebViewNavigating;
			_webView.Navigated -= OnWebViewNavigated;
		}
		catch
		{
			// ignored
		}

		try { _cts.Cancel(); } catch
		{
			// ignored
		}
		try { _cts.Dispose(); } catch
		{
			// ignored
		}

		try
		{
			_poolLock.Wait();
			try
			{
				foreach (var printer in _printerPool.Values)
				{
					TryDisposePrinter(printer);
				}
				_printerPool.Clear();
			}
			finally
			{
				_poolLock.Release();
			}
		}
		catch
		{
			// ignored
		}

		try
		{
			_gate.Dispose();
			_signal.Dispose();
			_poolLock.Dispose();
		}
		catch
		{
			// ignored
		}
	}
}

/// <summary>
/// The JSON payload posted to the page for each status change. Its type field is fixed to the same
/// value the task list uses.
/// </summary>
public sealed class PrintStatusNotification
{
	public string type { get; set; } = "maui.print.status";
	public string jobId { get; set; } = string.Empty;
	public string? jobContent { get; set; }
	public string? printerKey { get; set; }
	public string status { get; set; } = string.Empty;
	public int attempt { get; set; }
	public int maxAttempts { get; set; }
	public DateTimeOffset? nextRetryAt { get; set; }
	public string? printerName { get; set; }
	public string? message { get; set; }
	public string? characteristicId { get; set; }
}
