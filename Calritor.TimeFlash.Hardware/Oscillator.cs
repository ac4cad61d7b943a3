/*
 * Abstract base for oscillator parts that holds the clock frequencies, measured current and error
 * state, and supplies defaults that derived classes override. Derived classes supply
 * single-register reads and writes. The multi-register helpers and the bit-field writers build on
 * them, and the bit-field writers take their values from ClockWorksData. Current measurement and
 * family selection go straight to the Device as commands. Part lists are built in two steps:
 * SetUnprogrammedPartData stores package, temperature and stability code strings, then
 * BreakoutPartNumbers expands them into ComboBoxItemPart entries.
 */
using System;
using System.Text;
using System.Collections.Generic;
using Calritor.TimeFlash.Branding.Properties;
using LibUsbDotNet;
using LibUsbDotNet.Main;

namespace Calritor.TimeFlash.Hardware {
  public abstract class Oscillator : IOscillator {

    #region constants

    /// <summary>
    /// Each character maps by position to the stabilityTypes entry at the same index: '1' to
    /// t50PPM, '2' to t25PPM, '3' to t20PPM and '5' to t10PPM.
    /// </summary>
    protected string stabilityChars = "1235";
    protected ToleranceEnum[] stabilityTypes = new ToleranceEnum[] {
      ToleranceEnum.t50PPM,  ToleranceEnum.t25PPM,  ToleranceEnum.t20PPM,  ToleranceEnum.t10PPM
    };
    /// <summary>
    /// Paired by position with tempRangeTypes: 'A' and 'M' both give trAutomotive, 'E' gives
    /// trExtCommercial, 'I' gives trIndustrial and 'L' gives trExtIndustrial.
    /// </summary>
    protected string tempRangeChars = "AEILM";
    protected TempRangeEnum[] tempRangeTypes = new TempRangeEnum[] {
      TempRangeEnum.trAutomotive,   TempRangeEnum.trExtCommercial,   TempRangeEnum.trIndustrial,   TempRangeEnum.trExtIndustrial,  TempRangeEnum.trAutomotive };

    #endregion

    #region members

    /// <summary>
    /// Holds one frequency per clock output; its length is set once in the constructor and is what
    /// NoOfClocks reports.
    /// </summary>
    protected uint[] clocks;
    protected double dutCurrent;
    protected Device device;
    protected byte socketCode;
    protected byte errorCode;
    protected object errorData;

    protected bool mosflex;
    /// <summary>
    /// These code strings stay empty until SetUnprogrammedPartData fills them; while the package,
    /// temperature or stability string is empty, BreakoutPartNumbers adds no items.
    /// </summary>
    private string package = string.Empty;
    private string unprogrammedPart = string.Empty;
    private string tempRangeStr = string.Empty;
    private string stability = string.Empty;
    protected TempRangeEnum tempRange;
    protected ToleranceEnum tolerance;
    private string masterTempRange = string.Empty;
    private string masterStability = string.Empty;
    protected string partDatasheetUrl;
    protected double programFrequency;
    protected Dictionary<string, string> clockWorksData;
    protected int defaultBank;

    protected double ppmError;
    #endregion

    #region methods

    /// <summary>
    /// errorCode starts at 0xFF and ppmError at -1 until a derived flow sets them; clockWorksData
    /// starts null, so ClockWorksData must be assigned before any LookupValue call.
    /// </summary>
    protected Oscillator(Device device, byte socketCode, uint noOfClocks) {
      this.device = device;
      clocks = new uint[noOfClocks];
      this.socketCode = socketCode;
      errorCode = 0xFF;
      errorData = null;
      mosflex = false;
      tempRange = TempRangeEnum.trExtIndustrial;
      tolerance = ToleranceEnum.t50PPM;
      partDatasheetUrl = "";
      programFrequency = 0;

      clockWorksData = null;
      ppmError = -1;
    }

    public abstract string FamilyName { get; }

    /// <summary>
    /// The number of clocks.
    /// </summary>
    public virtual int NoOfClocks {
      get { return clocks.Length; }
    }

    public virtual double DutCurrent {
      get { return dutCurrent; }
    }

    public virtual byte SocketCode {
      get { return socketCode; }
    }

