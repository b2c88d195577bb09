/*
 * Runs one receiver stand-in on loopback and prints what it receives:
 *   Receivers manitou|sbn|vdm|syslog <port>
 */
using System;
using ReceiverStub;

// Starts the chosen receiver, prints each message it gets, and stops on Enter.
string aKind = args.Length > 0 ? args[0].ToLowerInvariant() : "manitou";
int aPort = args.Length > 1 ? int.Parse(args[1]) : 0;
IDisposable aReceiver;
if (aKind == "syslog")
{
    var aSyslog = new SyslogReceiver(aPort);
    aSyslog.MessageReceived += Console.WriteLine;
    Console.WriteLine("syslog receiver on {0}:{1}", aSyslog.Address, aSyslog.Port);
    aReceiver = aSyslog;
}
else
{
    var anXml = new XmlReceiver(aPort, aKind == "manitou");
    anXml.MessageReceived += d => Console.WriteLine(d.ToString());
    Console.WriteLine("{0} receiver on {1}:{2}", aKind, anXml.Address, anXml.Port);
    aReceiver = anXml;
}
Console.WriteLine("Press Enter to stop.");
Console.ReadLine();
aReceiver.Dispose();
