/*
 * Exposes CPU clock, per-processor temperatures, fan speed and core voltage to COM clients by
 * reading CPUID, model-specific registers, the time-stamp counter and an optional IT87X chip
 * through the driver object. Init loads the driver, checks the CPU vendor and records which
 * features exist and a base clock; it must succeed before Refresh reads anything. Refresh samples
 * the hardware and stores the results in fields, and the properties only return those cached
 * values. DeInit, also called by Dispose, releases the driver, after which Refresh skips all
 * hardware reads.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace IntelDTSReader
{
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("07474513-7B58-45c7-B3E6-13A3669B1AFD")]
    public class IntelDTS : IIntelDTSInterface, IDisposable
    {
        #region P/Invoke calls from Kernel32.dll



        /// <summary>
        /// QueryPerformanceCounter and QueryPerformanceFrequency give a wall-clock reference
        /// against which the time-stamp counter ticks are timed.
        /// </summary>
        [DllImport("Kernel32.dll")]

        private static extern bool QueryPerformanceCounter(
            out long lpPerformanceCount);



        [DllImport("Kernel32.dll")]

        private static extern bool QueryPerformanceFrequency(

            out long lpFrequency);

        #endregion



        #region Fields

        /// <summary>
        /// This stays null until Init creates it and is reset to null by DeInit; every CPUID, MSR,
        /// TSC and port access goes through it.
        /// </summary>
        private OpenLibSys.Ols ols = null;
        HardwareMonitor_IT87X it87x = null;

        /// <summary>
        /// These cached sensor values are written by Refresh; fanspeed and vcore keep their
        /// previous values when no IT87X chip was detected.
        /// </summary>
        private int cputemp = 0;
        private int systemp = 0;
        private int auxtemp = 0;
        private int fanspeed = 0;
        private float vcore = 0f;

        /// <summary>
        /// max_clock is the base clock in MHz that the current clock is scaled from; it is set by
        /// Init and, in realtime mode, overwritten on every Refresh.
        /// </summary>
        private float clock = 0;
        public double max_clock = 0;
        private float max_multi = 0;
        /// <summary>
        /// last_clock and last_perf hold the last sample that passed the range checks, so a
        /// rejected sample returns the previous value instead.
        /// </summary>
        private double last_clock = 0;
        private double last_perf = 0;

        /// <summary>
        /// These feature flags are set once per Init and decide which path Refresh takes.
        /// </summary>
        private bool intel = false;
        private bool dts = false;    //Digital Thermal Sensor
        private bool fixedctr = false;
        private bool nehalem = false;
        private bool it87x_detected = false;

        private bool realtime_clock = false;
        private bool perf_counter = false;

        //temperatur list for every core
        private List<int> temps = new List<int>();

        //clock list for averaging
        private List<double> avg = new List<double>();

        /// <summary>
        /// These are compared with the EBX, ECX and EDX values from CPUID leaf 0 to recognise the
        /// vendor.
        /// </summary>
        private uint GENUINEINTEL_EBX = 0x756E6547;
        private uint GENUINEINTEL_ECX = 0x6C65746E;
        private uint GENUINEINTEL_EDX = 0x49656E69;

        /// <summary>
        /// These are MSR addresses passed to Rdmsr and Wrmsr.
        /// </summary>
        private uint IA32_THERM_STATUS = 0x19C;
        private uint IA32_PERF_STATUS = 0x198;

        //Core i5/i7
        private uint MSR_FSB_FREQ = 0xCD;           //205
        private uint MSR_PLATFORM_INFO = 0xCE;      //206
        private uint MSR_TURBO_RATIO_LIMIT = 0x1AD; //429

        private uint IA32_APERF = 0xE8;
        private uint IA32_MPERF = 0xE7;

        //perf
        private uint IA32_FIXED_CTR_CTRL = 0x38D;
        private uint IA32_FIXED_CTR1 = 0x30A;
        private uint IA32_FIXED_CTR2 = 0x30B;

        /// <summary>
        /// This is the start of the interval measured by GetRealtimeClock_RDTSC; both values are
        /// zero before the first call, so that call measures from counter zero.
        /// </summary>
        private long g_start_qpc = 0;
        private ulong g_start_rdtsc = 0;

        /// <summary>
        /// loaded becomes true only at the end of a successful Init; lasterror keeps the message of
        /// the last failed Init.
        /// </summary>
        private bool loaded = false;
        private string lasterror = "";

        #endregion

        /// <summary>
        /// c'tor
        /// </summary>
        public IntelDTS()
        {

        }

        public void Dispose()
        {
            DeInit();
        }
        
        private float GetAverage(double Clock, int Count) //calculate an average of a fixed length
        {
            avg.Insert(0, Clock);

            if (avg.Count > Count)    //check if avg length exceeded
            {
                avg.RemoveAt(Count);  //remove last element before insert
            }

            double total = 0;
            int items = 0;

            foreach (double d in avg)
            {
                total += d;
                items++;
            }

            return (float)Math.Round(total / items,2);
        }

        private int ExtractMaxClockFromBrandID(string BrandID)
        {
            System.Globalization.NumberFormatInfo nf = new System.Globalization.NumberFormatInfo();
            nf.NumberDecimalSeparator = ".";

            Regex r = new Regex(@"@\s+(?<clock>\d+\.?\d*|\.\d+)GHz", RegexOptions.IgnoreCase | RegexOptions.Singleline);

            Match m = r.Match(BrandID);

            string value = "";

            if (m.Success)
            {
                value = m.Result("${clock}");
            }
            else
            {
                return 0;
            }

            return (int)(float.Parse(value, nf) * 1000); //get MHz from GHz
        }

        private string GetBrandID()
        {
            List<byte> buffer = new List<byte>();

            uint eax = 0;
            uint ebx = 0;
            uint ecx = 0;
            uint edx = 0;

            ols.Cpuid(0x80000002, ref eax, ref ebx, ref ecx, ref edx); //First call to cpuid
            buffer.AddRange(BitConverter.GetBytes(eax));
            buffer.AddRange(BitConverter.GetBytes(ebx));
            buffer.AddRange(BitConverter.GetBytes(ecx));
            buffer.AddRange(BitConverter.GetBytes(edx));
            ols.Cpuid(0x80000003, ref eax, ref ebx, ref ecx, ref edx); //Second call to cpuid
            buffer.AddRange(BitConverter.GetBytes(eax));
            buffer.AddRange(BitConverter.GetBytes(ebx));
            buffer.AddRange(BitConverter.GetBytes(ecx));
            buffer.AddRange(BitConverter.GetBytes(edx));
            ols.Cpuid(0x80000004, ref eax, ref ebx, ref ecx, ref edx); //Third call to cpuid
            buffer.AddRange(BitConverter.GetBytes(eax));
            buffer.AddRange(BitConverter.GetBytes(ebx));
            buffer.AddRange(BitConverter.GetBytes(ecx));
            buffer.AddRange(BitConverter.GetBytes(edx));

            return Encoding.Default.GetString(buffer.ToArray()).Trim();
        }

        /// <summary>
        /// get current cpu multiplier
        /// async safe
        /// </summary>
        /// <returns></returns>
        private float GetMulti()
        {
            uint eax = 0, edx = 0;
            // Bits 15:8 of the low half hold the current ratio: the low five bits are the integer
            // part and bit 6 adds one half, so 0x49 gives 9 + 0.5 = 9.5.
            ols.Rdmsr(IA32_PERF_STATUS, ref eax, ref edx);
            ushort nFID = (ushort)((eax >> 8) & 0xff); //Bus Ratio

            float fFID = nFID & 31;

            if ((nFID & 64) == 64)  //1/2 bit multi
            {
                fFID += 0.5f;
            }

            if (nehalem == true)
            {
                // On Nehalem the whole low word replaces the decoded value, so a low word of
                // 0x0014 gives 20.
                fFID = LoWord(eax);
            }

            return fFID;
        }

        /// <summary>
        /// get maximum cpu multiplier
        /// async safe
        /// </summary>
        /// <returns></returns>
        private float GetMaxMulti()
        {
            // On Nehalem the ratio comes from MSR_PLATFORM_INFO; otherwise it comes from bits 15:8
            // of the high half of IA32_PERF_STATUS, decoded the same way GetMulti does.
            if (nehalem == true)
            {
                return GetNehalemStandardRatio();
            }
            else
            {
                uint eax = 0, edx = 0;
                ols.Rdmsr(IA32_PERF_STATUS, ref eax, ref edx);
                ushort nFID = (ushort)((edx >> 8) & 0xff); //Maximum Bus Ratio

                float fFID = nFID & 31;

                if ((nFID & 64) == 64)  //1/2 bit multi
                {
                    fFID += 0.5f;
                }

                return fFID;
            }
        }

        /// <summary>
        /// get maximum multipler nehalem?
        /// </summary>
        /// <returns></returns>
        private int GetNehalemStandardRatio()
        {
            uint eax = 0, edx = 0;
            ols.Rdmsr(MSR_PLATFORM_INFO, ref eax, ref edx);

            //bits 15:8 specify maximum non-turbo boost frequency in bus clock bins

            return (int)(eax >> 8) & 0xff;
        }

        /// <summary>
        /// get turbo upper limit multipler nehalem?
        /// </summary>
        /// <returns></returns>
        private int GetNehalemTurboRatioLimit(int coresinuse)
        {
            uint eax = 0, edx = 0;
            ols.Rdmsr(MSR_TURBO_RATIO_LIMIT, ref eax, ref edx);

            switch (coresinuse)
            {
                case 1:
                    return (int)LoByte(LoWord(eax)); //max multi 1 core turbo
                case 2:
                    return (int)HiByte(LoWord(eax)); //max multi 2 core turbo
                case 3:
                    return (int)LoByte(HiWord(eax)); //max multi 3 core turbo
                case 4:
                    return (int)HiByte(HiWord(eax)); //max multi 4 core turbo
                default:
                    return 0;
            }
        }

        /// <summary>
        /// get front side bus speed, oc adjustable
        /// </summary>
        /// <returns></returns>
        private float GetFSB()
        {
            int nfsb = 0;

            uint eax = 0, edx = 0;

            // The arguments are passed in swapped order, so the local named edx receives the low
            // 32 bits; the switch decodes the low three bits of that value.
            ols.Rdmsr(MSR_FSB_FREQ, ref edx, ref eax);

            switch (edx & 0x07)
            {
                case 0x5:
                    nfsb = 100000; //in kHz
                    break;
                case 0x1:
                    // For example, a code of 1 gives 133333 kHz, which is returned as 133.333 MHz.
                    nfsb = 133333;
                    break;
                case 0x3:
                    nfsb = 166667;
                    break;
                case 0x2:
                    nfsb = 200000;
                    break;
                case 0x0:
                    nfsb = 266667;
                    break;
                case 0x4:
                    nfsb = 333333;
                    break;
                case 0x6:
                    nfsb = 400000;
                    break;
                default:
                    nfsb = 0;
                    break;
            }

            // This override comes after the switch, so on Nehalem the decoded code is ignored.
            if (nehalem == true)  //force 133MHz
            {
                nfsb = 133333;
            }

            return (float)(nfsb / 1000.0); //MHz bus speed
        }

        public double GetRealtimeClock_RDTSC( ) //get lastest freq using high frequency counters
        {
            uint low = 0, high = 0;
            UInt64 end_rdtsc = 0;

            ols.Rdtsc(ref low, ref high);

            long end_qpc;
            QueryPerformanceCounter(out end_qpc);

            long frequency;
            QueryPerformanceFrequency(out frequency);

            end_rdtsc = ((UInt64)high << 32) | low; //combine them

            // The elapsed time runs from the previous call's end readings to now, so the result is
            // the average TSC rate between two calls, in MHz: 2.4e9 ticks over 1.0 s gives 2400.
            double elapsedTime = (double)(end_qpc - g_start_qpc) / frequency;

            double real_clock = (end_rdtsc - g_start_rdtsc) / elapsedTime / 1000000.0; // in MHz                        

            // The sample is kept only if both counters moved forward and the rate is above 33 MHz;
            // otherwise the unsigned TSC difference may have wrapped, and last_clock keeps its old
            // value.
            if (end_rdtsc > g_start_rdtsc && end_qpc > g_start_qpc && real_clock > 33)
                last_clock = real_clock; //we're good and save this result

            // New start readings are taken after the calculation, so the next interval begins here
            // rather than at the end readings above.
            ols.Rdtsc(ref low, ref high);

            QueryPerformanceCounter(out g_start_qpc);

            g_start_rdtsc = ((UInt64)high << 32) | low;

            return last_clock; //always return the last result
        }

        /// <summary>
        /// get maximum clock by using rdtsc
        /// </summary>
        /// <returns></returns>
        public double InitMaxClock_RDTSC()
        {
            // The process runs at RealTime priority so the busy loops are rarely preempted; the
            // finally block sets it to Normal, not to whatever priority the process had before.
            System.Diagnostics.Process.GetCurrentProcess().PriorityClass = System.Diagnostics.ProcessPriorityClass.RealTime;

            UInt64 start_rdtsc = 0, end_rdtsc = 0;

            long start_qpc, end_qpc, frequency;

            double elapsedTime = 0;
            double max_clock = 0;

            int stop = 0;

            try
            {
                //spin up cpu to full speed first
                uint low = 0, high = 0;
                double x = 0;
                // This warm-up loop keeps the CPU busy before the timed runs begin.
                for (int i = 0; i < 20000; i++)
                {
                    x = Math.Pow(1.5, i);
                    ols.Rdtsc(ref low, ref high);
                }

                do
                {
                    ols.Rdtsc(ref low, ref high);

                    QueryPerformanceCounter(out start_qpc);

                    start_rdtsc = ((UInt64)high << 32) | low; //combine them

                    DateTime sw = DateTime.Now;

                    // DateTime ticks are 100 ns, so 2000000 ticks is about 200 ms of busy work
                    // between the two readings.
                    while (DateTime.Now.Ticks - sw.Ticks < 2000000) //! 15.6ms resolution !
                    {
                        x = Math.Pow(1.5, x);                       //needs at least 200ms -> 2000000 ticks
                    }

                    ols.Rdtsc(ref low, ref high);

                    QueryPerformanceCounter(out end_qpc);

                    QueryPerformanceFrequency(out frequency);

                    end_rdtsc = ((UInt64)high << 32) | low; //combine them

                    elapsedTime = (double)(end_qpc - start_qpc) / frequency;

                    // The TSC ticks counted during the busy wait, divided by the seconds measured
                    // by QueryPerformanceCounter, give MHz; this local shadows the max_clock field
                    // and is only returned.
                    max_clock = (end_rdtsc - start_rdtsc) / elapsedTime / 1000000.0; // in MHz

                    stop++;
                }
                while (stop <= 1 || (end_rdtsc <= start_rdtsc || max_clock <= 33 || max_clock >= 7000)); //leave in realistic range and repeat once
            }
            finally
            {
                System.Diagnostics.Process.GetCurrentProcess().PriorityClass = System.Diagnostics.ProcessPriorityClass.Normal;
            }

            return max_clock; //hacky alert! Quick and dirty solution, but we got a base clock that we need
        }

        /// <summary>
        /// checks fo GenuineIntel
        /// </summary>
        /// <returns></returns>
        private bool IsIntelCPU()
        {
            uint eax = 0, ebx = 0, ecx = 0, edx = 0;

            ols.Cpuid(0x00000000, ref eax, ref ebx, ref ecx, ref edx);

            // All three registers must match for the CPU to count as the expected vendor.
            return (ebx == GENUINEINTEL_EBX && ecx == GENUINEINTEL_ECX && edx == GENUINEINTEL_EDX);
        }

        private bool IsNehalem()
        {
            uint eax = 0, ebx = 0, ecx = 0, edx = 0;

            ols.Cpuid(0x00000001, ref eax, ref ebx, ref ecx, ref edx);

            // The mask clears the low four bits and everything above bit 16, so only the bits in
            // between decide the match.
            eax &= (0x0FFF0 | 0x10000);

            return (eax == 0x106A0);
        }

        /// <summary>
        /// test interface!
        /// </summary>
        /// <returns></returns>
        public float Test()
        {
            // it87x is null until Init gets past the vendor check, so calling this earlier throws
            // NullReferenceException.
            return it87x.FanSpeed;
        } 

        /// <summary>
        /// prepare with DTS
        /// </summary>
        /// <returns></returns>
        private int GetDTS(int iCoreIndex)
        {
            uint eax = 0, edx = 0;

            // The affinity mask runs the read on the logical processor with the given index.
            ols.RdmsrEx(IA32_THERM_STATUS, ref eax, ref edx, (UIntPtr)(1UL << iCoreIndex));

            // Bits 23:16 are extracted and the mask then keeps bits 22:16, a readout that Refresh
            // subtracts from tjMax.
            int abs = (int)LoByte(HiWord(eax));

            return abs & 0x7f; //127 mask
        }

        /// <summary>
        /// check for digital thermal sensor support
        /// </summary>
        /// <returns></returns>
        private bool HasDTS()
        {
            uint eax = 0, ebx = 0, ecx = 0, edx = 0;

            // Support is bit 0 of EAX from CPUID leaf 6.
            ols.Cpuid(0x00000006, ref eax, ref ebx, ref ecx, ref edx);

            eax &= 0x01;

            return (eax == 0x01);
        }

        private bool HasFixedCtr()
        {
            uint eax = 0, ebx = 0, ecx = 0, edx = 0;

            ols.Cpuid(0x0000000A, ref eax, ref ebx, ref ecx, ref edx);

            // The low byte of EAX from CPUID leaf 0xA must be above 1 for the fixed counters to be
            // used.
            return ((eax & 0xFF) > 1);
        }

        /// <summary>
        /// get number of cores
        /// </summary>
        /// <returns></returns>
        public int GetCoreCount()
        {
            uint eax = 0, ebx = 0, ecx = 0, edx = 0;

            ols.Cpuid(0x00000004, ref eax, ref ebx, ref ecx, ref edx);

            // Bits 31:26 of EAX from CPUID leaf 4 hold the core count minus one, so a field value
            // of 3 gives 4.
            return (int)(((eax >> 26) & 0x3F) + 1);
        }

        /// <summary>
        /// gets the clock by performance counter we have fixed version that starts with an x
        /// </summary>
        /// <returns></returns>
        private double GetPerformanceLevelFixed()
        {
            uint eax = 0, edx = 0;

            //start counter IA32_FIXED_CTR_CTRL bit 3 + 0
            ols.Rdmsr(IA32_FIXED_CTR_CTRL, ref eax, ref edx);
            // This sets the two-bit enable fields of fixed counters 1 and 2 and leaves the other
            // control bits as they were.
            eax |= 0x330; //816
            ols.Wrmsr(IA32_FIXED_CTR_CTRL, eax, edx);

            uint aperf_eax = 0, aperf_edx = 0;
            uint mperf_eax = 0, mperf_edx = 0;

            ols.Rdmsr(IA32_FIXED_CTR1, ref aperf_eax, ref aperf_edx); //IA32_APERF equivalent
            ols.Rdmsr(IA32_FIXED_CTR2, ref mperf_eax, ref mperf_edx); //IA32_MPERF equivalent

            UInt64 a = ((UInt64)aperf_edx << 32) | aperf_eax;                        //combine them
            UInt64 m = ((UInt64)mperf_edx << 32) | mperf_eax;

            //clear
            ols.Wrmsr(IA32_FIXED_CTR1, 0, 0);
            ols.Wrmsr(IA32_FIXED_CTR2, 0, 0);

            // The ratio is expressed as a percentage, so a = 1.8e9 and m = 2.0e9 give 90; if m is
            // 0 the result is infinity or NaN, which the range check below rejects.
            double p = (float)a * 100 / (float)m;

            // Only values between 30 and 101 are accepted; anything else returns the previous
            // accepted level, which is 0 before any sample is accepted.
            if (p > 30 && p < 101) //barriers 
            {
                last_perf = p;
            }

            return last_perf;
        }

        private double GetPerformanceLevelStandard()
        {
            uint aperf_eax = 0, aperf_edx = 0;
            uint mperf_eax = 0, mperf_edx = 0;

            // This is the same calculation as the fixed-counter version, using the architectural
            // APERF and MPERF MSRs, which are also cleared after each read.
            ols.Rdmsr(IA32_APERF, ref aperf_eax, ref aperf_edx);
            ols.Rdmsr(IA32_MPERF, ref mperf_eax, ref mperf_edx);

            UInt64 a = ((UInt64)aperf_edx << 32) | aperf_eax;                        //combine them
            UInt64 m = ((UInt64)mperf_edx << 32) | mperf_eax;

            //clear
            ols.Wrmsr(IA32_APERF, 0, 0);
            ols.Wrmsr(IA32_MPERF, 0, 0);

            double p = (float)a * 100 / (float)m;

            if (p > 30 && p < 101) //barriers 
            {
                last_perf = p;
            }

            return last_perf;
        }

        #region BIT STUFF

        //LO WORD: the lower 16 bits of a 32-bit value.
        private uint LoWord(uint Value)
        {
            return Value & 0xFFFF;
        }

        //HI WORD: the upper 16 bits of a 32-bit value.
        private uint HiWord(uint Value)
        {
            return (Value & 0xFFFF0000) >> 16;
        }

        //LO BYTE: the lower 8 bits of a 16-bit value.
        private uint LoByte(uint Value)
        {
            return Value & 0xFF;
        }

        //HI BYTE: the upper 8 bits of a 16-bit value.
        private uint HiByte(uint Value)
        {
            return (Value & 0xFF00) >> 8;
        }
        #endregion

        /// <summary>
        /// init openlibsys
        /// </summary>
        /// <returns></returns>
        public bool Init(bool initBusClock, bool realtimeClock, bool usePerformanceCounter)
        {
            try
            {
                // The flags are reset and any earlier driver released first, so a failed re-Init
                // leaves loaded false and Refresh does nothing.
                it87x_detected = false;

                loaded = false;

                DeInit();

                ols = new OpenLibSys.Ols();

                if (ols.OlsLoaded)
                {
                    intel = IsIntelCPU();

                    if (intel == true)
                    {
                        realtime_clock = realtimeClock;
                        perf_counter = usePerformanceCounter;

                        // nehalem must be set before GetMaxMulti and GetFSB run, because both
                        // branch on it.
                        nehalem = IsNehalem();

                        max_multi = GetMaxMulti();

                        fixedctr = HasFixedCtr();

                        dts = HasDTS();

                        //We have 2 options here: derive from bus speed and multiplier or measure it live

                        if (initBusClock == true)
                        {
                            max_clock = InitMaxClock_RDTSC();
                        }
                        else //nominal value
                        {
                            // This nominal base is the bus speed times the maximum ratio, so
                            // 133.333 MHz × 20 gives 2666.66 MHz.
                            max_clock = GetFSB() * max_multi;
                        }

                        // Seeding last_clock means the realtime path returns this base value until
                        // its first sample passes the range check.
                        last_clock = max_clock; //init

                        it87x = new HardwareMonitor_IT87X(ols);
                        it87x_detected = it87x.Detected;

                    }
                    else
                    {
                        throw new Exception("No Intel Processor!");
                    }
                }
                else
                {
                    // When the driver did not load, its status code is converted to an enum name,
                    // which becomes the message stored in lasterror.
                    throw new Exception(((OpenLibSys.Ols.OlsDllStatus)ols.GetDllStatus()).ToString());
                }
            }
            catch (Exception e)
            {
                // Any exception thrown in this block, including the two above, is turned into a
                // false result, with its message kept for LastError.
                lasterror = e.Message;

                return false; //something Failed
            }

            loaded = true;

            return true; //success
        }

        /// <summary>
        /// release driver
        /// </summary>
        public void DeInit()
        {
            try
            {
                // Exceptions from releasing the driver are swallowed, and ols is cleared only when
                // Dispose did not throw.
                if (ols != null)
                {
                    ols.Dispose();

                    ols = null;

                    GC.Collect(); //force GC as driver sometimes remains loaded
                }
            }
            catch
            {

            }
        }

        public void Refresh(int tjMax)
        {
            // temps and clock are reset before the checks, so a Refresh that cannot read leaves
            // CoreCount and CurrentClock at 0.
            temps = new List<int>(); //init here
            clock = 0;

            if (ols != null && loaded == true && intel == true) //check if we can read
            {
                if (realtime_clock == true)
                {
                    // In realtime mode the measured TSC rate replaces the base clock on every
                    // call.
                    max_clock = GetRealtimeClock_RDTSC();
                }

                if (perf_counter == true)
                {
                    if (fixedctr == true)
                    {
                        // With performance counters, the clock is the base clock scaled by the
                        // measured percentage, so 2666.66 at 60 % gives 1600.0.
                        clock = (float)Math.Round(max_clock * GetPerformanceLevelFixed() / 100, 2);
                    }
                    else
                    {
                        clock = (float)Math.Round(max_clock * GetPerformanceLevelStandard() / 100, 2);
                    }
                }
                else
                {
                    // Without them, the clock is scaled by current over maximum ratio, so 2666.66
                    // × 12 / 20 gives 1600.0.
                    clock = (float)Math.Round(max_clock * GetMulti() / max_multi, 2);
                }

                if (dts == true)
                {
                    // One temperature is taken per logical processor, so the list can be longer
                    // than the core count from GetCoreCount.
                    for (int i = 0; i < Environment.ProcessorCount; i++) //all logical processors
                    {
                        // The readout counts down from tjMax, so tjMax 100 and a readout of 45
                        // store 55.
                        temps.Add(tjMax - GetDTS(i));
                    }
                }

                if (it87x_detected == true)
                {
                    fanspeed = it87x.FanSpeed;

                    vcore = it87x.VCore;
                }
               
            }

            GC.Collect(); //free memory
        }

        #region Properties

        public int GetTemperature(int coreIndex)
        {
            // The index refers to the list built by the last Refresh; any index outside it returns
            // 0.
            if (coreIndex > -1 && coreIndex < CoreCount)
            {
                return temps[coreIndex];
            }

            return 0;
        }

        public int CoreCount
        {
            get
            {
                // This is the number of temperatures from the last Refresh: 0 before any Refresh
                // or without DTS support, otherwise the logical processor count.
                return temps.Count;
            }
        }

        public string LastError
        {
            get
            {
                return lasterror;
            }
        }

        public float CurrentClock
        {
            get
            {
                return clock;
            }
        }

        public bool Nehalem
        {
            get
            {
                return nehalem;
            }
        }

        public bool HardwareMonitor
        {
            get
            {
                // This is true only if the last Init reached detection and the chip answered as
                // expected.
                return it87x_detected;
            }
        }

        public int FanSpeed
        {
            get
            {
                return fanspeed;
            }
        }

        public float VCore
        {
            get
            {
                return vcore;
            }
        }
        #endregion
    }
}