    /// <summary>
    /// There is no range check, so an index outside 0 to NoOfClocks-1 throws
    /// IndexOutOfRangeException.
    /// </summary>
    public virtual uint this[int idx] {
      get { return clocks[idx]; }
      set { clocks[idx] = value; }
    }

    public abstract bool MeasureFrequency(int idx);

    public abstract bool SetFrequency(int idx, uint targetFrequency);

    public abstract bool BurnPart();

    public virtual bool IsSupported {
      get { return true; }
    }    

    public abstract uint MaxVoltage { get; }

    public abstract uint MinVoltage { get; }

    public abstract uint MaxCurrent { get; }

    public abstract uint MinCurrent { get; }

    public abstract double MinFrequency { get; }

    public abstract double MaxFrequency { get; }

    public abstract byte OscFamily { get; }

    public abstract int DefaultClockIndex { get; }

    /// <summary>
    /// This base setter, like the setters of the other fixed-default properties below, discards its
    /// value, so reads keep returning the default unless a derived class overrides both accessors.
    /// </summary>
    public virtual bool OutKHz {
      get { return false; }
      set { }
    }

    public virtual bool Mosflex {
      get { return mosflex; }
    }

    public virtual bool MosflexClockWorks {
      get { return false; }
    }

    public virtual bool MosflexP4B {
      get { return false; }
    }

    public virtual bool MosflexP5 {
      get { return false; }
    }

    public virtual bool MosflexP5A {
      get { return false; }
    }

    public virtual bool MosflexP5LP {
      get { return false; }
    }

    public virtual bool MosflexP6 {
      get { return false; }
    }

    public virtual bool NeedInterposer {
      get { return false; }
    }

    public virtual DriveStrengthEnum DriveStrength {
      get { return DriveStrengthEnum.ds15PF; }
      set { }
    }

    public virtual string DriveStrengthStr {
      get { return string.Empty; }
    }

    public virtual TempRangeEnum TempRange {
      get { return tempRange; }
      set { tempRange = value; }
    }

    public virtual ToleranceEnum Tolerance {
      get { return tolerance; }
      set { tolerance = value; }
    }

    public virtual bool IsDiffOutput {
      get { return false; }
    }

    public virtual bool IsProgrammed {
      get { return false; }
    }

    public virtual InputControlEnum InputControl {
      get { return InputControlEnum.icOutputEnable; }
      set { }
    }

    public virtual OutputStandardEnum OutputStandard {
      get { return OutputStandardEnum.osLVPECL; }
      set { }
    }

    public virtual P5P6DriveStrengthEnum P5P6DriveStrength {
      get { return P5P6DriveStrengthEnum.p5dsFast; }
      set { }
    }

    public virtual P6DeviceTypeEnum P6DeviceType {
      get { return P6DeviceTypeEnum.p6dt6001; }
      set { }
    }

    public virtual ushort ClkOutputs {
      get { return 1; }
    }

    public virtual string PartDatasheetUrl {
      get { return partDatasheetUrl; }
    }

    public virtual double ProgramFrequency {
      get { return programFrequency; }
      set { programFrequency = value; }
    }

    public virtual Dictionary<string, string> ClockWorksData {
      get { return clockWorksData; }
      set { clockWorksData = value; }
    }

    public virtual int DefaultBank {
      get { return defaultBank; }
      set { defaultBank = value; }
    }

    public virtual double PpmError {
      get { return ppmError; }
      set { ppmError = value; }
    }

    public virtual string StabilityChars {
      get { return stabilityChars; }
    }

    public virtual ToleranceEnum[] StabilityTypes {
      get { return stabilityTypes; }
    }

    public virtual string TempRangeChars {
      get { return tempRangeChars; }
    }

    public virtual TempRangeEnum[] TempRangeTypes {
      get { return tempRangeTypes; }
    }
    #endregion

    #region helpers
    /// <summary>
    /// The array is indexed by register address, so it must reach index last. Reading stops at the
    /// first failed read with earlier entries already updated; if first is greater than last,
    /// nothing is read and the result is true.
    /// </summary>
    protected virtual bool ReadRegisters(ref byte[] registers, byte first, byte last) {
      for (byte i = first; i <= last; i++)
        if (!ReadRegister(i, ref registers[i]))
          return false;

      return true;
    }

