/*
 * Event data that names which hardware change happened: the TimeFlash or daughter card connecting
 * or disconnecting, or an upgrade result. It is fixed at construction and read through EventType.
 */
using System;

namespace Calritor.TimeFlash.Hardware {

  public class HardwareEventArgs : EventArgs {
    private HardwareEventType eventType;

    public HardwareEventArgs(HardwareEventType eventType) {
      this.eventType = eventType;
    }

    public enum HardwareEventType {
      TimeFlashConnected,
      TimeFlashDisconnected,
      DaughterCardConnected,
      DaughterCardDisconnected,
      TimeFlashUpgradeFailed,
      TimeFlashUpgraded
    };

    public HardwareEventType EventType {
      get { return eventType; }
    }
  }
}
