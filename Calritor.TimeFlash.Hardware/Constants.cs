namespace Calritor.TimeFlash.Utilities
{
    /// <summary>
    /// Values UniversalOscillator's probes use; each family reads the same registers under its own
    /// names (P4.cs / P4B.cs, P5.cs, P6.Registers.cs EnableSDI).
    /// </summary>
    public static class Constants
    {
        // Supply voltages are given in volts; Device.TurnOnVdd takes millivolts.
        public const double VoltageToMillivoltsRatio = 1000.0;
    }

    public static class P4Constants
    {
        public const double VddOperationVoltage = 3.3;
        // Milliseconds to wait after power-up before the first register read.
        public const int PowerUpSettleTime = 50;
        // P4B's Ctrl0, which a P4 lacks: there it reads 0 or 0xFF.
        public const byte RevisionNumberRegAddress = 0x04;
    }

    public static class P5Constants
    {
        public const double VddOperationVoltage = 3.3;
        // P5 LP: the low three bits of 0x1C read 6.
        public const byte PartIdRegAddress = 0x1C;
        public const byte ModelNumberMask = 0x07;
        public const byte ModelNumberValue = 0x06;
        // P5 and P5A: register 0x0A reads 7 or 8.
        public const byte RevNumberRegAddress = 0x0A;
        public const byte P5RevNumberValue = 0x07;
        public const byte P5ARevNumberValue = 0x08;
        // The P5's identification bytes 0x76..0x7B; a P5A reads them as zero.
        public const byte UnlockRegAddress = 0x76;
        public const byte NoOfUnlockRegs = 6;
        // The P5's family register; its top two bits classify the part.
        public const byte SrFlagsRegAddress = 0x66;
        public const byte EsFlagsRegMask = 0xC0;
    }

    public static class P6Constants
    {
        public const double VddOperationVoltage = 2.5;
        public const byte IdentRegAddress = 0x08;
        public const byte IdentRegAddressValue = 0x86;
        public const byte ConfigRegAddress = 0x70;
        public const byte ConfigRegAddressValue = 0x04;
        public const byte ReadRegAddress = 0x6D;
        public const byte ReadDataMask = 0x1F;
        // The initial value of a P6 after the two writes above.
        public const byte ReadDataValue2 = 0x0E;
    }
}
