using System;
using System.Collections.Generic;
using System.Linq;
using Calritor.TimeFlash.Hardware;
using Xunit;

namespace Calritor.TimeFlash.Tests
{
	/// <summary>
	/// The P5 family (P5, P5A, P5 LP) on the box stand-in. Programmed parts run at 100 MHz with
	/// output divider 6; the stand-in's M line is what the box measures while the divider is 10.
	/// </summary>
	public class P5Tests
	{
		// DSC1121: positive enable, tristate, CMOS, full drive; 0x13..0x16 hold 100 MHz.
		static readonly string[] P5Box = { "B 4", "R 10 7", "R 118 90", "R 16 192", "R 17 15", "R 19 84", "R 20 85", "R 21 133", "R 22 6", "M 60000000", "C 320 4 0" };
		// DSC1103: positive enable, standby, LVDS (0x10 low bits 1, 0x4C bit 7); 0x12..0x15 hold 100 MHz.
		static readonly string[] P5ABox = { "B 4", "R 10 8", "R 74 90", "R 16 129", "R 76 128", "R 18 255", "R 19 255", "R 20 74", "R 21 6", "M 60000000", "C 320 4 0" };
		// Socket 2 behind an interposer (B 10); standby, drive code 4 (medium); 0x01..0x04 hold 100 MHz.
		static readonly string[] P5LPBox = { "B 10", "R 28 6", "R 62 90", "R 0 132", "R 2 192", "R 3 18", "R 4 6", "M 60000000", "C 320 4 0" };
		// Blank MOSFLEX parts: frequency registers zero, class bits 11, identification bytes set.
		static readonly string[] P5Blank = { "B 4", "R 10 7", "R 102 192", "R 118 90", "R 16 128", "R 17 14" };
		static readonly string[] P5ABlank = { "B 4", "R 10 8", "R 75 192", "R 74 90", "R 16 128", "R 17 6" };
		// The VCO calibration measures M * 500 = 1.2 GHz, the VCO that 100 MHz needs.
		static readonly string[] P5LPBlank = { "B 10", "R 28 6", "R 62 90", "M 2400000" };

		/// <summary>Opens the box on a polled Device.</summary>
		static void OnBox(string[] lines, Action<Box, Device> body)
		{
			using (Box box = new Box(new[] { "E 0", "I 23 TF0001" }.Concat(lines).ToArray()))
			{
				Device device = box.Open();
				box.TakeCommands();
				body(box, device);
			}
		}

		/// <summary>What UniversalOscillator.Identify does once its probe has named the type.</summary>
		static P5 Identify(Device device, P5.P5Type type)
		{
			device.WriteCommand(Device.Command.SetOscFamily, new[] { type == P5.P5Type.P5LP ? DeviceOscFamilyCode.P5LP : DeviceOscFamilyCode.P5 });
			Assert.True(device.TurnOnVdd(3300, true));
			P5 p5 = new P5(device, device.GetSocketCode(), true, type);
			device.TurnOffVdd();
			return p5;
		}

		static string Sent(Box box)
		{
			return string.Join(" | ", box.TakeCommands().Where(c => c != "E 0"));
		}

		static Dictionary<string, string> ClockWorksFile()
		{
			string[] keys = { "drvr1_dl", "drvr1_of", "drvr2_dl", "drvr2_en", "drvr2_of", "drvr1_en", "en_polarity", "en_tristate",
				"freq_sel_0", "freq_sel_1", "freq_sel_2", "freq_sel_3", "freq_sel_mode", "freq_sel_ptr", "hibernate", "i2c_10bit",
				"i2c_chipid", "i2c_en", "io_pde", "io_pue", "pll_bypass", "pll_extrefsel", "security", "spi_en", "xbar_csb",
				"xbar_ctrl7sel", "xbar_dl1_0", "xbar_dl1_1", "xbar_dl1_2", "xbar_dl2_0", "xbar_dl2_1", "xbar_dl2_2", "xbar_extref",
				"xbar_fsel_0", "xbar_fsel_1", "xbar_fsel_2", "xbar_of1_0", "xbar_of1_1", "xbar_of2_0", "xbar_of2_1", "xbar_sck",
				"xbar_sdi", "xbar_sdo" };
			Dictionary<string, string> data = new Dictionary<string, string>();
			for (int die = 1; die <= 2; die++)
			{
				foreach (string key in keys)
					data[die + "-" + key] = "0";
				for (int bank = 0; bank < 8; bank++)
					foreach (string part in new[] { "_f", "_m1", "_m2", "_n" })
						data[die + "-freq" + bank + part] = "0";
			}
			data["1-en_polarity"] = "1";
			data["1-freq0_f"] = "0.5";
			data["1-freq0_m1"] = "6";
			data["1-freq0_n"] = "66";
			data["2-freq0_n"] = "50";
			return data;
		}