    /// <summary>
    /// Uses the same addressing as ReadRegisters; a failure stops the loop with the earlier
    /// registers already written.
    /// </summary>
    protected bool WriteRegisters(byte[] registers, byte first, byte last) {
      for (byte i = first; i <= last; i++)
        if (!WriteRegister(i, registers[i]))
          return false;

      return true;
    }

    /// <summary>
    /// A missing key, an empty value or an unparsable value all give false with v left at 0; a null
    /// ClockWorksData throws instead of returning false.
    /// </summary>
    protected bool LookupValue(string lookup, out byte v) {
      v = 0;

      if (!ClockWorksData.ContainsKey(lookup))
        return false;

      string val = ClockWorksData[lookup];
      if (val == string.Empty)
        return false;

      if (!byte.TryParse(val, out v))
        return false;

      return true;
    }

    /// <summary>
    /// Runs the same checks as the byte overload but parses a ushort; the uint overload below
    /// differs only in type.
    /// </summary>
    protected bool LookupValue(string lookup, out ushort v) {
      v = 0;

      if (!ClockWorksData.ContainsKey(lookup))
        return false;

      string val = ClockWorksData[lookup];
      if (val == string.Empty)
        return false;

      if (!ushort.TryParse(val, out v))
        return false;

      return true;
    }

    protected bool LookupValue(string lookup, out uint v) {
      v = 0;

      if (!ClockWorksData.ContainsKey(lookup))
        return false;

      string val = ClockWorksData[lookup];
      if (val == string.Empty)
        return false;

      if (!uint.TryParse(val, out v))
        return false;

      return true;
    }

    /// <summary>
    /// Does a read-modify-write of one bit field. The value stored under the key "die-register"
    /// (die 2 and "X" give "2-X") is cut to mask, moved by shift together with the mask, then
    /// merged into the current register content so bits outside the moved mask keep their value; a
    /// failed lookup or read writes nothing.
    /// </summary>
    protected bool WriteKeyByteValue(byte die, string register, byte regAddr, byte mask, int shift) {
      string lookup;
      byte v;
      byte r = 0xFF;

      //  lookup the value
      lookup = string.Format("{0:D}-{1:G}", die, register);
      if (!LookupValue(lookup, out v))
        return false;

      //  mask off the bits we don't want to change
      v &= mask;

      //  first we need to shift then mask so we don't lose the high bits
      if (shift > 0) {
        // The compound shift on a byte truncates to 8 bits, so bits moved past bit 7 are lost.
        // Example: mask 0x07, shift 4, value 5 and register 0xAB give v 0x50 and mask 0x70, then
        // 0xAB & ~0x70 = 0x8B and 0x8B | 0x50 = 0xDB is written.
        mask <<= shift;
        v <<= shift;
      }
      else if (shift < 0) {
        mask >>= -shift;
        v >>= -shift;
      }
      else {
        //  no shifting - just leave as it is
      }
      //  read the current value of the register
      if (!ReadRegister(regAddr, ref r))
        return false;

      //  mask off the bits about to be changed
      r = (byte)(r & ~mask);

      //  or in the new bits
      r = (byte)(r | v & mask);

      //  write the new value back
      return WriteRegister(regAddr, r);
    }

    /// <summary>
    /// Works like WriteKeyByteValue for a 16-bit field split over two registers: the low byte at
    /// regAddr and the high byte at regAddr + 1, each read, masked and written in that order. A
    /// failure after the first write returns false with the low register already changed.
    /// </summary>
    protected virtual bool WriteKeyWordValue(byte die, string register, byte regAddr, ushort mask, int shift) {
      string lookup;
      ushort v;
      byte r = 0xFF;

      //  lookup the value
      lookup = string.Format("{0:D}-{1:G}", die, register);
      if (!LookupValue(lookup, out v))
        return false;

      //  mask off the bits we don't want to change
      v &= mask;

      //  first we need to shift then mask so we don't lose the high bits
      if (shift > 0) {
        // Example: mask 0x0FFF, shift 0 and value 0x1234 give v 0x0234. The byte cast of ~mask is
        // 0, so the low register becomes 0x34. The high mask is 0x0F, so the high register keeps
        // its upper nibble and takes 0x2 in the lower one.
        mask <<= shift;
        v <<= shift;
      }
      else if (shift < 0) {
        mask >>= -shift;
        v >>= -shift;
      }
      else {
        //  no shifting - just leave as it is
      }
      //  read the current value of the register
      if (!ReadRegister(regAddr, ref r))
        return false;

      //  mask off the bits about to be changed
      r = (byte)(r & ~mask);

      //  or in the new bits
      r |= (byte)v;

      //  write the new value back
      if (!WriteRegister(regAddr, r))
        return false;

      //  shift the mask frther to get the high bits
      mask >>= 8;

      //  read the current value of the register
      if (!ReadRegister((byte)(regAddr + 1), ref r))
        return false;

      //  mask off the bits about to be changed
      r = (byte)(r & ~mask);

      //  or in the new bits
      r |= (byte)(v >> 8);

      //  write the new value back
      return WriteRegister((byte)(regAddr + 1), r);
    }

