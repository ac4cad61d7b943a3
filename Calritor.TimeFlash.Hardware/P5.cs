/*
 * Controls one P5, P5A or P5LP oscillator through the module behind device, reading and writing
 * its 7-bit-addressed registers one at a time. UpdateVariant decodes enable, output-standard and
 * drive bits into a Variant number, which then selects the clock count, current limits,
 * measurement path and part-number text. SetFrequency either computes divider values or, for the
 * clockworks variants, loads per-die values from ClockWorksData into the die1Registers and
 * die2Registers shadows. BurnPart then rewrites that configuration while the programming supply is
 * on. MeasureFrequency and MeasureCurrent change registers for the duration of a measurement and
 * restore them in finally blocks, and the identification and programmed checks are cached per
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Calritor.TimeFlash.Hardware
{
    /// <summary>
    /// P5, P5A and P5LP programmable oscillators, including the multi-output P5 Clockworks.
    /// </summary>
    public class P5 : Oscillator
    {
        // Drive strength bit mask (0x0E) for the P5
        private const byte P5Drvr1Mask = 0b00001110;

        // Drive strength bit mask (0x06) for the P5A
        private const byte P5ADrvr1Mask = 0b00000110;

        #region P5 Types

        /// <summary>
        /// Values are built by UpdateVariant's additions to a base of 0: 10 for negative enable
        /// polarity, 20 for tristate behaviour, and 1 to 4 for the output standard or CMOS drive,
        /// so DSC1100 to DSC1135 lie between 0 and 35. DSC2311 is assigned for socket codes 2, 4, 5
        /// and 6, the other 2xxx values are offsets from DSC2000 on socket code 3, and DSC400 means
        /// socket code 7. ClkOutputs, MosflexClockWorks and ToString compare ranges of these
        /// numbers, so a new member must keep the ordering.
        /// </summary>
        protected enum Variant : int
        {
            DSC1100 = 0,
            DSC1101 = DSC1100 + 1,  // single output
            DSC1102 = DSC1100 + 2,
            DSC1103 = DSC1100 + 3,
            DSC1104 = DSC1100 + 4,
            DSC1105 = DSC1100 + 5,
            DSC1111 = 11,                // 2 outputs
            DSC1112 = DSC1111 + 1,
            DSC1113 = DSC1111 + 2,
            DSC1114 = DSC1111 + 3,
            DSC1115 = DSC1111 + 4,
            DSC1121 = 21,                // 3 outputs
            DSC1122 = DSC1121 + 1,
            DSC1123 = DSC1121 + 2,
            DSC1124 = DSC1121 + 3,
            DSC1125 = DSC1121 + 4,
            DSC1131 = 31,                // 4 outputs
            DSC1132 = DSC1131 + 1,
            DSC1133 = DSC1131 + 2,
            DSC1134 = DSC1131 + 3,
            DSC1135 = DSC1131 + 4,
            DSC400 = 400,                // P5 Clockworks 4 output clock generator
            DSC2000 = 2000,              // 2 output clockworks
            DSC2010 = 2010,              // 1 output clockworks
            DSC2011 = 2011,
            DSC2022 = 2022,
            DSC2033 = 2033,
            DSC2044 = 2044,
            DSC2233 = 2233,
            DSC2311 = 2311,              // 2 output 14 pin
            /// <summary>
            /// 50 lies above the largest sum the additions can reach (35), so a computed variant
            /// never equals Unknown, and UpdateVariant treats Unknown as "not identified yet".
            /// </summary>
            Unknown = 50,
        }

        /// <summary>
        /// These numbers are not the register encoding: UpdateVariant maps the two output-standard
        /// bits 0, 1, 2 and 3 to CMOS, LVDS, LVPECL and HCSL. Unknown remains until identification
        /// or BreakoutPartNumbers sets a value.
        /// </summary>
        protected enum IOStandard : int
        {
            Unknown = 0,
            CMOS = 1,
            LVDS = 2,
            LVPECL = 3,
            HCSL = 4
        }

        /// <summary>
        /// Decoded from bit 7 of register 0x10 on the P5 and P5A, where a set bit means Positive. A
        /// P5LP part is always reported as Positive.
        /// </summary>
        protected enum ENPolarity : int
        {
            Unknown = 0,
            Positive = 1,
            Negative = 2
        }

        /// <summary>
        /// Decoded from bit 6 of register 0x10 on the P5 and P5A (set means Tristate) and from bit
        /// 7 of register 0x00 on the P5LP (set means Standby).
        /// </summary>
        protected enum ENBehavior : int
        {
            Unknown = 0,
            Tristate = 1,
            Standby = 2
        }

        /// <summary>
        /// Chosen by the constructor and copied into isP5A and isP5LP; ToString also uses it to
        /// pick the automotive temperature-range text.
        /// </summary>
        public enum P5Type : int
        {
            P5 = 0,
            P5A = 1,
            P5LP = 2
        }

        #endregion
        
        /// <summary>
        /// Starts as Unknown so that the first UpdateVariant call identifies the part.
        /// UpdateVariant returns at once while the field holds any other value, and BurnPart sets
        /// it back to Unknown so that the next call reads the part again.
        /// </summary>
        protected P5.Variant variant = P5.Variant.Unknown;
        protected P5.IOStandard ioStandard;
        protected P5.ENPolarity enPolarity;
        protected P5.ENBehavior enBehavior;
        protected P5.P5Type p5Type;
        /// <summary>
        /// isP5A and isP5LP select register addresses and bit layouts throughout. The constructor
        /// sets at most one of them, and LoadPartNumbers keeps them exclusive while it switches
        /// between families.
        /// </summary>
        protected bool isP5A = false;
        protected bool isP5LP = false;
        /// <summary>
        /// Set by UpdateVariant from a per-family diff-enable bit, and forced to true for any
        /// output standard other than CMOS.
        /// </summary>
        protected bool isDiffOutput = false; 
        /// <summary>
        /// True when identification finds an unprogrammed part whose register 0x66 (0x4B on the
        /// P5A) has 10 in its top two bits. ToString then uses the older part-number and datasheet
        /// formats.
        /// </summary>
        protected bool isOldTfPartUnprogrammed = false;

        // Output configuration used when programming unprogrammed parts
        protected InputControlEnum inputControl = InputControlEnum.icOutputEnable;
        /// <summary>
        /// Consulted by SetFrequency only when it programs a differential part that carries the
        /// mosflex flag; CMOS parts ignore it there.
        /// </summary>
        protected OutputStandardEnum outputStandard = OutputStandardEnum.osLVPECL;
        /// <summary>
        /// Read back by SetFrequency. On a CMOS P5 or P5A, p5dsFast sets every drive-strength bit
        /// of register 0x11 and any other value clears them. On the P5LP, the low three bits of the
        /// enum value are written into register 0x00.
        /// </summary>
        protected P5P6DriveStrengthEnum driveStrength = P5P6DriveStrengthEnum.p5dsFast;

        /// <summary>
        /// When set, BurnPart overrides the enable polarity, tristate, output format, drive level
        /// and pull-up/pull-down bits with this entry's fields before burning; P5VariantList holds
        /// the predefined entries.
        /// </summary>
        private EnhancedProgrammedP5 progToPart = null;
        public EnhancedProgrammedP5 ProgToPart
        {
            get
            {
                return progToPart;
            }
            set
            {
                progToPart = value;
            }
        }

        /// <summary>
        /// Register that holds the pull-up enable bit. SetFrequency fills it (0x05 on the P5LP, 28
        /// on the P5A, 0x20 on the P5) only when the mosflex flag is set, and BurnPart reads and
        /// rewrites it, so SetFrequency must run first. While the field is still 0xFF,
        /// ReadRegister's 7-bit mask turns it into 0x7F.
        /// </summary>
        private byte pueRegister = 0xFF;

        /// <summary>
        /// Shadow copies of each die's registers, indexed by register address. 77 bytes cover
        /// addresses 0 to 0x4C, which is the highest address RestoreP5Registers writes and the last
        /// byte of the P5 bank at 0x48. WriteKeyFreqValues and SetRegistersForClockWorks fill them;
        /// SelectBank0, SelectDieForOutput and BurnClockWorksRegisters replay them.
        /// </summary>
        private byte[] die1Registers = new byte[77];
        private byte[] die2Registers = new byte[77];
        /// <summary>
        /// Die that SwitchDie last moved to (1 or 2). It is used to skip repeated checks and to
        /// pick the shadow array in SelectBank0; MeasureCurrent's direct SelectDie calls do not
        /// update it.
        /// </summary>
        private byte currentDie = 1;

        /// <summary>
        /// isProgrammed holds the answer of IsP5Programmed once isProgrammedCached is true. Only
        /// UpdateVariant clears the cache, so register writes made later by SetFrequency do not
        /// change the cached answer.
        /// </summary>
        private bool isProgrammed = false;
        private bool isProgrammedCached = false;

        /// <summary>
        /// Builds an instance without reading the part: p5Type stays P5, both family flags stay
        /// false and variant stays Unknown until UpdateVariant runs, which ToString triggers.
        /// </summary>
        public P5(Device device, byte socketCode)
            : base(device, socketCode, 4)
        {
            
        }

        /// <summary>
        /// With fDoIdentify true the part is identified at once; otherwise identification waits for
        /// the first ToString call. currentDie starts at 1 even though no die select has been sent
        /// yet.
        /// </summary>
        public P5(Device device, byte socketCode, bool fDoIdentify, P5Type fP5Type)
            : base(device, socketCode, 4)
        {
            this.p5Type = fP5Type;
            this.isP5A = fP5Type == P5Type.P5A;
            this.isP5LP = fP5Type == P5Type.P5LP;
            this.currentDie = 1;
            if (fDoIdentify)
                this.UpdateVariant();
        }

        /// <summary>
        /// Get part configuration and P5 variant
        /// </summary>
        private void UpdateVariant()
        {
            // Reads the configuration registers and derives ioStandard, enPolarity, enBehavior,
            // drive strength, isDiffOutput and the mosflex flag, summing offsets into fVariant. A
            // failed read returns early and leaves variant at Unknown, so a later call retries.
            // Example on a P5: register 0x10 with bit 7 clear and bit 6 set adds 10 and 20, and
            // register 0x1A low bits 0 add 1 for CMOS, giving 31 (DSC1131). If register 0x11 then
            // has no drive bits set, 4 more gives 35 (DSC1135).
            if (this.variant != P5.Variant.Unknown)
                return;

            this.mosflex = false;
            // Clearing the cache makes IsProgrammed below read the frequency registers afresh.
            this.isProgrammedCached = false;

            Variant fVariant = Variant.DSC1100;
            bool fReadOK = true;
            this.isOldTfPartUnprogrammed = false;
            this.isDiffOutput = false;
            // regVal starts at 0xC0, so on the P5LP, where nothing is read here, the tests below
            // see top bits 11, and an unprogrammed P5LP gets the mosflex flag.
            byte regVal = 0xC0;
            byte drvr1Config = 0;
            // 17 is 0b00010001, meaning both enable bits are set. The value changes only when the
            // CMOS branch reads register 0x11.
            byte drvrEnBits = 17;
            bool isDrvr3En = false;

            if (this.isP5A)
                fReadOK = this.ReadRegister(0x4B, ref regVal);
            else if (!this.isP5LP)
                fReadOK = this.ReadRegister(0x66, ref regVal);

            
            // Top bits 10 of register 0x66 (0x4B on the P5A) mark an unprogrammed older part. Top
            // bits 11 or 00 mark an unprogrammed mosflex part, and 01 matches neither case.
            if (!this.IsProgrammed && fReadOK && ((regVal & 0xC0) == 0x80))
            {
                // This is an old style Timeflash part that is unprogrammed
                // It will be programmed using register settings
                this.isOldTfPartUnprogrammed = true;
            }
            
            if (!this.IsProgrammed && fReadOK && ((regVal & 0xC0) == 0xC0 || (regVal & 0xC0) == 0))
            {
                // P5/P5A Unprogrammed part from the MOSFLEX module
                // These parts have enabled DIFF/DRV2 outputs
                this.mosflex = true;
                this.enPolarity = ENPolarity.Positive;
                this.enBehavior = ENBehavior.Standby;
            }
            else 
            {
                // A failed read leads here only when the mosflex branch was skipped, because that
                // branch also requires fReadOK; so every failed read ends in a return.
                if (!fReadOK)
                {
                    // Could not read the part properly.  Always bail here
                    return;
                }
            }

            // On the P5LP, register 0x00 decides the enable behaviour here and the drive strength
            // further down. If this read fails, the else branch returns at once for the P5LP.
            if (this.isP5LP && this.ReadRegister(0x00, ref regVal))
            {
                // Low power P5 enable behavior is in register 0x00
                this.ioStandard = IOStandard.CMOS;
                this.enPolarity = ENPolarity.Positive;
                if ((regVal & 0x80) != 0)
                    this.enBehavior = ENBehavior.Standby;
                else
                {
                    this.enBehavior = ENBehavior.Tristate;
                    // Only the tristate case adds to the variant, so a standby P5LP stays in the
                    // DSC110x range and a tristate one moves to DSC112x.
                    fVariant += 20;
                }
            }
            else
            {
                if (this.isP5LP)
                    return;

                // On the P5 and P5A, register 0x10 bit 7 gives the polarity and bit 6 the
                // behaviour. Negative polarity adds 10 and tristate adds 20, which picks the
                // DSC111x, DSC112x or DSC113x group.
                if (this.ReadRegister(0x10, ref regVal))
                {
                    // Enable polarity and behavior are in the base register
                    if ((regVal & 0x80) != 0x00)
                        this.enPolarity = ENPolarity.Positive;
                    else
                    {
                        this.enPolarity = ENPolarity.Negative;
                        fVariant += 10;
                    }
                    if ((regVal & 0x40) != 0x00)
                    {
                        this.enBehavior = ENBehavior.Tristate;
                        fVariant += 20;
                    }
                    else
                        this.enBehavior = ENBehavior.Standby;
                }
                else
                {
                    return;
                }
            }

            // regVal still holds register 0x10 here, so isDrvr3En takes bit 3 of that register. It
            // matters only for the socket code 3 case with drvr1Config 0x05 below.
            isDrvr3En = !this.isP5LP && ((regVal & 0x08) != 0);
            
            // Only the P5 reads register 0x1A. The P5A keeps the register 0x10 value, so on the
            // P5A the low bits of that register give the output standard.
            if (this.p5Type == P5Type.P5)
            {
                fReadOK = this.ReadRegister(0x1A, ref regVal);
                if (!fReadOK)
                    return;
            }
            if (!this.isP5LP)
            {
                // drvr1Config keeps the low nibble for the socket code 3 decision below. The low
                // two bits pick the standard: 0 CMOS (+1), 1 LVDS (+3), 2 LVPECL (+2), 3 HCSL
                // (+4). Example: 0x05 gives LVDS and adds 3.
                drvr1Config = (byte)(regVal & 0x0F);
                switch (regVal & 0b11)
                {
                    case 0:
                        ioStandard = IOStandard.CMOS;
                        fVariant += 1;
                        break;
                    case 1:
                        ioStandard = IOStandard.LVDS;
                        fVariant += 3;
                        break;
                    case 2:
                        ioStandard = IOStandard.LVPECL;
                        fVariant += 2;
                        break;
                    case 3:
                        ioStandard = IOStandard.HCSL;
                        fVariant += 4;
                        break;
                    default:
                        break;
                }
            }

            // The diff-enable bit is bit 7 of register 0x4C on the P5A and bit 5 of register 0x75
            // on the P5. The P5LP has no such bit, and since its ioStandard is CMOS it stays
            // single-ended.
            if (this.isP5LP)
            {
                fReadOK = true;
                this.isDiffOutput = false;
            }
            else if (this.isP5A )
            {
                fReadOK = this.ReadRegister(0x4C, ref regVal);
                this.isDiffOutput = ((regVal & 0x80) == 0x80);
            }
            else
            { 
                fReadOK = this.ReadRegister(0x75, ref regVal);
                this.isDiffOutput = ((regVal & 0x20) == 0x20);
            }

            this.isDiffOutput |= (this.ioStandard != IOStandard.CMOS); // If this is not CMOS then it must be a differential configuration.

            // When the output is differential, a part carrying the mosflex flag is reset to the
            // DSC1100 base, dropping the offsets summed so far. The socket code 3 and 7 checks
            // below can still replace that value.
            if (fReadOK)
            {
                if (this.isDiffOutput)
                {
                    // A differential output reported as CMOS is treated as LVPECL
                    if(this.ioStandard == IOStandard.CMOS)
                        this.ioStandard = IOStandard.LVPECL;
                    if (this.Mosflex)
                        fVariant = Variant.DSC1100;
                }
            }
            else
                return;

            // Additional P5LP CMOS drive strength information is in register 0x00
            if (this.isP5LP && this.ioStandard == IOStandard.CMOS)
            {
                // Low-power drive strength comes from the low three bits of register 0x00: 0 to 2
                // is slow (+3), 3 to 5 is medium (+1), and 6 and 7 are fast (+2). Example: 0x85
                // masks to 5, which is medium and adds 1.
                if (!this.ReadRegister(0x00, ref regVal))
                    return;
                regVal = (byte)(regVal & 0x07);  // Only the low 3 bits are important for drive strength information
                if (regVal < 3)
                {
                    fVariant += 3;
                    this.P5P6DriveStrength = P5P6DriveStrengthEnum.p5LPdsSlow;
                }
                else if (regVal < 6)
                {
                    fVariant += 1;
                    this.P5P6DriveStrength = P5P6DriveStrengthEnum.p5dsMedium;
                }
                else
                {
                    fVariant += 2;
                    this.P5P6DriveStrength = P5P6DriveStrengthEnum.p5dsFast;
                }
            }
            else if (this.ioStandard == IOStandard.CMOS)
            {
                // On P5 and P5A CMOS parts, register 0x11 supplies the drive strength and the two
                // driver-enable bits. If every bit of the family's drive mask is clear, the part
                // counts as slow and 4 is added; any other value counts as fast with no offset.
                if (!this.ReadRegister(0x11, ref regVal))
                    return;
                drvrEnBits = (byte)(regVal & 0b00010001);
                if ((this.isP5A && (regVal & P5ADrvr1Mask) == 0) || (!this.isP5A && (regVal & P5Drvr1Mask) == 0))
                {
                    fVariant += 4;
                    this.P5P6DriveStrength = P5P6DriveStrengthEnum.p5dsSlow;
                }
                else
                {
                    this.P5P6DriveStrength = P5P6DriveStrengthEnum.p5dsFast;
                }

                // When both enable bits are set (0x11 masked to 0b00010001) on socket code 2, 4, 5
                // or 6, the whole variant is replaced with DSC2311, which ClkOutputs reports as
                // two outputs.
                if (drvrEnBits == 17)
                {
                    if( this.socketCode == 4
                     || this.socketCode == 5
                     || this.socketCode == 6
                     || this.socketCode == 2)
                    {
                        fVariant = Variant.DSC2311;
                    }
                }
            }

            // Socket code 3 always restarts from DSC2000. Unprogrammed single-ended parts become
            // 2011. Programmed parts use drvr1Config and the enable bits: 0x00 with 0b00000001
            // gives 2010, 0x00 with 0b00010001 gives 2011, 0x05 gives 2033 (2233 when isDrvr3En is
            // set), 0x0A gives 2022 and 0x0F gives 2044. Any other value stays 2000.
            if (this.socketCode == 3)
            {
                // MOSFLEX
                fVariant = Variant.DSC2000;
                // The mosflex flag is recomputed here from the programmed state alone, which
                // overrides the register-based decision above.
                this.mosflex = !this.IsProgrammed;
                if (this.Mosflex)
                {
                    if (!this.isDiffOutput)
                        fVariant += 11;
                }
                else
                {
                    switch (drvr1Config)
                    {
                        case 0x00:
                            if (drvrEnBits == 0b00000001)
                                fVariant += 10;
                            else if (drvrEnBits == 0b00010001)
                                fVariant += 11;
                            break;
                        case 0x05:
                            fVariant += 33;
                            if (isDrvr3En)
                                fVariant += 200;
                            break;
                        case 0x0A:
                            fVariant += 22;
                            break;
                        case 0x0F:
                            fVariant += 44;
                            break;
                        default:
                            break;
                    }
                }
            }

            // Socket code 7 always means DSC400, the two-die variant, whatever was decoded. That
            // choice drives die selection in MeasureFrequency and the die 2 steps in
            // SetRegistersForClockWorks and BurnPart.
            if (this.socketCode == 7)
            {
                fVariant = Variant.DSC400; // P5 Clockworks
                this.mosflex = !this.IsProgrammed;
            }

            // Stored only after every read has succeeded, so any early return leaves variant as
            // Unknown and the next call retries.
            this.variant = fVariant;
        }

        /// <summary>
        /// These four helpers compare ioStandard only and do not read the part, so they reflect the
        /// last UpdateVariant or BreakoutPartNumbers result.
        /// </summary>
        private bool IsCMOS()
        {
            return (this.ioStandard == IOStandard.CMOS);
        }

        private bool IsLVDS()
        {
            return (this.ioStandard == IOStandard.LVDS);
        }

        private bool IsLVPECL()
        {
            return (this.ioStandard == IOStandard.LVPECL);
        }

        private bool IsHCSL()
        {
            return (this.ioStandard == IOStandard.HCSL);
        }

       /// <summary>
        /// Overloaded property. Relevant inforamtion read from the part on IsProgrammed.
        /// </summary>
        public override bool IsDiffOutput
        {
            // Returns the flag from the last identification without reading the part; it is false
            // until UpdateVariant has run.
            get
            {
                return this.isDiffOutput;
            }
        }
        
        /// <summary>
        /// Overloaded property. Relevant inforamtion read from the part on IsProgrammed.
        /// </summary>
        public override InputControlEnum InputControl
        {
            get
            {
                // Plain field access. SetFrequency reads it for parts with the mosflex flag:
                // icOutputEnable sets register 0x10 bit 6 on the P5 and P5A, and icStandby sets
                // register 0x00 bit 7 on the P5LP.
                return this.inputControl;
            }
            set
            {
                inputControl = value;
            }
        }

        /// <summary>
        /// Overloaded property. Relevant inforamtion read from the part on IsProgrammed.
        /// </summary>
        public override OutputStandardEnum OutputStandard
        {
            get
            {
                // SetFrequency consults it only for differential parts, mapping LVPECL, LVDS and
                // HCSL to output-format codes 2, 1 and 3; any other value leaves the code at 0.
                return this.outputStandard;
            }
            set
            {
                outputStandard = value;
            }
        }

        /// <summary>
        /// Overloaded property. Relevant inforamtion read from the part on IsProgrammed.
        /// </summary>
        public override P5P6DriveStrengthEnum P5P6DriveStrength
        {
            get
            {
                // UpdateVariant also writes this property, so identifying a CMOS part overwrites
                // any value chosen earlier.
                return this.driveStrength;
            }
            set
            {
                driveStrength = value;
            }
        }

        /// <summary>
        /// Description of the output I/O standard.
        /// </summary>
        public override string DriveStrengthStr
        {
            get
            {
                // An Unknown ioStandard matches no case and yields the empty string.
                String retStr = String.Empty;

                switch (this.ioStandard)
                {
                    case IOStandard.CMOS:
                        retStr = "15 pF CMOS";
                        break;
                    case IOStandard.HCSL:
                        retStr = "HCSL";
                        break;
                    case IOStandard.LVDS:
                        retStr = "LVDS";
                        break;
                    case IOStandard.LVPECL:
                        retStr = "LVPECL";
                        break;
                }
                return retStr;
            }
        }

        /// <summary>
        /// Number of clock outputs of the identified variant.
        /// </summary>
        public override ushort ClkOutputs
        {
            get
            {
                // Example: DSC2233 lies in the DSC2011 to DSC2311 range and reports 2 outputs,
                // while DSC1121 and Unknown reach the final return and report 1.
                if (this.variant == Variant.DSC2010)
                    return 1;
                if (this.variant == Variant.DSC2000 ||
                    (this.variant >= P5.Variant.DSC2011 && this.variant <= P5.Variant.DSC2311))
                    return 2;
                if (this.variant == Variant.DSC400)
                    return 4;
                
                return 1;
            }
        }

        /// <summary>
        /// True for the P5 Clockworks and the 2xxx clockworks variants.
        /// </summary>
        public override bool MosflexClockWorks
        {
            get
            {
                // True for DSC400 and for every variant from DSC2000 to DSC2311, including
                // DSC2010. It switches SetFrequency to loading ClockWorksData and BurnPart to
                // burning registers die by die.
                return (this.variant == Variant.DSC400 || 
                    this.variant >= Variant.DSC2000 && this.variant <= Variant.DSC2311 );
            }
        }

        /// <summary>
        /// The P5L components used by the TimeFlash do not work with the old TimeFlash oscillator module.
        /// In addition, the oscillator programming algorithm is different.
        /// </summary>
        public override bool NeedInterposer
        {
            get
            {
                // Depends only on the family flag, not on the identified variant.
                return isP5LP;
            }
        }

        /// <summary>
        /// DIFF output in the first clock port in a P5 with diff options
        /// DRV2 output is in the second clock port
        /// </summary>
        public override int DefaultClockIndex
        {
            get
            {
                return 0;
            }
        }

        /// <summary>
        /// Write a register of the oscillator over the SDI interface
        /// </summary>
        protected override bool WriteRegister(byte regAddr, byte regData)
        {
            // The address is cut to 7 bits, so addresses of 0x80 and above wrap (0xFF becomes
            // 0x7F). Address and data go out as two separate module commands, and a failure of
            // either sets NoResponse. A 1 ms pause follows each successful write before the next
            // access.
            regAddr &= 0x7F;
            if (!this.device.WriteCommand(Device.Command.SDIRegAddress, new byte[] { regAddr }))
            {
                this.errorCode = OscillatorErrorCode.NoResponse;
                return false;
            }
            if (!this.device.WriteCommand(Device.Command.SDIRegData, new byte[] { regData }))
            {
                this.errorCode = OscillatorErrorCode.NoResponse;
                return false;
            }
            Thread.Sleep(1);
            return true;
        }

       /// <summary>
        /// Read a register of the oscillator over the SDI interface
        /// </summary>
        protected override bool ReadRegister(byte regAddr, ref byte regData)
        {
            // Uses the same 7-bit address rule as WriteRegister. On failure regData keeps the
            // caller's value, which is why many callers start their variables at 0xFF.
            regAddr &= 0x7F;
            if (!this.device.WriteCommand(Device.Command.SDIRegAddress, new byte[] { regAddr }))
            {
                this.errorCode = OscillatorErrorCode.NoResponse;
                return false;
            }
            byte[] buffer = new byte[1];
            if (!this.device.ReadCommand(Device.Command.SDIRegData, buffer))
            {
                this.errorCode = OscillatorErrorCode.NoResponse;
                return false;
            }
            regData = buffer[0];
            return true;
        }

        /// <summary>
        /// Select a die of a dual-die P5
        /// </summary>
        private bool SelectDie(byte die)
        {
            // The module takes a zero-based die number, so die 1 sends 0 and die 2 sends 1.
            // currentDie is not changed here; SwitchDie does that.
            if (!this.device.WriteCommand(Device.Command.SelectDie, new byte[] { (byte)(die - 1) }))
            {
                this.errorCode = OscillatorErrorCode.NoResponse;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Writes shadow bytes back to the part, one address range at a time, with the ranges
        /// depending on the family. includeAllBanks adds the extra frequency banks: 0x34 to 0x3F on
        /// the P5A and 0x2A to 0x4C on the P5. SelectDieForOutput passes false and
        /// BurnClockWorksRegisters passes true; the first range that fails stops the sequence.
        /// </summary>
        private bool RestoreP5Registers(byte[] registers, bool includeAllBanks)
        {
            if (isP5A)
            {
                if (!this.WriteRegisters(registers, 0x10, 0x17))
                    return false;
                if (!this.WriteRegisters(registers, 0x1B, 0x1C))
                    return false;
                if (!this.WriteRegisters(registers, 0x1B, 0x1D))
                    return false;
                if (includeAllBanks && !this.WriteRegisters(registers, 0x34, 0x3F))
                    return false;
            }
            else
            {
                if (!this.WriteRegisters(registers, 0x10, 0x1A))
                    return false;
                if (!this.WriteRegisters(registers, 0x1F, 0x29))
                    return false;
                if (includeAllBanks && !this.WriteRegisters(registers, 0x2A, 0x4C))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Select bank 0 (power-on default bank), and write the default configuration registers
        /// </summary>
        private bool SelectBank0()
        {
            // The P5LP has no bank register and succeeds at once. Otherwise the register just
            // below the frequency base is rewritten: 0x11 on the P5A keeps its low three bits, and
            // 0x12 on the P5 is cleared. Either way the freq_sel_ptr and freq_sel_mode fields that
            // LoadP5Registers writes there become 0.
            if (this.isP5LP) return true;

            // Select bank 0
            byte regVal = 0xFF;
            byte regAddr = (byte)(this.GetFreqBaseReg() - 1);
            if (!this.ReadRegister(regAddr, ref regVal))
                return false;
            regVal &= (byte)(this.isP5A ? 7 : 0);
            if (!this.WriteRegister(regAddr, regVal))
                return false;

            // Update default frequency for banks other than bank 0
            if (this.DefaultBank != 0)
            {
                // Bank n's frequency bytes are copied into the bank 0 slot: on the P5 the five
                // bytes at 37 + 5n into 19, on the P5A the four at 48 + 4n into 18. Example:
                // DefaultBank 2 on the P5 copies registers 47 to 51 into 19 to 23.
                byte srcAddr = (byte)(this.isP5A ? 48 + 4 * this.DefaultBank : 37 + 5 * this.DefaultBank);
                byte dstAddr = this.GetFreqBaseReg();
                for (int i = 0; i < (this.isP5A ? 4 : 5); i++)
                {
                    // For a part with the mosflex flag, source bytes come from the shadow array of
                    // currentDie instead of the part, so the shadow must already hold the banks
                    // that WriteKeyFreqValues filled.
                    if (this.Mosflex)
                    {
                        if (this.currentDie == 1)
                            regVal = this.die1Registers[srcAddr];
                        else
                            regVal = this.die2Registers[srcAddr];
                    }
                    else if (!this.ReadRegister(srcAddr, ref regVal))
                        return false;
                    if (!this.WriteRegister(dstAddr, regVal))
                        return false;
                    ++srcAddr;
                    ++dstAddr;
                }
            }
            return true;
        }

        /// <summary>
        /// Switch die on P5 clock works and check that the new die responds
        /// </summary>
        private bool SwitchDie(byte die)
        {

            // Select targetted die
            if (!this.SelectDie(die))
                return false;

            // Switch die and ensure the new die responds to register accesses
            if (die == this.currentDie)
                return true;
            // The die select command is sent even when die is already current, and the method then
            // returns early. currentDie is updated before the response check, so if the check
            // fails it still points at the new die. Register 0x0A must read 0x07 or 0x08 for the
            // die to count as responding.
            this.currentDie = die;
            byte regVal = 0xFF;
            if (!this.ReadRegister(0x0A, ref regVal))
                return false;
            if (regVal != 0x07 && regVal != 0x08)
                return false;

            return true;
        }

        // Select the die driving output 1 to 4.

        private bool SelectDieForOutput(int output)
        {
            // Outputs are numbered from 1: outputs 1 and 4 belong to die 1, 2 and 3 belong to die
            // 2, and any other number fails. MeasureFrequency passes idx + 1, so clock index 0
            // maps to die 1.
            byte die;
            byte[] registers;

            switch(output)
            {
                case 1:
                case 4:
                    die = 1;
                    registers = this.die1Registers;
                    break;
                case 2:
                case 3:
                    die = 2;
                    registers = this.die2Registers;
                    break;
                default:
                    return false;
            }

            // Switch die and ensure the new die responds to register accesses
            if (!this.SwitchDie(die))
                return false;
            
            // An unprogrammed part gets its non-bank shadow registers replayed after the switch.
            // IsProgrammed is cached, so this uses the state found when the programmed check was
            // first made.
            if (!this.IsProgrammed)
                if (!this.RestoreP5Registers(registers, false))
                    return false;
            
            return true;
        }

        /// <summary>
        /// Measure output frequency at idx, using the measurement engine in the oscillator module
        /// </summary>
        public override bool MeasureFrequency(int idx)
        {
            // Reconfigures the part for a measurement, takes one module count into clocks[idx],
            // and restores the touched registers in finally, which also runs on every early
            // return. For DSC400, the die for output idx + 1 is selected first, and bank 0 is
            // always selected before the reading.
            if (!this.SetOscillatorFamily())
                return false;

            // The saved-value locals hold the original register contents for the finally block.
            // isBitSet, isTempConfigSet and isFreqSelSet record which of the restores are due.
            byte regVal = 0, saveVal = 0;
            bool isBitSet = false;
            byte f23ConfigAddr = 0x11;
            byte n31ConfigAddr = 0x1A;
            byte freqSelAddr = 0x16;
            byte n31ConfigVal = 0, f23ConfigVal = 0, freqSelVal = 0, reg32Val = 0, reg32SaveVal = 0;
            byte fsel1 = 0;
            byte shift = 0;
            byte driveMask = 0x0F;
            byte driveBits = 0;
            bool isTempConfigSet = false;
            bool isFreqSelSet = false;
            
            try
            {
                if (this.variant == Variant.DSC400)
                {
                    if (!this.SelectDieForOutput(idx + 1))
                        return false;
                }

                if (!this.SelectBank0())
                    return false;

                if (!this.isP5LP)
                {
                    // Register 0x1A is saved and changed: on the P5A bits 3 to 5 are cleared and
                    // bit 0 of register 0x32 is set; on the P5 bits 5 to 7 are cleared and bit 4
                    // is set.
                    if (this.ReadRegister(0x1A, ref regVal))
                    {
                        isBitSet = true;
                        saveVal = regVal;
                        if (this.isP5A)
                        {
                            this.ClearBit(ref regVal, 5);
                            this.ClearBit(ref regVal, 4);
                            this.ClearBit(ref regVal, 3);

                            if (!this.WriteRegister(0x1A, regVal))
                                return false;

                            if (!this.ReadRegister(0x32, ref reg32Val))
                                return false;
                            reg32SaveVal = reg32Val;
                            this.SetBit(ref reg32Val, 0);
                            if (!this.WriteRegister(0x32, reg32Val))
                                return false;
                        }
                        else
                        {
                            this.ClearBit(ref regVal, 7);
                            this.ClearBit(ref regVal, 6);
                            this.ClearBit(ref regVal, 5);
                            this.SetBit(ref regVal, 4);

                            if (!this.WriteRegister(0x1A, regVal))
                                return false;
                        }
                    }
                }

                byte coarse = 0;
                
                IOStandard fMeasurementType;
                
                // Every socket code, listed or not, selects a CMOS measurement with coarse 0.
                switch (this.socketCode)
                {
                    case 0:
                    case 2:
                    case 3:
                    case 4:
                    case 5:
                    case 6:
                    case 7:
                        fMeasurementType = IOStandard.CMOS;
                        coarse = 0;
                        break;
                    default:
                        fMeasurementType = IOStandard.CMOS;
                        coarse = 0;
                        break;
                }
                
                bool infoOnly = false;
                int uidx = idx;

                // Addresses by family, in the order drive, N31 and frequency select. The P5A uses
                // 0x11, 0x10 and 0x15 or 0x16 by clock parity. The P5LP uses 0x00, 0x00 and 0x04.
                // The P5 uses 0x11, 0x1A and 0x16 or 0x17, and an odd clock shifts the drive field
                // up 4 bits. Example: P5 clock 1 uses 0x17 and shift 4.
                if (isP5A)
                {
                    n31ConfigAddr = 0x10;
                    freqSelAddr = (byte)(0x15 + (idx % 2));
                    driveMask = 0x07;
                }
                else if (this.isP5LP)
                {
                    f23ConfigAddr = 0x00;
                    driveBits = 0x07;
                    n31ConfigAddr = 0x00;
                    freqSelAddr = 0x04;
                    driveMask = 0x07;
                }
                else
                {
                    // On DSC2311, clock 1 is measured through clock 0's path: uidx becomes 0, and
                    // infoOnly copies the second frequency-select register into the first before
                    // the originals are read.
                    if (this.variant == Variant.DSC2311 && idx == 1)
                    {
                        uidx = 0;
                        infoOnly = true;
                    }
                        
                    n31ConfigAddr = 0x1A;
                    freqSelAddr = (byte)(0x16 + (uidx % 2));
                    driveMask = 0xFF;
                    if ((uidx % 2) != 0)
                        shift = 4;
                }

                byte regValTmp;
                if (infoOnly)
                {
                    regValTmp = 0xFF;
                    if (!this.ReadRegister((byte)(freqSelAddr + 1), ref regValTmp))
                        return false;
                    else
                    {
                        if (!this.WriteRegister(freqSelAddr, regValTmp))
                            return false;
                    }
                }

                // The originals are read after the infoOnly copy, so freqSelVal is the value in
                // effect for the clock being measured.
                if (!this.ReadRegister(f23ConfigAddr, ref f23ConfigVal) ||
                    !this.ReadRegister(n31ConfigAddr, ref n31ConfigVal) ||   
                    !this.ReadRegister(freqSelAddr, ref freqSelVal))
                    return false;

                // Temporary drive field: on the P5LP the low three bits of register 0x00 become 7.
                // Elsewhere the masked field becomes 1 shifted by shift. Example: P5 clock 1 has
                // mask 0xFF, so register 0x11 becomes 0x10, which leaves only the drvr2_en bit of
                // LoadP5Registers' layout set. On the P5A, bits 0 to 2 become 001 and the other
                // bits are kept.
                if (fMeasurementType == IOStandard.CMOS)
                {
                    if (isP5LP)
                    {
                        regVal = (byte)((f23ConfigVal & ~driveMask) | (driveBits << shift));
                    }
                    else
                    {
                        regVal = (byte)((f23ConfigVal & ~driveMask) | (((driveBits << 1) | 1) << shift));
                    }
                    if (!this.WriteRegister(f23ConfigAddr, regVal))
                        return false;
                    isTempConfigSet = true;
                }

                // The divider is replaced when the part is not CMOS, or is CMOS with a
                // frequency-select value of 0x14 or less. N31 keeps its upper nibble and takes
                // coarse (0), a write skipped on the P5LP, and frequency select becomes 0x0A; the
                // count is rescaled afterwards. Example: a CMOS part with freqSelVal 0x20 skips
                // this block, and the reading is stored as measured.
                if ((fMeasurementType != this.ioStandard) ||
                    ((this.ioStandard == IOStandard.CMOS) && (freqSelVal <= 0x14)))
                {
                    byte n31Val = (byte)((n31ConfigVal & 0b11110000) | coarse);
                    isTempConfigSet = true;
                    if (!this.isP5LP)
                    {
                        if (!this.WriteRegister(n31ConfigAddr, n31Val))
                            return false;
                    }
                    
                    if (fMeasurementType == IOStandard.CMOS)
                    {
                        fsel1 = 0x0A;
                        isFreqSelSet = true;
                        if (!this.WriteRegister(freqSelAddr, fsel1))
                            return false;
                    }
                }

                // The P5LP changes registers 0x1A, 0x19, 0x00 and 0x1B to route its output, waits
                // 10 ms, and requires the low three bits of register 0x1C to read 6. Otherwise it
                // returns false, and the finally block still runs.
                if (isP5LP)
                {
                    regVal = 0xFF;
                    if (!this.ReadRegister(0x1A, ref regVal))
                        return false;
                    
                    this.SetBit(ref regVal, 5); // Low power osc. only use this register for freq select. 4 bit table
                    if (!this.WriteRegister(0x1A, regVal))
                        return false;

                    byte regValB = 0xFF;
                    byte regValC = 0xFF;
                    byte regValD = 0xFF;

                    // Reg 0x00 (Universal pin control)
                    if (!this.ReadRegister(0x00, ref regValB))
                        return false;

                    // Reg 0x19
                    if (!this.ReadRegister(0x19, ref regValC))
                        return false;

                    // Reg 0x1B 
                    if (!this.ReadRegister(0x1B, ref regValD))
                        return false;

                    // Bit 5 controls glitchless output selection.
                    this.SetBit(ref regValC, 5);
                    this.ClearBit(ref regValC, 7);
                    if (!this.WriteRegister(0x19, regValC))
                        return false;

                    this.SetBit(ref regValB, 5);
                    this.ClearBit(ref regValB, 6);
                    if (!this.WriteRegister(0x00, regValB))
                        return false;

                    this.SetBit(ref regValD, 7);
                    if (!this.WriteRegister(0x1B, regValD))
                        return false;

                    // give it 10 milliseconds to settle
                    Thread.Sleep(10);

                    // Read freq select
                    byte regValE = 0xFF;
                    if (!this.ReadRegister(0x1C, ref regValE))
                        return false;
                    if ((regValE & 0x07) != 0x06)
                        return false;
                }
                else
                {
                    // Other families: register 0x01 keeps bits 0, 1, 4 and 5 and gets bit 2 set.
                    // Bit 7 is then driven high and low again, with a 10 ms pause after each
                    // write.
                    regVal = 0xFF;
                    if (!this.ReadRegister(0x01, ref regVal))
                        return false;
                    regVal &= 0b00110011;
                    regVal |= 0b00000100;
                    if (!this.WriteRegister(0x01, regVal))
                        return false;
                    Thread.Sleep(10);
                    this.SetBit(ref regVal, 7);
                    if (!this.WriteRegister(0x01, regVal))
                        return false;
                    Thread.Sleep(10);
                    this.ClearBit(ref regVal, 7);
                    if (!this.WriteRegister(0x01, regVal))
                        return false;
                }
                // The module counts clock input uidx, so DSC2311 clock 1 uses input 0. The status
                // is then polled for as long as it reads Busy, and any final status other than OK
                // fails.
                if (!this.device.WriteCommand(Device.Command.SelectClock, new byte[] { (byte)(uidx) }))
                    return false;
                if (!this.device.WriteCommand(Device.Command.MeasureFrequency))
                    return false;

                byte status = this.device.GetStatus();
                while (status == Device.Status.Busy)
                    status = this.device.GetStatus();
                if (status != Device.Status.OK)
                    return false;

                byte[] readBytes = new byte[4];
                if (!this.device.ReadCommand(Device.Command.GetFrequency, readBytes))
                    return false;

                // The four bytes are little-endian, so bytes 01 02 03 04 give 0x04030201. The
                // result is stored at idx, not uidx.
                this.clocks[idx] = ((uint)readBytes[3] << 24) | ((uint)readBytes[2] << 16) | ((uint)readBytes[1] << 8) | readBytes[0];
                if (isFreqSelSet)
                {
                    // Another example: freqSelVal 0 means a divider of 512, so a count of 1 000
                    // 000 becomes 1 000 000 * 20 / 512 = 39 062.5. Math.Round's default
                    // round-to-even rule turns that into 39 062.
                    uint diviser;
                    if (freqSelVal == 0)
                        diviser = 512;
                    else if (freqSelVal == 1)
                        diviser = 514;
                    else
                        diviser = (uint)(freqSelVal * 2);
                    // When the divider was temporarily replaced by 0x0A, the count is rescaled to
                    // the configured divider. Example: freqSelVal = 0x05 gives a divider of 10, so a
                    // reading of 10 000 000 becomes 10 000 000 * 10 * 2 / 10 = 20 000 000. Divider
                    // codes 0 and 1 stand for 512 and 514.
                    this.clocks[idx] = (uint)System.Math.Round(this.clocks[idx] * fsel1 * 2.0 / diviser);
                }
            }
            finally
            {
                // The restores run whether the measurement succeeded or not, and the results of
                // their writes are ignored. Register 0x1A (and 0x32 on the P5A) goes back first,
                // then the drive register, N31 on the P5A, and frequency select.
                if (isBitSet)
                {
                    // Reset temporary clocks back to original frequencies
                    this.WriteRegister(0x1A, saveVal);
                    if (this.isP5A)
                        this.WriteRegister(0x32, reg32SaveVal);
                }
                if (isTempConfigSet)
                {
                    // Reset temporary value back to original frequencies
                    this.WriteRegister(f23ConfigAddr, f23ConfigVal);
                    if (this.isP5A)
                        this.WriteRegister(n31ConfigAddr, n31ConfigVal);
                    // The frequency-select register is only written back when it was overwritten,
                    // which happens only when isFreqSelSet is true.
                    if (isFreqSelSet)
                        this.WriteRegister(freqSelAddr, freqSelVal);
                }
            }

            return true;
        }

        /// <summary>
        /// Measure oscillator current for an oscillator of this family
        /// </summary>
        public override bool MeasureCurrent()
        {
            // The P5LP clears the low three bits of register 0x00 (0xF8 mask) for the base
            // measurement and restores the saved byte in finally. If writing the cleared value
            // fails, the method returns before anything needs restoring.
            if (this.isP5LP)
            {
                byte routing = 0x00;
                byte savedRegVal = 0xFF;
                if (!this.ReadRegister(0x00, ref savedRegVal))
                    return false;

                routing = (byte)(savedRegVal & 0xF8); // 0XF8 = 1111 1000 
                if (!this.WriteRegister(0x00, routing))
                    return false;
                try
                {
                    return base.MeasureCurrent();
                }
                finally
                {
                    this.WriteRegister(0x00, savedRegVal);
                }
            }
            else
            {
                // Other families save register 0x11 of die 1 and die 2 into savedRegs[0] and
                // savedRegs[1]. Bit 0 is cleared, plus bit 4 on the P5, which is drvr2_en in
                // LoadP5Registers' layout. After a 10 ms wait the base measurement runs, and
                // finally writes both saved bytes back. Die 2 is left selected on the module
                // afterwards, whatever currentDie holds.
                byte regVal = 0;
                byte[] savedRegs = new byte[die2Registers.Length];

                // Force the oscillator into FreeRun Mode
                for (int die = 0; die < 2; ++die)
                {
                    this.SelectDie((byte)(die + 1));
                    if (this.ReadRegister(0x11, ref savedRegs[die]))
                    {
                        regVal = savedRegs[die];
                        this.ClearBit(ref regVal, 0);
                        if (!this.isP5A)
                            this.ClearBit(ref regVal, 4);
                        if (!this.WriteRegister(0x11, regVal))
                             return false;
                    }
                    else
                        return false;
                }
                    
                Thread.Sleep(10);
                try
                {
                    return base.MeasureCurrent();
                }
                finally
                {
                    // Restore original configuration
                    for (int die = 0; die < 2; ++die)
                    {
                        this.SelectDie((byte)(die + 1));
                        this.WriteRegister(0x11, savedRegs[die]);
                    }
                }
            }
        }

        // Converts a KPT value to frequency
        private double kptToFreq(Int64 kpt)
        {
        	// Computes 15.8 / (1 - kpt / 2^26). kpt 0 gives 15.8 and the upper limit 14617773
        	// gives about 20.2; values below 0 or above that limit give 0.
        	if (kpt < 0 || kpt > 14617773.0)
                return 0;
            return (15.8 / (1.0 - (kpt / 67108864.0)));
        }

        // Calculates values for the N31, F23 and N1 registers
        private bool GetP5Values(uint targetFrequency, ref int n31, ref int nf, ref int nc)
        {
            // Picks the VCO value: 1 134 000 000 strictly inside 283.5 to 288 MHz, 1 152 000 000
            // elsewhere. nc is the smallest value with 2 * nc * target at or above that VCO. 2 *
            // nc * target / 18 MHz is then split into an integer n31 and a 17-bit fraction nf.
            // Example: 100 MHz gives nc = ceil(5.76) = 6, a ratio of 66.667, n31 = 66 and nf = 87
            // 380. Always returns true.
            uint vcoFreq;
            if (283500000 < targetFrequency && targetFrequency < 288000000)
                vcoFreq = 1134000000;
            else
                vcoFreq = 1152000000;
            double check;
            nc = (int)Math.Ceiling(vcoFreq / (double)targetFrequency / 2.0);
            check = nc * 2.0 * targetFrequency / 18000000.0;
            n31 = (int)System.Math.Truncate(check);
            nf = (int)(((check - n31) * (System.Math.Pow(2.0, 17.0) - 1.0)));
            return true;
        }

        private bool GetP5AValues(uint targetFrequency, ref int n31, ref int nf, ref int nc)
        {
            // Same scheme with a fixed 1 200 000 000 VCO, a 64 MHz divisor and an 18-bit fraction.
            // Example: 100 MHz gives nc = 6, a ratio of 18.75, n31 = 18 and nf = 0.75 * 262 143 =
            // 196 607 after truncation.
            uint vcoFreq = 1200000000;
            double check;
            nc = (int)Math.Ceiling(vcoFreq / (double)targetFrequency / 2.0);
            check = nc * 2.0 * targetFrequency / 64000000.0;
            n31 = (int)System.Math.Truncate(check);
            nf = (int)(((check - n31) * (System.Math.Pow(2.0, 18.0) - 1.0)));
            return true;
        }

        // Calculates values for the N31, F23 and N1 registers.  Also calibrates the VCO for low power P5.
        private bool GetP5LPValues(uint targetFrequency, ref int n31, ref int nf, ref int nc)
        {
            // Same scheme with a 1 130 000 000 VCO, 64 MHz and a fraction scaled by 2^16. nc is
            // capped at 255, which only happens below roughly 2.2 MHz. vcoTarget equals 2 * nc *
            // target and is passed to CalibrateVCO, whose result becomes the return value.
            // Example: 100 MHz gives nc = 6, n31 = 18, nf = 49 152 and vcoTarget 1 200 000 000.
            double osc = 64000000.0;
            ulong vco = 1130000000;

            double check;
            nc = (int)Math.Ceiling(vco / (double)targetFrequency / 2.0);

            if (nc > 0xFF)
                nc = 0xFF;

            UInt32 vcoTarget;
            check = nc * 2.0 * targetFrequency / osc;
            n31 = (int)System.Math.Truncate(check);
            nf = (int)(((check - n31) * (System.Math.Pow(2.0, 16.0))));

            vcoTarget = (uint) System.Math.Round(check * osc);

            // The outcome of the calibration becomes the return value.
            if (!this.CalibrateVCO(vcoTarget))
                return false;
            return true;
        }

        // Measures frequency of specified clock index, on the oscillator module

        private int InternalMeasureFrequency(int idx, byte coarse = 0)
        {
            // Works like the measurement step at the end of MeasureFrequency but sends coarse with
            // the measure command. It returns the little-endian count as an int, or -1 when any
            // step fails; a count with the top bit set also comes out negative.
            if (!this.device.WriteCommand(Device.Command.SelectClock, new byte[] { (byte)(idx) }))
                return -1;
            if (!this.device.WriteCommand(Device.Command.MeasureFrequency, new []{ coarse }))
                return -1;
            byte status;
            do
            {
                status = this.device.GetStatus();
            }
            while (status == Device.Status.Busy);
            if (status != Device.Status.OK)
                return -1;

            // Read measured frequency
            byte[] readBytes = new byte[4];
            if (!this.device.ReadCommand(Device.Command.GetFrequency, readBytes))
                return -1;

            return ((readBytes[3] << 24) | (readBytes[2] << 16) | (readBytes[1] << 8) | readBytes[0]);
        }

        // Calibrate the VCO based on the specified target frequency

        private bool CalibrateVCO(uint targetFrequency)
        {
            // Prepares the P5LP for measurement: the low bits of register 0x00 become 1, register
            // 0x04 gets 250 (500 / 2), bit 7 of 0x19 is set and bit 0 of 0x1A is set. Each count
            // is multiplied by 500 before comparing it with targetFrequency. Example: a count of 2
            // 400 000 reads as 1 200 000 000.
            const uint oscillatorRangeKhz = 500;
            byte measDividerVal = (byte)(oscillatorRangeKhz / 2);
            byte measVal = 0xFF, measDividerVal0 = 0xFF, measDividerVal1 = 0xFF;

            if (!this.ReadRegister(0x00, ref measVal))
                return false;

            measVal = (byte)((measVal & 0b11111000) | 1);
            if (!this.WriteRegister(0x00, measVal))
                return false;

            if (!this.WriteRegister(0x04, measDividerVal))
                return false;

            if (!this.ReadRegister(0x19, ref measDividerVal0))
                return false;
            if (!this.ReadRegister(0x1A, ref measDividerVal1))
                return false;
            // measDividerVal0 is stored with bit 7 cleared, so the finally block writes 0x19 back
            // with bit 7 clear.
            this.ClearBit(ref measDividerVal0, 7);
            if (!this.WriteRegister(0x19, (byte)(measDividerVal0 | 0b10000000)))
                return false;

            if (!this.WriteRegister(0x1A, (byte)(measDividerVal1 | 0b00000001)))
                return false;
            try
            {
                UInt32 fVco, fMinVco = 0;
                uint fMaxVco = 2000000000;
                byte res = 0;
                byte bmin = 0;
                byte bmax = 0x3F;
                byte nextTrim;

                const byte VcoFinesseRegAddr = 5;
                const byte BitsVcoFinesseMask = 0x3F;

                // Save default VCO calibration settings
                byte vcoCalibrRegValDef = 0xFF;

                // The trim field, the low six bits of register 5, must be 0 on entry, and a part
                // with any trim bit set returns false. Because those bits are 0, adding res to the
                // saved byte sets the field without touching the upper bits.
                if (!this.ReadRegister(VcoFinesseRegAddr, ref vcoCalibrRegValDef))
                    return false;
                if ((vcoCalibrRegValDef & BitsVcoFinesseMask) != 0x00)
                    return false;
                Thread.Sleep(100);  // Wait 100 ms before changing calibration registers

                // Searches trims 0 to 0x3F. A measurement at or above the target makes the current
                // trim the lower bound bmin, and the next trim is at most 10 above it. A
                // measurement below the target makes the current trim the upper bound bmax, and
                // the next trim is the midpoint. Example: trim 0 above the target moves to 10; if
                // trim 10 measures below, bmax becomes 10 and the next trim is 5.
                while ((bmax > bmin + 1))
                {
                    // Math.Max turns a failed (-1) or negative measurement into 0, which ends the
                    // search with false.
                    fVco = (UInt32)((UInt64)Math.Max(0, this.InternalMeasureFrequency(0, 1)) * oscillatorRangeKhz);
                    if (fVco == 0)
                        return false;
                    if (targetFrequency <= fVco)
                    {
                        fMaxVco = fVco;
                        bmin = res;
                        nextTrim = (byte)(bmin + Math.Min(10, ((bmax - bmin) / 2)));
                    }
                    else
                    {
                        fMinVco = fVco;
                        bmax = res;
                        nextTrim = (byte)(bmax - (bmax - bmin) / 2);
                    }

                    // When the bounds meet, the trim whose measurement was nearer the target wins:
                    // fMinVco was measured at bmax and fMaxVco at bmin.
                    if ((bmax - bmin <= 1))
                    {
                        if ((targetFrequency - fMinVco < (fMaxVco - targetFrequency)))
                            res = bmax;
                        else
                            res = bmin;
                        if (!this.WriteRegister(VcoFinesseRegAddr, (byte)(vcoCalibrRegValDef + res)))
                            return false;
                        return true;
                    }

                    res = nextTrim;
                    if (!this.WriteRegister(VcoFinesseRegAddr, (byte)(vcoCalibrRegValDef + res)))
                        return false;
                    // Waits 10 ms after each trim change before the next measurement.
                    Thread.Sleep(10);
                }
            }
            finally
            {
                // Reset temporary changes
                this.WriteRegister(0x19, measDividerVal0);
                // Registers 0x00, 0x04 and 5 keep the values written above; only 0x19 and 0x1A are
                // restored.
                this.WriteRegister(0x1A, measDividerVal1);
            }
            return false;
        }

        /// <summary>
        /// Returns the oscillator's frequency base address
        /// </summary>
        private byte GetFreqBaseReg()
        {
            // First of the bank 0 frequency registers. SetFrequency writes them in the order nf
            // low byte, nf middle byte, n31 with nf's top bits, then nc. SelectBank0 uses the
            // address just below it as the bank register.
            byte retVal;
            if (this.isP5A)
                retVal = 0x12;
            else if (this.isP5LP)
                retVal = 0x1;
            else
                retVal = 0x13;
            return retVal;
        }

        /// <summary>
        /// Internal check for an oscillator
        /// </summary>
        private bool IsP5Programmed()
        {
            // The first four frequency registers decide. Any nonzero byte, or any failed read,
            // makes the part count as programmed, and evaluation stops at the first such register.
            if (this.isProgrammedCached)
                return this.isProgrammed;

            // Check frequency parameters for nonzero settings
            byte regVal = 0;
            byte regAddr = this.GetFreqBaseReg();
            this.isProgrammed = !this.ReadRegister(regAddr, ref regVal) || regVal != 0 ||
                                     !this.ReadRegister((byte)(regAddr + 1), ref regVal) || regVal != 0 ||
                                     !this.ReadRegister((byte)(regAddr + 2), ref regVal) || regVal != 0 ||
                                     (!this.ReadRegister((byte)(regAddr + 3), ref regVal) || regVal != 0);

            this.isProgrammedCached = true;
            return this.isProgrammed;
        }

        /// <summary>
        /// Check an oscillator to determine whether it has a factory default or has been programmed
        /// </summary>
        /// <value>True if the oscillator has been programmed</value>
        public override bool IsProgrammed
        {
            get
            {
                return this.IsP5Programmed();
            }
        }
        

        /// <summary>
        /// Looks up keys of the form die-bank_suffix. Example: die 1 with bank "freq2" gives
        /// "1-freq2_f", "1-freq2_m1", "1-freq2_m2" and "1-freq2_n". A missing, empty or unparsable
        /// value returns false before any register is written. The _f fraction is scaled by 2^18 -
        /// 1 on the P5A and by 2^17 - 1 otherwise, and m1, m2 and n must each fit in a byte.
        /// </summary>
        private bool WriteKeyFreqValues(byte die, string frequencyBank, byte regAddr)
        {
            string keyStr, valStr;
            double fVal;
            int nf;
            byte m1, m2, n, regData1, regData2, regData3, regData4, regData5;
            byte[] registers;

            if (die == 1)
                registers = die1Registers;
            else
                registers = die2Registers;
            

            keyStr = String.Format("{0:D}-{1:G}_f", die, frequencyBank);
            
            
            // N.F is handled specially
            if (!this.ClockWorksData.ContainsKey(keyStr))
                return false;
            valStr = this.ClockWorksData[keyStr];
            if (valStr == String.Empty)
                return false;
            // Double.TryParse without a culture argument parses with the current culture's number
            // format.
            if (!Double.TryParse(valStr, out fVal))
                return false;
            if (isP5A)
                nf = (int)(fVal * (Math.Pow(2, isP5A ? 18 : 17) - 1));
            else
                nf = (int)(fVal * (Math.Pow(2, 17) - 1));
            

            keyStr = String.Format("{0:D}-{1:G}_m1", die, frequencyBank);
            if(!this.ClockWorksData.ContainsKey(keyStr))
                return false;
            valStr = this.ClockWorksData[keyStr];
            if (valStr == String.Empty)
                return false;
            if (!Byte.TryParse(valStr, out m1))
                return false;

            keyStr = String.Format("{0:D}-{1:G}_m2", die, frequencyBank);
            if (!this.ClockWorksData.ContainsKey(keyStr))
                return false;
            valStr = this.ClockWorksData[keyStr];
            if (valStr == String.Empty)
                return false;
            if (!Byte.TryParse(valStr, out m2))
                return false;
            
            keyStr = String.Format("{0:D}-{1:G}_n", die, frequencyBank);
            if (!this.ClockWorksData.ContainsKey(keyStr))
                return false;
            valStr = this.ClockWorksData[keyStr];
            if (valStr == String.Empty)
                return false;
            if (!Byte.TryParse(valStr, out n))
                return false;
            
            // Packing matches SetFrequency's frequency write: the nf low and middle bytes, then n
            // above nf's top bit or bits. Example on the P5: n = 66 and nf = 87 380 (0x15554) give
            // 0x54, 0x55 and (66 << 1) | 1 = 0x85, followed by m1 and m2. The P5A has no fifth
            // byte.
            regData1 = (byte)nf;
            regData2 = (byte)(nf >> 8);
            if(isP5A)
                regData3 = (byte)((n << 2) | ((nf >> 16) & 0b00000011));
            else
                regData3 = (byte)((n << 1) | ((nf >> 16) & 0b00000001));
            regData4 = m1;
            regData5 = m2;

            // All bytes are written to the part first; the shadow array is updated only after
            // every write has succeeded.
            if (!this.WriteRegister(regAddr, regData1))
                return false;
            if (!this.WriteRegister((byte)(regAddr + 1), regData2))
                return false;
            if (!this.WriteRegister((byte)(regAddr + 2), regData3))
                return false;
            if (!this.WriteRegister((byte)(regAddr + 3), regData4))
                return false;
            if (!isP5A && !this.WriteRegister((byte)(regAddr + 4), regData5))
                return false;
            registers[regAddr] = regData1;
            registers[regAddr + 1] = regData2;
            registers[regAddr + 2] = regData3;
            registers[regAddr + 3] = regData4;
            if (!isP5A)
                registers[regAddr + 4] = regData5;
            return true;
        }

        /// <summary>
        /// Switches to die and then applies the ClockWorksData entries one field at a time. Each
        /// call names the key and the target register; the first false aborts the load and leaves
        /// earlier writes in place. Banks sit 4 bytes apart from 0x12 on the P5A and 5 bytes apart
        /// from 0x13 on the P5, matching SelectBank0's formula: P5 bank 1 at 37 + 5 = 0x2A, P5A
        /// bank 1 at 48 + 4 = 0x34.
        /// </summary>
        private bool LoadP5Registers(byte die)
        {
           
            if (!this.SwitchDie(die))
                return false;

            if (isP5A)
            {
                if (!this.WriteKeyByteValue(die, "drvr1_dl", 0x11, 0b00000011, 1)) return false;
                if (!this.WriteKeyByteValue(die, "drvr1_of", 0x10, 0b00000011, 0)) return false;
            }
            else
            {
                if (!this.WriteKeyByteValue(die, "drvr1_dl", 0x11, 0b00000111, 1)) return false;
                if (!this.WriteKeyByteValue(die, "drvr1_of", 0x1A, 0b00000011, 0)) return false;
                if (!this.WriteKeyByteValue(die, "drvr2_dl", 0x11, 0b00000111, 5)) return false;
                if (!this.WriteKeyByteValue(die, "drvr2_en", 0x11, 0b00000001, 4)) return false;
                if (!this.WriteKeyByteValue(die, "drvr2_of", 0x1A, 0b00000011, 2)) return false;
            }

            if (!this.WriteKeyByteValue(die, "drvr1_en", 0x11, 0b00000001, 0)) return false;
            if (!this.WriteKeyByteValue(die, "en_polarity", 0x10, 0b00000001, 7)) return false;
            if (!this.WriteKeyByteValue(die, "en_tristate", 0x10, 0b00000001, 6)) return false;

            if (isP5A)
            {
                if (!this.WriteKeyFreqValues(die, "freq0", 0x12)) return false;
                if(!this.WriteKeyFreqValues(die, "freq1", 0x34)) return false;
                if(!this.WriteKeyFreqValues(die, "freq2", 0x38)) return false;
                if(!this.WriteKeyFreqValues(die, "freq3", 0x3C)) return false;

                if (!this.WriteKeyByteValue(die, "freq_sel_mode", 0x11, 0b00000011, 6)) return false;
                if (!this.WriteKeyByteValue(die, "freq_sel_ptr", 0x11, 0b00000111, 3)) return false;
            }
            else
            {
                // P5 bank 7 at 0x48 spans 0x48 to 0x4C, the last index of the 77-byte shadow
                // arrays.
                if(!this.WriteKeyFreqValues(die, "freq0", 0x13)) return false;
                if(!this.WriteKeyFreqValues(die, "freq1", 0x2A)) return false;
                if(!this.WriteKeyFreqValues(die, "freq2", 0x2F)) return false;
                if(!this.WriteKeyFreqValues(die, "freq3", 0x34)) return false;
                if(!this.WriteKeyFreqValues(die, "freq4", 0x39)) return false;
                if(!this.WriteKeyFreqValues(die, "freq5", 0x3E)) return false;
                if(!this.WriteKeyFreqValues(die, "freq6", 0x43)) return false;
                if(!this.WriteKeyFreqValues(die, "freq7", 0x48)) return false;

                if(!this.WriteKeyByteValue(die, "freq_sel_0", 0x12, 0b00000111, 0)) return false;
                if(!this.WriteKeyByteValue(die, "freq_sel_1", 0x18, 0b00000111, 0)) return false;
                if(!this.WriteKeyByteValue(die, "freq_sel_2", 0x18, 0b00000111, 3)) return false;
                if(!this.WriteKeyByteValue(die, "freq_sel_3", 0x19, 0b00000111, 0)) return false;

                if(!this.WriteKeyByteValue(die, "freq_sel_mode", 0x12, 0b00000011, 6)) return false;
                if(!this.WriteKeyByteValue(die, "freq_sel_ptr", 0x12, 0b00000111, 3)) return false;
            }

            if(!this.WriteKeyByteValue(die, "hibernate", 0x10, 0b00000001, 5)) return false;

            if(isP5A)
            {
                if(!this.WriteKeyByteValue(die, "i2c_chipid", 0x17, 0b11111111, 0)) return false;
                if(!this.WriteKeyByteValue(die, "i2c_en", 0x16, 0b00000001, 3)) return false;
                if(!this.WriteKeyByteValue(die, "io_pde", 0x1B, 0b00111111, 0)) return false;
                if(!this.WriteKeyByteValue(die, "io_pue", 0x1C, 0b00111111, 0)) return false;
                if(!this.WriteKeyByteValue(die, "pll_bypass", 0x16, 0b00000001, 2)) return false;
                if(!this.WriteKeyByteValue(die, "pll_extrefsel", 0x19, 0b00000001, 6)) return false;
                if(!this.WriteKeyByteValue(die, "progdone", 0x16, 0b00000001, 0)) return false;
                if(!this.WriteKeyByteValue(die, "security", 0x16, 0b00000001, 1)) return false;
                if(!this.WriteKeyByteValue(die, "xbar_extref", 0x1C, 0b00000011, 6)) return false;
                if(!this.WriteKeyByteValue(die, "xbar_of", 0x1D, 0b00000011, 2)) return false;

             }
            else // !isP5A
            {
                if(!this.WriteKeyByteValue(die, "i2c_10bit", 0x20, 0b00000001, 2)) return false;
                // On the P5, i2c_chipid, io_pde and io_pue go through WriteKeyWordValue, and
                // io_pde and io_pue are each written into two different registers.
                if(!this.WriteKeyWordValue(die, "i2c_chipid", 0x1F, 0b1111111111, 0)) return false;
                if(!this.WriteKeyByteValue(die, "i2c_en", 0x10, 0b00000001, 4)) return false;
                if(!this.WriteKeyWordValue(die, "io_pde", 0x20, 0b0000000001, 7)) return false;
                if(!this.WriteKeyWordValue(die, "io_pde", 0x21, 0b0111111110, -1)) return false;
                if(!this.WriteKeyWordValue(die, "io_pue", 0x20, 0b0000000001, 6)) return false;
                if(!this.WriteKeyWordValue(die, "io_pue", 0x22, 0b0111111110, -1)) return false;
                if(!this.WriteKeyByteValue(die, "pll_bypass", 0x10, 0b00000001, 2)) return false;
                if(!this.WriteKeyByteValue(die, "pll_extrefsel", 0x29, 0b00000001, 6)) return false;
                if(!this.WriteKeyByteValue(die, "security", 0x10, 0b00000001, 1)) return false;
                if(!this.WriteKeyByteValue(die, "spi_en", 0x10, 0b00000001, 3)) return false;
                if(!this.WriteKeyByteValue(die, "xbar_csb", 0x29, 0b00000111, 3)) return false;
                if(!this.WriteKeyByteValue(die, "xbar_ctrl7sel", 0x23, 0b00000001, 7)) return false;
                if(!this.WriteKeyByteValue(die, "xbar_dl1_0", 0x24, 0b00000111, 0)) return false;
                if(!this.WriteKeyByteValue(die, "xbar_dl1_1", 0x24, 0b00000111, 3)) return false;
                if(!this.WriteKeyByteValue(die, "xbar_dl1_2", 0x24, 0b00000011, 6)) return false;
                if(!this.WriteKeyByteValue(die, "xbar_dl1_2", 0x25, 0b00000100, 5)) return false;
                if(!this.WriteKeyByteValue(die, "xbar_dl2_0", 0x26, 0b00000111, 0)) return false;
                if(!this.WriteKeyByteValue(die, "xbar_dl2_1", 0x26, 0b00000111, 3)) return false;
                if(!this.WriteKeyByteValue(die, "xbar_dl2_2", 0x26, 0b00000011, 6)) return false;
                if(!this.WriteKeyByteValue(die, "xbar_dl2_2", 0x27, 0b00000100, 5)) return false;
                if(!this.WriteKeyByteValue(die, "xbar_extref", 0x28, 0b00000011, 6)) return false;
                if(!this.WriteKeyByteValue(die, "xbar_extref", 0x29, 0b00000100, 5)) return false;
                if(!this.WriteKeyByteValue(die, "xbar_fsel_0", 0x23, 0b00000111, 0)) return false;
                if(!this.WriteKeyByteValue(die, "xbar_fsel_1", 0x23, 0b00000111, 3)) return false;
                if(!this.WriteKeyByteValue(die, "xbar_fsel_2", 0x19, 0b00000111, 3)) return false;
                if(!this.WriteKeyByteValue(die, "xbar_of1_0", 0x25, 0b00000111, 0)) return false;
                if(!this.WriteKeyByteValue(die, "xbar_of1_1", 0x25, 0b00000111, 3)) return false;
                if(!this.WriteKeyByteValue(die, "xbar_of2_0", 0x27, 0b00000111, 0)) return false;
                if(!this.WriteKeyByteValue(die, "xbar_of2_1", 0x27, 0b00000111, 3)) return false;
                if(!this.WriteKeyByteValue(die, "xbar_sck", 0x28, 0b00000111, 3)) return false;
                if(!this.WriteKeyByteValue(die, "xbar_sdi", 0x28, 0b00000111, 0)) return false;
                if(!this.WriteKeyByteValue(die, "xbar_sdo", 0x29, 0b00000111, 0)) return false;
            }
            return true;
        }

        /// <summary>
        /// Set up registers to drive the MOSFLEX when driving a P5 Clockworks.
        /// For outputs 1 and 4, Die 1 has register settings.
        /// For outputs 2 and 3, Die 2 has register settings.
        /// </summary>
        private bool SetRegistersForClockWorks()
        {
            // Missing Clockworks data is reported as ClockWorksFileError.
            if (this.ClockWorksData == null || this.ClockWorksData.Count <= 0)
            {
                // Nothing is written when ClockWorksData is null or empty.
                this.errorCode = OscillatorErrorCode.ClockWorksFileError;
                return false;
            }

            // Load the registers of die 1
            if(!LoadP5Registers(1))
            {
                // Any failure inside LoadP5Registers is reported as ClockWorksFileError, whether a
                // key was missing or a register write failed.
                this.errorCode = OscillatorErrorCode.ClockWorksFileError;
                return false;
            }

            // Force update of register memory to current register values
            if (!this.ReadRegisters(ref die1Registers, 0x10, 0x1A))
                return false;
            // After loading, ranges 0x10 to 0x1A and 0x1F to 0x29 are read back so that the shadow
            // matches the part; WriteKeyFreqValues has already shadowed the bank bytes.
            if (!this.ReadRegisters(ref die1Registers, 0x1F, 0x29))
                return false;

            // Only P5 clock works has two die
            if (this.variant == P5.Variant.DSC400)
            {
                // Only DSC400 loads die 2; the other clockworks variants use die 1 only.
                if (!LoadP5Registers(2))
                {
                    this.errorCode = OscillatorErrorCode.ClockWorksFileError;
                    return false;
                }
                // Force update of register memory to current register values
                if (!this.ReadRegisters(ref die2Registers, 0x10, 0x1A))
                    return false;
                if (!this.ReadRegisters(ref die2Registers, 0x1F, 0x29))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Set requested frequency on oscillator
        /// </summary>
        public override bool SetFrequency(int idx, uint targetFrequency)
        {
            // Accepts socket codes 0 and 2 to 7; any other code, including 1, fails with
            // WrongSocket.
            if (this.socketCode != 0x00 && 
                this.socketCode != 0x02 && 
                this.socketCode != 0x03 && 
                this.socketCode != 0x04 && 
                this.socketCode != 0x05 && 
                this.socketCode != 0x06 &&
                this.socketCode != 0x07)
            {
                // Unsupported socket
                this.errorCode = OscillatorErrorCode.WrongSocket;
                return false;
            }

            if (!this.SetOscillatorFamily())
                return false;
            // The limits are in MHz and targetFrequency is in Hz. Example: a CMOS P5 accepts 2 300
            // 000 to 170 000 000, and 200 000 000 returns false.
            if (targetFrequency < this.MinFrequency * 1e6 || targetFrequency > this.MaxFrequency * 1e6)
                return false;

            // Turn on VDD
            if (!this.device.TurnOnVdd(3300, true))
            {
                // The supply is switched on with 3300, which lies inside the 2200 to 3600 range
                // that MinVoltage and MaxVoltage report; a refusal is reported as PowerFailure.
                this.errorCode = OscillatorErrorCode.PowerFailure;
                return false;
            }

            byte regVal = 0xFF;
            byte regAddr;
            // Identity check: six registers from 0x4A (P5A) or 0x76 (P5), or two from 0x3E (P5LP),
            // are ORed together. All zero means no part answers, and NoResponse is returned. On
            // the P5LP, register 0x19 is raised by 0x10 during the reads and put back afterwards.
            byte numRegs = 6;
            if (isP5A)
            {
                regAddr = 0x4A;
            }
            else if (this.isP5LP)
            {
                regAddr = 0x3E;
                numRegs = 2;
                if (!this.ReadRegister(0x19, ref regVal))
                    return false;
                if (!this.WriteRegister(0x19, (byte)(regVal + 0x10)))
                    return false;
            }
            else
                regAddr = 0x76;

            byte idRegVal = 0x00, fullMask = 0x00; 
            for (byte i = regAddr; i <= regAddr + numRegs - 1; ++i)
            {
                if (!this.ReadRegister(i, ref idRegVal))
                    return false;
                fullMask |= idRegVal;
            }
            if (fullMask == 0x00)
            {
                this.errorCode = OscillatorErrorCode.NoResponse;
                return false;
            }
            if (this.isP5LP)
                if (!this.WriteRegister(0x19, regVal))
                    return false;
            

            // A programmed part is refused with AlreadyProgrammed before any frequency or
            // configuration register is written.
            if (this.IsP5Programmed())
            {
                this.errorCode = OscillatorErrorCode.AlreadyProgrammed;
                return false;
            }

            // Clockworks variants take their whole configuration from ClockWorksData;
            // targetFrequency has only served the range check above.
            if (MosflexClockWorks)
            {
                return (this.SetRegistersForClockWorks());
            }
            else
            {
                // Calculate values for the N31, F23 and N1 registers
                int n31 = 0, nf = 0, nc = 0;
                // Only the P5LP calculation can fail, because it also calibrates the VCO.
                if (this.isP5A)
                    this.GetP5AValues(targetFrequency, ref n31, ref nf, ref nc);
                else if (this.isP5LP)
                {
                    if (!this.GetP5LPValues(targetFrequency, ref n31, ref nf, ref nc)) // Also calibrates VCO for LP devices
                        return false;
                }
                else
                    this.GetP5Values(targetFrequency, ref n31, ref nf, ref nc);

                // Freerun oscillator
                byte regVal0 = 0;
                // Low power devices use a different register for oscillator control
                if (this.isP5LP)
                {
                    // Bit 3 of this register (0x25 on the P5LP, 0x00 otherwise) is the bit that
                    // BurnClockWorksRegisters sets while burning, and clearing it here leaves that
                    // mode.
                    this.ReadRegister(0x25, ref regVal0);
                    this.ClearBit(ref regVal0, 3); // normal oscillator operating mode
                    this.WriteRegister(0x25, regVal0);
                }
                else
                {
                    this.ReadRegister(0x00, ref regVal0);
                    this.ClearBit(ref regVal0, 3); // normal oscillator operating mode
                    this.WriteRegister(0x00, regVal0);
                }

                // Only parts with the mosflex flag get enable, output-format, pull-up and drive
                // settings; other parts receive only the frequency values.
                if (this.Mosflex)
                {
                    if(this.isP5LP)
                    {
                        if (!this.ReadRegister(0x00, ref regVal0))
                            return false;
                        // icStandby sets bit 7, which UpdateVariant reads as Standby. The mask
                        // 0b11011000 then clears bits 0 to 2 and bit 5, and the low three bits of
                        // the drive-strength enum value go into bits 0 to 2.
                        if (this.InputControl == InputControlEnum.icStandby)
                            this.SetBit(ref regVal0, 7);

                        byte ctrlMask = (byte)driveStrength;
                        ctrlMask &= 0b00000111;

                        regVal0 = (byte)((regVal0 & 0b11011000) | ctrlMask | 0b00000000);
                        this.WriteRegister(0x00, regVal0);

                        this.pueRegister = 0x05;
                    }
                    else
                    {
                        if (!this.ReadRegister(0x10, ref regVal0))
                            return false;
                        // UpdateVariant decodes a set bit 7 as positive polarity and a set bit 6
                        // as tristate. The P5A does not write register 0x10 here, but these bits
                        // still reach the part through the drvr1OfReg write below, because
                        // drvr1OfReg is 0x10 there and regVal0 still holds them.
                        this.SetBit(ref regVal0, 7);
                        if (this.InputControl == InputControlEnum.icOutputEnable)
                            this.SetBit(ref regVal0, 6);
                        if (!this.isP5A)
                            this.WriteRegister(0x10, regVal0);

                        byte drvr1OfReg = 0x10, driveStrengthMask = 0b00000110;
                        sbyte pueBit = 0;
                        this.pueRegister = 28;
                        if (!this.isP5A)
                        {
                            drvr1OfReg = 0x1A;
                            this.pueRegister = 0x20;
                            pueBit = 6;
                            driveStrengthMask = 0b00001110;

                            if (!this.ReadRegister(drvr1OfReg, ref regVal0))
                                return false;
                        }

                        // The low two bits become the output-format code, the same encoding
                        // UpdateVariant decodes: 0 CMOS, 1 LVDS, 2 LVPECL, 3 HCSL. A single-ended
                        // part keeps 0.
                        regVal0 &= 0b11111100;

                        // Set drive standard for differential outputs
                        if (this.IsDiffOutput)
                        {
                            switch (this.OutputStandard)
                            {
                                case OutputStandardEnum.osLVPECL:
                                    regVal0 |= 0b00000010;
                                    break;
                                case OutputStandardEnum.osLVDS:
                                    regVal0 |= 0b00000001;
                                    break;
                                case OutputStandardEnum.osHCSL:
                                    regVal0 |= 0b00000011;
                                    break;
                            }
                        }

                        this.WriteRegister(drvr1OfReg, regVal0);

                        // Set pull-up enable
                        if (!this.ReadRegister(this.pueRegister, ref regVal0))
                            return false;
                        // Pull-up enable is bit 0 of register 28 on the P5A and bit 6 of register
                        // 0x20 on the P5, matching the io_pue fields in LoadP5Registers.
                        // pueRegister is kept for BurnPart.
                        this.SetBit(ref regVal0, pueBit);
                        this.WriteRegister(this.pueRegister, regVal0);

                        // In register 0x11, bit 0 enables driver 1. The drive mask (0b110 on the
                        // P5A, 0b1110 on the P5, the same values as the class constants) is fully
                        // set only for a fast CMOS part, which UpdateVariant then reads as
                        // p5dsFast; a cleared mask reads as p5dsSlow.
                        if (!this.ReadRegister(0x11, ref regVal0))
                            return false;
                        // Set chip as output enabled
                        this.SetBit(ref regVal0, 0);
                        // Reset drive strength
                        regVal0 &= (byte)~driveStrengthMask;

                        // Set if full Fmax
                        if ((this.P5P6DriveStrength == P5P6DriveStrengthEnum.p5dsFast && this.ioStandard == IOStandard.CMOS))
                            regVal0 |= driveStrengthMask;

                        this.WriteRegister(0x11, regVal0);
                    }
                }
                
                // Write values to nf and n31 registers
                byte freqBaseReg = this.GetFreqBaseReg();
                // The frequency values go to bank 0 at GetFreqBaseReg. Example on the P5A at 100
                // MHz: nf 196 607 (0x2FFFF) gives 0xFF and 0xFF, then (18 << 2) | 2 = 0x4A, then
                // nc 6. The P5LP writes only n31's low six bits as the third byte.
                this.WriteRegister(freqBaseReg, (byte)(nf));
                this.WriteRegister((byte)(freqBaseReg + 1), (byte)(nf >> 8));
                
                if (this.isP5LP)
                    this.WriteRegister((byte)(freqBaseReg + 2), (byte)(n31 & 0x3F));
                else if (isP5A)
                {
                    this.WriteRegister((byte)(freqBaseReg + 2), (byte)((n31 << 2) | ((nf >> 16) & 0b00000011)));
                }
                else
                {
                    this.WriteRegister((byte)(freqBaseReg + 2), (byte)((n31 << 1) | ((nf >> 16) & 0b00000001)));
                }

                // Write value to nc register
                this.WriteRegister((byte)(freqBaseReg + 3), (byte)nc);    
            }  

            this.errorCode = OscillatorErrorCode.NoError;
            return true;
        }

        /// <summary>
        /// Burns one die: sets bit 3 of the tuning-control register, switches on the programming
        /// supply, waits 100 ms, replays every shadow register including all banks, then leaves
        /// tuning mode. The supply is switched off in finally, even when a write fails, and bit 3
        /// is cleared only after that. Returns false if the die does not respond to SwitchDie.
        /// </summary>
        private bool BurnClockWorksRegisters(byte die, byte[] registers)
        {
            if (!this.SwitchDie(die))
                return false;

            // Enable tuning mode
            byte tuningCtrlRegAddr = 0x00;
            if (isP5LP)
                tuningCtrlRegAddr = 0x25;

            byte baseRegVal = 0;
            if (!this.ReadRegister(tuningCtrlRegAddr, ref baseRegVal))
                return false;

            this.SetBit(ref baseRegVal, 3);
            if (!this.WriteRegister(tuningCtrlRegAddr, baseRegVal))
                return false;
            
            if(!this.device.TurnOnVprog())
                return false;

            Thread.Sleep(100);  // Wait 100 ms for Vprog to stabilize
            try
            {
                // Flash layout registers
                if (!this.RestoreP5Registers(registers, true))
                    return false;

                // Exit tuning mode
                if (!this.ReadRegister(0x00, ref baseRegVal))
                    return false;
            }
            finally
            {
                this.device.TurnOffVProg();
            }

            this.ClearBit(ref baseRegVal, 3);
            if (!this.WriteRegister(0x00, baseRegVal))
                return false;
            
            this.errorCode = OscillatorErrorCode.NoError;
            return true;
        }
        
        /// <summary>
        /// Burn-permanent current configuration
        /// </summary>
        public override bool BurnPart()
        {
            // Uses the same socket rule as SetFrequency.
            if (this.socketCode != 0x00 && 
                this.socketCode != 0x02 && 
                this.socketCode != 0x03 && 
                this.socketCode != 0x04 && 
                this.socketCode != 0x05 && 
                this.socketCode != 0x06 &&
                this.socketCode != 0x07)
            {
                // Unsupported socket
                this.errorCode = OscillatorErrorCode.WrongSocket;
                return false;
            }

            if (!this.SetOscillatorFamily())
                return false;

            // Clockworks parts burn die 1 and, for DSC400 only, die 2, and only if die 1
            // succeeded. variant is reset to Unknown whatever the outcome.
            if (MosflexClockWorks)
            {
                // A die that fails ends the burn with false.
                bool burned = BurnClockWorksRegisters(1, this.die1Registers);
                if (burned && this.variant == Variant.DSC400)
                    burned = BurnClockWorksRegisters(2, this.die2Registers);

                // Reset variant to force to re-indentify
                this.variant = Variant.Unknown;
                return burned;
            }
            
            // Reset variant to force to re-indentify
            this.variant = Variant.Unknown;

            // Save programmed Mosflex state
            byte freqBaseAddr = this.GetFreqBaseReg();
            // Bank 0's frequency registers (4 bytes from the base, 5 on the P5LP) are read before
            // the programming supply goes on. They are written again inside the programming window
            // below.
            byte numRegs = (byte)(this.isP5LP ? 5 : 4);
            byte[] freqRegs = new byte[numRegs];
            for (byte i = 0; i < numRegs; ++i)
                if (!this.ReadRegister((byte)(freqBaseAddr + i), ref freqRegs[i]))
                    return false;
            byte reg11Val = 0xFF, reg20Val = 0xFF, reg1AVal = 0XFF, driveCtrl = 0xFF, pueSel = 0xFF;
            // For parts with the mosflex flag, the enable/drive register (0x00 on the P5LP, 0x10
            // otherwise), output format 0x1A (P5 only), register 0x11 and the pull-up register
            // chosen by SetFrequency are captured for the same rewrite.
            if (this.Mosflex)
            {
                if (this.isP5LP)
                {
                    if (!this.ReadRegister(0x00, ref driveCtrl))
                        return false;
                }
                else
                {
                    if (!this.ReadRegister(0x10, ref driveCtrl))
                        return false;
                    if (!this.isP5A)
                    {
                        if (!this.ReadRegister(0x1A, ref reg1AVal))
                            return false;
                    }
                    if (!this.ReadRegister(0x11, ref reg11Val))
                        return false;
                }
                if (!this.ReadRegister(this.pueRegister, ref pueSel))
                    return false;
            }
            // progToPart overrides are applied on top of fresh reads of 0x10, 0x11, 0x1A and 0x20.
            // Example with P5VariantList's first entry (1, 0, 0b00, 0b11, 1, 0): 0x20 bit 6 is set
            // and bit 7 cleared, 0x11 bits 1 to 3 become 011, 0x1A low bits become 00, and 0x10
            // bit 7 is set with bit 6 clear. UpdateVariant reads this back as positive, standby,
            // CMOS and fast, which is variant 1 (DSC1101).
            if (this.progToPart != null)
            {
                if (!this.ReadRegister(0x10, ref driveCtrl) ||
                    !this.ReadRegister(0x11, ref reg11Val) ||
                    !this.ReadRegister(0x1A, ref reg1AVal) ||
                    !this.ReadRegister(0x20, ref reg20Val))
                {
                    return false;
                }
                reg20Val = (byte)((reg20Val & 0b00111111) | 
                                    ((this.progToPart.io_pde0 & 0b00000001) << 7) | 
                                    ((this.progToPart.io_pue0 & 0b00000001) << 6));
                reg11Val = (byte)((reg11Val & 0b11110001) | ((this.progToPart.drvr1_dl & 0b00000111) << 1));
                reg1AVal = (byte)((reg1AVal & 0b11111100) | (this.progToPart.drvr1_of & 0b00000011));
                driveCtrl = (byte)((driveCtrl & 0b00111111) | 
                                    ((this.progToPart.en_polarity & 0b00000001) << 7) | 
                                    ((this.progToPart.en_tristate & 0b00000001) << 6));
            }

            // Disable crystal osc on P5A/P5LP to prevent engaging the watchdog timer
            byte regVal = 0xFF;
            // On the P5A, bit 0 of register 0x16 (the progdone field in LoadP5Registers) is set
            // here and written inside the programming window. On the P5LP, bit 5 of driveCtrl is
            // set and bit 5 of 0x1A is cleared at once.
            if (this.isP5A)
            {
                if (!this.ReadRegister(0x16, ref regVal))
                    return false;
                this.SetBit(ref regVal, 0);
            }
            else if (this.isP5LP)
            {
                this.SetBit(ref driveCtrl, 5);
                byte topLevelByte = 0xFF;
                if (!this.ReadRegister(0x1A, ref topLevelByte))
                    return false;
                this.ClearBit(ref topLevelByte, 5);

                if (!this.WriteRegister(0x1A, topLevelByte))
                    return false;
            }
            // Tuning control is register 0x19 on the P5LP and 0x00 otherwise. Bit 3 is set before
            // the supply goes on and cleared after it is off.
            byte tuningCtrlRegAddr = (byte)(this.isP5LP ? 0x19 : 0x00);
            byte baseRegVal = 0;

            if (!this.ReadRegister(tuningCtrlRegAddr, ref baseRegVal))
                return false;
            this.SetBit(ref baseRegVal, 3);
            if (!this.WriteRegister(tuningCtrlRegAddr, baseRegVal))
                return false;
            
            if(!this.device.TurnOnVprog())
                return false;

            Thread.Sleep(100);  // Wait 100 ms for Vprog to stabilize
            try
            {

                // Flash frequency control bits
                for (byte i = 0; i < numRegs; ++i)
                    if (!this.WriteRegister((byte)(freqBaseAddr + i), freqRegs[i]))
                        return false;

                // For a P5LP with the mosflex flag, bit 6 of the pull-up register is set if it is
                // clear, and driveCtrl then goes to register 0x00. Other families rewrite 0x10,
                // 0x1A (P5 only), 0x11 and the pull-up register from the captured values.
                if (this.Mosflex)
                {
                    if (this.isP5LP)
                    {
                        // Output Drive Strength Control
                        byte driveStrengthCtrlBitSelectMask = 0b01000000;
                        if ((pueSel & driveStrengthCtrlBitSelectMask) == 0)
                        {
                            this.SetBit(ref pueSel, 6);
                            if (!this.WriteRegister(this.pueRegister, pueSel))
                                return false;
                        }
                        this.SetBit(ref driveCtrl, 5);

                        // Input Pin Polarity Control               
                        if (!this.WriteRegister(0x00, driveCtrl))
                            return false;
                    }
                    else
                    {
                        if (!this.WriteRegister(0x10, driveCtrl))
                            return false;
                        if (!this.isP5A)
                        {
                            if (!this.WriteRegister(0x1A, reg1AVal))
                                return false;
                        }
                        if (!this.WriteRegister(0x11, reg11Val))
                            return false;
                        if (!this.WriteRegister(this.pueRegister, pueSel))
                            return false;
                    }
                }
                // progToPart values are written after the mosflex values, so they win for
                // registers 0x10, 0x11 and 0x1A.
                if (this.progToPart != null)
                {
                    if (!this.WriteRegister(0x10, driveCtrl) ||
                        !this.WriteRegister(0x11, reg11Val) ||
                        !this.WriteRegister(0x1A, reg1AVal) ||
                        !this.WriteRegister(0x20, reg20Val))
                    {
                        return false;
                    }
                }


                // Write the crystal oscillator setting
                if (this.isP5A)
                {
                    if (!this.WriteRegister(0x16, regVal))
                        return false;
                }

                // The tuning register is read back inside the window to get its current byte,
                // whose bit 3 is cleared after the supply is off.
                if (!this.ReadRegister(tuningCtrlRegAddr, ref baseRegVal))
                    return false;
            }
            finally
            {
                this.device.TurnOffVProg();
            }

            this.ClearBit(ref baseRegVal, 3);
            if (!this.WriteRegister(tuningCtrlRegAddr, baseRegVal))
                return false;

            this.errorCode = OscillatorErrorCode.NoError;
            return true;
        }

        /// <summary>
        /// Display channel part number
        /// </summary>
        public override string ToString()
        {
            // Identifies the part first, then fills nine format arguments for a family-specific
            // resource pattern. Arguments 0-1 hold the package by socket code, 2-3 the output
            // type, and 4-5 the enable behaviour or the 2xxx variant number. Argument 6 holds the
            // stability, 7 the frequency or programmable text, and 8 the temperature range.
            // partDatasheetUrl is set as a side effect.
            object[] args = new object[9];

            this.UpdateVariant();

            switch (socketCode)
            {
                case (0x04): // 4 lead, 7.0 mm x 5.0 mm
                    {
                        if (isP5A)
                            args[0] = Calritor.TimeFlash.Branding.Properties.Resources.PrdPartPackageP5A7050Short;
                        else
                            args[0] = Calritor.TimeFlash.Branding.Properties.Resources.PrdPartPackage7050Short;
                        args[1] = Calritor.TimeFlash.Branding.Properties.Resources.PrdPartPackage7050;
                    }
                    break;

                case (0x05): // 4 lead, 5.0 mm x 3.2 mm
                    {
                        args[0] = Calritor.TimeFlash.Branding.Properties.Resources.PrdPartPackage5032Short;
                        args[1] = Calritor.TimeFlash.Branding.Properties.Resources.PrdPartPackage5032;
                     }
                    break;

                case (0x06): // 4 lead, 3.2 mm x 2.5 mm
                    {
                        args[0] = Calritor.TimeFlash.Branding.Properties.Resources.PrdPartPackage3225Short;
                        args[1] = Calritor.TimeFlash.Branding.Properties.Resources.PrdPartPackage3225;
                    }
                    break;

                case (0x02): // 4 lead, 2.5 mm x 2.0 mm
                    {
                        if (isP5LP)
                            args[0] = Calritor.TimeFlash.Branding.Properties.Resources.PrdPartPackageP5LP2520Short;
                        else
                            args[0] = Calritor.TimeFlash.Branding.Properties.Resources.PrdPartPackage2520Short;
                        args[1] = Calritor.TimeFlash.Branding.Properties.Resources.PrdPartPackage2520;
                    }
                    break;

                case (0x00): // 6 lead, 6.2 mm x 1.6 mm
                    {
                        args[0] = Calritor.TimeFlash.Branding.Properties.Resources.PrdPartPackage62016Short;
                        args[1] = Calritor.TimeFlash.Branding.Properties.Resources.PrdPartPackage62016;
                    }
                    break;

                case (0x03): // 14 lead, big box 
                    {
                        args[0] = Calritor.TimeFlash.Branding.Properties.Resources.PrdPartPackage14PinShort;
                        args[1] = Calritor.TimeFlash.Branding.Properties.Resources.PrdPartPackage14Pin;
                    }
                    break;
                case (0x07): // 20 lead, P5 Clockworks
                    {
                        args[0] = Calritor.TimeFlash.Branding.Properties.Resources.PrdPartPackage20PinShort;
                        args[1] = Calritor.TimeFlash.Branding.Properties.Resources.PrdPartPackage20Pin;
                    }
                    break;
                default:
                    {
                        args[0] = Calritor.TimeFlash.Branding.Properties.Resources.PrdPartFeatureUnknownShort;
                        args[1] = Calritor.TimeFlash.Branding.Properties.Resources.PrdPartFeatureUnknown;
                    }
                    break;
            }

            // Reset on every call. An unknown output or enable setting stores the unknown-part
            // URL, and the empty checks at the end keep that URL instead of the family URL.
            this.partDatasheetUrl = "";

            switch (ioStandard)
            {
                case IOStandard.CMOS:
                    // P5LP slow drive is checked before the generic slow test, and P5 or P5A parts
                    // that are not slow fall through to the plain CMOS text.
                    if (this.isP5LP && this.P5P6DriveStrength == P5P6DriveStrengthEnum.p5LPdsSlow)
                        args[2] = Calritor.TimeFlash.Branding.Properties.Resources.PrdPartCMOSP5LPSlowShort;
                    else if (this.P5P6DriveStrength == P5P6DriveStrengthEnum.p5dsSlow)
                        args[2] = Calritor.TimeFlash.Branding.Properties.Resources.PrdPartCMOSSlowShort;
                    else if (this.isP5LP && this.P5P6DriveStrength == P5P6DriveStrengthEnum.p5dsMedium)
                        args[2] = Calritor.TimeFlash.Branding.Properties.Resources.PrdPartCMOSP5LPMediumShort;
                    else if (this.isP5LP && this.P5P6DriveStrength == P5P6DriveStrengthEnum.p5dsFast)
                        args[2] = Calritor.TimeFlash.Branding.Properties.Resources.PrdPartCMOSP5LPFastShort;
                    else
                        args[2] = Calritor.TimeFlash.Branding.Properties.Resources.PrdPartCMOSShort;
                    args[3] = Calritor.TimeFlash.Branding.Properties.Resources.PrdPartCMOS;
                    break;

                case IOStandard.LVDS:
                    args[2] = Calritor.TimeFlash.Branding.Properties.Resources.PrdPartLVDSShort;
                    args[3] = Calritor.TimeFlash.Branding.Properties.Resources.PrdPartLVDS;
                    break;

                case IOStandard.LVPECL:
                    args[2] = Calritor.TimeFlash.Branding.Properties.Resources.PrdPartLVPECLShort;
                    args[3] = Calritor.TimeFlash.Branding.Properties.Resources.PrdPartLVPECL;
                    break;

                case IOStandard.HCSL:
                    args[2] = Calritor.TimeFlash.Branding.Properties.Resources.PrdPartHCSLShort;
                    args[3] = Calritor.TimeFlash.Branding.Properties.Resources.PrdPartHCSL;
                    break;

                default:
                    args[2] = Calritor.TimeFlash.Branding.Properties.Resources.PrdPartFeatureUnknownShort;
                    args[3] = Calritor.TimeFlash.Branding.Properties.Resources.PrdPartFeatureUnknown;
                    this.partDatasheetUrl = Calritor.TimeFlash.Branding.Properties.Resources.PrdPartUrlUnknown;
                    break;
            }

            // Parts with the mosflex flag replace the output text with differential or CMOS
            // wording, and show either the 2xxx variant number or the programmable-part text.
            if (this.Mosflex)
            {
                if (this.IsDiffOutput)
                {
                    args[2] = Calritor.TimeFlash.Branding.Properties.Resources.PrdPartDiffShort;
                    args[3] = Calritor.TimeFlash.Branding.Properties.Resources.PrdPartDiff;
                }
                else
                {
                    if (this.isP5LP)
                        args[2] = Calritor.TimeFlash.Branding.Properties.Resources.PrdPartP5MosflexShort;
                    else
                        args[2] = Calritor.TimeFlash.Branding.Properties.Resources.PrdPartCMOSShort;
                    args[3] = Calritor.TimeFlash.Branding.Properties.Resources.PrdPartCMOS;
                }

                if ((this.variant >= P5.Variant.DSC2000) && (this.variant <= P5.Variant.DSC2311))
                {
                    // The numeric enum value is printed as the suffix; for example, DSC2233 prints
                    // "2233".
                    args[4] = (((Int32)this.variant).ToString());
                    args[5] = String.Empty;
                }
                else
                {
                    args[4] = Calritor.TimeFlash.Branding.Properties.Resources.PrdPartP5MosflexShort;
                    args[5] = Calritor.TimeFlash.Branding.Properties.Resources.PrdPartP5Mosflex;
                }
            }
            else if ((this.variant >= P5.Variant.DSC2000) && (this.variant <= P5.Variant.DSC2311))
            {
                args[4] = (((Int32)this.variant).ToString());
                args[5] = String.Empty;
            }
            else if (this.enPolarity == ENPolarity.Positive && this.enBehavior == ENBehavior.Tristate)
            {
                args[4] = Calritor.TimeFlash.Branding.Properties.Resources.PrdPartEnableDisableShort;
                args[5] = Calritor.TimeFlash.Branding.Properties.Resources.PrdPartEnableDisable;
            }
            else if (this.enPolarity == ENPolarity.Negative && this.enBehavior == ENBehavior.Tristate)
            {
                args[4] = Calritor.TimeFlash.Branding.Properties.Resources.PrdPartDisableEnableShort;
                args[5] = Calritor.TimeFlash.Branding.Properties.Resources.PrdPartDisableEnable;
            }
            else if (this.enPolarity == ENPolarity.Positive && this.enBehavior == ENBehavior.Standby)
            {
                args[4] = Calritor.TimeFlash.Branding.Properties.Resources.PrdPartEnableStandbyShort;
                args[5] = Calritor.TimeFlash.Branding.Properties.Resources.PrdPartEnableStandby;
            }
            else if (this.enPolarity == ENPolarity.Negative && this.enBehavior == ENBehavior.Standby)
            {
                args[4] = Calritor.TimeFlash.Branding.Properties.Resources.PrdPartStandbyEnableShort;
                args[5] = Calritor.TimeFlash.Branding.Properties.Resources.PrdPartStandbyEnable;
            }
            else
            {
                args[4] = Calritor.TimeFlash.Branding.Properties.Resources.PrdPartFeatureUnknownShort;
                args[5] = Calritor.TimeFlash.Branding.Properties.Resources.PrdPartFeatureUnknown;
                this.partDatasheetUrl = Calritor.TimeFlash.Branding.Properties.Resources.PrdPartUrlUnknown;
            }

           
            // For args[7], a frequency of 25 gives "-025.0000", and on the P5A and P5LP the '.'
            // becomes 'M' ("-025M0000"). Only variants up to DSC1135 get a frequency, so Unknown
            // (50) and the 2xxx and 400 variants print nothing.
            if (this.Mosflex)
                args[7] = Calritor.TimeFlash.Branding.Properties.Resources.PrdPartProgrammable;
            else if (this.variant <= P5.Variant.DSC1135)
            {
                args[7] = String.Format("-{0:000.0000}", ProgramFrequency);
                if (isP5A || this.isP5LP)
                    args[7] = args[7].ToString().Replace('.', 'M');
            }
            else
                args[7] = string.Empty;

            // Tolerances not listed fall back to the 10 ppm text.
            switch (this.Tolerance)
            {
                case ToleranceEnum.t10PPM:
                    args[6] = Calritor.TimeFlash.Branding.Properties.Resources.PrdPartNumber10Ppm;
                    break;

                case ToleranceEnum.t20PPM:
                    args[6] = Calritor.TimeFlash.Branding.Properties.Resources.PrdPartNumber20Ppm;
                    break;

                case ToleranceEnum.t25PPM:
                    args[6] = Calritor.TimeFlash.Branding.Properties.Resources.PrdPartNumber25Ppm;
                    break;

                case ToleranceEnum.t50PPM:
                    args[6] = Calritor.TimeFlash.Branding.Properties.Resources.PrdPartNumber50Ppm;
                    break;

                default:
                    args[6] = Calritor.TimeFlash.Branding.Properties.Resources.PrdPartNumber10Ppm;
                    break;
            }


            // A temperature range not listed leaves args[8] null, which String.Format prints as an
            // empty string.
            switch(this.TempRange)
            {
                case TempRangeEnum.trAutomotive:
                    if (this.p5Type != P5.P5Type.P5)
                        args[8] = Calritor.TimeFlash.Branding.Properties.Resources.PrdPartAutomotiveTempRangeShort;
                    else
                        args[8] = Calritor.TimeFlash.Branding.Properties.Resources.PrdPartP5AutomotiveTempRangeShort;
                    break;
                case TempRangeEnum.trExtCommercial:
                    args[8] = Calritor.TimeFlash.Branding.Properties.Resources.PrdPartExtCommercialTempRangeShort;
                    break;
                case TempRangeEnum.trExtIndustrial:
                    args[8] = Calritor.TimeFlash.Branding.Properties.Resources.PrdPartExtIndustrialTempRangeShort;
                    break;
                case TempRangeEnum.trIndustrial:
                    args[8] = Calritor.TimeFlash.Branding.Properties.Resources.PrdPartIndustrialTempRangeShort;
                    break;
            }


            if (this.isP5LP)
            {
                if (this.partDatasheetUrl.Length == 0)
                    this.partDatasheetUrl = String.Format(Calritor.TimeFlash.Branding.Properties.Resources.PrdPartP5LPUrl, args);
                return String.Format(Calritor.TimeFlash.Branding.Properties.Resources.PrdPartNumberP5LPFormat, args);
            }
            else if (isP5A)
            {
                if (this.partDatasheetUrl.Length == 0)
                    this.partDatasheetUrl = String.Format(Calritor.TimeFlash.Branding.Properties.Resources.PrdPartP5AUrl, args);
                return String.Format(Calritor.TimeFlash.Branding.Properties.Resources.PrdPartNumberP5AFormat, args);
            }
            else
            {
                string datasheetUrl, partNumberFmt;

                // The P5 patterns are chosen in this order: the older unprogrammed part, then
                // DSC2000, then the other 2xxx variants, then DSC400 (differential or CMOS
                // pattern), then the ordinary P5 pattern.
                if (isOldTfPartUnprogrammed)
                {
                    datasheetUrl = String.Format(Calritor.TimeFlash.Branding.Properties.Resources.PrdPartOldP5Url, args);
                    partNumberFmt = String.Format(Calritor.TimeFlash.Branding.Properties.Resources.PrdPartNumberOldP5Format, args);
                }
                else if (this.variant == P5.Variant.DSC2000)
                {
                    partNumberFmt = String.Format(Calritor.TimeFlash.Branding.Properties.Resources.PrdPartNumberP52xxxFormat, args);
                    datasheetUrl = Calritor.TimeFlash.Branding.Properties.Resources.PrdPartP52000Url;
                }
                else if ((this.variant > P5.Variant.DSC2000) && (this.variant <= P5.Variant.DSC2311))
                {
                    partNumberFmt = String.Format(Calritor.TimeFlash.Branding.Properties.Resources.PrdPartNumberP52xxxFormat, args);
                    datasheetUrl = String.Format(Calritor.TimeFlash.Branding.Properties.Resources.PrdPartP52xxxUrl, args);
                }
                else if (this.variant == P5.Variant.DSC400)
                {
                    if (this.IsDiffOutput)
                        partNumberFmt = String.Format(Calritor.TimeFlash.Branding.Properties.Resources.PrdPartNumberP5400DiffFormat, args);
                    else
                        partNumberFmt = String.Format(Calritor.TimeFlash.Branding.Properties.Resources.PrdPartNumberP5400CmosFormat, args);
                    datasheetUrl = Calritor.TimeFlash.Branding.Properties.Resources.PrdPartP5400Url;
                }
                else
                {
                    datasheetUrl = String.Format(Calritor.TimeFlash.Branding.Properties.Resources.PrdPartP5Url, args);
                    partNumberFmt = String.Format(Calritor.TimeFlash.Branding.Properties.Resources.PrdPartNumberP5Format, args);
                }

                if (this.partDatasheetUrl.Length == 0)
                    this.partDatasheetUrl = datasheetUrl;

                return partNumberFmt;
            }
        }

        /// <summary>
        /// Family-specific class identifier
        /// </summary>
        public override byte OscFamily
        {
            get 
            {
                return this.isP5A ? DeviceOscFamilyCode.P5A : 
                                   (this.isP5LP ? DeviceOscFamilyCode.P5LP : DeviceOscFamilyCode.P5); 
            }
        }

        /// <summary>
        /// Family-specific part name
        /// </summary>
        public override string FamilyName
        {
            get
            {
                return "DSC81";
            }
        }
        
        /// <summary>
        /// Sets the I/O standard from the output standard before generating the part numbers.
        /// </summary>
        public override void BreakoutPartNumbers(
            List<ComboBoxItemPart> aItems, 
            string aBasePart,
            P5P6DriveStrengthEnum aP5P6DriveStrength,
            InputControlEnum aInputControl,
            OutputStandardEnum aOutputStandard, 
            string aRevision)
        {
            // ioStandard is set before the base call so that members reading it, such as
            // MaxFrequency and DriveStrengthStr, match the requested output. It stays changed
            // afterwards, and OutputStandardEnum values outside the four cases leave it unchanged.
            switch (aOutputStandard)
            {
                case OutputStandardEnum.osCMOS:
                    this.ioStandard = P5.IOStandard.CMOS;
                    break;
                case OutputStandardEnum.osLVPECL:
                    this.ioStandard = P5.IOStandard.LVPECL;
                    break;
                case OutputStandardEnum.osLVDS:
                    this.ioStandard = P5.IOStandard.LVDS;
                    break;
                case OutputStandardEnum.osHCSL:
                    this.ioStandard = P5.IOStandard.HCSL;
                    break;
            }

            base.BreakoutPartNumbers(aItems, aBasePart, aP5P6DriveStrength, aInputControl, aOutputStandard, aRevision);
        }

        /// <summary>
        /// Load valid part family combinations
        /// </summary>
        public void LoadPartFamily(List<ComboBoxItemPart> aItems, string aPackage, string aTempRange, string aStability, string aFamilyNumber, string aOutputNumber, string aMasterStability)
        {
            // Builds part numbers by concatenation. Example: family "DSC11" with output "2" gives
            // the unprogrammed CMOS part "DSC1101" and the differential part "DSC1100". Its list
            // entries are "DSC1121" CMOS, "DSC1122" LVPECL, "DSC1123" LVDS and "DSC1124" HCSL.
            // Output "0" selects icStandby and any other value icOutputEnable.
            string partNumber = aFamilyNumber + "01";
            string diffPartNumber = aFamilyNumber + "00";
            string basePart = aFamilyNumber + aOutputNumber;
            string revNum = "";
            InputControlEnum partInputControl = (aOutputNumber == "0") ? InputControlEnum.icStandby : InputControlEnum.icOutputEnable;

            // The temperature suffix is the last character of aTempRange ("EIL" gives "L"); an
            // empty aTempRange throws IndexOutOfRangeException.
            string tempSuffix = String.Concat(string.Empty, aTempRange[aTempRange.Length - 1]);
            if (this.isP5LP)
            {
                partNumber = aFamilyNumber + "00";
                revNum = "A";
            }
            
            // Each SetUnprogrammedPartData call sets the base part data used by the
            // BreakoutPartNumbers calls after it, so the differential entries below use their own
            // call.
            this.SetUnprogrammedPartData(aPackage, partNumber, aTempRange, aStability, tempSuffix, aMasterStability);
            // The P5LP lists five CMOS drive variants with suffixes 1 to 5, using part number
            // family + "00" and revision "A".
            if (this.isP5LP)
            {
                this.BreakoutPartNumbers(aItems, basePart + "1", P5P6DriveStrengthEnum.p5dsMedium, partInputControl, OutputStandardEnum.osCMOS, revNum);
                this.BreakoutPartNumbers(aItems, basePart + "2", P5P6DriveStrengthEnum.p5dsFast, partInputControl, OutputStandardEnum.osCMOS, revNum);
                this.BreakoutPartNumbers(aItems, basePart + "3", P5P6DriveStrengthEnum.p5LPdsSlow, partInputControl, OutputStandardEnum.osCMOS, revNum);
                this.BreakoutPartNumbers(aItems, basePart + "4", P5P6DriveStrengthEnum.p5LPdsFast18, partInputControl, OutputStandardEnum.osCMOS, revNum);
                this.BreakoutPartNumbers(aItems, basePart + "5", P5P6DriveStrengthEnum.p5LPdsSlow18, partInputControl, OutputStandardEnum.osCMOS, revNum);
            }
            else
            {
                this.BreakoutPartNumbers(aItems, basePart + "1", P5P6DriveStrengthEnum.p5dsFast, partInputControl, OutputStandardEnum.osCMOS, revNum);
                // The plain P5 (not the P5A) adds a second CMOS entry with the same suffix after
                // switching to fixed unprogrammed-part values.
                if (!this.isP5A)
                {
                    this.SetUnprogrammedPartData(aPackage, partNumber, "M", "12", "M", "2");
                    this.BreakoutPartNumbers(aItems, basePart + "1", P5P6DriveStrengthEnum.p5dsFast, partInputControl, OutputStandardEnum.osCMOS, revNum);
                }
            }
            
            if(!this.isP5LP)
            {
                this.SetUnprogrammedPartData(aPackage, diffPartNumber, aTempRange, aStability, tempSuffix, aMasterStability);
                this.BreakoutPartNumbers(aItems, basePart + "2", P5P6DriveStrengthEnum.p5dsFast, partInputControl, OutputStandardEnum.osLVPECL, revNum);
                this.BreakoutPartNumbers(aItems, basePart + "3", P5P6DriveStrengthEnum.p5dsFast, partInputControl, OutputStandardEnum.osLVDS, revNum);
                this.BreakoutPartNumbers(aItems, basePart + "4", P5P6DriveStrengthEnum.p5dsFast, partInputControl, OutputStandardEnum.osHCSL, revNum);
            }
        }

        /// <summary>
        /// Load list of part numbers with device characteristics
        /// </summary>
        /// <param name="aItems">Collection of PartNumberItems</param>
        /// <param name="aPackage">Valid package types to allow. If empty, no part numbers included.</param>
        public override void LoadPartNumbers(List<ComboBoxItemPart> aItems, string aPackage)
        {
            // An empty aPackage adds nothing. The family flags are rewritten as families are
            // listed and are not restored: afterwards isP5LP is true unless the package is "B" or
            // "C", in which case isP5A is true.
            if (aPackage.Length > 0)
            {
                this.isP5A = false;
                this.isP5LP = false;
                // Package "M" skips the DSC11 and DSC12 families, and "B" and "C" skip DSC15. "AN"
                // is listed as "N" for DSC12 and as "A" for DSC15, and "D" is listed as "J" for
                // DSC15.
                if (aPackage != "M")
                {
                    this.LoadPartFamily(aItems, aPackage, "EIL", "1235", "DSC11", "0", "35");
                    this.LoadPartFamily(aItems, aPackage, "EIL", "1235", "DSC11", "2", "35");
                    this.isP5A = true;
                    string pkg = aPackage;
                    if (aPackage == "AN")
                        pkg = "N";
                    this.LoadPartFamily(aItems, pkg, "EIL", "123", "DSC12", "0", "3");
                    this.LoadPartFamily(aItems, pkg, "EIL", "123", "DSC12", "2", "3");
                    this.LoadPartFamily(aItems, pkg, "A", "123", "DSC12", "0", "3");
                    this.LoadPartFamily(aItems, pkg, "A", "123", "DSC12", "2", "3");
                }
                if (aPackage != "B" && aPackage != "C")
                {
                    this.isP5A = false;
                    this.isP5LP = true;
                    string pkg = aPackage;
                    if (aPackage == "AN")
                        pkg = "A";
                    if (aPackage == "D")
                        pkg = "J";  
                    this.LoadPartFamily(aItems, pkg, "EIL", "123", "DSC15", "0", "3");
                    this.LoadPartFamily(aItems, pkg, "EIL", "123", "DSC15", "2", "3");
                    this.LoadPartFamily(aItems, pkg, "A", "123", "DSC15", "0", "3");
                    this.LoadPartFamily(aItems, pkg, "A", "123", "DSC15", "2", "3");
                }
            }
        }

        /// <summary>
        /// Uses the same scale as the 3300 that SetFrequency passes to TurnOnVdd.
        /// </summary>
        public override uint MaxVoltage
        {
            get
            {
                return 3600;
            }

        }

        public override uint MinVoltage
        {
            get
            {
                return 2200;
            }
        }

        /// <summary>
        /// 39 by default and 10 on the P5LP, doubled for the two-die DSC400 (78 on a P5).
        /// </summary>
        public override uint MaxCurrent
        {
            get
            {
                uint current = 39;
                if (this.isP5LP)
                    current = 10;
                if (this.variant == Variant.DSC400)
                    current *= 2;
                return current;
            }
        }

        /// <summary>
        /// 14 by default and 3 on the P5LP, doubled for DSC400 (28 on a P5).
        /// </summary>
        public override uint MinCurrent
        {
            get
            {
                uint current = 14;
                if (this.isP5LP)
                    current = 3;
                if (this.variant == Variant.DSC400)
                    current *= 2;
                return current;
            }
        }

        /// <summary>
        /// In MHz; SetFrequency multiplies by 1e6. Only the P5A differs, at 2.5.
        /// </summary>
        public override double MinFrequency
        {
            get
            {
                if (this.isP5A)
                    return 2.5;
                else if (this.isP5LP)
                    return 2.3;
                else
                    return 2.3;
            }
        }

        public override double MaxFrequency
        {
            get
            {
                // Depends on ioStandard, so it is only meaningful after UpdateVariant or
                // BreakoutPartNumbers. CMOS and Unknown both give 170 MHz.
                switch (this.ioStandard)
                {
                    case P5.IOStandard.LVDS:
                    case P5.IOStandard.LVPECL:
                    case P5.IOStandard.HCSL:
                        if (this.isP5A)
                            return 450;
                        else
                            return 460;
                     default:
                        return 170;
                }
            }
        }

        /// <summary>
        /// Compute P5 "bad bands", the frequency ranges to avoid.
        /// </summary>
        /// <returns>Array of subbands to avoid</returns>
        public double[,] CalculateBadBands()
        {
            // Returns null when any register read fails. It also returns null, and sets
            // NoResponse, when the block 118 to 123 reads all zero; that is 0x76 to 0x7B, the same
            // block SetFrequency checks on the P5.
            double[,] bands = new double[27, 2];
            byte regVal = 0;
            byte fullMask = 0;

            for (byte i = 118; i < (118 + 6); i++)
            {
                if (!this.ReadRegister(i, ref regVal))
                    return null;
                fullMask |= regVal;
            }
            if (fullMask == 0)
            {
                this.errorCode = OscillatorErrorCode.NoResponse;
                return null;
            }

            // k0 and k1 are 24-bit big-endian values built from registers 110, 109, 108 and from
            // 115, 114, 113, highest address first. Example: 0x01, 0x02, 0x03 read in that order
            // give 0x010203.
            Int64 k0 = 0;
            for (byte i = 110; i >= 110 - 2; i--)
            {
                if (!this.ReadRegister(i, ref regVal))
                    return null;
                k0 = k0 << 8 | regVal;
            }
            Int64 k1 = 0;
            for (byte i = 115; i >= 115 - 2; i--)
            {
                if (!this.ReadRegister(i, ref regVal))
                    return null;
                k1 = k1 << 8 | regVal;
            }
        
            double fmin = kptToFreq(k0);
            double fmax = kptToFreq(k1);

            // For each multiple n from 1 to 27, x is 0.2 / n up to n = 10 and 0.002 * n after
            // that. The band pair is n * (fmax - x) and n * (2 * fmin - fmax + x). Example: fmin
            // 16, fmax 17 and n = 2 give x = 0.1 and the pair 33.8, 30.2.
            for (short n = 1; n <= 27; n++)
            {
                double x = 1 <= n && n <= 10 ? 0.2 / n : 0.002 * n;
                bands[n - 1, 0] = n * (fmax - x);
                bands[n - 1, 1] = n * (fmax + 2 * (fmin - fmax) + x);
            }

            return bands;
        }

        /// <summary>
        /// Arguments are ordered as io_pue0, io_pde0, drvr1_of, drvr1_dl, en_polarity and
        /// en_tristate, the order of EnhancedProgrammedP5's constructor.
        /// </summary>
        public static EnhancedProgrammedP5[] P5VariantList = 
        {
            new EnhancedProgrammedP5(1, 0, 0b00, 0b11, 1, 0, Calritor.TimeFlash.Branding.Properties.Resources.PrdPartNumberP51101),
            new EnhancedProgrammedP5(0, 1, 0b00, 0b11, 0, 0, Calritor.TimeFlash.Branding.Properties.Resources.PrdPartNumberP51111),
            new EnhancedProgrammedP5(1, 0, 0b00, 0b11, 1, 1, Calritor.TimeFlash.Branding.Properties.Resources.PrdPartNumberP51121),
            new EnhancedProgrammedP5(0, 1, 0b00, 0b11, 0, 1, Calritor.TimeFlash.Branding.Properties.Resources.PrdPartNumberP51131),

            new EnhancedProgrammedP5(1, 0, 0b10, 0b00, 1, 0, Calritor.TimeFlash.Branding.Properties.Resources.PrdPartNumberP51102),
            new EnhancedProgrammedP5(0, 1, 0b10, 0b00, 0, 0, Calritor.TimeFlash.Branding.Properties.Resources.PrdPartNumberP51112),
            new EnhancedProgrammedP5(1, 0, 0b10, 0b00, 1, 1, Calritor.TimeFlash.Branding.Properties.Resources.PrdPartNumberP51122),
            new EnhancedProgrammedP5(0, 1, 0b10, 0b00, 0, 1, Calritor.TimeFlash.Branding.Properties.Resources.PrdPartNumberP51132),

            new EnhancedProgrammedP5(1, 0, 0b01, 0b00, 1, 0, Calritor.TimeFlash.Branding.Properties.Resources.PrdPartNumberP51103),
            new EnhancedProgrammedP5(0, 1, 0b01, 0b00, 0, 0, Calritor.TimeFlash.Branding.Properties.Resources.PrdPartNumberP51113),
            new EnhancedProgrammedP5(1, 0, 0b01, 0b00, 1, 1, Calritor.TimeFlash.Branding.Properties.Resources.PrdPartNumberP51123),
            new EnhancedProgrammedP5(0, 1, 0b01, 0b00, 0, 1, Calritor.TimeFlash.Branding.Properties.Resources.PrdPartNumberP51133),

            new EnhancedProgrammedP5(1, 0, 0b11, 0b00, 1, 0, Calritor.TimeFlash.Branding.Properties.Resources.PrdPartNumberP51104),
            new EnhancedProgrammedP5(0, 1, 0b11, 0b00, 0, 0, Calritor.TimeFlash.Branding.Properties.Resources.PrdPartNumberP51114),
            new EnhancedProgrammedP5(1, 0, 0b11, 0b00, 1, 1, Calritor.TimeFlash.Branding.Properties.Resources.PrdPartNumberP51124),
            new EnhancedProgrammedP5(0, 1, 0b11, 0b00, 0, 1, Calritor.TimeFlash.Branding.Properties.Resources.PrdPartNumberP51134),
        };
    }
}
