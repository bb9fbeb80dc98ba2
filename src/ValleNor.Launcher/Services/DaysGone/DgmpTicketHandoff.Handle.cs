using System.Net;
using System.Text;

namespace ValleNor.Launcher.Services.DaysGone;

/// <summary>What the handoff answers a local request with.</summary>
public enum DgmpHandoffResponse
{
    NotFound,
    Forbidden,
    Ticket,
}

public sealed partial class DgmpTicketHandoff
{
    private static readonly TimeSpan IssueTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Defaults for the launch-service handoff. The three-argument constructor overrides them after
    /// the field initialisers have run.
    /// </summary>
    private readonly int _port = Port;
    private readonly string _path = Path;

    /// <summary>The same server on another port and path (the FiveM handoff).</summary>
    public DgmpTicketHandoff(LoggingService logger, int port, string path)
        : this(logger)
    {
        _port = port;
        _path = path;
    }

    /// <summary>
    /// Answers by <see cref="Decide"/>: the ticket as a plain-text body, at most one per <see cref="MinGap"/>
    /// (429 inside it), and 503 when the site issued none.
    /// </summary>
    private async Task HandleAsync(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            var request = context.Request;
            // Any request that carries an Origin header is answered 403, and a wrong path or a
            // non-GET request is answered 404.
            var decision = Decide(request.HttpMethod, request.Url?.AbsolutePath ?? string.Empty, request.Headers["Origin"], _path);
            if (decision != DgmpHandoffResponse.Ticket)
            {
                response.StatusCode = decision == DgmpHandoffResponse.NotFound ? 404 : 403;
                return;
            }

            Func<CancellationToken, Task<string?>>? issueTicket;
            // _issueTicket is read under the same lock that Close uses, so a request racing Close
            // sees null and gets 503. The time stamp is taken before issuing, so a failed issue
            // still counts toward MinGap.
            lock (_gate)
            {
                issueTicket = _issueTicket;
                var now = DateTime.UtcNow;
                if (now - _lastIssueUtc < MinGap)
                {
                    response.StatusCode = 429;
                    return;
                }

                _lastIssueUtc = now;
            }

            using var timeout = new CancellationTokenSource(IssueTimeout);
            // The 15-second timeout cancels the issue call. The catch below turns that into a 503.
            var ticket = issueTicket is null ? null : await issueTicket(timeout.Token);
            if (ticket is null)
            {
                _logger.Warning($"Join ticket handoff on port {_port}: no ticket could be issued.");
                response.StatusCode = 503;
                return;
            }

            var body = Encoding.UTF8.GetBytes(ticket);
            response.ContentType = "text/plain; charset=utf-8";
            // The length is set before writing so the body is sent with a fixed Content-Length.
            response.ContentLength64 = body.Length;
            await response.OutputStream.WriteAsync(body);
            _logger.Info($"Join ticket handed to the game on port {_port}.");
        }
        catch (Exception ex) when (ex is HttpListenerException or IOException or ObjectDisposedException or OperationCanceledException)
        {
            _logger.Warning($"Join ticket handoff on port {_port} failed: {ex.Message}");
            if (ex is OperationCanceledException)
            {
                // Only the issue call takes a token: the site gave no ticket in time.
                response.StatusCode = 503;
            }
        }
        finally
        {
            try
            {
                response.Close();
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException)
            {
                // The game hung up first; there is nobody left to answer.
            }
        }
    }
}
