/*
 * Extends Oscillator with fields for output settings, a coarse correction value and programming
 * flags, and exposes the programmed-part record through one property.
 */
namespace Calritor.TimeFlash.Hardware
{
    public partial class P6 : Oscillator
    {
        #region Data fields
        protected IOStandard ioStandard;
        protected ClkOutput clkOutput;
        protected OutputPU outputPU;
        int coarseCorrection;
        private bool isP6Programmed;
        private bool p6r4OutKHz;
        #endregion

        #region Public Properties
        /// <summary>
        /// Reads and writes progToPart directly, with no validation or side effects.
        /// </summary>
        public EnhancedProgrammedP6 ProgToPart
        {
            get { return progToPart; }
            set { progToPart = value; }
        }
        #endregion
    }
}
