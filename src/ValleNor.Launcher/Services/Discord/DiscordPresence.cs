/*
 * Keeps a Discord Rich Presence status in step with the launcher from a background loop that the
 * constructor starts. Show and the Enabled setter record the wanted state under a lock, set a
 * changed flag and release a semaphore. The loop wakes on that signal or after RetryDelay, takes a
 * snapshot, and sends SET_ACTIVITY only when the flag was set. Connecting tries pipes 0 to 9 with
 * a handshake. On I/O, timeout or invalid-operation failures the loop drops the pipe and retries
 * after RetryDelay.
 */
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

namespace ValleNor.Launcher.Services.Discord;

/// <summary>
/// Статус «Играет в ValleNor» в Discord через Rich Presence.
///
/// Соединение через обычный pipe \\.\pipe\discord-ipc-0..9.
///
/// Если Discord не запущен или соединение оборвалось, новая попытка подключения —
/// раз в <see cref="RetryDelay"/>, без ошибки на весь лаунчер.
/// </summary>
public sealed class DiscordPresence : IDisposable
{
	private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(15);
	private static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(5);

	private readonly string _applicationId;
	private readonly LoggingService _logger;
	private readonly CancellationTokenSource _stop = new();
	/// <summary>
	/// Starts at zero. Several releases before a wait only cause extra wakeups, because the changed
	/// flag decides whether anything is sent.
	/// </summary>
	private readonly SemaphoreSlim _wake = new(0);
	private readonly object _sync = new();
	/// <summary>
	/// Null until ShowLauncher or ShowPlaying runs. Sending null leaves "activity" out of args,
	/// which clears the status.
	/// </summary>
	private DiscordActivity _wanted;
	private bool _enabled = true;
	private bool _changed;

	public DiscordPresence(string applicationId, LoggingService logger)
	{
		_applicationId = applicationId.Trim();
		_logger = logger;
		// With an empty ID no loop starts, so Show and Enabled only update fields and nothing is
		// ever sent.
		if (_applicationId.Length == 0)
		{
			_logger.Info("Discord presence is off: no application ID.");
			return;
		}

		_ = Task.Run(() => RunAsync(_stop.Token));
	}

	/// <summary>При сбросе сразу убирает статус, а не через <see cref="RetryDelay"/>.</summary>
	public bool Enabled
	{
		get
		{
			lock (_sync)
			{
				return _enabled;
			}
		}

		set
		{
			lock (_sync)
			{
				if (_enabled == value)
				{
					return;
				}

				_enabled = value;
				_changed = true;
			}

			// Released outside the lock. It wakes the loop so that disabling clears the status at
			// once.
			_wake.Release();
		}
	}

	public void ShowLauncher() => Show(new DiscordActivity("В лаунчере", "ValleNor", null, "logo", "ValleNor"));

	public void ShowPlaying() => Show(new DiscordActivity(
		"Играет в ValleNor", "На сервере", DateTimeOffset.UtcNow, "logo", "ValleNor"));

	private void Show(DiscordActivity activity)
	{
		lock (_sync)
		{
			_wanted = activity;
			_changed = true;
		}

		_wake.Release();
	}

	public void Dispose()
	{
		// Cancelling ends the loop, which disposes the pipe itself on the way out.
		_stop.Cancel();
		_stop.Dispose();
	}