		[Fact]
		public void IdentifyDescribesP5P5AAndP5LP()
		{
			OnBox(P5Box, (box, device) =>
			{
				P5 p5 = Identify(device, P5.P5Type.P5);
				Assert.Equal("ClockWorks part number ,CLWRXgPsooPPM", p5.ToString());
				Assert.Equal("DSC81", p5.FamilyName);
				Assert.Equal(DeviceOscFamilyCode.P5, p5.OscFamily);
				Assert.Equal(new object[] { 2.3, 170.0, 14u, 39u, 2200u, 3600u }, new object[] { p5.MinFrequency, p5.MaxFrequency, p5.MinCurrent, p5.MaxCurrent, p5.MinVoltage, p5.MaxVoltage });
				Assert.Equal(new object[] { true, false, false, "15 pF CMOS", P5P6DriveStrengthEnum.p5dsFast, false },
					new object[] { p5.IsProgrammed, p5.Mosflex, p5.IsDiffOutput, p5.DriveStrengthStr, p5.P5P6DriveStrength, p5.NeedInterposer });
			});
			OnBox(P5ABox, (box, device) =>
			{
				P5 p5a = Identify(device, P5.P5Type.P5A);
				Assert.Equal("ClockWorks part number ,rrScSoQFfffff", p5a.ToString());
				Assert.Equal(DeviceOscFamilyCode.P5A, p5a.OscFamily);
				Assert.Equal(new object[] { 2.5, 450.0, true, true, "LVDS" }, new object[] { p5a.MinFrequency, p5a.MaxFrequency, p5a.IsProgrammed, p5a.IsDiffOutput, p5a.DriveStrengthStr });
			});
			OnBox(P5LPBox, (box, device) =>
			{
				P5 p5lp = Identify(device, P5.P5Type.P5LP);
				Assert.Equal("ClockWorks part number ,CLWRXgP1TPPPP", p5lp.ToString());
				Assert.Equal(DeviceOscFamilyCode.P5LP, p5lp.OscFamily);
				Assert.Equal(2, p5lp.SocketCode);
				Assert.Equal(new object[] { 2.3, 170.0, 3u, 10u, true, true, P5P6DriveStrengthEnum.p5dsMedium },
					new object[] { p5lp.MinFrequency, p5lp.MaxFrequency, p5lp.MinCurrent, p5lp.MaxCurrent, p5lp.IsProgrammed, p5lp.NeedInterposer, p5lp.P5P6DriveStrength });
			});
		}

		[Fact]
		public void BuildPartListFillsP5P5AAndP5LPPartNumbers()
		{
			// UniversalOscillator.BuildPartList hands the 7050 socket's suffix "AN" to a fresh P5.
			List<ComboBoxItemPart> items = new List<ComboBoxItemPart>();
			new P5(null, SocketCode.U7050C).LoadPartNumbers(items, "AN");

			Assert.Equal(new[] { 200, 96, 120 }, new[] { "DSC11", "DSC12", "DSC15" }.Select(f => items.Count(i => i.ValuePartString.StartsWith(f))));
			PartDataStruct first = items[0].ValuePartData;
			Assert.Equal("DSC1101AE1", items[0].ValuePartString);
			Assert.Equal(new object[] { "DSC1101AL3-PROG", TempRangeEnum.trExtCommercial, ToleranceEnum.t50PPM, InputControlEnum.icStandby, OutputStandardEnum.osCMOS, 170.0, DeviceOscFamilyCode.P5, 7 },
				new object[] { first.unprogrammedPart, first.tempRange, first.tolerance, first.inputControl, first.outputStandard, first.maxFrequency, first.partType, first.pkgPosition });
			PartDataStruct diff = items.First(i => i.ValuePartString == "DSC1223NI3").ValuePartData;
			Assert.Equal(new object[] { "DSC1200NL3-PROG", OutputStandardEnum.osLVDS, InputControlEnum.icOutputEnable, 450.0, DeviceOscFamilyCode.P5A },
				new object[] { diff.unprogrammedPart, diff.outputStandard, diff.inputControl, diff.maxFrequency, diff.partType });
			PartDataStruct lp = items.First(i => i.ValuePartString == "DSC1505AA2A").ValuePartData;
			Assert.Equal(new object[] { "DSC1500AA3A-PROG", P5P6DriveStrengthEnum.p5LPdsSlow18, TempRangeEnum.trAutomotive, ToleranceEnum.t25PPM, DeviceOscFamilyCode.P5LP },
				new object[] { lp.unprogrammedPart, lp.p5P6DriveStrength, lp.tempRange, lp.tolerance, lp.partType });
		}

