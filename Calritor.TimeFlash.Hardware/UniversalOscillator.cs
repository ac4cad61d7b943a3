/*
 * Wraps an oscillator of not-yet-known family so callers can use one object before and after
 * detection. Identify probes the socket for the P6, P5 LP, P5 and P4 families in that order. For
 * each family it selects the family on the device, powers the part, exchanges registers and
 * switches power off again, then stores the matching family object in Actual. Until then most
 * properties fall back to Device.Characteristics defaults and setters do nothing; afterwards they
 * forward to Actual. WriteRegister and ReadRegister give the probes raw register access.
 */
using System.Collections.Generic;
using System.Threading;
using Calritor.TimeFlash.Utilities;

namespace Calritor.TimeFlash.Hardware
{
    public class UniversalOscillator : Oscillator
    {
        /// <summary>
        /// Identify resets this to null before probing and sets it only when a family matches;
        /// while it is null, every member takes its fallback branch.
        /// </summary>
        private IOscillator actual;

        /// <summary>
        /// The part starts unidentified; Identify must run before SetFrequency or BurnPart can do
        /// anything but fail with NoResponse.
        /// </summary>
        public UniversalOscillator(Device device, byte socketCode) : base(device, socketCode, 1) 
        {
            this.actual = null;
        }

        public IOscillator Actual
        {
            get { return this.actual; }
        }

        /// <summary>
        /// Appends part numbers from the P4B, P5 and P6 families, in that order, each with a suffix
        /// chosen by socket; a null list is left alone. Example: socket U2520C (2) yields suffixes
        /// D, D and J. U1612C (1) matches only the P6 case, giving H, and leaves the P4B and P5
        /// suffixes empty.
        /// </summary>
        public override void BuildPartList(List<ComboBoxItemPart> aItems)
        {
	        if (aItems == null)
	        {
		        return;
	        }
	        // Clearing first means repeated calls replace the list instead of growing it.
	        aItems.Clear();

	        string partSuffix = string.Empty;
	        Oscillator oscillator;

	        // P4B
	        partSuffix = string.Empty;
	        // A temporary P4B on the same device and socket is used only to append its part
	        // numbers; sockets outside the four cases leave the suffix empty.
	        oscillator = new P4B(this.device, this.socketCode);
	        switch (this.socketCode)
	        {
	        case Calritor.TimeFlash.Hardware.SocketCode.U2520C:
		        partSuffix = "D";
		        break;
	        case Calritor.TimeFlash.Hardware.SocketCode.U3225C:
		        partSuffix = "C";
		        break;
	        case Calritor.TimeFlash.Hardware.SocketCode.U5032C:
		        partSuffix = "B";
		        break;
	        case Calritor.TimeFlash.Hardware.SocketCode.U7050C:
		        partSuffix = "A";
		        break;
	        default:
		        break;
	        }
	        oscillator.LoadPartNumbers(aItems, partSuffix);

	        // P5
	        partSuffix = string.Empty;
	        // P5 adds U2016C to the P4B cases and uses the two-letter suffix AN for U7050C; U1612C
	        // and the pin sockets stay empty.
	        oscillator = new P5(this.device, this.socketCode);
	        switch(this.socketCode)
	        {
	        case Calritor.TimeFlash.Hardware.SocketCode.U2016C:
		        partSuffix = "M";
		        break;
	        case Calritor.TimeFlash.Hardware.SocketCode.U2520C:
		        partSuffix = "D";
		        break;
	        case Calritor.TimeFlash.Hardware.SocketCode.U3225C:
		        partSuffix = "C";
		        break;
	        case Calritor.TimeFlash.Hardware.SocketCode.U5032C:
		        partSuffix = "B";
		        break;
	        case Calritor.TimeFlash.Hardware.SocketCode.U7050C:
		        partSuffix = "AN";
		        break;
	        default:
		        break;
	        }
	        oscillator.LoadPartNumbers(aItems, partSuffix);

	        // P6
	        partSuffix = string.Empty;
	        // P6 maps a different set: U2520C gives J rather than D, U1612C gives H, and U7050C
	        // and U5032C get no suffix.
	        oscillator = new P6(this.device, this.socketCode);
	        switch (this.socketCode)
	        {
	        case Calritor.TimeFlash.Hardware.SocketCode.U3225C:
		        partSuffix = "C";
		        break;
	        case Calritor.TimeFlash.Hardware.SocketCode.U1612C:
		        partSuffix = "H";
		        break;
	        case Calritor.TimeFlash.Hardware.SocketCode.U2016C:
		        partSuffix = "M";
		        break;
	        case Calritor.TimeFlash.Hardware.SocketCode.U2520C:
		        partSuffix = "J";
		        break;
	        default:
		        break;
	        }
	        oscillator.LoadPartNumbers(aItems, partSuffix);
        }

