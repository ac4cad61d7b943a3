namespace Calritor.TimeFlash.Hardware
{
	/// <summary>
	/// The P4B register map: register addresses, which also index the RegMap_Size (55) buffer,
	/// and the bits and fields P4B sets in them. Where a value is not plain from its name, the
	/// comment says which step of P4's code does the same thing on its own map.
	/// </summary>
	public partial class P4B
	{
		private static class Register
		{
			// The identification bytes: P4 reads registers 0 to 3 and IsP4Programmed checks
			// buffer[0..3].
			public const byte MfgCode = 0;
			public const byte DevID0 = 1;
			public const byte DevID1 = 2;
			public const byte DevID2 = 3;
			// UpdateVariant reads Ctrl0 into rCtrl4, register 4; Ctrl1 is taken as the one after it.
			public const byte Ctrl0 = 4;
			public const byte Ctrl1 = 5;
			// P4 sets bit 7 of its register 0x0D for the calibration sweep and clears it after, as
			// P4B does with MitchondriaP4Enable.
			public const byte LowPowerMode = 0x0D;
			// ADDRnn is the address in decimal: ADDR15 takes the IDAC codes, as P4's register 15
			// (RegMap_IDAC) does, and ADDR35 the bit P4 clears in its register 0x23 (35).
			public const byte ClkEngCtrlADDR15 = 15;
			public const byte ClkEngCtrlADDR20 = 20;
			public const byte ClkEngCtrlADDR22 = 22;
			public const byte ClkEngCtrlADDR26 = 26;
			public const byte ClkEngCtrlADDR30 = 30;
			public const byte ClkEngCtrlADDR35 = 35;
			public const byte ClkEngCtrlADDR36 = 36;
			public const byte ClkEngCtrlADDR37 = 37;
		}

		/// <summary>
		/// Bit numbers in Ctrl0 and Ctrl1. The Ctrl0 bits stay clear of the buffer field (bits 2
		/// and 3); nothing else places them, so they take the free bits in the order P4B first
		/// uses them.
		/// </summary>
		private enum ControlRegBits
		{
			RegSelPullupDisable = 0,
			MitochondriaP4Control = 1,
			RegSelToP4 = 4,
			SelP4FracN = 5,
			BufferSelectP4 = 6,
			// P4 sets bit 7 of its register 0x2C before the burn and clears it after.
			NoBurnVddOTPCtrl = 7,
		}

		/// <summary>
		/// Masks in Ctrl0: the buffer type is the two bits at position 2. Types 1 and 2 both read
		/// as 25 mA, and SetFrequency writes type 1. Not constants, since P4B casts their
		/// complement to byte.
		/// </summary>
		private static class ControlRegBitValues
		{
			public static readonly byte Ctrl0Buffer = 0x0C;
			public static readonly byte Ctrl0Buffer25mA = 0x04;
			public static readonly byte Ctrl0Buffer40mA = 0x0C;
		}

		/// <summary>
		/// DevID2: P4 keeps divO in the low three bits of register 3 and sets bit 4 for the
		/// prescale of 2, where P4B sets Osec for oSec 2.
		/// </summary>
		private enum OscConfigBits
		{
			OscConfigBitsMask = 0x07,
			Osec = 4,
		}

		private enum LowPowerModeBits
		{
			MitchondriaP4Enable = 7,
		}

		/// <summary>
		/// Used on ADDR26: P4 clears bit 7 of its register 0x20 before the sweep and sets it after.
		/// </summary>
		private enum DevID2Bits
		{
			MitochondriaP4ProgDisable = 7,
		}

		/// <summary>
		/// The PFD field of ADDR20 takes the spread, which P4 keeps in the low five bits of its
		/// register 0x0E. Not a constant, since P4B casts its complement to byte.
		/// </summary>
		private static class ClockEngCtrlADDR20Masks
		{
			public static readonly byte PFDMask = 0x1F;
		}

		/// <summary>
		/// No code places this bit; it is bit 7, as are the part's other write enables.
		/// </summary>
		private enum ClockEngCtrlADDR22
		{
			RefWriteEn = 7,
		}

		/// <summary>
		/// P4 sets bit 1 of its register 0x29 for the sweep and clears it for the burn.
		/// </summary>
		private enum ClockEngCtrlADDR30
		{
			PLLUpdateEn = 1,
		}

		private enum ClockEngCtrlADDR35
		{
			ProgRegEn = 4,
		}

		/// <summary>
		/// P4 sets bit 7 of its register 0x2E for the burn and clears it after.
		/// </summary>
		private enum ClockEngCtrlADDR37
		{
			ProgBitWriteEn = 7,
		}

		/// <summary>
		/// P4 reloads the NVM by sending 0x80 to SDI address 0x83. The reload is the execute bit;
		/// EEPROM to register is the direction's zero value.
		/// </summary>
		private enum ClockEngCtrlADDR0WriteReg
		{
			Ctrl = 0x83,
		}

		private enum ClockEngCtrlADDR0CtrlBitMask
		{
			WriteNVConfigRegExec = 0x80,
			WriteEEPROMToRegister = 0x00,
		}
	}
}
