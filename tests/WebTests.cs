/*
 * Runs the sediment web components in a played scene and checks their results. Each test calls
 * Play, builds webs, cones, sculptors, connectors or renderers through the static helpers,
 * advances with Frames, then reads node data from activeNodeNativeArray or GetNodeStaticState.
 * Sculptors are made before the webs they shape. Objects that share a test sit at separate x
 * offsets, each web near its own effectors.
 */
using System;
using System.Reflection;
using Unity.Mathematics;
using UnityEngine;
using Xunit;

namespace Brivatia.Tests
{
    public class WebTests : SceneTest
    {
        // A 4x4 web, 0.5 apart, 2 high, set up before it is enabled; node 5 is (1,1)
        static SedimentWeb MakeWeb(Vector3 position, Action<GameObject, SedimentWeb> setUp = null)
        {
            var go = new GameObject("Web");
            go.SetActive(false);
            go.transform.position = position;
            var web = go.AddComponent<SedimentWeb>();
            (web.gridExtents, web.edgeLength, web.maxHeight) = (new Vector2Int(4, 4), 0.5f, 2f);
            // setUp runs while the object is inactive, so it can change extents or flags or add
            // components (as the renderer test does) before the web's enable-time code runs.
            setUp?.Invoke(go, web);
            go.SetActive(true);
            return web;
        }

        static SedimentWebConeEffector MakeCone(Vector3 position, Vector3 forward, SedimentWeb.Action action)
        {
            var cone = new GameObject("Cone").AddComponent<SedimentWebConeEffector>();
            // LookRotation turns the cone's forward axis along the given direction; that direction
            // need not be normalized.
            cone.transform.SetPositionAndRotation(position, Quaternion.LookRotation(forward));
            cone.action = action;
            return cone;
        }

        static void MakeSculptor(SedimentWebSculptor.Shape shape, Vector3 position, float falloff, float innerRadius = 0.6f, Vector3? boxSize = null, Quaternion? rotation = null)
        {
            var sculptor = new GameObject("Sculptor").AddComponent<SedimentWebSculptor>();
            sculptor.transform.SetPositionAndRotation(position, rotation ?? Quaternion.identity);
            (sculptor.shape, sculptor.innerRadius, sculptor.falloffDistance) = (shape, innerRadius, falloff);
            sculptor.bounds = new Bounds(Vector3.zero, boxSize ?? new Vector3(0.2f, 2f, 0.2f));
            // OnValidate is called by hand after the fields are set, since nothing else runs it
            // here.
            sculptor.OnValidate();
        }

        /// <summary>
        /// The second row shows the web raising an extent of 1 to 2 and capping 200 at 128, so a
        /// 1x200 request yields 256 nodes.
        /// </summary>
        [Theory]
        [InlineData(5, 3, 5, 3)]
        [InlineData(1, 200, 2, 128)]
        public void LaysOutGridOfFullNodes(int x, int y, int expectedX, int expectedY)
        {
            Play();
            var web = MakeWeb(Vector3.zero, (_, w) => w.gridExtents = new Vector2Int(x, y));

            Assert.Equal(expectedX * expectedY, web.activeNodeNativeArray.Length);
            var last = web.GetNodeStaticState(web.nodeCount - 1);
            // The last node sits at the far grid corner at maxHeight: a 5x3 web puts it at (2, 2,
            // 1).
            Assert.Equal(new Vector3((expectedX - 1) * 0.5f, 2f, (expectedY - 1) * 0.5f), last.localPosition);
            Assert.Equal(new Vector2Int(expectedX - 1, expectedY - 1), last.gridPosition);
            Assert.Equal(1f, web.activeNodeNativeArray[web.nodeCount - 1].fillAmount);

            // With the debug surface mesh on, it lays out the same grid
            var debug = MakeWeb(new Vector3(10f, 0f, 0f), (_, w) => (w.gridExtents, w.enableDebugSurfaceMesh) = (new Vector2Int(x, y), true));
            Assert.Equal(expectedX * expectedY, debug.activeNodeNativeArray.Length);
        }

