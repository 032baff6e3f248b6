// Stand-in for the Unity engine's other modules that the mod touches (physics, rendering
// components, camera, input, IMGUI, screen), as the game's interop assemblies show them. Physics
// casts rays against box colliders around their transforms; input and IMGUI are driven by the host
// program's commands; nothing is rendered.
namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Mesh : Object { }
    public class Material : Object { }
    public class MeshFilter : Component { public Mesh sharedMesh { get; set; } }
    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get; set; } = Array.Empty<Material>();
    }
    public class MeshRenderer : Renderer { }
    /// <summary>3D text, as the game's price tags show a price.</summary>
    public class TextMesh : Component { public string text { get; set; } = ""; }
    public class Canvas : Behaviour { }

    public class Collider : Component
    {
        public bool isTrigger { get; set; }
        public bool enabled { get; set; } = true;
    }

    /// <summary>A box of <see cref="size"/> around <see cref="center"/>, in its transform's frame.</summary>
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public static class Physics
    {
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            var dir = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (var box in Object.FindObjectsOfType<BoxCollider>())
            {
                if (!box.enabled || box.isTrigger && query == QueryTriggerInteraction.Ignore) continue;
                if ((layerMask & (1 << box.gameObject.layer)) == 0) continue;
                if (Enter(box, origin, dir, out float t) && t <= maxDistance)
                    hits.Add(new RaycastHit { point = origin + dir * t, distance = t, collider = box });
            }
            return hits.ToArray();
        }

        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance)
        {
            var all = RaycastAll(ray.origin, ray.direction, maxDistance, ~0, QueryTriggerInteraction.UseGlobal);
            hit = all.OrderBy(h => h.distance).FirstOrDefault();
            return all.Length > 0;
        }

        /// <summary>Slab test in the box's own frame: the distance along the ray where it enters.</summary>
        private static bool Enter(BoxCollider box, Vector3 origin, Vector3 dir, out float t)
        {
            var tr = box.transform;
            var o = tr.InverseTransformPoint(origin) - box.center;
            var d = tr.InverseTransformPoint(origin + dir) - box.center - o;
            float scale = d.magnitude;
            t = 0;
            if (scale < 1e-9f) return false;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            float[] os = { o.x, o.y, o.z }, ds = { d.x, d.y, d.z }, hs = { box.size.x / 2, box.size.y / 2, box.size.z / 2 };
            for (int i = 0; i < 3; i++)
            {
                if (MathF.Abs(ds[i]) < 1e-9f)
                {
                    if (os[i] < -hs[i] || os[i] > hs[i]) return false;
                    continue;
                }
                float a = (-hs[i] - os[i]) / ds[i], b = (hs[i] - os[i]) / ds[i];
                near = MathF.Max(near, MathF.Min(a, b));
                far = MathF.Min(far, MathF.Max(a, b));
            }
            if (far < 0 || near > far) return false;
            // The local parameter counts in world units, since d is one world unit of the ray.
            t = MathF.Max(near, 0);
            return true;
        }
    }

    public class Camera : Behaviour
    {
        /// <summary>The player's view: the first enabled camera tagged as the main one.</summary>
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.IsMain);
        public bool IsMain { get; set; }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        G = 103, T = 116,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
        PageUp = 280, PageDown = 281,
        F7 = 288, F8 = 289, F9 = 290,
        LeftBracket = 91, RightBracket = 93,
        RightShift = 303, LeftShift = 304,
    }

    /// <summary>Keys and typed text of the current frame, set by the host's frame loop.</summary>
    public static class Input
    {
        internal static readonly HashSet<KeyCode> Down = new(), Held = new();
        public static string inputString { get; internal set; } = "";
        public static bool GetKeyDown(KeyCode k) => Down.Contains(k);
        public static bool GetKey(KeyCode k) => Held.Contains(k) || Down.Contains(k);

        /// <summary>The next frame: these keys go down (the held ones stay held) and this text is typed.</summary>
        public static void SetFrame(IEnumerable<KeyCode> down, IEnumerable<KeyCode> held, string typed)
        {
            Down.Clear(); Held.Clear();
            foreach (var k in down) Down.Add(k);
            foreach (var k in held) Held.Add(k);
            inputString = typed ?? "";
        }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
    }

    /// <summary>Immediate-mode GUI: each call draws a control into this frame's list; a button
    /// reports the click that the host made on it.</summary>
    public static class GUI
    {
        public sealed record Control(string Kind, Rect Rect, string Text);
        internal static List<Control> Drawing = new();
        /// <summary>What the last finished frame drew.</summary>
        public static IReadOnlyList<Control> LastFrame { get; private set; } = new List<Control>();
        /// <summary>The text of the button the host clicked, consumed by the next frame's draw.</summary>
        public static string PendingClick { get; set; }
        private static string _clickThisFrame;

        public static void BeginFrame() { Drawing = new List<Control>(); _clickThisFrame = PendingClick; PendingClick = null; }
        public static void EndFrame() => LastFrame = Drawing;

        public static void Label(Rect r, string text) => Drawing.Add(new("label", r, text));
        public static void Box(Rect r, string text) => Drawing.Add(new("box", r, text));
        public static bool Button(Rect r, string text)
        {
            Drawing.Add(new("button", r, text));
            if (_clickThisFrame == null || _clickThisFrame != text) return false;
            _clickThisFrame = null;
            return true;
        }
    }
}
