/*
 * Starts the correlation engine, runs until any key is pressed, then stops it.
 */
using System;

namespace SiemCorrelationEngine
{
    class Program
    {
        static void Main(string[] args)
        {
            SiemEngine siem = new SiemEngine();
            siem.Start();

            Console.ReadKey();

            siem.Stop();
        }
    }
}