        [Theory]
        [InlineData(SedimentWebSculptor.Shape.Sphere, 2f, 0.5f, 0.841f, 0.903f)] // carves down by its outer radius
        [InlineData(SedimentWebSculptor.Shape.Box, 1.5f, 0.05f, 0.931f, 0.667f)] // down to its bottom, 0.1 with falloff
        public void SculptorLowersMaxFill(SedimentWebSculptor.Shape shape, float height, float expected, float expectedOffNode, float expectedSmall)
        {
            Play();
            MakeSculptor(shape, new Vector3(0.5f, height, 0.5f), 0.4f);
            var web = MakeWeb(Vector3.zero);
            Frames(1);

            Assert.Equal(expected, web.GetNodeStaticState(5).maxFill, 3);
            Assert.Equal(expected, web.activeNodeNativeArray[5].fillAmount, 3);
            // A node's height is fill times maxHeight 2, so a fill of 0.5 would put it at 1.
            Assert.Equal(2f * expected, web.activeNodeNativeArray[5].localCurrentPosition.y, 3);
            Assert.Equal(1f, web.GetNodeStaticState(15).maxFill);

            // Centred off the nodes of a 5x5 web, 1 apart, 3 high: node (4,2) lies 1.118 from a sphere's centre,
            // in the outer half of a box's falloff band, within either's reach
            Action<GameObject, SedimentWeb> fiveByFive = (_, w) => (w.gridExtents, w.edgeLength, w.maxHeight) = (new Vector2Int(5, 5), 1f, 3f);
            MakeSculptor(shape, new Vector3(12.9f, 3.2f, 2f), 0.5f, 1f, new Vector3(1.6f, 2f, 1.6f));
            var offNode = MakeWeb(new Vector3(10f, 0f, 0f), fiveByFive);
            Frames(1);
            // Index 14 is row 2 * 5 + column 4, node (4,2).
            Assert.Equal(expectedOffNode, offNode.GetNodeStaticState(14).maxFill, 3);

            // A small one on a like web: node (3,2) lies past the centre's cell, 0.224 from it, within its 0.5 reach
            MakeSculptor(shape, new Vector3(22.9f, 3.2f, 2f), 0.2f, 0.3f);
            var small = MakeWeb(new Vector3(20f, 0f, 0f), fiveByFive);
            Frames(1);
            // Index 13 is row 2 * 5 + column 3, node (3,2).
            Assert.Equal(expectedSmall, small.GetNodeStaticState(13).maxFill, 3);

            // Turned a quarter about x, the box's height along its z, it carves node (1,1) as the first one does
            MakeSculptor(shape, new Vector3(30.5f, height, 0.5f), 0.4f, boxSize: new Vector3(0.2f, 0.2f, 2f), rotation: Quaternion.Euler(90f, 0f, 0f));
            var turned = MakeWeb(new Vector3(30f, 0f, 0f));
            Frames(1);
            Assert.Equal(expected, turned.GetNodeStaticState(5).maxFill, 3);
        }

        [Fact]
        public void RecedeLowersFillAndPushesNodesAwayFromLight()
        {
            Play();
            var web = MakeWeb(Vector3.zero);
            MakeCone(new Vector3(0.05f, 3.5f, 0.05f), new Vector3(0.3f, -1f, 0.3f), SedimentWeb.Action.Recede);
            Frames(3);

            var node = web.activeNodeNativeArray[5];
            Assert.InRange(node.fillAmount, 0.01f, 0.8f);
            Assert.InRange(node.positionOffset.magnitude, 0.01f, 0.2f);
            // Both the cone's position and its direction have equal x and z parts, so the push on
            // node 5 has equal x and z parts too.
            Assert.Equal(node.positionOffset.x, node.positionOffset.z, 4);
            // The current position is the node's grid position (0.5, _, 0.5) moved by the offset,
            // with height equal to maxHeight times fill.
            Assert.Equal(new Vector3(0.5f + node.positionOffset.x, 2f * node.fillAmount, 0.5f + node.positionOffset.z), node.localCurrentPosition);
            // Node 15 lies outside the cone and keeps its full fill.
            Assert.Equal(1f, web.activeNodeNativeArray[15].fillAmount);
        }

