// Stand-in for the gateway and the remote host that the viewer connects to (README, "Stand-ins").
// It listens on 127.0.0.1, speaks the project's own protocol with 004's classes and prints what it
// receives and sends.
using System;
using System.Threading;

namespace RemoteHost
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: RemoteHost <settings file>");
                return 2;
            }
            var server = new HostServer(HostSettings.Load(args[0]));
            server.Start();
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
