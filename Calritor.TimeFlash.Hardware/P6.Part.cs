/*
 * Defines how one oscillator family is described, limited, listed and burned. BurnPart first reads
 * the values to keep from the device, changes some bits when progToPart is set or when Mosflex is
 * on, and then writes everything back. The writes happen with register 8 at 0x87 and Vprog on, and
 * a finally block restores register 8 to 0x7C. ToString and GeneratePartNumber build part-number
 * text from the shared fields (socketCode, deviceType, dieRev, enable, pull-up and drive settings,
 * tolerance, temperature range, frequency). The limit properties and LoadExtraPartData read the
 * same fields, so they must be set before these are queried. EnhancedProgrammedP6 holds the
 * per-variant register bits that BurnPart merges in.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Calritor.TimeFlash.Branding;
using Calritor.TimeFlash.Branding.Properties;

namespace Calritor.TimeFlash.Hardware {
    public partial class P6 : Oscillator {
        //this specifies the variants known at the moment
        public static EnhancedProgrammedP6[] P6VariantList = new EnhancedProgrammedP6[] {
            new EnhancedProgrammedP6(1, 0, 0, 3, 1, 0, Resources.PrdPartNumberP51101),
            new EnhancedProgrammedP6(0, 1, 0, 3, 0, 0, Resources.PrdPartNumberP51111),
            new EnhancedProgrammedP6(1, 0, 0, 3, 1, 1, Resources.PrdPartNumberP51121),
            new EnhancedProgrammedP6(0, 1, 0, 3, 0, 1, Resources.PrdPartNumberP51131),

            new EnhancedProgrammedP6(1, 0, 2, 0, 1, 0, Resources.PrdPartNumberP51102),
            new EnhancedProgrammedP6(0, 1, 2, 0, 0, 0, Resources.PrdPartNumberP51112),
            new EnhancedProgrammedP6(1, 0, 2, 0, 1, 1, Resources.PrdPartNumberP51122),
            new EnhancedProgrammedP6(0, 1, 2, 0, 0, 1, Resources.PrdPartNumberP51132),

            new EnhancedProgrammedP6(1, 0, 1, 0, 1, 0, Resources.PrdPartNumberP51103),
            new EnhancedProgrammedP6(0, 1, 1, 0, 0, 0, Resources.PrdPartNumberP51113),
            new EnhancedProgrammedP6(1, 0, 1, 0, 1, 1, Resources.PrdPartNumberP51123),
            new EnhancedProgrammedP6(0, 1, 1, 0, 0, 1, Resources.PrdPartNumberP51133),

            new EnhancedProgrammedP6(1, 0, 3, 0, 1, 0, Resources.PrdPartNumberP51104),
            new EnhancedProgrammedP6(0, 1, 3, 0, 0, 0, Resources.PrdPartNumberP51114),
            new EnhancedProgrammedP6(1, 0, 3, 0, 1, 1, Resources.PrdPartNumberP51124),
            new EnhancedProgrammedP6(0, 1, 3, 0, 0, 1, Resources.PrdPartNumberP51134)
        };

        #region enums and constants

        /// <summary>
        /// Each named value equals the four digits in its name. GeneratePartNumber uses characters
        /// 3 and 4 of the name as its prefix, so DSC6001 gives "60" and DSC6112 gives "61".
        /// </summary>
        protected enum Variant {
            Unknown = 0,
            DSC6000 = 6000,
            DSC6001 = 6001,
            DSC6002 = 6002,
            DSC6003 = 6003,
            DSC6011 = 6011,
            DSC6012 = 6012,
            DSC6013 = 6013,
            DSC6041 = 6041,
            DSC6042 = 6042,
            DSC6043 = 6043,
            DSC6051 = 6051,
            DSC6052 = 6052,
            DSC6053 = 6053,
            DSC6083 = 6083,
            DSC6100 = 6100,
            DSC6101 = 6101,
            DSC6102 = 6102,
            DSC6103 = 6103,
            DSC6111 = 6111,
            DSC6112 = 6112,
            DSC6113 = 6113,
            DSC6141 = 6141,
            DSC6142 = 6142,
            DSC6143 = 6143,
            DSC6151 = 6151,
            DSC6152 = 6152,
            DSC6153 = 6153,
            DSC6183 = 6183,
        }

        /// <summary>
        /// The device type drives several values. MaxCurrent is 3 for Type_A and 6 for every other
        /// value, Unknown included. MaxFrequency is 100 for Type_B and Type_C and 80 otherwise.
        /// ToString takes the type text and the datasheet link resource from it.
        /// </summary>
        protected enum DeviceType {
            Unknown = 0,
            Type_A = 1,
            Type_B = 2,
            Type_C = 3,
        }

        /// <summary>
        /// Rev3 together with OutKHz makes BurnPart keep registers 3 and 4 across the burn and
        /// lowers the kHz minimum to 2. Rev4 adds the die letter "B" in ToString and
        /// GeneratePartNumber.
        /// </summary>
        protected enum DieRevision {
            Unknown = 0,
            Rev3 = 1,
            Rev4 = 2,
        }

        protected enum OutputPU {
            Unknown = 0,
            None = 1,
            PullUp = 2,
        }

        /// <summary>
        /// ToString maps LowDrive, Standard and HighDrive to drive text. Unknown falls through to
        /// the unknown-feature text.
        /// </summary>
        protected enum OutputDrive {
            Unknown = 0,
            LowDrive = 1,
            Standard = 2,
            HighDrive = 3,
        }

        /// <summary>
        /// ToString combines this with the enable settings to choose between the pull-up and the
        /// plain enable text. GeneratePartNumber also needs it to match before it picks variantCode
        /// 0, 1, 4 or 5.
        /// </summary>
        protected enum InputPU {
            Unknown = 0,
            None = 1,
            PullUp = 2,
        }

        protected enum IOStandard {
            Unknown = 0,
            CMOS = 1,
        }

        /// <summary>
        /// ToString recognises only Positive polarity, paired with Tristate or Standby. Negative
        /// polarity shows as unknown unless the behaviour is KHzOutput.
        /// </summary>
        protected enum ENPolarity {
            Unknown = 0,
            Positive = 1,
            Negative = 2,
        }

        /// <summary>
        /// Standby selects the first set of retain constants in BurnPart's Mosflex branch.
        /// KHzOutput takes priority over polarity in ToString.
        /// </summary>
        protected enum ENBehavior {
            Unknown = 0,
            Tristate = 1,
            Standby = 2,
            KHzOutput = 3,
        }

        protected enum ClkOutput {
            Unknown = 0,
            CTL3 = 1,
            OUT1 = 2,
            OUT2 = 3,
        }

        #endregion

        #region protected fields

        /// <summary>
        /// These fields all start at Unknown, so ToString reports unknown features until they are
        /// set. LoadPartNumbers assigns dieRev and deviceType and leaves them at Rev4 and Type_C
        /// when it finishes.
        /// </summary>
        protected DieRevision dieRev = DieRevision.Unknown;
        protected ENPolarity enPolarity = ENPolarity.Unknown;
        protected ENBehavior enBehavior = ENBehavior.Unknown;
        protected InputPU inputPU = InputPU.Unknown;
        protected OutputDrive outputDrive = OutputDrive.Unknown;

        protected DeviceType deviceType = DeviceType.Unknown;

        /// <summary>
        /// BurnPart resets this to Unknown on both of its success paths. GeneratePartNumber reads
        /// its name.
        /// </summary>
        private Variant variant = Variant.Unknown;

        /// <summary>
        /// When this is null, BurnPart skips the whole read-modify-write of registers 4 through 38
        /// that the variant bits drive.
        /// </summary>
        private EnhancedProgrammedP6 progToPart = null;

        protected InputControlEnum inputControl;

        /// <summary>
        /// GeneratePartNumber writes the integer value of this enum directly into the part number
        /// as a digit.
        /// </summary>
        protected P5P6DriveStrengthEnum driveStrength;

        #endregion

        #region properties

        /// <summary>
        /// LookUpPartNumberAndCheckCC iterates over this list, so it must be non-null before that
        /// call; a foreach over null throws NullReferenceException.
        /// </summary>
        public string[] partsList = null;

        #endregion

        #region pulbic member

        /// <summary>
        /// Reads every value to keep before Vprog is turned on and writes them only afterwards. The
        /// first failed register access returns false; any return after the try is entered still
        /// passes through the finally that writes 0x7C to register 8.
        /// </summary>
        public override bool BurnPart() {
            // Socket codes 6, 2, 0 and 1 match the packages listed in ToString. Any other code
            // sets WrongSocket and returns before the device is touched.
            switch (socketCode) {
                case 6: // 3225
                    break;
                case 2: // 2520
                    break;
                case 0: // 6016
                    break;
                case 1: // 5020
                    break;
                default:
                    errorCode = OscillatorErrorCode.WrongSocket;
                    return false;
            }

            if (!SetOscillatorFamily()) {
                return false;
            }

            // Register 8 takes three values in this method: 0x7B before the reads, 0x87 before the
            // burn writes, and 0x7C once writing ends.
            if (!WriteRegister(8, 0x7B)) return false;

            // The ClockWorks path burns die1Registers and returns true at once. It skips
            // EnableOutput, Vprog and the register copy, and leaves errorCode unchanged.
            if (ProgramClockWorks) {
                /* burn frequency offset and duty cycle */
                BurnClockWorksRegisters(1, die1Registers);

                variant = Variant.Unknown;

                return true;
            }

            this.variant = Variant.Unknown;

            // Ten slots hold registers 43 to 46 in slots 0 to 3 and registers 56 to 61 in slots 4
            // to 9. For example, i = 2 in the first loop stores register 45 in slot 2, and i = 0
            // in the second loop stores register 56 in slot 4.
            byte[] storedValues = new byte[10];
            for (byte i = 0; i < 4; i++) {
                if (!ReadRegister((byte)(43 + i), ref storedValues[i])) {
                    return false;
                }
            }
            for (byte i = 0; i < 6; i++) {
                if (!ReadRegister((byte)(56 + i), ref storedValues[i + 4])) {
                    return false;
                }
            }

            // keep the dividers of a Rev3 die that outputs kHz
            byte storedDivider2 = 0, storedDivider3 = 0;
            // The same condition guards the write-back after Vprog, so registers 3 and 4 are read
            // and written as a pair. The later progToPart and Mosflex branches write register 4
            // again after this.
            if ((dieRev == DieRevision.Rev3) && this.OutKHz) {
                if (!ReadRegister(3, ref storedDivider2)) {
                    return false;
                }
                if (!ReadRegister(4, ref storedDivider3)) {
                    return false;
                }
            }


            // The output is disabled before the remaining registers are sampled; a failure here
            // returns before Vprog is turned on.
            if (!EnableOutput(false)) {
                return false;
            }

            // 0xFF is only an initial value. Each variable written back later is first read from
            // the device or assigned a constant in the same branch that writes it.
            byte reg16 = 0xFF;
            byte reg17 = 0xFF;
            byte reg20 = 0xFF;
            byte reg29 = 0xFF;
            byte reg36 = 0xFF;
            byte reg37 = 0xFF;
            byte reg24 = 0xFF;
            byte reg38 = 0xFF;
            byte reg04 = 0xFF;
            byte reg06 = 0xFF;
            byte reg10 = 0xFF;
            byte reg11 = 0xFF;
            byte reg12 = 0xFF;
            byte reg13 = 0xFF;
            byte reg19 = 0xFF;
            byte retain_sel3 = 0xFF;
            byte drvr1_se = 0xFF;

            byte multiusageReg = 0xFF;
            byte reg03 = 0xFF;
            byte divider3Value = 0xFF;
            // Register 0 is read on every burn path and written back unchanged after Vprog; it is
            // read once more at the end.
            if (!ReadRegister(0, ref multiusageReg))
                return false;

            byte io_pull = 0xFF;
            byte drvr1_dl = 0xFF;
            byte drvr1_of = 0xFF;
            byte en_pin = 0xFF;

            // Register 16 is read twice, into reg16 and into en_pin. Both are written back to
            // register 16 in that order, so the en_pin bits are the ones left at the end.
            if (progToPart != null) {
                //read
                if (!ReadRegister(16, ref reg16))
                    return false;
                if (!ReadRegister(20, ref reg20))
                    return false;
                if (!ReadRegister(36, ref reg36))
                    return false;
                if (!ReadRegister(37, ref reg37))
                    return false;
                if (!ReadRegister(24, ref reg24))
                    return false;
                if (!ReadRegister(38, ref reg38))
                    return false;
                if (!ReadRegister(4, ref reg04))
                    return false;
                if (!ReadRegister(6, ref reg06))
                    return false;
                if (!ReadRegister(10, ref reg10))
                    return false;
                if (!ReadRegister(11, ref reg11))
                    return false;
                if (!ReadRegister(12, ref reg12))
                    return false;
                if (!ReadRegister(13, ref reg13))
                    return false;
                if (!ReadRegister(19, ref reg19))
                    return false;
                if (!ReadRegister(16, ref en_pin))
                    return false;
                if (!ReadRegister(17, ref drvr1_dl))
                    return false;
                if (!ReadRegister(26, ref drvr1_of))
                    return false;
                if (!ReadRegister(32, ref io_pull))
                    return false;

                //modify
                io_pull &= 0x3F;
                // With bits 7 and 6 already cleared by the 0x3F mask, io_pde0 goes into bit 7 and
                // io_pue0 into bit 6. For the first table row (pue0 1, pde0 0), a register 32
                // value of 0x15 becomes 0x55.
                io_pull |= (byte)(((progToPart.io_pde0 & 1) << 7) | ((progToPart.io_pue0 & 1) << 6));

                // The mask 0xF1 clears bits 1 to 3, which then take the low three bits of
                // drvr1_dl. With drvr1_dl = 3 and a read value of 0xFF, the result is 0xF1 | 0x06
                // = 0xF7.
                drvr1_dl &= 0xF1;
                drvr1_dl |= (byte)((progToPart.drvr1_dl & 7) << 1);

                // The mask 0xFC clears bits 0 and 1, which take drvr1_of. With drvr1_of = 2 and a
                // read value of 0x0F, the result is 0x0C | 0x02 = 0x0E.
                drvr1_of &= 0xFC;
                drvr1_of |= (byte)((progToPart.drvr1_of & 3) << 0);

                // Bit 7 of register 16 takes en_polarity and bit 6 takes en_tristate; the other
                // bits keep their read value.
                en_pin &= 0x3F;
                en_pin |= (byte)(((progToPart.en_polarity & 1) << 7) | ((progToPart.en_tristate & 1) << 6));
            }

            // This branch rereads registers the progToPart branch may already hold, and it
            // overwrites reg19 with a constant. Standby gives retain_sel3 0x03, reg19 0x10 and
            // drvr1_se 0xF7. Any other behaviour gives 0x00, 0x08 and 0xF5.
            if (Mosflex) {
                /* Mosflex specific - modify register values */
                //read
                if (!ReadRegister(3, ref reg03)) return false;
                if (!ReadRegister(4, ref reg04)) return false;
                if (!ReadRegister(6, ref reg06)) return false;
                if (!ReadRegister(10, ref reg10)) return false;
                if (!ReadRegister(11, ref reg11)) return false;
                if (!ReadRegister(13, ref reg13)) return false;
                if (!ReadRegister(16, ref reg16)) return false;
                if (!ReadRegister(17, ref reg17)) return false;
                if (!ReadRegister(20, ref reg20)) return false;
                if (!ReadRegister(24, ref reg24)) return false;
                if (!ReadRegister(29, ref reg29)) return false;
                if (!ReadRegister(37, ref reg37)) return false;
                // divider3Reg holds the register number, so this value is read and later written
                // at whatever register it names.
                if (!ReadRegister(divider3Reg, ref divider3Value)) return false;

                if (enBehavior == ENBehavior.Standby) {
                    retain_sel3 = 0x03;
                    reg19 = 0x10;
                    drvr1_se = 0xF7;
                }
                else {
                    retain_sel3 = 0x00;
                    reg19 = 0x08;
                    drvr1_se = 0xF5;
                }
            }

            // This write sits outside the try. If it fails, the method returns without the 0x7C
            // restore; every return after this point runs the finally.
            if (!WriteRegister(8, 0x87)) return false;
            try {
                // A failed Vprog sets PowerFailure; the finally still restores register 8.
                if (!device.TurnOnVprog()) {
                    errorCode = OscillatorErrorCode.PowerFailure;
                    return false;
                }

                //write all other registers
                for (byte i = 0; i < 4; i++) {
                    // This puts back the values captured before Vprog, using the same register
                    // mapping as the reads.
                    if (!WriteRegister((byte)(43 + i), storedValues[i])) {
                        return false;
                    }
                }
                for (byte i = 0; i < 6; i++) {
                    if (!WriteRegister((byte)(56 + i), storedValues[i + 4])) {
                        return false;
                    }
                }

                if ((dieRev == DieRevision.Rev3) && this.OutKHz) {
                    if (!WriteRegister(3, storedDivider2)) return false;
                    if (!WriteRegister(4, storedDivider3)) return false;
                }

                if (!WriteRegister(0, multiusageReg)) return false;

                // The order matters where registers repeat. Register 16 gets reg16 first and then
                // en_pin, and the Mosflex writes that follow override 4, 6, 10, 11, 13, 16, 19,
                // 20, 24 and 37.
                if (progToPart != null) {
                    //burn the write registers
                    //coming from other variants
                    if (!WriteRegister(16, reg16)) return false;
                    if (!WriteRegister(20, reg20)) return false;
                    if (!WriteRegister(36, reg36)) return false;
                    if (!WriteRegister(37, reg37)) return false;
                    if (!WriteRegister(24, reg24)) return false;
                    if (!WriteRegister(38, reg38)) return false;
                    if (!WriteRegister(4, reg04)) return false;
                    if (!WriteRegister(6, reg06)) return false;
                    if (!WriteRegister(10, reg10)) return false;
                    if (!WriteRegister(11, reg11)) return false;
                    if (!WriteRegister(12, reg12)) return false;
                    if (!WriteRegister(13, reg13)) return false;
                    if (!WriteRegister(19, reg19)) return false;
                    if (!WriteRegister(16, en_pin)) return false;
                    if (!WriteRegister(17, drvr1_dl)) return false;
                    if (!WriteRegister(26, drvr1_of)) return false;
                    if (!WriteRegister(32, io_pull)) return false;
                }
                //Burn MOSFLEX
                if (Mosflex) {
                    // Register 14 takes retain_sel3 and register 19 takes the constant chosen by
                    // enBehavior; the other registers get back the values just read.
                    if (!WriteRegister(3, reg03)) return false;
                    if (!WriteRegister(4, reg04)) return false;
                    if (!WriteRegister(6, reg06)) return false;
                    if (!WriteRegister(10, reg10)) return false;
                    if (!WriteRegister(11, reg11)) return false;
                    if (!WriteRegister(13, reg13)) return false;
                    if (!WriteRegister(14, retain_sel3)) return false;
                    if (!WriteRegister(16, reg16)) return false;
                    if (!WriteRegister(17, reg17)) return false;
                    if (!WriteRegister(19, reg19)) return false;
                    if (!WriteRegister(20, reg20)) return false;
                    if (!WriteRegister(24, reg24)) return false;
                    if (!WriteRegister(29, reg29)) return false;
                    if (!WriteRegister(37, reg37)) return false;
                    if (!WriteRegister(divider3Reg, divider3Value)) return false;
                    // The first burn closes with 0x7C. Register 19 is then reread, its bits 4 and
                    // 5 are set to 2, and a second 0x87 phase writes register 38. For example,
                    // 0x10 becomes 0x10 & 0xCF | 0x20 = 0x20, and 0x08 becomes 0x28.
                    if (!WriteRegister(8, 0x7C)) return false;
                    byte driverOf = 0xFF;
                    if (!ReadRegister(19, ref driverOf)) return false;
                    // The driver field, bits 4 and 5, is set to 2.
                    driverOf &= 0xCF;
                    driverOf |= (byte)(0x2 << 4);
                    if (!WriteRegister(19, driverOf)) return false;
                    //second burn
                    if (!WriteRegister(8, 0x87)) return false;
                    if (!WriteRegister(38, drvr1_se)) return false;
                }

                //read back
                byte readBack = 0xFF;
                // Only the success of this read affects the result; the value read is not compared
                // with anything.
                if (!ReadRegister(0, ref readBack)) return false;
            } finally {
                // The result of this write is ignored, so a failure here cannot change the
                // method's return value.
                WriteRegister(8, 0x7C);

            }
            // NoError is set only on this full path. The ClockWorks path returns true without
            // touching errorCode.
            this.errorCode = OscillatorErrorCode.NoError;
            return true;
        }

        /// <summary>
        /// Only 20, 25 and 50 ppm have their own text; every other tolerance, 10 ppm included,
        /// shows the 20 ppm text. GeneratePartNumber does map 10 ppm, to "5".
        /// </summary>
        private string PpmCode {
            get {
                switch (this.Tolerance) {
                    case ToleranceEnum.t20PPM:
                        return Resources.PrdPartNumber20Ppm;
                    case ToleranceEnum.t25PPM:
                        return Resources.PrdPartNumber25Ppm;
                    case ToleranceEnum.t50PPM:
                        return Resources.PrdPartNumber50Ppm;
                    default:
                        return Resources.PrdPartNumber20Ppm;
                }
            }
        }

        /// <summary>
        /// Twelve format slots: 0 and 1 hold the package, 2 and 3 the type, 4 and 5 the enable
        /// mode, 6 and 7 the drive, 8 the ppm code, 9 the frequency, 10 the die letter and 11 the
        /// temperature range. Slots left null print as empty text in String.Format. Setting
        /// partDatasheetUrl is a side effect.
        /// </summary>
        public override string ToString() {
            object[] fmtArgs = new object[12];

            UpdateVariant();

            // The socket codes are the same ones BurnPart accepts. An unmatched code gives the
            // unknown package text instead of failing.
            switch (this.socketCode) {
                case 6:
                    fmtArgs[0] = Resources.PrdPartPackage3225Short;
                    fmtArgs[1] = Resources.PrdPartPackage3225;
                    break;
                case 2:
                    fmtArgs[0] = Resources.PrdPartPackage62520Short;
                    fmtArgs[1] = Resources.PrdPartPackage2520;
                    break;
                case 0:
                    fmtArgs[0] = Resources.PrdPartPackage62016Short;
                    fmtArgs[1] = Resources.PrdPartPackage62016;
                    break;
                case 1:
                    fmtArgs[0] = Resources.PrdPartPackage61612Short;
                    fmtArgs[1] = Resources.PrdPartPackage61612;
                    break;
                default:
                    fmtArgs[0] = Resources.PrdPartFeatureUnknownShort;
                    fmtArgs[1] = Resources.PrdPartFeatureUnknown;
                    break;
            }

            // Besides the type text, this sets partDatasheetUrl. Type_B and Unknown both get the
            // unknown-link resource.
            switch (this.deviceType) {
                case DeviceType.Type_A:
                    fmtArgs[2] = Resources.PrdPartTypeAShort;
                    fmtArgs[3] = Resources.PrdPartTypeA;
                    partDatasheetUrl = Resources.PrdPartP6AUrl;
                    break;
                case DeviceType.Type_B:
                    fmtArgs[2] = Resources.PrdPartTypeBShort;
                    fmtArgs[3] = Resources.PrdPartTypeB;
                    partDatasheetUrl = Resources.PrdPartUrlUnknown;
                    break;
                case DeviceType.Type_C:
                    fmtArgs[2] = Resources.PrdPartTypeCShort;
                    fmtArgs[3] = Resources.PrdPartTypeC;
                    partDatasheetUrl = Resources.PrdPartP6CUrl;
                    break;
                default:
                    fmtArgs[2] = Resources.PrdPartFeatureUnknownShort;
                    fmtArgs[3] = Resources.PrdPartFeatureUnknown;
                    partDatasheetUrl = Resources.PrdPartUrlUnknown;
                    break;
            }

            // KHzOutput is checked first and ignores polarity and pull-up. The two Positive
            // branches pick the pull-up text from inputPU, and an Unknown pull-up shows the
            // unknown-feature text.
            if (this.enBehavior == ENBehavior.KHzOutput) {
                fmtArgs[4] = Resources.PrdPart6KHzOutputShort;
                fmtArgs[5] = Resources.PrdPart6KHzOutput;
            }
            else if ((this.enPolarity == ENPolarity.Positive) && (this.enBehavior == ENBehavior.Tristate)) {
                if (this.inputPU == InputPU.PullUp) {
                    fmtArgs[4] = Resources.PrdPart6EnableDisablePUShort;
                }
                else if (this.inputPU == InputPU.None) {
                    fmtArgs[4] = Resources.PrdPart6EnableDisableShort;
                }
                else {
                    fmtArgs[4] = Resources.PrdPartFeatureUnknownShort;
                }
                fmtArgs[5] = Resources.PrdPartEnableDisable;
            }
            else if ((this.enPolarity == ENPolarity.Positive) && (this.enBehavior == ENBehavior.Standby)) {
                if (this.inputPU == InputPU.PullUp) {
                    fmtArgs[4] = Resources.PrdPart6EnableStandbyPUShort;
                }
                else if (this.inputPU == InputPU.None) {
                    fmtArgs[4] = Resources.PrdPart6EnableStandbyShort;
                }
                else {
                    fmtArgs[4] = Resources.PrdPartFeatureUnknownShort;
                }
                fmtArgs[5] = Resources.PrdPartEnableStandby;
            }
            else {
                fmtArgs[4] = Resources.PrdPartFeatureUnknownShort;
                fmtArgs[5] = Resources.PrdPartFeatureUnknown;
            }

            switch (this.outputDrive) {
                case OutputDrive.LowDrive:
                    fmtArgs[6] = Resources.PrdPartLowDriveShort;
                    fmtArgs[7] = Resources.PrdPartLowDrive;
                    break;
                case OutputDrive.Standard:
                    fmtArgs[6] = Resources.PrdPartStandardDriveShort;
                    fmtArgs[7] = Resources.PrdPartStandardDrive;
                    break;
                case OutputDrive.HighDrive:
                    fmtArgs[6] = Resources.PrdPartHighDriveShort;
                    fmtArgs[7] = Resources.PrdPartHighDrive;
                    break;
                default:
                    fmtArgs[6] = Resources.PrdPartFeatureUnknownShort;
                    fmtArgs[7] = Resources.PrdPartFeatureUnknown;
                    break;

            }

            // Any die other than Rev4 leaves slot 10 null, which prints as empty.
            if (this.dieRev == DieRevision.Rev4) {
                fmtArgs[10] = "B";
            }

            // A temperature range with no case here leaves slot 11 null.
            switch (this.TempRange) {
                case TempRangeEnum.trAutomotive:
                    fmtArgs[11] = Resources.PrdPartAutomotiveTempRangeShort;
                    break;
                case TempRangeEnum.trExtCommercial:
                    fmtArgs[11] = Resources.PrdPartExtCommercialTempRangeShort;
                    break;
                case TempRangeEnum.trExtIndustrial:
                    fmtArgs[11] = Resources.PrdPartExtIndustrialTempRangeShort;
                    break;
                case TempRangeEnum.trIndustrial:
                    fmtArgs[11] = Resources.PrdPartIndustrialTempRangeShort;
                    break;
            }

            // Unprogrammed parts use the Mosflex format and never fill slot 9, so no frequency is
            // shown.
            if (!IsProgrammed) {
                fmtArgs[8] = PpmCode;

                return String.Format(Resources.PrdPartNumberP6MosflexFormat, fmtArgs);
            }

            fmtArgs[8] = PpmCode;
            if (!ProgramClockWorks) {
                // For example, 32.768 formats as "-032.768" and, once the dot is replaced, becomes
                // "-032K768". The replacement only has an effect when the current culture uses '.'
                // as its decimal separator. A value of 25 in MHz gives "-025.0000".
                if (this.OutKHz) {
                    String kHzStr = String.Format("-{0:000.000}", ProgramFrequency);
                    kHzStr = kHzStr.Replace('.', 'K');
                    fmtArgs[9] = kHzStr;
                }
                else {
                    fmtArgs[9] = String.Format("-{0:000.0000}", ProgramFrequency);
                }
            }
            else {
                // ClockWorks parts carry no frequency suffix.
                fmtArgs[9] = String.Empty;
            }

            return String.Format(Resources.PrdPartNumberP6Format, fmtArgs);
        }

        #endregion

        #region Oscillator base overrides

        public override byte OscFamily {
            get {
                return DeviceOscFamilyCode.P6;
            }
        }

        public override string FamilyName {
            get {
                return "DSC60";
            }
        }

        /// <summary>
        /// OutKHz is switched on only long enough to read the kHz limits, and the finally puts it
        /// back even if a getter throws. The limits still depend on the current deviceType and
        /// dieRev. For example, Type_C with Rev4 gives 4 to 999.999.
        /// </summary>
        public override void LoadExtraPartData(string aPartNumber, ref PartDataStruct aPartData) {
            bool oldOut = this.OutKHz;
            P6DeviceTypeEnum p6Type;

            aPartData.allowKHz = true;

            this.OutKHz = true;
            try {
                aPartData.maxKHzFrequency = this.MaxFrequency;
                aPartData.minKHzFrequency = this.MinFrequency;
            }
            finally {
                this.OutKHz = oldOut;
            }

            // A part number that starts with "DSC60" maps to type 6001, or to 6003 with high
            // drive. Every other part number maps to 6101 or 6103 the same way; for example,
            // "DSC6113…" with p6dsHigh gives p6dt6103.
            if (aPartNumber.IndexOf("DSC60") == 0) {
                //Type A+/Type A
                if (aPartData.p5P6DriveStrength != P5P6DriveStrengthEnum.p6dsHigh) {
                    p6Type = P6DeviceTypeEnum.p6dt6001;
                }
                else {
                    p6Type = P6DeviceTypeEnum.p6dt6003;
                }
            }
            else {
                if (aPartData.p5P6DriveStrength != P5P6DriveStrengthEnum.p6dsHigh) {
                    p6Type = P6DeviceTypeEnum.p6dt6101;
                }
                else {
                    p6Type = P6DeviceTypeEnum.p6dt6103;
                }
            }

            aPartData.p6Type = (int)p6Type;
        }

        /// <summary>
        /// Adds two groups per call: a low-drive group first, then a group with the requested
        /// drive. For "DSC60", output "1" and drive "3", the first pass uses family "DSC6001" and
        /// part "DSC6011" in standby mode. The second uses "DSC6003" and "DSC6013" at high drive.
        /// Any drive option other than "2" gives high drive.
        /// </summary>
        public void LoadPartFamily(List<ComboBoxItemPart> aItems, string aPackage, string aTempRange, string aStability, string aFamilyNumber,
            string aOutputNumber, string aOutputDriveOption) {
            string lFamNp;
            string fullPartNp;
            InputControlEnum curInputCon;

            lFamNp = aFamilyNumber + "01";
            fullPartNp = aFamilyNumber + aOutputNumber + "1";

            // Output number "1" selects standby; any other value selects output enable.
            curInputCon = (aOutputNumber == "1") ? InputControlEnum.icStandby : InputControlEnum.icOutputEnable;

            SetUnprogrammedPartData(aPackage, lFamNp, aTempRange, aStability, "A", "3");
            BreakoutPartNumbers(aItems, fullPartNp, P5P6DriveStrengthEnum.p6dsLow, curInputCon, OutputStandardEnum.osCMOS, "B");

            P5P6DriveStrengthEnum tmpDriveOption = (aOutputDriveOption == "2") ? P5P6DriveStrengthEnum.p6dsStandard : P5P6DriveStrengthEnum.p6dsHigh;

            lFamNp = aFamilyNumber + ((aOutputDriveOption == "3") ? "03" : "01");
            fullPartNp = aFamilyNumber + aOutputNumber + aOutputDriveOption;
            SetUnprogrammedPartData(aPackage, lFamNp, aTempRange, aStability, "A", "3");
            BreakoutPartNumbers(aItems, fullPartNp, tmpDriveOption, curInputCon, OutputStandardEnum.osCMOS, "B");
        }

        /// <summary>
        /// An empty package adds nothing. Each deviceType is assigned before its pair of
        /// LoadPartFamily calls, and the fields keep their final values afterwards. The letters
        /// "AEIL" and digits "123" are the same temperature and tolerance codes GeneratePartNumber
        /// emits.
        /// </summary>
        public override void LoadPartNumbers(List<ComboBoxItemPart> aItems, string aPackage) {
            if (aPackage.Length > 0) {
                //Virtually the range is -40 - +85
                string lTempRange = "AEIL";
                string lStability = "123";

                this.dieRev = DieRevision.Rev4;

                this.deviceType = DeviceType.Type_A;
                LoadPartFamily(aItems, aPackage, lTempRange, lStability, "DSC60", "0", "3");
                LoadPartFamily(aItems, aPackage, lTempRange, lStability, "DSC60", "1", "3");

                this.deviceType = DeviceType.Type_C;
                LoadPartFamily(aItems, aPackage, lTempRange, lStability, "DSC61", "0", "2");
                LoadPartFamily(aItems, aPackage, lTempRange, lStability, "DSC61", "1", "2");
            }
        }

        /// <summary>
        /// Both voltage limits are constants, 1200 to 3600, whatever the device type or die.
        /// </summary>
        public override uint MaxVoltage {
            get {
                return 3600u;
            }
        }

        public override uint MinVoltage {
            get {
                return 1200u;
            }
        }

        /// <summary>
        /// Only Type_A gets 3; Type_B, Type_C and Unknown all return 6.
        /// </summary>
        public override uint MaxCurrent {
            get {
                if (this.deviceType == DeviceType.Type_A)
                    return 3u;
                else
                    return 6u;
            }
        }

        public override uint MinCurrent {
            get {
                return 0u;
            }
        }

        /// <summary>
        /// In kHz mode the minimum is 2 for Type_A or any Rev3 die and 4 otherwise; outside kHz
        /// mode it is 1. For example, Type_C with Rev4 in kHz mode gives 4.
        /// </summary>
        public override double MinFrequency {
            get {
                if (this.OutKHz) {
                    if ((this.deviceType == DeviceType.Type_A) || (this.dieRev == DieRevision.Rev3))
                        return 2d;
                    else
                        return 4d;
                }
                else
                    return 1d;
            }
        }

        /// <summary>
        /// kHz mode caps at 999.999 for every type. Outside kHz mode, Type_B and Type_C allow 100
        /// while Type_A and Unknown stop at 80.
        /// </summary>
        public override double MaxFrequency {
            get {
                if (this.OutKHz) {
                    return 999.999;
                }
                else {
                    if ((this.deviceType == DeviceType.Type_B) ||
                                    (this.deviceType == DeviceType.Type_C))
                        return 100d;
                    else
                        return 80d;
                }
            }
        }

        #endregion



        #region csv

        /// <summary>
        /// Joins, in order, two characters of the variant name, the variantCode digit, the drive
        /// digit, the socket, temperature, tolerance and die letters, a dash and the frequency.
        /// Socket or temperature values with no case leave null, which concatenates as nothing.
        /// </summary>
        private string GeneratePartNumber() {
            string prefix = variant.ToString();
            prefix = prefix.Substring(3, 2);//first two letters will be DSC
            string socket_name = null;
            string temp_range = null;
            string tolerance = null;
            string die_version = "A";
            string out_freq;
            int variantCode = 0;
            // The whole and fractional parts are written separately, so 32.768 gives "32" + "K" +
            // "768" = "32K768". In MHz mode, 25 formats as "25.00000".
            if (this.OutKHz) {
                out_freq = Math.Truncate(ProgramFrequency).ToString() + "K" + (ProgramFrequency - Math.Truncate(ProgramFrequency)).ToString(".000").Substring(1);
            }
            else {
                out_freq = ProgramFrequency.ToString("###.00000");
            }
            switch (this.socketCode) {
                case 0x6:
                    socket_name = "C";
                    break;
                case 0x1:
                    socket_name = "H";
                    break;
                case 0x0:
                    socket_name = "M";
                    break;
                case 0x2:
                    socket_name = "J";
                    break;
            }
            switch (this.TempRange) {
                case TempRangeEnum.trAutomotive:
                    temp_range = "A";
                    break;
                case TempRangeEnum.trExtCommercial:
                    temp_range = "E";
                    break;
                case TempRangeEnum.trExtIndustrial:
                    temp_range = "L";
                    break;
                case TempRangeEnum.trIndustrial:
                    temp_range = "I";
                    break;
            }
            switch (this.Tolerance) {
                case ToleranceEnum.t10PPM:
                    tolerance = "5";
                    break;
                case ToleranceEnum.t20PPM:
                    tolerance = "3";
                    break;
                case ToleranceEnum.t25PPM:
                    tolerance = "2";
                    break;
                case ToleranceEnum.t50PPM:
                    tolerance = "1";
                    break;
                default:
                    tolerance = "";
                    break;
            }
            if (this.dieRev == DieRevision.Rev4) {
                die_version = "B";
            }


            // Each code needs all three settings to agree, for example icStandby, Standby and
            // PullUp for 1. A mixed combination leaves variantCode at 0.
            if ((this.inputControl == InputControlEnum.icOutputEnable) && (this.enBehavior == ENBehavior.Tristate) && (inputPU == InputPU.PullUp)) {
                variantCode = 0;
            }
            else if ((this.inputControl == InputControlEnum.icStandby) && (this.enBehavior == ENBehavior.Standby) && (inputPU == InputPU.PullUp)) {
                variantCode = 1;
            }
            else if ((this.inputControl == InputControlEnum.icOutputEnableNoPU) && (this.enBehavior == ENBehavior.Tristate) && (inputPU == InputPU.None)) {
                variantCode = 4;
            }
            else if ((this.inputControl == InputControlEnum.icStandbyNoPU) && (this.enBehavior == ENBehavior.Standby) && (inputPU == InputPU.None)) {
                variantCode = 5;
            }

            prefix += variantCode.ToString() + ((int)this.driveStrength).ToString()
                        + socket_name + temp_range + tolerance + die_version + "-" + out_freq;
            return prefix;
        }
        /// <summary>
        /// Uses the computed name (complete) to find if we have one like that (one extra less the very last char)
        /// then it checks the retain code to see what product it is
        /// </summary>
        /// <param name="lookUpString"></param>
        /// <returns></returns>
        private bool LookUpPartNumberAndCheckCC(String lookUpString) {
            // Every item is scanned, with no early exit, and once ready is true it stays true. An
            // item whose last four characters fall outside the digit set decodes to -1, which also
            // passes the 1590 test. Items shorter than four characters make Substring throw.
            bool ready = false;

            int cc = 0;
            int[] retain = new int[] { 1592, 1612, 1621, 1622 };

            String computedPart = lookUpString + "0";
            foreach (string item in this.partsList) {
                if (item.Contains(lookUpString) || item.Contains(computedPart)) {
                    cc = ConvertBaseC10(item.Substring(item.Length - 4));
                    if ((cc <= 1590) || retain.Contains(cc)) {
                        ready = true;
                    }
                }
            }
            return ready;

        }

        /// <summary>
        /// Reads the input as a base-29 number, with each character's value being its index in
        /// baseC10, most significant first. For example, "01AC" gives ((0·29+1)·29+10)·29+12 =
        /// 1143. Empty input returns 0; a character outside the set, lower case included, returns
        /// -1.
        /// </summary>
        private int ConvertBaseC10(string input) {
            int ret = 0;
            string baseC10 = "0123456789ABCDEGHJKMPQRSTUVWY";
            foreach (char digit in input) {
                if (baseC10.Contains(digit)) {
                    ret = (ret * baseC10.Length) + baseC10.IndexOf(digit);
                }
                else {
                    return -1;
                }
            }
            return ret;
        }
        #endregion
    }

    /// <summary>
    /// Each row of P6VariantList has complementary io_pue0 and io_pde0, and en_polarity always
    /// equals io_pue0. BurnPart masks these values into registers 32, 17, 26 and 16.
    /// </summary>
    public class EnhancedProgrammedP6 {
        public byte io_pue0;
        public byte io_pde0;

        public byte drvr1_of;
        public byte drvr1_dl;

        public byte en_polarity;
        public byte en_tristate;

        public string partNumber;

        /// <summary>
        /// The parameter order is not the field order: drvr1_of comes before drvr1_dl. The first
        /// table row therefore means pull-up 1, pull-down 0, drvr1_of 0, drvr1_dl 3, polarity 1,
        /// tristate 0.
        /// </summary>
        public EnhancedProgrammedP6(byte io_pue0, byte io_pde0, byte drvr1_of, byte drvr1_dl, byte en_polarity, byte en_tristate, string partNumber) {
            this.io_pue0 = io_pue0;
            this.io_pde0 = io_pde0;
            this.drvr1_of = drvr1_of;
            this.drvr1_dl = drvr1_dl;
            this.en_polarity = en_polarity;
            this.en_tristate = en_tristate;
            this.partNumber = partNumber;
        }
        /// <summary>
        /// lazy equals: only checks the REG values, since we expect the others to be the same, if the REGs are the same
        /// </summary>
        /// <param name="obj">implcit equals</param>
        /// <returns>userfriendly equals</returns>
        public override bool Equals(object obj) {
            // The comparison covers the six register fields and ignores partNumber; no two rows of
            // P6VariantList match on all six. A null or non-matching type makes objCast null, and
            // the resulting NullReferenceException is caught so the method returns false.
            try {
                EnhancedProgrammedP6 objCast = obj as EnhancedProgrammedP6;
                if (objCast.io_pue0 == this.io_pue0 &&
                   objCast.io_pde0 == this.io_pde0 &&
                   objCast.drvr1_dl == this.drvr1_dl &&
                   objCast.drvr1_of == this.drvr1_of &&
                   objCast.en_polarity == this.en_polarity &&
                   objCast.en_tristate == this.en_tristate) {
                    return true;
                }

            }
            catch { }
            return false;
        }

        /// <summary>
        /// Returning the part-number resource means any list of these objects shows that text.
        /// </summary>
        public override string ToString() {
            return this.partNumber;
        }
    }
}