        [Fact]
        public void FrozenNodesHoldFillUnderRecedingLight()
        {
            Play();
            var web = MakeWeb(Vector3.zero);
            var cone = MakeCone(new Vector3(0.5f, 4f, 0.5f), Vector3.down, SedimentWeb.Action.Freeze);
            Frames(1);
            // One frame under the Freeze cone sets the timer to 10.
            Assert.Equal(10f, web.activeNodeNativeArray[5].freezeTimer);

            cone.action = SedimentWeb.Action.Recede;
            Frames(3);
            // Recede only thaws it, unfreezeTimeMultiplier (10) times faster than time
            Assert.Equal(1f, web.activeNodeNativeArray[5].fillAmount);
            Assert.Equal(9f, web.activeNodeNativeArray[5].freezeTimer, 3);
        }

        [Fact]
        public void FillRegrowsAfterTimeBeforeRegrowthStarts()
        {
            Play();
            var web = MakeWeb(Vector3.zero, (_, w) => w.timeBeforeRegrowthStarts = 0.5f);
            var cone = MakeCone(new Vector3(0.05f, 3.5f, 0.05f), new Vector3(0.3f, -1f, 0.3f), SedimentWeb.Action.Recede);
            Frames(2, 0.1f);
            // With the cone off, only regrowth can change fill from here.
            cone.enabled = false;
            float receded = web.activeNodeNativeArray[5].fillAmount;
            Assert.True(receded < 1f);

            Frames(4, 0.1f);
            // Fill holds through the first four frames, which stay within the 0.5 regrowth delay.
            Assert.Equal(receded, web.activeNodeNativeArray[5].fillAmount);
            Frames(4, 0.1f);
            // Within four more frames regrowth has begun.
            Assert.True(web.activeNodeNativeArray[5].fillAmount > receded);
        }

        [Fact]
        public void QueryFillAmountInterpolatesBetweenNodes()
        {
            Play();
            // A box without falloff carves node (1,1) of a web at (10,0,0) down to 0.5 of 2
            MakeSculptor(SedimentWebSculptor.Shape.Box, new Vector3(10.5f, 1.5f, 0.5f), 0f);
            var web = MakeWeb(new Vector3(10f, 0f, 0f));
            Frames(1);

            // Queried right over node (1,1), the result is that node's own value of 0.25.
            Assert.Equal(0.25f, web.QueryFillAmount(new Vector3(10.5f, 1f, 0.5f)), 3);
            // Midway from node (1,1) to the full node (2,1) the value blends linearly: (0.25 + 1)
            // / 2 = 0.625.
            Assert.Equal(0.625f, web.QueryFillAmount(new Vector3(10.75f, 1f, 0.5f)), 3);
            // At the centre of the cell spanning (1,1) to (2,2) the four corners average: (0.25 +
            // 1 + 1 + 1) / 4 = 0.8125.
            Assert.Equal(0.8125f, web.QueryFillAmount(new Vector3(10.75f, 1f, 0.75f)), 3);
            // A point above maxHeight 2 reads as empty.
            Assert.Equal(0f, web.QueryFillAmount(new Vector3(10.5f, 2.5f, 0.5f)));
            // A point at local x -0.5, outside the grid, reads as empty.
            Assert.Equal(0f, web.QueryFillAmount(new Vector3(9.5f, 1f, 0.5f)));
        }

