using System.Net;

namespace ValleNor.Launcher.Services.DaysGone
{
    public sealed partial class DgmpTicketHandoff : IDisposable
    {
        public const int Port = 47801;

        public const string Path = "/dgmp/join-ticket";

        /// <summary>
        /// Shortest time allowed between two tickets; a request that comes sooner gets 429.
        /// </summary>
        private static readonly TimeSpan MinGap = TimeSpan.FromSeconds(2.0);

        private readonly LoggingService _logger;

        private HttpListener? _listener;

        private Func<CancellationToken, Task<string?>>? _issueTicket;

        private readonly object _gate = new object();

        private DateTime _lastIssueUtc = DateTime.MinValue;

        public DgmpTicketHandoff(LoggingService logger)
        {
            _logger = logger;
        }

        public static DgmpHandoffResponse Decide(string method, string path, string? origin, string expectedPath = Path)
        {
            if (path != expectedPath || method != "GET")
            {
                return DgmpHandoffResponse.NotFound;
            }

            if (!string.IsNullOrEmpty(origin))
            {
                return DgmpHandoffResponse.Forbidden;
            }

            return DgmpHandoffResponse.Ticket;
        }

        public void Open(Func<CancellationToken, Task<string?>> issueTicket)
        {
            lock (_gate)
            {
                _issueTicket = issueTicket;
                // Already listening: the new callback serves the next request without a restart.
                if (_listener != null)
                {
                    return;
                }

                HttpListener listener = new HttpListener();
                listener.Prefixes.Add($"http://127.0.0.1:{_port}/");
                listener.Start();
                _listener = listener;
                Task.Run(() => ServeAsync(listener));
            }
        }

        public void Close()
        {
            lock (_gate)
            {
                StopLocked();
            }
        }

        private async Task ServeAsync(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException || ex is InvalidOperationException)
                {
                    // Close or a listener failure ends the loop.
                    break;
                }

                _ = HandleAsync(context);
            }
        }

        private void StopLocked()
        {
            // A request that reads the callback after this point finds none and answers 503.
            _issueTicket = null;
            HttpListener? listener = _listener;
            _listener = null;
            try
            {
                // Closing the listener makes the pending GetContextAsync throw, which ends
                // ServeAsync.
                listener?.Close();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        public void Dispose()
        {
            Close();
        }
    }
}