		[Fact]
		public void MeasureFrequencyAndCurrentOnEachType()
		{
			foreach (Tuple<string[], P5.P5Type, string> c in new[] {
				Tuple.Create(P5Box, P5.P5Type.P5, "W 22 10 |"),
				Tuple.Create(P5ABox, P5.P5Type.P5A, "W 21 10 |"),
				Tuple.Create(P5LPBox, P5.P5Type.P5LP, "W 4 10 |") })
			{
				OnBox(c.Item1, (box, device) =>
				{
					P5 p5 = Identify(device, c.Item2);
					box.TakeCommands();
					// The divider is set to 10 for the count, which is then scaled back: 59999998 * 10 / 6.
					Assert.True(p5.MeasureFrequency(0));
					Assert.Equal(99999997u, p5[0]);
					Assert.Contains(c.Item3, Sent(box));
					// 320 counts over 4: 320 * 1.007 / 4 * 2, less 0.1936, over 8.06.
					Assert.True(p5.MeasureCurrent());
					Assert.Equal(19.966, p5.DutCurrent, 3);
				});
			}
			OnBox(P5ABox, (box, device) =>
			{
				// A P5A's default bank 1 is its four bytes at 0x34, copied into bank 0 at 0x12.
				P5 p5a = Identify(device, P5.P5Type.P5A);
				p5a.DefaultBank = 1;
				box.TakeCommands();
				Assert.True(p5a.MeasureFrequency(0));
				Assert.Contains("R 52 | W 18 0 | R 53 | W 19 0 | R 54 | W 20 0 | R 55 | W 21 0 | R 26", Sent(box));
			});
		}

		[Fact]
		public void SetFrequencyWritesTheDividersOfEachType()
		{
			// 100 MHz: P5 nc 6, n31 66, nf 87380 (17 bits); P5A nc 6, n31 18, nf 196607 (18 bits); P5 LP nc 6, n31 18, nf 49152.
			OnBox(P5Blank, (box, device) =>
			{
				P5 p5 = Identify(device, P5.P5Type.P5);
				Assert.True(p5.Mosflex);
				Assert.True(p5.SetFrequency(0, 100000000));
				Assert.Equal(OscillatorErrorCode.NoError, p5.ErrorCode);
				Assert.EndsWith("W 16 192 | R 26 | W 26 0 | R 32 | W 32 64 | R 17 | W 17 15 | W 19 84 | W 20 85 | W 21 133 | W 22 6", Sent(box));
			});
			OnBox(P5ABlank, (box, device) =>
			{
				P5 p5a = Identify(device, P5.P5Type.P5A);
				Assert.True(p5a.SetFrequency(0, 100000000));
				Assert.EndsWith("W 16 192 | R 28 | W 28 1 | R 17 | W 17 7 | W 18 255 | W 19 255 | W 20 74 | W 21 6", Sent(box));
			});
			OnBox(P5LPBlank, (box, device) =>
			{
				P5 p5lp = Identify(device, P5.P5Type.P5LP);
				// As picked from the part list: DSC1505 (1.8 V low drive, code 4), standby.
				p5lp.P5P6DriveStrength = P5P6DriveStrengthEnum.p5LPdsSlow18;
				p5lp.InputControl = InputControlEnum.icStandby;
				Assert.True(p5lp.SetFrequency(0, 100000000));
				// The VCO trim climbs while the VCO measures at or above 1.2 GHz.
				Assert.EndsWith("W 5 59 | O 1 | M 2 | W 5 61 | O 1 | M 2 | W 5 62 | O 1 | M 2 | W 5 62 | W 25 0 | W 26 0 | R 37 | W 37 0 | R 0 | W 0 132 | W 1 0 | W 2 192 | W 3 18 | W 4 6", Sent(box));
			});
		}

