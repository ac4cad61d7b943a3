/*
 * Pairs a display part-number string with its PartDataStruct, starting from fixed defaults: 50
 * ppm, extended commercial range, 15 pF, fast P5/P6 drive, output enable and CMOS, with every
 * other field zero, false or empty.
 */
namespace Calritor.TimeFlash.Hardware {
  public class ComboBoxItemPart {
    public ComboBoxItemPart() {
      // Declared without new, so every field must be assigned before the struct can be copied into
      // ValuePartData.
      PartDataStruct partDataStruct;
      partDataStruct.tolerance = ToleranceEnum.t50PPM;
      partDataStruct.tempRange = TempRangeEnum.trExtCommercial;
      partDataStruct.p4DriveStrength = DriveStrengthEnum.ds15PF;
      partDataStruct.p5P6DriveStrength = P5P6DriveStrengthEnum.p5dsFast;
      partDataStruct.inputControl = InputControlEnum.icOutputEnable;
      partDataStruct.outputStandard = OutputStandardEnum.osCMOS;
      partDataStruct.partType = 0;
      partDataStruct.unprogrammedPart = string.Empty;
      partDataStruct.partPkg = string.Empty;
      partDataStruct.pkgPosition = 0;
      partDataStruct.p6Type = 0;
      partDataStruct.minFrequency = 0;
      partDataStruct.maxFrequency = 0;
      partDataStruct.minKHzFrequency = 0;
      partDataStruct.maxKHzFrequency = 0;
      partDataStruct.allowKHz = false;
      ValuePartData = partDataStruct;
    }

    public PartDataStruct ValuePartData { get; set; }
    public string ValuePartString { get; set; }
  }
}
