namespace Calritor.TimeFlash.Hardware
{
	public static class OscillatorErrorCode
	{
		/// <summary>
		/// NoError is 0 and Unknown is 255; the remaining codes are numbered 1 to 10.
		/// </summary>
		public const byte NoError = 0;
		public const byte Unknown = 255;
		public const byte NoResponse = 1;
		public const byte AlreadyProgrammed = 2;
		public const byte WrongPart = 3;
		public const byte IncompatibleFrequency = 4;
		public const byte EPPCommunicationFailure = 5;
		public const byte PowerFailure = 6;
		public const byte WrongSocket = 7;
		public const byte WrongP6Part = 8;
		public const byte ClockWorksFileError = 9;
		public const byte ConfigurationError = 10;
	}
}
