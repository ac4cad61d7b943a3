/*
 * Drives one family of programmable oscillators through the programmer device: single registers
 * move over a two-step address/data command pair, and whole register maps move in bulk through the
 * device buffer. SetFrequency powers the part and reads its current registers. It then refuses a
 * part whose frequency fields are already nonzero, calibrates by measuring output at three IDAC
 * settings, and writes computed divider, fraction and IDAC values. BurnPart then makes the result
 * permanent through DoBurn. ToString builds an order number from the socket, tolerance,
 * temperature range and, once programmed, the frequency. The cached programmed flag and variant
 * are refreshed by UpdateVariant, SetFrequency and BurnPart.
 */
using System;
using Calritor.TimeFlash.Branding.Properties;
using System.Threading;

namespace Calritor.TimeFlash.Hardware
{
    /// <summary>
    /// Support for the P4 (DSC8002) oscillator family
    /// </summary>
    public class P4 : Oscillator
    {
        #region enumerations

        /// <summary>
        /// Starts as Unknown because that is the zero member; UpdateVariant only ever assigns
        /// DSC8002.
        /// </summary>
        protected enum Variant
        {
            Unknown,
            DSC8000,
            DSC8001,
            DSC8002,
            DSC8003,
            DSC8004
        }

        #endregion


        #region constants

        /// <summary>
        /// Equals register 0x0f, the register SetFrequency sweeps during calibration and finally
        /// loads with the computed IDAC value.
        /// </summary>
        protected const byte RegMap_IDAC = 15;

        /// <summary>
        /// Bulk transfers reject any buffer of another length; local maps are sized with it so
        /// offsets up to 0x22 fit.
        /// </summary>
        protected virtual Int32 RegMap_Size { get { return 40; } }

        #endregion


        #region members

        /// <summary>
        /// Variant
        /// </summary>
        protected Variant variant;

        /// <summary>
        /// Cached result of the last IsP4Programmed call; IsProgrammed reports it without touching
        /// hardware.
        /// </summary>
        private bool isP4Programmed;

        #endregion


        #region methods

        /// <summary>
        /// Leaves the variant Unknown, so it is first read lazily by ToString.
        /// </summary>
        public P4(Device device, Byte socketCode)
            : base(device, socketCode, 1)
        {
        }

        /// <summary>
        /// With fDoIdentify set, reads registers 0–3 at once, which also fills the programmed flag.
        /// </summary>
        public P4(Device device, Byte socketCode, Boolean fDoIdentify)
            : base(device, socketCode, 1)
        {
            if (fDoIdentify)
                UpdateVariant();
        }

        /// <summary>
        /// Tests exactly the fields SetFrequency writes: fraction bytes 0 and 1, the 6-bit integer
        /// in byte 2 and the 3-bit divider in byte 3. Any nonzero bit counts as programmed, e.g.
        /// byte 3 = 0x08 alone does not.
        /// </summary>
        protected bool IsP4Programmed(byte[] buffer)
        {
            isP4Programmed = ((buffer[0] | buffer[1] |
                              (buffer[2] & 0x3F) | (buffer[3] & 0x07)) != 0);
            return isP4Programmed;
        }

        /// <summary>
        /// Is device programmed
        /// </summary>
        public override bool IsProgrammed { get { return isP4Programmed; } }

        #endregion


        #region methods

        /// <summary>
        /// Get the P4 variant
        /// </summary>
        private void UpdateVariant()
        {
            // Once a variant is known, registers are not re-read; BurnPart resets it to force a
            // refresh.
            if (variant != Variant.Unknown)
                return;

            var regBuf = new byte[4];

            // A failed read returns with the variant still Unknown, so the next call retries.
            if (!ReadRegister(0x00, ref regBuf[0]))
                return;

            if (!ReadRegister(0x01, ref regBuf[1]))
                return;

            if (!ReadRegister(0x02, ref regBuf[2]))
                return;

            if (!ReadRegister(0x03, ref regBuf[3]))
                return;

            // Called for its side effect of caching the programmed flag; the return value is not
            // needed here.
            IsP4Programmed(regBuf);

            variant = Variant.DSC8002;
        }

