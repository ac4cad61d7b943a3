using System.Collections.Generic;
using LibUsbDotNet;
using LibUsbDotNet.Main;
using Calritor.TimeFlash.Branding.Properties;

namespace Calritor.TimeFlash.Hardware {
  /// <summary>
  /// Each value equals its PPM figure.
  /// </summary>
  public enum ToleranceEnum {
    t10PPM = 10,
    t20PPM = 20,
    t25PPM = 25,
    t50PPM = 50,
  };

  /// <summary>
  /// Each value equals the load in pF.
  /// </summary>
  public enum DriveStrengthEnum {
    ds15PF = 15,
    ds25PF = 25,
    ds40PF = 40,
  };

  /// <summary>
  /// Declaration order gives values 0..4, so trAutomotive is the default.
  /// </summary>
  public enum TempRangeEnum {
    trAutomotive,
    trCommercial,
    trExtCommercial,
    trExtIndustrial,
    trIndustrial,
  };

  public enum FreqRangeEnum {
    frKHz,
    frMHz,
  };

  public enum InputControlEnum {
    icStandby,
    icStandbyNoPU,
    icOutputEnable,
    icOutputEnableNoPU,
  };

  /// <summary>
  /// Numbering starts at 1, so default(OutputStandardEnum) matches no named member.
  /// </summary>
  public enum OutputStandardEnum {
    osCMOS = 1,
    osLVPECL,
    osLVDS,
    osHCSL,
  };

  /// <summary>
  /// P5 and P6 values overlap: p5LPdsSlow and p6dsStandard are both 1, so comparisons cannot tell
  /// them apart and ToString may give either name.
  /// </summary>
  public enum P5P6DriveStrengthEnum {
    p5dsSlow = 0,
    p5LPdsSlow = 1,
    p6dsStandard = 1,
    p6dsHigh = 2,
    p6dsLow = 3,
    p5dsMedium = 4,
    p5LPdsSlow18 = 12,
    p5dsFast = 0x7,
    p5LPdsFast18 = 0xF,
  };

  /// <summary>
  /// Each value equals the device number in its name.
  /// </summary>
  public enum P6DeviceTypeEnum {
    p6dt6001 = 6001,
    p6dt6003 = 6003,
    p6dt6101 = 6101,
    p6dt6103 = 6103,
  };

  /// <summary>
  /// Filled by BreakoutPartNumbers for each orderable variant, starting from the defaults set in
  /// ComboBoxItemPart.
  /// </summary>
  public struct PartDataStruct {
    public ToleranceEnum tolerance;
    public TempRangeEnum tempRange;
    public DriveStrengthEnum p4DriveStrength;
    public P5P6DriveStrengthEnum p5P6DriveStrength;
    public InputControlEnum inputControl;
    public OutputStandardEnum outputStandard;
    /// <summary>
    /// BreakoutPartNumbers stores OscFamily here.
    /// </summary>
    public byte partType;
    /// <summary>
    /// Built from the master temperature range and stability and ends in "-PROG".
    /// </summary>
    public string unprogrammedPart;
    public string partPkg;
    /// <summary>
    /// Index of the package character in the full part number, equal to the base part length.
    /// </summary>
    public int pkgPosition;
    public int p6Type;
    public double minFrequency;
    public double maxFrequency;
    public double minKHzFrequency;
    public double maxKHzFrequency;
    public bool allowKHz;
  };

  /// <summary>
  /// Contract for one oscillator family. Clock values are indexed 0..NoOfClocks-1. MeasureFrequency
  /// and MeasureCurrent report only whether the request succeeded, and DutCurrent holds the last
  /// current result. Oscillator's register helpers read ClockWorksData and need it non-null.
  /// </summary>
  public interface IOscillator {

    /// <summary>
    /// Gets the error code passed from the BurnPart(Program) flow
    /// </summary>
    byte ErrorCode { get;  }
    /// <summary>
    /// Gets the error data (if any) passed from the BurnPart(Program) flow
    /// </summary>
    object ErrorData { get; }
    /// <summary>
    /// Gets the name of OSC family (e.g. Si570, Si571 etc.)
    /// </summary>
    string FamilyName { get; }

    /// <summary>
    /// Gets the internal code for OSC family (e.g. 0x50 for Si570, 0x54 for Si571 etc.)
    /// </summary>
    byte SocketCode { get; }

    /// <summary>
    /// Gets or sets a clock frequency by index.
    /// </summary>
    /// <param name="idx"></param> 
    /// <returns></returns>
    uint this[int idx] { get; set; }

    /// <summary>
    /// Gets the maximum Voltage value of the OSC.
    /// </summary>
    uint MaxVoltage { get; }

    /// <summary>
    /// Gets the minimum Voltage value of the OSC
    /// </summary>
    uint MinVoltage { get; }

    /// <summary>
    /// Gets maximum Current value of the OSC
    /// </summary>
    uint MaxCurrent { get; }

    /// <summary>
    /// Gets minimum Current value of the OSC
    /// </summary>
    uint MinCurrent { get; }

