/*
 * Packs near-cardinal vectors into small integers: each component rounds and shifts into 0 to 2
 * and takes two bits, and a 3x3 basis packs its three columns into six-bit groups.
 */
#nullable enable
using Unity.Mathematics;

namespace Brivatia
{
  public static class SedimentPacking
  {
    // Works with generated HLSL code
    public static float PackCardinalToFloat(float3 p)
    {
      // The uint is converted to a float by value, not by bit reinterpretation.
      return PackCardinalToUint(p);
    }

    // Works with generated HLSL code
    public static float PackCardinalBasisToFloat(float3x3 m)
    {
      return PackCardinalBasisToUint(m);
    }

    public static float PackCardinalBasisToUint(float3x3 m)
    {
      var packed0 = PackCardinalToUint(m.c0);
      // Each column uses six bits, so the basis needs 18 bits, few enough to convert to float
      // exactly.
      var packed1 = PackCardinalToUint(m.c1) << 6;
      var packed2 = PackCardinalToUint(m.c2) << (6 * 2);
      return packed0 | packed1 | packed2;
    }

    public static uint PackCardinalToUint(float3 p)
    {
      // For (1, -1, 0): rounded and capped at 1, plus 1 gives (2, 0, 1), packed as 2 | 0<<2 | 1<<4
      // = 18.
      uint3 packable = (uint3) (math.min(math.round(p), new float3(1, 1, 1)) + 1);
      return packable.x | (packable.y << 2) | (packable.z << 4);
    }
  }
} // Namespace
#nullable restore