        /// <summary>
        /// String representation of MaxDriveStrength
        /// </summary>
        public override string DriveStrengthStr
        {
            // Formats the integer drive strength, e.g. 15 gives "15 pF".
            get { return String.Format("{0:g}", (int) DriveStrength) + " pF"; }
        }
        #endregion


        #region SDI Interface

        /// <summary>
        /// Sends 0xff as both the address and the data byte through the ordinary two-step write.
        /// </summary>
        protected virtual bool ResetSDI()
        {
            return ExecuteSDI(new byte[] { 0xff, 0xff });
        }

        #region SDI Interface

        /// <summary>
        /// commands[0] goes out as the register address and commands[1] as data, and more than two
        /// bytes is rejected. The 1 ms pause follows every completed write.
        /// </summary>
        protected virtual bool ExecuteSDI(byte[] commands)
        {
            if (commands.Length > 0x02)
                return false;

            if (!device.WriteCommand(Device.Command.SDIRegAddress, new byte[] { commands[0] }))
            {
                errorCode = OscillatorErrorCode.EPPCommunicationFailure;
                return false;
            }

            if (!device.WriteCommand(Device.Command.SDIRegData, new byte[] { commands[1] }))
            {
                errorCode = OscillatorErrorCode.EPPCommunicationFailure;
                return false;
            }

            Thread.Sleep(1);

            return true;
        }

        protected override bool WriteRegister(byte regAddr, byte regData)
        {
            // Only six address bits reach the part, so 0x43 would address 0x03; DoBurn calls
            // ExecuteSDI directly for a raw address byte.
            regAddr &= 0x3F;

            return ExecuteSDI(new byte[] { regAddr, regData });
        }

        /// <summary>
        /// Uploads the map to the programmer, then asks it to transfer the map to the oscillator,
        /// polling every 1 ms until the status leaves Busy.
        /// </summary>
        protected virtual bool WriteAllRegisters(byte[] regMap)
        {
            if (regMap.Length != RegMap_Size)
                return false;

            if (!device.WriteCommand(Device.Command.RegmapPC2Device, regMap))
                return false;

            if (!device.WriteCommand(Device.Command.RegmapDevice2Osc))
                return false;

            byte status;

            while ((status = device.GetStatus()) == Device.Status.Busy)
            {
                Thread.Sleep(1);
            }

            if (status != Device.Status.OK)
                return false;

            return true;
        }

        #endregion

        /// <summary>
        /// Selects the masked address, then reads one data byte back; regData is only assigned on
        /// success.
        /// </summary>
        protected override bool ReadRegister(byte regAddr, ref byte regData)
        {
            regAddr &= 0x3F;

            if (!device.WriteCommand(Device.Command.SDIRegAddress, new byte[] { regAddr } ))
            {
                errorCode = OscillatorErrorCode.EPPCommunicationFailure;
                return false;
            }

            var buffer = new byte[1];

            if (!device.ReadCommand(Device.Command.SDIRegData, buffer))
            {
                errorCode = OscillatorErrorCode.EPPCommunicationFailure;
                return false;
            }

            regData = buffer[0];
            Thread.Sleep(1);

            return true;
        }

        /// <summary>
        /// Asks the programmer to fetch the map from the oscillator and waits for completion.
        /// FailureSDI is recorded as NoResponse, while other non-OK statuses return false without a
        /// new error code.
        /// </summary>
        protected virtual bool ReadAllRegisters(byte[] regMap)
        {
            if (regMap.Length != RegMap_Size)
                return false;

            if (device.WriteCommand(Device.Command.RegmapOsc2Device))
            {
                byte status;

                while ((status = device.GetStatus()) == Device.Status.Busy)
                {
                    Thread.Sleep(1);
                }

                if (status == Device.Status.FailureSDI)
                    errorCode = OscillatorErrorCode.NoResponse;

                if (status != Device.Status.OK)
                    return false;
            }
            else
                return false;

            if (!device.ReadCommand(Device.Command.RegmapPC2Device, regMap))
                return false;

            return true;
        }

