/*
 * Builds a new HttpClient per call, and the caller owns its disposal. Every connection it opens is
 * an IPv4 TCP socket with Nagle's algorithm off. A custom ConnectCallback connects to the
 * request's host name and port and hands the socket to the handler as a NetworkStream.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;

namespace SkywarnIlnLogger.Utilities;

internal static class HttpClientFactory
{
    public static HttpClient Create()
    {
        var socketsHandler = new SocketsHttpHandler
        {
            ConnectCallback = async (context, cancellationToken) =>
            {
                // InterNetwork restricts the socket to IPv4, so a host reachable only over IPv6
                // fails to connect.
                var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                socket.NoDelay = true;
                try
                {
                    await socket.ConnectAsync(context.DnsEndPoint.Host, context.DnsEndPoint.Port, cancellationToken);
                    // ownsSocket: true makes disposing the stream close the socket.
                    return new NetworkStream(socket, ownsSocket: true);
                }
                catch
                {
                    // On connect failure or cancellation the socket is released before the
                    // exception propagates.
                    socket.Dispose();
                    throw;
                }
            }
        };
        return new HttpClient(socketsHandler);
    }
}
