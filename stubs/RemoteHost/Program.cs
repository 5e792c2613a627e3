// Stand-in for the gateway and the remote host that the viewer connects to (README, "Stand-ins").
// Pending: it speaks no protocol yet.
using System;

namespace RemoteHost
{
	static class Program
	{
		static int Main(string[] args)
		{
			Console.Error.WriteLine("RemoteHost: pending");
			return 1;
		}
	}
}
