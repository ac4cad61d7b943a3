/*
 * Holds six byte settings and a part number for one programmed device, counts two instances as
 * equal when those six bytes match, and uses the part number as its text.
 */
using Calritor.TimeFlash.Hardware;
using System.Resources;

namespace Calritor.TimeFlash.Hardware {
    public class EnhancedProgrammedP5 {

        public byte io_pue0;
        public byte io_pde0;
        public byte drvr1_of;
        public byte drvr1_dl;
        public byte en_polarity;
        public byte en_tristate;
        public string partNumber;

        public EnhancedProgrammedP5(byte io_pue0, byte io_pde0, byte drvr1_of, byte drvr1_dl, byte en_polarity, byte en_tristate, string partNumber) {
            this.io_pue0 = io_pue0;
            this.io_pde0 = io_pde0;
            this.drvr1_of = drvr1_of;
            this.drvr1_dl = drvr1_dl;
            this.en_polarity = en_polarity;
            this.en_tristate = en_tristate;
            this.partNumber = partNumber;
        }

        public override bool Equals(object obj) {

            try {
                // When obj is null or of another type, this cast gives null, reading comp's fields
                // throws, and the empty catch turns that into a false result.
                EnhancedProgrammedP5 comp = obj as EnhancedProgrammedP5;

                if (comp.io_pue0 == this.io_pue0 &&
                    comp.io_pde0 == this.io_pde0 &&
                    comp.drvr1_dl == this.drvr1_dl &&
                    comp.drvr1_of == this.drvr1_of &&
                    comp.en_polarity == this.en_polarity &&
                    comp.en_tristate == this.en_tristate) return true;

            } catch { }

            return false;
        }

        /// <summary>
        /// Returns only the part number, so two instances that are equal by their bytes can still
        /// show different text.
        /// </summary>
        public override string ToString() {
            return this.partNumber;
        }
    }
}
