using Unity.Burst;
using Unity.Mathematics;
using UnityEngine;

namespace Brivatia
{
  public static class SedimentCastSpotlightUtil
  {
    /// <summary>
    /// Creates a SedimentCastSpotlightInfo with coordinates in the <paramref name="transform"/>'s local space
    /// </summary>
    /// <param name="transform">The transform with which to execute this effect in local space</param>
    /// <param name="lightOrigin">World space origin of the spotlight</param>
    /// <param name="lightDirection">World space vector of the spotlight direction</param>
    /// <param name="maxDistance">Maximum distance from the spotlight</param>
    /// <param name="disableGlow">Disable the glowing portion of the spotlight (not yet implemented)</param>
    public static SedimentCastSpotlightInfo LocalSpaceSpotlightInfo(
      Transform transform,
      float3 lightOrigin,
      float3 lightDirection,
      float maxDistance,
      float spotAngle,
      bool disableGlow = false
    )
    {
      var info = new SedimentCastSpotlightInfo();
      // Stored in the transform's local space, so node positions passed later must be in that same
      // space.
      info.lightOrigin = transform.InverseTransformPoint(lightOrigin);
      info.lightDirection = transform.InverseTransformDirection(lightDirection);
      info.maxDistance = maxDistance;
      info.spotAngle = spotAngle;
      // Cosine of half the cone angle, e.g. 30 degrees gives cos 15° ≈ 0.966.
      info.spotHalfAngleCosineSpace = math.cos(spotAngle * Mathf.Deg2Rad / 2);
      info.disableGlow = disableGlow;
      return info;
    }

    [BurstCompile]
    public static float CalculateLimitedInverseSquareFalloff(SedimentCastSpotlightInfo spotlight, float3 nodePosition)
    {
      float distance = math.distance(spotlight.lightOrigin, nodePosition);
      // Adding 1 keeps the curve finite at distance zero.
      float maxDistanceByPlusOne = 1 / math.pow(spotlight.maxDistance + 1, 2);
      // Rescaled to 1 at the origin and 0 at maxDistance, and clamped beyond it. With maxDistance
      // 5, distance 1 gives ≈ 0.229.
      return math.saturate(((1 / math.pow(distance + 1, 2)) - maxDistanceByPlusOne) / (1 - maxDistanceByPlusOne));
    }
  }
} // Namespace
