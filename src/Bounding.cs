using Unity.Mathematics;
using UnityEngine;

namespace Brivatia
{
	/// <summary>
	/// Axis-aligned bounds of transformed boxes.
	/// </summary>
	public static class Bounding
	{
		/// The axis-aligned world bounds enclosing the local bounds transformed by the matrix.
		public static Bounds LocalToWorldBounds(Matrix4x4 localToWorld, Bounds localBounds)
		{
			float3 center = localToWorld.MultiplyPoint3x4(localBounds.center);
			float3 extents = localBounds.extents;
			float3 worldExtents = new float3(
				math.abs(localToWorld.m00) * extents.x + math.abs(localToWorld.m01) * extents.y + math.abs(localToWorld.m02) * extents.z,
				math.abs(localToWorld.m10) * extents.x + math.abs(localToWorld.m11) * extents.y + math.abs(localToWorld.m12) * extents.z,
				math.abs(localToWorld.m20) * extents.x + math.abs(localToWorld.m21) * extents.y + math.abs(localToWorld.m22) * extents.z);
			return new Bounds(center, worldExtents * 2f);
		}

		/// The box (center, extents) rotated about the origin: centerOffset is where its center goes (the rotated center),
		/// worldExtents the half size of the axis-aligned box enclosing it.
		public static void LocalToWorldBounds(quaternion rotation, float3 center, float3 extents, ref float3 centerOffset, ref float3 worldExtents)
		{
			centerOffset = math.rotate(rotation, center);
			worldExtents =
				math.abs(math.rotate(rotation, new float3(1f, 0f, 0f))) * extents.x +
				math.abs(math.rotate(rotation, new float3(0f, 1f, 0f))) * extents.y +
				math.abs(math.rotate(rotation, new float3(0f, 0f, 1f))) * extents.z;
		}
	}
}
