// Stand-in for the cloud storage service, which can't be had here: see CloudServer.cs.
using System;
using System.Threading;

namespace TALRORO.Stubs.CloudServer
{
    static class Program
    {
        /// <summary>
        /// mono CloudServer.exe --port N --root DIR
        /// </summary>
        static void Main(string[] args)
        {
            int port = 8089;
            string root = "cloudroot";
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port")
                    port = int.Parse(args[i + 1]);
                else if (args[i] == "--root")
                    root = args[i + 1];
            }
            CloudServer server = new CloudServer(port, root);
            server.Start();
            Console.WriteLine("Stand-in cloud service on http://127.0.0.1:" + port + "/, data in " + server.Root);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
