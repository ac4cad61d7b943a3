/*
 * Identifies and configures a P6 oscillator part by reading and writing single-byte registers,
 * each sent to the device as an address command followed by a data command. UpdateVariant runs
 * from the constructor when asked and only while variant is zero. It reads output, drive, divider,
 * pull-up and enable fields into inherited fields such as variant, clkOutput, outputDrive,
 * mDividerSelect and dividerReg, and calls DetermineDriver for Rev4 parts whose drive reads as
 * Unknown. LoadP6Registers walks a fixed list of named settings for one die, plus four frequency
 * banks that WriteKeyFreqValues builds from ClockWorksData. The register helpers set errorCode and
 * return false on failure, and the multi-step writers return at the first failure without undoing
 * earlier writes.
 */
using System.Threading;

namespace Calritor.TimeFlash.Hardware {
    #region Class P6
    public partial class P6 : Oscillator {
        /// <summary>
        /// Per-output divider selections for Rev4 parts; UpdateVariant puts one of them into
        /// mDividerSelect for kHz or mosflex parts, choosing by the detected output.
        /// </summary>
        private byte r4MosflexOut2Select;
        private byte r4MosflexCtl3Select;
        uint rtcDivider;

        #region P6 Constructor
        /// <summary>
        /// Delegates with fDoIdentify false, so no registers are read during construction.
        /// </summary>
        public P6(Device device, byte socketCode) : this(device, socketCode, false) {
        }

        /// <summary>
        /// When fDoIdentify is true, identification runs right after the base constructor, so the
        /// device must already answer register commands at this point.
        /// </summary>
        public P6(Device device, byte socketCode, bool fDoIdentify) : base(device, socketCode, 4) {
            if (fDoIdentify) {
                UpdateVariant();
            }
        }
        #endregion

        #region Private Functions
        /// <summary>
        /// Probes which output carries a clock. First it writes the values that UpdateVariant reads
        /// as OUT2 selected (0x0E into 0x0D, 0x38 into 0x10) and measures. If that misses the
        /// frequency window, it clears those registers, writes values UpdateVariant reads as CTL3
        /// active (0x0A bit 7, 0x0B low bits, 0x11) and measures again.
        /// </summary>
        private void DetermineDriver() {
            // Set before any write, so it holds even when a write below fails and the method
            // returns early.
            inputPU = InputPU.PullUp;
            // A failed write returns at once, leaving clkOutput, outputDrive and variant unchanged
            // and the part partly reconfigured.
            if (!WriteRegister(0x08, 0x86)) return;
            if (!WriteRegister(0x70, 0x2C)) return;
            if (!WriteRegister(0x71, 0x20)) return;
            if (!WriteRegister(0x08, 0x7B)) return;
            if (!WriteRegister(0x03, 0x04)) return;
            if (!WriteRegister(0x38, 0x19)) return;
            if (!WriteRegister(0x08, 0x86)) return;
            if (!WriteRegister(0x73, 0x40)) return;
            if (!WriteRegister(0x08, 0x7B)) return;
            if (!WriteRegister(0x0D, 0x0E)) return;
            if (!WriteRegister(0x10, 0x38)) return;
            // Example: a reading of 19,980,000 Hz falls in the window, but exactly 21,000,000 does
            // not, because the upper bound is exclusive.
            int f = InternalMeasureFrequency(0, 1);
            if (f >= 16000000 && f < 21000000) {   //20Mhz
                clkOutput = ClkOutput.OUT2;
                outputDrive = OutputDrive.Standard;    //HI10
                variant += 1;
                return;
            }
            if (!WriteRegister(0x0D, 0x00)) return;
            if (!WriteRegister(0x10, 0x00)) return;
            if (!WriteRegister(0x0A, 0x80)) return;
            if (!WriteRegister(0x0B, 0x1F)) return;
            if (!WriteRegister(0x11, 0x70)) return;
            // If this reading also misses the window, nothing is set, outputDrive stays as it was,
            // and the caller keeps the OUT2 divider selection.
            f = InternalMeasureFrequency(0, 1);
            if (f >= 16000000 && f < 21000000) {   //20Mhz
                clkOutput = ClkOutput.CTL3;
                outputDrive = OutputDrive.LowDrive;    //HI5
                variant += 3;
            }
        }

