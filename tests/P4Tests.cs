using System.Collections.Generic;
using System.Linq;
using Calritor.TimeFlash.Hardware;
using Xunit;

namespace Calritor.TimeFlash.Tests
{
	/// <summary>
	/// P4 and P4B on the box stand-in. Register lines are decimal; "G 15 step" makes the measured
	/// frequency follow the IDAC code in register 15, as SetFrequency's calibration sweep needs.
	/// </summary>
	public class P4Tests
	{
		// An unprogrammed P4: the high bits of registers 2 and 3 do not count as programmed.
		static readonly string[] P4Box = {
			"E 0", "I 23 TF0001", "B 4", "C 1000 4 0", "M 12500000", "G 15 125000",
			"R 2 192", "R 3 8", "R 13 1", "R 14 229", "R 15 60", "R 32 128", "R 35 16", "R 41 2", "R 44 1", "R 46 2" };

		// An unprogrammed P4B with buffer bits 00 in Ctrl0 (register 4): the tunable part.
		static readonly string[] P4BBox = {
			"E 0", "I 23 TF0001", "B 4", "C 1000 4 0", "M 11875000", "G 15 250000",
			"R 2 192", "R 3 8", "R 4 1", "R 15 60", "R 20 229", "R 22 128", "R 26 128", "R 30 2", "R 35 16", "R 37 128" };

		// (1000 * 1.007 / 4 * 2 - 0.1936) / 8.06 from the box's C line.
		const double Current = 62.444962779156313;

		static Device Open(Box box)
		{
			Device device = box.Open();
			box.TakeCommands();
			return device;
		}

		static string[] Writes(Box box)
		{
			return box.TakeCommands().Where(c => c.StartsWith("W ")).ToArray();
		}

		[Fact]
		public void P4_IdentifiesAndDescribesThePart()
		{
			using (Box box = new Box(P4Box))
			{
				P4 p4 = new P4(Open(box), SocketCode.U7050C, true);
				Assert.Equal(new[] { "R 0", "R 1", "R 2", "R 3" }, box.TakeCommands());
				Assert.Equal("ClockWorks part number ,MnPuuoaa ", p4.ToString());
				Assert.Equal("DSC8002", p4.FamilyName);
				Assert.False(p4.IsProgrammed);
				Assert.Equal("15 pF", p4.DriveStrengthStr);
			}
		}

		[Fact]
		public void P4B_IdentifiesAndDescribesThePart()
		{
			using (Box box = new Box(P4BBox))
			{
				P4B p4b = new P4B(Open(box), SocketCode.U7050C, true);
				Assert.Equal(new[] { "R 0", "R 1", "R 2", "R 3", "R 4" }, box.TakeCommands());
				Assert.Equal("ClockWorks part number ,MnPPiBuuoaaB", p4b.ToString());
				Assert.Equal("DSC8001", p4b.FamilyName);
				Assert.Equal(DeviceOscFamilyCode.P4B, p4b.OscFamily);
				Assert.False(p4b.IsProgrammed);
				Assert.True(p4b.Mosflex);
				Assert.Equal(DriveStrengthEnum.ds15PF, p4b.DriveStrength);
			}
		}

		[Fact]
		public void P4B_PartNumbersForTheSocket()
		{
			using (Box box = new Box(P4BBox))
			{
				List<ComboBoxItemPart> items = new List<ComboBoxItemPart>();
				P4B p4b = new P4B(Open(box), SocketCode.U7050C);
				p4b.LoadPartNumbers(items, "");
				Assert.Empty(items);

				// Package "A" for the 7050 socket: three drives, temperatures E, I, L, stabilities 1, 2, 3, 5.
				p4b.LoadPartNumbers(items, "A");
				Assert.Equal(36, items.Count);
				PartDataStruct first = items[0].ValuePartData, last = items[35].ValuePartData;
				Assert.Equal("DSC1001AE1", items[0].ValuePartString);
				Assert.Equal("DSC1000AL3-PROG", first.unprogrammedPart);
				Assert.Equal(new object[] { TempRangeEnum.trExtCommercial, ToleranceEnum.t50PPM, DriveStrengthEnum.ds15PF, OutputStandardEnum.osCMOS, (byte)1, 7 },
					new object[] { first.tempRange, first.tolerance, first.p4DriveStrength, first.outputStandard, first.partType, first.pkgPosition });
				Assert.Equal("DSC1004AL5", items[35].ValuePartString);
				Assert.Equal("DSC1000AL5-PROG", last.unprogrammedPart);
				Assert.Equal(new object[] { TempRangeEnum.trExtIndustrial, ToleranceEnum.t10PPM, DriveStrengthEnum.ds40PF },
					new object[] { last.tempRange, last.tolerance, last.p4DriveStrength });
				Assert.Equal(12, items.Count(i => i.ValuePartData.p4DriveStrength == DriveStrengthEnum.ds25PF));
			}
		}

