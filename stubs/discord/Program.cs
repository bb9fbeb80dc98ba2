// Stand-in for Discord's local IPC pipe for local runs and tests, not Discord.
// Usage: dotnet run --project stubs/discord [-- pipe-name]   (default: discord-ipc-0). Ctrl+C stops it.
using System.Runtime.InteropServices;
using ValleNor.DiscordStub;

var pipeName = args.Length > 0 ? args[0] : "discord-ipc-0";

using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) =>
{
	e.Cancel = true;
	stop.Cancel();
};

// `kill` (SIGTERM) stops it the same way, so the socket file is removed.
using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
{
	context.Cancel = true;
	stop.Cancel();
});

Console.WriteLine(OperatingSystem.IsWindows()
	? $"Discord IPC stub: pipe \\\\.\\pipe\\{pipeName}. Ctrl+C stops it."
	: $"Discord IPC stub: pipe '{pipeName}' (Unix socket {(Path.IsPathRooted(pipeName) ? pipeName : Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + pipeName))}). Ctrl+C stops it.");

try
{
	await DiscordIpcStub.ServeAsync(
		pipeName,
		activity => Console.WriteLine(activity is null ? "Activity cleared" : $"Activity: {activity}"),
		stop.Token);
}
catch (IOException ex)
{
	Console.Error.WriteLine($"Discord IPC stub: {ex.Message}");
	return 1;
}

Console.WriteLine("Discord IPC stub: stopped.");
return 0;