        [Fact]
        public void ConnectorSeamsTwoWebs()
        {
            Play();
            var webA = MakeWeb(Vector3.zero);
            // Web A's last column lies at world x 1.5 and web B's first at 2.5, leaving a 1-unit
            // gap for the seam.
            var webB = MakeWeb(new Vector3(2.5f, 0f, 0f));
            var seam = new GameObject("Connector", typeof(MeshFilter));
            seam.SetActive(false);
            var connector = seam.AddComponent<SedimentWebConnector>();
            (connector.sedimentWebA, connector.sedimentWebB) = (webA, webB);
            connector.webNodeConnections = new SedimentWebConnector.WebNodeConnection[4];
            for (int j = 0; j < 4; j++)
                connector.webNodeConnections[j] = new SedimentWebConnector.WebNodeConnection { nodeGridPositionOnWebA = new Vector2Int(3, j), nodeGridPositionOnWebB = new Vector2Int(0, j) };
            // The editor builds the seam mesh through OnValidate
            var onValidate = typeof(SedimentWebConnector).GetMethod("OnValidate", BindingFlags.NonPublic | BindingFlags.Instance);
            // OnValidate is non-public, so it is found and invoked through reflection while the
            // seam object is still inactive.
            onValidate.Invoke(connector, null);
            seam.SetActive(true);

            // The cone sits near web B's first column and recedes it; two frames after it is
            // turned off, the fills are read.
            var cone = MakeCone(new Vector3(2.3f, 3.5f, 0.5f), new Vector3(0.2f, -1.5f, 0f), SedimentWeb.Action.Recede);
            Frames(3);
            cone.enabled = false;
            Frames(2);

            var mesh = seam.GetComponent<MeshFilter>().sharedMesh;
            // Four connections span three row gaps, giving three quads of 6 vertices each (two
            // triangles with no shared vertices): 3 * 6 = 18.
            Assert.Equal(18, mesh.vertexCount);
            // Index 4 is node (0,1) of web B, one of the seam nodes the cone reached.
            Assert.True(webB.activeNodeNativeArray[4].fillAmount < 1f);
            for (int j = 0; j < 4; j++)
            {
                var a = webA.activeNodeNativeArray[j * 4 + 3];
                var b = webB.activeNodeNativeArray[j * 4];
                // Each side's connectedNodeAmount mirrors its partner's fill.
                Assert.Equal(b.fillAmount, a.connectedNodeAmount);
                Assert.Equal(a.fillAmount, b.connectedNodeAmount);
                // Vertex 6j + 2 of quad j is web B's node in row j at its current world position.
                // Only rows 0 to 2 start a quad.
                if (j < 3) Assert.Equal(webB.transform.TransformPoint(b.localCurrentPosition), mesh.vertices[6 * j + 2]);
            }

            // Cut to one connection, the seam keeps none of its old quads
            connector.webNodeConnections = connector.webNodeConnections[..1];
            onValidate.Invoke(connector, null);
            // With a single connection there is no pair of rows, so the same mesh object is
            // cleared to no vertices.
            Assert.Equal(0, mesh.vertexCount);
        }

        [Fact]
        public void RendererBuildsSurfaceMeshAndFeedsItsMaterial()
        {
            Play();
            var material = new Material(Shader.Find("Web"));
            SedimentWebRenderer renderer = null;
            var web = MakeWeb(Vector3.zero, (go, _) =>
            {
                go.AddComponent<MeshFilter>();
                go.AddComponent<MeshRenderer>().sharedMaterial = material;
                renderer = go.AddComponent<SedimentWebRenderer>();
                (renderer.mesh, renderer.material, renderer.transforms) = (new Mesh(), material, new float4x4[12]);
            });
            renderer.BuildSurfaceMesh();
            Frames(1);

            var mesh = web.GetComponent<MeshFilter>().sharedMesh;
            // A 4x4 grid has 3x3 cells with 6 vertices each: 54.
            Assert.Equal(6 * 3 * 3, mesh.vertexCount);
            // There are as many indices as vertices, so no vertex is shared between triangles.
            Assert.Equal(mesh.vertexCount, mesh.triangles.Length);
            // The first triangle belongs to cell (0,0) at full height 2, stepping 0.5 along z and
            // then along x.
            Assert.Equal(new[] { new Vector3(0f, 2f, 0f), new Vector3(0f, 2f, 0.5f), new Vector3(0.5f, 2f, 0f) }, mesh.vertices[..3]);
            // The material receives the web's own data texture object, not a copy.
            Assert.Same(web.webNodeDataTexture, material.GetTexture("_WebNodeDataTexture"));
            Assert.Equal(8, material.GetTexture("_BoundaryTexture").width);

            // Disabled and enabled again, it gives up its boundary texture for a new one
            var boundary = material.GetTexture("_BoundaryTexture");
            renderer.enabled = false;
            renderer.enabled = true;
            Frames(1);
            // Unity's == reports a destroyed object as null, so disabling the renderer destroyed
            // the old boundary texture.
            Assert.True(boundary == null);
            // Enabling it again creates a new boundary texture of the same width.
            Assert.Equal(8, material.GetTexture("_BoundaryTexture").width);
        }
    }
}
