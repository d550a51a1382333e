/*
 * COM contract of the reader: Init with the three clock options, then Refresh with TjMax for each
 * reading, then the temperature, clock, fan and voltage getters.
 */
using System;
using System.Runtime.InteropServices;

namespace IntelDTSReader
{
    /// <summary>
    /// COM interface of IntelDTS
    /// </summary>
    [Guid("C0672E46-A5B2-40E4-A56C-90F8CFB82A61")]
    public interface IIntelDTSInterface
    {
        bool Init(bool initBusClock, bool realtimeClock, bool usePerformanceCounter);

        void DeInit();

        /// <summary>
        /// tjMax is passed with every reading, not fixed once at Init.
        /// </summary>
        void Refresh(int tjMax);

        int GetTemperature(int coreIndex);

        int CoreCount { get; }

        string LastError { get; }

        float CurrentClock { get; }

        bool Nehalem { get; }

        bool HardwareMonitor { get; }

        int FanSpeed { get; }

        float VCore { get; }

        float Test();

        int GetCoreCount();

        double InitMaxClock_RDTSC();

        double GetRealtimeClock_RDTSC();
    }
}
