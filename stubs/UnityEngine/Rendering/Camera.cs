// Stand-in for UnityEngine.Camera (the engine is not here): holds its settings and does the real projection maths
// (perspective, from its transform's position and rotation and its pixel rect on the screen or its target texture);
// nothing is drawn. Render() sends OnPreCull, OnPreRender and OnPostRender to the enabled scripts on the camera's object
// and raises onPreCull and onPostRender for it, with Camera.current set meanwhile; the frame loop renders no camera.
using System;

namespace UnityEngine
{
    public sealed partial class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);

        public static CameraCallback onPreCull;
        public static CameraCallback onPostRender;

        private const float NearClipPlane = 0.3f;
        private float[] cullDistances = new float[32];

        // The camera being rendered, only while Render() runs.
        public static Camera current { get; private set; }

        public float fieldOfView { get; set; } = 60f;
        public float farClipPlane { get; set; } = 1000f;
        public float orthographicSize { get; set; } = 5f;
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public RenderTexture targetTexture { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public int cullingMask { get; set; } = -1;
        public int eventMask { get; set; } = -1;
        public DepthTextureMode depthTextureMode { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;

        public float[] layerCullDistances
        {
            get => (float[])cullDistances.Clone();
            set
            {
                if (value == null || value.Length != 32)
                {
                    Debug.LogError("Array needs to contain exactly 32 floats for layerCullDistances.");
                    return;
                }
                cullDistances = (float[])value.Clone();
            }
        }

        public void Render()
        {
            Camera previous = current;
            current = this;
            try
            {
                onPreCull?.Invoke(this);
                SendToScripts("OnPreCull");
                SendToScripts("OnPreRender");
                SendToScripts("OnPostRender");
                onPostRender?.Invoke(this);
            }
            finally
            {
                current = previous;
            }
        }

        private void SendToScripts(string message)
        {
            foreach (MonoBehaviour script in GetComponents<MonoBehaviour>())
            {
                System.Reflection.MethodInfo method = StandIn.Messages.FindMethod(script.GetType(), message, null);
                if (script.isActiveAndEnabled && method != null && method.GetParameters().Length == 0)
                    StandIn.Messages.Call(method, script, null);
            }
        }

        // The rect in pixels of the screen or of the target texture.
        private Rect PixelRect()
        {
            float w = targetTexture != null ? targetTexture.width : Screen.width;
            float h = targetTexture != null ? targetTexture.height : Screen.height;
            Rect r = rect;
            return new Rect(r.x * w, r.y * h, r.width * w, r.height * h);
        }

        private float Aspect()
        {
            Rect p = PixelRect();
            return p.height > 0f ? p.width / p.height : 1f;
        }

        private float TanHalfFov() => MathF.Tan(fieldOfView * 0.5f * MathF.PI / 180f);

        public Matrix4x4 projectionMatrix
        {
            get
            {
                float f = 1f / TanHalfFov();
                float n = NearClipPlane;
                float fa = farClipPlane;
                return new Matrix4x4
                {
                    m00 = f / Aspect(),
                    m11 = f,
                    m22 = (fa + n) / (n - fa),
                    m23 = 2f * fa * n / (n - fa),
                    m32 = -1f,
                };
            }
        }

        // World to camera space, which looks down -z as OpenGL's does.
        public Matrix4x4 worldToCameraMatrix
        {
            get
            {
                Quaternion q = transform.rotation;
                Vector3 p = transform.position;
                Vector3 right = RenderMath.Rotate(q, Vector3.right);
                Vector3 up = RenderMath.Rotate(q, Vector3.up);
                Vector3 fwd = RenderMath.Rotate(q, Vector3.forward);
                return new Matrix4x4
                {
                    m00 = right.x, m01 = right.y, m02 = right.z, m03 = -RenderMath.Dot(right, p),
                    m10 = up.x, m11 = up.y, m12 = up.z, m13 = -RenderMath.Dot(up, p),
                    m20 = -fwd.x, m21 = -fwd.y, m22 = -fwd.z, m23 = RenderMath.Dot(fwd, p),
                    m33 = 1f,
                };
            }
        }

        // Viewport: (0,0) bottom left to (1,1) top right of the camera's rect; z is the distance along its forward.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = RenderMath.Rotate(RenderMath.Inverse(transform.rotation), position - transform.position);
            float t = TanHalfFov();
            return new Vector3(0.5f + local.x / (2f * local.z * t * Aspect()), 0.5f + local.y / (2f * local.z * t), local.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position) => ViewportToScreenPoint(WorldToViewportPoint(position));

        public Vector3 ViewportToScreenPoint(Vector3 position)
        {
            Rect p = PixelRect();
            return new Vector3(p.x + position.x * p.width, p.y + position.y * p.height, position.z);
        }

        private Vector3 ScreenToViewportPoint(Vector3 position)
        {
            Rect p = PixelRect();
            return new Vector3((position.x - p.x) / p.width, (position.y - p.y) / p.height, position.z);
        }

        // The camera-space direction through a viewport point, with z = 1.
        private Vector3 ViewportDirection(Vector3 viewport)
        {
            float t = TanHalfFov();
            return new Vector3((2f * viewport.x - 1f) * t * Aspect(), (2f * viewport.y - 1f) * t, 1f);
        }

        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            Vector3 local = ViewportDirection(ScreenToViewportPoint(position)) * position.z;
            return transform.position + RenderMath.Rotate(transform.rotation, local);
        }

        // Starts on the near plane and goes from the camera through the screen point.
        public Ray ScreenPointToRay(Vector3 pos)
        {
            Vector3 direction = RenderMath.Rotate(transform.rotation, ViewportDirection(ScreenToViewportPoint(pos)));
            return new Ray(transform.position + direction * NearClipPlane, direction);
        }
    }
}
