/*
 * Reads sensor values from two hardware monitoring chips through an index/data I/O port pair,
 * using the driver object passed to each constructor. Every reading writes a register number to
 * the index port and then reads the value from the data port, so those two calls must stay
 * together and in that order. For two of its three sensors, the second chip also has a register
 * bank selected before the read.
 */
using System;

class HardwareMonitor_IT87X
{
    ushort
        idx_reg = 0x295,  //0x295;
        data_reg = 0x296; //0x296;

    OpenLibSys.Ols ols;

    public HardwareMonitor_IT87X(OpenLibSys.Ols OLS)
    {
        ols = OLS;
    }

    public bool Detected
    {
        get
        {
           
           // Detection compares one register's value with a fixed constant; any other byte reports
           // false.
           ols.WriteIoPortByte(idx_reg, 0x58);
           return ols.ReadIoPortByte(data_reg) == 0x90;

        }
    }

    public int CPUTemp
    {
        get
        {
            ols.WriteIoPortByte(idx_reg, 0x29);
            return ols.ReadIoPortByte(data_reg);      
        }
    }

    public int SystemTemp
    {
        get
        {
            ols.WriteIoPortByte(idx_reg, 0x2A);
            return ols.ReadIoPortByte(data_reg);
        }
    }

    public int AuxTemp
    {
        get
        {
            ols.WriteIoPortByte(idx_reg, 0x2B);
            return ols.ReadIoPortByte(data_reg);
        }
    }

    public float VCore
    {
        get
        {
            ols.WriteIoPortByte(idx_reg, 0x20);
            // The raw byte is multiplied by 16 and divided by 1000, so a raw value of 80 gives
            // 1.28, and the full range is 0 to 4.08.
            return ols.ReadIoPortByte(data_reg) * 16.0f / 1000.0f;
        }
    }

    public int FanSpeed
    {
        get
        {

            ols.WriteIoPortByte(idx_reg, 0x0d);
            // The 16-bit count is split over two registers: the low byte is read here and the high
            // byte below, and the two are then combined.
            uint lo = ols.ReadIoPortByte(data_reg);

            ols.WriteIoPortByte(idx_reg, 0x18);
            uint hi = ols.ReadIoPortByte(data_reg);

            lo |= hi << 8;

            // A count of 0 would divide by zero, and 0xFFFF is taken as no reading; both report 0.
            if (lo == 0xFFFF || lo == 0)
            {
                return 0;
            }

            // This is unsigned integer division, so a count of 256 gives 1350000 / 512 = 2636.
            return (int)(Convert.ToUInt32(1.35e6) / (lo * 2));
        }
    }
}

class HardwareMonitor_W83627HF
{
    //SuperIO Constants
    OpenLibSys.Ols ols;

    readonly ushort
        idx_reg = 0x295,   //0x295
        data_reg = 0x296;  //0x296

    /// <summary>
    /// The indices match the sensor numbers handled in GetTemperature.
    /// </summary>
    readonly string[] name = new string[] {
        "System", "CPU", "Temp3"
    };

    public HardwareMonitor_W83627HF(OpenLibSys.Ols OLS)
    {
        ols = OLS;
    }

    //----------------------------------
    // Temperature Monitoring Functions
    //----------------------------------
    public int CountTemperatureSensor()
    {
        return 3;
    }

    public string GetTemperatureSensorName(int sensor)
    {
        // A sensor number outside 0 to 2 throws IndexOutOfRangeException.
        return name[sensor];
    }

    public int GetTemperature(int sensor)
    {
        // The result stays -1 for any sensor number other than 0, 1 or 2.
        int ret = -1;
        switch (sensor)
        {
            case 0:
                ols.WriteIoPortByte(idx_reg, 0x27);
                ret = ols.ReadIoPortByte(data_reg);
                break;
            case 1:
                // Sensors 1 and 2 read the same register and differ only by bank, so the bank must
                // be selected before the read.
                SelectBank(0x01);
                ols.WriteIoPortByte(idx_reg, 0x50);
                ret = ols.ReadIoPortByte(data_reg);
                break;
            case 2:
                SelectBank(0x02);
                ols.WriteIoPortByte(idx_reg, 0x50);
                ret = ols.ReadIoPortByte(data_reg);
                break;
        }

        return ret;
    }

    //------------------------------
    // Internal Support Functions
    //------------------------------
    private void SelectBank(byte bank)
    {
        // This is a read-modify-write of register 0x4e that keeps the upper five bits and replaces
        // the lower three with the bank, so 0x85 with bank 2 becomes 0x82.
        ols.WriteIoPortByte(idx_reg, 0x4e);
        byte prevstate = ols.ReadIoPortByte(data_reg);
        prevstate &= 0xf8;
        prevstate |= bank;
        ols.WriteIoPortByte(data_reg, prevstate);
    }
}
