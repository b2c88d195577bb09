/*
 * Checks whether a device still answers by opening a TCP connection to a stored host and port,
 * sending a given payload and waiting for any reply. Check makes up to two attempts through
 * TestRealm, each after a one-second pause, and stops at the first success.
 */
using System;
using System.Net.Sockets;
using System.Threading.Tasks;
using static DeviceLib.Device;

namespace DeviceLib.Common
{
    public class KeepAliveDeviceChecker
    {
        private int thePort;
        private string theAddressOrName = string.Empty;

        public KeepAliveDeviceChecker(string anAddressOrName, int aPort)
        {
            this.theAddressOrName = anAddressOrName;
            this.thePort = aPort;

        }
        public bool Check(byte[] aData)
        {
            bool isvalid = true;
            // On success counter is set to 0, so the decrement makes it -1 and ends the loop; on
            // failure it drops to 1 for one last try, whose result is returned.
            int counter = 2;
            do
            {
                if (1 <= counter && counter <= 2)
                {
                    // we'll wait 1 sec and we try again.
                    Task.Delay(1000).Wait();

                    // we check the state of the device.
                    isvalid = this.TestRealm(aData);
                    if (isvalid)
                    {
                        // we stop the loop and get out!
                        counter = 0;
                    }
                }

                counter--;
            } while (counter > 0);

            return isvalid;

        }
        private bool TestRealm(byte[] aData)
        {
            bool isvalid = true;
            try
            {
                using TcpClient client = new TcpClient(this.theAddressOrName, this.thePort);
                client.ReceiveTimeout = 3000;
                NetworkStream stream = client.GetStream();

                stream.Write(aData, 0, aData.Length);
                Byte[] reply = new Byte[256];
                // The reply's content is ignored; a read of zero bytes still counts as an answer.
                stream.Read(reply, 0, reply.Length);
                stream.Close();
                client.Close();
            }
            catch (Exception)
            {
                // Any exception means no answer, for example a refused connection, the 3000 ms
                // receive timeout or a null payload.
                isvalid = false;
            }

            return isvalid;
        }
    }
}
