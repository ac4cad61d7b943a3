/*
 * Socket codes, where each P-prefixed name has a U-prefixed twin with the same value.
 */
namespace Calritor.TimeFlash.Hardware
{
	public static class SocketCode
	{
		/// <summary>
		/// 255 masked with 0x1F keeps five bits, giving 31, above all listed codes.
		/// </summary>
		public const byte Unknown = 255 & 0x1F;

		public const byte P57050C = 4;
		public const byte P55032C = 5;
		public const byte P53225C = 6;
		public const byte P62016C = 0;
		public const byte P61612C = 1;
		public const byte P62520C = 2;
		public const byte P5PIN14 = 3;
		public const byte P5PIN20 = 7;

		public const byte U7050C = 4;
		public const byte U5032C = 5;
		public const byte U3225C = 6;
		public const byte U2520C = 2;
		public const byte U2016C = 0;
		public const byte U1612C = 1;
		public const byte UPIN14 = 3;
		public const byte UPIN20 = 7;
	}
}