    /// <summary>
    /// Derived classes implement these single-register transfers; every helper above goes through
    /// them and returns false as soon as one does.
    /// </summary>
    protected abstract bool WriteRegister(byte regAddr, byte regData);

    protected abstract bool ReadRegister(byte regAddr, ref byte regData);

    /// <summary>
    /// Reads four bytes with GetCurrent: data[0] and data[1] are the low and high bytes of a 16-bit
    /// reading, which is divided by data[2]. dutCurrent changes only when the command succeeds, so
    /// a failure keeps the previous value.
    /// </summary>
    public virtual bool MeasureCurrent() {
      byte[] data = new byte[4];
      bool rv = device.ReadCommand(Device.Command.GetCurrent, data);

      if (rv) {
        // Example: bytes 0xE8, 0x03 and 10 give 1000 * 1.007 / 10 * 2 = 201.4, minus 0.1936 is
        // 201.2064, and divided by 8.06 that is about 24.96; readings at or below the offset
        // become 0.
        double current = (((data[1] << 8) | data[0]) * 1.007 / data[2]) * 2;
        if (current > 0.1936)
          current -= 0.1936; // offset for 47 Ohm resistor and bias
        else
          current = 0;
        dutCurrent = current / 8.06; // gain fo 8.06
      }

      return rv;
    }

    protected bool SetOscillatorFamily() {
      // Sends OscFamily as a one-byte payload and returns the device's write status.
      return device.WriteCommand(Device.Command.SetOscFamily, new byte[] { OscFamily });
    }

    /// <summary>
    /// This function sets the bit in the byte register. 
    /// </summary>
    /// <param name="reg">the register to look at</param>
    /// <param name="idx">index of bit to set (0 - LSB, 7 - MSB)</param>
    public void SetBit(ref byte reg, sbyte idx) {
      // Example: reg 0x00 with idx 3 gives 0x08, and bits already set stay set.
      reg = (byte)(reg | (byte)(1 << idx));
    }

    /// <summary>
    /// This function clears the bit in the byte register. 
    /// </summary>
    /// <param name="reg">the register to look at</param>
    /// <param name="idx">index of bit to clear (0 - LSB, 7 - MSB)</param>
    public void ClearBit(ref byte reg, sbyte idx) {
      // Example: reg 0xFF with idx 3 gives 0xF7.
      reg = (byte)(reg & (byte)(~(1 << idx)));
    }

    /// <summary>
    /// Caluculates the forecast from three previous forecasts
    /// </summary>
    /// <param name="x">three values that would be returned for registers x1, x2, x3</param>
    /// <param name="y">three values that would be returned for frequencies y1, y2, y3</param>
    /// <param name="newX">a new value that would be written to the register</param>
    /// <returns>new forecast</returns>
    public double Forecast(float[] x, float[] y, float newX) {
      // Performs quadratic Lagrange interpolation through (x[0],y[0]), (x[1],y[1]) and
      // (x[2],y[2]), evaluated at newX. The three x values must differ, since each d term is a
      // product of their differences. Example: x 1,2,3 and y 1,4,9 at newX 4 give 2/2*1 + 3/-1*4 +
      // 6/2*9 = 16.
      double first, second, third;
      double d1 = (x[0] - x[1]) * (x[0] - x[2]);
      double d2 = (x[1] - x[0]) * (x[1] - x[2]);
      double d3 = (x[2] - x[0]) * (x[2] - x[1]);
      double n1 = (newX - x[1]) * (newX - x[2]);
      double n2 = (newX - x[0]) * (newX - x[2]);
      double n3 = (newX - x[0]) * (newX - x[1]);

      first = (n1 / d1 * y[0]);
      second = (n2 / d2 * y[1]);
      third = (n3 / d3 * y[2]);

      return (first + second + third);
    }

