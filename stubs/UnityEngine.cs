// Stand-in for the Unity engine core (UnityEngine, UnityEngine.Rendering): a plain stand-in, not
// the real engine. Objects, components and transforms live as Unity's do (Awake, Start, Update,
// OnDestroy, Instantiate copying a hierarchy, destroyed objects equal to null); nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using N = System.Numerics;

namespace UnityEngine
{
    public class Object
    {
        private string _name;
        internal bool m_destroyed;

        public virtual string name
        {
            get => _name;
            set => _name = value;
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.m_destroyed, bNull = b is null || b.m_destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);

        public static GameObject Instantiate(GameObject original) =>
            Instantiate(original, null, original.transform.localPosition, original.transform.localRotation);

        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
        {
            Transform source = original.transform;
            Vector3 position = worldPositionStays ? source.position : source.localPosition;
            Quaternion rotation = worldPositionStays ? source.rotation : source.localRotation;
            return Instantiate(original, parent, position, rotation, !worldPositionStays);
        }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation) =>
            Instantiate(original, null, position, rotation);

        // Copies the hierarchy as Unity does: every object and component, the serialized (public)
        // fields, references inside the hierarchy pointed at the copies; then Awake where active.
        private static GameObject Instantiate(GameObject original, Transform parent, Vector3 position, Quaternion rotation, bool local = false)
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = CloneTree(original, map);
            foreach (var pair in map)
            {
                // Only public fields are copied here, public readonly ones included; Unity also
                // copies private fields marked SerializeField and skips readonly fields.
                // Transforms are left out of this pass and CloneTree sets only their local
                // position, rotation and scale, so a RectTransform's anchors, pivot, sizeDelta and
                // anchoredPosition stay at their defaults in the copy, whereas Unity copies them.
                if (pair.Key is Component from && !(from is Transform)) CopyFields(from, pair.Value, map);
            }
            copy.name = original.name + "(Clone)";
            copy.transform.Reparent(parent, false);
            if (local)
            {
                copy.transform.localPosition = position;
                copy.transform.localRotation = rotation;
            }
            else
            {
                copy.transform.position = position;
                copy.transform.rotation = rotation;
            }
            copy.WakeTree();
            return copy;
        }

        private static GameObject CloneTree(GameObject original, Dictionary<Object, Object> map)
        {
            GameObject copy = original.transform is RectTransform ? new GameObject(original.name, typeof(RectTransform)) : new GameObject(original.name);
            copy.m_activeSelf = original.m_activeSelf;
            copy.layer = original.layer;
            map[original] = copy;
            map[original.transform] = copy.transform;
            copy.transform.localPosition = original.transform.localPosition;
            copy.transform.localRotation = original.transform.localRotation;
            copy.transform.localScale = original.transform.localScale;
            foreach (Component component in original.m_components.Skip(1))
            {
                map[component] = copy.Attach((Component)Activator.CreateInstance(component.GetType(), true));
            }
            foreach (Transform child in original.transform.m_children)
            {
                CloneTree(child.gameObject, map).transform.Reparent(copy.transform, false);
            }
            return copy;
        }

        private static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            for (Type type = from.GetType(); type != null && type != typeof(Component) && type != typeof(object); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                {
                    if (!field.IsDefined(typeof(NonSerializedAttribute)) && IsSerialized(field.FieldType))
                    {
                        field.SetValue(to, CopyValue(field.GetValue(from), map));
                    }
                }
            }
        }

        private static bool IsSerialized(Type type)
        {
            if (type.IsArray) return IsSerialized(type.GetElementType());
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) return IsSerialized(type.GetGenericArguments()[0]);
            return type.IsValueType || type == typeof(string) || typeof(Object).IsAssignableFrom(type) ||
                   type.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(type);
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                // A null value stays null in the copy, even for a field whose type is a plain
                // [Serializable] class, which Unity's serializer would fill with a new instance.
                case null:
                case string:
                case ValueType:
                    return value;
                case Object unityObject:
                    return map.TryGetValue(unityObject, out Object inside) ? inside : unityObject;
                case Array array:
                    Array arrayCopy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (int i = 0; i < array.Length; i++) arrayCopy.SetValue(CopyValue(array.GetValue(i), map), i);
                    return arrayCopy;
                case IList list:
                    IList listCopy = (IList)Activator.CreateInstance(list.GetType());
                    foreach (object item in list) listCopy.Add(CopyValue(item, map));
                    return listCopy;
                default:
                    object copy = Activator.CreateInstance(value.GetType(), true);
                    CopyFields(value, copy, map);
                    return copy;
            }
        }

        /// <summary>
        /// Destroys at once in this stub; Unity's Destroy waits until the end of the current frame,
        /// so there the object stays usable, and unequal to null, for the rest of that frame.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);

        public static void DestroyImmediate(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.m_children.ToArray()) DestroyImmediate(child.gameObject);
                foreach (Component component in go.m_components.Skip(1).Reverse().ToArray()) component.Remove();
                go.transform.Reparent(null, false);
                GameObject.s_live.Remove(go);
            }
            else if (obj is Component component)
            {
                component.Remove();
            }
            obj.m_destroyed = true;
        }

        // No scenes are loaded or unloaded here, so every object already lives on.
        public static void DontDestroyOnLoad(Object target)
        {
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_live = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_activeSelf = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            s_live.Add(this);
            foreach (Type type in components.Where(t => t != typeof(RectTransform) && t != typeof(Transform))) AddComponent(type);
        }

        public Transform transform => (Transform)m_components[0];
        public int layer { get; set; }
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => m_activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// No OnDisable is sent on SetActive(false) and no OnEnable on activation here; Unity sends
        /// both to each enabled script whose object changes activeInHierarchy.
        /// </summary>
        public void SetActive(bool value)
        {
            m_activeSelf = value;
            WakeTree();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (type == typeof(RectTransform) && !(transform is RectTransform))
            {
                return transform.BecomeRect();
            }
            Component component = Attach((Component)Activator.CreateInstance(type, true));
            if (activeInHierarchy) component.Wake();
            return component;
        }

        internal Component Attach(Component component)
        {
            component.m_gameObject = this;
            m_components.Add(component);
            return component;
        }

        // Awake for every component not yet woken in this object and its children, where active.
        internal void WakeTree()
        {
            if (!activeInHierarchy) return;
            foreach (Component component in m_components.ToArray()) component.Wake();
            foreach (Transform child in transform.m_children.ToArray()) child.gameObject.WakeTree();
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => m_components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !m_activeSelf) return;
            found.AddRange(m_components.OfType<T>());
            foreach (Transform child in transform.m_children) child.gameObject.Collect(found, includeInactive);
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        internal bool m_awoken;
        internal bool m_started;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;

        public override string name
        {
            get => m_gameObject.name;
            set => m_gameObject.name = value;
        }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);

        internal void Wake()
        {
            if (m_awoken || m_destroyed) return;
            m_awoken = true;
            Send("Awake");
        }

        internal void Remove()
        {
            m_gameObject.m_components.Remove(this);
            if (m_awoken) Send("OnDestroy");
            m_destroyed = true;
        }

        // Calls a Unity message (Awake, Start, Update, OnDestroy) the script declares, public or not.
        internal void Send(string message)
        {
            for (Type type = GetType(); type != typeof(Component); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                if (method != null)
                {
                    method.Invoke(this, null);
                    return;
                }
            }
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain field in this stub: setting it sends nothing, whereas Unity's enabled property
        /// calls OnEnable or OnDisable on the script.
        /// </summary>
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    // The host's frame: what the engine's player loop does once per rendered frame.
    public static class EngineLoop
    {
        /// <summary>
        /// Only Start and Update are run here, in the order objects were created; Unity's player
        /// loop also sends FixedUpdate and LateUpdate, and fixes no order between scripts unless an
        /// execution order is set.
        /// </summary>
        public static void RunFrame(float deltaTime, params KeyCode[] keysDown)
        {
            Time.deltaTime = deltaTime;
            Input.s_keysDown = new HashSet<KeyCode>(keysDown);
            foreach (GameObject go in GameObject.s_live.ToArray())
            {
                foreach (MonoBehaviour script in go.m_components.OfType<MonoBehaviour>().ToArray())
                {
                    if (script.m_destroyed || !script.enabled || !script.m_awoken || !go.activeInHierarchy) continue;
                    if (!script.m_started)
                    {
                        script.m_started = true;
                        script.Send("Start");
                    }
                    script.Send("Update");
                }
            }
            Input.s_keysDown.Clear();
        }
    }

    public class Transform : Component
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent => m_parent;
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];

        public Vector3 position
        {
            // Parent scale is ignored here, while Unity's world position includes it: under a
            // parent scaled by 2, a local offset of 1 lies 1 unit from the parent here and 2 in
            // Unity.
            get => m_parent == null ? localPosition : m_parent.position + m_parent.rotation * localPosition;
            set => localPosition = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * (value - m_parent.position);
        }

        public Quaternion rotation
        {
            get => m_parent == null ? localRotation : m_parent.rotation * localRotation;
            set => localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }

        /// <summary>
        /// Built from this transform's own localScale only, so any parent scale is missing from the
        /// matrix, unlike Unity, which multiplies in the parents' matrices.
        /// </summary>
        public Matrix4x4 localToWorldMatrix => Matrix4x4.TRS(position, rotation, localScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Reparent(parent, worldPositionStays);
            gameObject.WakeTree();
        }

        internal void Reparent(Transform parent, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            m_parent?.m_children.Remove(this);
            m_parent = parent;
            parent?.m_children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
            }
        }

        public void SetAsLastSibling()
        {
            if (m_parent == null) return;
            m_parent.m_children.Remove(this);
            m_parent.m_children.Add(this);
        }

        // A child by name, or by a path of names separated by '/'.
        public Transform Find(string path)
        {
            Transform found = this;
            foreach (string part in path.Split('/'))
            {
                found = found.m_children.FirstOrDefault(c => c.name == part);
                if (found == null) return null;
            }
            return found;
        }

        // AddComponent<RectTransform>() swaps the object's Transform for a RectTransform in place.
        internal RectTransform BecomeRect()
        {
            var rect = new RectTransform { m_gameObject = gameObject, m_parent = m_parent, localPosition = localPosition, localRotation = localRotation, localScale = localScale };
            if (m_parent != null) m_parent.m_children[m_parent.m_children.IndexOf(this)] = rect;
            foreach (Transform child in m_children)
            {
                child.m_parent = rect;
                rect.m_children.Add(child);
            }
            gameObject.m_components[0] = rect;
            return rect;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin;
        public Vector2 anchorMax;
        public Vector2 pivot;
        public Vector2 sizeDelta;
        public Vector2 anchoredPosition;
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
    }

    public enum KeyCode
    {
        Return = 13,
        Escape = 27,
        E = 101,
        KeypadEnter = 271
    }

    public static class Input
    {
        internal static HashSet<KeyCode> s_keysDown = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) => s_keysDown.Contains(key);
    }

    public enum CursorLockMode
    {
        None,
        Locked
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class LayerMask
    {
        // Only Unity's built-in layers carry names here.
        public static string LayerToName(int layer) =>
            layer switch { 0 => "Default", 1 => "TransparentFX", 2 => "Ignore Raycast", 4 => "Water", 5 => "UI", _ => "" };
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Fixed at Null, the device type Unity reports when it runs without graphics.
        /// </summary>
        public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.Null;
    }

    public static class Mathf
    {
        public const float PI = MathF.PI;
        public const float Deg2Rad = MathF.PI / 180f;
        public static float Sin(float f) => MathF.Sin(f);
        public static float Cos(float f) => MathF.Cos(f);
        public static float Abs(float f) => Math.Abs(f);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1E-05f ? this / magnitude : zero;

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);

        internal N.Vector3 ToNumerics() => new N.Vector3(x, y, z);
        internal static Vector3 From(N.Vector3 v) => new Vector3(v.X, v.Y, v.Z);
    }

    public struct Vector4
    {
        public float x, y, z, w;

        public Vector4(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static implicit operator Vector3(Vector4 v) => new Vector3(v.x, v.y, v.z);
    }

    public struct Quaternion
    {
        internal N.Quaternion q;

        public static Quaternion identity => new Quaternion { q = N.Quaternion.Identity };

        public static Quaternion Euler(float x, float y, float z) =>
            new Quaternion { q = N.Quaternion.CreateFromYawPitchRoll(y * Mathf.Deg2Rad, x * Mathf.Deg2Rad, z * Mathf.Deg2Rad) };

        public static Quaternion LookRotation(Vector3 forward) =>
            new Quaternion { q = N.Quaternion.CreateFromRotationMatrix(N.Matrix4x4.CreateWorld(N.Vector3.Zero, -forward.ToNumerics(), N.Vector3.UnitY)) };

        public static Quaternion Inverse(Quaternion rotation) => new Quaternion { q = N.Quaternion.Inverse(rotation.Value) };
        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion { q = N.Quaternion.Concatenate(b.Value, a.Value) };
        public static Vector3 operator *(Quaternion rotation, Vector3 point) => Vector3.From(N.Vector3.Transform(point.ToNumerics(), rotation.Value));

        // A default Quaternion (all zero) counts as no rotation.
        internal N.Quaternion Value => q == default ? N.Quaternion.Identity : q;
    }

    public struct Matrix4x4
    {
        // Held the System.Numerics way (row vectors); Unity's product a * b applies b first.
        internal N.Matrix4x4 m;

        public static Matrix4x4 TRS(Vector3 position, Quaternion rotation, Vector3 scale) => new Matrix4x4
        {
            m = N.Matrix4x4.CreateScale(scale.ToNumerics()) * N.Matrix4x4.CreateFromQuaternion(rotation.Value) * N.Matrix4x4.CreateTranslation(position.ToNumerics())
        };

        public Matrix4x4 inverse => N.Matrix4x4.Invert(m, out N.Matrix4x4 inverted) ? new Matrix4x4 { m = inverted } : default;
        public Quaternion rotation => N.Matrix4x4.Decompose(m, out _, out N.Quaternion r, out _) ? new Quaternion { q = r } : Quaternion.identity;
        public Vector3 lossyScale => N.Matrix4x4.Decompose(m, out N.Vector3 s, out _, out _) ? Vector3.From(s) : Vector3.one;

        public Vector4 GetColumn(int index) => new Vector4(Row(index).X, Row(index).Y, Row(index).Z, Row(index).W);
        public Vector3 MultiplyPoint3x4(Vector3 point) => Vector3.From(N.Vector3.Transform(point.ToNumerics(), m));
        public Vector3 MultiplyVector(Vector3 vector) => Vector3.From(N.Vector3.TransformNormal(vector.ToNumerics(), m));
        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) => new Matrix4x4 { m = b.m * a.m };

        private N.Vector4 Row(int index) => index switch
        {
            0 => new N.Vector4(m.M11, m.M12, m.M13, m.M14),
            1 => new N.Vector4(m.M21, m.M22, m.M23, m.M24),
            2 => new N.Vector4(m.M31, m.M32, m.M33, m.M34),
            _ => new N.Vector4(m.M41, m.M42, m.M43, m.M44)
        };
    }

    public struct Bounds
    {
        public Vector3 center;
        public Vector3 extents;

        public void Encapsulate(Bounds other)
        {
            Vector3 min = Min(center - extents, other.center - other.extents), max = Max(center + extents, other.center + other.extents);
            center = (min + max) * 0.5f;
            extents = (max - min) * 0.5f;
        }

        private static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        private static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public class RectOffset
    {
        public int left, right, top, bottom;

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f);
        public static Color operator *(Color c, float d) => new Color(c.r * d, c.g * d, c.b * d, c.a * d);
    }

    public struct Color32
    {
        public byte r, g, b, a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public class Shader : Object
    {
        /// <summary>
        /// Always returns a new shader under the given name; Unity returns null when no shader has
        /// that name.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        public Shader shader;
        public Color color = Color.white;
        private readonly HashSet<string> _keywords = new HashSet<string>();
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            shader = source.shader;
            color = source.color;
            name = source.name;
            _keywords.UnionWith(source._keywords);
            foreach (var pair in source._colors) _colors[pair.Key] = pair.Value;
        }

        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        /// <summary>
        /// Colours set here are kept apart from the color field, so SetColor("_Color", ...) leaves
        /// color unchanged; in Unity both reach the same main colour property.
        /// </summary>
        public void SetColor(string property, Color value) => _colors[property] = value;
    }

    public class Texture : Object
    {
        public int width;
        public int height;
    }

    public enum TextureFormat
    {
        ARGB32 = 5,
        RGBA32 = 4
    }

    public class Texture2D : Texture
    {
        private Color32[] _pixels;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            Resize(width, height);
        }

        internal void Resize(int newWidth, int newHeight)
        {
            width = newWidth;
            height = newHeight;
            _pixels = new Color32[newWidth * newHeight];
        }

        // Nothing is rendered here, so there is nothing to read back.
        public void ReadPixels(Rect source, int destX, int destY)
        {
        }

        public void Apply()
        {
        }

        public Color32[] GetPixels32() => (Color32[])_pixels.Clone();
    }

    public enum RenderTextureFormat
    {
        ARGB32
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active;
        public int antiAliasing = 1;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
        }

        public void Release()
        {
        }
    }

    public static class ImageConversion
    {
        // Reads the image's size from its PNG header; no pixels are decoded in this stand-in.
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
            // Anything but PNG data gives false here; Unity's LoadImage also decodes JPG.
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(signature)) return false;
            tex.Resize(BigEndian(data, 16), BigEndian(data, 20));
            return true;
        }

        private static int BigEndian(byte[] data, int offset) =>
            data[offset] << 24 | data[offset + 1] << 16 | data[offset + 2] << 8 | data[offset + 3];
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture, rect = rect, name = texture.name };
    }

    public class Mesh : Object
    {
        public Rendering.IndexFormat indexFormat;
        public Color32[] colors32;
        public List<Vector3> vertices = new List<Vector3>();
        public List<Vector3> normals = new List<Vector3>();
        public List<Vector2> uv = new List<Vector2>();
        public List<int> triangles = new List<int>();

        public void SetVertices(List<Vector3> inVertices) => vertices = new List<Vector3>(inVertices);
        public void SetNormals(List<Vector3> inNormals) => normals = new List<Vector3>(inNormals);
        public void SetUVs(int channel, List<Vector2> uvs) => uv = new List<Vector2>(uvs);
        public void SetTriangles(List<int> inTriangles, int submesh) => triangles = new List<int>(inTriangles);

        // Tangents and bounds serve the renderer, which this stand-in does not have.
        public void RecalculateTangents()
        {
        }

        public void RecalculateBounds()
        {
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
        public Bounds bounds;

        public Material[] sharedMaterials
        {
            get => sharedMaterial == null ? new Material[0] : new[] { sharedMaterial };
            // Only the first material is kept, so a renderer given several reads back one; Unity
            // keeps the whole array.
            set => sharedMaterial = value.FirstOrDefault();
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public enum LightType
    {
        Directional = 1,
        Point = 2
    }

    public enum LightShadows
    {
        None
    }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public float range = 10f;
        public Color color = Color.white;
        public float intensity = 1f;
        public LightShadows shadows;
        public int cullingMask = -1;
    }

    public enum CameraClearFlags
    {
        SolidColor = 2
    }

    public class Camera : Behaviour
    {
        public CameraClearFlags clearFlags;
        public Color backgroundColor;
        public int cullingMask = -1;
        public float fieldOfView = 60f;
        public RenderTexture targetTexture;
        public float nearClipPlane = 0.3f;
        public float farClipPlane = 1000f;

        // No graphics device: a render draws nothing.
        public void Render()
        {
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat
    {
        UInt16,
        UInt32
    }

    public enum GraphicsDeviceType
    {
        Null = 4
    }
}