		[Fact]
		public void BurnPartMakesEachTypeProgrammed()
		{
			foreach (Tuple<string[], P5.P5Type, string> c in new[] {
				Tuple.Create(P5Blank, P5.P5Type.P5, "W 0 8 | V 1 | W 19 84 | W 20 85 | W 21 133 | W 22 6 | W 16 192 | W 26 0 | W 17 15 | W 32 64 | R 0 | V 0 | W 0 0"),
				Tuple.Create(P5ABlank, P5.P5Type.P5A, "W 0 8 | V 1 | W 18 255 | W 19 255 | W 20 74 | W 21 6 | W 16 192 | W 17 7 | W 28 1 | W 22 1 | R 0 | V 0 | W 0 0"),
				Tuple.Create(P5LPBlank, P5.P5Type.P5LP, "W 25 8 | V 1 | W 1 0 | W 2 192 | W 3 18 | W 4 6 | W 5 62 | W 5 126 | W 0 33 | R 25 | V 0 | W 25 0") })
			{
				OnBox(c.Item1, (box, device) =>
				{
					P5 p5 = Identify(device, c.Item2);
					Assert.True(p5.SetFrequency(0, 100000000));
					box.TakeCommands();
					Assert.True(p5.BurnPart());
					Assert.Equal(OscillatorErrorCode.NoError, p5.ErrorCode);
					Assert.EndsWith(c.Item3, Sent(box));
					// The next description identifies the part again: now programmed.
					p5.ToString();
					Assert.True(p5.IsProgrammed);
					Assert.False(p5.Mosflex);
				});
			}
		}

		[Fact]
		public void ClockWorksDataSetsAndBurnsBothDiesOfTheP5ClockWorks()
		{
			OnBox(new[] { "B 7", "R 10 7", "R 102 192", "R 118 90" }, (box, device) =>
			{
				P5 p5 = Identify(device, P5.P5Type.P5);
				Assert.Equal(new object[] { "ClockWorks part number ,CLWR1400CMOS-PPM", (ushort)4, true, 78u },
					new object[] { p5.ToString(), p5.ClkOutputs, p5.MosflexClockWorks, p5.MaxCurrent });
				p5.ClockWorksData = ClockWorksFile();
				Assert.True(p5.SetFrequency(0, 100000000));
				string sent = Sent(box);
				// freq0 of die 1: fraction 0.5 * 131071 = 65535, n 66, m1 6; die 2 has n 50.
				Assert.Contains("S 0 | R 17 | W 17 0", sent);
				Assert.Contains("W 19 255 | W 20 255 | W 21 132 | W 22 6 | W 23 0", sent);
				Assert.Contains("S 1 | R 10 |", sent);
				Assert.Contains("W 19 0 | W 20 0 | W 21 100 | W 22 0", sent);

				Assert.True(p5.BurnPart());
				Assert.Equal(OscillatorErrorCode.NoError, p5.ErrorCode);
				sent = Sent(box);
				Assert.Contains("S 0 | R 10 | R 0 | W 0 8 | V 1 | W 16 128 | W 17 0 | W 18 0 | W 19 255 | W 20 255 | W 21 132", sent);
				Assert.Contains("S 1 | R 10 | R 0 | W 0 8 | V 1 | W 16 0 | W 17 0 | W 18 0 | W 19 0 | W 20 0 | W 21 100", sent);
				Assert.EndsWith("W 76 0 | R 0 | V 0 | W 0 0", sent);
			});
			OnBox(new[] { "B 7", "R 10 7", "R 102 192", "R 118 90" }, (box, device) =>
			{
				// Die 2 does not answer (0x0A reads 6): the burn fails.
				P5 p5 = Identify(device, P5.P5Type.P5);
				box.Write("E 0", "I 23 TF0001", "B 7", "R 10 6", "R 102 192", "R 118 90");
				Assert.False(p5.BurnPart());
			});
		}