    /// <summary>
    /// Gets the MinFrequency of the osc
    /// </summary>
    double MinFrequency { get; }

    /// <summary>
    /// Gets the MaxFrequency of the osc
    /// </summary>
    double MaxFrequency { get; }

    /// <summary>
    /// Gets the number of clocks found on the OSC
    /// </summary>
    int NoOfClocks { get; }

    /// <summary>
    /// Gets the Current
    /// </summary>
    double DutCurrent { get; }

    /// <summary>
    /// Gets the default clock (used for Calculator page).
    /// </summary>
    int DefaultClockIndex { get; }

    /// <summary>
    /// Gets if TimeFlash currently supports this OCS or if it has been blocked.
    /// </summary>
    bool IsSupported { get; }

    /// <summary>
    /// Gets the Oscillator family byte
    /// </summary>
    byte OscFamily { get; }

    /// <summary>
    /// Gets or sets if OSC supports KHz frequency (Si531 and Si532)
    /// </summary>
    bool OutKHz { get; set; }

    /// <summary>
    /// Gets if this type of OSC supports second clock out
    /// </summary>
    bool Mosflex { get; }

    /// <summary>
    /// Gets if the OSC is supported by ClockWorks devices
    /// </summary>
    bool MosflexClockWorks { get; }

    /// <summary>
    /// Gets if this osc requires an interposer to be used
    /// </summary>
    bool NeedInterposer { get; }

    /// <summary>
    /// Gets or sets drive strength (Si533)
    /// </summary>
    DriveStrengthEnum DriveStrength { get; set; }

    /// <summary>
    /// Gets drive strength as a string
    /// </summary>
    string DriveStrengthStr { get; }

    /// <summary>
    /// Gets or sets temperature stability (Si530)
    /// </summary>
    TempRangeEnum TempRange { get; set; }

    /// <summary>
    /// Gets or sets tolerance used (Si530)
    /// </summary>
    ToleranceEnum Tolerance { get; set; }

    /// <summary>
    /// Gets whether this OSC has differential output.
    /// </summary>
    bool IsDiffOutput { get; }

    /// <summary>
    /// Gets whether the public methods are in programmed state ("activated") or not.
    /// </summary>
    bool IsProgrammed { get; }

    /// <summary>
    /// Gets whether this OSC has input control (Si530) false&Z and pulldown, false&Standby and no pulldown, true&Z and no pulldown
    /// true&Standby and pulldown
    /// </summary>
    InputControlEnum InputControl { get; set; }

    /// <summary>
    /// Gets whether this OSC has OutputStandard (Si530)CMOS, LVPECL, LVDS, or HCSL
    /// </summary>
    OutputStandardEnum OutputStandard { get; set; }

    /// <summary>
    /// Gets or sets P5/P6 Drive Strength
    /// </summary>
    P5P6DriveStrengthEnum P5P6DriveStrength { get; set; }

    /// <summary>
    /// Gets P6 Device type
    /// </summary>
    P6DeviceTypeEnum P6DeviceType { get; }

    /// <summary>
    /// Gets number of clk outputs on the device.
    /// </summary>
    ushort ClkOutputs { get; }

    /// <summary>
    /// Gets a part datasheet URL
    /// </summary>
    string PartDatasheetUrl{ get; }

    /// <summary>
    /// Gets or sets the Program Frequency for various adjustable OSCs
    /// </summary>
    double ProgramFrequency { get; set; }

    /// <summary>
    /// Gets or sets a dictionary that holds data from the ClockWorks file.
    /// </summary>
    Dictionary<string, string> ClockWorksData { get; set; }

    /// <summary>
    /// Gets or sets the default bank for the device from the ClockWorks file.
    /// </summary>
    int DefaultBank { get; set; }

    /// <summary>
    /// Gets or sets the ppm error that ClockWorks sends us - saves it for use to check if the frequency was set correctly
    /// </summary>
    double PpmError { get; set; }

    /// <summary>
    /// Requests a clock frequency measurement and returns state of the request.
    /// </summary>
    /// <returns>true - measurement was successfully requested, false - failure</returns>
    bool MeasureFrequency(int idx);

    /// <summary>
    /// Requests a current measurement and returns state of the request.
    /// </summary>
    /// <returns>true - measurement was successfully requested, false - failure</returns>
    bool MeasureCurrent();

    /// <summary>
    /// Set a certain clock to the specified frequency.
    /// </summary>
    /// <param name="idx">The index of the clock, typically 0, 1, (,2)</param>
    /// <param name="targetFrequency">The requested frequency in Hz</param>
    /// <returns>true - frequency was successfully applied, false - failure</returns>
    bool SetFrequency(int idx, uint targetFrequency);

    /// <summary>
    /// Programs the part.
    /// </summary>
    /// <returns>true - part was successfully programmed, false - failure</returns>
    bool BurnPart();

    /// <summary>
    /// Returns a list of all supported oscillator variants, part numbers, etc.
    /// </summary>
    /// <param name="aItems">List to be populated with found items</param>
    void BuildPartList(List<ComboBoxItemPart> aItems);

  }
}
