namespace Calritor.TimeFlash.Hardware
{
    /// <summary>
    /// Oscillator Factory
    /// </summary>
    public class OscillatorFactory
    {
        #region methods

        /// <summary>
        /// Create an appropriate oscillator based on socket
        /// </summary>
        /// <param name="device">Device</param>
        /// <param name="socketCode">Socket</param>
        /// <returns>An instant of <see cref="UniversalOscillator">Universal</see> or <see cref="InvalidOscillator">Invalid</see></returns>
        public static Oscillator createOscillator(Device device, byte socketCode)
        {
            // Socket codes 0x00 through 0x07 get a UniversalOscillator and every higher code gets
            // an InvalidOscillator, so a caller always receives a non-null object.
            if (socketCode <= 0x07)
            {
                return new UniversalOscillator(device, socketCode);
            }
            else
            {
                return new InvalidOscillator(device, socketCode);
            }
        }

        #endregion
    }
}
