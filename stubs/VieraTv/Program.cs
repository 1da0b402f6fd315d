// Stand-in for a Panasonic Viera TV: runs the Television on 127.0.0.1:55000 until stopped.
using System;
using System.Threading;

namespace VieraTv
{
    static class Program
    {
        static void Main()
        {
            new Television().Start();
            Console.WriteLine("Viera TV stand-in on 127.0.0.1:55000; Ctrl+C stops it");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
