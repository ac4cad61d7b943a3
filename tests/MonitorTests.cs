using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using Calritor.TimeFlash.Hardware;
using Calritor.TimeFlash.Monitor;
using Microsoft.Win32;
using Xunit;

namespace Calritor.TimeFlash.Tests
{
	/// <summary>
	/// The TF2 Monitor started as mono-service starts it (OnStart), with its one-second timer
	/// stopped so that each test drives the ticks itself. Events land as files in a directory of
	/// the test's own (MONO_EVENTLOG_TYPE=local:DIR, read by Mono at each write).
	/// </summary>
	public sealed class MonitorTests : IDisposable
	{
		const string User = "tf2-monitor-test";
		readonly Box box = new Box();
		readonly string events = Path.Combine(Path.GetTempPath(), "tf2events-" + Guid.NewGuid().ToString("N"));
		readonly TestMonitor monitor;

		sealed class TestMonitor : TF2_Monitor
		{
			public TestMonitor()
			{
				OnStart(new string[0]);
				((System.Timers.Timer)typeof(TF2_Monitor).GetField("timer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this)).Stop();
			}

			public void Tick(int count = 1)
			{
				for (int i = 0; i < count; i++) OnTimer(this, null);
			}

			public bool Power(PowerBroadcastStatus status)
			{
				return OnPowerEvent(status);
			}

			public void End()
			{
				OnStop();
			}
		}

		public MonitorTests()
		{
			// The event log's kind is fixed when the service's EventLog is made, so this comes first.
			Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + events);
			monitor = new TestMonitor();
			box.Keep((Device)typeof(TF2_Monitor).GetField("timeFlash", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(monitor));
		}

		public void Dispose()
		{
			monitor.End();
			Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
			if (Directory.Exists(events)) Directory.Delete(events, true);
			if (Registry.Users.OpenSubKey(User) != null) Registry.Users.DeleteSubKeyTree(User);
			box.Dispose();
		}

		/// <summary>Event id and message of each entry logged since the last call.</summary>
		string[] TakeEvents()
		{
			string dir = Path.Combine(events, "Application");
			if (!Directory.Exists(dir)) return new string[0];
			string[] logged = Directory.GetFiles(dir, "*.log").OrderBy(f => int.Parse(Path.GetFileNameWithoutExtension(f)))
				.Select(f => File.ReadAllLines(f)).Select(l => l[0].Replace("InstanceID: ", "") + " " + l.Last().TrimEnd('\0')).ToArray();
			Directory.Delete(dir, true);
			return logged;
		}

		/// <summary>The GUI's flag, as a GUI run by another user keeps it.</summary>
		int GuiFlag
		{
			get { return (int)Registry.Users.OpenSubKey(User + @"\Software\Microchip\TimeFlash2").GetValue("GuiIsActive"); }
			set { Registry.Users.CreateSubKey(User + @"\Software\Microchip\TimeFlash2").SetValue("GuiIsActive", value); }
		}

		[Fact]
		public void ArrivingBoxIsOpenedLitSetUpAndLogged()
		{
			box.Unplug();
			monitor.Tick();
			Assert.Empty(TakeEvents());
			Assert.Empty(box.TakeCommands());

			box.Write();
			monitor.Tick();
			Assert.Equal(new[] { "1 TF2 Connected" }, TakeEvents());
			string[] sent = box.TakeCommands();
			Assert.Equal(new[] { "E 0", "I", "B" }, sent.Take(3));
			Assert.StartsWith("L ", sent[3]);
			Assert.Equal(new[] { "D 1" }, sent.Skip(4));
		}

		[Fact]
		public void RemovedBoxIsLoggedAndFoundAgain()
		{
			monitor.Tick(2);
			TakeEvents();
			box.Unplug();
			// The first failed status is covered by the last good one; the second tick sees it gone.
			monitor.Tick();
			Assert.Empty(TakeEvents());
			monitor.Tick();
			Assert.Equal(new[] { "2 TF2 Disconnected" }, TakeEvents());
			monitor.Tick();
			Assert.Empty(TakeEvents());

			box.Write();
			monitor.Tick();
			Assert.Equal(new[] { "1 TF2 Connected" }, TakeEvents());
		}

		[Fact]
		public void GuiTakesTheBoxAndTheMonitorWaitsOrTimesOut()
		{
			monitor.Tick();
			GuiFlag = 1;
			monitor.Tick(2);
			box.TakeCommands();
			GuiFlag = 0;
			monitor.Tick();
			Assert.Empty(box.TakeCommands());
			monitor.Tick();
			Assert.Contains("D 1", box.TakeCommands());
			Assert.Equal(new[] { "1 TF2 Connected", "1 TF2 Connected" }, TakeEvents());

			// The GUI keeps its flag up: after maxCnt + 1 ticks the monitor clears it and waits once more.
			GuiFlag = 1;
			monitor.Tick(2 + 10);
			Assert.Equal(1, GuiFlag);
			monitor.Tick();
			Assert.Equal(0, GuiFlag);
			GuiFlag = 1;
			monitor.Tick(1 + 11);
			Assert.Equal(0, GuiFlag);
			// This time the GUI does not answer: after maxCnt + 2 ticks the box is polled again.
			monitor.Tick(12);
			Assert.Empty(box.TakeCommands());
			monitor.Tick();
			Assert.Contains("D 1", box.TakeCommands());
			Assert.Equal(new[] { "1 TF2 Connected" }, TakeEvents());
		}

		[Fact]
		public void SuspendReleasesTheBoxUntilResume()
		{
			monitor.Tick();
			TakeEvents();
			Assert.True(monitor.Power(PowerBroadcastStatus.Suspend));
			box.TakeCommands();
			monitor.Tick(3);
			Assert.Empty(box.TakeCommands());
			Assert.Empty(TakeEvents());

			monitor.Power(PowerBroadcastStatus.ResumeSuspend);
			monitor.Tick();
			Assert.Equal(new[] { "1 TF2 Connected" }, TakeEvents());
		}

		[Fact]
		public void ServiceHostRunsTheMonitorAndStopsItCleanly()
		{
			string bin = AppDomain.CurrentDomain.BaseDirectory, lockFile = events + ".lock";
			ProcessStartInfo start = new ProcessStartInfo("mono-service", "--no-daemon -l:" + lockFile + " -d:" + bin + " TF2_Monitor.exe") { UseShellExecute = false };
			start.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + events;
			Process host = Process.Start(start);
			try
			{
				string logged = Path.Combine(events, "Application", "1.log");
				for (int i = 0; i < 100 && !File.Exists(logged); i++) System.Threading.Thread.Sleep(100);
				System.Threading.Thread.Sleep(200);
				Assert.Equal(new[] { "1 TF2 Connected" }, TakeEvents());
				Assert.True(File.Exists(lockFile));
				// SIGTERM, as a service manager stops it.
				Process.Start("kill", host.Id.ToString()).WaitForExit();
				Assert.True(host.WaitForExit(10000));
				Assert.Equal(0, host.ExitCode);
				Assert.False(File.Exists(lockFile));
			}
			finally
			{
				if (!host.HasExited) host.Kill();
			}
		}
	}
}