		[Fact]
		public void VariantDecodingRules()
		{
			OnBox(new string[0], (box, device) =>
			{
				Func<byte, P5.P5Type, string[], P5> part = (socket, type, regs) =>
				{
					box.Write(new[] { "E 0" }.Concat(regs).ToArray());
					return new P5(device, socket, true, type);
				};
				string[] programmed = { "R 19 1" };
				// P5 output standard in 0x1A's low bits; a CMOS part flagged differential in 0x75 reads as LVPECL.
				foreach (Tuple<string, string, double> c in new[] { Tuple.Create("R 26 1", "LVDS", 460.0), Tuple.Create("R 26 2", "LVPECL", 460.0),
					Tuple.Create("R 26 3", "HCSL", 460.0), Tuple.Create("R 117 32", "LVPECL", 460.0), Tuple.Create("R 26 0", "15 pF CMOS", 170.0) })
				{
					P5 p5 = part(4, P5.P5Type.P5, programmed.Concat(new[] { c.Item1 }).ToArray());
					Assert.Equal(new object[] { c.Item2, c.Item3, c.Item3 > 170 }, new object[] { p5.DriveStrengthStr, p5.MaxFrequency, p5.IsDiffOutput });
				}
				// Drive: P5 looks at 0x11 bits 1-3, P5A at bits 1-2; P5 LP codes 0-2 slow, 3-5 medium, 6-7 fast.
				Assert.Equal(P5P6DriveStrengthEnum.p5dsFast, part(4, P5.P5Type.P5, new[] { "R 19 1", "R 17 8" }).P5P6DriveStrength);
				Assert.Equal(P5P6DriveStrengthEnum.p5dsSlow, part(4, P5.P5Type.P5A, new[] { "R 18 1", "R 17 8" }).P5P6DriveStrength);
				Assert.Equal(new[] { P5P6DriveStrengthEnum.p5LPdsSlow, P5P6DriveStrengthEnum.p5dsMedium, P5P6DriveStrengthEnum.p5dsFast },
					new[] { "R 0 2", "R 0 5", "R 0 6" }.Select(r => part(2, P5.P5Type.P5LP, new[] { "R 2 1", r }).P5P6DriveStrength).ToArray());
				// Programmed state: any nonzero frequency register; class bits 10 in 0x66 mark an old-style blank part.
				Assert.False(part(4, P5.P5Type.P5, new[] { "R 102 192" }).IsProgrammed);
				Assert.True(part(4, P5.P5Type.P5, new[] { "R 22 6" }).IsProgrammed);
				Assert.Equal("COA format not supported by format checker", part(4, P5.P5Type.P5, new[] { "R 102 128" }).ToString());
				// Output counts: 0x11 bits 0 and 4 mark the two-output DSC2311; socket 3 gives the 2xxx parts, socket 7 four outputs.
				P5 dsc2311 = part(5, P5.P5Type.P5, new[] { "R 19 1", "R 17 17" });
				Assert.Equal(new object[] { (ushort)2, true, "ClockWorks part number ,P5iiXcCoPPMMM." }, new object[] { dsc2311.ClkOutputs, dsc2311.MosflexClockWorks, dsc2311.ToString() });
				Assert.Equal((ushort)2, part(3, P5.P5Type.P5, new[] { "R 19 1", "R 26 5", "R 16 8" }).ClkOutputs);
				P5 dsc400 = part(7, P5.P5Type.P5, programmed);
				Assert.Equal(new object[] { (ushort)4, 28u }, new object[] { dsc400.ClkOutputs, dsc400.MinCurrent });
			});
		}

