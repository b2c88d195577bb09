/*
 * Stand-in for a Manitou, SBN or VDM alarm receiving centre. It listens on loopback at the port
 * the caller gives (0 picks a free one), reads each XML message a server sends, keeps it in
 * Received, and answers every message with an XML acknowledgement. Manitou frames both ways
 * between STX (0x02) and ETX (0x03); SBN and VDM send the bare document.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

namespace ReceiverStub
{
    public class XmlReceiver : IDisposable
    {
        private const byte STX = 0x02;
        private const byte ETX = 0x03;
        private readonly TcpListener theListener;
        private readonly bool theFramed;

        public XmlReceiver(int aPort, bool aFramed)
        {
            theFramed = aFramed;
            theListener = new TcpListener(IPAddress.Loopback, aPort);
            theListener.Start();
            Task.Run(AcceptLoop);
        }

        public static XmlReceiver Manitou(int aPort = 0) => new XmlReceiver(aPort, true);
        public static XmlReceiver SBN(int aPort = 0) => new XmlReceiver(aPort, false);
        public static XmlReceiver VDM(int aPort = 0) => new XmlReceiver(aPort, false);

        public string Address => IPAddress.Loopback.ToString();
        public int Port => ((IPEndPoint)theListener.LocalEndpoint).Port;
        public ConcurrentQueue<XDocument> Received { get; } = new ConcurrentQueue<XDocument>();
        public event Action<XDocument> MessageReceived;

        /// <summary>
        /// Received messages whose root element has the given local name, e.g. "Packet".
        /// </summary>
        public List<XDocument> Messages(string aRootName) => Received.Where(d => d.Root.Name.LocalName == aRootName).ToList();

        private async Task AcceptLoop()
        {
            try
            {
                while (true)
                {
                    TcpClient aClient = await theListener.AcceptTcpClientAsync();
                    _ = Task.Run(() => Serve(aClient));
                }
            }
            catch (Exception) { }
        }

        private async Task Serve(TcpClient aClient)
        {
            using (aClient)
            {
                NetworkStream aStream = aClient.GetStream();
                var aPending = new MemoryStream();
                var aBuffer = new byte[65536];
                try
                {
                    int aCount;
                    while ((aCount = await aStream.ReadAsync(aBuffer, 0, aBuffer.Length)) > 0)
                    {
                        aPending.Write(aBuffer, 0, aCount);
                        XDocument aDocument = TakeMessage(aPending);
                        if (aDocument == null)
                            continue;
                        Received.Enqueue(aDocument);
                        MessageReceived?.Invoke(aDocument);
                        byte[] anAck = Encoding.ASCII.GetBytes("<ack/>");
                        if (theFramed)
                            anAck = new[] { STX }.Concat(anAck).Concat(new[] { ETX }).ToArray();
                        await aStream.WriteAsync(anAck, 0, anAck.Length);
                    }
                }
                catch (IOException) { }
            }
        }

        /// <summary>
        /// Returns the document held in the bytes read so far and clears them, or null while the
        /// message is still incomplete.
        /// </summary>
        private XDocument TakeMessage(MemoryStream aPending)
        {
            byte[] aBytes = aPending.ToArray();
            if (theFramed)
            {
                if (aBytes[aBytes.Length - 1] != ETX)
                    return null;
                aBytes = aBytes.Skip(1).Take(aBytes.Length - 2).ToArray();
            }
            try
            {
                XDocument aDocument = XDocument.Parse(Encoding.UTF8.GetString(aBytes).TrimStart('\uFEFF'));
                aPending.SetLength(0);
                return aDocument;
            }
            catch (XmlException)
            {
                return null;
            }
        }

        public void Dispose()
        {
            theListener.Stop();
        }
    }
}
