using System.IO;
using System.Net;
using System.Net.Sockets;

namespace SkywarnIlnLogger;

/// <summary>
/// Mirrors the newer Windows Forms enum, for the calls below.
/// </summary>
internal enum HighDpiMode
{
    DpiUnaware,
    SystemAware,
    PerMonitor,
    PerMonitorV2,
    DpiUnawareGdiScaled
}

/// <summary>
/// The members of newer .NET and Windows Forms that the sources call and net48 (run under Mono)
/// lacks, each in the nearest form this framework allows.
/// </summary>
internal static class NetFrameworkCompat
{
    extension(Application)
    {
        /// <summary>
        /// net48 takes its DPI awareness from the manifest or app.config only, so this changes
        /// nothing and returns false, as the newer call does when the mode cannot be set.
        /// </summary>
        public static bool SetHighDpiMode(HighDpiMode mode) => false;
    }

    extension(TextBox box)
    {
        /// <summary>
        /// This TextBox draws no placeholder, so the hint is kept as the box's accessible
        /// description.
        /// </summary>
        public string PlaceholderText
        {
            get => box.AccessibleDescription ?? string.Empty;
            set => box.AccessibleDescription = value;
        }
    }

    extension(Socket socket)
    {
        /// <summary>
        /// Connects to a host name and port; the token is not observed.
        /// </summary>
        public Task ConnectAsync(string host, int port, CancellationToken cancellationToken) =>
            Task.Factory.FromAsync(socket.BeginConnect, socket.EndConnect, host, port, null);
    }

    extension(string)
    {
        /// <summary>
        /// Formats the interpolated text with the given provider.
        /// </summary>
        public static string Create(IFormatProvider provider, FormattableString text) => text.ToString(provider);
    }
}

/// <summary>
/// net48 has no SocketsHttpHandler. Its HttpClientHandler opens connections itself and offers no
/// connect hook, so ConnectCallback is kept but never called: connections use the framework's own
/// address choice and socket options.
/// </summary>
internal sealed class SocketsHttpHandler : HttpClientHandler
{
    public Func<SocketsHttpConnectionContext, CancellationToken, Task<Stream>>? ConnectCallback { get; set; }
}

internal sealed class SocketsHttpConnectionContext
{
    public SocketsHttpConnectionContext(DnsEndPoint dnsEndPoint) => DnsEndPoint = dnsEndPoint;

    public DnsEndPoint DnsEndPoint { get; }
}
