/*
 * Reads TjMax and three optional flags from the arguments and initializes an IntelDTS reader with
 * the flags. It prints whether the CPU is Nehalem and its core count, then takes three readings a
 * second apart: each is a Refresh followed by the clock, per-core temperatures and, when present,
 * fan speed and VCore.
 */
using System;
using System.Threading;
using IntelDTSReader;

namespace DTSMonitor
{
    /// <summary>
    /// does what a COM caller of IntelDTS does
    /// usage: DTSMonitor TJMAX [INITBUSCLOCK REALTIMECLOCK USEPERFORMANCECOUNTER]
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            // Missing arguments fall back to 100 and false, but a malformed one makes int.Parse or
            // bool.Parse throw.
            int tjMax = args.Length > 0 ? int.Parse(args[0]) : 100;
            bool initBusClock = args.Length > 1 && bool.Parse(args[1]);
            bool realtimeClock = args.Length > 2 && bool.Parse(args[2]);
            bool usePerformanceCounter = args.Length > 3 && bool.Parse(args[3]);

            using (IntelDTS dts = new IntelDTS())
            {
                // On failure the exit code is 1 and LastError is printed, and the using block
                // still disposes the reader.
                if (!dts.Init(initBusClock, realtimeClock, usePerformanceCounter))
                {
                    Console.WriteLine(dts.LastError);
                    return 1;
                }

                Console.WriteLine("Nehalem: " + dts.Nehalem + ", cores: " + dts.GetCoreCount());

                for (int round = 0; round < 3; round++)
                {
                    // The pause is skipped before the first round, so the three rounds span about
                    // two seconds.
                    if (round > 0)
                    {
                        Thread.Sleep(1000);
                    }

                    dts.Refresh(tjMax);

                    Console.WriteLine("Clock: " + dts.CurrentClock + " MHz");

                    for (int i = 0; i < dts.CoreCount; i++)
                    {
                        Console.WriteLine("Core " + i + ": " + dts.GetTemperature(i) + " C");
                    }

                    if (dts.HardwareMonitor)
                    {
                        Console.WriteLine("Fan: " + dts.FanSpeed + " rpm, VCore: " + dts.VCore + " V");
                    }
                }
            }

            return 0;
        }
    }
}