	private async Task RunAsync(CancellationToken cancellationToken)
	{
		NamedPipeClientStream pipe = null;
		while (!cancellationToken.IsCancellationRequested)
		{
			try
			{
				if (pipe is null)
				{
					pipe = await ConnectAsync(cancellationToken);
					if (pipe is null)
					{
						await Task.Delay(RetryDelay, cancellationToken);
						continue;
					}

					lock (_sync)
					{
						// Соединение новое — Discord про нас ничего не помнит.
						_changed = true;
					}
				}

				DiscordActivity activity;
				bool changed;
				lock (_sync)
				{
					// When disabled, null is sent, and SetActivity turns that into args holding
					// only the pid.
					activity = _enabled ? _wanted : null;
					changed = _changed;
					_changed = false;
				}

				if (changed)
				{
					await SetActivityAsync(pipe, activity, cancellationToken);
				}

				// Returns on a signal or after RetryDelay. If it timed out with nothing changed,
				// the next pass sends nothing.
				await _wake.WaitAsync(RetryDelay, cancellationToken);
			}
			catch (OperationCanceledException)
			{
				break;
			}
			catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException or TimeoutException)
			{
				_logger.Info("Discord presence: connection lost (" + ex.Message + ").");
				// The next pass reconnects and, because the connection is new, sends the current
				// status again.
				pipe?.Dispose();
				pipe = null;
				try
				{
					await Task.Delay(RetryDelay, cancellationToken);
				}
				catch (OperationCanceledException)
				{
					break;
				}
			}
		}

		pipe?.Dispose();
	}

	private async Task<NamedPipeClientStream> ConnectAsync(CancellationToken cancellationToken)
	{
		for (var number = 0; number < 10; number++)
		{
			var pipe = new NamedPipeClientStream(
				".", $"discord-ipc-{number}", PipeDirection.InOut, PipeOptions.Asynchronous);
			try
			{
				// Waits 250 ms per pipe, so a full scan with Discord absent takes about 2.5
				// seconds before the RetryDelay wait.
				await pipe.ConnectAsync(250, cancellationToken);
				await WriteAsync(pipe, DiscordIpcProtocol.OpHandshake,
					DiscordIpcProtocol.Handshake(_applicationId), cancellationToken);
				await ReadReplyAsync(pipe, cancellationToken);
				_logger.Info($"Discord presence connected (pipe {number}).");
				return pipe;
			}
			catch (Exception ex) when (ex is TimeoutException or IOException or InvalidOperationException or OperationCanceledException)
			{
				pipe.Dispose();
			}
		}

		return null;
	}

	private async Task SetActivityAsync(Stream pipe, DiscordActivity activity, CancellationToken cancellationToken)
	{
		// A fresh nonce for each request; the pid is the launcher's own process.
		var json = DiscordIpcProtocol.SetActivity(Environment.ProcessId, activity, Guid.NewGuid());
		await WriteAsync(pipe, DiscordIpcProtocol.OpFrame, json, cancellationToken);
		await ReadReplyAsync(pipe, cancellationToken);
	}

	private static async Task WriteAsync(Stream pipe, int opcode, string json, CancellationToken cancellationToken)
	{
		var frame = DiscordIpcProtocol.EncodeFrame(opcode, json);
		await pipe.WriteAsync(frame, cancellationToken);
		await pipe.FlushAsync(cancellationToken);
	}

	/// <summary>Discord на кадр отвечает всегда; ответ читаем, чтобы не забивать канал.</summary>
	private static async Task ReadReplyAsync(Stream pipe, CancellationToken cancellationToken)
	{
		// The linked source keeps an outer cancel as OperationCanceledException, so only the
		// 5-second expiry becomes TimeoutException.
		using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
		timeout.CancelAfter(ReplyTimeout);
		try
		{
			var header = new byte[DiscordIpcProtocol.HeaderSize];
			await pipe.ReadExactlyAsync(header, timeout.Token);
			// A bad header or a close opcode ends the connection through an IOException, which
			// RunAsync handles.
			if (!DiscordIpcProtocol.TryReadHeader(header, out var opcode, out var length) ||
				opcode == DiscordIpcProtocol.OpClose)
			{
				throw new IOException("Discord closed the connection.");
			}

			// The body is read and discarded. Its length is capped at MaxBody by TryReadHeader.
			await pipe.ReadExactlyAsync(new byte[length], timeout.Token);
		}
		catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
		{
			throw new TimeoutException("Discord did not answer.");
		}
		catch (EndOfStreamException)
		{
			throw new IOException("Discord closed the connection.");
		}
	}
}
