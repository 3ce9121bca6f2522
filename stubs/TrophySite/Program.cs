// Stand-in for the Trophy Hunter website: TrophySite PORT VERSION "NAME@SERVER~..." "TROPHY~..."
// serves until it is stopped.
using System;
using System.Threading;

namespace TrophySite
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Site site = new Site(int.Parse(args[0]), args[1], args[2].Split('~'), args[3].Split('~'));
            site.Start();
            Console.WriteLine("Trophy Hunter site stand-in on port {0}, version {1}", args[0], args[1]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