        /// <summary>
        /// Returns true when a family is recognized, with Actual set; otherwise it returns false,
        /// with errorCode left by the step that failed. Each probe's finally block turns VDD off,
        /// so the part is unpowered after every return, success included. A P6 match can still
        /// return false when the new P6 reports a code other than NoError or Unknown; Actual then
        /// stays set.
        /// </summary>
        public bool Identify()
        {
	        byte regValue = 0xFF;
	        // Cleared first so that a run matching nothing leaves no part from an earlier call.
	        this.actual = null;

	        // An absent device maps to Unknown and a VDD switch failure to PowerFailure; every
	        // probe below repeats this mapping.
	        if (!this.device.IsPresent())
	        {
		        this.errorCode = OscillatorErrorCode.Unknown;
		        return false;
	        }
	        // Power is switched off before selecting a family, so each probe starts from an
	        // unpowered part.
	        if (!this.device.TurnOffVdd())
	        {
		        // No VDD
		        this.errorCode = OscillatorErrorCode.PowerFailure;
		        return false;
	        }

	        // Try P6
	        this.device.WriteCommand(Device.Command.SetOscFamily, new byte[] { DeviceOscFamilyCode.P6 });
	        // Every probe has the same shape: a presence check, power-on at the family's operating
	        // voltage, a register exchange, and a finally that turns VDD off even when the block
	        // returns.
	        try
	        {
		        if (!this.device.IsPresent())
		        {
			        this.errorCode = OscillatorErrorCode.Unknown;
			        return false;
		        }
		        // The voltage constant is scaled by VoltageToMillivoltsRatio and then cast to
		        // uint, which drops any fractional millivolts.
		        if (!this.device.TurnOnVdd((uint)(P6Constants.VddOperationVoltage * Constants.VoltageToMillivoltsRatio), true))
		        {
			        // No VDD
			        this.errorCode = OscillatorErrorCode.PowerFailure;
			        return false;
		        }
		        // begin atom identification (ref address = 8)
		        if (!this.WriteRegister(P6Constants.IdentRegAddress, P6Constants.IdentRegAddressValue))
		        {
			        // A failed write ends identification entirely instead of moving on to the next
			        // family.
			        this.errorCode = OscillatorErrorCode.EPPCommunicationFailure;
			        return false;
		        }
		        // begin top identification (ref address = 112)
		        if (!this.WriteRegister(P6Constants.ConfigRegAddress, P6Constants.ConfigRegAddressValue))
		        {
			        this.errorCode = OscillatorErrorCode.EPPCommunicationFailure;
			        return false;
		        }
		        // end atom identification (ref address = 109)
		        if (this.ReadRegister(P6Constants.ReadRegAddress, ref regValue))
		        {
                    // Only the masked bits are compared, so other bits in the register do not
                    // affect the match; a failed read or a mismatch falls through to the P5 LP
                    // probe.
                    if ((regValue & P6Constants.ReadDataMask) == P6Constants.ReadDataValue2)
                    {
                        this.actual = new P6(this.device, this.socketCode, true);
                        this.errorCode = this.actual.ErrorCode;
                        // Unknown counts as success alongside NoError; any other code from the P6
                        // makes Identify return false while Actual stays set.
                        return (this.errorCode == OscillatorErrorCode.NoError || this.errorCode == OscillatorErrorCode.Unknown);
                    }
		        }
	        }
	        finally 
	        {
		        // Runs on every exit from the try, including the success return above, so the part
		        // is left unpowered.
		        this.device.TurnOffVdd();
	        }

	        // Try P5 LP
	        this.device.WriteCommand(Device.Command.SetOscFamily, new byte[] { DeviceOscFamilyCode.P5LP });
	        try
	        {
		        if (!this.device.IsPresent())
		        {
			        this.errorCode = OscillatorErrorCode.Unknown;
			        return false;
		        }
		        if (!this.device.TurnOnVdd((uint)(P5Constants.VddOperationVoltage * Constants.VoltageToMillivoltsRatio), true))
		        {
			        // No VDD
			        this.errorCode = OscillatorErrorCode.PowerFailure;
			        return false;
		        }
		        // Starts from 0xFF; ReadRegister writes it only on success, and on failure the &&
		        // skips the mask test.
		        regValue = 0xFF;
		        if (this.ReadRegister(P5Constants.PartIdRegAddress, ref regValue) && 
			        (regValue & P5Constants.ModelNumberMask) == P5Constants.ModelNumberValue)
		        {
                    // A P5 LP part is represented by the P5 class with the P5LP type rather than
                    // by a class of its own.
                    this.actual = new P5(this.device, this.socketCode, true, P5.P5Type.P5LP);
			        return true;
                }
	        }
	        finally
	        {
		        this.device.TurnOffVdd();
	        }

	        // Try P5
	        this.device.WriteCommand(Device.Command.SetOscFamily, new byte[] { DeviceOscFamilyCode.P5 });
	        try
	        {
		        if (!this.device.IsPresent())
		        {
			        this.errorCode = OscillatorErrorCode.Unknown;
			        return false;
		        }
		        if (!this.device.TurnOnVdd((uint)(P5Constants.VddOperationVoltage * Constants.VoltageToMillivoltsRatio), true))
		        {
			        this.errorCode = OscillatorErrorCode.PowerFailure;
			        return false;
		        }
		        regValue = 0xFF;
		        if (this.ReadRegister(P5Constants.RevNumberRegAddress, ref regValue))
		        {
			        // Only the low nibble of the revision register is compared; both the P5 and
			        // P5A revision values lead to the unlock check that decides between them.
			        if ((regValue & 0x0F) == P5Constants.P5RevNumberValue || (regValue & 0x0F) == P5Constants.P5ARevNumberValue)
			        {
                        const byte unlockRegAddr = P5Constants.UnlockRegAddress;
                        byte unlockRegData = 0;
                        byte unlockCompositeData = 0;
				        // Reads NoOfUnlockRegs consecutive registers starting at UnlockRegAddress,
				        // with the last address included. A failed read returns false at once,
				        // leaving errorCode as ReadRegister set it.
				        for (byte i = unlockRegAddr; i <= (unlockRegAddr + P5Constants.NoOfUnlockRegs - 1); i++)
				        {
					        if (!this.ReadRegister(i, ref unlockRegData))
					        {
						        return false;
					        }
					        // OR-ing makes the composite zero only when every unlock register
					        // reads zero; for example, 0x00, 0x00, 0x04 gives 0x04.
					        unlockCompositeData |= unlockRegData;
				        }
                        // regValue is reused to hold the SR flags register for the type decision
                        // below.
                        if (!this.ReadRegister(P5Constants.SrFlagsRegAddress, ref regValue))
                        {
                            return false;
                        }
                        // P5A needs both an all-zero unlock composite and zero bits under
                        // EsFlagsRegMask; a set bit in either gives P5.
                        P5.P5Type p5Type = 
                            (((unlockCompositeData == 0) && ((regValue & (P5Constants.EsFlagsRegMask)) == 0)) ? 
                                P5.P5Type.P5A : 
                                P5.P5Type.P5);
                        this.actual = new P5(this.device, this.socketCode, true, p5Type);
				        return true;
			        }
		        }
	        }
	        finally
	        {
		        this.device.TurnOffVdd();
	        }

	        // Try P4
	        this.device.WriteCommand(Device.Command.SetOscFamily, new byte[] { DeviceOscFamilyCode.P4 });
	        try
	        {
		        if (!this.device.IsPresent())
		        {
			        this.errorCode = OscillatorErrorCode.Unknown;
			        return false;
		        }
		        // The first power-up passes false as the second TurnOnVdd argument and the retry
		        // passes true; a failed revision read powers off and tries once more.
		        for (int i = 0; i < 2; ++i)
		        {
			        if (!this.device.TurnOnVdd((uint)(P4Constants.VddOperationVoltage * Constants.VoltageToMillivoltsRatio), ( i == 1 )))
			        {
				        this.errorCode = OscillatorErrorCode.PowerFailure;
				        return false;
			        }
			        // Waits PowerUpSettleTime after each power-up before the first register
			        // access.
			        Thread.Sleep(P4Constants.PowerUpSettleTime);
			        if (this.ReadRegister(P4Constants.RevisionNumberRegAddress, ref regValue))
			        {
				        // Both 0 and 0xFF count as P4; any other revision value is taken as P4B.
				        if ((regValue == 0) || (regValue == 0xFF))
				        {
					        this.actual = new P4(this.device, this.socketCode, true);
					        return true;
				        }
				        else
				        {
					        this.actual = new P4B(this.device, this.socketCode, true);
					        return true;
				        }
			        }
			        // Powers down between the two attempts; after the second attempt the finally
			        // switches VDD off again.
			        this.device.TurnOffVdd();
		        }
            }
	        finally
	        {
		        this.device.TurnOffVdd();
	        }
	        // Reached when no family matched; errorCode holds whatever the last failing step
	        // recorded.
	        this.actual = null;
	        return false;
        }

