using Unity.Mathematics;

namespace Brivatia
{
  // A spotlight cast on sediment, in the space of the sediment it is cast on (see SedimentCastSpotlightUtil)
  public struct SedimentCastSpotlightInfo
  {
    public float3 lightOrigin;
    public float3 lightDirection;
    /// <summary>
    /// maxDistance is in the sediment's space, like the origin and direction.
    /// </summary>
    public float maxDistance;
    public float spotAngle;
    public float spotHalfAngleCosineSpace;
    public bool disableGlow;
  }
} // Namespace
