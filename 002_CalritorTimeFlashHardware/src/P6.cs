namespace Calritor.TimeFlash.Hardware
{
    public partial class P6 : Oscillator
    {
        #region Data fields
        protected IOStandard ioStandard;
        protected ClkOutput clkOutput;
        protected DieRevision dieRev;
        protected ENPolarity enPolarity;
        protected ENBehavior enBehavior;
        protected InputPU inputPU;
        protected OutputPU outputPU;
        protected OutputDrive outputDrive;
        protected DeviceType deviceType;
        int coarseCorrection;
        private Variant variant;
        private EnhancedProgrammedP6 progToPart;
        private bool isP6Programmed;
        private bool p6r4OutKHz;
        #endregion

        #region Public Properties
        /// <summary>
        /// Plain pass-through with no validation, so null or any assigned object is stored as
        /// given.
        /// </summary>
        public EnhancedProgrammedP6 ProgToPart
        {
            get { return progToPart; }
            set { progToPart = value; }
        }
        #endregion
    }
}
