using System;
using System.Threading;

namespace ComInterfaceForLorbenor.Example
{
    /// <summary>
    /// Opens a port, writes a text, reads back what arrives, clears the input and closes.
    /// Usage: Example PORT TEXT
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            myconport port = new myconport();
            try
            {
                port.openPort(args[0], 9600, "1", 0, 8);
                port.Write(args[1]);
                // Wait at most two seconds for the input count to become non-zero and settle.
                int count = 0;
                for (int i = 0; i < 100; i++)
                {
                    Thread.Sleep(20);
                    int now = port.ByteNum();
                    if (now > 0 && now == count)
                        break;
                    count = now;
                }
                int n = 0;
                string read = port.Read(port.ByteNum(), ref n);
                Console.WriteLine("read: " + read + " (" + n + " bytes)");
                port.Clearcache("RX");
                port.Close();
                return 0;
            }
            catch (ApplicationException e)
            {
                Console.WriteLine(e.Message);
                return 1;
            }
        }
    }
}
