// Stand-in for the Unity engine: objects in a transform tree, bodies, rays, gravity, time.
namespace UnityEngine;

public record struct Vector3(float x, float y, float z)
{
    public static Vector3 up => new(0.0f, 1.0f, 0.0f);

    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);

    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);

    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);

    public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
}

public struct Color
{
    /// <summary>
    /// All five colors are left zeroed here, unlike Unity, where each holds its named color.
    /// </summary>
    public static Color cyan, white, yellow, green, red;
}

public static class Mathf
{
    public static bool Approximately(float a, float b) => MathF.Abs(a - b) < 1e-5f;
}

public static class Time
{
    public static float time;
    public static float fixedDeltaTime = 0.02f;
}

public class Object
{
    private static readonly List<Object> _live = new();
    private static int _lastId;
    private readonly int _id = ++_lastId;

    public Object() => _live.Add(this);

    public int GetInstanceID() => _id;

    public static T[] FindObjectsOfType<T>() where T : Object => _live.OfType<T>().ToArray();

    /// <summary>
    /// The object leaves the live list at once, whereas Unity delays destruction until the end of
    /// the frame.
    /// </summary>
    public static void Destroy(Object obj) => _live.Remove(obj);
}

public class Component : Object
{
    public Transform transform;

    public T GetComponentInParent<T>() where T : Component
    {
        return FindObjectsOfType<T>().FirstOrDefault(c => c.transform == transform)
            ?? transform.parent?.GetComponentInParent<T>();
    }
}

public class Transform : Component
{
    public Transform parent;
    public Vector3 position;
    public Vector3 forward = new(0.0f, 0.0f, 1.0f);

    public Transform() => transform = this;

    public Transform root => parent?.root ?? this;

    public T AddComponent<T>() where T : Component, new() => new T { transform = this };

    public bool IsChildOf(Transform parent) => this == parent || this.parent?.IsChildOf(parent) == true;

    public T[] GetComponentsInChildren<T>() where T : Component
    {
        return FindObjectsOfType<T>().Where(c => c.transform.IsChildOf(this)).ToArray();
    }

    public T GetComponentInChildren<T>() where T : Component => GetComponentsInChildren<T>().FirstOrDefault();
}

public class MonoBehaviour : Component
{
    public bool enabled = true;
}

public enum ForceMode
{
    Acceleration
}

public class Rigidbody : Component
{
    public Vector3 velocity;
    public bool isKinematic;

    public void AddForce(Vector3 force, ForceMode mode) => velocity += force * Time.fixedDeltaTime;
}

public class Collider : Component
{
    public float radius;
}

public record struct RaycastHit(Collider collider, float distance);

public static class Physics
{
    public static Vector3 gravity = new(0.0f, -9.81f, 0.0f);

    /// <summary>
    /// Every collider is treated as a sphere of its radius, and the direction is used as given.
    /// Unity, by contrast, normalizes the direction and uses each collider's real shape.
    /// </summary>
    public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance)
    {
        return (from collider in Object.FindObjectsOfType<Collider>()
            let toCentre = collider.transform.position - origin
            let along = Vector3.Dot(toCentre, direction)
            let distance = along - MathF.Sqrt(collider.radius * collider.radius - Vector3.Dot(toCentre, toCentre)
                + along * along)
            where distance >= 0.0f && distance <= maxDistance
            select new RaycastHit(collider, distance)).ToArray();
    }
}
