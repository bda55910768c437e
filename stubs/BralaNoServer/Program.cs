// Starts the stand-in of the BralaNo bonus service: BralaNoServer.exe <merchant key> [customers.json] [port]
using System;
using System.Threading;

namespace BralaNoServer
{
    static class Program
    {
        static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("BralaNoServer.exe <ключ> [customers.json] [порт]");
                return;
            }
            var data = args.Length > 1 ? BralaNoService.Load(args[1]) : null;
            var port = args.Length > 2 ? int.Parse(args[2]) : 8765;
            using (new BralaNoService(args[0], data, port, Console.Out))
            {
                Console.WriteLine($"BralaNo: http://127.0.0.1:{port}/");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
