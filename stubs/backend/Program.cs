using System;
using System.Threading;

namespace jalvitix.Backend
{
    public static class Program
    {
        /// <summary>Usage: Backend [port]; serves until stopped.</summary>
        public static void Main(string[] args)
        {
            using var server = new BackendServer(args.Length > 0 ? int.Parse(args[0]) : 8787);
            Console.WriteLine($"backend listening on {server.Url}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