        /// <summary>
        /// Classifies the part from its registers in a fixed order, because later steps depend on
        /// earlier results. The die revision decides where kHz and CTL3 data live. The enabled
        /// output decides which divider and disable-state bits count. outputDrive decides the
        /// variant offset and whether a Rev4 part takes the mosflex path.
        /// </summary>
        private void UpdateVariant() {
            // Runs at most once per object; any non-zero variant, including one left by an earlier
            // call, skips identification.
            if (variant != 0) return;

            if (!WriteRegister(0x08, 0x7B)) return;
            mosflex = false;
            byte b = 0xFF, k = 0;
            byte disableState = 0;
            bool khz = false;
            // Called for its effect on isP6Programmed, which IsProgrammed reports; the return
            // value is not used here.
            IsP6Programmed();
            // Offsets below are added to this base. Example: a Rev4 Type_C part with high drive,
            // no input pull-up and standby enable ends at base + 2 + 40 + 10 + 100 = base + 152.
            variant = Variant.DSC6000;
            // ReadRegister leaves b untouched on failure, so a failed read keeps 0xFF, whose low
            // nibble 15 classifies the die as Rev4; only nibbles 0 to 2 mean Rev3.
            ReadRegister(0x7D, ref b);
            if ((b & 0x0F) < 3)
                dieRev = DieRevision.Rev3;
            else
                dieRev = DieRevision.Rev4;

            // Register 0x10 holds two 3-bit divider fields. r10 keeps the raw byte because
            // mDividerSelect is overwritten below. Example: r10 = 0x1A gives 2 for OUT1 (bits 0-2)
            // and 3 for OUT2 (bits 3-5).
            ReadRegister(0x10, ref mDividerSelect);
            byte r10 = mDividerSelect;
            // CTL3 is checked only on Rev4 and counts as active when bits 0-1 of 0x0B are nonzero
            // or bit 7 of 0x0A is set. Its divider then comes from bits 4-6 of 0x11 and its
            // disable state from bits 2-3 of 0x0B.
            if (dieRev == DieRevision.Rev4 && ReadRegister(0x0B, ref b)) {
                byte k2 = 0xFF;
                ReadRegister(0x0A, ref k2);
                if ((b & 0x03) != 0 || (k2 & 0x80) != 0) {
                    ReadRegister(0x11, ref mDividerSelect);
                    clkOutput = ClkOutput.CTL3;
                    disableState = (byte)((b & 0x0C) >> 2);
                    outputDrive = OutputDrive.LowDrive;
                    mDividerSelect = (byte)((mDividerSelect >> 4) & 0x07);
                }
            }
            // OUT1 is checked after CTL3, and OUT2 after OUT1. When several outputs read as
            // enabled, the last match decides clkOutput, drive, disable state and divider.
            if (ReadRegister(0x0C, ref b)) {
                if ((b & 0x1C) != 0) {
                    byte od = 0xFF;
                    ReadRegister(0x06, ref od);
                    clkOutput = ClkOutput.OUT1;
                    disableState = (byte)((b & 0x60) >> 5);
                    // Rev3 OUT1 always counts as low drive; on Rev4, bit 7 of 0x06 picks high over
                    // standard drive.
                    if (dieRev == DieRevision.Rev3) {
                        outputDrive = OutputDrive.LowDrive;
                    }
                    else if ((od & 0x80) != 0) {
                        outputDrive = OutputDrive.HighDrive;
                    }
                    else {
                        outputDrive = OutputDrive.Standard;
                    }
                    mDividerSelect = (byte)(r10 & 0x07);
                }
            }
            // OUT2 takes its drive from bit 7 of 0x0D itself rather than from 0x06, and its
            // divider from bits 3-5 of the saved 0x10 byte.
            if (ReadRegister(0x0D, ref b)) {
                if ((b & 0x0E) != 0) {
                    clkOutput = ClkOutput.OUT2;
                    disableState = (byte)((b & 0x30) >> 4);
                    if ((b & 0x80) != 0) {
                        outputDrive = OutputDrive.HighDrive;
                    }
                    else {
                        outputDrive = OutputDrive.Standard;
                    }
                    mDividerSelect = (byte)((r10 >> 3) & 0x07);
                }
            }
            // k first holds the low nibble of 0x27; only the Rev3 kHz test below uses it before k
            // is reused for 0x26.
            if (ReadRegister(0x27, ref b)) {
                k = (byte)(b & 0x0F);
            }
            // On Rev4 a divider field equal to r4KHzDividerSelect marks kHz output, and the actual
            // divider is then taken from the stored per-output selection.
            if (dieRev == DieRevision.Rev4) {
                khz = (mDividerSelect == r4KHzDividerSelect);
                if (khz) {
                    OutKHz = khz;
                    mDividerSelect = (clkOutput == ClkOutput.CTL3) ? r4MosflexCtl3Select : r4MosflexOut2Select;
                }
            }
            else {
                khz = k == 2;   //Mosflex device may have just had clockworks programmed
                                //so khz and mDivider have to be determined differently.
                if (khz) {
                    // Rev3 kHz divider: bits 4-5 of 0x0E give 1 to 3, and bit 7 of 0x11 adds 4.
                    // Example: 0x0E = 0x20 with bit 7 of 0x11 clear gives 2. A zero field keeps
                    // the divider read earlier.
                    if (ReadRegister(0x0E, ref b)) {
                        b >>= 4;
                        if ((b & 0x03) > 0) {
                            mDividerSelect = (byte)(b & 0x03);
                            ReadRegister(0x11, ref b);
                            if ((b & 0x80) == 0x80) {
                                mDividerSelect += 4;
                            }
                        }
                    }
                    // Rev3 kHz parts force disable state 0, which maps to no output pull-up below.
                    disableState = 0;
                }
            }
            // An Unknown drive adds nothing here; that same Unknown value is what sends a Rev4
            // part into the mosflex path further down.
            switch (outputDrive) {
                case OutputDrive.LowDrive: variant += 3; break;
                case OutputDrive.Standard: variant += 1; break;
                case OutputDrive.HighDrive: variant += 2; break;
            }
            // A disableState of 2 or 3 leaves outputPU unchanged.
            if (disableState == 0)
                outputPU = OutputPU.None;
            else if (disableState == 1)
                outputPU = OutputPU.PullUp;

            // Bits 3-4 of 0x06 choose the input pull-up. 00 means none and adds 40, 01 means
            // pull-up, and the other two patterns leave inputPU unchanged.
            if (ReadRegister(0x06, ref b)) {
                if ((b & 0x18) == 0) {
                    inputPU = InputPU.None;
                    variant += 40;
                }
                else if ((b & 0x18) == 0x08) {
                    inputPU = InputPU.PullUp;
                }
            }
            // The low two bits of 0x26 choose the enable behaviour: 3 means standby and adds 10,
            // and any other value means tristate. A Rev3 kHz part overrides both.
            if (ReadRegister(0x26, ref b)) {
                k = (byte)(b & 0x03);
            }
            // Rev3 kHz output is recorded through enBehavior, which OutKHz reads back, and it also
            // forces low drive.
            if (dieRev == DieRevision.Rev3 && khz) {
                enBehavior = ENBehavior.KHzOutput;
                outputDrive = OutputDrive.LowDrive;
                variant += 43;
            }
            else if (k != 0x03) {
                enBehavior = ENBehavior.Tristate;
            }
            else {
                enBehavior = ENBehavior.Standby;
                variant += 10;
            }
            if (dieRev == DieRevision.Rev4) {
                if (outputDrive == OutputDrive.Unknown)    //What's left of mosflex
                {
                    // The mosflex path resets variant to the base, discarding the offsets added
                    // above. It fixes the input and enable settings before the device type and
                    // DetermineDriver add their own offsets.
                    mosflex = true;
                    variant = Variant.DSC6000;
                    inputPU = InputPU.PullUp;
                    enBehavior = ENBehavior.Tristate;
                }
                // On Rev4, bits 2-3 of register 0x00 give the device type: 10 is Type_A, 01 is
                // Type_C, and 00 is Type_B. 11 marks a wrong part, resets variant and clears
                // mosflex, so DetermineDriver is skipped.
                if (ReadRegister(0x00, ref b)) {

                    if ((b & 0x0C) == 0x08) {
                        deviceType = DeviceType.Type_A;
                    }
                    else if ((b & 0x0C) == 0x04) {
                        deviceType = DeviceType.Type_C;
                        variant += 100;
                    }
                    else if ((b & 0x0C) == 0x00) {
                        deviceType = DeviceType.Type_B;
                        variant += 100;
                    }
                    else {
                        errorCode = OscillatorErrorCode.WrongP6Part;
                        deviceType = DeviceType.Unknown;
                        variant = Variant.Unknown;
                        mosflex = false;
                    }
                    // An OUT2 result from DetermineDriver keeps the OUT2 selection; only a
                    // low-drive result, which is its CTL3 outcome, switches to the CTL3 selection.
                    if (mosflex) {
                        mDividerSelect = r4MosflexOut2Select;
                        DetermineDriver();
                        if (outputDrive == OutputDrive.LowDrive) {
                            mDividerSelect = r4MosflexCtl3Select;
                        }
                    }
                }
            }
            else {
                // Rev3 reads the device type from bits 5-6 of 0x14 using the same three accepted
                // codes. For kHz parts it also fixes the clock output: OUT1 for Type_A and OUT2
                // for the others.
                if (ReadRegister(0x14, ref b)) {
                    if ((b & 0x60) == 0x20) {
                        deviceType = DeviceType.Type_A;
                        if (khz) {
                            clkOutput = ClkOutput.OUT1;
                        }
                    }
                    else if ((b & 0x60) == 0x40) {
                        deviceType = DeviceType.Type_C;
                        if (khz) {
                            clkOutput = ClkOutput.OUT2;
                        }
                        variant += 100;
                    }
                    else if ((b & 0x60) == 0x00) {
                        deviceType = DeviceType.Type_B;
                        if (khz) {
                            clkOutput = ClkOutput.OUT2;
                        }
                        variant += 100;
                    }
                    else {
                        errorCode = OscillatorErrorCode.WrongP6Part;
                        deviceType = DeviceType.Unknown;
                        variant = Variant.Unknown;
                    }
                }
            }

            // The clamp keeps dividerReg within 0x39 to 0x3D. For example, a selection of 0 or 7
            // becomes 1, giving 0x39, while 3 gives 0x3B.
            if (mDividerSelect < 1 || mDividerSelect > 5)
                mDividerSelect = 1;

            dividerReg = (byte)(0x38 + mDividerSelect);

            // Every identified P6 gets these two values, whatever was read.
            enPolarity = ENPolarity.Positive;
            ioStandard = IOStandard.CMOS;
        }

