using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;
using System.Timers;                 // Timer object
using Calritor.TimeFlash.Hardware;   // Device class
using Timer = System.Timers.Timer;   // Timer object

namespace Calritor.TimeFlash.Monitor
{
	////////////////////////////////////////////////////////////////////////
	//
	// The TF2 Monitor is a Windows service used to inform the user that
	// a TimeFlash-2 is connected to the computer. This is done by
	// blinking the power LED on the TimeFlash. 
	//
	// TF2_Monitor is a subclass of Service
	//
	////////////////////////////////////////////////////////////////////////

	public class TF2_Monitor : ServiceBase {

		enum MonitorState { msNoDevice, msConnected, msNewGuiPresent, msGuiPresent, msGuiCheck };

		private int counter;
		private Timer timer;
		private Device timeFlash;								// Our device is the Time Flash
		private MonitorState state, nextState;
		private bool inSuspend = false;

		private System.ComponentModel.IContainer components;

		private int maxCnt = 10;
		private object timerLock = new Object();

		public TF2_Monitor() {
			InitializeComponent();
			// Without this flag the service controller never calls OnPowerEvent, so the device
			// would stay held across sleep.
			this.CanHandlePowerEvent = true;
		}

		//	OnStart( )
		//
		//	Create a Device object to handle all the heavy lifting. Create a timer
		//	to blink the power LED.
		//

		protected override void OnStart(string[] args) {
			state = MonitorState.msNoDevice;
			nextState = MonitorState.msNoDevice;

			timeFlash = new Device(0);
			timer = new Timer();
			// The maxCnt timeouts are counted in these one-second ticks.
			timer.Interval = 1000;
			timer.Elapsed += new ElapsedEventHandler(this.OnTimer);
			timer.Start();
		}

		protected override void OnStop() {
			// Stop the timer, wait for a tick in progress, and release all associated objects
			timer.Stop();
			lock (timerLock) {
				timer.Dispose();
				timer = null;
				timeFlash.Unload();
				timeFlash = null;
			}
		}

		/// <summary>
		/// Handles Suspend and Resumption
		/// </summary>
		/// <remarks>Suspend waits for a tick in progress; later ticks just return whenever inSuspend=true</remarks>
		/// <param name="powerStatus">Power information</param>
		/// <returns>true if the suspend request is handled.</returns>

		protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus) {
			if (powerStatus == PowerBroadcastStatus.Suspend) {
				lock (timerLock) {
					inSuspend = true;
					//Suspend Received. Release device to avoid driver conflict
					timeFlash.Unload();
					// Starting over from msNoDevice after wake re-polls the device and logs arrival
					// again.
					state = MonitorState.msNoDevice;
				}
			}
			if (powerStatus == PowerBroadcastStatus.ResumeAutomatic || powerStatus == PowerBroadcastStatus.ResumeSuspend){
				inSuspend = false;
			}
			return base.OnPowerEvent(powerStatus);
		}

		//	OnTimer( )
		//
		//	Called every second by the service timer set up in OnStart. This
		//	function implements the monitor state machine.

		public void OnTimer(object sender, ElapsedEventArgs args) {
			// Ticks while asleep do nothing, so the device released on suspend is not polled or
			// reopened.
			if (inSuspend) return;
			// System.Timers.Timer raises Elapsed on pool threads, so ticks can overlap; a tick
			// that finds the lock taken is dropped, not queued.
			if (System.Threading.Monitor.TryEnter(timerLock)) {
				try {
					// Cases that set no new state keep the current one.
					nextState = state;
					switch (state) {
						case MonitorState.msNoDevice:
							if (timeFlash.GuiActive > 0)				// If GUI yanked the device, let go
								nextState = MonitorState.msNewGuiPresent;
							else {
								timeFlash.Poll();									// Poll the device
								if (timeFlash.IsPresent()) {			// It just arrived
									nextState = MonitorState.msConnected;
									timeFlash.LEDControl(Device.LEDColor.Yellow, Device.LEDState.Flash);
									timeFlash.WriteCommand(Device.Command.SetOscFamily, new byte[1]);
									// Event ID 1 marks arrival and 2 marks removal.
									EventLog.WriteEntry("TF2 Connected", System.Diagnostics.EventLogEntryType.Information, 1);
								}
							}
							break;

						case MonitorState.msConnected:
							if (timeFlash.GuiActive > 0) {					// If the GUI yanks it out, release it
								timeFlash.Unload();
								nextState = MonitorState.msNewGuiPresent;
							} else {
								timeFlash.Poll();
								if (!timeFlash.IsPresent()) {				// Device pulled out?
									nextState = MonitorState.msNoDevice;
									EventLog.WriteEntry("TF2 Disconnected", System.Diagnostics.EventLogEntryType.Information, 2);
								}
							}
							break;

						//
						//	These three states handle the case where the GUI yanks the device
						//	out from under the monitor. We do detection here and release the
						//	device.
						//
						case MonitorState.msNewGuiPresent:
							// The count restarts each time the GUI is first seen, so the timeout
							// runs from here.
							counter = 0;
							nextState = MonitorState.msGuiPresent;
							break;

						case MonitorState.msGuiPresent:										// Look for the GUI to exit
							if (timeFlash.GuiActive == 0)
								nextState = MonitorState.msNoDevice;
							else {
								// With maxCnt 10 this trips when counter was 10, on the eleventh
								// tick in this state, about 11 seconds at the 1000 ms interval.
								if (counter++ >= maxCnt) {
									// If GuiActive turns nonzero again during msGuiCheck, the GUI
									// is taken as still running.
									timeFlash.GuiActive = 0;                // Let GUI see we aren't alive any more
									nextState = MonitorState.msGuiCheck;	// See if GUI wants to continue
									counter = 0;
								}
							}
							break;

						case MonitorState.msGuiCheck:											// Look for the GUI pulling the plug one more time
							if (timeFlash.GuiActive > 0) {
								nextState = MonitorState.msGuiPresent;
								counter = 0;
							} else if (counter++ > maxCnt) {
								nextState = MonitorState.msNoDevice;            // Timeout. The GUI is dead
							}
							break;
					}
					state = nextState;
				} finally {
					System.Threading.Monitor.Exit(timerLock);
				}
			}
		}

		protected override void Dispose(bool disposing) {
			if (disposing && (components != null))
				components.Dispose();
			base.Dispose(disposing);
		}

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {
			ServiceName = "TF2 Monitor";
		}
	}
}
