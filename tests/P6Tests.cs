using System;
using System.Collections.Generic;
using System.Linq;
using Calritor.TimeFlash.Branding.Properties;
using Calritor.TimeFlash.Hardware;
using Xunit;

namespace Calritor.TimeFlash.Tests
{
	/// <summary>
	/// P6 jobs on the box stand-in. The box holds a blank Rev4 (0x7D) Type A (register 0) P6 in the
	/// 2520 socket: no output enabled yet, 0x14 at its Type A default, 0x6D reading its initial state
	/// (0x0E) until test mode is left (bit 4 of 0x70), then running and locked (0x29), 20 MHz out.
	/// </summary>
	public class P6Tests
	{
		static readonly string[] Blank = { "E 0", "I 23 TF0001", "B 2", "C 1000 4 0", "M 20000000",
			"R 0 8", "R 125 4", "R 20 255", "F 109 14 41 112 4" };

		/// <summary>A box with these lines ahead of the blank part's (the first line of a key wins).</summary>
		static Box BoxWith(params string[] lines)
		{
			return new Box(lines.Concat(Blank).ToArray());
		}

		/// <summary>The P6 as UniversalOscillator.Identify makes it: family P6, supply on, then identified.</summary>
		static P6 Identify(Box box, byte socket = SocketCode.U2520C)
		{
			Device device = box.Open();
			device.WriteCommand(Device.Command.SetOscFamily, new byte[] { DeviceOscFamilyCode.P6 });
			device.TurnOnVdd(2500, true);
			P6 p6 = new P6(device, socket, true);
			box.TakeCommands();
			return p6;
		}

		/// <summary>Asserts that these commands were sent in this order (others may come between).</summary>
		static void AssertSent(string[] sent, params string[] expected)
		{
			int i = 0;
			foreach (string command in sent)
				if (i < expected.Length && command == expected[i]) i++;
			Assert.True(i == expected.Length, "not sent: " + string.Join(" | ", expected.Skip(i)));
		}

		static Dictionary<string, string> ClockWorksFile()
		{
			const string fields = "adc_choppen adc_clk_div ctl_int1_sel ctl_int1_val ctl_int2_sel ctl_int2_val ctl_int3_sel " +
				"ctl_int3_val ctl1_al ctl1_disable_state out1_ds ctl1_en_sel ctl1_function ctl1_gpo_src_sel ctl1_inversion ctl1_mode " +
				"ctl1_pll_sel ctl2_al ctl2_disable_state ctl2_en_sel ctl2_function ctl2_gpo_src_sel ctl2_inversion ctl2_mode ctl2_pll_sel " +
				"ctl3_al ctl3_disable_state ctl3_en_sel ctl3_function ctl3_gpo_src_sel ctl3_inversion ctl3_mode ctl3_pll_sel " +
				"disable_state0 disable_state1 disable_state2 disable_state3 gated_enb i2c_10bit i2c_chipid i2c_clk_ctl_sel " +
				"i2c_data_ctl_sel i2c_ignore_chipid i2c_ignore_chipid_sel ldo1_tdc12_pgood_mask master_pll out1_disable_state " +
				"out1_en_sel out1_inversion out1_pll_sel out2_disable_state out2_ds out2_en_sel out2_inversion out2_pll_sel " +
				"pll1_ctl1_clk_sel pll1_ctl2_clk_sel pll1_ctl3_clk_sel pll1_out1_clk_sel pll1_out2_clk_sel pll1_dcxo_en pll1_en " +
				"pll1_en_sel pll1_fsel pll1_fsel0_ctl_sel pll1_fsel1_ctl_sel pll1_mode pll1_ss_dfstep pll1_ss_dfstep_mult pll1_ss_en " +
				"pll1_ss_en_sel pll1_ss_mode pll1_ss_ndf_div pll1_ss_period pll2_ctl1_clk_sel pll2_ctl2_clk_sel pll2_ctl3_clk_sel " +
				"pll2_out1_clk_sel pll2_out2_clk_sel pll2_dcxo_en pll2_en pll2_en_sel pll2_fsel pll2_fsel0_ctl_sel pll2_fsel1_ctl_sel " +
				"pll2_mode pll2_ss_dfstep pll2_ss_dfstep_mult pll2_ss_en pll2_ss_en_sel pll2_ss_mode pll2_ss_ndf_div pll2_ss_period " +
				"ref_clk_ctl_src ref_clk_src sdi_ctl_sel startup_ctl1_map startup_ctl2_map startup_ctl3_map startup_polarity " +
				"temp_filter_mode use_osc4dig";
			Dictionary<string, string> data = fields.Split(' ').ToDictionary(f => "1-" + f, f => "0");
			for (int fb = 1; fb <= 4; fb++)
				foreach (string f in new[] { "fcw_n", "fcw_f", "m1", "m2", "m3", "m4", "m5" })
					data["1-fb" + fb + "_" + f] = "0";
			// Bank 1 at 150 MHz (8 + 699051 / 2^21 times 18 MHz), divided by 6, out on OUT2.
			data["1-fb1_fcw_n"] = "8";
			data["1-fb1_fcw_f"] = "699051";
			data["1-fb1_m1"] = "6";
			data["1-out2_en_sel"] = "1";
			data["1-ctl1_mode"] = "2";
			return data;
		}

