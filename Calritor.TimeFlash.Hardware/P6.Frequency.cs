/*
 * Programs and measures a P6 oscillator's output frequency by reading and writing its registers
 * through the device link. InternalSetFrequency checks the socket, power and chip state, picks a
 * DCO frequency and output dividers, and calibrates the PLL1 DCO coarse setting by measuring three
 * trial settings and interpolating between them. It then writes the dividers, enables the output
 * and writes the feedback control word; SetFrequency wraps this with a ppm check and one retry. A
 * ClockWorks path instead loads a register image into die1Registers and calibrates up to four
 * feedback settings, and BurnClockWorksRegisters writes that image back under the programming
 * voltage. Register 0x08 is written with 123 or 134 before each group of accesses, and several
 * methods read-modify-write shared registers such as 0x13, so call order matters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Calritor.TimeFlash.Hardware
{
	public partial class P6 : Oscillator
	{
		/// <summary>
		/// dividerReg, divider3Reg and divider5Reg are used as register addresses. mDividerSelect
		/// and r4KHzDividerSelect are field values that are shifted into the divider bit fields of
		/// registers 0x10 and 0x11.
		/// </summary>
		private byte dividerReg = 0, divider3Reg = 0, divider5Reg = 0, mDividerSelect = 0xA, r4KHzDividerSelect = 0x14;

		/// <summary>
		/// Each per-type table has three entries and is indexed by (int)deviceType, so that cast
		/// must stay within 0..2. Only the low two bits of a pll1Default entry are checked, against
		/// register 0x14, in CalibPLL1DCO.
		/// </summary>
		private byte[] pll1DefaultRev3 = new byte[] { 0xFF, 0xB5, 0xB3 };
		private byte[] pllConfigRev3 = new byte[] { 0xFF, 0x0E, 0xCC };

		private byte[] pll1DefaultRev4 = new byte[] { 0xFA, 0xFF, 0xFF };
		private byte[] pllConfigRev4 = new byte[] { 0xFF, 0xFF, 0xFF };
		private byte[] pllConfigXfRev4 = new byte[] { 0xFF, 0xFF, 0x1F };
		/// <summary>
		/// The Mosflex set-up in InternalSetFrequency writes this entry unchanged to register 0x1D.
		/// </summary>
		private byte[] pll2Default = new byte[] { 0xFF, 0x0F, 0x0C };
		
		/// <summary>
		/// Register image indexed by register address. SetRegistersForClockWorks fills it,
		/// ClockWorksCalibDCO stores the calibrated coarse values at 0x38 + 6*i,
		/// SetClockWorksFrequency sets bit 0 of entry 0, and RestoreP6Registers writes it back.
		/// </summary>
		private byte[] die1Registers = new byte[128];

		/// <summary>
		/// Writes the image back in the same five address ranges that SetRegistersForClockWorks
		/// reads. Register 0x26 falls in a gap between the ranges and is written separately by
		/// BurnClockWorksRegisters. The method stops at the first failing range, so later ranges
		/// are then left unwritten.
		/// </summary>
		private bool RestoreP6Registers(byte[] registers)
		{
			if(!WriteRegisters(registers, 0x00, 0x06))
			{
				return false;
			}
			if (!WriteRegisters(registers, 0x09, 0x17))
			{
				return false;
			}
			if (!WriteRegisters(registers, 0x19, 0x20))
			{
				return false;
			}
			if (!WriteRegisters(registers, 0x22, 0x25))
			{
				return false;
			}
			if (!WriteRegisters(registers, 0x27, 0x4F))
			{
				return false;
			}
			return true;
		}

		protected virtual bool ExitTestMode()
		{
			byte value = 0xFF;
			// Registers 0x13, 0x26, 0x00 and 0x07 are accessed after 123 is written to 0x08.
			// Register 0x70 and the check of 0x6D are done after 134 is written.
			if (!WriteRegister(0x08, 123))
			{
				return false;
			}
			if (!ReadRegister(0x13, ref value))
			{
				return false;
			}
			// The mask 0xCF clears bits 4 and 5 and keeps every other bit of 0x13.
			value &= 0xCF;
			if (!WriteRegister(0x13, value))
			{
				return false;
			}
			if (!WriteRegister(0x26, 0xF5))
			{
				return false;
			}
			if (!ReadRegister(0x00, ref value))
			{
				return false;
			}
			SetBit(ref value, 0);
			if (!WriteRegister(0x00, value))
			{
				return false;
			}
			if (!WriteRegister(0x07, 164))
			{
				return false;
			}
			if (WriteRegister(0x08, 134))
			{
				if (!ReadRegister(0x70, ref value))
				{
					return false;
				}
				SetBit(ref value, 4);
				if (!WriteRegister(0x70, value))
				{
					return false;
				}
			}
			else
			{
				return false;
			}
			if (!WriteRegister(0x08, 123))
			{
				return false;
			}
			if (!ReadRegister(0x00, ref value))
			{
				return false;
			}
			// This is a read-back check: the method fails unless bit 0 of 0x00, set above, still
			// reads as 1.
			if ((value & 0x01) != 1)
			{
				return false;
			}
			if (WriteRegister(0x08, 134))
			{
				if (!ReadRegister(0x6D, ref value))
				{
					return false;
				}
			}
			else
			{
				return false;
			}
			// The low five bits of 0x6D must equal 9. For comparison, the value 0b101001 that
			// WaitForLock waits for also has 9 in its low five bits (0x29 & 0x1F = 9).
			if ((value & 0x1F) != 9)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Finds the PLL1 DCO coarse value (register 0x38) whose measured frequency matches
		/// f_target. It temporarily routes the selected output with mDividerSelect as its divider,
		/// measures three preset coarse steps, fits a quadratic through them with Li2ndt, writes
		/// the rounded result and then restores the output register. The result is a bool; the
		/// chosen coarse value stays in 0x38, where callers such as ClockWorksCalibDCO read it
		/// back.
		/// </summary>
		protected virtual bool CalibPLL1DCO(uint f_target)
		{
			byte rvalue = 0xFF;
			byte outputReg;
			byte savedOutput;
			byte savedCtl3 = 0;
			if (!WriteRegister(0x08, 123))
			{
				return false;
			}
			// Each branch saves the output register it changes so it can be restored at the end.
			// Any other clkOutput value fails before anything is written.
			if (clkOutput == ClkOutput.OUT1)
			{
				if (!ReadRegister(0x0C, ref rvalue))
				{
					return false;
				}
				savedOutput = rvalue;
				outputReg = 0x0C;
				rvalue = (byte)((rvalue & 0xE3) | 0x1C);
				if (!WriteRegister(0x0C, rvalue))
				{
					return false;
				}
				if (!ReadRegister(0x10, ref rvalue))
				{
					return false;
				}
				rvalue = (byte)((rvalue & 0xC0) | mDividerSelect);
				if (!WriteRegister(0x10, rvalue))
				{
					return false;
				}
			}
			else if (clkOutput == ClkOutput.OUT2)
			{
				if (!ReadRegister(0x0D, ref rvalue))
				{
					return false;
				}
				savedOutput = rvalue;
				outputReg = 0x0D;
				rvalue = (byte)((rvalue & 0xF1) | 0x0E);
				if (!WriteRegister(0x0D, rvalue))
				{
					return false;
				}
				if (!ReadRegister(0x10, ref rvalue))
				{
					return false;
				}
				rvalue = (byte)((rvalue & 0xC0) | (mDividerSelect << 3));
				if (!WriteRegister(0x10, rvalue))
				{
					return false;
				}
			}
			else if (clkOutput == ClkOutput.CTL3)
			{
				if (!ReadRegister(0x0A, ref rvalue))
				{
					return false;
				}
				savedCtl3 = rvalue;
				rvalue = (byte)((rvalue & 0x7F) | 0x80);
				if (!WriteRegister(0x0A, rvalue))
				{
					return false;
				}
				if (!ReadRegister(0x0B, ref rvalue))
				{
					return false;
				}
				savedOutput = rvalue;
				outputReg = 0x0B;
				rvalue = (byte)((rvalue & 0xFC) | 0x03);
				if (!WriteRegister(0x0B, rvalue))
				{
					return false;
				}
				if (!ReadRegister(0x11, ref rvalue))
				{
					return false;
				}
				rvalue = (byte)((rvalue & 0x80) | (mDividerSelect << 4));
				if (!WriteRegister(0x11, rvalue))
				{
					return false;
				}
			}
			else
			{
				return false;
			}
			// Written while 0x08 still holds 123 from the start of the method.
			if (!WriteRegister(dividerReg, 10))
			{
				return false;
			}

			byte pll1Default;
			byte pllConfig;
			byte pllConfigXf = 0;
			if (dieRev == DieRevision.Rev4)
			{
				pll1Default = pll1DefaultRev4[(int)deviceType];
				pllConfig = pllConfigRev4[(int)deviceType];
				pllConfigXf = pllConfigXfRev4[(int)deviceType];
			}
			else
			{
				pll1Default = pll1DefaultRev3[(int)deviceType];
				pllConfig = pllConfigRev3[(int)deviceType];
			}

			int dcoTrim;
			byte[] coarseSteps;
			if (deviceType == DeviceType.Type_A)
			{
				dcoTrim = 36474;
				coarseSteps = new byte[] { 9, 16, 20 };
			}
			else if (deviceType == DeviceType.Type_B)
			{
				dcoTrim = 36474;
				coarseSteps = new byte[] { 28, 41, 50 };
			}
			else
			{
				dcoTrim = 25356;
				coarseSteps = new byte[] { 85, 133, 175 };
			}

			if (!WriteRegister(0x08, 134))
			{
				return false;
			}
			// The 16-bit trim is split little-endian: 36474 (0x8E7A) writes 0x7A to 0x78 and 0x8E
			// to 0x79.
			if (!WriteRegister(0x78, (byte)(dcoTrim & 0xFF)) || !WriteRegister(0x79, (byte)(dcoTrim >> 8)))
			{
				return false;
			}

			int[] measured = new int[3];
			rvalue = 0xFF;
			if (!WriteRegister(0x08, 123))
			{
				return false;
			}
			if (!WriteRegister(0x38, coarseSteps[0]))
			{
				return false;
			}
			if (!ReadRegister(0x14, ref rvalue))
			{
				return false;
			}
			// The low two bits of register 0x14 must still hold the expected power-on default for
			// this revision and device type; the Mosflex set-up clears bits 2..3 and ClockWorks data
			// sets bits 4..7 before calibrating. Any other value aborts before anything is calibrated.
			if ((rvalue & 0x03) != (pll1Default & 0x03))
			{
				return false;
			}
			if (!WriteRegister(0x13, 0))
			{
				return false;
			}
			if (!ExitTestMode())
			{
				return false;
			}
			if (!WriteRegister(0x08, 134) || !WriteRegister(0x73, 0x40))
			{
				return false;
			}
			if (!WriteRegister(0x08, 123))
			{
				return false;
			}
			if (!WriteRegister(0x18, pllConfig))
			{
				return false;
			}
			if (dieRev == DieRevision.Rev4)
			{
				if (!ReadRegister(0x03, ref rvalue))
				{
					return false;
				}
				// Only on Rev4: the per-type value is ORed into 0x03 starting at bit 3; bits
				// already set there stay set.
				rvalue |= (byte)(pllConfigXf << 3);
				if (!WriteRegister(0x03, rvalue))
				{
					return false;
				}
			}
			// After each coarse step the method waits 10 ms before measuring. Passing coarse = 1
			// skips the kHz rescaling in InternalMeasureFrequency, so readings stay in raw units
			// times 10. Any zero or failed (-1) reading aborts.
			for (int i = 0; i < coarseSteps.Length; ++i)
			{
				if (!WriteRegister(0x38, coarseSteps[i]))
				{
					return false;
				}
				Thread.Sleep(10);
				measured[i] = InternalMeasureFrequency(0, 1) * 10;
				if (measured[i] <= 0)
				{
					return false;
				}
			}
			// A result outside 0..255 wraps when it is cast to byte.
			byte coarse = (byte)biRound(Li2ndt(f_target, measured, coarseSteps));
			if (!WriteRegister(0x38, coarse))
			{
				return false;
			}
			Thread.Sleep(10);
			int result = InternalMeasureFrequency(0, 1) * 10;
			// The CTL3 branch is the only one that uses 0x0B, so this identifies it and restores
			// 0x0A only there.
			if (outputReg == 0x0B && !WriteRegister(0x0A, savedCtl3))
			{
				return false;
			}
			if (!WriteRegister(outputReg, savedOutput))
			{
				return false;
			}
			if (!WriteRegister(0x08, 134) || !WriteRegister(0x73, 0))
			{
				return false;
			}
			// The final measurement is used only to confirm that the device still responds.
			return result > 0;
		}

		/// <summary>
		/// Quadratic Lagrange interpolation: it evaluates at new_freq the parabola through the
		/// points (freqOut[i], coarse[i]). Example: if measured = {100, 200, 300}, coarse = {9, 16,
		/// 20} and new_freq = 200, then the first and third terms are 0 and the middle term is
		/// 16·(100)(−100)/((100)(−100)) = 16. A zero target or reading returns 0.
		/// </summary>
		private double Li2ndt(uint new_freq, int[] freqOut, byte[] coarse)
		{
			if (new_freq == 0 || freqOut[0] == 0 || freqOut[1] == 0 || freqOut[2] == 0)
			{
				return 0;
			}
			return li2ndpartialt(new_freq, freqOut[0], coarse[0], freqOut[1], freqOut[2])
				+ li2ndpartialt(new_freq, freqOut[1], coarse[1], freqOut[0], freqOut[2])
				+ li2ndpartialt(new_freq, freqOut[2], coarse[2], freqOut[0], freqOut[1]);
		}

		/// <summary>
		/// One Lagrange basis term. It returns 0 instead of dividing by zero when two measured
		/// frequencies are equal. Converting to long keeps the product of the frequency differences
		/// from overflowing int.
		/// </summary>
		private double li2ndpartialt(uint newF, int freq, byte coarse, int f1, int f2)
		{
			double delta1 = freq - f1;
			double delta2 = freq - f2;
			if (delta1 == 0 || delta2 == 0)
			{
				return 0;
			}
			return (long)coarse * ((long)newF - f1) * ((long)newF - f2) / delta1 / delta2;
		}

		/// <summary>
		/// Rounds half away from zero: 2.5 gives 3 and −2.5 gives −3. A value of exactly 0 takes
		/// the Ceiling branch and returns 0.
		/// </summary>
		private long biRound(double value)
		{
			if (value > 0)
			{
				return (long)Math.Floor(value + 0.5);
			}
			return (long)Math.Ceiling(value - 0.5);
		}

		/// <summary>
		/// Selects clock idx, starts a measurement and polls the status until it is no longer Busy.
		/// It then reads four bytes as a little-endian count. Every failure returns −1, so callers
		/// treat any negative result as an error.
		/// </summary>
		private int InternalMeasureFrequency(int idx, byte coarse = 0)
		{
			if (!device.WriteCommand(Device.Command.SelectClock, new byte[] { (byte)idx }))
			{
				return -1;
			}
			if (!device.WriteCommand(Device.Command.MeasureFrequency, new byte[] { coarse }))
			{
				return -1;
			}
			byte status;
			do
			{
				status = device.GetStatus();
			} while (status == Device.Status.Busy);
			if (status != Device.Status.OK)
			{
				return -1;
			}
			byte[] response = new byte[4];
			if (!device.ReadCommand(Device.Command.GetFrequency, response))
			{
				return -1;
			}
			// Example: response {0x00, 0x00, 0x06, 0x00} gives 0x00060000 = 393216.
			uint rvalue = (uint)((response[3] << 24) | (response[2] << 16) | (response[1] << 8) | response[0]);
			// In kHz mode with coarse 0, the raw count is multiplied by 1000 and divided by the
			// post divider read from the chip.
			if (OutKHz && coarse == 0)
			{
				if (!WriteRegister(0x08, 123))
				{
					return -1;
				}
				uint divider = 0;
				if (dieRev == DieRevision.Rev4)
				{
					byte cDivider = 0xFF;
					if (!ReadRegister(divider3Reg, ref cDivider))
					{
						return -1;
					}
					divider = cDivider;
				}
				else
				{
					byte divider1 = 0xFF, divider2 = 0xFF;
					if (!ReadRegister(0x03, ref divider1) || !ReadRegister(0x04, ref divider2))
					{
						return -1;
					}
					// On Rev3 the divider field is bits 3..7 of 0x03 joined with bits 0..2 of
					// 0x04, then (field + 1) * 2. Example: 0x03 = 0x28 and 0x04 = 0 give field 5,
					// so the divider is 12.
					divider = (uint)(((byte)((divider1 >> 3) | (divider2 << 5)) + 1) * 2);
				}
				rvalue = (uint)Math.Round((rvalue * 1000.0) / divider);
			}
			return (int)rvalue;
		}

		/// <summary>
		/// Sets bit 3 of 0x13, then polls 0x6D up to 31 times for the value 0b101001. It sleeps 10
		/// ms once, after the eleventh read. It returns false if that value never appears.
		/// </summary>
		private bool WaitForLock()
		{
			byte value = 0xFF;
			if (!WriteRegister(0x08, 123))
			{
				return false;
			}
			if (!ReadRegister(0x13, ref value))
			{
				return false;
			}
			SetBit(ref value, 3);
			if (!WriteRegister(0x13, value))
			{
				return false;
			}
			if (!WriteRegister(0x08, 134))
			{
				return false;
			}
			for (int i = 0; i < 31; ++i)
			{
				if (!ReadRegister(0x6D, ref value))
				{
					return false;
				}
				if (value == 0b101001)
				{
					return true;
				}
				if (i == 10)
				{
					Thread.Sleep(10);
				}
			}
			return false;
		}

		/// <summary>
		/// Bank values outside 1..2 leave the registers untouched and count as success.
		/// </summary>
		private bool SelectBank()
		{
			if (defaultBank < 1 || defaultBank > 2)
			{
				return true;
			}
			if (!WriteRegister(0x08, 123))
			{
				return false;
			}
			byte value = 0xFF;
			if (!ReadRegister(0x12, ref value))
			{
				return false;
			}
			// The mask 0xF3 clears bits 2 and 3 of 0x12.
			value &= 0xF3;
			if (!WriteRegister(0x12, value))
			{
				return false;
			}
			if (!ReadRegister(0x13, ref value))
			{
				return false;
			}
			// Keeps bits 6..7 of 0x13, clears bits 1..5 (including bit 3, which WaitForLock sets
			// again) and puts defaultBank − 1 in bit 0: bank 1 gives 0 and bank 2 gives 1.
			value = (byte)((value & 0xC0) | ((defaultBank - 1) & 0x01));
			if (!WriteRegister(0x13, value))
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// The order matters: the family is set and test mode is left before the output is enabled,
		/// the bank is chosen and lock is awaited, and only then is the frequency measured. The
		/// result is stored in clocks[idx] only on success.
		/// </summary>
		public override bool MeasureFrequency(int idx)
		{
			if (!SetOscillatorFamily())
			{
				return false;
			}
			if (!ExitTestMode())
			{
				return false;
			}
			if (!EnableOutput(true))
			{
				return false;
			}

			if (!SelectBank())
			{
				return false;
			}
			if (!WaitForLock())
			{
				return false;
			}
			int measuredFrequency = InternalMeasureFrequency(idx);
			if (measuredFrequency < 0)
			{
				return false;
			}
			clocks[idx] = (uint)measuredFrequency;
			return true;
		}

		public override bool MeasureCurrent()
		{
			// The result of switching the output off is ignored. The 10 ms wait comes before the
			// base class measures the current.
			EnableOutput(false);
			Thread.Sleep(10);
			return base.MeasureCurrent();
		}

		/// <summary>
		/// Routes and enables the chosen output. With alwaysOn false the extra enable bit stays
		/// clear, and in kHz mode on CTL3 and Rev4 OUT2 r4KHzDividerSelect is used instead of
		/// mDividerSelect. Branches that end with no failed register access return true.
		/// </summary>
		private bool EnableOutput(bool alwaysOn)
		{
			if (!WriteRegister(0x08, 123))
			{
				return false;
			}
			byte rvalue = 0xFF;
			byte outputDiv = 0xFF;
			byte enableOutBits = 0x00;
			if (!ReadRegister(0x10, ref outputDiv))
			{
				return false;
			}
			if (clkOutput == ClkOutput.OUT1)
			{
				if (alwaysOn)
				{
					enableOutBits = 0x10;
				}
				if (!ReadRegister(0x0C, ref rvalue))
				{
					return false;
				}
				// Keeps bits 0, 1 and 7 of 0x0C, sets bits 2 and 3, and adds bit 4 when alwaysOn
				// is true.
				rvalue = (byte)((rvalue & 0x83) | 0x0C | enableOutBits);
				if (!WriteRegister(0x0C, rvalue))
				{
					return false;
				}
				if (OutKHz && dieRev == DieRevision.Rev3)
				{
					outputDiv = (byte)((outputDiv & 0xF8) | mDividerSelect);
					if (!WriteRegister(0x10, outputDiv))
					{
						return false;
					}
				}
			}
			else if (clkOutput == ClkOutput.CTL3)
			{
				enableOutBits = (byte)(alwaysOn ? 0x02 : 0x00);
				if (!ReadRegister(0x0A, ref rvalue))
				{
					return false;
				}
				rvalue = (byte)((rvalue & 0x7F) | (1 << 7));
				if (!WriteRegister(0x0A, rvalue))
				{
					return false;
				}
				if (!ReadRegister(0x0B, ref rvalue))
				{
					return false;
				}
				// Bit 0 of 0x0B is always set and bit 1 is set only when alwaysOn is true. Bits
				// 2..7 are kept.
				rvalue = (byte)((rvalue & 0xFC) | 1 | enableOutBits);
				if (!WriteRegister(0x0B, rvalue))
				{
					return false;
				}
				if (OutKHz)
				{
					byte divider = alwaysOn ? mDividerSelect : r4KHzDividerSelect;
					if (!ReadRegister(0x11, ref outputDiv))
					{
						return false;
					}
					outputDiv = (byte)((outputDiv & 0x8f) | divider << 4);
					if (!WriteRegister(0x11, outputDiv))
					{
						return false;
					}
				}
			}
			else
			{
				// This branch handles OUT2 and any clkOutput other than OUT1 or CTL3.
				if (alwaysOn)
				{
					enableOutBits = 8;
				}
				if (!ReadRegister(0x0D, ref rvalue))
				{
					return false;
				}
				// Keeps bits 0, 6 and 7 of 0x0D, sets bits 1 and 2, and adds bit 3 when alwaysOn
				// is true.
				rvalue = (byte)((rvalue & 0xC1) | 0x06 | enableOutBits);
				if (!WriteRegister(0x0D, rvalue))
				{
					return false;
				}
				if (OutKHz)
				{
					if (dieRev == DieRevision.Rev3)
					{
						outputDiv = (byte)((outputDiv & 0xC7) | (mDividerSelect << 3));
						if (!WriteRegister(0x10, outputDiv))
						{
							return false;
						}
					}
					else
					{
						byte regDivider = 0x00;
						byte divider = alwaysOn ? mDividerSelect : r4KHzDividerSelect;
						outputDiv = (byte)((outputDiv & 0xC7) | (divider << 3));
						if (alwaysOn)
						{
							if (!ReadRegister(divider5Reg, ref regDivider))
							{
								return false;
							}
						}
						// When the output is off, 0 is written to dividerReg. When it is on, the
						// value read from divider5Reg is written. Register 0x10 is written only
						// after this succeeds.
						if (!WriteRegister(dividerReg, regDivider))
						{
							return false;
						}
						else if (!WriteRegister(0x10, outputDiv))
						{
							return false;
						}
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Writes the feedback multiplier as a 5-bit integer part and a 21-bit fraction across
		/// 0x2B..0x2E, then waits for lock. Example: n_f = 15.5 gives n_norm 15 and n_frac 1048575
		/// (0xFFFFF), which writes 0xEF, 0xFF, 0xFF and 0x01. Bit 3 of register 19 (0x13) is
		/// cleared before the write, and WaitForLock sets it again.
		/// </summary>
		private bool WriteFCW(double n_f)
		{
			int n_norm = (int)Math.Truncate(n_f);
			int n_frac = (int)((n_f - n_norm) * (Math.Pow(2.0, 21.0) - 1.0));
			if (!WriteRegister(8, 123))
			{
				return false;
			}
			byte rvalue = 255;
			if (!ReadRegister(19, ref rvalue))
			{
				return false;
			}
			ClearBit(ref rvalue, 3);
			if (!WriteRegister(19, rvalue))
			{
				return false;
			}
			if (!WriteRegister(43, (byte)(((n_frac << 5) & 224) | (n_norm & 31))) || !WriteRegister(44, (byte)((n_frac >> 3) & 255)) || !WriteRegister(45, (byte)((n_frac >> 11) & 255)) || !WriteRegister(46, (byte)((n_frac >> 19) & 3)))
			{
				return false;
			}
			return WaitForLock();
		}

		/// <summary>
		/// Empty or missing ClockWorks data fails with IncompatibleFrequency. Otherwise
		/// LoadP6Registers(1) is called and then the same five ranges that RestoreP6Registers
		/// writes are read into die1Registers.
		/// </summary>
		private bool SetRegistersForClockWorks()
		{
			if (ClockWorksData == null || ClockWorksData.Count <= 0)
			{
				errorCode = OscillatorErrorCode.IncompatibleFrequency;
				return false;
			}
			if (!LoadP6Registers(1))
			{
				return false;
			}
			if (!ReadRegisters(ref die1Registers, 0x00, 0x06))
			{
				return false;
			}
			if (!ReadRegisters(ref die1Registers, 0x09, 0x17))
			{
				return false;
			}
			if (!ReadRegisters(ref die1Registers, 0x19, 0x20))
			{
				return false;
			}
			if (!ReadRegisters(ref die1Registers, 0x22, 0x25))
			{
				return false;
			}
			if (!ReadRegisters(ref die1Registers, 0x27, 0x4F))
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Register 0x14 is saved and its bit 4 cleared during calibration, then restored. For each
		/// of the four feedback entries, the keys take the form "1-fb1_fcw_n" for die 1.
		/// </summary>
		private bool ClockWorksCalibDCO(byte die)
		{
			byte savedReg;
			byte[] dac_reg = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF };
			byte rvalue = 0xFF;
			if (!ReadRegister(0x14, ref rvalue))
			{
				return false;
			}
			savedReg = rvalue;
			rvalue = (byte)(rvalue & 0b11101111);
			if (!WriteRegister(0x14, rvalue))
			{
				return false;
			}
			for (int iFib = 0; iFib < dac_reg.Length; iFib++)
			{
				byte n = 0;
				uint f = 0;
				string key = String.Format("{0:G}-fb{1:G}_fcw_n", die, iFib + 1);
				if (!LookupValue(key, out n))
				{
					return false;
				}
				key = String.Format("{0:G}-fb{1:G}_fcw_f", die, iFib + 1);
				if (!LookupValue(key, out f))
				{
					return false;
				}
				// The multiplier is n + f/2^21, and the target is that multiplier times 18 MHz.
				// Example: n = 16 and f = 1048576 give 16.5, so ftarg is 297,000,000.
				double fbMultiplier = n + (f / Math.Pow(2, 21));
				uint ftarg = (uint)Math.Round(fbMultiplier * 18000000);
				// Entries with a multiplier of 1 or less are skipped and keep 0xFF in dac_reg. The
				// calibrated value from 0x38 is copied to 0x38, 0x3E, 0x44 or 0x4A and into the
				// image.
				if (fbMultiplier > 1)
				{
					if (!CalibPLL1DCO(ftarg))
					{
						return false;
					}
					if (!WriteRegister(8, 123))
					{
						return false;
					}
					if (!ReadRegister(0x38, ref dac_reg[iFib]))
					{
						return false;
					}
					if (!WriteRegister((byte)(0x38 + iFib * 6), dac_reg[iFib]))
					{
						return false;
					}
					die1Registers[0x38 + iFib * 6] = dac_reg[iFib];
				}
			}
			// 0x38 ends up holding the first entry's value, and 0x39..0x3D are rewritten from the
			// image that was read before calibration.
			if (!WriteRegister(0x38, dac_reg[0]))
			{
				return false;
			}
			if (!WriteRegister(0x14, savedReg))
			{
				return false;
			}
			for (int i = 0; i < 5; i++)
			{
				if (!WriteRegister((byte)(0x39 + i), die1Registers[0x39 + i]))
				{
					return false;
				}
			}
			return true;
		}

		private bool SetClockWorksFrequency()
		{
			if (!SetRegistersForClockWorks())
			{
				errorCode = OscillatorErrorCode.ClockWorksFileError;
				return false;
			}
			if (!ClockWorksCalibDCO(1))
			{
				return false;
			}
			// Sets bit 0 of register 0 in the image before it is written back.
			die1Registers[0] |= 1;
			byte out1Enable = 0;
			if (!LookupValue("1-out1_en_sel", out out1Enable))
			{
				return false;
			}
			byte out2Enable = 0;
			if (!LookupValue("1-out2_en_sel", out out2Enable))
			{
				return false;
			}
			byte ctl3Enable = 0;
			if (!LookupValue("1-ctl3_en_sel", out ctl3Enable))
			{
				return false;
			}
			// Priority is OUT1, then OUT2, then CTL3 (Rev4 only). If none of them is enabled,
			// clkOutput keeps its previous value.
			if (out1Enable > 0)
			{
				clkOutput = ClkOutput.OUT1;
			}
			else if (out2Enable > 0)
			{
				clkOutput = ClkOutput.OUT2;
			}
			else if (dieRev == DieRevision.Rev4 && ctl3Enable > 0)
			{
				clkOutput = ClkOutput.CTL3;
			}
			if (!SelectBank())
			{
				return false;
			}
			if (!WaitForLock())
			{
				return false;
			}
			if (!EnableOutput(true))
			{
				return false;
			}
			Thread.Sleep(100);
			return true;
		}

		/// <summary>
		/// Returns the allowed DCO range as [min, max] for an output frequency in MHz. For mode 1:
		/// above 50 the range is 112..168, strictly between 26 and 28.333 it is 120..170, and
		/// otherwise 120..160. For other modes: strictly between 75 and 75.5 the upper limit is
		/// just under 320, and otherwise the range is 216..300.
		/// </summary>
		private double[] FdcoMaxMin(double freq, byte pllMode)
		{
			double[] rval = new double[2];
			if (pllMode == 1)
			{
				if (freq > 50)
				{
					rval[0] = 112;
					rval[1] = 168;
					return rval;
				}
				else if (26 < freq && freq < 28.333)
				{
					rval[0] = 120;
					rval[1] = 170;
					return rval;
				}
				else
				{
					rval[0] = 120;
					rval[1] = 160;
					return rval;
				}
			}
			else
			{
				if (75 < freq && freq < 75.5)
				{
					rval[0] = 216;
					rval[1] = 320 - 0.00000001;
					return rval;
				}
				else
				{
					rval[0] = 216;
					rval[1] = 300;
					return rval;
				}
			}
		}

		private bool InternalSetFrequency(int idx, uint targetFrequency)
		{
			byte socket = socketCode;
			// Only socket codes 0, 1, 2 and 6 are accepted.
			if (socket > 2 && socket != 6)
			{
				errorCode = OscillatorErrorCode.WrongSocket;
				return false;
			}
			if (!SetOscillatorFamily())
			{
				return false;
			}
			if (targetFrequency < MinFrequency * Multiplier || targetFrequency > MaxFrequency * Multiplier)
			{
				return false;
			}
			if (!device.TurnOnVdd(2500, true))
			{
				errorCode = OscillatorErrorCode.PowerFailure;
				return false;
			}
			if (!EnableSDI())
			{
				return false;
			}
			if (!WriteRegister(8, 123))
			{
				return false;
			}
			byte regValue = 0, rvalue = 0;
			// If registers 0x79..0x7D all read 0, the part is treated as not responding.
			for (byte reg = 0x79; reg <= 0x7D; ++reg)
			{
				if (!ReadRegister(reg, ref regValue))
				{
					return false;
				}
				rvalue |= regValue;
			}
			if (rvalue == 0)
			{
				errorCode = OscillatorErrorCode.NoResponse;
				return false;
			}
			if (IsP6Programmed())
			{
				errorCode = OscillatorErrorCode.AlreadyProgrammed;
				return false;
			}
			if (Mosflex)
			{
				// Bits 2 and 3 of the Rev4 default are cleared before it is written to 0x14.
				byte reg14 = (byte)(pll1DefaultRev4[(int)deviceType] & 0xF3);
				byte reg1D = pll2Default[(int)deviceType];
				if (!WriteRegister(0x14, reg14) || !WriteRegister(0x1D, reg1D))
				{
					return false;
				}
				byte reg0A = (1 << 1);
				if (clkOutput == ClkOutput.CTL3)
				{
					reg0A |= (1 << 7);
					byte reg11 = (byte)(mDividerSelect << 4);
					if (!WriteRegister(0x0B, 0x1D) || !WriteRegister(0x11, reg11))
					{
						return false;
					}
				}
				else if (clkOutput == ClkOutput.OUT2)
				{
					byte reg0D = 6;
					if (P5P6DriveStrength == P5P6DriveStrengthEnum.p6dsHigh)
					{
						SetBit(ref reg0D, 7);
					}
					byte reg10 = (byte)(mDividerSelect << 3);
					if (!WriteRegister(0x0D, reg0D) || !WriteRegister(0x10, reg10))
					{
						return false;
					}
					if (!WriteRegister(0x0B, (1 << 3)))
					{
						return false;
					}
				}
				if (!WriteRegister(0x0A, reg0A))
				{
					return false;
				}
				if (!WriteRegister(0x03, 0x04))
				{
					return false;
				}
				byte reg25 = 0xFF;
				if (!ReadRegister(0x25, ref reg25))
				{
					return false;
				}
				reg25 |= (1 << 5);
				if (!WriteRegister(0x25, reg25))
				{
					return false;
				}
				if (!WriteRegister(0x04, 0x10))
				{
					return false;
				}
				// Output-enable and standby input modes get a pull-up, which sets bit 3 of 0x06.
				// The standby modes with or without pull-up select standby behaviour, and every
				// other mode selects tristate.
				if (inputControl == InputControlEnum.icOutputEnable || inputControl == InputControlEnum.icStandby)
				{
					inputPU = InputPU.PullUp;
				}
				else
				{
					inputPU = InputPU.None;
				}
				if (inputPU == InputPU.PullUp)
				{
					byte reg06 = 0xFF;
					if (!ReadRegister(0x06, ref reg06))
					{
						return false;
					}
					SetBit(ref reg06, 3);
					if (!WriteRegister(0x06, reg06))
					{
						return false;
					}
				}
				if (inputControl == InputControlEnum.icStandby || inputControl == InputControlEnum.icStandbyNoPU)
				{
					enBehavior = ENBehavior.Standby;
				}
				else
				{
					enBehavior = ENBehavior.Tristate;
				}
			}
			double f_targ = targetFrequency / 1000000.0;
			double f_dco;
			double n_mult = 18;
			double n_frac = 2097152;
			int int_n;
			double frac;
			double dividers;
			double divider3 = 0;
			// Targets below 1 MHz use the kHz divider search, which returns the DCO frequency,
			// divider3 and the main divider. The else branch keeps divider3 at 0, which the
			// kHz-mode calibration target below multiplies by.
			if (targetFrequency < 1000000)
			{
				double[] fdco_rslt;
				if (LookUpPartNumberAndCheckCC(GeneratePartNumber()))
				{
					fdco_rslt = FreqVectorCalcKhz_old(f_targ, true, (byte)deviceType);
				}
				else
				{
					fdco_rslt = FreqVectorCalcKhz_new(f_targ, true, (byte)deviceType);
				}
				f_dco = fdco_rslt[0];
				divider3 = (int)fdco_rslt[1];
				dividers = (int)fdco_rslt[2];
			}
			else
			{
				List<double> fdco_vect = new List<double>();
				bool allowOdd = false;
				fdco_vect.AddRange(FdcoNew(ProgramFrequency, (byte)deviceType, allowOdd));
				// Fall back to odd multipliers when no even one fits the DCO range
				if (!fdco_vect.Any())
				{
					allowOdd = true;
					fdco_vect.AddRange(FdcoNew(ProgramFrequency, (byte)deviceType, allowOdd));
				}
				f_dco = FvcoTargetClosest(fdco_vect, 280);
				dividers = f_dco / f_targ;
			}
			// Splits f_dco/18 into an integer part and a 21-bit fraction. Example: f_dco 300 gives
			// 16.667, so int_n is 16 and frac is round(0.6667 × 2097152) = 1398101.
			int_n = (int)(f_dco / n_mult);
			frac = Math.Round((f_dco / n_mult - int_n) * n_frac);
			double fvco_real = int_n + frac / n_frac;

			if (!WriteRegister(8, 124))
			{
				return false;
			}
			// The ClockWorks path returns here and skips the computed dividers and FCW.
			if (ProgramClockWorks)
			{
				if (!SetClockWorksFrequency())
				{
					return false;
				}
				errorCode = OscillatorErrorCode.NoError;
				return true;
			}
			if (OutKHz)
			{
				// The calibration target is the DCO frequency in Hz: dividers × targetFrequency,
				// also multiplied by divider3 in kHz mode.
				if (!CalibPLL1DCO((uint)(dividers * divider3 * targetFrequency)))
				{
					return false;
				}
			}
			else
			{
				if (!CalibPLL1DCO((uint)(dividers * targetFrequency)))
				{
					return false;
				}
			}
			if (!WriteRegister(8, 123))
			{
				return false;
			}
			// The main divider goes to divider5Reg for Rev4 kHz OUT2 and for non-kHz DSC6003, and
			// to dividerReg otherwise. Convert.ToInt16 rounds to nearest, and the byte cast keeps
			// only the low 8 bits.
			byte dividerAddr = dividerReg;
			if (OutKHz && dieRev == DieRevision.Rev4 && clkOutput == ClkOutput.OUT2)
			{
				dividerAddr = divider5Reg;
			}
			if (!OutKHz && variant == Variant.DSC6003)
			{
				dividerAddr = divider5Reg;
			}
			if (!WriteRegister(dividerAddr, (byte)Convert.ToInt16(dividers)))
			{
				return false;
			}
			if (OutKHz)
			{
				if (dieRev == DieRevision.Rev3)
				{
					byte d3 = 0xFF;
					byte d4 = 0xFF;
					if (!ReadRegister(0x03, ref d3) || !ReadRegister(0x04, ref d4))
					{
						return false;
					}
					uint a_mult = Convert.ToUInt32(divider3);
					// On Rev3 divider3 is split: its low five bits go into bits 3..7 of 0x03 and
					// its next three bits into bits 0..2 of 0x04. All other bits are kept.
					d3 = (byte)((d3 & 0x07) | (byte)(a_mult << 3));
					d4 = (byte)((d4 & 0xF8) | (byte)(a_mult >> 5));
					if (!WriteRegister(0x03, d3) || !WriteRegister(0x04, d4))
					{
						return false;
					}
				}
				else if (!WriteRegister(divider3Reg, (byte)Convert.ToInt16(divider3)))
				{
					return false;
				}
			}
			if (!EnableOutput(true))
			{
				return false;
			}
			if (!WriteRegister(8, 123))
			{
				return false;
			}
			if (!WriteRegister(0x0E, 0))
			{
				return false;
			}
			// The FCW is written last, after the dividers and the output are set, and WriteFCW
			// waits for lock.
			if (!WriteFCW(fvco_real))
			{
				return false;
			}
			Thread.Sleep(100);
			errorCode = OscillatorErrorCode.NoError;
			return true;
		}

		/// <summary>
		/// Computes the DCO frequency and the two divider values for a low output frequency.
		/// </summary>
		/// 
		/// <param name="freq">Target frequency</param>
		/// <param name="fourPin">True if 4 pin config</param>
		/// <param name="pll_mode">PLL mode</param>
		/// <returns> Array of doubles that store the DCO frequency and the two divider values </returns>
		private double[] FreqVectorCalcKhz_new(double freq, bool fourPin, byte pll_mode)
		{
			double[] fvectorKhz = new double[3];
			int max_dco;
			int f_pll;

			// With fourPin true, pll_mode 1 uses a 140 maximum and any other mode uses 280.
			if (fourPin)
			{
				if (pll_mode == 1)
				{
					f_pll = 1;
					max_dco = 140;
				}
				else
				{
					f_pll = 3;
					max_dco = 280;
				}
			}
			else
			{
				f_pll = 1;
				max_dco = 140;
			}

			double[] minmax = FdcoMaxMin(freq, (byte)f_pll);
			// Both dividers are chosen near the square root of max_dco/freq, and an odd root is
			// split into the even pair n1+1 and n1−1. Example: freq 0.032768 with max 140 gives
			// floor 4272, root 65, so nres is 66, dres is 64 and the DCO is about 138.41.
			int n1 = (int)Math.Round(Math.Pow((int)(max_dco / freq), 0.5));

			int nres, dres;
			if (n1 % 2 == 1)
			{
				nres = n1 + 1;
				dres = n1 - 1;
			}
			else
			{
				nres = n1;
				dres = n1;
			}

			if (nres > 255)
			{
				nres = 255;
			}

			if (dres > 255)
			{
				dres = 255;
			}

			fvectorKhz[0] = nres * dres * freq;
			fvectorKhz[1] = nres;
			fvectorKhz[2] = dres;
			return fvectorKhz;
		}
		/// <summary>
		/// Searches the divider pair whose DCO frequency lies closest to the maximum DCO frequency
		/// for a low output frequency.
		/// </summary>
		/// 
		/// <param name="freq">Target frequency</param>
		/// <param name="fourPin">True if 4 pin config</param>
		/// <param name="pll_mode">PLL mode</param>
		/// <returns> Array of doubles that store the DCO frequency and the two divider values </returns>
		private double[] FreqVectorCalcKhz_old(double freq, bool fourPin, byte pll_mode)
		{
			int f_pll, max_dco, n1, nres, dres;
			double fcalc, fres, bestError, current;

			double[] minmax;
			double[] fvectorKhz = new double[3];

			if (fourPin)
			{
				if (pll_mode == 1)
				{
					f_pll = 1;
					max_dco = 140;
				}
				else
				{
					f_pll = 3;
					max_dco = 280;
				}
			}
			else
			{
				f_pll = 1;
				max_dco = 140;
			}

			minmax = FdcoMaxMin(freq, (byte)f_pll);

			// Tries 255 × 254 first. If that is below the range minimum, the result is all zeros.
			// If it is still below max_dco, that pair is used.
			n1 = 255;
			nres = 254;

			bestError = max_dco;
			dres = max_dco;

			fcalc = freq * n1 * nres;

			if (fcalc < minmax[0])
			{
				return fvectorKhz;
			}
			else if (fcalc < max_dco)
			{
				fvectorKhz[0] = fcalc;
				fvectorKhz[1] = n1;
				fvectorKhz[2] = nres;
				return fvectorKhz;
			}
			else
			{
				// Otherwise, for each n2 from 2 to 255, the other divider is
				// floor(max_dco/freq/n2), rounded up to even and limited to 254. The pair whose
				// product lands closest to max_dco wins, and the result stays all zeros if none
				// qualifies.
				for (int n2 = 2; n2 < 256; n2++)
				{
					nres = (int)(dres / freq / n2);
					if (nres % 2 == 1)
					{
						nres++;
					}

					if (nres <= 254)
					{
						fres = freq * n2 * nres;
						current = Math.Abs(dres - fres);
						if (current < bestError)
						{
							bestError = current;
							fvectorKhz[0] = fres;
							fvectorKhz[1] = n2;
							fvectorKhz[2] = nres;
						}
					}
				}
				return fvectorKhz;
			}
		}

	/// <summary>
	/// Lists every multiple freq × n that lies in the FdcoMaxMin range, starting from
	/// ceil(min/freq). n is capped at 255, or at 65025 when freq is below 1, and a freq of 0 gives
	/// an empty list. Multipliers step by 2 unless odd ones are allowed, and onlyBelowTen limits
	/// single steps to n below 10.
	/// </summary>
	private List<double> FreqVectorCalc(double freq, byte type_dev, bool allowOdd, bool onlyBelowTen)
		{
			double[] minmax = FdcoMaxMin(freq, type_dev);
			int max_n;
			List<double> fvector = new List<double>();

			if (freq == 0)
			{
				return fvector;
			}
			else if (freq >= 1)
			{
				max_n = 255;
			}
			else
			{
				max_n = 65025;
			}

			int n1 = (int)Math.Ceiling(minmax[0] / freq);
			// Without odd multipliers, an odd starting n is bumped to the next even value.
			if (!allowOdd && n1 % 2 == 1)
			{
				n1++;
			}

			bool stop = false;
			while (!stop)
			{
				if ((freq * n1) > minmax[1] || n1 > max_n)
				{
					stop = true;
				}
				else
				{
					fvector.Add(freq * n1);

					if (allowOdd && (n1 < 10 || !onlyBelowTen))
					{
						n1++;
					}
					else
					{
						n1 += 2;
					}
				}
			}
			return fvector;
		}

		private List<double> FdcoNew(double fout_targets_local, byte type_dev, bool allowOdd)
		{
			List<double> fdco_rslt = new List<double>();
			// Targets of 0.002 or below give an empty list.
			if(fout_targets_local > 0.002)
			{
				fdco_rslt.AddRange(FreqVectorCalc(fout_targets_local, type_dev, allowOdd, !allowOdd));
			}
			return fdco_rslt;
		}

		/// <summary>
		/// Returns the candidate nearest target_dco, and the earliest one on a tie. An empty list
		/// gives 0, which callers divide by.
		/// </summary>
		private double FvcoTargetClosest(List<double> fdco_rslt, int target_dco)
		{
			List<double> dco_err = new List<double>();
			if (!fdco_rslt.Any())
			{
				return 0;
			}
			for (int i = 0; i < fdco_rslt.Count; ++i)
			{
				dco_err.Add(Math.Abs(fdco_rslt[i] - target_dco));
			}
			return fdco_rslt[dco_err.IndexOf(dco_err.Min())];
		}

		public override bool SetFrequency(int idx, uint targetFrequency)
		{
			// coarseCorrection is cleared before programming so that only a value set during this
			// attempt can trigger the retry.
			coarseCorrection = 0;
			if (!InternalSetFrequency(idx, targetFrequency))
			{
				return false;
			}
			double newClk = InternalMeasureFrequency(idx, 0);
			double powerOfTenMultiplier = 1;
			if (OutKHz)
			{
				powerOfTenMultiplier = 1000;
			}

			// The error is in ppm. Example: target 100,000,000 measured as 100,015,000 gives +150.
			double freqerr = (newClk - (targetFrequency * powerOfTenMultiplier)) / (targetFrequency * powerOfTenMultiplier) * 1e6;
			// The part is power-cycled and reprogrammed once, only when the error exceeds 100 ppm
			// in the direction opposite to the sign of coarseCorrection. The retry is not measured
			// again.
			if ((freqerr > 100 && coarseCorrection < 0) || (freqerr < -100 && coarseCorrection > 0))
			{
				if (!device.TurnOffVdd())
				{
					errorCode = OscillatorErrorCode.PowerFailure;
					return false;
				}
				if (!InternalSetFrequency(idx, targetFrequency))
				{
					return false;
				}
			}
			// The output is left enabled but without the always-on bits.
			if (!EnableOutput(false))
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Writes the image in two passes with 0x87 in 0x08: first the register ranges under Vprog,
		/// then lock register 0x26 after bits 4 and 5 of 0x13 are cleared and bit 3 is set. Each
		/// pass ends by writing 0x7C to 0x08, even on failure or exception.
		/// </summary>
		private bool BurnClockWorksRegisters(byte die, byte[] registers)
		{
			// Reprogram test mode register
			if (!WriteRegister(0x08, 0x87))
			{
				return false;
			}
			try
			{
				// Increase voltage to Vprog
				if (!device.TurnOnVprog())
				{
					errorCode = OscillatorErrorCode.PowerFailure;
					return false;
				}
				Thread.Sleep(100);

				// Restore P6 registers
				if (!RestoreP6Registers(registers))
				{
					return false;
				}

				// Verify burn value
				byte rvalue = 0xFF;
				if (!ReadRegister(0x00, ref rvalue))
				{
					return false;
				}
			}
			finally
			{
				// We want to make sure this gets executed no matter what
				WriteRegister(0x08, 0x7C);
			}
			// Enable nonvolatile writes
			byte value = 0xFF;
			if (!ReadRegister(0x13, ref value))
			{
				return false;
			}
			value &= 0xCF;
			value |= 0x08;
			if (!WriteRegister(0x13, value))
			{
				return false;
			}
			if (!WriteRegister(0x08, 0x87))
			{
				return false;
			}
			try
			{
				// Program lockregs
				if (!WriteRegister(0x26, registers[0x26]))
				{
					return false;
				}
				// Verify burn value
				byte rvalue = 0xFF;
				if (!ReadRegister(0x00, ref rvalue))
				{
					return false;
				}
			}
			finally
			{
				// We want to make sure this gets executed no matter what
				WriteRegister(0x08, 0x7C);
			}
			errorCode = OscillatorErrorCode.NoError;
			return true;
		}
	}
}