        /// <summary>
        /// Sends the register address and then its data as two separate device commands, without
        /// the status polling ReadRegister does; the first failing command sets
        /// EPPCommunicationFailure.
        /// </summary>
        protected override bool WriteRegister(byte regAddr, byte regData)
        {
            // Keeps the low seven bits; for example, 0x85 becomes 0x05.
            regAddr &= 0x7F; // ignore the opcode
            if (!this.device.WriteCommand(Device.Command.SDIRegAddress, new byte[] { regAddr }))
            {
                this.errorCode = OscillatorErrorCode.EPPCommunicationFailure;
                return false;
            }
            if (!this.device.WriteCommand(Device.Command.SDIRegData, new byte[] { regData }))
            {
                this.errorCode = OscillatorErrorCode.EPPCommunicationFailure;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Selects the address, waits out Busy, fetches one byte and waits again, storing the byte
        /// only after both checks pass, so on any failure regData keeps its prior value.
        /// </summary>
        protected override bool ReadRegister(byte regAddr, ref byte regData)
        {
	        if (!this.device.WriteCommand(Device.Command.SDIRegAddress, new byte[] { regAddr }))
	        {
		        this.errorCode = OscillatorErrorCode.EPPCommunicationFailure;
		        return false;
	        }
	        // check if the SDI device is busy 
	        byte status;
	        // Polls with a 1 ms sleep and no limit; the loop ends only when the status leaves
	        // Busy.
	        while ((status = this.device.GetStatus()) == Device.Status.Busy)
	        {
		        // yield and retry
		        Thread.Sleep(1);
	        }
	        if (status != Device.Status.OK)
	        {
		        // An SDI failure status means the part did not answer and maps to NoResponse; any
		        // other non-OK status becomes Unknown.
		        this.errorCode = (status == Device.Status.FailureSDI) ? OscillatorErrorCode.NoResponse : OscillatorErrorCode.Unknown;
		        return false;
	        }
	        byte[] result = new byte[1];
	        if (!this.device.ReadCommand(Device.Command.SDIRegData, result))
	        {
		        this.errorCode = OscillatorErrorCode.EPPCommunicationFailure;
		        return false;
	        }
	        // A second status check follows the data read; a failure here discards the fetched
	        // byte.
	        while ((status = this.device.GetStatus()) == Device.Status.Busy)
	        {
		        // yield and retry
		        Thread.Sleep(1);
	        }
	        if (status != Device.Status.OK)
	        {
		        this.errorCode = (status == Device.Status.FailureSDI) ? OscillatorErrorCode.NoResponse : OscillatorErrorCode.Unknown;
		        return false;
	        }
	        regData = result[0];
	        return true;
        }

        /// <summary>
        /// Reported as supported whether or not a part has been identified.
        /// </summary>
        public override bool IsSupported
        {
            get { return true; }
        }

        public override string ToString()
        {
            // Falls back to the unknown-part resource string until a family is identified.
            return ((this.actual != null) ? this.actual.ToString() : Branding.Properties.Resources.PrdPartNumberUnknown);
        }

        public override string FamilyName
        {
            get { return ((this.actual != null) ? this.actual.FamilyName : Branding.Properties.Resources.PrdPartNumberUnknown); }
        }

        public override int DefaultClockIndex
        {
            get { return ((this.actual != null) ? this.actual.DefaultClockIndex : 0); }
        }

        public override uint MaxVoltage
        {
            get { return ((this.actual != null) ? this.actual.MaxVoltage : Device.Characteristics.MaxDUTVoltage); }
        }

        public override uint MinVoltage
        {
            get { return ((this.actual != null) ? this.actual.MinVoltage : Device.Characteristics.MinDUTVoltage); }
        }

        public override uint MaxCurrent
        {
            get { return ((this.actual != null) ? this.actual.MaxCurrent : Device.Characteristics.MaxDUTCurrent); }
        }

        public override uint MinCurrent 
        {
            get { return ((this.actual != null) ? this.actual.MinCurrent : Device.Characteristics.MinDUTCurrent); }
        }

        public override double MinFrequency 
        {
            get { return ((this.actual != null) ? this.actual.MinFrequency : Device.Characteristics.MinDUTFrequency); }
        }

        public override double MaxFrequency 
        {
            get { return ((this.actual != null) ? this.actual.MaxFrequency : Device.Characteristics.MaxDUTFrequency); }
        }

        public override bool NeedInterposer 
        {
            get { return ((this.actual != null) ? this.actual.NeedInterposer : Device.Characteristics.NeedInterposer); }
        }

        public override byte OscFamily
        {
            // With no part, P4 (code 0) is reported as the family.
            get { return ((this.actual != null) ? this.actual.OscFamily : DeviceOscFamilyCode.P4); }
        }

        public override bool OutKHz
        {
            get { return ((this.actual != null) ? this.actual.OutKHz : Device.Characteristics.OutKHz); }
            // Writes are dropped while no part is identified, as in every setter of this class.
            set { if(this.actual != null) { this.actual.OutKHz = value; } }
        }

        public override bool Mosflex
        {
            get { return ((this.actual != null) ? this.actual.Mosflex : Device.Characteristics.Mosflex); }
        }

        public override bool MosflexClockWorks
        {
            get { return ((this.actual != null) ? this.actual.MosflexClockWorks : Device.Characteristics.MosflexClockWorks); }
        }

        public override bool MosflexP4B
        {
            // The Mosflex-family flags combine the part's Mosflex flag with its family code, and
            // all of them are false before identification.
            get { return ((this.actual != null) ? (this.actual.Mosflex && this.actual.OscFamily == DeviceOscFamilyCode.P4B) : false); }
        }

        public override bool MosflexP5
        {
            // P5, P5A and P5LP all count here, while MosflexP5A and MosflexP5LP each single out
            // one type.
            get { return ((this.actual != null) ? (this.actual.Mosflex && (this.actual.OscFamily == DeviceOscFamilyCode.P5 ||
                                                                           this.actual.OscFamily == DeviceOscFamilyCode.P5A ||
                                                                           this.actual.OscFamily == DeviceOscFamilyCode.P5LP)) : false); }
        }

        public override bool MosflexP5A
        {
            get { return ((this.actual != null) ? (this.actual.Mosflex && this.actual.OscFamily == DeviceOscFamilyCode.P5A) : false); }
        }

        public override bool MosflexP5LP
        {
            get { return ((this.actual != null) ? (this.actual.Mosflex && this.actual.OscFamily == DeviceOscFamilyCode.P5LP) : false); }
        }

        public override bool MosflexP6
        {
            get { return ((this.actual != null) ? (this.actual.Mosflex && this.actual.OscFamily == DeviceOscFamilyCode.P6) : false); }
        }

        public override DriveStrengthEnum DriveStrength
        {
            get { return ((this.actual != null) ? this.actual.DriveStrength : Device.Characteristics.DriveStrength); }
            set { if(this.actual != null) { this.actual.DriveStrength = value; } }
        }

        public override string DriveStrengthStr
        {
            get { return ((this.actual != null) ? this.actual.DriveStrengthStr : string.Empty); }
        }

        public override TempRangeEnum TempRange
        {
            get { return ((this.actual != null) ? this.actual.TempRange : Device.Characteristics.TempRange); }
            set { if(this.actual != null) { this.actual.TempRange = value; } }
        }

        public override ToleranceEnum Tolerance
        {
            get { return ((this.actual != null) ? this.actual.Tolerance : Device.Characteristics.Tolerance); }
            set { if (this.actual != null) { this.actual.Tolerance = value; } }
        }

        public override bool IsDiffOutput
        {
            get { return ((this.actual != null) ? this.actual.IsDiffOutput : Device.Characteristics.IsDiffOutput); }
        }

        public override bool IsProgrammed
        {
            get { return ((this.actual != null) ? this.actual.IsProgrammed : Device.Characteristics.IsProgrammed); }
        }

        public override InputControlEnum InputControl 
        {
            get { return ((this.actual != null) ? this.actual.InputControl : Device.Characteristics.InputControl); }
            set { if(this.actual != null) { this.actual.InputControl = value; } }
        }

        public override OutputStandardEnum OutputStandard
        {
            get { return ((this.actual != null) ? this.actual.OutputStandard : Device.Characteristics.OutputStandard); }
            set { if (this.actual != null) { this.actual.OutputStandard = value; } }
        }

        public override P5P6DriveStrengthEnum P5P6DriveStrength
        {
            get { return ((this.actual != null) ? this.actual.P5P6DriveStrength : Device.Characteristics.P5P6DriveStrength); }
            set { if (this.actual != null) { this.actual.P5P6DriveStrength = value; } }
        }

        public override P6DeviceTypeEnum P6DeviceType
        {
            get { return ((this.actual != null) ? this.actual.P6DeviceType : Device.Characteristics.P6DeviceType); }
        }

        public override ushort ClkOutputs
        {
            get { return ((this.actual != null) ? this.actual.ClkOutputs : Device.Characteristics.ClkOutputs); }
        }

        public override string PartDatasheetUrl
        {
            get { return ((this.actual != null) ? this.actual.PartDatasheetUrl : Device.Characteristics.PartDatasheetUrl); }
        }

        public override double ProgramFrequency 
        {
            get { return ((this.actual != null) ? this.actual.ProgramFrequency : Device.Characteristics.ProgramFrequency); }
            set { if (this.actual != null) { this.actual.ProgramFrequency = value; } }
        }

        public override Dictionary<string, string> ClockWorksData
        {
            get { return ((this.actual != null) ? this.actual.ClockWorksData : Device.Characteristics.ClockWorksData); }
            set { if (this.actual != null) { this.actual.ClockWorksData = value; } }
        }

	    public override int DefaultBank
	    {
            get { return ((this.actual != null) ? this.actual.DefaultBank : Device.Characteristics.DefaultBank); }
            set { if (this.actual != null) { this.actual.DefaultBank = value; } }
	    }

        public override double PpmError 
        {
            get { return ((this.actual != null) ? this.actual.PpmError : Device.Characteristics.PpmError); }
            set { if (this.actual != null) { this.actual.PpmError = value; } }
        }

        public override uint this[int idx] 
        {
            // Without a part, reads come from the clocks array that the bare-device
            // MeasureFrequency fills.
            get { return ((this.actual != null) ? this.actual[idx] : clocks[idx]); }
            set { if (this.actual != null) { this.actual[idx] = value; } }
        }

        public override double DutCurrent
        {
            get { return ((this.actual != null) ? this.actual.DutCurrent : dutCurrent); }
        }

	    public override byte SocketCode
	    {
            get { return ((this.actual != null) ? this.actual.SocketCode : socketCode); }
	    }

	    public override int NoOfClocks
	    {
            // Reports no clocks until identified, even though the fallback indexer still reads the
            // clocks array.
            get { return ((this.actual != null) ? this.actual.NoOfClocks : 0); }
	    }

        public override bool MeasureCurrent()
        {
            // Without a part, the base implementation measures the bare device.
            return ((this.actual != null) ? this.actual.MeasureCurrent() : base.MeasureCurrent());
        }

        public override bool MeasureFrequency(int idx)
        {
	        // With a part, the family's own measurement is used; otherwise the code below measures
	        // whatever is in the socket without knowing its family.
	        if (this.actual != null)
	        {
		        return this.actual.MeasureFrequency(idx);
	        }
	        // measure frequency of the bare device
	        if (!this.device.WriteCommand(Device.Command.SelectClock, new byte[] { 8 }))
	        {
		        return false;
	        }
	        // Runs after SelectClock picks clock 8; failures up to the frequency read return false
	        // without setting errorCode.
	        if (!this.device.WriteCommand(Device.Command.MeasureFrequency))
	        {
		        // command device to measure frequency
		        return false;
	        }
	        // wait for the device to finish the operation
	        byte status;
            // Unlike ReadRegister, this poll has no sleep, so it spins until the status leaves
            // Busy.
            do
            {
                status = this.device.GetStatus();
            }
	        while (status == Device.Status.Busy);
	        if (status != Device.Status.OK)
	        {
		        // frequency measurement failed
		        return false;
	        }

	        // Four bytes arrive least significant first; for example, 0x40, 0x42, 0x0F, 0x00
	        // assemble to 0x000F4240, which is 1000000.
	        byte[] buffer = new byte[4];
	        if (!this.device.ReadCommand(Device.Command.GetFrequency, buffer))
	        {
		        return false;
	        }

	        // buffer[0] = FrequencyLSB, buffer[1] = FrequencyMSB1, buffer[2] = FrequencyMSB2, buffer[3] = FrequencyMSB3
	        uint freq = (((uint)buffer[3] << 24) | ((uint)buffer[2] << 16) | ((uint)buffer[1] << 8) | buffer[0]);
	        // Stored before the zero check, so a silent socket leaves 0 in the slot and sets
	        // NoResponse.
	        this.clocks[idx] = freq;
	        if (freq == 0)
	        {
		        this.errorCode = OscillatorErrorCode.NoResponse;
		        return false;
	        }

	        return true;
        }

        public override bool SetFrequency(int idx, uint targetFrequency)
        {
	        // Setting a frequency needs an identified part, and BurnPart has the same guard;
	        // without a part both fail with NoResponse.
	        if (this.actual == null)
	        {
		        this.errorCode = OscillatorErrorCode.NoResponse; 
		        return false;
	        }
	        return this.actual.SetFrequency(idx, targetFrequency);
        }

        public override bool BurnPart()
        {
	        if (this.actual == null)
	        {
		        this.errorCode = OscillatorErrorCode.NoResponse; 
		        return false;
	        }
	        return this.actual.BurnPart();
        }

        public override byte ErrorCode
        {
            // Once Actual is set its code is reported, not the one Identify stored in this object.
            get { return ((this.actual != null) ? this.actual.ErrorCode : this.errorCode); }
        }
    }
}
