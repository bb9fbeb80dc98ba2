using System.Buffers.Binary;
using System.Text;
using System.Text.Json.Nodes;

namespace ValleNor.Launcher.Services.Discord;

/// <summary>
/// Сообщения протокола Rich Presence по IPC Discord.
///
/// Кадр: [opcode int32 LE][length int32 LE][JSON, длина length]. Соединение — обычный
/// pipe \\.\pipe\discord-ipc-0..9. Рукопожатие: opcode 0 {"v":1,"client_id":"&lt;id&gt;"},
/// в ответ READY. Дальше opcode 1: {"cmd":"SET_ACTIVITY","args":{"pid":..,"activity":{..}},"nonce":".."}.
///
/// Класс не знает про pipe.
/// </summary>
public static class DiscordIpcProtocol
{
	public const int OpHandshake = 0;
	public const int OpFrame = 1;
	public const int OpClose = 2;
	public const int HeaderSize = 8;

	/// <summary>Наибольшая допустимая длина тела кадра.</summary>
	public const int MaxBody = 64 * 1024;

	/// <summary>opcode и затем JSON; длина — байты UTF-8, не символы.</summary>
	public static byte[] EncodeFrame(int opcode, string json)
	{
		var body = Encoding.UTF8.GetBytes(json);
		var frame = new byte[HeaderSize + body.Length];
		BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(0, 4), opcode);
		BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(4, 4), body.Length);
		body.CopyTo(frame, HeaderSize);
		return frame;
	}

	/// <summary>Удачно, когда opcode из протокола и в длине нет мусора.</summary>
	public static bool TryReadHeader(ReadOnlySpan<byte> header, out int opcode, out int length)
	{
		opcode = BinaryPrimitives.ReadInt32LittleEndian(header[..4]);
		length = BinaryPrimitives.ReadInt32LittleEndian(header[4..8]);
		return opcode is >= OpHandshake and <= 4 && length is >= 0 and <= MaxBody;
	}

	public static string Handshake(string applicationId) =>
		new JsonObject
		{
			["v"] = 1,
			["client_id"] = applicationId,
		}.ToJsonString();

	public static string SetActivity(int processId, DiscordActivity activity, Guid nonce)
	{
		var args = new JsonObject { ["pid"] = processId };
		if (activity is not null)
		{
			args["activity"] = ToJson(activity);
		}

		return new JsonObject
		{
			["cmd"] = "SET_ACTIVITY",
			["args"] = args,
			["nonce"] = nonce.ToString(),
		}.ToJsonString();
	}

	private static JsonObject ToJson(DiscordActivity activity)
	{
		var result = new JsonObject
		{
			["details"] = activity.Details,
			["state"] = activity.State,
		};
		if (activity.StartedAt is { } started)
		{
			result["timestamps"] = new JsonObject { ["start"] = started.ToUnixTimeSeconds() };
		}

		if (!string.IsNullOrEmpty(activity.LargeImage))
		{
			result["assets"] = new JsonObject
			{
				["large_image"] = activity.LargeImage,
				["large_text"] = activity.LargeImageText,
			};
		}

		return result;
	}
}
