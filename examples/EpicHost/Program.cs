using System;
using System.IO;
using Epic.Common.CreditCardSupport.Devices.XML;

namespace EpicHost
{
    // Plays Epic's part: gets the XML device from its DLL, initializes it, runs one transaction and prints both responses.
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.Error.WriteLine("usage: EpicHost.exe <device dll> <device class> <InitializeRequest xml file> <TransactionRequest xml file>");
                return 2;
            }
            IEpicXMLDevice device = XMLDeviceFactory.GetDevice(args[0], args[1]);
            Console.WriteLine(device.InitializeAsync(File.ReadAllText(args[2])).Result);
            Console.WriteLine(device.ProcessTransactionAsync(File.ReadAllText(args[3])).Result);
            return 0;
        }
    }
}