        /// <summary>
        /// Reports success only if the low five bits of 0x6D read back as 0x0E after the two
        /// writes. Unlike IsP6Programmed, it does not write 0x7B back to 0x08 afterwards.
        /// </summary>
        public bool EnableSDI() {
            if (!WriteRegister(0x08, 0x86)) return false;
            if (!WriteRegister(0x70, 0x04)) return false;
            byte d = 0xFF;
            return ReadRegister(0x6D, ref d) && ((d & 0x1F) == 0x0E);    //P5 and P6 initial value.
        }
        private bool IsCMOS() {
            return ioStandard == IOStandard.CMOS;
        }
        public override InputControlEnum InputControl {
            get { return inputControl; }
            set { inputControl = value; }
        }
        public override P5P6DriveStrengthEnum P5P6DriveStrength {
            get { return driveStrength; }
            set { driveStrength = value; }
        }
        /// <summary>
        /// LowDrive, Standard and HighDrive give 5, 10 and 15 pF; Unknown returns the word alone,
        /// and any other enum value yields only " pF".
        /// </summary>
        public override string DriveStrengthStr {
            get {
                string s = string.Empty;
                switch (outputDrive) {
                    case OutputDrive.LowDrive:
                        s = "5";
                        break;
                    case OutputDrive.Standard:
                        s = "10";
                        break;
                    case OutputDrive.HighDrive:
                        s = "15";
                        break;
                    case OutputDrive.Unknown:
                        return "Unknown";
                }
                return s + " pF";
            }
        }

