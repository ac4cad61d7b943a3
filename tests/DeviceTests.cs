using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Calritor.TimeFlash.Hardware;
using Microsoft.Win32;
using Xunit;

namespace Calritor.TimeFlash.Tests
{
	/// <summary>Device on the box stand-in: connection, information, power and lights, GUI flag, firmware.</summary>
	public class DeviceTests
	{
		/// <summary>
		/// Event names pile up in raise order, so callers clear the list between phases.
		/// </summary>
		static List<string> Watch(Device device)
		{
			List<string> seen = new List<string>();
			device.HardwareEvent += (s, e) => seen.Add(e.EventType.ToString());
			return seen;
		}

		/// <summary>Commands sent since the last call, without the status queries around them.</summary>
		static string[] Sent(Box box)
		{
			return box.TakeCommands().Where(c => c != "E 0").ToArray();
		}

		[Fact]
		public void PollTracksTheBoxAndItsSocketCard()
		{
			using (Box box = new Box("E 0", "I 23 TF0001", "B 4"))
			{
				Device device = box.Keep(new Device(0));
				List<string> seen = Watch(device);
				device.Poll();
				Assert.True(device.IsPresent());
				Assert.Equal(new[] { "TimeFlashConnected", "DaughterCardConnected" }, seen);

				seen.Clear();
				// Card code 15 raises DaughterCardDisconnected and 7 a connect; 12 has bit 3 set
				// and reads as socket 4, a different code from 7, so it raises
				// DaughterCardConnected again with no disconnect between.
				box.Write("E 0", "I 23 TF0001", "B 15");
				device.Poll();
				box.Write("E 0", "I 23 TF0001", "B 7");
				device.Poll();
				box.Write("E 0", "I 23 TF0001", "B 12");
				device.Poll();
				Assert.Equal(new[] { "DaughterCardDisconnected", "DaughterCardConnected", "DaughterCardConnected" }, seen);

				// One failed status after a good one is covered; the second poll finds the box gone.
				seen.Clear();
				box.Unplug();
				device.Poll();
				Assert.Empty(seen);
				device.Poll();
				Assert.Equal(new[] { "TimeFlashDisconnected" }, seen);
				Assert.False(device.IsPresent());

				seen.Clear();
				box.Write();
				device.Poll();
				// Across the reconnecting poll, Unload and the next poll only one connect pair is
				// raised, and Unload raises no TimeFlashDisconnected although IsPresent turns
				// false.
				Assert.True(device.Unload());
				Assert.False(device.IsPresent());
				device.Poll();
				Assert.Equal(new[] { "TimeFlashConnected", "DaughterCardConnected" }, seen);
			}
		}

		[Fact]
		public void StatusSerialFirmwareSocketAndInterposer()
		{
			using (Box box = new Box("E 0", "I 23 TF0042", "B 13"))
			{
				Device device = box.Open();
				Assert.Equal(Device.Status.OK, device.GetStatus());
				Assert.Equal("TF0042", device.GetSN());
				Assert.Equal(23, device.GetFirmwareVersion());
				// B 13 has bit 3 set: the socket is the remaining 5 and the interposer flag is on.
				Assert.Equal(5, device.GetSocketCode());
				Assert.True(device.HaveInterposer);
			}
		}

		[Fact]
		public void PowerAndLightsSendTheirCommands()
		{
			using (Box box = new Box())
			{
				Device device = box.Open();
				Assert.True(device.TurnOffVdd());
				Assert.True(device.TurnOffVProg());
				Assert.True(device.LEDControl(Device.LEDColor.Red, Device.LEDState.Off));
				// Sets a known off state and discards its commands, so the comparison below holds
				// only the five calls that follow.
				box.TakeCommands();

				Assert.True(device.TurnOnVdd(3300));
				Assert.True(device.TurnOnVprog());
				Assert.True(device.TurnOffVProg());
				Assert.True(device.TurnOffVdd());
				Assert.True(device.LEDControl(Device.LEDColor.Yellow, Device.LEDState.On));
				Assert.Equal(new[] { "P 1", "V 1", "V 0", "P 0", "L 1" }, Sent(box));

				box.Unplug();
				Assert.False(device.TurnOnVdd(3300));
			}
		}

