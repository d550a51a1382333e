/*
 * xUnit tests that run IntelDTS against a device text read by Ols. Each test writes a device
 * description through the Init helper, then calls Refresh and checks clocks, temperatures, fan
 * speed and VCore against numbers worked out from that text. The Nehalem constant is the base
 * device, varied by Replace or by appended msr lines.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)] //OLS_DEVICE is one for the whole process

namespace IntelDTSReader.Tests
{
    public class IntelDTSTests
    {
        //GenuineIntel Nehalem: 4 cores, DTS, fixed counters, ratio 20 at 133 MHz, current ratio 12, IT87,
        //performance counters and TSC past 32 bits
        private const string Nehalem = @"
cpuid 0x0 0xB 0x756E6547 0x6C65746E 0x49656E69
cpuid 0x1 0x106A5
cpuid 0x4 0x0C004121
cpuid 0x6 0x1
cpuid 0xA 0x3
msr 0xCE 0x1400
msr 0x198 0xC
msr 0x30A 9000000000
msr 0x30B 10000000000
msr 0xE8 7500000000
msr 0xE7 10000000000
hwmon 0x58 0x90
hwmon 0x0D 0xC2
hwmon 0x18 0x01
hwmon 0x20 0x4B
tsc 2000 0x7FFFFFFF00000000
";

        /// <summary>
        /// OLS_DEVICE is left pointing at a file that is deleted as soon as Init returns, so the
        /// device has to be read within Init.
        /// </summary>
        private static bool Init(IntelDTS dts, string device, bool initBusClock = false, bool realtimeClock = false, bool usePerformanceCounter = false)
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, device);
            Environment.SetEnvironmentVariable("OLS_DEVICE", path);

            try
            {
                return dts.Init(initBusClock, realtimeClock, usePerformanceCounter);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void Init_DetectsNehalemAndNominalClock()
        {
            IntelDTS dts = new IntelDTS();

            Assert.True(Init(dts, Nehalem), dts.LastError);
            Assert.True(dts.Nehalem);
            // From the header, ratio 20 at 133.333 MHz gives about 2666.67 MHz, and the current
            // ratio 12 below gives about 1600.
            Assert.Equal(133.333 * 20, dts.max_clock, 0.01);

            dts.Refresh(100);
            Assert.Equal(133.333 * 12, dts.CurrentClock, 0.01);
        }

        [Fact]
        public void Init_FailsWithoutDriverOrIntel()
        {
            IntelDTS dts = new IntelDTS();

            // With the variable cleared, Ols stays at OLS_DEVICE_NOT_SET, and that enum name is
            // what LastError holds.
            Environment.SetEnvironmentVariable("OLS_DEVICE", null);
            Assert.False(dts.Init(false, false, false));
            Assert.Equal("OLS_DEVICE_NOT_SET", dts.LastError);

            // Only the first vendor word of leaf 0 changes, so the failure comes from the vendor
            // check alone.
            Assert.False(Init(dts, Nehalem.Replace("0x756E6547", "0x68747541"))); //AuthenticAMD
            Assert.Equal("No Intel Processor!", dts.LastError);
        }

        [Fact]
        public void Init_MeasuresMaxClockWithTsc()
        {
            IntelDTS dts = new IntelDTS();

            Assert.True(Init(dts, Nehalem, initBusClock: true), dts.LastError);
            // The clock here is measured against the device TSC running at 2000 MHz, hence the 2
            // percent tolerance, and the current clock follows as 2000 * 12 / 20 = 1200.
            Assert.Equal(2000, dts.max_clock, 2000 * 0.02); //the device's TSC rate

            dts.Refresh(100);
            Assert.Equal(2000 * 12 / 20, dts.CurrentClock, 1200 * 0.02);
        }

        [Fact]
        public void Refresh_ScalesCurrentClockByRealtimeClock()
        {
            IntelDTS dts = new IntelDTS();

            Assert.True(Init(dts, Nehalem, realtimeClock: true), dts.LastError);
            dts.Refresh(100); //starts the measurement
            // The pause gives the two readings a time span between them, and the expected 1200 is
            // the same 2000 * 12 / 20 as with the TSC.
            Thread.Sleep(200);
            dts.Refresh(100);

            Assert.Equal(2000 * 12 / 20, dts.CurrentClock, 1200 * 0.02);
        }

        [Fact]
        public void Refresh_ReadsEachLogicalProcessor()
        {
            int n = Environment.ProcessorCount;
            // Gives one value per logical processor, with 40 + i placed at bit 16. With tjMax 100,
            // processor i must read 100 - (40 + i), so 60, then 59, and so on.
            string readouts = string.Join(" ", Enumerable.Range(0, n).Select(i => "0x" + (0x88000000u | (uint)(40 + i) << 16).ToString("X")));
            IntelDTS dts = new IntelDTS();

            Assert.True(Init(dts, Nehalem + "msr 0x19C " + readouts), dts.LastError);
            dts.Refresh(100);

            Assert.Equal(n, dts.CoreCount);
            for (int i = 0; i < n; i++)
            {
                Assert.Equal(60 - i, dts.GetTemperature(i));
            }
            // Indexes outside 0 to CoreCount - 1 read 0 rather than throwing.
            Assert.Equal(0, dts.GetTemperature(-1));
            Assert.Equal(0, dts.GetTemperature(n));
        }

        [Fact]
        public void CurrentClock_Core2FromFsbCodeAndHalfMultiplier()
        {
            //Core 2: FSB code 4 (333 MHz), IA32_PERF_STATUS current ratio 6.5, maximum 8.5, no IT87
            string core2 = "cpuid 0x0 0xD 0x756E6547 0x6C65746E 0x49656E69\ncpuid 0x1 0x10677\nmsr 0xCD 0x4\nmsr 0x198 0x0000480000004600\n";
            IntelDTS dts = new IntelDTS();

            Assert.True(Init(dts, core2), dts.LastError);
            Assert.False(dts.Nehalem);
            Assert.False(dts.HardwareMonitor);
            // 333.333 * 8.5 is about 2833.33 MHz and 333.333 * 6.5 about 2166.67, so the half
            // multiplier must be kept.
            Assert.Equal(333.333 * 8.5, dts.max_clock, 0.01);

            dts.Refresh(100);
            Assert.Equal(333.333 * 6.5, dts.CurrentClock, 0.01);
        }

        [Theory]
        [InlineData("0x3", 0.90)] //fixed counters
        [InlineData("0x1", 0.75)] //APERF/MPERF
        public void CurrentClock_FromPerformanceCounters(string perfmonVersion, double level)
        {
            IntelDTS dts = new IntelDTS();

            // Only the leaf 0xA value changes, and it chooses which counter pair is used:
            // 9000000000 over 10000000000 gives 0.90, and 7500000000 over 10000000000 gives 0.75.
            Assert.True(Init(dts, Nehalem.Replace("cpuid 0xA 0x3", "cpuid 0xA " + perfmonVersion), usePerformanceCounter: true), dts.LastError);
            dts.Refresh(100);

            Assert.Equal(133.333 * 20 * level, dts.CurrentClock, 0.01);
        }

        [Fact]
        public void HardwareMonitor_ReadsFanSpeedAndVCore()
        {
            IntelDTS dts = new IntelDTS();

            Assert.True(Init(dts, Nehalem), dts.LastError);
            dts.Refresh(100);

            Assert.True(dts.HardwareMonitor);
            // Both values come from the hwmon registers in the Nehalem text, and Test returns the
            // same figure as FanSpeed.
            Assert.Equal(1500, dts.FanSpeed);
            Assert.Equal(1.2, dts.VCore, 0.001);
            Assert.Equal(1500f, dts.Test());
        }

        [Theory]
        [InlineData("0x00")]
        [InlineData("0xFF")]
        public void HardwareMonitor_NoFanSpeedForStoppedOrMissingFan(string count)
        {
            IntelDTS dts = new IntelDTS();

            // Both fan count registers get the same 0x00 or 0xFF, and either extreme must report 0
            // rpm.
            Assert.True(Init(dts, Nehalem.Replace("0x0D 0xC2", "0x0D " + count).Replace("0x18 0x01", "0x18 " + count)), dts.LastError);
            dts.Refresh(100);

            Assert.Equal(0, dts.FanSpeed);
        }

        [Fact]
        public void GetCoreCount_FromCpuidLeaf4()
        {
            IntelDTS dts = new IntelDTS();

            Assert.True(Init(dts, Nehalem), dts.LastError);

            // GetCoreCount gives 4 from leaf 4, while CoreCount in the per-processor test equals
            // the logical processor count.
            Assert.Equal(4, dts.GetCoreCount());
        }

        [Fact]
        public void Dispose_ReleasesDriver()
        {
            IntelDTS dts = new IntelDTS();

            using (dts)
            {
                Assert.True(Init(dts, Nehalem + "msr 0x19C 0x88370000"), dts.LastError);
            }
            // Refresh after Dispose must not throw, and it leaves CoreCount and CurrentClock at 0.
            dts.Refresh(100);

            Assert.Equal(0, dts.CoreCount);
            Assert.Equal(0f, dts.CurrentClock);
        }
    }
}
