// Stand-in for the way out to the fixed outside hosts: an HTTP CONNECT proxy on localhost that pipes
// every tunnel to the stand-in's own HTTPS port, whatever host was asked for.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace StandIn
{
    public static class Tunnel
    {
        public static void Start(int port, int target)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync();
                    _ = Task.Run(() => Pipe(client, target));
                }
            });
        }

        private static async Task Pipe(TcpClient client, int target)
        {
            using (client)
            {
                var stream = client.GetStream();
                var head = new StringBuilder();
                var buffer = new byte[1];
                while (!head.ToString().EndsWith("\r\n\r\n") && await stream.ReadAsync(buffer, 0, 1) == 1)
                    head.Append((char)buffer[0]);

                var request = head.ToString();
                Console.WriteLine($"tunnel: {request.Split('\r')[0]}");
                if (!request.StartsWith("CONNECT ", StringComparison.OrdinalIgnoreCase))
                {
                    await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 405 Method Not Allowed\r\nContent-Length: 0\r\n\r\n"));
                    return;
                }

                using var server = new TcpClient();
                // Every tunnel goes to the loopback target port whatever host the CONNECT line
                // names, unlike an HTTP proxy, which connects to the host it names.
                await server.ConnectAsync(IPAddress.Loopback, target);
                await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n"));
                var upstream = server.GetStream();
                await Task.WhenAny(stream.CopyToAsync(upstream), upstream.CopyToAsync(stream));
            }
        }
    }
}
