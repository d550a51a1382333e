// Stand-in for OpenLibSys (WinRing0), the driver that reads CPUID, MSRs, the TSC and I/O ports,
// and for the hardware behind it: none of it can be had here. It plays the device that a plain
// text file describes, the file named by the environment variable OLS_DEVICE. Its lines:
//   cpuid LEAF EAX EBX ECX EDX     a CPUID leaf
//   msr INDEX VALUE [VALUE ...]    a 64 bit MSR value, or one per logical processor
//   hwmon REGISTER VALUE           a register of the hardware monitor behind the ports 0x295/0x296
//   tsc MHZ [COUNT]                the rate at which the time stamp counter counts, and its count
//                                  when the driver is loaded
// Numbers are decimal or 0x hex, # starts a comment. What the file does not give reads 0.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Numerics;

namespace OpenLibSys
{
    public class Ols : IDisposable
    {
        public enum OlsDllStatus
        {
            OLS_DEVICE_LOADED = 0,
            OLS_DEVICE_NOT_SET = 1,
            OLS_DEVICE_FILE_NOT_FOUND = 2
        }

        private const ushort IndexPort = 0x295;
        private const ushort DataPort = 0x296;

        private Dictionary<uint, uint[]> cpuid = new Dictionary<uint, uint[]>();
        private Dictionary<uint, ulong[]> msr = new Dictionary<uint, ulong[]>();
        private Dictionary<byte, byte> hwmon = new Dictionary<byte, byte>();
        private byte hwmon_index = 0;

        private double tsc_mhz = 0;
        private ulong tsc_count = 0;
        private long tsc_start = Stopwatch.GetTimestamp(); //the counter starts when the driver is loaded

        private OlsDllStatus status = OlsDllStatus.OLS_DEVICE_NOT_SET;

        /// <summary>
        /// load the device file
        /// </summary>
        public Ols()
        {
            string path = Environment.GetEnvironmentVariable("OLS_DEVICE");

            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            if (!File.Exists(path))
            {
                status = OlsDllStatus.OLS_DEVICE_FILE_NOT_FOUND;
                return;
            }

            foreach (string line in File.ReadAllLines(path))
            {
                string[] f = line.Split('#')[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);

                if (f.Length < 2)
                {
                    continue;
                }

                switch (f[0])
                {
                    case "cpuid":
                        uint[] regs = new uint[4];
                        for (int i = 0; i < 4 && i + 2 < f.Length; i++)
                        {
                            regs[i] = (uint)Number(f[i + 2]);
                        }
                        cpuid[(uint)Number(f[1])] = regs;
                        break;
                    case "msr":
                        ulong[] values = new ulong[f.Length - 2];
                        for (int i = 0; i < values.Length; i++)
                        {
                            values[i] = Number(f[i + 2]);
                        }
                        msr[(uint)Number(f[1])] = values;
                        break;
                    case "hwmon":
                        hwmon[(byte)Number(f[1])] = (byte)Number(f[2]);
                        break;
                    case "tsc":
                        tsc_mhz = double.Parse(f[1], CultureInfo.InvariantCulture);
                        tsc_count = f.Length > 2 ? Number(f[2]) : 0;
                        break;
                }
            }

            status = OlsDllStatus.OLS_DEVICE_LOADED;
        }

        private static ulong Number(string s)
        {
            if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                return Convert.ToUInt64(s.Substring(2), 16);
            }

            return ulong.Parse(s, CultureInfo.InvariantCulture);
        }

        public bool OlsLoaded
        {
            get
            {
                return status == OlsDllStatus.OLS_DEVICE_LOADED;
            }
        }

        public uint GetDllStatus()
        {
            return (uint)status;
        }

        public void Cpuid(uint index, ref uint eax, ref uint ebx, ref uint ecx, ref uint edx)
        {
            uint[] regs;

            if (!cpuid.TryGetValue(index, out regs))
            {
                regs = new uint[4];
            }

            eax = regs[0];
            ebx = regs[1];
            ecx = regs[2];
            edx = regs[3];
        }

        /// <summary>
        /// read a MSR of the first logical processor
        /// </summary>
        public void Rdmsr(uint index, ref uint eax, ref uint edx)
        {
            RdmsrEx(index, ref eax, ref edx, (UIntPtr)1);
        }

        /// <summary>
        /// read a MSR of the logical processor that the affinity mask names
        /// </summary>
        public void RdmsrEx(uint index, ref uint eax, ref uint edx, UIntPtr threadAffinityMask)
        {
            int processor = BitOperations.TrailingZeroCount((ulong)threadAffinityMask);
            ulong[] values;
            ulong value = 0;

            if (msr.TryGetValue(index, out values))
            {
                value = values.Length == 1 ? values[0] : (processor < values.Length ? values[processor] : 0);
            }

            eax = (uint)value;
            edx = (uint)(value >> 32);
        }

        /// <summary>
        /// write a MSR of the first logical processor, a single value stands for all
        /// </summary>
        public void Wrmsr(uint index, uint eax, uint edx)
        {
            ulong[] values;

            if (!msr.TryGetValue(index, out values) || values.Length == 0)
            {
                values = new ulong[1];
                msr[index] = values;
            }

            values[0] = ((ulong)edx << 32) | eax;
        }

        public void Rdtsc(ref uint eax, ref uint edx)
        {
            ulong tsc = tsc_count + (ulong)((Stopwatch.GetTimestamp() - tsc_start) * tsc_mhz * 1000000.0 / Stopwatch.Frequency);

            eax = (uint)tsc;
            edx = (uint)(tsc >> 32);
        }

        /// <summary>
        /// Here only port 0x296 returns data, namely the register last chosen through 0x295, and
        /// any other port reads 0. The real Ols reads the hardware port instead.
        /// </summary>
        public byte ReadIoPortByte(ushort port)
        {
            byte value = 0;

            if (port == DataPort)
            {
                hwmon.TryGetValue(hwmon_index, out value);
            }

            return value;
        }

        public void WriteIoPortByte(ushort port, byte value)
        {
            if (port == IndexPort)
            {
                hwmon_index = value;
            }
            else if (port == DataPort)
            {
                hwmon[hwmon_index] = value;
            }
        }

        /// <summary>
        /// The real Ols unloads WinRing0 here. This one keeps the loaded device data, and OlsLoaded
        /// stays true.
        /// </summary>
        public void Dispose()
        {
            //no driver is loaded, nothing to release
        }
    }
}
