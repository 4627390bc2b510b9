// Stand-in for the driver's licence server, which these machines lack: an HTTP server on
// 127.0.0.1 that answers every licence check with a refusal (403). It never licenses.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace EvvoNia.AAT.Stubs
{
    public sealed class LicenseServerStandIn : IDisposable
    {
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);

        public LicenseServerStandIn()
        {
            _listener.Start();
            Task.Run(AcceptLoopAsync);
        }

        /// <summary>The address to configure as the driver's licence server.</summary>
        public string Address => "http://127.0.0.1:" + ((IPEndPoint)_listener.LocalEndpoint).Port + "/";

        /// <summary>The request line of every check received, such as "GET /license?driverId=x HTTP/1.1".</summary>
        public ConcurrentQueue<string> Requests { get; } = new ConcurrentQueue<string>();

        private async Task AcceptLoopAsync()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await _listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return;
                }

                _ = Task.Run(() => AnswerAsync(client));
            }
        }

        private async Task AnswerAsync(TcpClient client)
        {
            using (client)
            {
                try
                {
                    var stream = client.GetStream();
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    Requests.Enqueue(await reader.ReadLineAsync());
                    while (!string.IsNullOrEmpty(await reader.ReadLineAsync()))
                    {
                    }

                    var body = "refused";
                    var answer = Encoding.ASCII.GetBytes("HTTP/1.1 403 Forbidden\r\nContent-Type: text/plain\r\nContent-Length: "
                        + body.Length + "\r\nConnection: close\r\n\r\n" + body);
                    await stream.WriteAsync(answer, 0, answer.Length);
                }
                catch (Exception)
                {
                }
            }
        }

        public void Dispose() => _listener.Stop();
    }
}