		[Fact]
		public void P4_MeasuresFrequencyAndCurrent()
		{
			using (Box box = new Box(P4Box))
			{
				P4 p4 = new P4(Open(box), SocketCode.U7050C);
				// 12.5 MHz + 60 * 125 kHz = 20 MHz, through the box's rounded count.
				Assert.True(p4.MeasureFrequency(0));
				Assert.Equal(19999995u, p4[0]);
				Assert.Equal(new[] { "D 1", "R 35", "W 35 0", "O 1", "M 2", "M 3", "E 0" }, box.TakeCommands());
				Assert.True(p4.MeasureCurrent());
				Assert.Equal(Current, p4.DutCurrent, 9);
				Assert.Equal(new[] { "R 1", "C" }, box.TakeCommands());
			}
		}

		[Fact]
		public void P4B_MeasuresFrequencyAndCurrent()
		{
			using (Box box = new Box(P4BBox))
			{
				P4B p4b = new P4B(Open(box), SocketCode.U7050C);
				// 11.875 MHz + 60 * 250 kHz; Ctrl0 and ADDR35 are cleared for the count, then restored.
				Assert.True(p4b.MeasureFrequency(0));
				Assert.Equal(26875005u, p4b[0]);
				Assert.Equal(new[] { "D 1", "R 4", "R 35", "W 4 0", "W 35 0", "O 1", "M 2", "M 3", "E 0", "W 4 1", "W 35 16" }, box.TakeCommands());
				Assert.True(p4b.MeasureCurrent());
				Assert.Equal(Current, p4b.DutCurrent, 9);
			}
		}

		[Fact]
		public void P4_SetFrequency()
		{
			using (Box box = new Box(P4Box))
			{
				P4 p4 = new P4(Open(box), SocketCode.U7050C);
				Assert.True(p4.SetFrequency(0, 20000000));
				// Sweep at IDAC 10, 50, 90 reads 110, 150, 190 MHz (x8). 20 MHz: divO 3, 160 MHz,
				// 160 / 18 * 4 = 35.556 (0x8E38 fraction); IDAC 30 at 130 MHz, spread (90 - 30) / 2;
				// the calibration-mode bits put back, bit 4 of register 35 among them.
				Assert.Equal(new[] {
					"W 3 11", "W 13 129", "W 14 224", "W 32 0", "W 35 0", "W 41 2",
					"W 255 255", "W 15 10", "W 35 0", "W 255 255", "W 15 50", "W 35 0", "W 255 255", "W 15 90", "W 35 0",
					"W 14 254", "W 15 30", "W 13 1", "W 32 128", "W 0 56", "W 1 142", "W 2 227", "W 3 11", "W 35 16" }, Writes(box));
			}
			using (Box box = new Box(P4Box))
			{
				// A measurement of the sweep that fails (a negative count) stops before the part is set.
				P4 p4 = new P4(Open(box), SocketCode.U7050C);
				box.Write(new[] { "M -20000000" }.Concat(P4Box).ToArray());
				Assert.False(p4.SetFrequency(0, 20000000));
				Assert.DoesNotContain("W 0 56", Writes(box));
			}
		}

		[Fact]
		public void P4B_SetFrequency()
		{
			using (Box box = new Box(P4BBox))
			{
				P4B p4b = new P4B(Open(box), SocketCode.U7050C, true);
				p4b.DriveStrength = DriveStrengthEnum.ds25PF;
				Assert.True(p4b.SetFrequency(0, 20000000));
				// Sweep reads 115, 195, 275 MHz. 20 MHz: m 3, VCO 320 MHz, 320 / 18 * 2 = 35.556 and
				// Osec; ADDR15 100 at 295 MHz, PFD (142.5 - 100) / 2 up to 22; buffer 25 mA in Ctrl0.
				Assert.Equal(new[] {
					"W 3 11", "W 13 128", "W 20 224", "W 4 6", "W 26 0", "W 35 0", "W 30 2",
					"W 255 255", "W 15 10", "W 255 255", "W 15 50", "W 255 255", "W 15 90",
					"W 20 246", "W 15 100", "W 13 0", "W 26 128", "W 0 56", "W 1 142", "W 2 227", "W 3 27", "W 4 70", "W 37 0", "W 35 0" }, Writes(box));
			}
		}

		[Fact]
		public void P4_BurnsThePart()
		{
			using (Box box = new Box(P4Box))
			{
				P4 p4 = new P4(Open(box), SocketCode.U7050C, true);
				box.TakeCommands();
				Assert.True(p4.BurnPart());
				Assert.Equal(new[] { "D 1", "R 44", "R 41", "R 46", "W 255 255", "W 44 129", "W 41 0", "W 46 130",
					"W 213 0", "E 0", "W 131 128", "W 46 2", "W 41 2", "W 44 1" }, box.TakeCommands());
				// The next description identifies the burned part again.
				p4.ToString();
				Assert.Equal(new[] { "R 0", "R 1", "R 2", "R 3" }, box.TakeCommands());
			}
		}

