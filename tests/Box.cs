using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Calritor.TimeFlash.Hardware;
using Xunit;

// Device and the box stand-in keep static state, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Calritor.TimeFlash.Tests
{
	/// <summary>
	/// Test helper: a box file for the programmer box stand-in (stubs/SerCom), with TF2_BOX and
	/// TF2_BOX_LOG pointing at it and at a command log, removed again on Dispose with the Devices
	/// that the test opened on it.
	/// </summary>
	public sealed class Box : IDisposable
	{
		readonly string dir = Path.Combine(Path.GetTempPath(), "tf2box-" + Guid.NewGuid().ToString("N"));
		readonly List<Device> devices = new List<Device>();

		public Box(params string[] lines)
		{
			// Device keeps what it last set on any box (power, lights, family) in statics; a new box
			// starts from the values a newly started program has, whatever an earlier test left on.
			Type shadows = typeof(Device).GetNestedType("NativeMethods", BindingFlags.NonPublic);
			const BindingFlags Static = BindingFlags.NonPublic | BindingFlags.Static;
			shadows.GetField("powerControl", Static).SetValue(null, (byte)0x01);
			shadows.GetField("ledState", Static).SetValue(null, (byte)0x00);
			shadows.GetField("deviceType", Static).SetValue(null, (byte)0);
			Directory.CreateDirectory(dir);
			Environment.SetEnvironmentVariable("TF2_BOX", FilePath);
			Environment.SetEnvironmentVariable("TF2_BOX_LOG", LogPath);
			Write(lines);
		}

		public string FilePath { get { return Path.Combine(dir, "box"); } }
		public string LogPath { get { return Path.Combine(dir, "commands.log"); } }

		/// <summary>Plugs the box in with these "key value" lines; a plain box answers status 0 and firmware 23.</summary>
		public void Write(params string[] lines)
		{
			File.WriteAllLines(FilePath, lines.Length > 0 ? lines : new[] { "E 0", "I 23 TF0001", "B 4" });
		}

		public void Unplug()
		{
			File.Delete(FilePath);
		}

		/// <summary>Commands sent since the last call.</summary>
		public string[] TakeCommands()
		{
			if (!File.Exists(LogPath)) return new string[0];
			string[] sent = File.ReadAllLines(LogPath);
			File.Delete(LogPath);
			return sent;
		}

		/// <summary>A Device polled once, which opens the box when it is plugged in.</summary>
		public Device Open(int gui = 0)
		{
			Device device = Keep(new Device(gui));
			device.Poll();
			return device;
		}

		/// <summary>
		/// Releases this Device on Dispose. Its finalizer would close the link that all Devices
		/// share, at any later moment of another test, so it is not left to run.
		/// </summary>
		public Device Keep(Device device)
		{
			devices.Add(device);
			return device;
		}

		public void Dispose()
		{
			foreach (Device device in devices)
			{
				device.Unload();
				GC.SuppressFinalize(device);
			}
			Environment.SetEnvironmentVariable("TF2_BOX", null);
			Environment.SetEnvironmentVariable("TF2_BOX_LOG", null);
			Directory.Delete(dir, true);
		}
	}
}
