// Stand-in for Unity's 2D physics world: queries, layer matrix and the AABB physics step run each frame.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Physics2D
    {
        private const float Eps = 1e-4f;

        public static Vector2 gravity;
        public static bool queriesHitTriggers;

        internal static readonly List<Collider2D> colliders = new();
        private static readonly int[] layerMasks = new int[32];
        private static readonly HashSet<(Collider2D, Collider2D)> ignoredPairs = new();
        private static readonly Dictionary<(Collider2D, Collider2D), bool> triggerPairs = new();
        private static readonly List<(Collider2D c, Bounds b)> candidates = new();

        static Physics2D()
        {
            Reset();
            EngineLoop.PhysicsPhase += Step;
            EngineLoop.Resetting += Reset;
        }

        private static void Reset()
        {
            gravity = new Vector2(0f, -9.81f);
            queriesHitTriggers = true;
            colliders.Clear();
            ignoredPairs.Clear();
            triggerPairs.Clear();
            Array.Fill(layerMasks, ~0);
        }

        public static int GetLayerCollisionMask(int layer) => layerMasks[layer];

        public static void IgnoreCollision(Collider2D collider1, Collider2D collider2, bool ignore = true)
        {
            if (ignore)
                ignoredPairs.Add(Key(collider1, collider2));
            else
                ignoredPairs.Remove(Key(collider1, collider2));
        }

        public static bool GetIgnoreCollision(Collider2D collider1, Collider2D collider2) =>
            ignoredPairs.Contains(Key(collider1, collider2));

        /// <summary>
        /// The angle is ignored and the box stays axis-aligned, whereas Unity rotates it by that
        /// angle. Like every query here, it tests the axis-aligned Bounds that colliders add
        /// through AddBoxes rather than their exact shapes.
        /// </summary>
        public static Collider2D OverlapBox(Vector2 point, Vector2 size, float angle, int layerMask)
        {
            Vector2 half = size * 0.5f;
            foreach (var (c, b) in Gather(point - half, point + half, layerMask, queriesHitTriggers))
                if (Overlaps(b, point - half, point + half, 0f))
                    return c;
            return null;
        }

        public static Collider2D OverlapCircle(Vector2 point, float radius, int layerMask)
        {
            var r = new Vector2(radius, radius);
            foreach (var (c, b) in Gather(point - r, point + r, layerMask, queriesHitTriggers))
                if (InCircle(b, point, radius))
                    return c;
            return null;
        }

        public static int OverlapCircle(Vector2 point, float radius, ContactFilter2D contactFilter, Collider2D[] results)
        {
            var r = new Vector2(radius, radius);
            int count = 0;
            foreach (var (c, b) in Gather(point - r, point + r, contactFilter.Mask, contactFilter.useTriggers))
                if (count < results.Length && InCircle(b, point, radius) && Array.IndexOf(results, c, 0, count) < 0)
                    results[count++] = c;
            return count;
        }

        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction, float distance, int layerMask) =>
            BoxCast(origin, Vector2.zero, 0f, direction, distance, layerMask);

        /// <summary>
        /// The angle is ignored here as well, so the cast box is always axis-aligned, unlike in
        /// Unity.
        /// </summary>
        public static RaycastHit2D BoxCast(Vector2 origin, Vector2 size, float angle, Vector2 direction, float distance, int layerMask)
        {
            var hits = new List<RaycastHit2D>();
            Sweep(origin, size * 0.5f, direction, distance, layerMask, queriesHitTriggers, null, hits);
            return hits.Count > 0 ? hits[0] : default;
        }

        /// Hits of a box of half size `half` moved from `center` along `direction`, nearest first.
        internal static void Sweep(Vector2 center, Vector2 half, Vector2 direction, float distance, int mask,
            bool triggers, Collider2D self, List<RaycastHit2D> hits)
        {
            Vector2 dir = direction.normalized;
            Vector2 end = center + dir * Mathf.Min(distance, 1e6f);
            var min = new Vector2(Mathf.Min(center.x, end.x) - half.x, Mathf.Min(center.y, end.y) - half.y);
            var max = new Vector2(Mathf.Max(center.x, end.x) + half.x, Mathf.Max(center.y, end.y) + half.y);
            Rigidbody2D selfBody = self != null ? self.attachedRigidbody : null;
            foreach (var (c, b) in Gather(min, max, mask, triggers))
            {
                if (self != null && (c == self || (selfBody != null && c.attachedRigidbody == selfBody)))
                    continue;
                float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
                int axis = Mathf.Abs(dir.x) >= Mathf.Abs(dir.y) ? 0 : 1;
                bool miss = false;
                for (int a = 0; a < 2 && !miss; a++)
                {
                    float o = a == 0 ? center.x : center.y, d = a == 0 ? dir.x : dir.y, h = a == 0 ? half.x : half.y;
                    float lo = (a == 0 ? b.min.x : b.min.y) - h, hi = (a == 0 ? b.max.x : b.max.y) + h;
                    if (Mathf.Abs(d) < 1e-9f)
                    {
                        miss = o <= lo + Eps || o >= hi - Eps;
                        continue;
                    }
                    float t1 = (lo - o) / d, t2 = (hi - o) / d;
                    if (t1 > t2)
                        (t1, t2) = (t2, t1);
                    if (t1 > enter)
                    {
                        enter = t1;
                        axis = a;
                    }
                    exit = Mathf.Min(exit, t2);
                }
                if (miss || enter > exit || exit <= Eps || enter > distance)
                    continue;
                float dist = Mathf.Max(enter, 0f);
                Vector2 at = center + dir * dist;
                Vector2 normal = axis == 0 ? new Vector2(-Mathf.Sign(dir.x), 0f) : new Vector2(0f, -Mathf.Sign(dir.y));
                float px = axis == 0 ? (dir.x > 0f ? b.min.x : b.max.x) : Mid(at.x, half.x, b.min.x, b.max.x);
                float py = axis == 1 ? (dir.y > 0f ? b.min.y : b.max.y) : Mid(at.y, half.y, b.min.y, b.max.y);
                var hit = new RaycastHit2D { collider = c, point = new Vector2(px, py), normal = normal, distance = dist };
                int i = hits.Count;
                while (i > 0 && hits[i - 1].distance > dist)
                    i--;
                hits.Insert(i, hit);
            }
        }

        private static float Mid(float at, float half, float lo, float hi) =>
            (Mathf.Max(at - half, lo) + Mathf.Min(at + half, hi)) * 0.5f;

        /// Boxes of registered colliders on `mask` that touch the region from `min` to `max`.
        internal static List<(Collider2D c, Bounds b)> Gather(Vector2 min, Vector2 max, int mask, bool triggers)
        {
            candidates.Clear();
            foreach (Collider2D c in colliders)
                if ((mask & (1 << c.gameObject.layer)) != 0 && (triggers || !c.isTrigger))
                    c.AddBoxes(min, max, candidates);
            return candidates;
        }

        /// Whether a box meets the region; a negative `slack` asks for real overlap, not just touching.
        internal static bool Overlaps(Bounds b, Vector2 min, Vector2 max, float slack) =>
            b.min.x <= max.x + slack && b.max.x >= min.x - slack && b.min.y <= max.y + slack && b.max.y >= min.y - slack;

        private static bool InCircle(Bounds b, Vector2 p, float r)
        {
            float dx = p.x - Mathf.Clamp(p.x, b.min.x, b.max.x), dy = p.y - Mathf.Clamp(p.y, b.min.y, b.max.y);
            return dx * dx + dy * dy <= r * r;
        }

        private static (Collider2D, Collider2D) Key(Collider2D a, Collider2D b) => a.id < b.id ? (a, b) : (b, a);

        /// Whether two colliders meet: the layer matrix, both sides' excludeLayers and IgnoreCollision.
        internal static bool Collides(Collider2D a, Collider2D b)
        {
            int la = a.gameObject.layer, lb = b.gameObject.layer;
            return (layerMasks[la] & (1 << lb)) != 0 &&
                   (a.excludeLayers.value & (1 << lb)) == 0 &&
                   (b.excludeLayers.value & (1 << la)) == 0 &&
                   !ignoredPairs.Contains(Key(a, b));
        }

        /// <summary>
        /// This does far less than Unity's solver: there is no mass, friction, bounce or collision
        /// message. Each simulated body gets gravity, moves along x and then y, and loses its
        /// velocity on an axis where it is pushed back out of a solid box.
        /// </summary>
        private static void Step()
        {
            float dt = Time.fixedDeltaTime;
            Collider2D[] all = colliders.ToArray();
            var bodies = new Dictionary<Rigidbody2D, List<Collider2D>>();
            var owners = new Dictionary<Collider2D, Rigidbody2D>();
            foreach (Collider2D c in all)
            {
                Rigidbody2D rb = c.attachedRigidbody;
                owners[c] = rb;
                if (rb == null || !rb.simulated)
                    continue;
                if (!bodies.TryGetValue(rb, out var list))
                    bodies[rb] = list = new List<Collider2D>();
                list.Add(c);
            }

            foreach (var (rb, own) in bodies)
            {
                rb.linearVelocity += gravity * (rb.gravityScale * dt);
                Vector2 move = rb.linearVelocity * dt;
                if (MoveAxis(rb, own, owners, 0, move.x))
                    rb.linearVelocityX = 0f;
                if (MoveAxis(rb, own, owners, 1, move.y))
                    rb.linearVelocityY = 0f;
            }

            UpdateTriggers(all, owners);
        }

        /// Moves the body by `d` along one axis and pushes it back out of the solid boxes it ran into.
        private static bool MoveAxis(Rigidbody2D rb, List<Collider2D> own, Dictionary<Collider2D, Rigidbody2D> owners,
            int axis, float d)
        {
            if (d == 0f)
                return false;
            Vector3 p = rb.transform.position;
            rb.transform.position = axis == 0 ? new Vector3(p.x + d, p.y, p.z) : new Vector3(p.x, p.y + d, p.z);
            float back = 0f;
            foreach (Collider2D c in own)
            {
                if (c.isTrigger)
                    continue;
                Bounds now = c.bounds;
                Vector2 min = now.min, max = now.max;
                if (axis == 0)
                    min.x -= Mathf.Max(d, 0f);
                else
                    min.y -= Mathf.Max(d, 0f);
                if (axis == 0)
                    max.x -= Mathf.Min(d, 0f);
                else
                    max.y -= Mathf.Min(d, 0f);
                foreach (var (o, b) in Gather(min, max, ~0, false))
                {
                    if (owners.TryGetValue(o, out var ob) && ob == rb || !Collides(c, o))
                        continue;
                    // Any enabled PlatformEffector2D makes the collider block only downward motion
                    // of the mover. Its usedByEffector, surfaceArc and rotationalOffset settings
                    // are not looked at, though Unity applies them.
                    var effector = o.GetComponent<PlatformEffector2D>();
                    if (effector != null && effector.enabled && (axis == 0 || d > 0f))
                        continue;
                    float lo = axis == 0 ? now.min.x : now.min.y, hi = axis == 0 ? now.max.x : now.max.y;
                    float blo = axis == 0 ? b.min.x : b.min.y, bhi = axis == 0 ? b.max.x : b.max.y;
                    bool across = axis == 0
                        ? now.min.y < b.max.y - Eps && now.max.y > b.min.y + Eps
                        : now.min.x < b.max.x - Eps && now.max.x > b.min.x + Eps;
                    if (!across)
                        continue;
                    if (d > 0f && blo >= hi - d - Eps && blo < hi)
                        back = Mathf.Max(back, hi - blo);
                    else if (d < 0f && bhi <= lo - d + Eps && bhi > lo)
                        back = Mathf.Max(back, bhi - lo);
                }
            }
            if (back <= 0f)
                return false;
            p = rb.transform.position;
            float shift = d > 0f ? -back : back;
            rb.transform.position = axis == 0 ? new Vector3(p.x + shift, p.y, p.z) : new Vector3(p.x, p.y + shift, p.z);
            return true;
        }

        /// Finds the trigger pairs touching now (one side needs a rigidbody) and sends enter/exit messages.
        private static void UpdateTriggers(Collider2D[] all, Dictionary<Collider2D, Rigidbody2D> owners)
        {
            // Only enter and exit messages are sent. Unity also sends OnTriggerStay2D on every
            // step while a pair keeps touching.
            var now = new List<(Collider2D, Collider2D)>();
            var seen = new HashSet<(Collider2D, Collider2D)>();
            foreach (Collider2D c in all)
            {
                Rigidbody2D rb = owners[c];
                if (rb == null || !rb.simulated)
                    continue;
                Bounds cb = c.bounds;
                foreach (var (o, b) in Gather(cb.min, cb.max, ~0, true))
                {
                    if (o == c || !(c.isTrigger || o.isTrigger) || owners.TryGetValue(o, out var ob) && ob == rb)
                        continue;
                    if (Overlaps(b, cb.min, cb.max, -Eps) && Collides(c, o) && seen.Add(Key(c, o)))
                        now.Add(Key(c, o));
                }
            }

            var gone = new List<(Collider2D, Collider2D)>();
            foreach (var pair in triggerPairs.Keys)
                if (!seen.Contains(pair))
                    gone.Add(pair);
            foreach (var pair in gone)
            {
                triggerPairs.Remove(pair);
                Send("OnTriggerExit2D", pair.Item1, pair.Item2);
            }
            foreach (var pair in now)
                if (triggerPairs.TryAdd(pair, true))
                    Send("OnTriggerEnter2D", pair.Item1, pair.Item2);
        }

        private static void Send(string message, Collider2D a, Collider2D b)
        {
            SendTo(message, a, b);
            SendTo(message, b, a);
        }

        private static void SendTo(string message, Collider2D target, Collider2D other)
        {
            if (target == null || !target.gameObject.activeInHierarchy)
                return;
            target.gameObject.SendMessage(message, other, SendMessageOptions.DontRequireReceiver);
            Rigidbody2D rb = target.attachedRigidbody;
            if (rb != null && rb.gameObject != target.gameObject)
                rb.gameObject.SendMessage(message, other, SendMessageOptions.DontRequireReceiver);
        }
    }
}
