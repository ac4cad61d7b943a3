using System;
using System.Collections.Generic;
using System.Linq;
using Calritor.TimeFlash.Hardware;
using Xunit;

namespace Calritor.TimeFlash.Tests
{
	/// <summary>
	/// OscillatorFactory and UniversalOscillator on the box stand-in: the probes that find the family
	/// of the part in the socket, the part list for a socket and the bare socket.
	/// </summary>
	public class UniversalOscillatorTests
	{
		// The fewest registers that make each family answer its probe (decimal "R address value").
		static readonly string[] P6Part = { "B 2", "R 109 14" };
		static readonly string[] P5LPPart = { "B 10", "R 28 6" };
		static readonly string[] P5Part = { "B 4", "R 10 7", "R 118 90" };
		static readonly string[] P5APart = { "B 4", "R 10 8" };
		static readonly string[] P4Part = { "B 4", "R 2 192" };
		static readonly string[] P4BPart = { "B 4", "R 4 1" };

		/// <summary>The oscillator the factory makes for the socket the box reports, on an open Device.</summary>
		static UniversalOscillator ForSocket(Box box)
		{
			Device device = box.Open();
			UniversalOscillator oscillator = (UniversalOscillator)OscillatorFactory.createOscillator(device, device.GetSocketCode());
			box.TakeCommands();
			return oscillator;
		}

		static Box BoxWith(string[] part)
		{
			return new Box(new[] { "E 0", "I 23 TF0001", "M 20000000" }.Concat(part).ToArray());
		}

		[Fact]
		public void FactoryGivesUniversalForSockets0To7AndInvalidAbove()
		{
			for (byte socket = 0; socket <= 7; socket++)
				Assert.IsType<UniversalOscillator>(OscillatorFactory.createOscillator(null, socket));
			Assert.IsType<InvalidOscillator>(OscillatorFactory.createOscillator(null, 8));
			Assert.IsType<InvalidOscillator>(OscillatorFactory.createOscillator(null, 15));
		}

		[Fact]
		public void IdentifyFindsTheFamilyOfThePart()
		{
			var cases = new[] {
				Tuple.Create(P6Part, typeof(P6), DeviceOscFamilyCode.P6),
				Tuple.Create(P5LPPart, typeof(P5), DeviceOscFamilyCode.P5LP),
				Tuple.Create(P5Part, typeof(P5), DeviceOscFamilyCode.P5),
				Tuple.Create(P5APart, typeof(P5), DeviceOscFamilyCode.P5A),
				Tuple.Create(P4Part, typeof(P4), DeviceOscFamilyCode.P4),
				Tuple.Create(P4BPart, typeof(P4B), DeviceOscFamilyCode.P4B) };
			foreach (var c in cases)
				using (Box box = BoxWith(c.Item1))
				{
					UniversalOscillator oscillator = ForSocket(box);
					Assert.True(oscillator.Identify(), c.Item2.Name);
					Assert.IsType(c.Item2, oscillator.Actual);
					Assert.Equal(c.Item3, oscillator.OscFamily);
					Assert.Equal(oscillator.Actual.ToString(), oscillator.ToString());
					Assert.Equal(oscillator.Actual.MaxFrequency, oscillator.MaxFrequency);
				}
		}

		[Fact]
		public void PartListHoldsThePartsMadeForTheSocket()
		{
			using (Box box = BoxWith(new[] { "B 2" }))
			{
				UniversalOscillator oscillator = ForSocket(box);
				List<ComboBoxItemPart> parts = new List<ComboBoxItemPart> { new ComboBoxItemPart() };
				oscillator.BuildPartList(parts);
				// The 2520 socket takes P4B and P5 / P5A parts in package D, P5 LP and P6 parts in package J.
				Assert.Equal(new[] { "1 D 36", "2 D 100", "3 D 96", "4 J 120", "5 J 96" },
					parts.GroupBy(p => p.ValuePartData.partType + " " + p.ValuePartData.partPkg).Select(g => g.Key + " " + g.Count()).OrderBy(k => k).ToArray());
				oscillator.BuildPartList(null);
				// A part number cut to its base (package A, grade E, stability 1); a text too short for those gives none.
				Assert.Equal(new[] { "DSC1001AE1-PROG", "" }, new[] { oscillator.StripPartNumber("DSC1001NI3-PROG-X", true), oscillator.StripPartNumber("DSC100-3", false) });
			}
		}

