// Stand-in for UnityEngine.Camera and GeometryUtility's frustum planes (part of the Unity stand-in, not the engine):
// view settings, the matrices they give, and Render(), which raises RenderPipelineManager.beginCameraRendering
// then runs the custom passes.
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        internal HDCamera m_HDCamera;

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float aspect { get; set; } = 1f;
        public int cullingMask { get; set; } = -1;

        // Camera space looks down -Z, and ignores the transform's scale.
        public Matrix4x4 worldToCameraMatrix
        {
            get
            {
                var flip = Matrix4x4.Scale(new Vector3(1f, 1f, -1f));
                if (m_GameObject == null) return flip;
                return flip * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            }
        }

        // OpenGL convention, as Unity reports it: clip space depth from -1 (near) to 1 (far).
        public Matrix4x4 projectionMatrix
        {
            get
            {
                float n = nearClipPlane, f = farClipPlane;
                var m = new Matrix4x4();
                if (orthographic)
                {
                    m.m00 = 1f / (orthographicSize * aspect);
                    m.m11 = 1f / orthographicSize;
                    m.m22 = -2f / (f - n);
                    m.m23 = -(f + n) / (f - n);
                    m.m33 = 1f;
                }
                else
                {
                    float cot = 1f / (float)System.Math.Tan(fieldOfView * System.Math.PI / 360.0);
                    m.m00 = cot / aspect;
                    m.m11 = cot;
                    m.m22 = -(f + n) / (f - n);
                    m.m23 = -2f * f * n / (f - n);
                    m.m32 = -1f;
                }
                return m;
            }
        }

        // Renders whether or not the camera is enabled, as Unity's Camera.Render does.
        public void Render()
        {
            var context = new ScriptableRenderContext();
            RenderPipelineManager.BeginCameraRendering(context, this);
            if (m_HDCamera == null) m_HDCamera = new HDCamera(this);
            var ctx = new CustomPassContext(context, new CommandBuffer { name = "Custom Pass" }, m_HDCamera);
            foreach (var volume in Object.FindObjectsOfType<CustomPassVolume>())
            {
                if (volume.isActiveAndEnabled) volume.Execute(ctx);
            }
            Graphics.ExecuteCommandBuffer(ctx.cmd);
        }
    }

    public static class GeometryUtility
    {
        // Left, right, bottom, top, near, far; the normals point into the frustum.
        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes)
        {
            var m = camera.projectionMatrix * camera.worldToCameraMatrix;
            var row3 = new Vector4(m.m30, m.m31, m.m32, m.m33);
            for (int i = 0; i < 6; i++)
            {
                int axis = i / 2;
                var row = new Vector4(m[axis, 0], m[axis, 1], m[axis, 2], m[axis, 3]);
                var p = i % 2 == 0 ? row3 + row : row3 - row;
                var normal = new Vector3(p.x, p.y, p.z);
                float length = normal.magnitude;
                planes[i] = new Plane(normal / length, p.w / length);
            }
        }

        // True when the box is not wholly behind any of the planes
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            foreach (var plane in planes)
            {
                var n = plane.normal;
                var farthest = bounds.center + Vector3.Scale(bounds.extents, new Vector3(Mathf.Sign(n.x), Mathf.Sign(n.y), Mathf.Sign(n.z)));
                if (plane.GetDistanceToPoint(farthest) < 0f) return false;
            }
            return true;
        }
    }
}