        /// <summary>
        /// Any deviceType other than Type_A, including Unknown, starts from p6dt6101.
        /// </summary>
        public override P6DeviceTypeEnum P6DeviceType {
            get {
                // Low drive adds 2, so 6001 becomes 6003 and 6101 becomes 6103.
                P6DeviceTypeEnum p = (deviceType == DeviceType.Type_A) ? P6DeviceTypeEnum.p6dt6001 : P6DeviceTypeEnum.p6dt6101;
                if (outputDrive == OutputDrive.LowDrive) {
                    p += 2;
                }
                return p;
            }
            set {
            }
        }

        /// <summary>
        /// Always true here, so ProgramClockWorks depends only on ClockWorksData.
        /// </summary>
        public override bool MosflexClockWorks {
            get {
                return true;
            }
        }

        /// <summary>
        /// True only when ClockWorksData is non-null and has at least one entry; the null test
        /// comes first, so Count is never read on null.
        /// </summary>
        private bool ProgramClockWorks {
            get { return MosflexClockWorks && ClockWorksData != null && ClockWorksData.Count > 0; }
        }
        /// <summary>
        /// Checks the part's identity and then whether it holds programming. With 0x86 in 0x08, the
        /// low five bits of 0x6D must be 0x0E or 0x09. Otherwise 0x7B is written back and false is
        /// returned without updating isP6Programmed.
        /// </summary>
        private bool IsP6Programmed() {
            if (!WriteRegister(0x08, 0x86)) return false;
            byte d = 0xFF;
            if (!ReadRegister(0x6D, ref d) || (((d & 0x1F) != 0x0E) && ((d & 0x1F) != 0x09))) {
                WriteRegister(0x08, 0x7B);
                return false;
            }
            if (WriteRegister(0x08, 0x7B)) {
                byte d2 = 0;
                // Short-circuit evaluation: the part counts as programmed as soon as a read fails,
                // bit 0 of 0x00 is set, any of 0x2B to 0x2D is nonzero, or the low seven bits of
                // 0x2E are nonzero. These are the registers the fb1 bank in LoadP6Registers
                // writes.
                isP6Programmed = !ReadRegister(0x00, ref d2) || (d2 & 0x01) != 0 || !ReadRegister(0x2B, ref d2) || d2 != 0 || !ReadRegister(0x2C, ref d2) || d2 != 0 || !ReadRegister(0x2D, ref d2) || d2 != 0 || !ReadRegister(0x2E, ref d2) || (d2 & 0x7F) != 0;
            }
            else
                isP6Programmed = false;
            return isP6Programmed;
        }

        /// <summary>
        /// Returns the result cached by the last IsP6Programmed run rather than reading the part
        /// again.
        /// </summary>
        public override bool IsProgrammed {
            get { return isP6Programmed; }
        }
        public override int DefaultClockIndex {
            get {
                return 0;
            }
        }

        /// <summary>
        /// Scales frequencies by 1e3 for kHz output and by 1e6 otherwise.
        /// </summary>
        private double Multiplier {
            get { return OutKHz ? 1.0e+3 : 1.0e+6; }
        }
        /// <summary>
        /// On Rev3, kHz output follows from enBehavior and the setter has no effect. On Rev4 it is
        /// a stored flag, which UpdateVariant sets when the divider field matches the kHz
        /// selection.
        /// </summary>
        public override bool OutKHz {
            get {
                if (dieRev == DieRevision.Rev3)
                    return enBehavior == ENBehavior.KHzOutput;
                else
                    return p6r4OutKHz;
            }
            set {
                if (dieRev == DieRevision.Rev4) {
                    p6r4OutKHz = value;
                }
            }
        }

        uint RtcDivider {
            get { return rtcDivider; }
            set { rtcDivider = value; }
        }

        #region SDI Communication Functions

        // Writing data is accomplished by first writing the one-byte register address 
        // [ A6...A0 ], clocking the final low-order bit in and out before deasserting CS.
        // CS is then asserted for the next data byte; the 8 bits of this byte represent 
        // the register's data. 
        protected override bool WriteRegister(byte regAddr, byte regData) {
            // Only seven address bits are sent; for example, 0x85 goes out as 0x05.
            regAddr &= 0x7F;
            // The address and the data go out as two separate commands. If either fails, errorCode
            // records a communication failure and false is returned; a failed data command leaves
            // the address already sent.
            if (!device.WriteCommand(Device.Command.SDIRegAddress, new byte[] { regAddr })) {
                errorCode = OscillatorErrorCode.EPPCommunicationFailure;
                return false;
            }
            if (!device.WriteCommand(Device.Command.SDIRegData, new byte[] { regData })) {
                errorCode = OscillatorErrorCode.EPPCommunicationFailure;
                return false;
            }
            // Each successful write waits about one millisecond, so LoadP6Registers costs at least
            // that much per register written.
            Thread.Sleep(1);
            return true;
        }

