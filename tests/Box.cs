using System;
using System.IO;
using Calritor.TimeFlash.Hardware;
using Xunit;

// Device and the box stand-in keep static state, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Calritor.TimeFlash.Tests
{
	/// <summary>
	/// Test helper: a box file for the programmer box stand-in (stubs/SerCom), with TF2_BOX and
	/// TF2_BOX_LOG pointing at it and at a command log, removed again on Dispose.
	/// </summary>
	public sealed class Box : IDisposable
	{
		readonly string dir = Path.Combine(Path.GetTempPath(), "tf2box-" + Guid.NewGuid().ToString("N"));

		public Box(params string[] lines)
		{
			// A Device that an earlier test left closes the link when it is finalized: let that happen now.
			GC.Collect();
			GC.WaitForPendingFinalizers();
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
			Device device = new Device(gui);
			device.Poll();
			return device;
		}

		public void Dispose()
		{
			Environment.SetEnvironmentVariable("TF2_BOX", null);
			Environment.SetEnvironmentVariable("TF2_BOX_LOG", null);
			Directory.Delete(dir, true);
		}
	}
}