    /// <summary>
    /// BreakoutPartNumbers calls this hook once per item before adding it. The base does nothing,
    /// so the KHz limits and allowKHz keep the ComboBoxItemPart defaults.
    /// </summary>
    public virtual void LoadExtraPartData(string aPartNumber, ref PartDataStruct aPartData) {
    }

    /// <summary>
    /// Emits one item per package character, temperature character and stability character,
    /// skipping temperature or stability characters not found in TempRangeChars or StabilityChars.
    /// Example: base "B", package "Q", temperature "EI", stability "12" and no revision give BQE1,
    /// BQE2, BQI1 and BQI2.
    /// </summary>
    public virtual void BreakoutPartNumbers(List<ComboBoxItemPart> aItems, string aBasePart, DriveStrengthEnum aP4DriveStrength,
      P5P6DriveStrengthEnum aP5P6DriveStrength, InputControlEnum aInputControl, OutputStandardEnum aOutputStandard, string aRevision) {
      for (int packagesIndex = 0; packagesIndex < package.Length; ++packagesIndex)
        for (int tempRangeIndex = 0; tempRangeIndex < tempRangeStr.Length; ++tempRangeIndex) {
          int tempRangeStrIndex = TempRangeChars.IndexOf(tempRangeStr[tempRangeIndex]);
          if (tempRangeStrIndex >= 0)
            for (int stabilityIndex = 0; stabilityIndex < stability.Length; ++stabilityIndex) {
              ComboBoxItemPart comboBoxItemPart = new ComboBoxItemPart();
              // ValuePartData is a struct, so this is a copy pre-filled with the constructor
              // defaults; it is stored back before the item is added, and an item with an unknown
              // stability character is not added at all.
              PartDataStruct valuePartData = comboBoxItemPart.ValuePartData;
              int stabilityCharIndex = StabilityChars.IndexOf(stability[stabilityIndex]);
              if (stabilityCharIndex >= 0) {
                String part = package.Substring(packagesIndex, 1) + tempRangeStr.Substring(tempRangeIndex, 1) + stability.Substring(stabilityIndex, 1) + aRevision;
                String valuePartString = aBasePart + part;
                comboBoxItemPart.ValuePartString = valuePartString;
                valuePartData.tempRange = TempRangeTypes[tempRangeStrIndex];
                valuePartData.tolerance = StabilityTypes[stabilityCharIndex];
                valuePartData.p4DriveStrength = aP4DriveStrength;
                valuePartData.p5P6DriveStrength = aP5P6DriveStrength;
                valuePartData.inputControl = aInputControl;
                valuePartData.outputStandard = aOutputStandard;
                valuePartData.partType = OscFamily;
                valuePartData.partPkg = package.Substring(packagesIndex, 1);
                // pkgPosition is the index of the package character within the full part string.
                valuePartData.pkgPosition = aBasePart.Length;
                valuePartData.maxFrequency = MaxFrequency;
                valuePartData.minFrequency = MinFrequency;

                string tempRangeStr2 = tempRangeStr.Substring(tempRangeIndex, 1);
                string masterStability2 = string.Empty;
                // A one-character Substring always has length 1, so the temperature code in the
                // unprogrammed name is always masterTempRange.
                if (tempRangeStr2.Length == 1)
                  tempRangeStr2 = masterTempRange;
                // Picks the first masterStability character that is at or above the current
                // stability character by char code; if there is none, the code is empty. Example:
                // with masterStability "25", '1' gives '2', '3' gives '5' and '7' gives empty.
                for (int stabilityIdx = 0; stabilityIdx < masterStability.Length && masterStability2 == string.Empty; ++stabilityIdx)
                  if (masterStability[stabilityIdx] >= stability[stabilityIndex])
                    masterStability2 = masterStability.Substring(stabilityIdx, 1);

                part = package.Substring(packagesIndex, 1) + tempRangeStr2 + masterStability2 + aRevision;
                // The unprogrammed name is the unprogrammedPart prefix, then package, master
                // temperature, master stability, revision and "-PROG"; StripPartNumber with
                // aBlankPart true keeps text up to and including that suffix.
                valuePartData.unprogrammedPart = unprogrammedPart + part + "-PROG";

                LoadExtraPartData(valuePartString, ref valuePartData);

                comboBoxItemPart.ValuePartData = valuePartData;
                aItems.Add(comboBoxItemPart);
              }
            }
        }
    }