        // Reading data is accomplished by first writing the one-byte register address 
        // [ A6...A0 ] and clocking the final low-order bit in and out before deasserting CS.
        // CS is then raised for the next data byte; the 8 bits of this byte represent 
        // the register's data. 
        protected override bool ReadRegister(byte regAddr, ref byte regData) {
            regAddr &= 0x7F;
            if (!device.WriteCommand(Device.Command.SDIRegAddress, new byte[] { regAddr })) {
                errorCode = OscillatorErrorCode.EPPCommunicationFailure;
                return false;
            }
            byte[] data = new byte[1];
            // regData is assigned only after both commands succeed, so on failure the caller's
            // initial value, such as 0xFF, stays in place.
            if (!device.ReadCommand(Device.Command.SDIRegData, data)) {
                errorCode = OscillatorErrorCode.EPPCommunicationFailure;
                return false;
            }
            regData = data[0];
            return true;
        }
        #endregion

        /// <summary>
        /// Builds the key die-bank_mN (die 1, bank fb2, regNum 3 gives 1-fb2_m3) and parses its
        /// value as a byte. A missing key, an empty string, or text that is not a number from 0 to
        /// 255 returns false; a failed parse sets regData to 0.
        /// </summary>
        private bool GetMxValue(byte die, string frequencyBank, int regNum, ref byte regData) {
            string keyString;
            keyString = string.Format("{0:D}-{1:G}_m{2:D}", die, frequencyBank, regNum);
            if (!ClockWorksData.ContainsKey(keyString))
                return false;
            string sVal = ClockWorksData[keyString];
            if (sVal == string.Empty)
                return false;
            if (!byte.TryParse(sVal, out regData))
                return false;
            return true;
        }
        /// <summary>
        /// Packs one frequency bank. The _fcw_n byte and the _fcw_f uint form a 26-bit field
        /// starting at bit position shift, spread over four consecutive registers from regAddr1.
        /// Bits below shift in the first register and bits from 2+shift up in the fourth are kept.
        /// The five _m bytes then go to regAddr2 onward.
        /// </summary>
        private bool WriteKeyFreqValues(byte die, string frequencyBank, byte regAddr1, byte shift, byte regAddr2) {
            int i;
            string keyString, valueString;
            byte mask = 0xFF;
            uint lintNxm;
            byte m, a, b, c, d;

            byte[] M = new byte[5] {
                0,0,0,0,0
            };
            // Every lookup and parse finishes before any register is written, so a missing or bad
            // key returns false with the part unchanged.
            keyString = string.Format("{0:D}-{1:G}_fcw_n", die, frequencyBank);
            if (!ClockWorksData.ContainsKey(keyString))
                return false;
            valueString = ClockWorksData[keyString];
            if (valueString == string.Empty)
                return false;
            if (!byte.TryParse(valueString, out m))
                return false;
            keyString = string.Format("{0:D}-{1:G}_fcw_f", die, frequencyBank);
            if (!ClockWorksData.ContainsKey(keyString))
                return false;
            valueString = ClockWorksData[keyString];
            if (valueString == string.Empty)
                return false;
            if (!uint.TryParse(valueString, out lintNxm))
                return false;

            for (i = 0; i < M.Length; i++) {
                if (!GetMxValue(die, frequencyBank, (i + 1), ref M[i]))
                    return false;
            }
            // The low five bits of n sit at the bottom with f above them. Example: n = 3 and f = 2
            // give (2 << 5) | 3 = 0x43.
            lintNxm = (uint)((m & 0x1F) | (lintNxm << 5));
            if (!ReadRegister(regAddr1, ref mask))
                return false;
            // Keeps the low shift bits of the first register: shift 2 gives 0xFF >> 6 = 0x03,
            // while shift 0 gives 0xFF >> 8 = 0 and keeps none.
            mask = (byte)(mask & ((byte)(0xFF >> (8 - shift))));
            lintNxm = (lintNxm << shift) | mask;
            if (!ReadRegister((byte)(regAddr1 + 3), ref mask))
                return false;
            // Keeps bits 2+shift and up of the fourth register: shift 2 gives (byte)(0xFF << 4) =
            // 0xF0, while shift 6 gives (byte)(0xFF << 8) = 0 and keeps none.
            mask = (byte)(mask & ((byte)(0xFF << (2 + shift))));
            lintNxm |= (uint)(mask << 24);
            a = (byte)lintNxm;
            b = (byte)(lintNxm >> 8);
            c = (byte)(lintNxm >> 16);
            d = (byte)(lintNxm >> 24);
            // Bytes go out least significant first. A failure part way through leaves the earlier
            // registers already written.
            if (!WriteRegister(regAddr1, a))
                return false;
            if (!WriteRegister((byte)(regAddr1 + 1), b))
                return false;
            if (!WriteRegister((byte)(regAddr1 + 2), c))
                return false;
            if (!WriteRegister((byte)(regAddr1 + 3), d))
                return false;

            for (i = 0; i < M.Length; i++) {
                if (!WriteRegister((byte)(regAddr2 + i), M[i]))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Writes one die's named settings in a fixed order and stops at the first false, leaving
        /// earlier writes in place. adc_offset, ctl1_drv_type, ctl1_ds, pll_rtc_clk_sel,
        /// rtc_clk_sel and rtc_div are written only on Rev3; out1_ds and gated_enb only on Rev4.
        /// </summary>
        private bool LoadP6Registers(byte die) {
            if (!WriteKeyByteValue(die, "adc_choppen", 0x24, 0x01, 5))
                return false;
            if (dieRev == DieRevision.Rev3 && !WriteKeyWordValue(die, "adc_offset", 0x29, 0xFFFF, 0))
                return false;
            if (!WriteKeyByteValue(die, "adc_clk_div", 0x69, 0x03, 6))
                return false;
            if (!WriteKeyByteValue(die, "ctl_int1_sel", 0x04, 0x03, 4))
                return false;
            if (!WriteKeyByteValue(die, "ctl_int1_val", 0x05, 0x01, 3))
                return false;
            if (!WriteKeyByteValue(die, "ctl_int2_sel", 0x04, 0x03, 6))
                return false;
            if (!WriteKeyByteValue(die, "ctl_int2_val", 0x05, 0x01, 4))
                return false;
            if (!WriteKeyByteValue(die, "ctl_int3_sel", 0x05, 0x03, 0))
                return false;
            if (!WriteKeyByteValue(die, "ctl_int3_val", 0x05, 0x01, 5))
                return false;
            if (!WriteKeyByteValue(die, "ctl1_al", 0x05, 0x01, 7))
                return false;
            if (!WriteKeyByteValue(die, "ctl1_disable_state", 0x06, 0x03, 3))
                return false;
            if (dieRev == DieRevision.Rev3) {
                if (!WriteKeyByteValue(die, "ctl1_drv_type", 0x06, 0x01, 5))
                    return false;
                if (!WriteKeyByteValue(die, "ctl1_ds", 0x06, 0x01, 7))
                    return false;
            }
            else if (dieRev == DieRevision.Rev4 && !WriteKeyByteValue(die, "out1_ds", 0x06, 0x01, 7))
                return false;
            if (!WriteKeyByteValue(die, "ctl1_en_sel", 0x06, 0x07, 0))
                return false;
            if (!WriteKeyByteValue(die, "ctl1_function", 0x09, 0x01, 0))
                return false;
            if (!WriteKeyByteValue(die, "ctl1_gpo_src_sel", 0x27, 0x0F, 0))
                return false;
            if (!WriteKeyByteValue(die, "ctl1_inversion", 0x06, 0x01, 6))
                return false;
            if (!WriteKeyByteValue(die, "ctl1_mode", 0x09, 0x03, 1))
                return false;
            if (!WriteKeyByteValue(die, "ctl1_pll_sel", 0x05, 0x01, 6))
                return false;
            if (!WriteKeyByteValue(die, "ctl2_al", 0x09, 0x01, 4))
                return false;
            if (!WriteKeyByteValue(die, "ctl2_disable_state", 0x0A, 0x03, 0))
                return false;
            if (!WriteKeyByteValue(die, "ctl2_en_sel", 0x09, 0x07, 5))
                return false;
            if (!WriteKeyByteValue(die, "ctl2_function", 0x0A, 0x01, 2))
                return false;
            if (!WriteKeyByteValue(die, "ctl2_gpo_src_sel", 0x27, 0x0F, 4))
                return false;
            if (!WriteKeyByteValue(die, "ctl2_inversion", 0x0C, 0x01, 1))
                return false;
            if (!WriteKeyByteValue(die, "ctl2_mode", 0x0A, 0x03, 3))
                return false;
            if (!WriteKeyByteValue(die, "ctl2_pll_sel", 0x09, 0x01, 3))
                return false;
            if (!WriteKeyByteValue(die, "ctl3_al", 0x0A, 0x01, 6))
                return false;
            if (!WriteKeyByteValue(die, "ctl3_disable_state", 0x0B, 0x03, 2))
                return false;
            if (!WriteKeyByteValue(die, "ctl3_en_sel", 0x0A, 0x07, 7))
                return false;
            if (!WriteKeyByteValue(die, "ctl3_en_sel", 0x0B, 0x07, -1))
                return false;
            if (!WriteKeyByteValue(die, "ctl3_function", 0x0B, 0x01, 4))
                return false;
            if (!WriteKeyByteValue(die, "ctl3_gpo_src_sel", 0x22, 0x0F, 0))
                return false;
            if (!WriteKeyByteValue(die, "ctl3_inversion", 0x0D, 0x01, 0))
                return false;
            if (!WriteKeyByteValue(die, "ctl3_mode", 0x0B, 0x03, 5))
                return false;
            if (!WriteKeyByteValue(die, "ctl3_pll_sel", 0x0A, 0x01, 5))
                return false;
            {
                // Bit 3 of 0x13 is set by read-modify-write, so the register's other bits survive;
                // pll1_en later addresses the same register and bit position.
                byte b = 0xFF;
                if (!ReadRegister(0x13, ref b))
                    return false;
                SetBit(ref b, 3);
                if (!WriteRegister(0x13, b))
                    return false;
                //save the current state of registers 
                byte bTmp = 0xFF;
                // The current 0x26 is saved so the finally block can put it back even when a
                // disable_state write fails or throws.
                if (!ReadRegister(0x26, ref bTmp))
                    return false;
                try {
                    if (!WriteKeyByteValue(die, "disable_state0", 0x26, 0x03, 0))
                        return false;
                    if (!WriteKeyByteValue(die, "disable_state1", 0x26, 0x03, 2))
                        return false;
                    if (!WriteKeyByteValue(die, "disable_state2", 0x26, 0x03, 4))
                        return false;
                    if (!WriteKeyByteValue(die, "disable_state3", 0x26, 0x03, 6))
                        return false;
                    // The combined byte, holding the four 2-bit disable states at positions 0, 2,
                    // 4 and 6, is kept in die1Registers, while the part itself gets its saved 0x26
                    // value back.
                    if (!ReadRegister(0x26, ref b))
                        return false;
                    die1Registers[0x26] = b;
                }
                finally {//force write back register
                    // The restore result is ignored, so a failed restore does not change what the
                    // method returns.
                    WriteRegister(0x26, bTmp);
                }
            }
            if (dieRev == DieRevision.Rev4 && !WriteKeyByteValue(die, "gated_enb", 0x03, 0x01, 2))
                return false;
            // Banks start at 0x2B, 0x2E, 0x31 and 0x34 with shifts 0, 2, 4 and 6, and each bank's
            // M bytes start at 0x39, 0x3F, 0x45 and 0x4B. Each bank shares its last register with
            // the next bank's first, which is why WriteKeyFreqValues preserves the bits at both
            // ends.
            if (!WriteKeyFreqValues(die, "fb1", 0x2B, 0x00, 0x39))
                return false;
            if (!WriteKeyFreqValues(die, "fb2", 0x2E, 0x02, 0x3F))
                return false;
            if (!WriteKeyFreqValues(die, "fb3", 0x31, 0x04, 0x45))
                return false;
            if (!WriteKeyFreqValues(die, "fb4", 0x34, 0x06, 0x4B))
                return false;
            if (!WriteKeyByteValue(die, "i2c_10bit", 0x00, 0x01, 7))
                return false;
            if (!WriteKeyByteValue(die, "i2c_chipid", 0x01, 0xFF, 8))
                return false;
            if (!WriteKeyByteValue(die, "i2c_clk_ctl_sel", 0x02, 0x03, 2))
                return false;
            if (!WriteKeyByteValue(die, "i2c_data_ctl_sel", 0x02, 0x03, 4))
                return false;
            if (!WriteKeyByteValue(die, "i2c_ignore_chipid", 0x00, 0x01, 4))
                return false;
            if (!WriteKeyByteValue(die, "i2c_ignore_chipid_sel", 0x00, 0x03, 5))
                return false;
            if (!WriteKeyByteValue(die, "ldo1_tdc12_pgood_mask", 0x1A, 0x01, 7))
                return false;
            if (!WriteKeyByteValue(die, "master_pll", 0x00, 0x01, 1))
                return false;
            if (!WriteKeyByteValue(die, "out1_disable_state", 0x0C, 0x03, 5))
                return false;
            if (!WriteKeyByteValue(die, "out1_en_sel", 0x0C, 0x07, 2))
                return false;
            if (!WriteKeyByteValue(die, "out1_inversion", 0x0B, 0x01, 7))
                return false;
            if (!WriteKeyByteValue(die, "out1_pll_sel", 0x0C, 0x01, 0))
                return false;
            if (!WriteKeyByteValue(die, "out2_disable_state", 0x0D, 0x03, 4))
                return false;
            if (!WriteKeyByteValue(die, "out2_ds", 0x0D, 0x01, 7))
                return false;
            if (!WriteKeyByteValue(die, "out2_en_sel", 0x0D, 0x07, 1))
                return false;
            if (!WriteKeyByteValue(die, "out2_inversion", 0x0D, 0x01, 6))
                return false;
            if (!WriteKeyByteValue(die, "out2_pll_sel", 0x0C, 0x01, 7))
                return false;
            if (dieRev == DieRevision.Rev3 && !WriteKeyByteValue(die, "pll_rtc_clk_sel", 0x0E, 0x03, 4))
                return false;
            if (!WriteKeyByteValue(die, "pll1_ctl1_clk_sel", 0x10, 0x07, 6))
                return false;
            if (!WriteKeyByteValue(die, "pll1_ctl1_clk_sel", 0x11, 0x07, -1))
                return false;
            if (!WriteKeyByteValue(die, "pll1_ctl2_clk_sel", 0x11, 0x07, 1))
                return false;
            if (!WriteKeyByteValue(die, "pll1_ctl3_clk_sel", 0x11, 0x07, 4))
                return false;
            if (!WriteKeyByteValue(die, "pll1_out1_clk_sel", 0x10, 0x07, 0))
                return false;
            if (!WriteKeyByteValue(die, "pll1_out2_clk_sel", 0x10, 0x07, 3))
                return false;
            if (!WriteKeyByteValue(die, "pll1_dcxo_en", 0x04, 0x01, 3))
                return false;
            if (!WriteKeyByteValue(die, "pll1_en", 0x13, 0x01, 3))
                return false;
            if (!WriteKeyByteValue(die, "pll1_en_sel", 0x13, 0x03, 4))
                return false;
            if (!WriteKeyByteValue(die, "pll1_fsel", 0x13, 0x03, 0))
                return false;
            if (!WriteKeyByteValue(die, "pll1_fsel0_ctl_sel", 0x12, 0x03, 2))
                return false;
            if (!WriteKeyByteValue(die, "pll1_fsel1_ctl_sel", 0x12, 0x03, 4))
                return false;
            if (!WriteKeyByteValue(die, "pll1_mode", 0x14, 0x03, 5))
                return false;
            if (!WriteKeyByteValue(die, "pll1_ss_dfstep", 0x17, 0xFF, 0))
                return false;
            if (!WriteKeyByteValue(die, "pll1_ss_dfstep_mult", 0x16, 0x03, 6))
                return false;
            if (!WriteKeyByteValue(die, "pll1_ss_en", 0x14, 0x01, 7))
                return false;
            if (!WriteKeyByteValue(die, "pll1_ss_en_sel", 0x14, 0x01, 4))
                return false;
            if (!WriteKeyByteValue(die, "pll1_ss_mode", 0x16, 0x01, 5))
                return false;
            if (!WriteKeyByteValue(die, "pll1_ss_ndf_div", 0x16, 0x1F, 0))
                return false;
            if (!WriteKeyByteValue(die, "pll1_ss_period", 0x15, 0xFF, 0))
                return false;
            if (!WriteKeyByteValue(die, "pll2_ctl1_clk_sel", 0x19, 0x07, 6))
                return false;
            if (!WriteKeyByteValue(die, "pll2_ctl1_clk_sel", 0x1A, 0x07, -1))
                return false;
            if (!WriteKeyByteValue(die, "pll2_ctl2_clk_sel", 0x1A, 0x07, 1))
                return false;
            if (!WriteKeyByteValue(die, "pll2_ctl3_clk_sel", 0x1A, 0x07, 4))
                return false;
            if (!WriteKeyByteValue(die, "pll2_out1_clk_sel", 0x19, 0x07, 0))
                return false;
            if (!WriteKeyByteValue(die, "pll2_out2_clk_sel", 0x19, 0x07, 3))
                return false;
            if (!WriteKeyByteValue(die, "pll2_dcxo_en", 0x05, 0x01, 2))
                return false;
            if (!WriteKeyByteValue(die, "pll2_en", 0x1C, 0x01, 3))
                return false;
            if (!WriteKeyByteValue(die, "pll2_en_sel", 0x1C, 0x03, 4))
                return false;
            if (!WriteKeyByteValue(die, "pll2_fsel", 0x1C, 0x03, 0))
                return false;
            if (!WriteKeyByteValue(die, "pll2_fsel0_ctl_sel", 0x1B, 0x03, 2))
                return false;
            if (!WriteKeyByteValue(die, "pll2_fsel1_ctl_sel", 0x1B, 0x03, 4))
                return false;
            if (!WriteKeyByteValue(die, "pll2_mode", 0x1D, 0x03, 5))
                return false;
            if (!WriteKeyByteValue(die, "pll2_ss_dfstep", 0x20, 0xFF, 0))
                return false;
            if (!WriteKeyByteValue(die, "pll2_ss_dfstep_mult", 0x1F, 0x03, 6))
                return false;
            if (!WriteKeyByteValue(die, "pll2_ss_en", 0x1D, 0x01, 7))
                return false;
            if (!WriteKeyByteValue(die, "pll2_ss_en_sel", 0x1D, 0x01, 4))
                return false;
            if (!WriteKeyByteValue(die, "pll2_ss_mode", 0x1F, 0x01, 5))
                return false;
            if (!WriteKeyByteValue(die, "pll2_ss_ndf_div", 0x1F, 0x1F, 0))
                return false;
            if (!WriteKeyByteValue(die, "pll2_ss_period", 0x1E, 0xFF, 0))
                return false;
            if (!WriteKeyByteValue(die, "ref_clk_ctl_src", 0x03, 0x01, 0))
                return false;
            if (!WriteKeyByteValue(die, "ref_clk_src", 0x03, 0x01, 1))
                return false;
            if (dieRev == DieRevision.Rev3) {
                if (!WriteKeyByteValue(die, "rtc_clk_sel", 0x03, 0x01, 2))
                    return false;
                if (!WriteKeyByteValue(die, "rtc_div", 0x03, 0x1F, 3))
                    return false;
            }
            if (!WriteKeyByteValue(die, "sdi_ctl_sel", 0x02, 0x03, 6))
                return false;
            if (!WriteKeyByteValue(die, "startup_ctl1_map", 0x0E, 0x01, 1))
                return false;
            if (!WriteKeyByteValue(die, "startup_ctl2_map", 0x0E, 0x01, 2))
                return false;
            if (!WriteKeyByteValue(die, "startup_ctl3_map", 0x0E, 0x01, 3))
                return false;
            if (!WriteKeyByteValue(die, "startup_polarity", 0x0E, 0x01, 0))
                return false;
            if (!WriteKeyByteValue(die, "temp_filter_mode", 0x25, 0x07, 5))
                return false;
            if (!WriteKeyByteValue(die, "use_osc4dig", 0x24, 0x01, 6))
                return false;

            return true;
        }
        #endregion
    }
    #endregion
}
