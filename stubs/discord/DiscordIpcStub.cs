// Stand-in for Discord's local IPC pipe (discord-ipc-N) for local runs and tests. This is NOT Discord:
// it only speaks enough of the Rich Presence IPC protocol (handshake, SET_ACTIVITY, ping, close)
// for the launcher's DiscordPresence to connect and for tests to see which activity was sent.
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ValleNor.DiscordStub;

/// <summary>
/// Serves Discord's IPC protocol on a named pipe (on Linux/macOS .NET maps the name to a Unix domain
/// socket <c>$TMPDIR/CoreFxPipe_&lt;name&gt;</c>). Frame: [opcode int32 LE][length int32 LE][UTF-8 JSON].
/// One client at a time; after it disconnects the next one is accepted.
/// </summary>
public static class DiscordIpcStub
{
	public const int OpHandshake = 0;
	public const int OpFrame = 1;
	public const int OpClose = 2;
	public const int OpPing = 3;
	public const int OpPong = 4;
	public const int HeaderSize = 8;
	public const int MaxBody = 64 * 1024;

	private const string ReadyJson =
		"""{"cmd":"DISPATCH","evt":"READY","data":{"v":1,"user":{"id":"0","username":"stub"}},"nonce":null}""";

	private const string BadFrameJson = """{"code":4000,"message":"bad frame"}""";

	// Non-ASCII text (the launcher's "В лаунчере") stays readable instead of \uXXXX.
	private static readonly JsonSerializerOptions Json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

	/// <summary>
	/// Accepts clients on <paramref name="pipeName"/> one after another until <paramref name="cancellationToken"/>
	/// is cancelled; then returns without an exception. <paramref name="onActivity"/> gets the activity JSON of
	/// each SET_ACTIVITY, or null when the activity was cleared.
	/// </summary>
	public static async Task ServeAsync(string pipeName, Action<string?> onActivity, CancellationToken cancellationToken)
	{
		ArgumentException.ThrowIfNullOrEmpty(pipeName);
		ArgumentNullException.ThrowIfNull(onActivity);

		ThrowIfAlreadyServed(pipeName);

		// One server instance for the whole run, disconnected between clients: on Unix disposing it closes the
		// listening socket, and a client that reconnected quickly (already in its backlog) would get EPIPE.
		var server = CreateServer(pipeName);
		try
		{
			while (!cancellationToken.IsCancellationRequested)
			{
				try
				{
					await server.WaitForConnectionAsync(cancellationToken);
					await ServeClientAsync(server, onActivity, cancellationToken);
				}
				catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
				{
					return;
				}
				catch (IOException)
				{
					// The client went away mid-frame or while we were answering: wait for the next one.
				}

				try
				{
					server.Disconnect();
				}
				catch (Exception ex) when (ex is InvalidOperationException or ObjectDisposedException or IOException)
				{
					// The instance can't be reused: start over with a fresh one.
					await server.DisposeAsync();
					server = CreateServer(pipeName);
				}
			}
		}
		finally
		{
			await server.DisposeAsync();
		}
	}

	/// <summary>
	/// On Unix .NET silently replaces the socket file of a live server with the same name (and deletes it when
	/// it stops, orphaning the first one). Windows refuses a second instance (max 1); do the same here.
	/// </summary>
	private static void ThrowIfAlreadyServed(string pipeName)
	{
		if (OperatingSystem.IsWindows())
		{
			return;
		}

		using var probe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);
		try
		{
			probe.Connect(50);
		}
		catch (Exception ex) when (ex is TimeoutException or IOException)
		{
			return; // nobody listens (no socket file, or a stale one left by a killed process)
		}

		throw new IOException($"Pipe '{pipeName}' is already served by another process.");
	}

	private static NamedPipeServerStream CreateServer(string pipeName) =>
		new(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

	private static async Task ServeClientAsync(Stream pipe, Action<string?> onActivity, CancellationToken cancellationToken)
	{
		var header = new byte[HeaderSize];
		while (true)
		{
			if (!await ReadHeaderAsync(pipe, header, cancellationToken))
			{
				return; // the client disconnected between frames
			}

			var opcode = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(0, 4));
			var length = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4, 4));
			if (opcode is < OpHandshake or > OpPong || length is < 0 or > MaxBody)
			{
				await WriteFrameAsync(pipe, OpClose, Encoding.UTF8.GetBytes(BadFrameJson), cancellationToken);
				return;
			}

			var body = new byte[length];
			await pipe.ReadExactlyAsync(body, cancellationToken);

			switch (opcode)
			{
				case OpHandshake:
					await WriteFrameAsync(pipe, OpFrame, Encoding.UTF8.GetBytes(ReadyJson), cancellationToken);
					break;

				case OpFrame:
					var reply = HandleCommand(body, onActivity);
					if (reply is null)
					{
						await WriteFrameAsync(pipe, OpClose, Encoding.UTF8.GetBytes(BadFrameJson), cancellationToken);
						return;
					}

					await WriteFrameAsync(pipe, OpFrame, Encoding.UTF8.GetBytes(reply), cancellationToken);
					break;

				case OpPing:
					await WriteFrameAsync(pipe, OpPong, body, cancellationToken);
					break;

				case OpClose:
					return;

				default:
					// OpPong from the client: nothing to answer.
					break;
			}
		}
	}

	/// <summary>Reply JSON for an opcode-1 frame, or null when the body is not a JSON object.</summary>
	private static string? HandleCommand(byte[] body, Action<string?> onActivity)
	{
		JsonObject? message;
		try
		{
			message = JsonNode.Parse(body) as JsonObject;
		}
		catch (JsonException)
		{
			return null;
		}

		if (message is null)
		{
			return null;
		}

		var cmdNode = message["cmd"];
		var nonce = message["nonce"]?.DeepClone();
		var cmd = cmdNode is JsonValue cmdValue && cmdValue.TryGetValue<string>(out var text) ? text : null;

		if (cmd == "SET_ACTIVITY")
		{
			var activity = (message["args"] as JsonObject)?["activity"];
			onActivity(activity?.ToJsonString(Json));
			return new JsonObject
			{
				["cmd"] = "SET_ACTIVITY",
				["data"] = activity?.DeepClone(),
				["evt"] = null,
				["nonce"] = nonce,
			}.ToJsonString(Json);
		}

		return new JsonObject
		{
			["cmd"] = cmdNode?.DeepClone(),
			["data"] = new JsonObject(),
			["evt"] = null,
			["nonce"] = nonce,
		}.ToJsonString(Json);
	}

	/// <summary>False when the stream ended cleanly before the first header byte.</summary>
	private static async Task<bool> ReadHeaderAsync(Stream pipe, byte[] header, CancellationToken cancellationToken)
	{
		var read = await pipe.ReadAtLeastAsync(header, header.Length, throwOnEndOfStream: false, cancellationToken);
		if (read == 0)
		{
			return false;
		}

		if (read < header.Length)
		{
			throw new EndOfStreamException("The client disconnected in the middle of a frame header.");
		}

		return true;
	}

	private static async Task WriteFrameAsync(Stream pipe, int opcode, byte[] body, CancellationToken cancellationToken)
	{
		var frame = new byte[HeaderSize + body.Length];
		BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(0, 4), opcode);
		BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(4, 4), body.Length);
		body.CopyTo(frame, HeaderSize);
		await pipe.WriteAsync(frame, cancellationToken);
		await pipe.FlushAsync(cancellationToken);
	}
}
