/*
 * Identifies, describes, programs, measures and burns one oscillator family through register reads
 * and writes on a socket device. Identification runs only while the variant is Unknown, and it
 * sets the variant, drive strength and tunable flag from the Ctrl0 buffer field. ToString combines
 * those with the socket, frequency, tolerance and temperature range into a formatted part
 * description, and it sets the datasheet link. SetFrequency powers the part and reads the
 * registers it edits into a buffer indexed by register address. It then probes three trim codes,
 * measures each, computes the PLL divider fields and a trim code, and writes them back.
 * MeasureFrequency wraps each measurement in EnableOsc calls that save and restore two registers
 * through shared fields, and BurnPart commits the loaded registers to OTP and forces the part to
 * be identified again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Calritor.TimeFlash.Branding.Properties;

namespace Calritor.TimeFlash.Hardware
{
	public partial class P4B : P4
	{
		/// <summary>
		/// Limits in Hz used by SetFrequency: FVcoMax_2 picks m for n = 2·2^m, FVcoMin_2 decides
		/// when to switch to n = 3·2^m and also marks the lowest offset band, and FVcoMax_3 picks m
		/// in the 3·2^m case.
		/// </summary>
		protected const uint FVcoMax_2 = 320000000;
		protected const uint FVcoMin_2 = 225000000;
		protected const uint FVcoMax_3 = 337500000;
		protected const uint FVcoMin_3 = 240000000;

		/// <summary>
		/// Copies of Ctrl0 and ADDR35 saved by EnableOsc(true), so that EnableOsc(false) can write
		/// the original values back; the buffer is allocated on first use and dropped after the
		/// restore.
		/// </summary>
		private byte[] fRegBuf = null;
		/// <summary>
		/// Set once the saved values have been read, so a later disable restores them even if the
		/// modified writes failed; it is cleared after the restore, which makes a second disable do
		/// nothing.
		/// </summary>
		private bool fCleanupNeeded = false;

		/// <summary>
		/// Backing store for DriveStrength; UpdateVariant overwrites it from the buffer field, and
		/// SetFrequency reads it only for tunable parts.
		/// </summary>
		DriveStrengthEnum driveStrength = DriveStrengthEnum.ds15PF;

		public P4B(Device device, byte socketCode)
			: base(device, socketCode)
		{
		}

		/// <summary>
		/// Identification needs register reads over the device, so it is optional here; passing
		/// false leaves it to the first ToString call, which runs UpdateVariant.
		/// </summary>
		public P4B(Device device, byte socketCode, bool fDoIdentify)
			: base(device, socketCode)
		{
			if (fDoIdentify)
			{
				UpdateVariant();
			}
		}

		/// <summary>
		/// Returns at once when the variant is already known, so only the first successful call
		/// reads the part; BurnPart sets the variant back to Unknown to force a new read. If an ID
		/// read fails, it returns before mosflex or DriveStrength are touched, and the variant
		/// stays Unknown.
		/// </summary>
		private void UpdateVariant()
		{
			if (variant != Variant.Unknown)
				return;
			byte[] regBuf = new byte[4];
			if (!ReadRegister(Register.MfgCode, ref regBuf[0]) ||
				!ReadRegister(Register.DevID0, ref regBuf[1]) ||
				!ReadRegister(Register.DevID1, ref regBuf[2]) ||
				!ReadRegister(Register.DevID2, ref regBuf[3]))
				return;
			IsP4Programmed(regBuf);
			byte rCtrl4 = 0xFF;
			mosflex = false;
			// These defaults are set before Ctrl0 is read, so if that read fails the part keeps 15
			// pF, is not tunable, and its variant stays Unknown.
			DriveStrength = DriveStrengthEnum.ds15PF;
			if (ReadRegister(Register.Ctrl0, ref rCtrl4))
			{
				// The buffer field is shifted down two bits before matching. Value 0 splits on
				// IsProgrammed, 1 and 2 both give DSC8003 with 25 pF, and 3 gives DSC8004 with 40
				// pF; any other value leaves the variant Unknown.
				switch ((rCtrl4 & ControlRegBitValues.Ctrl0Buffer) >> 2)
				{
					case 0:
						// Buffer type 00 means that the OSC is either an unprogrammed test sample or a tunable P4B
						if (IsProgrammed)
							variant = Variant.DSC8001;
						else
						{
							variant = Variant.DSC8000;
							// Only the unprogrammed type-0 case is marked tunable, which makes
							// SetFrequency rewrite the buffer bits and makes ToString print the
							// programmable text.
							mosflex = true;
						}
						break;
					case 1:
					case 2:
						variant = Variant.DSC8003;
						DriveStrength = DriveStrengthEnum.ds25PF;
						break;
					case 3:
						variant = Variant.DSC8004;
						DriveStrength = DriveStrengthEnum.ds40PF;
						break;
				}
			}
		}

		/// <summary>
		/// Size of every register buffer; buffers are indexed by register address, so each Register
		/// value used with them has to be below 55.
		/// </summary>
		protected override int RegMap_Size
		{
			get
			{
				return 55;
			}
		}

		public override byte OscFamily {
			get { return DeviceOscFamilyCode.P4B; }
		}

		public override DriveStrengthEnum DriveStrength
		{
			get
			{
				return driveStrength;
			}
			set
			{
				driveStrength = value;
			}
		}

		public override string FamilyName
		{
			get
			{
				// The same name is returned for every variant; the variant only affects ToString.
				return "DSC8001";
			}
		}

        //Package 		Description
        //DSC1001DI2   7050 		7.0 x 5.0 mm ceramic SMD, 4-pad part
        //DSC1001CI2   5032 		5.0 x 3.2 mm ceramic SMD, 4-pad part
        //DSC1001BI2   3225 		3.2 x 2.5 mm ceramic SMD, 4-pad part
        //DSC1001AI2   2520 		2.5 x 2.0 mm ceramic SMD, 4-pad part
		public override string ToString()
		{
			// Slots for the part-number format: 0 and 1 are the package short and long text, 2 and
			// 3 the buffer short and long text, 4 the tolerance, 5 the frequency or programmable
			// text, and 6 the temperature range.
			object[] formatParams = new object[7];
			UpdateVariant(); // P4B will only update the variant once.

			// Determine the part's features
			switch (variant)
			{
				// Besides the buffer text, each case stores the matching datasheet link in
				// partDatasheetUrl, so ToString also has this side effect.
				case Variant.DSC8000:
					formatParams[2] = Resources.PrdPartBuffer0XShort;
					formatParams[3] = Resources.PrdPartBuffer0X;
					partDatasheetUrl = Resources.PrdPartP4B0Url;
					break;
				case Variant.DSC8001:
					formatParams[2] = Resources.PrdPartBuffer1XShort;
					formatParams[3] = Resources.PrdPartBuffer1X;
					partDatasheetUrl = Resources.PrdPartP4B1Url;
					break;
				case Variant.DSC8003:
					formatParams[2] = Resources.PrdPartBuffer2XShort;
					formatParams[3] = Resources.PrdPartBuffer2X;
					partDatasheetUrl = Resources.PrdPartP4B2Url;
					break;
				case Variant.DSC8004:
					formatParams[2] = Resources.PrdPartBuffer3XShort;
					formatParams[3] = Resources.PrdPartBuffer3X;
					partDatasheetUrl = Resources.PrdPartP4B3Url;
					break;
				default:
					formatParams[2] = Resources.PrdPartFeatureUnknownShort;
					formatParams[3] = Resources.PrdPartFeatureUnknown;
					partDatasheetUrl = Resources.PrdPartUrlUnknown;
					break;
			}

			// Set the package information
			switch (socketCode)
			{
				case Calritor.TimeFlash.Hardware.SocketCode.U7050C:
					formatParams[0] = Resources.PrdPartPackage7050Short;
					formatParams[1] = Resources.PrdPartPackage7050;
					break;
				case Calritor.TimeFlash.Hardware.SocketCode.U5032C:
					formatParams[0] = Resources.PrdPartPackage5032Short;
					formatParams[1] = Resources.PrdPartPackage5032;
					break;
				case Calritor.TimeFlash.Hardware.SocketCode.U3225C:
					formatParams[0] = Resources.PrdPartPackage3225Short;
					formatParams[1] = Resources.PrdPartPackage3225;
					break;
				case Calritor.TimeFlash.Hardware.SocketCode.U2520C:
					formatParams[0] = Resources.PrdPartPackage2520Short;
					formatParams[1] = Resources.PrdPartPackage2520;
					break;
				default:
					formatParams[0] = Resources.PrdPartFeatureUnknownShort;
					formatParams[1] = Resources.PrdPartFeatureUnknown;
					break;
			}

			// Set frequency/programmable information
			if (Mosflex)
				formatParams[5] = Resources.PrdPartProgrammable;
			else
			{
				// The fixed format gives three integer digits and four decimals, so a
				// ProgramFrequency of 25 yields "-025.0000".
				formatParams[5] = "-" + string.Format("{0:000.0000}", ProgramFrequency);
			}

			// Set tolerance
			switch (Tolerance)
			{
				case ToleranceEnum.t10PPM:
					formatParams[4] = Resources.PrdPartNumber10Ppm;
					break;
				case ToleranceEnum.t20PPM:
					formatParams[4] = Resources.PrdPartNumber20Ppm;
					break;
				case ToleranceEnum.t25PPM:
					formatParams[4] = Resources.PrdPartNumber25Ppm;
					break;
				case ToleranceEnum.t50PPM:
					formatParams[4] = Resources.PrdPartNumber50Ppm;
					break;
				// Any tolerance not listed is described as 10 ppm.
				default:
					formatParams[4] = Resources.PrdPartNumber10Ppm;
					break;
			}

			// Set temperature range
			switch (TempRange)
			{
				// There is no default case here, so for an unlisted range slot 6 stays null and
				// string.Format inserts nothing for it.
				case TempRangeEnum.trAutomotive:
					formatParams[6] = Resources.PrdPartAutomotiveTempRangeShort;
					break;
				case TempRangeEnum.trExtCommercial:
					formatParams[6] = Resources.PrdPartExtCommercialTempRangeShort;
					break;
				case TempRangeEnum.trExtIndustrial:
					formatParams[6] = Resources.PrdPartExtIndustrialTempRangeShort;
					break;
				case TempRangeEnum.trIndustrial:
					formatParams[6] = Resources.PrdPartIndustrialTempRangeShort;
					break;
			}

			// Build the full description using the format string
			return string.Format(Resources.PrdPartNumberP4BFormat, formatParams);
		}

		/// <summary>
		/// Sequence: validate the target, power and detect the part, read the registers to be
		/// edited, put the part into trim mode, measure three probe codes, compute divider and trim
		/// values, then write the final configuration. Every failure returns false, most after
		/// setting errorCode.
		/// </summary>
		public override bool SetFrequency(int idx, uint targetFrequency)
		{
			if (!SetOscillatorFamily()) {
				errorCode = OscillatorErrorCode.EPPCommunicationFailure;
				return false;
			}

			// Targets outside 1 MHz to 150 MHz inclusive are rejected before the part is powered.
			if (targetFrequency < 1000000 || targetFrequency > 150000000)
				return false;

			// Indexed by register address, so each value read sits in the same slot it is later
			// written from.
			byte[] regBuf = new byte[RegMap_Size];
			float[] measuredClocks = new float[3];
			float[] programmingCodes = new float[3];
			uint m, fvco;
			int oPrim, oSec;
			uint n;
			int u, f;
			float highOffset, lowFreq, lowOffset, highFreq;
			double idacLow;
			int spread, idac;

			// Up to two power-up attempts are made, and the second passes true to TurnOnVdd. Each
			// waits 50 ms and uses a MfgCode read as the presence check; a first failure powers
			// the part off and retries, and a second failure reports NoResponse.
			for (int i = 0; i < 2; i++)
			{
				if (!device.TurnOnVdd(3300, i == 1))
				{
					errorCode = OscillatorErrorCode.PowerFailure;
					return false;
				}
				Thread.Sleep(50);
				if (ReadRegister(Register.MfgCode, ref regBuf[Register.MfgCode]))
					break;
				else if (i == 1)
				{
					errorCode = OscillatorErrorCode.NoResponse;
					return false;
				}
				device.TurnOffVdd();
			}

			// Only these registers are read; the later writes start from their current values and
			// change single bits or fields.
			if (!ReadRegister(Register.DevID0, ref regBuf[Register.DevID0]) ||
				!ReadRegister(Register.DevID1, ref regBuf[Register.DevID1]) ||
				!ReadRegister(Register.DevID2, ref regBuf[Register.DevID2]) ||
				!ReadRegister(Register.LowPowerMode, ref regBuf[Register.LowPowerMode]) ||
				!ReadRegister(Register.ClkEngCtrlADDR20, ref regBuf[Register.ClkEngCtrlADDR20]) ||
				!ReadRegister(Register.ClkEngCtrlADDR15, ref regBuf[Register.ClkEngCtrlADDR15]) ||
				!ReadRegister(Register.Ctrl0, ref regBuf[Register.Ctrl0]) ||
				!ReadRegister(Register.ClkEngCtrlADDR26, ref regBuf[Register.ClkEngCtrlADDR26]) ||
				!ReadRegister(Register.ClkEngCtrlADDR35, ref regBuf[Register.ClkEngCtrlADDR35]) ||
				!ReadRegister(Register.ClkEngCtrlADDR37, ref regBuf[Register.ClkEngCtrlADDR37]) ||
				!ReadRegister(Register.ClkEngCtrlADDR30, ref regBuf[Register.ClkEngCtrlADDR30])) {
					errorCode = OscillatorErrorCode.EPPCommunicationFailure;
					return false;
			}

			// Refuses a part that IsP4Programmed reports as programmed, before any register is
			// changed.
			if (IsP4Programmed(regBuf)) {
				errorCode = OscillatorErrorCode.AlreadyProgrammed;
				return false;
			}

			// These bit changes prepare the part for trim probing and are written together below;
			// the LowPowerMode and ADDR26 changes are reversed again before the final write.
			ClearBit(ref regBuf[Register.Ctrl0], (sbyte)ControlRegBits.RegSelPullupDisable);
			ClearBit(ref regBuf[Register.ClkEngCtrlADDR35], (sbyte)ClockEngCtrlADDR35.ProgRegEn);
			SetBit(ref regBuf[Register.LowPowerMode], (sbyte)LowPowerModeBits.MitchondriaP4Enable);
			ClearBit(ref regBuf[Register.ClkEngCtrlADDR26], (sbyte)DevID2Bits.MitochondriaP4ProgDisable);
			SetBit(ref regBuf[Register.ClkEngCtrlADDR30], (sbyte)ClockEngCtrlADDR30.PLLUpdateEn);
			SetBit(ref regBuf[Register.Ctrl0], (sbyte)ControlRegBits.MitochondriaP4Control);
			
			// Preset the divider field and clear the PFD field
			regBuf[Register.DevID2] = (byte)((regBuf[Register.DevID2] & (~(sbyte)(OscConfigBits.OscConfigBitsMask))) | 3);
			regBuf[Register.ClkEngCtrlADDR20] &= (byte)~ClockEngCtrlADDR20Masks.PFDMask;
			// Only tunable parts have their buffer field rewritten; for 15 pF neither case
			// matches, so the field is left at zero.
			if (Mosflex)
			{
				// Set the control register to set the proper drive strength
				regBuf[Register.Ctrl0] &= (byte)~ControlRegBitValues.Ctrl0Buffer;

				switch (DriveStrength)
				{
					case DriveStrengthEnum.ds25PF:
						regBuf[Register.Ctrl0] |= ControlRegBitValues.Ctrl0Buffer25mA;
						break;
					case DriveStrengthEnum.ds40PF:
						regBuf[Register.Ctrl0] |= ControlRegBitValues.Ctrl0Buffer40mA;
						break;
				}
			}

			// Set the initial control registers
			if (!WriteRegister(Register.DevID2, regBuf[Register.DevID2]) || !WriteRegister(Register.LowPowerMode, regBuf[Register.LowPowerMode]) ||
				!WriteRegister(Register.ClkEngCtrlADDR20, regBuf[Register.ClkEngCtrlADDR20]) || !WriteRegister(Register.Ctrl0, regBuf[Register.Ctrl0]) ||
				!WriteRegister(Register.ClkEngCtrlADDR26, regBuf[Register.ClkEngCtrlADDR26]) || !WriteRegister(Register.ClkEngCtrlADDR35, regBuf[Register.ClkEngCtrlADDR35]) ||
				!WriteRegister(Register.ClkEngCtrlADDR30, regBuf[Register.ClkEngCtrlADDR30])) {
				errorCode = OscillatorErrorCode.EPPCommunicationFailure;
				return false;
			}

			// Now allow the settling the oscillator
			Thread.Sleep(2000);

			// Interrogate the device for current frequency
			programmingCodes[0] = 10;
			// The three probe codes on ADDR15 are each measured in turn, giving Forecast three
			// points for mapping a frequency to a code.
			programmingCodes[1] = 50;
			programmingCodes[2] = 90;
			// For each probe, the SDI is reset, the code is written, and then the selected clock
			// is measured; any failure stops the whole method.
			for (int i = 0; i < programmingCodes.Length; i++)
			{
				if (!ResetSDI() || !WriteRegister(Register.ClkEngCtrlADDR15, (byte)programmingCodes[i]))
				{
					errorCode = OscillatorErrorCode.ConfigurationError;
					return false;
				}

				// Sleep a bit to ensure the frequency is stable
				Thread.Sleep(1);
				if (!device.WriteCommand(Device.Command.SelectClock, new byte[] { (byte)idx }))
					return false;
				if (!device.WriteCommand(Device.Command.MeasureFrequency))
					return false;

				byte status;
				while ((status = device.GetStatus()) == Device.Status.Busy) {
				}
				if (status != Device.Status.OK)
					return false;

				byte[] results = new byte[4];
				if (!device.ReadCommand(Device.Command.GetFrequency, results)) {
					return false;
				}
				// The four result bytes form a little-endian 32-bit count. After scaling below, a
				// raw count of 3,125,000 becomes 3.125 × 8 = 25 MHz, the unit Forecast receives.
				measuredClocks[i] = ((uint)results[3] << 24) | ((uint)results[2] << 16) | ((uint)results[1] << 8) | results[0];

				// Measurements are taken by EasyCount at 8MHz reference. Reference is prescaled by 1/4 in hardware.
				// Measurement are on GCLK divided by 8
				measuredClocks[i] = measuredClocks[i] / 1000000f * 8f;
			}


			// Calculate OPrim and OSec
			m = (uint)Math.Floor(Math.Log(Math.Floor(Convert.ToDouble(FVcoMax_2 / (targetFrequency))) / 2, 2));
			// n is the largest 2·2^m ratio that keeps n times the target within FVcoMax_2. The
			// uint division floors first, so for 25 MHz, 320/25 gives 12, 12/2 = 6, floor(log2 6)
			// = 2, and n = 8.
			n = 2 * (uint)(Math.Pow(2, m));
			oPrim = 0;
			// If that VCO is at or below FVcoMin_2, the 3·2^m family is used. For 25 MHz, 8 × 25 =
			// 200 MHz fails the minimum, so 337.5/25 floors to 13, 13/3 ≈ 4.33 gives m = 2, n =
			// 12, and fvco = 300 MHz.
			if (targetFrequency * n <= FVcoMin_2)
			{
				oPrim = 1;
				m = (uint)Math.Floor(Math.Log(Math.Floor(Convert.ToDouble(FVcoMax_3 / (targetFrequency))) / 3, 2));
				n = 3 * (uint)(Math.Pow(2, m));
			}
			// oSec is fixed at 2, which doubles the ratio below and sets the Osec bit.
			oSec = 2;
			fvco = n * targetFrequency;
			double interimCalc = fvco / 18000000.0 * oSec;
			u = (int)Math.Truncate(interimCalc);
			// u is the integer part and f the 16-bit fraction of fvco·oSec over 18 MHz; for 300
			// MHz that ratio is 33.333, so u = 33 and f = 21845.
			f = (int)((interimCalc - u) * Math.Pow(2, 16));

			// The VCO band selects the two offsets that bracket fvco. For 300 MHz the last branch
			// applies, so lowFreq = 275 MHz and highFreq = 360 MHz.
			if (fvco < FVcoMin_2) 
			{
				highOffset = 36000000;
				lowOffset = -15000000;
			}
			else if (fvco < 300000000)
			{
				// Middle band example: a 60 MHz target gives n = 4 and fvco = 240 MHz, so lowFreq
				// = 215 MHz and highFreq = 285 MHz.
				highOffset = 45000000;
				lowOffset = -25000000;
			}
			else
			{
				highOffset = 60000000;
				lowOffset = -25000000;
			}

			lowFreq = (float)(fvco + lowOffset);
			highFreq = (float)(fvco + highOffset);

			// Forecast receives the three (measured MHz, probe code) pairs and a frequency in MHz.
			// idacLow is the value at lowFreq, spread is half the rise from lowFreq to highFreq rounded
			// up, and idac is idacLow rounded to the code written to ADDR15.
			idacLow = Forecast(measuredClocks, programmingCodes, lowFreq / 1000000);
			spread = (int)Math.Ceiling((Forecast(measuredClocks, programmingCodes, highFreq / 1000000) - idacLow) / 2);
			idac = (int)Math.Round(idacLow);

			//Update regmap with new frequency values
			regBuf[Register.MfgCode] = (byte)(f & 255);
			// The fraction is split with its low byte in MfgCode and its high byte in DevID0, so f
			// = 21845 writes 0x55 to both. DevID1 keeps its top two bits and takes u in its low
			// six bits, and DevID2 takes m in three bits.
			regBuf[Register.DevID0] = (byte)(f >> 8);
			regBuf[Register.DevID1] = (byte)((regBuf[Register.DevID1] & 0xC0) | (u & 63));
			regBuf[Register.DevID2] = (byte)((regBuf[Register.DevID2] & (~(sbyte)(OscConfigBits.OscConfigBitsMask))) | ((byte)m & 7));

			if (oSec == 2)
				SetBit(ref regBuf[Register.DevID2], (sbyte)OscConfigBits.Osec);
			else
				ClearBit(ref regBuf[Register.DevID2], (sbyte)OscConfigBits.Osec);

			// spread is masked into the PFD field so the other bits of ADDR20 are left as read.
			regBuf[Register.ClkEngCtrlADDR20] = (byte)((regBuf[Register.ClkEngCtrlADDR20] & ~ClockEngCtrlADDR20Masks.PFDMask) | (spread & ClockEngCtrlADDR20Masks.PFDMask));
			// The cast keeps the low eight bits of the rounded trim code.
			regBuf[Register.ClkEngCtrlADDR15] = (byte)idac;
			
			// Final mode bits: oPrim chooses SelP4FracN, and the probe-time settings in
			// LowPowerMode and ADDR26 are reversed before the write below.
			ClearBit(ref regBuf[Register.Ctrl0], (sbyte)ControlRegBits.RegSelToP4);
			if (oPrim == 0)
				ClearBit(ref regBuf[Register.Ctrl0], (sbyte)ControlRegBits.SelP4FracN);
			else
				SetBit(ref regBuf[Register.Ctrl0], (sbyte)ControlRegBits.SelP4FracN);

			ClearBit(ref regBuf[Register.ClkEngCtrlADDR35], (sbyte)ClockEngCtrlADDR35.ProgRegEn);
			ClearBit(ref regBuf[Register.LowPowerMode], (sbyte)LowPowerModeBits.MitchondriaP4Enable);
			SetBit(ref regBuf[Register.ClkEngCtrlADDR26], (sbyte)DevID2Bits.MitochondriaP4ProgDisable);
			ClearBit(ref regBuf[Register.ClkEngCtrlADDR37], (sbyte)ClockEngCtrlADDR37.ProgBitWriteEn);
			SetBit(ref regBuf[Register.Ctrl0], (sbyte)ControlRegBits.BufferSelectP4);

			// Write the frequency's register's values to the oscillator
			if (!WriteRegister(Register.ClkEngCtrlADDR20, regBuf[Register.ClkEngCtrlADDR20]) || !WriteRegister(Register.ClkEngCtrlADDR15, regBuf[Register.ClkEngCtrlADDR15]) ||
				!WriteRegister(Register.LowPowerMode, regBuf[Register.LowPowerMode]) || !WriteRegister(Register.ClkEngCtrlADDR26, regBuf[Register.ClkEngCtrlADDR26]) ||
				!WriteRegister(Register.MfgCode, regBuf[Register.MfgCode]) || !WriteRegister(Register.DevID0, regBuf[Register.DevID0]) ||
				!WriteRegister(Register.DevID1, regBuf[Register.DevID1]) || !WriteRegister(Register.DevID2, regBuf[Register.DevID2]) ||
				!WriteRegister(Register.Ctrl0, regBuf[Register.Ctrl0]) ||
				!WriteRegister(Register.ClkEngCtrlADDR37, regBuf[Register.ClkEngCtrlADDR37]) || !WriteRegister(Register.ClkEngCtrlADDR35, regBuf[Register.ClkEngCtrlADDR35])) {
				errorCode = OscillatorErrorCode.EPPCommunicationFailure;
				return false;
			}

			// It takes 1ms for the new frequency to settle/stabilize
			Thread.Sleep(1);

			return true;
		}

		/// <summary>
		/// With enable true, it saves Ctrl0 and ADDR35 into fRegBuf and writes copies with two bits
		/// cleared. With enable false, it writes the saved values back once and forgets them; the
		/// restore write results are ignored, so disabling returns true.
		/// </summary>
		private bool EnableOsc(bool enable)
		{
			if (fRegBuf == null)
				fRegBuf = new byte[RegMap_Size];

			if (enable)
			{
				if (ReadRegister(Register.Ctrl0, ref fRegBuf[Register.Ctrl0]) &&
					ReadRegister(Register.ClkEngCtrlADDR35, ref fRegBuf[Register.ClkEngCtrlADDR35]))
				{
					fCleanupNeeded = true; // bool used to track if the start/stop (enable/disable) has ever been called before
					// The bits are cleared on local copies, so fRegBuf keeps the original values
					// for the restore.
					byte ctrl0 = fRegBuf[Register.Ctrl0];
					ClearBit(ref ctrl0, (sbyte)ControlRegBits.RegSelPullupDisable);
					byte clkEngCtrl6 = fRegBuf[Register.ClkEngCtrlADDR35];
					ClearBit(ref clkEngCtrl6, (sbyte)ClockEngCtrlADDR35.ProgRegEn);
					if (!WriteRegister(Register.Ctrl0, ctrl0) || !WriteRegister(Register.ClkEngCtrlADDR35, clkEngCtrl6))
					{
						errorCode = OscillatorErrorCode.EPPCommunicationFailure;
						return false;
					}
				}
				else {
					errorCode = OscillatorErrorCode.EPPCommunicationFailure;
					return false;
				}
			}
			else
			{
				if (fCleanupNeeded) {
					WriteRegister(Register.Ctrl0, fRegBuf[Register.Ctrl0]);
					WriteRegister(Register.ClkEngCtrlADDR35, fRegBuf[Register.ClkEngCtrlADDR35]);
					// Dropping the buffer makes the next enable read the registers again instead
					// of reusing old values.
					fRegBuf = null;
					fCleanupNeeded = false;
				}
			}
			return true;
		}

		/// <summary>
		/// The finally block runs EnableOsc(false) on every exit, including early failure returns;
		/// it only restores registers if the enable got past its reads.
		/// </summary>
		public override bool MeasureFrequency(int idx)
		{
			if (!SetOscillatorFamily()) {
				errorCode = OscillatorErrorCode.EPPCommunicationFailure;
				return false;
			}

			try {
				if (!EnableOsc(true))
					return false;

				Thread.Sleep(10);

				if (!device.WriteCommand(Device.Command.SelectClock, new byte[] { (byte)idx })) {
					errorCode = OscillatorErrorCode.EPPCommunicationFailure;
					return false;
				}
				if (!device.WriteCommand(Device.Command.MeasureFrequency)) {
					errorCode = OscillatorErrorCode.EPPCommunicationFailure;
					return false;
				}

				byte status;
				while ((status = device.GetStatus()) == Device.Status.Busy) {
					Thread.Sleep(1);
				}
				if (status != Device.Status.OK)
					return false;

				// Measurements are taking by EasyCount against a 8MHz reference.  References is prescaled by 4 in hardware
				byte[] results = new byte[4];
				if (!device.ReadCommand(Device.Command.GetFrequency, results)) {
					errorCode = OscillatorErrorCode.EPPCommunicationFailure;
					return false;
				}
				// Stores the raw little-endian count without the MHz scaling SetFrequency applies;
				// idx must be a valid index into clocks.
				clocks[idx] = ((uint)results[3] << 24) | ((uint)results[2] << 16) | ((uint)results[1] << 8) | results[0];
				return true;
			} finally {
				EnableOsc(false);
			}
		}

		/// <summary>
		/// Adds nothing to the base measurement and returns its result.
		/// </summary>
		public override bool MeasureCurrent() {
			if (!base.MeasureCurrent())
				return false;

			return true;
		}

		/// <summary>
		/// Reads four registers into a fresh buffer and returns false without writing anything if
		/// any read fails. After that, the write results are not checked: the outcome is the burn
		/// status, and the setup bits are restored whether or not the burn succeeded.
		/// </summary>
		private bool DoBurn()
		{
			byte status;
			byte[] regBuf = new byte[RegMap_Size];
			
			if (ReadRegister(Register.Ctrl1, ref regBuf[Register.Ctrl1]) &&
				ReadRegister(Register.ClkEngCtrlADDR30, ref regBuf[Register.ClkEngCtrlADDR30]) &&
				ReadRegister(Register.ClkEngCtrlADDR36, ref regBuf[Register.ClkEngCtrlADDR36]) &&
				ReadRegister(Register.ClkEngCtrlADDR22, ref regBuf[Register.ClkEngCtrlADDR22])) {

				// Verify that we can write registers
				ResetSDI();

				// Make sure the no-burn connection to VddOTP is disconnected
				SetBit(ref regBuf[Register.Ctrl1], (sbyte)ControlRegBits.NoBurnVddOTPCtrl);
				// Setup order is NoBurnVddOTPCtrl set, PLLUpdateEn cleared, then the write-enable
				// bit on ADDR36; the restore below undoes them in reverse order.
				WriteRegister(Register.Ctrl1, regBuf[Register.Ctrl1]);

				ClearBit(ref regBuf[Register.ClkEngCtrlADDR30], (sbyte)ClockEngCtrlADDR30.PLLUpdateEn);
				WriteRegister(Register.ClkEngCtrlADDR30, regBuf[Register.ClkEngCtrlADDR30]);

				SetBit(ref regBuf[Register.ClkEngCtrlADDR36], (sbyte)ClockEngCtrlADDR37.ProgBitWriteEn);
				WriteRegister(Register.ClkEngCtrlADDR36, regBuf[Register.ClkEngCtrlADDR36]);

				Thread.Sleep(1);

				// Burn the device's OTP
				device.WriteCommand(Device.Command.BurnOTP);

				// Wait for the burn to complete
				Thread.Sleep(80);
				while ((status = device.GetStatus()) == Device.Status.Busy)
				{
					Thread.Sleep(1);
				}
				// A failed burn still restores the burn-mode bits below, without the NVM reload.
				bool burned = status == Device.Status.OK;

				// Make sure Ck_ref_en_wr is not set before clearing pwrNoBurn
				if ((regBuf[Register.ClkEngCtrlADDR22] & (1 << (int)ClockEngCtrlADDR22.RefWriteEn)) != 0)
				{
					// The bit is cleared only if it was set when read, which avoids a write
					// otherwise.
					ClearBit(ref regBuf[Register.ClkEngCtrlADDR22], (sbyte)ClockEngCtrlADDR22.RefWriteEn);
					WriteRegister(Register.ClkEngCtrlADDR22, regBuf[Register.ClkEngCtrlADDR22]);
				}

				// Reload NVM into the device
				if (burned)
					ExecuteSDI(new byte[] { (byte)ClockEngCtrlADDR0WriteReg.Ctrl, (byte)ClockEngCtrlADDR0CtrlBitMask.WriteNVConfigRegExec | (byte)ClockEngCtrlADDR0CtrlBitMask.WriteEEPROMToRegister }); // Unlock Override Registers | Reload NVRAM

				// Wait for NVM Reload
				Thread.Sleep(1);

				//-------------------------------------------//
				// Restore initial register contents from mfg_code and distribution  lock to initial state if it was already set.
				//-------------------------------------------//

				ClearBit(ref regBuf[Register.ClkEngCtrlADDR36], (sbyte)ClockEngCtrlADDR37.ProgBitWriteEn);
				// Each restored bit goes back to the opposite of its burn setting, not to the
				// value read at the start.
				WriteRegister(Register.ClkEngCtrlADDR36, regBuf[Register.ClkEngCtrlADDR36]);

				// Wait
				Thread.Sleep(1);

				SetBit(ref regBuf[Register.ClkEngCtrlADDR30], (sbyte)ClockEngCtrlADDR30.PLLUpdateEn);
				WriteRegister(Register.ClkEngCtrlADDR30, regBuf[Register.ClkEngCtrlADDR30]);

				ClearBit(ref regBuf[Register.Ctrl1], (sbyte)ControlRegBits.NoBurnVddOTPCtrl);
				WriteRegister(Register.Ctrl1, regBuf[Register.Ctrl1]);

				// True only when the device reported OK after the burn.
				return burned;
			}
			return false;
		}

		public override bool BurnPart()
		{
			if (!SetOscillatorFamily()) {
				return false;
			}

			// Clearing the variant makes the next UpdateVariant read the buffer field again from
			// the burned part.
			variant = Variant.Unknown;
			return DoBurn();
		}

		public override void LoadPartNumbers(List<ComboBoxItemPart> aItems, string aPackage)
		{
			// An empty package adds no items, and a null package throws on Length.
			if (aPackage.Length > 0)
			{
				string prefix = "DSC100";
				string tempRanges = "EIL";
				string stabilities = "1235";

				// Suffix digits 1, 3 and 4 go with drive strengths 15, 25 and 40 pF, the same
				// pairing UpdateVariant uses for DSC8001, DSC8003 and DSC8004; digit 0 is passed
				// as the unprogrammed part.
				SetUnprogrammedPartData(aPackage, prefix + "0", tempRanges, stabilities, "L", "35");
				BreakoutPartNumbers(aItems, prefix + "1", DriveStrengthEnum.ds15PF, OutputStandardEnum.osCMOS);	// P4B4
				BreakoutPartNumbers(aItems, prefix + "3", DriveStrengthEnum.ds25PF, OutputStandardEnum.osCMOS);	// P4B5
				BreakoutPartNumbers(aItems, prefix + "4", DriveStrengthEnum.ds40PF, OutputStandardEnum.osCMOS);	// P4B8
			}
		}
	}
}
