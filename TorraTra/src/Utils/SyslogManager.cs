/*
 * Sends one syslog message (facility user, severity notice) to a receiver, formatted as RFC 5424
 * ("5424") or RFC 3164 (any other format), over UDP or TCP ("tcp", octet-counted framing).
 */
using System;
using System.Net.Sockets;
using System.Text;

namespace TorraTra.Utils
{
    public static class SyslogManager
    {
        private const int PRIORITY = 1 * 8 + 5;

        public static void SendMessage(string aHostName, string anAppName, string aProcId, string aMessage, string aTime, string aMsgId,
            string anAddress, int aPort, string aFormat, string aProtocol)
        {
            string aText = aFormat == "5424"
                ? string.Format("<{0}>1 {1:yyyy-MM-ddTHH:mm:ss.fffzzz} {2} {3} {4} {5} - {6} {7}", PRIORITY, DateTimeOffset.Now, Field(aHostName), Field(anAppName), Field(aProcId), Field(aMsgId), aTime, aMessage)
                : string.Format("<{0}>{1:MMM dd HH:mm:ss} {2} {3}[{4}]: {5} {6}", PRIORITY, DateTime.Now, Field(aHostName), Field(anAppName), aProcId, aTime, aMessage);
            byte[] aData = Encoding.UTF8.GetBytes(aText);
            if (string.Equals(aProtocol, "tcp", StringComparison.OrdinalIgnoreCase))
            {
                using TcpClient aClient = new TcpClient(anAddress, aPort);
                byte[] aFrame = Encoding.ASCII.GetBytes(aData.Length + " ");
                aClient.GetStream().Write(aFrame, 0, aFrame.Length);
                aClient.GetStream().Write(aData, 0, aData.Length);
            }
            else
            {
                using UdpClient aClient = new UdpClient();
                aClient.Send(aData, aData.Length, anAddress, aPort);
            }
        }

        /// <summary>
        /// Syslog header fields hold no spaces; an empty one is written as "-".
        /// </summary>
        private static string Field(string aValue)
        {
            return string.IsNullOrEmpty(aValue) ? "-" : aValue.Replace(' ', '_');
        }
    }
}