		[Fact]
		public void IdentifiesTheBlankPartAndDescribesIt()
		{
			using (Box box = new Box(Blank))
			{
				P6 p6 = Identify(box);
				// No output enabled on Rev4: the driver is found by measuring, 20 MHz on OUT2 at standard drive.
				Assert.Equal(OscillatorErrorCode.Unknown, p6.ErrorCode);
				Assert.True(p6.Mosflex);
				Assert.False(p6.IsProgrammed);
				Assert.False(p6.OutKHz);
				Assert.Equal("10 pF", p6.DriveStrengthStr);
				Assert.Equal(P6DeviceTypeEnum.p6dt6001, p6.P6DeviceType);
				Assert.Equal(Resources.PrdPartNumberP6MosflexFormat, p6.ToString());
				Assert.Equal("DSC60", p6.FamilyName);
				Assert.Equal(DeviceOscFamilyCode.P6, p6.OscFamily);
				Assert.Equal(new double[] { 1, 80, 1200, 3600, 0, 3 },
					new double[] { p6.MinFrequency, p6.MaxFrequency, p6.MinVoltage, p6.MaxVoltage, p6.MinCurrent, p6.MaxCurrent });
			}
		}

		[Fact]
		public void ListsThePartNumbersForTheSocket()
		{
			using (Box box = new Box(Blank))
			{
				// As UniversalOscillator.BuildPartList does for P6 in the 2520 socket.
				List<ComboBoxItemPart> items = new List<ComboBoxItemPart>();
				new P6(box.Open(), SocketCode.U2520C).LoadPartNumbers(items, "J");
				Assert.Equal(96, items.Count);
				PartDataStruct first = items[0].ValuePartData;
				Assert.Equal("DSC6001JA1B", items[0].ValuePartString);
				Assert.Equal("DSC6001JA3B-PROG", first.unprogrammedPart);
				Assert.Equal(TempRangeEnum.trAutomotive, first.tempRange);
				Assert.Equal(ToleranceEnum.t50PPM, first.tolerance);
				Assert.Equal(P5P6DriveStrengthEnum.p6dsLow, first.p5P6DriveStrength);
				Assert.Equal(InputControlEnum.icOutputEnable, first.inputControl);
				Assert.Equal(OutputStandardEnum.osCMOS, first.outputStandard);
				Assert.Equal((int)P6DeviceTypeEnum.p6dt6001, first.p6Type);
				Assert.Equal(new double[] { 1, 80, 2, 999.999 },
					new[] { first.minFrequency, first.maxFrequency, first.minKHzFrequency, first.maxKHzFrequency });
				Assert.True(first.allowKHz);
				PartDataStruct full = items.Single(i => i.ValuePartString == "DSC6013JE3B").ValuePartData;
				Assert.Equal(new object[] { TempRangeEnum.trExtCommercial, ToleranceEnum.t20PPM, P5P6DriveStrengthEnum.p6dsHigh, InputControlEnum.icStandby, 6003 },
					new object[] { full.tempRange, full.tolerance, full.p5P6DriveStrength, full.inputControl, full.p6Type });
				PartDataStruct typeC = items.Single(i => i.ValuePartString == "DSC6112JL2B").ValuePartData;
				Assert.Equal(new object[] { "DSC6101JA3B-PROG", 100d, 4d, 6101 },
					new object[] { typeC.unprogrammedPart, typeC.maxFrequency, typeC.minKHzFrequency, typeC.p6Type });

				// No package, no parts.
				new P6(null, SocketCode.U7050C).LoadPartNumbers(items, "");
				Assert.Equal(96, items.Count);
			}
		}

		[Fact]
		public void MeasuresFrequencyAndCurrent()
		{
			using (Box box = new Box(Blank))
			{
				P6 p6 = Identify(box);
				Assert.True(p6.MeasureFrequency(0));
				// The box's full count for 20 MHz (M 3) reads back as 19999995 Hz.
				Assert.Equal(19999995u, p6[0]);
				Assert.True(p6.MeasureCurrent());
				Assert.Equal(((1000 * 1.007 / 4) * 2 - 0.1936) / 8.06, p6.DutCurrent, 9);
			}
		}

