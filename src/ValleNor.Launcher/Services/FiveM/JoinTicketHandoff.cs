using ValleNor.Launcher.Services.DaysGone;

namespace ValleNor.Launcher.Services.FiveM;

/// <summary>
/// Hands FiveM's ValleNor resource its join ticket on <c>http://127.0.0.1:47800/fivem/join-ticket</c>,
/// under the same rules as the dgmp handoff, whose server it reuses.
/// </summary>
public sealed class JoinTicketHandoff : IDisposable
{
    public const int Port = 47800;
    public const string Path = "/fivem/join-ticket";

    private readonly DgmpTicketHandoff _server;

    public JoinTicketHandoff(LoggingService logger)
    {
        _server = new DgmpTicketHandoff(logger, Port, Path);
    }

    public void Open(Func<CancellationToken, Task<string?>> issueTicket) => _server.Open(issueTicket);

    public void Close() => _server.Close();

    public void Dispose() => _server.Dispose();
}