		[Fact]
		public void P4B_BurnsThePart()
		{
			using (Box box = new Box(P4BBox))
			{
				P4B p4b = new P4B(Open(box), SocketCode.U7050C, true);
				box.TakeCommands();
				Assert.True(p4b.BurnPart());
				// Register 22's reference write enable (bit 7) is cleared before the NVM reload.
				Assert.Equal(new[] { "D 1", "R 5", "R 30", "R 36", "R 22", "W 255 255", "W 5 128", "W 30 0", "W 36 128",
					"W 213 0", "E 0", "W 22 0", "W 131 128", "W 36 0", "W 30 2", "W 5 0" }, box.TakeCommands());
				p4b.ToString();
				Assert.Equal(new[] { "R 0", "R 1", "R 2", "R 3", "R 4" }, box.TakeCommands());
			}
		}

		[Fact]
		public void ProgrammedState_FromIdentificationBytes_AndAProgrammedPartIsNotSetAgain()
		{
			string[][] cases = { new[] { "R 2 192", "R 3 248" }, new[] { "R 0 1" }, new[] { "R 1 128" }, new[] { "R 2 1" }, new[] { "R 3 4" } };
			bool[] programmed = { false, true, true, true, true };
			using (Box box = new Box(P4Box))
			{
				Device device = Open(box);
				for (int i = 0; i < cases.Length; i++)
				{
					box.Write(new[] { "E 0", "B 4" }.Concat(cases[i]).ToArray());
					Assert.Equal(programmed[i], new P4(device, SocketCode.U7050C, true).IsProgrammed);
				}

				box.Write(P4BBox.Concat(new[] { "R 0 1" }).ToArray());
				P4B p4b = new P4B(device, SocketCode.U7050C, true);
				box.TakeCommands();
				Assert.False(p4b.SetFrequency(0, 20000000));
				Assert.Equal(OscillatorErrorCode.AlreadyProgrammed, p4b.ErrorCode);
				Assert.Empty(Writes(box));
			}
		}

		[Fact]
		public void P4B_VariantFromCtrl0BufferBits_IdentifiedOnce()
		{
			// Ctrl0 value, register 0, then tunable and drive: buffer 00 is tunable only while unprogrammed.
			int[,] cases = { { 0xF3, 0, 1, 15 }, { 0, 1, 0, 15 }, { 0x04, 1, 0, 25 }, { 0x08, 1, 0, 25 }, { 0x0C, 1, 0, 40 } };
			using (Box box = new Box(P4BBox))
			{
				Device device = Open(box);
				for (int i = 0; i < cases.GetLength(0); i++)
				{
					box.Write("E 0", "B 4", "R 4 " + cases[i, 0], "R 0 " + cases[i, 1]);
					P4B p4b = new P4B(device, SocketCode.U7050C, true);
					Assert.Equal(cases[i, 2] == 1, p4b.Mosflex);
					Assert.Equal((DriveStrengthEnum)cases[i, 3], p4b.DriveStrength);
					Assert.Equal(cases[i, 3] + " pF", p4b.DriveStrengthStr);
				}
				box.TakeCommands();
				new P4B(device, SocketCode.U7050C, true).ToString();
				Assert.Equal(5, box.TakeCommands().Length);
			}
		}

		[Fact]
		public void P4_SetFrequency_PrescaleFromTargetAndRange()
		{
			using (Box box = new Box(P4Box))
			{
				P4 p4 = new P4(Open(box), SocketCode.U7050C);
				// At and above 112.5 MHz: divO 1 and prescale 2 (bit 4 of register 3); 250 / 18 * 2 = 27.778.
				Assert.True(p4.SetFrequency(0, 125000000));
				Assert.Equal(new[] { "W 0 28", "W 1 199", "W 2 219", "W 3 25" }, Writes(box).Skip(19).Take(4));
				// Outside 1 MHz to 150 MHz nothing is written.
				Assert.False(p4.SetFrequency(0, 999999));
				Assert.False(p4.SetFrequency(0, 150000001));
				Assert.Empty(Writes(box));
			}
		}

		[Fact]
		public void P4B_SetFrequency_DivideBy3Range()
		{
			using (Box box = new Box(P4BBox))
			{
				// 100 MHz: VCO 3 * 100 MHz, 300 / 18 * 2 = 33.333 (0x5555), Osec, and SelP4FracN (bit 5) in Ctrl0.
				Assert.True(new P4B(Open(box), SocketCode.U7050C, true).SetFrequency(0, 100000000));
				Assert.Equal(new[] { "W 0 85", "W 1 85", "W 2 225", "W 3 24", "W 4 98" }, Writes(box).Skip(17).Take(5));
			}
		}
	}
}
