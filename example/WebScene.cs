/*
 * Builds several 8 by 8 webs at x 0, 20, 40, 60 and 64.5 and steps frames between changes,
 * printing node state after each. One web is carved by two sculptors and rendered, one recedes and
 * then regrows under an angled cone, one is frozen and then receded, and two are seamed by a
 * connector along their facing columns. Helpers create webs inactive and sculptors validated by
 * hand. Nodes are read from activeNodeNativeArray by index, row times 8 plus column.
 */
using System;
using Unity.Mathematics;
using UnityEngine;

namespace Brivatia.Example
{
    // Webs: laid out, carved by sculptors, receding and freezing under cone effectors, regrowing, queried, seamed, rendered.
    public static class WebScene
    {
        /// <summary>
        /// Creates the web inactive so grid size, edge length, max height and any extra component
        /// types are in place before Awake or OnEnable runs; 8 by 8 gives 64 nodes, indices 0 to
        /// 63.
        /// </summary>
        static SedimentWeb MakeWeb(Vector3 position, params Type[] more)
        {
            var go = new GameObject("Web");
            go.SetActive(false);
            go.transform.position = position;
            var web = go.AddComponent<SedimentWeb>();
            (web.gridExtents, web.edgeLength, web.maxHeight) = (new Vector2Int(8, 8), 0.5f, 2f);
            foreach (var type in more) go.AddComponent(type);
            go.SetActive(true); return web;
        }

        /// <summary>
        /// The sculptor is active at once; OnValidate is called by hand after the fields are set,
        /// as the editor would call it on an inspector change.
        /// </summary>
        static void MakeSculptor(SedimentWebSculptor.Shape shape, Vector3 position)
        {
            var sculptor = new GameObject("Sculptor").AddComponent<SedimentWebSculptor>();
            sculptor.transform.position = position;
            (sculptor.shape, sculptor.innerRadius, sculptor.falloffDistance, sculptor.bounds) = (shape, 0.6f, 0.4f, new Bounds(Vector3.zero, new Vector3(1f, 2f, 1f)));
            sculptor.OnValidate();
        }

        /// <summary>
        /// LookRotation points the cone's local z axis along forward; the action is set after
        /// AddComponent, on an object that is already active.
        /// </summary>
        static SedimentWebConeEffector MakeCone(Vector3 position, Vector3 forward, SedimentWeb.Action action)
        {
            var cone = new GameObject("Cone").AddComponent<SedimentWebConeEffector>();
            cone.transform.SetPositionAndRotation(position, Quaternion.LookRotation(forward));
            cone.action = action; return cone;
        }

        /// <summary>
        /// Each frame is 1/30 s, so 30 frames make one second.
        /// </summary>
        static void Frames(int count) { for (int i = 0; i < count; i++) Host.Frame(1f / 30f); }