        #endregion


        #region registers

        /// <summary>
        /// Clears the bit SetFrequency sets at the end, selects clock idx and waits for the
        /// measurement. It then stores the 32-bit count in clocks[idx].
        /// </summary>
        public override bool MeasureFrequency(int idx)
        {
            if (!SetOscillatorFamily())
                return false;

            var regValue = (byte)0;

            if (!ReadRegister(0x23, ref regValue))
                return false;

            // Bit 4 of register 0x23 is cleared before the measurement starts.
            ClearBit(ref regValue, 0x04);

            if (!WriteRegister(0x23, regValue))
                return false;

            if (!device.WriteCommand(Device.Command.SelectClock, 
                            new byte[] { (byte) idx }))
                        return false;

            if (!device.WriteCommand(Device.Command.MeasureFrequency))
                return false;

            byte status;

            while ((status = device.GetStatus()) == Device.Status.Busy)
            {
                Thread.Sleep(1);
            }

            if (status != Device.Status.OK)
                return false;

            var results = new byte[4];

            if (!device.ReadCommand(Device.Command.GetFrequency, results))
                return false;

            // Little-endian assembly, e.g. results {0x40, 0x78, 0x7D, 0x01} gives 0x017D7840 =
            // 25,000,000.
            clocks[idx] = (uint)results[3] << 24 |
                          (uint)results[2] << 16 |
                          (uint)results[1] << 08 |
                          (uint)results[0] << 00;

            return true;
        }

        /// <summary>
        /// Measures the Vdd current and stores it in member variable <c>current</c>
        /// </summary>
        /// <returns>True on success, false otherwise</returns>
        public override bool MeasureCurrent()
        {
            // The value read is discarded; the register access and the 10 ms pause precede the
            // base measurement.
            var buffer = (byte) 0;

            if (!ReadRegister(0x01, ref buffer))
                return false;

            Thread.Sleep(10);

            return base.MeasureCurrent();
        }
        
