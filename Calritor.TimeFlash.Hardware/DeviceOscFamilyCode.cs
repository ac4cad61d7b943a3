/*
 * Byte codes naming each oscillator family; they are sent with the SetOscFamily command to choose
 * which family the device talks to.
 */
namespace Calritor.TimeFlash.Hardware
{
    // Oscillator families
    public static class DeviceOscFamilyCode
    {
        public const byte P4 = 0x0;
        public const byte P4B = 0x1;
        public const byte P5 = 0x2;
        public const byte P5A = 0x3;
        public const byte P5LP = 0x4;
        public const byte P6 = 0x5;
    }
}
