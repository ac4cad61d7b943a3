using System;
using System.Collections.Generic;
using System.Threading;
using Calritor.TimeFlash.Hardware;

namespace Calritor.TimeFlash.Example
{
	/// <summary>
	/// The library's example: does the part of its callers' program (the GUI) and no more. It opens
	/// the programmer as the GUI does, prints what the box reports and runs one verb on the part in
	/// the socket: identify (default), parts, measure, set HZ, burn, upgrade.
	/// </summary>
	static class Program
	{
		static int Main(string[] args)
		{
			string verb = args.Length > 0 ? args[0] : "identify";
			bool connected = false;
			Device device = new Device(1);		// GUI mode, as the GUI opens it
			device.HardwareEvent += (sender, e) => {
				Console.WriteLine("Event: " + e.EventType);
				connected |= e.EventType == HardwareEventArgs.HardwareEventType.TimeFlashConnected;
			};
			// The GUI polls many times a second; a box with old firmware is updated on the fifth poll.
			for (int i = 0; i < 20 && !connected; i++) {
				device.Poll();
				Thread.Sleep(100);
			}
			if (!connected) {
				Console.WriteLine("No programmer found.");
				return 1;
			}
			Console.WriteLine("Status: {0}, serial number: {1}, firmware: {2}", device.GetStatus(), device.GetSN(), device.GetFirmwareVersion());
			byte socket = device.GetSocketCode();
			Console.WriteLine("Socket: {0}{1}", socket, device.HaveInterposer ? " (interposer)" : "");

			Oscillator oscillator = OscillatorFactory.createOscillator(device, socket);
			bool ok = true;
			if (verb == "upgrade") {
				device.UpgradeFirmware();		// the result comes as an event
				return 0;
			}
			if (verb == "parts") {
				List<ComboBoxItemPart> parts = new List<ComboBoxItemPart>();
				oscillator.BuildPartList(parts);
				Console.WriteLine("{0} part numbers:", parts.Count);
				foreach (ComboBoxItemPart part in parts)
					Console.WriteLine("  {0}  (unprogrammed {1})", part.ValuePartString, part.ValuePartData.unprogrammedPart);
				return 0;
			}
			UniversalOscillator universal = oscillator as UniversalOscillator;
			bool identified = universal != null && universal.Identify();
			Console.WriteLine("Part: {0} ({1}, family code {2}){3}", oscillator, oscillator.FamilyName, oscillator.OscFamily, identified ? "" : ", not identified");
			Console.WriteLine("Frequency {0} to {1} MHz, {2} to {3} mV, programmed: {4}",
				oscillator.MinFrequency, oscillator.MaxFrequency, oscillator.MinVoltage, oscillator.MaxVoltage, oscillator.IsProgrammed);
			int clock = oscillator.DefaultClockIndex;
			switch (verb) {
				case "identify":
					ok = identified;
					break;
				case "measure":
					ok = oscillator.MeasureFrequency(clock);
					if (ok) Console.WriteLine("Frequency: {0} Hz", oscillator[clock]);
					if (ok = ok && oscillator.MeasureCurrent()) Console.WriteLine("Current: {0:0.000} mA", oscillator.DutCurrent);
					break;
				case "set":
					ok = oscillator.SetFrequency(clock, uint.Parse(args[1]));
					if (ok) Console.WriteLine("Frequency set: {0}", oscillator);
					break;
				case "burn":
					ok = oscillator.BurnPart();
					if (ok) Console.WriteLine("Burned: {0}", oscillator);
					break;
				default:
					Console.WriteLine("Verbs: identify, parts, measure, set HZ, burn, upgrade");
					return 2;
			}
			if (!ok) Console.WriteLine("Failed, error code {0}", oscillator.ErrorCode);
			return ok ? 0 : 1;
		}
	}
}
