/*
 * Exercises the rendering pieces in order on one reset host. A sediment mesh with one face, an
 * effector and a mesh renderer are wired together on an inactive object. A depth baker is then
 * added and driven through bake, disable and enable, and unbake. An SdfFromTexture runs over the
 * baker's render texture, and a chunk mesh generator is validated by hand. Each step prints sizes,
 * counts or flags read back, and the scene ends with its own Host.Reset.
 */
using System;
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;

namespace Brivatia.Example
{
    // Slat patches over a mesh face drawn by a camera, a depth baker baked and unbaked, an SDF of its texture,
    // and the chunk mesh generator's preview
    public static class RenderingScene
    {
        public static void Run()
        {
            Host.Reset();
            Host.Start();
            new GameObject("Camera").AddComponent<Camera>();

            // The four corners of a 3 by 2 rectangle in the z = 0 plane, reused as UVs; vertCount
            // 4 matches the array, and both transforms are identity.
            var verts = new[] { new Vector4(0, 0, 0, 0), new Vector4(3, 0, 0, 0), new Vector4(3, 2, 0, 0), new Vector4(0, 2, 0, 0) };
            var sediment = new GameObject("Sediment");
            // Inactive while mesh, effector and renderer are wired, so their Awake and OnEnable
            // run only once every reference below is assigned.
            sediment.SetActive(false);
            var mesh = sediment.AddComponent<SedimentMesh>();
            mesh.sedimentFaces = new List<SedimentFace> { new SedimentFace { verts = verts, uvs = verts, clippingPlanes = new Vector4[4], vertCount = 4, transform = Matrix4x4.identity, inverseTransform = Matrix4x4.identity } };
            var effector = sediment.AddComponent<SedimentEffector>();
            effector.geometry = new List<SedimentEffectorGeometry> { new GameObject("Geometry").AddComponent<SedimentEffectorGeometry>() };
            var renderer = sediment.AddComponent<SedimentMeshRenderer>();
            renderer.sedimentMesh = mesh;
            renderer.effector = effector;
            renderer.gridTransform = new GameObject("Grid").transform;
            renderer.slatMaterial = new Material(Shader.Find("Slat"));
            renderer.edgeMaterial = new Material(Shader.Find("Edge"));
            sediment.SetActive(true);
            Host.Frame(1f / 30f); // the renderer lays its patches in LateUpdate, before any camera (the baker's too) draws it

            var baker = new GameObject("DepthBaker").AddComponent<DepthBaker>();
            // Subscribed before the two frames, so updates the baker raises while running live are
            // printed as they happen.
            DepthBaker.textureUpdated += b => Console.WriteLine($"depth texture updated: {b.depthTexture.GetType().Name} {b.depthTexture.width}x{b.depthTexture.height}");
            for (int i = 0; i < 2; i++) Host.Frame(1f / 30f);

            var face = renderer.sedimentRenderers[0];
            Console.WriteLine($"face: {face.patchCount} patches of {face.slatsPerPatch} slats, effector geometries {effector.count}");
            Console.WriteLine($"live depth: {baker.depthTexture.GetType().Name} {baker.depthTexture.width}x{baker.depthTexture.height}");
            baker.Bake();
            Console.WriteLine($"baked: {baker.isBaked}, mips {baker.depthTexture.mipmapCount}");
            // Disabling and re-enabling runs the baker's OnDisable and OnEnable between Bake and
            // Unbake, so Unbake acts on a baker that was re-enabled while baked.
            baker.enabled = false;
            baker.enabled = true;
            baker.Unbake();
            Console.WriteLine($"unbaked: {baker.isBaked}, has depth {baker.hasDepth}");

            // Update runs before result is read, and the using block disposes the SDF once the
            // result has been printed.
            using (var sdf = new SdfFromTexture(baker.depthRenderTexture))
            {
                sdf.Update();
                Console.WriteLine($"sdf result: {sdf.result.width}x{sdf.result.height} {sdf.result.format} created {sdf.result.IsCreated()}");
            }

            var data = ScriptableObject.CreateInstance<SedimentChunkMeshData>();
            // One scale with one mesh named Preview and four entries in each of the other arrays.
            data.scales = new[] { new SedimentChunkMeshData.ScaleData { meshes = new[] { new Mesh { name = "Preview" } }, pivots = new float3[4], sizes = new float3[4], orientations = new int[4], stripes = new int[4] } };
            var generatorObject = new GameObject("Generator");
            // Inactive while meshData is assigned, so the generator starts with its data already
            // set.
            generatorObject.SetActive(false);
            var generator = generatorObject.AddComponent<SedimentChunkMeshGenerator3>();
            generator.meshData = data;
            generatorObject.SetActive(true);
            // DoValidate is called directly after activation; no MeshFilter is added in this
            // scene, so GetComponent would return null and the next line would throw unless the
            // generator provides one.
            generator.DoValidate();
            Console.WriteLine($"generator preview mesh: {generator.GetComponent<MeshFilter>().sharedMesh.name}");
            Host.Reset();
        }
    }
}