        public static void Run()
        {
            Host.Reset(); Host.Start();
            // Both sculptors exist before the carved web at x 20 is built: the sphere is 2 above
            // the web's origin, and the box is offset 3.5 in x and z, which at 0.5 per edge is 7
            // edges, grid (7, 7), index 63.
            MakeSculptor(SedimentWebSculptor.Shape.Sphere, new Vector3(20f, 2f, 0f));
            MakeSculptor(SedimentWebSculptor.Shape.Box, new Vector3(23.5f, 1.5f, 3.5f));
            var carved = MakeWeb(new Vector3(20f, 0f, 0f), typeof(MeshFilter), typeof(SedimentWebRenderer));
            Console.WriteLine($"web: {carved.nodeCount} nodes, last at {carved.GetNodeStaticState(63).localPosition}; maxFill under sphere {carved.GetNodeStaticState(0).maxFill:F2}, box {carved.GetNodeStaticState(63).maxFill:F2}, elsewhere {carved.GetNodeStaticState(27).maxFill:F2}");
            var renderer = carved.GetComponent<SedimentWebRenderer>();
            (renderer.mesh, renderer.material, renderer.transforms) = (new Mesh(), new Material(Shader.Find("Web")), new float4x4[16]);
            // Mesh, material and transforms are assigned before BuildSurfaceMesh is called by
            // hand; the surface mesh is read back at the end through the MeshFilter that MakeWeb
            // added.
            renderer.BuildSurfaceMesh();

            var web = MakeWeb(Vector3.zero);
            // Dropping 1.5 from y 3.5 along (0.3, -1, 0.3) moves 0.45 in x and z and reaches (0.5,
            // 2, 0.5): at 0.5 per edge that is over grid (1, 1), index 9, at the web's maxHeight
            // of 2.
            var cone = MakeCone(new Vector3(0.05f, 3.5f, 0.05f), new Vector3(0.3f, -1f, 0.3f), SedimentWeb.Action.Recede);
            // Six frames give 0.2 s of light, then the cone is disabled rather than destroyed.
            Frames(6); cone.enabled = false;
            var node = web.activeNodeNativeArray[9];
            Console.WriteLine($"recede: node (1,1) fill {node.fillAmount:F2} pushed {node.positionOffset}; fill at (0.75,1,0.75) {web.QueryFillAmount(new Vector3(0.75f, 1f, 0.75f)):F2}");
            // held is read after 60 frames (2 s) without light, and the fill is read again after
            // 30 more (3 s).
            Frames(60); float held = web.activeNodeNativeArray[9].fillAmount; Frames(30);
            Console.WriteLine($"regrow: held at {held:F2} for 2s, {web.activeNodeNativeArray[9].fillAmount:F2} at 3s");

            var frozen = MakeWeb(new Vector3(40f, 0f, 0f));
            // Straight down at an x and z offset of 1.5 from the web at x 40, which is grid (3,
            // 3), index 27.
            var freeze = MakeCone(new Vector3(41.5f, 4f, 1.5f), Vector3.down, SedimentWeb.Action.Freeze);
            // One frame of freezing, then the same cone is switched to Recede for 10 frames (1/3
            // s) before being disabled, so node 27 is read after a receding light has followed the
            // freeze.
            Frames(1); freeze.action = SedimentWeb.Action.Recede; Frames(10); freeze.enabled = false;
            Console.WriteLine($"frozen, then receding light: node (3,3) fill {frozen.activeNodeNativeArray[27].fillAmount:F2}, freezeTimer {frozen.activeNodeNativeArray[27].freezeTimer:F2}");

            // Web A spans x 60 to 63.5 in 0.5 steps and web B starts at 64.5, so A's last column
            // and B's first column are 1 unit apart.
            var (webA, webB) = (MakeWeb(new Vector3(60f, 0f, 0f)), MakeWeb(new Vector3(64.5f, 0f, 0f)));
            var seam = new GameObject("Connector", typeof(MeshFilter));
            seam.SetActive(false); // connector at the origin, webs at x 60 and 64.5
            var connector = seam.AddComponent<SedimentWebConnector>();
            (connector.sedimentWebA, connector.sedimentWebB) = (webA, webB);
            connector.webNodeConnections = new SedimentWebConnector.WebNodeConnection[8];
            // Each of the 8 connections pairs A's column 7 with B's column 0 in the same row j.
            for (int j = 0; j < 8; j++) connector.webNodeConnections[j] = new SedimentWebConnector.WebNodeConnection { nodeGridPositionOnWebA = new Vector2Int(7, j), nodeGridPositionOnWebB = new Vector2Int(0, j) };
            typeof(SedimentWebConnector).GetMethod("OnValidate", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(connector, null); // as the editor does
            seam.SetActive(true);
            // Centred over B's column 0 at row 3 (z 1.5), so the receding light falls on the B
            // side of the seam.
            var seamCone = MakeCone(new Vector3(64.5f, 3.5f, 1.5f), Vector3.down, SedimentWeb.Action.Recede);
            // Eight lit frames, then two more with the cone off before the seam is read.
            Frames(8); seamCone.enabled = false; Frames(2);
            // 3 * 8 + 7 = 31 is A's grid (7, 3) and 3 * 8 = 24 is B's (0, 3), the pair linked by
            // connection 3.
            var (a, b) = (webA.activeNodeNativeArray[3 * 8 + 7], webB.activeNodeNativeArray[3 * 8]);
            Console.WriteLine($"seam row 3: B fill {b.fillAmount:F2}, A sees {a.connectedNodeAmount:F2}; seam vertex {seam.GetComponent<MeshFilter>().sharedMesh.vertices[6 * 3 + 2]}");
            Console.WriteLine($"renderer: surface mesh {carved.GetComponent<MeshFilter>().sharedMesh.vertexCount} vertices, data texture at (0,0) {carved.webNodeDataTexture.GetPixel(0, 0)}");
        }
    }
}