		[Fact]
		public void GuiDeviceSetsAndReadsItsFlag()
		{
			// The whole Microchip key is removed afterwards if this test creates it, otherwise
			// only its TimeFlash2 subkey.
			string made = Registry.CurrentUser.OpenSubKey(@"Software\Microchip") == null ? @"Software\Microchip" : @"Software\Microchip\TimeFlash2";
			// A user whose first GUI session this is has no key yet.
			Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microchip\TimeFlash2", false);
			// Constructing a Device with argument 1 writes GuiIsActive into the key just deleted.
			Device gui = new Device(1);
			// Read as another program reads it: Mono drops what an open key holds when any key of that path closes.
			Func<object> flag = () => { using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microchip\TimeFlash2")) return key.GetValue("GuiIsActive"); };
			try
			{
				Assert.Equal(1, flag());
				Assert.Equal(1, gui.GuiActive);
				gui.GuiActive = 0;
				Assert.Equal(0, flag());
				Assert.Equal(0, gui.GuiActive);
			}
			finally
			{
				// Its finalizer would clear the flag again, after the key is gone.
				GC.SuppressFinalize(gui);
				Registry.CurrentUser.DeleteSubKeyTree(made);
			}
		}

		[Fact]
		public void FirmwareUpgradeRunsTheUpdater()
		{
			string updater = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Firmware/UpdateFW.cmd");
			string dir = Environment.CurrentDirectory;
			using (Box box = new Box("E 0", "I 21 TF0001", "B 4"))
			{
				try
				{
					Device device = box.Open();
					List<string> seen = Watch(device);
					File.Move(updater, updater + ".off");
					try
					{
						device.UpgradeFirmware();
					}
					finally
					{
						File.Move(updater + ".off", updater);
					}
					// Without the updater the box still receives U, and the failure arrives as an
					// event.
					Assert.Equal(new[] { "TimeFlashUpgradeFailed" }, seen);
					Assert.Contains("U", box.TakeCommands());

					// The updater waits for a bootloader that never comes (about 30 s), then runs.
					device = box.Open();
					seen = Watch(device);
					device.UpgradeFirmware();
					Assert.Equal(new[] { "TimeFlashUpgraded" }, seen);
					Assert.Contains("U", box.TakeCommands());
					Assert.Contains("I 23 TF0001", File.ReadAllLines(box.FilePath));
				}
				finally
				{
					// The updater moves the whole process into the Firmware folder.
					Environment.CurrentDirectory = dir;
				}
			}
		}

		[Fact]
		public void GetStatusCoversOneUnknownAfterOk()
		{
			using (Box box = new Box())
			{
				Device device = box.Open();
				byte[] seen = new[] { "0", "255", "255", "0", "160", "255" }.Select(e =>
				{
					box.Write("E " + e);
					return device.GetStatus();
				}).ToArray();
				// Worked sequence: the first 255 after 0 reads back as 0, a second 255 in a row is
				// reported, and after 160 a 255 is reported at once; only one unknown directly
				// after OK is covered.
				Assert.Equal(new byte[] { 0, 0, 255, 0, 160, 255 }, seen);
			}
		}

		[Fact]
		public void GetSocketCodeTakesBitThreeAsTheInterposer()
		{
			using (Box box = new Box())
			{
				Device device = box.Open();
				foreach (string b in new[] { "15 15 False", "8 0 True", "7 7 False" })
				{
					string[] c = b.Split(' ');
					box.Write("B " + c[0]);
					// 8 loses bit 3 to socket 0 with the interposer; 7 has no bit 3 and 15 keeps
					// all its bits, both without interposer.
					Assert.Equal(byte.Parse(c[1]), device.GetSocketCode());
					Assert.Equal(bool.Parse(c[2]), device.HaveInterposer);
				}
				box.Unplug();
				// An unplugged box answers like card code 15.
				Assert.Equal(15, device.GetSocketCode());
				Assert.False(device.HaveInterposer);
			}
		}

		[Fact]
		public void RepliesOutOfRangeAreRejected()
		{
			using (Box box = new Box())
			{
				Device device = box.Open();
				byte[] data = new byte[3];
				box.Write("I 20 TF0020", "C 2047 64 9");
				Assert.Equal(20, device.GetFirmwareVersion());
				Assert.Equal("TF0020", device.GetSN());
				Assert.True(device.ReadCommand(Device.Command.GetCurrent, data));
				// Firmware 20 is accepted. The C line's first value fills two bytes low first
				// (2047 gives FF 07), the second one byte; the third has no room in three bytes.
				Assert.Equal(new byte[] { 0xFF, 0x07, 64 }, data);

				box.Write("I 19 TF0019");
				Assert.Equal(0, device.GetFirmwareVersion());
				Assert.Null(device.GetSN());
				// Rejected: a first value above 2047 or negative, a second above 64, or only two
				// values.
				foreach (string c in new[] { "C 2048 0 0", "C -1 0 0", "C 0 65 0", "C 1 2" })
				{
					box.Write(c);
					Assert.False(device.ReadCommand(Device.Command.GetCurrent, data), c);
				}

				box.Write("B -1");
				Assert.False(device.ReadCommand(Device.Command.GetSocketCode, data));
				Assert.Equal(1, device.lastDeviceError);
				box.Write("B 300");
				Assert.True(device.ReadCommand(Device.Command.GetSocketCode, data));
				Assert.Equal(0, data[0]);
				data = new byte[4];
				Assert.True(device.ReadCommand(Device.Command.GetSocketCode, data));
				// With four bytes, 300 fills the buffer little-endian: 44 + 1 * 256.
				Assert.Equal(new byte[] { 44, 1, 0, 0 }, data);
			}
		}

		[Fact]
		public void RegisterWritesBecomeBoxCommands()
		{
			using (Box box = new Box())
			{
				Device device = box.Open();
				device.WriteCommand(Device.Command.PowerControl, new byte[] { 0 });
				box.TakeCommands();
				foreach (byte b in new byte[] { 0x01, 0x13, 0x10, 0x30, 0x04, 0x00 })
					Assert.True(device.WriteCommand(Device.Command.LEDControl, new[] { b }));
				// The power state starts at 0 from the write above; a repeated byte is not
				// ignored: the second 0x11 sends only a status query and the second 0x91 sends P 2
				// again.
				foreach (byte b in new byte[] { 0x01, 0x11, 0x11, 0x91, 0x91, 0x01, 0x00 })
					Assert.True(device.WriteCommand(Device.Command.PowerControl, new[] { b }));
				foreach (byte b in new byte[] { 0, 2 })
					Assert.True(device.WriteCommand(Device.Command.SelectClock, new[] { b }));
				foreach (byte b in new byte[] { 2, 4, 5 })
					Assert.True(device.WriteCommand(Device.Command.SetOscFamily, new[] { b }));
				// SetVccOscVoltage and SDIRegAddress log nothing themselves; SDIRegData sends one
				// W line with the stored address and the data.
				Assert.True(device.WriteCommand(Device.Command.SetVccOscVoltage, new byte[] { 23 }));
				Assert.True(device.WriteCommand(Device.Command.SDIRegAddress, new byte[] { 33 }));
				Assert.True(device.WriteCommand(Device.Command.SDIRegData, new byte[] { 90 }));
				Assert.Equal(new[] {
					"L 2", "L 2", "L 1", "L 0", "L 0", "L 0",
					"P 1", "V 1", "E 0", "P 2", "P 2", "V 0", "P 0",
					"O 1", "O 3", "D 2", "D 4", "D 3", "W 33 90" }, box.TakeCommands());
				// Family codes are looked up in an array: 2, 4 and 5 gave D 2, D 4 and D 3, and 6
				// lies past its end, so the exception escapes WriteCommand.
				Assert.Throws<IndexOutOfRangeException>(() => device.WriteCommand(Device.Command.SetOscFamily, new byte[] { 6 }));
			}
		}
	}
}