    public virtual void BreakoutPartNumbers(List<ComboBoxItemPart> aItems, string aBasePart, DriveStrengthEnum aP4DriveStrength,
      OutputStandardEnum aOutputStandard) {
      // Uses p5dsFast, icStandby and no revision.
      BreakoutPartNumbers(aItems, aBasePart, aP4DriveStrength, P5P6DriveStrengthEnum.p5dsFast, InputControlEnum.icStandby, aOutputStandard, string.Empty);
    }

    public virtual void BreakoutPartNumbers(List<ComboBoxItemPart> aItems, string aBasePart,
      P5P6DriveStrengthEnum aP5P6DriveStrength, InputControlEnum aInputControl, OutputStandardEnum aOutputStandard, string aRevision) {
      // Fixes the P4 drive strength at ds15PF.
      BreakoutPartNumbers(aItems, aBasePart, DriveStrengthEnum.ds15PF, aP5P6DriveStrength, aInputControl, aOutputStandard, aRevision);
    }

    public virtual void BreakoutPartNumbers(List<ComboBoxItemPart> aItems, string aBasePart,
      P5P6DriveStrengthEnum aP5P6DriveStrength, InputControlEnum aInputControl, OutputStandardEnum aOutputStandard) {
      // Fixes the P4 drive strength at ds15PF and uses no revision.
      BreakoutPartNumbers(aItems, aBasePart, DriveStrengthEnum.ds15PF, aP5P6DriveStrength, aInputControl, aOutputStandard, string.Empty);
    }

    /// <summary>
    /// Must run before BreakoutPartNumbers; aPackage, aTempRange and aStability are strings of
    /// one-character codes read by position.
    /// </summary>
    public virtual void SetUnprogrammedPartData(string aPackage, string aUnprogrammedPart,
      string aTempRange, string aStability, string aMasterTempRange, string aMasterStability
      ) {
      package = aPackage;
      unprogrammedPart = aUnprogrammedPart;
      tempRangeStr = aTempRange;
      stability = aStability;
      masterTempRange = aMasterTempRange;
      masterStability = aMasterStability;
    }

    public virtual void LoadPartNumbers(List<ComboBoxItemPart> aItems, string aPackage) {
    }

    public virtual void BuildPartList(List<ComboBoxItemPart> aItems) {
    }

    /// <summary>
    /// Keeps the text through "-PROG" when aBlankPart is true, or through the first '-' otherwise,
    /// then overwrites positions 7 to 9: 'N' at 7 becomes 'A', 8 becomes 'E' and 9 becomes '1'.
    /// Example: "ABCDEFGNXYZ-1" with aBlankPart false keeps "ABCDEFGNXYZ-" and returns
    /// "ABCDEFGAE1Z-".
    /// </summary>
    public virtual string StripPartNumber(string aPartNumber, bool aBlankPart) {
      int firstIndex;
      string stripped = String.Empty;

      if (aBlankPart)
        firstIndex = aPartNumber.IndexOf("-PROG") + 5;
      else
        firstIndex = aPartNumber.IndexOf("-") + 1;
      // A missing marker gives index 4 or 0, and a kept text shorter than 10 has no characters 7 to
      // 9, so the result is empty.
      if (firstIndex >= 10) {
        StringBuilder sb = new StringBuilder(aPartNumber.Substring(0, firstIndex));
        if (sb[7] == 'N')
          sb[7] = 'A';
        sb[8] = 'E';
        sb[9] = '1';
        stripped = sb.ToString();
      }
      return stripped;
    }

    /// <summary>
    /// Reports the code left by the programming flow; it is 0xFF from the constructor until a
    /// derived class sets it.
    /// </summary>
    public virtual byte ErrorCode {
      get { return errorCode; }
    }

    public virtual object ErrorData {
      get { return errorData; }
    }
    #endregion
  }
}
