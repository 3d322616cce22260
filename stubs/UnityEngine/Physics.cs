// Stand-in for Unity's physics: colliders and rigidbodies keep their settings as data; Physics queries test the world-space bounds of enabled colliders of active objects (no physics engine).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

public struct LayerMask
{
    // The project's layers: Unity's built-in ones and the game's.
    private static readonly string[] s_Names = ("Default,TransparentFX,Ignore Raycast,,Water,UI,,,effect,character,piece,terrain,item,ghost,"
        + "character_trigger,static_solid,piece_nonsolid,character_net,character_ghost,hitbox,character_noenv,vehicle,blocker,viewblock,"
        + "WaterVolume,weapon,smoke,pathblocker,mist,Hidden,skybox,camera_blocker").Split(',');
    public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(s_Names, layerName);
    public static int GetMask(params string[] layerNames) => layerNames.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (m, l) => m | 1 << l);
}

public struct RaycastHit
{
    public Vector3 point { get; set; }
    public Vector3 normal { get; set; }
    public float distance { get; set; }
    public Collider collider { get; internal set; }
}

public class Collider : Component
{
    public bool enabled { get; set; } = true;
    public bool isTrigger { get; set; }
    // World-space box around the collider.
    public Bounds bounds => Physics.TransformBounds(transform.localToWorldMatrix, LocalBounds());
    internal virtual Bounds LocalBounds() => default;
}

public class BoxCollider : Collider
{
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = Vector3.one;
    internal override Bounds LocalBounds() => new(center, size);
}

public class SphereCollider : Collider
{
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;
    internal override Bounds LocalBounds() => new(center, Vector3.one * (2f * radius));
}

public class CapsuleCollider : Collider
{
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;
    public float height { get; set; } = 2f;
    public int direction { get; set; } = 1;
    internal override Bounds LocalBounds()
    {
        var size = Vector3.one * (2f * radius);
        size[direction] = Math.Max(height, 2f * radius);
        return new(center, size);
    }
}

public class MeshCollider : Collider
{
    public Mesh sharedMesh { get; set; }
    internal override Bounds LocalBounds() => sharedMesh?.bounds ?? default;
}

/// <summary>
/// Has no members in this stub, unlike Unity's Rigidbody, so adding one changes nothing in the
/// queries below.
/// </summary>
public class Rigidbody : Component
{
}

public static class Physics
{
    public const int DefaultRaycastLayers = -5;
    public const int AllLayers = -1;
    public static bool queriesHitTriggers { get; set; } = true;
    /// <summary>
    /// Empty, which is enough here since every query reads the current transforms directly.
    /// </summary>
    public static void SyncTransforms() { }

    internal static Bounds TransformBounds(Matrix4x4 m, Bounds local)
    {
        Vector3 e = local.extents, ax = m.MultiplyVector(new Vector3(e.x, 0f, 0f)), ay = m.MultiplyVector(new Vector3(0f, e.y, 0f)), az = m.MultiplyVector(new Vector3(0f, 0f, e.z));
        var ext = new Vector3(Math.Abs(ax.x) + Math.Abs(ay.x) + Math.Abs(az.x), Math.Abs(ax.y) + Math.Abs(ay.y) + Math.Abs(az.y), Math.Abs(ax.z) + Math.Abs(ay.z) + Math.Abs(az.z));
        return new Bounds(m.MultiplyPoint3x4(local.center), ext * 2f);
    }

    private static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction qti)
    {
        bool triggers = qti == QueryTriggerInteraction.Collide || qti == QueryTriggerInteraction.UseGlobal && queriesHitTriggers;
        return Registry.LiveGameObjects().Where(go => go.activeInHierarchy && (layerMask & 1 << go.layer) != 0)
            .SelectMany(go => go.m_Components.OfType<Collider>()).Where(c => c.enabled && (triggers || !c.isTrigger));
    }

    // Hits along the ray, nearest first; a ray starting inside a collider does not hit it.
    private static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction qti)
    {
        var hits = new List<RaycastHit>();
        var ray = new Ray(origin, direction);
        foreach (var col in Candidates(layerMask, qti))
        {
            // The ray is tested against the collider's world-space box, so a sphere, capsule or
            // mesh collider can be hit near a box corner where Unity's exact shape test would miss
            // it.
            Bounds b = col.bounds;
            if (b.Contains(origin) || !b.IntersectRay(ray, out float d) || d > maxDistance) continue;
            Vector3 p = ray.GetPoint(d), n = Vector3.zero, rel = p - b.center;
            int axis = 0;
            for (int i = 1; i < 3; i++) if (Math.Abs(rel[i]) / Math.Max(b.extents[i], 1e-6f) > Math.Abs(rel[axis]) / Math.Max(b.extents[axis], 1e-6f)) axis = i;
            n[axis] = Math.Sign(rel[axis]);
            hits.Add(new RaycastHit { point = p, distance = d, collider = col, normal = n });
        }
        return hits.OrderBy(h => h.distance).ToList();
    }

    public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        => Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction).Count > 0;
    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        hitInfo = Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction).FirstOrDefault();
        return hitInfo.collider != null;
    }
    public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        => Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();
    /// <summary>
    /// Uses the same box test, so objects near a collider's box corner count as overlapping even
    /// where Unity's exact shape test would leave them out.
    /// </summary>
    public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        => Candidates(layerMask, queryTriggerInteraction).Where(c => c.bounds.SqrDistance(position) <= radius * radius).ToArray();
}
