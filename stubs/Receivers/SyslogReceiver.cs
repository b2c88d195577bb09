/*
 * Stand-in for the syslog collector an S24 centre reads: a UDP listener on loopback at the port
 * the caller gives (0 picks a free one) that keeps every message it gets in Received.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace ReceiverStub
{
    public class SyslogReceiver : IDisposable
    {
        private readonly UdpClient theClient;

        public SyslogReceiver(int aPort = 0)
        {
            theClient = new UdpClient(new IPEndPoint(IPAddress.Loopback, aPort));
            Task.Run(ReceiveLoop);
        }

        public string Address => IPAddress.Loopback.ToString();
        public int Port => ((IPEndPoint)theClient.Client.LocalEndPoint).Port;
        public ConcurrentQueue<string> Received { get; } = new ConcurrentQueue<string>();
        public event Action<string> MessageReceived;

        private async Task ReceiveLoop()
        {
            try
            {
                while (true)
                {
                    UdpReceiveResult aResult = await theClient.ReceiveAsync();
                    string aMessage = Encoding.UTF8.GetString(aResult.Buffer);
                    Received.Enqueue(aMessage);
                    MessageReceived?.Invoke(aMessage);
                }
            }
            catch (Exception) { }
        }

        public void Dispose()
        {
            theClient.Dispose();
        }
    }
}