		[Fact]
		public void SetsAFrequency()
		{
			using (Box box = new Box(Blank))
			{
				P6 p6 = Identify(box);
				p6.InputControl = InputControlEnum.icOutputEnable;
				p6.ProgramFrequency = 25;
				Assert.True(p6.SetFrequency(0, 25000000));
				Assert.Equal(OscillatorErrorCode.NoError, p6.ErrorCode);
				// Pull-up on, calibration at divider 10, then 150 MHz / 6 and the loop word 8 + 699051 / 2^21.
				AssertSent(box.TakeCommands(), "W 6 8", "W 57 10", "W 56 9", "W 56 16", "W 56 20",
					"W 57 6", "W 43 72", "W 44 85", "W 45 85", "W 46 1", "M 3");
			}
		}

		[Fact]
		public void SetsAFrequencyFromClockWorksDataAndBurnsIt()
		{
			using (Box box = new Box(Blank))
			{
				P6 p6 = Identify(box);
				p6.ClockWorksData = ClockWorksFile();
				p6.DefaultBank = 1;
				p6.ProgramFrequency = 25;
				Assert.True(p6.SetFrequency(0, 25000000));
				Assert.Equal(OscillatorErrorCode.NoError, p6.ErrorCode);
				// Bank 1's loop word and divider from the file, its DCO calibrated, bank 1 selected.
				AssertSent(box.TakeCommands(), "W 43 104", "W 44 85", "W 45 85", "W 46 1", "W 57 6",
					"W 57 10", "W 56 9", "W 56 16", "W 56 20", "W 56 0", "W 18 0", "W 19 0", "M 3");

				Assert.True(p6.BurnPart());
				Assert.Equal(OscillatorErrorCode.NoError, p6.ErrorCode);
				// The register image is burned with bit 0 of register 0 set, ctl1_mode in bits 1..2 of 0x09
				// and OUT2's enable in bits 1..3 of 0x0D (no other field over them), then the lock register.
				AssertSent(box.TakeCommands(), "W 8 135", "W 0 9", "W 9 4", "W 13 2", "W 43 104", "W 57 6", "W 8 124", "W 8 135", "W 38 0", "W 8 124");
			}
		}

		[Fact]
		public void BurnsThePart()
		{
			using (Box box = new Box(Blank))
			{
				P6 p6 = Identify(box);
				p6.InputControl = InputControlEnum.icStandbyNoPU;
				p6.ProgramFrequency = 25;
				Assert.True(p6.SetFrequency(0, 25000000));
				Assert.DoesNotContain("W 6 8", box.TakeCommands());

				Assert.True(p6.BurnPart());
				Assert.Equal(OscillatorErrorCode.NoError, p6.ErrorCode);
				// Loop word and dividers kept, then the Mosflex set-up for standby and its second burn.
				AssertSent(box.TakeCommands(), "W 8 135", "W 43 72", "W 44 85", "W 45 85", "W 46 1", "W 57 6",
					"W 0 9", "W 14 3", "W 19 16", "W 8 124", "W 19 32", "W 8 135", "W 38 247", "W 8 124");
				// Identified again: now programmed, OUT2 enabled.
				Assert.Equal(Resources.PrdPartNumberP6Format, p6.ToString());
				Assert.True(p6.IsProgrammed);
				Assert.False(p6.Mosflex);
			}
		}

