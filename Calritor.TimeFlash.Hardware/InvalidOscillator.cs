/*
 * Oscillator that does nothing with the hardware: register reads and writes, frequency
 * measurement, frequency setting and burning all return false, limits and family read as zero, and
 * IsSupported is false. MeasureCurrent is not overridden, so it still queries the device. It is
 * built with zero clocks, so NoOfClocks is 0 and any clock index throws.
 */
namespace Calritor.TimeFlash.Hardware {
  public class InvalidOscillator : Oscillator {

    public InvalidOscillator(Device device, byte socketCode)
      : base(device, socketCode, 0) {

    }

    protected override bool WriteRegister(byte regAddr, byte regData) {
      return false;
    }

    protected override bool ReadRegister(byte regAddr, ref byte regData) {
      return false;
    }

    public override bool MeasureFrequency(int idx) {
      return false;
    }

    /// <summary>
    /// Lists show the unknown-part resource text.
    /// </summary>
    public override string ToString() {
      return FamilyName;
    }

    public override bool SetFrequency(int idx, uint targetFrequency) {
      return false;
    }

    public override bool BurnPart() {
      return false;
    }

    public override string FamilyName {
      get { return Branding.Properties.Resources.PrdPartNumberUnknown; }
    }

    public override bool IsSupported {
      get { return false; }
    }

    /// <summary>
    /// Fixed at 0xF, ignoring the socket code passed to the constructor.
    /// </summary>
    public override byte SocketCode {
      get { return 0xF; }
    }

    public override double MaxFrequency {
      get { return 0; }
    }

    public override double MinFrequency {
      get { return 0; }
    }

    public override uint MaxVoltage {
      get { return 0; }
    }

    public override uint MinVoltage {
      get { return 0; }
    }

    public override uint MaxCurrent {
      get { return 0; }
    }

    public override uint MinCurrent {
      get { return 0; }
    }

    public override byte OscFamily {
      get { return 0; }
    }

    public override int DefaultClockIndex {
      get { return 0; }
    }
  }
}
