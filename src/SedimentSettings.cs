/*
 * Holds tuning values and asset references for the sediment simulation, its chunks and its puddles
 * in one asset, reached through the static instance property. That property loads the asset named
 * SedimentSettings from a Resources folder on first read and caches it. If no such asset exists,
 * Resources.Load gives null, nothing is cached, and each later read tries the load again.
 */
using UnityEngine;

namespace Brivatia
{
	// Project-wide sediment settings, loaded from Resources/SedimentSettings
	public class SedimentSettings : ScriptableObject
	{
		private static SedimentSettings s_Instance;

		public static SedimentSettings instance
		{
			get
			{
				// Unity's overloaded == also treats a destroyed asset as null, so the asset is
				// loaded again.
				if (s_Instance == null)
					s_Instance = Resources.Load<SedimentSettings>("SedimentSettings");

				return s_Instance;
			}
		}

		[Header("Simulation")]
		public float sedimentMeltRate = 1f;
		public float sedimentRegrowRate = 1f;
		/// <summary>
		/// The value 1 sets only bit 0, which is the Default layer.
		/// </summary>
		public LayerMask lightObstructionLayers = 1;

		[Header("Chunks")]
		public float sedimentChunkVolumePerParticle = 1f;
		public float sedimentChunkFreezeParticleDensityScalar = 1f;
		public float sedimentChunkGlowCooldownTime = 1f;
		public float sedimentChunkFractureCooldownTime = 9f;
		public float sedimentChunkRegrowGlowCooldownTime = 1f;
		public float sedimentChunkMeltGlowDistance = 0.4f;
		public float sedimentChunkBevelSize = 0.05f;
		public Material sedimentChunkStaticMeshMaterial;
		public ParticleSystem sedimentChunkMeltParticles;
		public ParticleSystem sedimentChunkFreezeParticles;

		[Header("Puddles")]
		public float sedimentPuddleMeltRateMultiplier = 1f;
		public float sedimentPuddleExpandChargeLightVolume = 1f;
		public float sedimentPuddleHeight = 0.1f;
		public float sedimentPuddleInstanceScale = 1f;
		public Vector2 sedimentPuddleInstanceSpacing = new Vector2(0.25f, 0.25f);
		public Mesh sedimentPuddleInstanceMesh;
		public Material sedimentPuddleDebugMaterial;
		public Material sedimentPuddleInstanceMaterial;
		public Material sedimentPuddleDataTextureMaterial;
		public ParticleSystem sedimentPuddleLiquidAmbientParticles;
		public ParticleSystem sedimentPuddleFrozenAmbientParticles;
		public ParticleSystem sedimentPuddleMeltingParticles;
		public ParticleSystem sedimentPuddleFreezeParticles;
	}
}