		[Fact]
		public void MeasuresTheBareSocketWhenNothingIsIdentified()
		{
			using (Box box = BoxWith(new[] { "B 4" }))
			{
				UniversalOscillator oscillator = ForSocket(box);
				Assert.True(oscillator.MeasureFrequency(0));
				Assert.InRange(oscillator[0], 19999990u, 20000010u);
				Assert.Equal(new[] { "O 9", "M 2", "M 3" }, box.TakeCommands().Where(c => c != "E 0").ToArray());

				// A socket with nothing oscillating reads zero.
				box.Write("E 0", "I 23 TF0001", "B 4");
				Assert.False(oscillator.MeasureFrequency(0));
				Assert.Equal(0u, oscillator[0]);
				Assert.Equal(OscillatorErrorCode.NoResponse, oscillator.ErrorCode);
			}
		}

		[Fact]
		public void ProbesRunInOrderAndTheFirstFamilyThatAnswersWins()
		{
			using (Box box = BoxWith(new[] { "B 4" }))
			{
				UniversalOscillator oscillator = ForSocket(box);
				Assert.False(oscillator.Identify());
				Assert.Null(oscillator.Actual);
				Assert.Equal(OscillatorErrorCode.EPPCommunicationFailure, oscillator.ErrorCode);
				// P6, P5 LP, P5 and P4 (twice powered up), each reading its own register.
				Assert.Equal(new[] { "D 3", "R 109", "D 4", "R 28", "D 2", "R 10", "D 1", "R 4", "R 4" },
					box.TakeCommands().Where(c => c[0] == 'D' || c[0] == 'R').ToArray());
			}
			// A part that answers both the P6 and the P5 LP probe is a P6; one that answers P5 LP and P5 is a P5 LP.
			using (Box box = BoxWith(P6Part.Concat(P5LPPart).ToArray()))
				Assert.Equal(DeviceOscFamilyCode.P6, Identified(box));
			using (Box box = BoxWith(P5LPPart.Concat(P5Part).ToArray()))
				Assert.Equal(DeviceOscFamilyCode.P5LP, Identified(box));
			// A P4 has no register 4: it reads 0 or 0xFF there.
			using (Box box = BoxWith(new[] { "B 4", "R 4 255" }))
				Assert.Equal(DeviceOscFamilyCode.P4, Identified(box));
		}

		[Fact]
		public void P5AIsAP5WhoseIdentificationBytesAndClassBitsAreClear()
		{
			string[][] p5 = { new[] { "R 10 8", "R 123 1" }, new[] { "R 10 7", "R 102 64" }, new[] { "R 10 24", "R 118 1" } };
			string[][] p5a = { new[] { "R 10 7" }, new[] { "R 10 8", "R 102 63" }, new[] { "R 10 247" } };
			foreach (string[] registers in p5)
				using (Box box = BoxWith(new[] { "B 4" }.Concat(registers).ToArray()))
					Assert.Equal(DeviceOscFamilyCode.P5, Identified(box));
			foreach (string[] registers in p5a)
				using (Box box = BoxWith(new[] { "B 4" }.Concat(registers).ToArray()))
					Assert.Equal(DeviceOscFamilyCode.P5A, Identified(box));
		}

		[Fact]
		public void UnidentifiedPartFallsBackToTheDeviceCharacteristics()
		{
			using (Box box = BoxWith(new[] { "B 4" }))
			{
				UniversalOscillator oscillator = ForSocket(box);
				oscillator.Identify();
				Assert.Equal("Part number not recognized", oscillator.ToString());
				Assert.Equal(DeviceOscFamilyCode.P4, oscillator.OscFamily);
				Assert.Equal(Device.Characteristics.MaxDUTFrequency, oscillator.MaxFrequency);
				Assert.Equal((uint)Device.Characteristics.MaxDUTVoltage, oscillator.MaxVoltage);
				Assert.Equal(Device.Characteristics.TempRange, oscillator.TempRange);
				Assert.Equal(Device.Characteristics.Tolerance, oscillator.Tolerance);
				Assert.Equal(Device.Characteristics.OutputStandard, oscillator.OutputStandard);
				Assert.Equal(Device.Characteristics.P6DeviceType, oscillator.P6DeviceType);
				Assert.Equal(0, oscillator.NoOfClocks);
				box.TakeCommands();
				Assert.False(oscillator.SetFrequency(0, 20000000));
				Assert.False(oscillator.BurnPart());
				Assert.Equal(OscillatorErrorCode.NoResponse, oscillator.ErrorCode);
				Assert.Empty(box.TakeCommands());
			}
		}

		static byte Identified(Box box)
		{
			UniversalOscillator oscillator = ForSocket(box);
			Assert.True(oscillator.Identify());
			return oscillator.OscFamily;
		}
	}
}
