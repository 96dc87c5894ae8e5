using System;

namespace CoreRenvarexECR.Example
{
    /// <summary>
    /// A caller of InteroperableService:
    ///   ports                     lists the terminal's candidate COM ports
    ///   com PORT TYPE DATA        runs a transaction over COM (9600 baud, no parity, 8 data bits, 1 stop bit)
    ///   tcp IP PORT TYPE DATA     runs a transaction over TCP/IP
    /// Exits with the stage the transaction returned.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var service = new InteroperableService();
            if (args.Length == 1 && args[0] == "ports")
            {
                foreach (string port in service.GetQualcommPorts())
                    Console.WriteLine(port);
                return 0;
            }

            int stage;
            string response;
            if (args.Length == 4 && args[0] == "com")
            {
                stage = service.doCOMTransaction(int.Parse(args[1]), "9600", "None", 8, 1,
                    args[3], int.Parse(args[2]), service.ComputeSha256Hash(args[3]), out response);
            }
            else if (args.Length == 5 && args[0] == "tcp")
            {
                stage = service.doTCPIPTransaction(args[1], int.Parse(args[2]),
                    args[4], int.Parse(args[3]), service.ComputeSha256Hash(args[4]), out response);
            }
            else
            {
                Console.Error.WriteLine("usage: Example.exe ports | com PORT TYPE DATA | tcp IP PORT TYPE DATA");
                return -1;
            }

            Console.WriteLine("stage: " + stage);
            Console.WriteLine("response: " + response);
            if (stage != 0)
                Console.WriteLine("error: " + service.LastError);
            return stage;
        }
    }
}
