/*
 * Tests the presence client against DiscordIpcStub, which listens on discord-ipc-0 and passes each
 * activity it receives into a queue, and the header check in DiscordIpcProtocol. Presence updates
 * reach the pipe from a background task, so each step polls with Shared.EventuallyAsync.
 */
using System.Collections.Concurrent;
using ValleNor.DiscordStub;
using ValleNor.Launcher.Services.Discord;

namespace ValleNor.Launcher.Tests;

public sealed class DiscordTests
{
    [Fact]
    public async Task PresenceShowsLauncherThenPlayingThenClears()
    {
        var activities = new ConcurrentQueue<string?>();
        using var stop = new CancellationTokenSource();
        var stub = DiscordIpcStub.ServeAsync("discord-ipc-0", activities.Enqueue, stop.Token);
        using var presence = new DiscordPresence("1234567890", Shared.Logger);

        presence.ShowLauncher();
        Assert.True(await Shared.EventuallyAsync(() => activities.LastOrDefault()?.Contains("В лаунчере") == true));
        presence.ShowPlaying();
        Assert.True(await Shared.EventuallyAsync(() => activities.LastOrDefault()?.Contains("Играет в ValleNor") == true));
        presence.Enabled = false;
        // A count above two means both earlier activities arrived before the final null that
        // disabling is expected to send.
        Assert.True(await Shared.EventuallyAsync(() => activities.Count > 2 && activities.Last() is null));

        stop.Cancel();
        await stub;
    }

    [Theory]
    [InlineData(5, 10)]
    [InlineData(-1, 10)]
    [InlineData(1, DiscordIpcProtocol.MaxBody + 1)]
    [InlineData(1, -1)]
    public void HeaderWithUnknownOpcodeOrBadLengthIsRefused(int opcode, int length)
    {
        // Only the header of a real frame is kept, and the int at offset 4 is then overwritten
        // with the length. The cases are opcodes 5 and -1, MaxBody + 1, and a negative length.
        var header = DiscordIpcProtocol.EncodeFrame(opcode, "")[..DiscordIpcProtocol.HeaderSize];
        BitConverter.TryWriteBytes(header.AsSpan(4), length);

        Assert.False(DiscordIpcProtocol.TryReadHeader(header, out _, out _));
    }
}