		[Fact]
		public void RegistersGiveOutputDriveTypeAndState()
		{
			using (Box box = BoxWith("R 11 5"))
			{
				// CTL3 enabled (0x0B): low drive.
				P6 p6 = Identify(box);
				Assert.Equal(new object[] { false, "5 pF", P6DeviceTypeEnum.p6dt6003 }, new object[] { p6.Mosflex, p6.DriveStrengthStr, p6.P6DeviceType });
			}
			using (Box box = BoxWith("R 13 134"))
			{
				// OUT2 enabled with its drive bit (0x0D): high drive.
				P6 p6 = Identify(box);
				Assert.Equal(new object[] { false, "15 pF", P6DeviceTypeEnum.p6dt6001 }, new object[] { p6.Mosflex, p6.DriveStrengthStr, p6.P6DeviceType });
			}
			// OUT1 (0x0C) with OUT2 (0x0D) or CTL3 (0x0B): OUT2's divider selector is bits 3..5 of 0x10 (3),
			// OUT1's bits 0..2 of 0x10 (2), not CTL3's in 0x11 (3); calibration sets that divider to 10.
			foreach (var output in new[] { Tuple.Create("R 13 14", "W 59 10"), Tuple.Create("R 11 1", "W 58 10") })
				using (Box box = BoxWith("R 12 28", output.Item1, "R 16 26", "R 17 48"))
				{
					P6 p6 = Identify(box);
					p6.ProgramFrequency = 25;
					Assert.True(p6.SetFrequency(0, 25000000));
					AssertSent(box.TakeCommands(), output.Item2);
				}
			using (Box box = BoxWith("R 0 4"))
			{
				// Type C: higher limits.
				P6 p6 = Identify(box);
				Assert.Equal(new object[] { 100d, 6u, P6DeviceTypeEnum.p6dt6101 }, new object[] { p6.MaxFrequency, p6.MaxCurrent, p6.P6DeviceType });
			}
			using (Box box = BoxWith("R 0 12"))
			{
				// Type bits 0x0C name no type.
				P6 p6 = Identify(box);
				Assert.Equal(OscillatorErrorCode.WrongP6Part, p6.ErrorCode);
				Assert.Equal("Unknown", p6.DriveStrengthStr);
			}
			using (Box box = BoxWith("R 43 1"))
			{
				// A loop word already there: programmed.
				P6 p6 = Identify(box);
				Assert.True(p6.IsProgrammed);
				Assert.Equal(Resources.PrdPartNumberP6Format, p6.ToString());
			}
		}

		[Fact]
		public void OnlyA16To21MHzReadingFindsTheDriver()
		{
			foreach (var reading in new[] { Tuple.Create("M 15000000", "Unknown"), Tuple.Create("M 16000100", "10 pF"), Tuple.Create("M 21000000", "Unknown") })
				using (Box box = BoxWith(reading.Item1))
					Assert.Equal(reading.Item2, Identify(box).DriveStrengthStr);
		}

		[Fact]
		public void MHzDividerComesFromTheDcoRangeForTheTarget()
		{
			// 27 MHz: the 120..170 MHz range takes 162 (6); 45 MHz: no even multiple fits, odd 3 does;
			// 55 MHz: above 50 the range is 112..168, so 165 (3).
			foreach (var target in new[] { Tuple.Create(27000000u, "W 57 6"), Tuple.Create(45000000u, "W 57 3"), Tuple.Create(55000000u, "W 57 3") })
				using (Box box = new Box(Blank))
				{
					P6 p6 = Identify(box);
					p6.ProgramFrequency = target.Item1 / 1e6;
					Assert.True(p6.SetFrequency(0, target.Item1));
					AssertSent(box.TakeCommands(), "W 57 10", target.Item2);
				}
			using (Box box = new Box(Blank))
			{
				// Outside 1..80 MHz for Type A: refused before the part is touched.
				P6 p6 = Identify(box);
				Assert.False(p6.SetFrequency(0, 80000001));
				Assert.False(p6.SetFrequency(0, 999999));
				Assert.DoesNotContain(box.TakeCommands(), c => c.StartsWith("W "));
			}
		}

		[Fact]
		public void KHzDividersDependOnThePartNumbersRetainCode()
		{
			// A Rev3 (0x7D) kHz part (0x27) of Type A (0x14), divider select 1 (0x0E), no input pull-up: DSC6083.
			// Its generated number is 6003JE3A-32K768; a listed part with that number and a retain code
			// of 1590 or below, or a listed one (1592), keeps the older divider search.
			foreach (var code in new[] { Tuple.Create("01UT", "W 57 178", "W 3 192", "W 4 0"),
				Tuple.Create("01UU", "W 57 64", "W 3 16", "W 4 2"), Tuple.Create("01UV", "W 57 178", "W 3 192", "W 4 0") })
				using (Box box = new Box("E 0", "I 23 TF0001", "B 2", "M 20000000", "R 125 1", "R 39 2", "R 14 16", "F 20 181", "F 109 14 41 112 4"))
				{
					P6 p6 = Identify(box);
					Assert.Equal(new object[] { true, 2d, 999.999, "5 pF" }, new object[] { p6.OutKHz, p6.MinFrequency, p6.MaxFrequency, p6.DriveStrengthStr });
					p6.TempRange = TempRangeEnum.trExtCommercial;
					p6.Tolerance = ToleranceEnum.t20PPM;
					p6.P5P6DriveStrength = P5P6DriveStrengthEnum.p6dsLow;
					p6.partsList = new[] { "DSC6003JE3A-32K768" + code.Item1 };
					p6.ProgramFrequency = 32.768;
					Assert.True(p6.SetFrequency(0, 32768));
					AssertSent(box.TakeCommands(), code.Item2, code.Item3, code.Item4);
				}
		}
	}
}
