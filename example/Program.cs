using System;
using System.Text;
using System.Threading;
using Ftdi;

namespace Example
{
    /// <summary>
    /// Opens the device that a serial number or an index (a number) names, writes the text to it,
    /// prints what DataReiceved brings back and closes the device.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Usage: mono Example.exe <serial number | index> <text>");
                return 2;
            }

            byte[] text = Encoding.UTF8.GetBytes(args[1]);
            int receivedCount = 0;
            ManualResetEvent allReceived = new ManualResetEvent(false);
            FtdiDevice device = new FtdiDevice();
            // Runs on the reader thread of the device.
            device.DataReiceved += e =>
            {
                if (e.reicevedData.Length > 0)
                {
                    Console.WriteLine("Received: " + Encoding.UTF8.GetString(e.reicevedData));
                    receivedCount += e.reicevedData.Length;
                }
                if (receivedCount >= text.Length)
                {
                    allReceived.Set();
                }
            };

            int index;
            if (int.TryParse(args[0], out index))
            {
                device.Open(index);
            }
            else
            {
                device.Open(args[0]);
            }
            device.Write(text);
            bool received = allReceived.WaitOne(5000);
            device.Close();

            if (!received)
            {
                Console.Error.WriteLine("Not all of the text came back within 5 s");
                return 1;
            }
            return 0;
        }
    }
}