        /// <summary>
        /// Writes the oscillator configuration/registers to the oscillator defined
        /// in parameter <c>idx</c>.
        /// </summary>
        /// <param name="idx">Oscillator index</param>
        /// <param name="targetFrequency">Target frequency</param>
        /// <returns>True on success, false otherwise</returns>
        public override bool SetFrequency(int idx, uint targetFrequency)
        {
            if (!SetOscillatorFamily())
            {
                errorCode = OscillatorErrorCode.EPPCommunicationFailure;
                return false;
            }

            // Hz bounds matching MinFrequency and MaxFrequency in MHz.
            if (targetFrequency < 1000000 || targetFrequency > 150000000)
                return false;

            var regMap = new byte[RegMap_Size];

            // Two power-up attempts; the second passes true to TurnOnVdd. If register 0 fails to
            // read on the first, Vdd is switched off and retried, and a second failure gives
            // NoResponse.
            for (var i = 0; i < 2; i++)
            {
                if (!device.TurnOnVdd(3300, (i == 1)))
                {
                    errorCode = OscillatorErrorCode.PowerFailure;
                    return false;
                }

                Thread.Sleep(50);

                if (ReadRegister(0x00, ref regMap[0x00]))
                    break;

                if (i == 1)
                {
                    errorCode = OscillatorErrorCode.NoResponse;
                    return false;
                }

                device.TurnOffVdd();
            }

            // Registers 0x20, 0x23 and 0x29 are kept at map offsets 0x14, 0x17 and 0x1d, i.e.
            // address minus 0x0c; DoBurn uses the same offset.
            if (!ReadRegister(0x01, ref regMap[0x01]) ||
                !ReadRegister(0x02, ref regMap[0x02]) ||
                !ReadRegister(0x03, ref regMap[0x03]) ||
                !ReadRegister(0x0d, ref regMap[0x0d]) ||
                !ReadRegister(0x0e, ref regMap[0x0e]) ||
                !ReadRegister(0x0f, ref regMap[0x0f]) ||
                !ReadRegister(0x20, ref regMap[0x14]) ||
                !ReadRegister(0x23, ref regMap[0x17]) ||
                !ReadRegister(0x29, ref regMap[0x1d]))
            {
                errorCode = OscillatorErrorCode.EPPCommunicationFailure;
                return false;
            }

            // Checks the fraction, integer and divider bytes just read, so a part with a frequency
            // already written is not reprogrammed.
            if (IsP4Programmed(regMap))
            {
                errorCode = OscillatorErrorCode.AlreadyProgrammed;
                return false;
            }

            // Puts the part into the state used for the calibration sweep; these bits are set back
            // the other way after the final values are computed.
            ClearBit(ref regMap[0x17], 0x04);

            SetBit(ref regMap[0x0d], 0x07);

            ClearBit(ref regMap[0x14], 0x07);

            SetBit(ref regMap[0x1d], 0x01);

            // Keeps the upper five bits and forces the 3-bit divider field to 3 for the sweep.
            regMap[0x03] = (byte)((regMap[0x03] & 0xF8) | 0x03);

            regMap[0x0e] &= 0xE0;

            if (!WriteRegister(0x03, regMap[0x03]) ||
                !WriteRegister(0x0d, regMap[0x0d]) ||
                !WriteRegister(0x0e, regMap[0x0e]) ||
                !WriteRegister(0x20, regMap[0x14]) ||
                !WriteRegister(0x23, regMap[0x17]) ||
                !WriteRegister(0x29, regMap[0x1d]))
            {

                errorCode = OscillatorErrorCode.EPPCommunicationFailure;
                return false;
            }

            // Each pass writes 10, 50 and 90 to register 0x0f, measures clock 0, and stores MHz
            // times 8. For example, 25,000,000 counts gives 200.
            var percent = new float[] { 10, 50, 90 };
            var freqCalc = new float[3];

            for (var i = 0; i < percent.Length; i++)
            {
                if (!ResetSDI())
                    return false;

                if (!WriteRegister(0x0f, (byte) percent[i]))
                    return false;

                Thread.Sleep(1);

                if (!MeasureFrequency(0))
                    return false;

                freqCalc[i] = (float) clocks[0] / 1000000 * 8;
            }

            // Picks the largest divider exponent keeping 2^divO × target at or below 225 MHz. For
            // 25 MHz, log2(225/25) = log2(9) ≈ 3.17, so divO = 3.
            var divO = (targetFrequency < 112.50e6)
                         ? (int) Math.Floor(Math.Log(225.0e6/targetFrequency, 2))
                         : 1;
            
            var prescale = (targetFrequency < 112.50e6) ? 4 : 2;

            // For 25 MHz: 8 × 25e6 = 200e6, quotient = 200e6 / 18e6 × 4 ≈ 44.444, qInt = 44,
            // qFract = 0.444 × 65536 ≈ 29127. For 120 MHz, divO = 1 and prescale = 2, giving
            // quotient ≈ 26.667, qInt = 26 and qFract = 43690.
            var freqWOut = Math.Pow(2, divO) * targetFrequency;

            var quotient = (freqWOut/18e6) * prescale;
            var qInt = (int) Math.Truncate(quotient);
            var qFract = (int) ((quotient - qInt)*Math.Pow(2, 16));

            // Forecast receives the three calibration points with the internal frequency in MHz
            // offset by ±30; the two results bound the IDAC range.
            var idacLow = Forecast(freqCalc, percent, (float) freqWOut/1000000 - 30);
            var idacHigh = Forecast(freqCalc, percent, (float) freqWOut/1000000 + 30);

            // Half the IDAC span, rounded up, goes into the low five bits of register 0x0e. The
            // lower bound, rounded, becomes the IDAC.
            var SpreadErrG = (int) Math.Ceiling((idacHigh - idacLow)/2);
            var idacG = (int) Math.Round(idacLow, 0);

            // The 16-bit fraction is split low byte first into registers 0 and 1. qInt and divO
            // are masked to 6 and 3 bits, keeping the other bits read from the part.
            regMap[0x00] = (byte) (qFract);
            regMap[0x01] = (byte) (qFract >> 8);
            regMap[0x02] = (byte) ((regMap[0x02] & 0xC0) | (qInt & 0x3F));
            regMap[0x03] = (byte) ((regMap[0x03] & 0xF8) | (divO & 0x07));

            // Bit 4 of register 3 records which prescale was used. It is set for 2, above 112.5
            // MHz, and cleared for 4.
            if (prescale == 2)
                SetBit(ref regMap[0x03], 0x04);
            else
                ClearBit(ref regMap[0x03], 0x04);

            regMap[0x0e] = (byte)((regMap[0x0e] & 0xE0) | (SpreadErrG & 0x1F));
            // IDAC
            regMap[0x0f] = (byte) idacG;

            // Reverses the sweep settings from before calibration, so the part runs from the new
            // values.
            SetBit(ref regMap[0x17], 0x04);

            ClearBit(ref regMap[0x0d], 0x07);

            SetBit(ref regMap[0x14], 0x07);

            // Writes control and IDAC registers before the frequency fields. Register 0x23 is
            // written last, after the divider and fraction are in place.
            if (!WriteRegister(0x0E, regMap[0x0E]) ||
                !WriteRegister(0x0F, regMap[0x0F]) ||
                !WriteRegister(0x0D, regMap[0x0D]) ||
                !WriteRegister(0x20, regMap[0x14]) ||
                !WriteRegister(0x00, regMap[0x00]) ||
                !WriteRegister(0x01, regMap[0x01]) ||
                !WriteRegister(0x02, regMap[0x02]) ||
                !WriteRegister(0x03, regMap[0x03]) ||
                !WriteRegister(0x23, regMap[0x17]))
            {
                errorCode = OscillatorErrorCode.EPPCommunicationFailure;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads three control registers into map offsets (address minus 0x0c) and sets the bits
        /// needed for the burn. Those bits are restored in reverse order afterwards. The result
        /// depends only on the final device status; if any read fails, nothing is written.
        /// </summary>
        private bool DoBurn()
        {
            byte status;
            var buffer = new byte[RegMap_Size];

            if (ReadRegister(0x2C, ref buffer[0x20]) && ReadRegister(0x29, ref buffer[0x1D]) &&
                ReadRegister(0x2E, ref buffer[0x22]))
            {
                ResetSDI();

                SetBit(ref buffer[0x20], 0x07);
                WriteRegister(0x2C, buffer[0x20]);

                ClearBit(ref buffer[0x1D], 0x01);
                WriteRegister(0x29, buffer[0x1D]);

                SetBit(ref buffer[0x22], 0x07);
                WriteRegister(0x2E, buffer[0x22]);

                Thread.Sleep(1);

                // A 50 ms wait precedes status polling, then polling continues every 1 ms until
                // the status is no longer Busy.
                device.WriteCommand(Device.Command.BurnOTP);

                Thread.Sleep(50);

                while ((status = device.GetStatus()) == Device.Status.Busy)
                {
                    Thread.Sleep(1);
                }

                // A failed burn still restores the control bits below, without the NVM reload.
                var burned = status == Device.Status.OK;

                if (burned)
                    ExecuteSDI(new byte[] {0x83, 0x80});

                Thread.Sleep(1);

                ClearBit(ref buffer[0x22], 0x07);
                WriteRegister(0x2E, buffer[0x22]);

                Thread.Sleep(1);

                SetBit(ref buffer[0x1D], 0x01);
                WriteRegister(0x29, buffer[0x1D]);

                ClearBit(ref buffer[0x20], 0x07);
                WriteRegister(0x2C, buffer[0x20]);

                return burned;
            }

            return false;
        }

        public override bool BurnPart()
        {
            if (!SetOscillatorFamily())
                return false;

            // Forces the next UpdateVariant, e.g. from ToString, to re-read registers 0–3 and
            // refresh IsProgrammed after the burn.
            variant = Variant.Unknown;

            return DoBurn();
        }

        #endregion


        #region properties

        public override string ToString()
        {
            // Slots: 0 short package, 1 package, 2 temperature range, 3 tolerance, 4 frequency
            // suffix. Unassigned slots stay null and format as empty text.
            var orderNum = new object[5];

            // Also refreshes the programmed flag that decides slot 4, but only while the variant
            // is still Unknown.
            UpdateVariant();

            // Side effect: every call also sets the inherited datasheet link.
            partDatasheetUrl = Resources.PrdPartP4Url;

            switch (socketCode)
            {
                case Calritor.TimeFlash.Hardware.SocketCode.U7050C:
                    {
                        orderNum[0] = Resources.PrdPartPackage7050Short;
                        orderNum[1] = Resources.PrdPartPackage7050;
                    }
                    break;

                case Calritor.TimeFlash.Hardware.SocketCode.U5032C:
                    {
                        orderNum[0] = Resources.PrdPartPackage5032Short;
                        orderNum[1] = Resources.PrdPartPackage5032;
                    }
                    break;

                case Calritor.TimeFlash.Hardware.SocketCode.U3225C:
                    {
                        orderNum[0] = Resources.PrdPartPackage3225Short;
                        orderNum[1] = Resources.PrdPartPackage3225;
                    }
                    break;

                case Calritor.TimeFlash.Hardware.SocketCode.U2520C:
                    {
                        orderNum[0] = Resources.PrdPartPackage2520Short;
                        orderNum[1] = Resources.PrdPartPackage2520;
                    }
                    break;

                default:
                    {
                        orderNum[0] = Resources.PrdPartFeatureUnknownShort;
                        orderNum[1] = Resources.PrdPartFeatureUnknown;
                    }
                    break;
            }

            // An unlisted tolerance falls back to the 10 ppm text.
            switch (Tolerance)
            {
                case ToleranceEnum.t10PPM:
                    {
                        orderNum[3] = Resources.PrdPartNumber10Ppm;
                    }
                    break;

                case ToleranceEnum.t20PPM:
                    {
                        orderNum[3] = Resources.PrdPartNumber20Ppm;
                    }
                    break;

                case ToleranceEnum.t25PPM:
                    {
                        orderNum[3] = Resources.PrdPartNumber25Ppm;
                    }
                    break;

                case ToleranceEnum.t50PPM:
                    {
                        orderNum[3] = Resources.PrdPartNumber50Ppm;
                    }
                    break;

                default:
                    {
                        orderNum[3] = Resources.PrdPartNumber10Ppm;
                    }
                    break;
            }

            // No default here: an unlisted range leaves slot 2 null.
            switch (TempRange)
            {
                case TempRangeEnum.trCommercial:
                    {
                        orderNum[2] = Resources.PrdPartCommercialTempRangeShort;
                    }
                    break;

                case TempRangeEnum.trExtCommercial:
                    {
                        orderNum[2] = Resources.PrdPartExtCommercialTempRangeShort;
                    }
                    break;

                case TempRangeEnum.trIndustrial:
                    {
                        orderNum[2] = Resources.PrdPartIndustrialTempRangeShort;
                    }
                    break;
            }

            if (IsProgrammed)
                orderNum[4] = String.Format("-{0:000.0000}", ProgramFrequency);

            return String.Format(Resources.PrdPartNumberP4Format, orderNum);
        }

        public override byte OscFamily { get { return DeviceOscFamilyCode.P4; } }

        public override string FamilyName { get { return "DSC8002"; } }

        public override UInt32 MaxVoltage { get { return 3600; } }

        public override UInt32 MinVoltage { get { return 1700; } }

        public override UInt32 MaxCurrent { get { return 18; } }

        public override UInt32 MinCurrent { get { return 1; } }

        public override Int32 DefaultClockIndex { get { return 0; } }

        public override Double MinFrequency { get { return 1.0; } }

        public override Double MaxFrequency { get { return 150.0; } }
        #endregion
    }
}
