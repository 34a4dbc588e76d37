using Unity.Mathematics;

namespace Brivatia
{
	/// <summary>
	/// Packs small normalised values into bytes for data textures.
	/// </summary>
	public static class Packing
	{
		/// Two values in [0, 1] as 4 bits each: x in the low nibble, y in the high nibble (lowest bits first, as SedimentPacking).
		public static byte PackFloat2ToByte(float2 value)
		{
			int2 packable = (int2)math.round(math.saturate(value) * 15f);
			return (byte)(packable.x | (packable.y << 4));
		}
	}
}