		[Fact]
		public void PartNumberRulesPerPackage()
		{
			Func<string, List<ComboBoxItemPart>> load = package =>
			{
				List<ComboBoxItemPart> items = new List<ComboBoxItemPart>();
				new P5(null, 0).LoadPartNumbers(items, package);
				return items;
			};
			// "M" (2016) has only P5 LP parts, "B" (5032) and "C" (3225) no P5 LP parts; "D" (2520) P5 LP parts use package "J".
			List<ComboBoxItemPart> m = load("M"), b = load("B");
			Assert.Empty(load(""));
			Assert.Equal(new object[] { 120, "DSC1501ME1A" }, new object[] { m.Count, m[0].ValuePartString });
			Assert.Equal(196, b.Count);
			Assert.Equal("DSC1501JE1A", load("D").First(i => i.ValuePartData.partType == DeviceOscFamilyCode.P5LP).ValuePartString);
			// The "M" temperature grade (automotive, 50 and 25 PPM) is added to P5 CMOS parts only.
			Assert.Equal(new[] { "DSC1101BM1", "DSC1101BM2", "DSC1121BM1", "DSC1121BM2" }, b.Where(i => i.ValuePartString.Contains("BM")).Select(i => i.ValuePartString));
			Assert.Equal(new[] { P5P6DriveStrengthEnum.p5dsMedium, P5P6DriveStrengthEnum.p5dsFast, P5P6DriveStrengthEnum.p5LPdsSlow, P5P6DriveStrengthEnum.p5LPdsFast18, P5P6DriveStrengthEnum.p5LPdsSlow18 },
				new[] { "1", "2", "3", "4", "5" }.Select(n => m.First(i => i.ValuePartString.StartsWith("DSC150" + n)).ValuePartData.p5P6DriveStrength).ToArray());
		}

		[Fact]
		public void SetFrequencyAndMeasureRefusals()
		{
			OnBox(P5Box, (box, device) =>
			{
				// A programmed part, a socket P5 has no part for, a target above 170 MHz.
				P5 p5 = Identify(device, P5.P5Type.P5);
				Assert.False(p5.SetFrequency(0, 100000000));
				Assert.Equal(OscillatorErrorCode.AlreadyProgrammed, p5.ErrorCode);
				Assert.False(p5.SetFrequency(0, 171000000));
				P5 wrongSocket = new P5(device, SocketCode.U1612C, true, P5.P5Type.P5);
				Assert.False(wrongSocket.SetFrequency(0, 100000000));
				Assert.False(wrongSocket.BurnPart());
				Assert.Equal(OscillatorErrorCode.WrongSocket, wrongSocket.ErrorCode);
			});
			OnBox(new[] { "B 4", "R 102 192" }, (box, device) =>
			{
				// Identification bytes all zero.
				P5 p5 = Identify(device, P5.P5Type.P5);
				Assert.False(p5.SetFrequency(0, 100000000));
				Assert.Equal(OscillatorErrorCode.NoResponse, p5.ErrorCode);
			});
			OnBox(new[] { "B 3", "R 102 192", "R 118 90" }, (box, device) =>
			{
				// A 14-pin ClockWorks part without ClockWorks data.
				P5 p5 = Identify(device, P5.P5Type.P5);
				Assert.False(p5.SetFrequency(0, 100000000));
				Assert.Equal(OscillatorErrorCode.ClockWorksFileError, p5.ErrorCode);
			});
			OnBox(P5LPBox.Where(l => l != "R 28 6").ToArray(), (box, device) =>
			{
				// The P5 LP measures only when 0x1C's low bits report state 6.
				Assert.False(Identify(device, P5.P5Type.P5LP).MeasureFrequency(0));
			});
		}

		[Fact]
		public void BurnPartWritesAP5VariantListEntry()
		{
			OnBox(P5Box, (box, device) =>
			{
				P5 p5 = Identify(device, P5.P5Type.P5);
				// DSC1133: pull-down, LVDS, negative enable, tristate.
				p5.ProgToPart = P5.P5VariantList.First(v => v.ToString() == "ClockWorks P5 Oscillator Version 1.13.3");
				box.TakeCommands();
				Assert.True(p5.BurnPart());
				Assert.Contains("V 1 | W 19 84 | W 20 85 | W 21 133 | W 22 6 | W 16 64 | W 17 1 | W 26 1 | W 32 128 | R 0 | V 0", Sent(box));
				p5.ToString();
				Assert.Equal(new object[] { "LVDS", true }, new object[] { p5.DriveStrengthStr, p5.IsDiffOutput });
			});
		}
	}
}
