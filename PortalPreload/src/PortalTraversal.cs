/*
 * Detects when a sphere moving along a segment passes through the hole of a previewed portal, and
 * maps positions and rotations from that opening onto its linked counterpart. FindCrossing checks
 * every entry in PortalPreview.All and returns the entry, the exit and the hit point in the
 * entry's local plane. Rotation, Point and ExitPoint then carry world positions, or that local
 * point, over to the exit side.
 */
using UnityEngine;

namespace PortalPreload;

internal static class PortalTraversal
{
    internal const float ExitGap = 0.05f;

    // Find a previewed opening whose plane the segment crosses through its hole (the
    // portal's own 2D ellipse test), and its linked counterpart. Distance only finds the
    // portal; position does the rest.
    internal static bool FindCrossing(Vector3 from, Vector3 to, float radius,
        out PortalPreview entry, out PortalPreview exit, out Vector2 local)
    {
        entry = null;
        exit = null;
        local = Vector2.zero;
        // A negative radius counts as a point, so the shrunken-ellipse test can never make the
        // hole larger.
        radius = Mathf.Max(0f, radius);

        var dir = to - from;
        var len = dir.magnitude;
        var best = float.MaxValue;

        for (var i = 0; i < PortalPreview.All.Count; i++)
        {
            var p = PortalPreview.All[i];
            if (p == null || p.Opening == null)
            {
                continue;
            }

            var center = p.Opening.position;
            var r = Mathf.Max(p.HalfWidth, p.HalfHeight);
            // Cheap reject: the segment cannot reach an opening whose center lies farther from the
            // start than the segment length plus the opening's larger half-extent.
            if ((center - from).sqrMagnitude > (len + r) * (len + r))
            {
                continue;
            }

            var q = Quaternion.Inverse(p.EntryRotation);
            var a = q * (from - center);
            var b = a + q * dir;
            // Only a move from the negative-z side of the entry frame to z ≥ 0 counts. A segment
            // moving the other way, or staying on one side, is skipped.
            if (a.z >= 0f || b.z < 0f)
            {
                continue;
            }

            // Fraction of the segment at which local z reaches 0. For example, a.z = -0.2 and b.z
            // = 0.6 give t = 0.25. Keeping the smallest t picks the earliest opening crossed.
            var t = -a.z / (b.z - a.z);
            if (t >= best)
            {
                continue;
            }

            var hit = a + (b - a) * t;
            if (!InsideOpening(p, hit, radius))
            {
                continue;
            }

            var other = p.FindRemote();
            // The same local point must also fit the remote opening, so a body that fits the entry
            // but not a smaller exit does not pass.
            if (other == null || !p.Linked || !InsideOpening(other, hit, radius))
            {
                continue;
            }

            entry = p;
            exit = other;
            best = t;
            local = hit;
        }

        return exit != null;
    }

    internal static bool InsideOpening(PortalPreview p, Vector2 local, float radius)
    {
        // Shrinking both half-axes by radius keeps the whole sphere inside the ellipse. A 1×2 hole
        // with radius 0.5 tests against 0.5×1.5, so (0.3, 1.0) gives 0.36 + 0.44 ≤ 1 and passes.
        var hw = p.HalfWidth - radius;
        var hh = p.HalfHeight - radius;
        if (hw <= 0f || hh <= 0f)
        {
            return false;
        }

        var dx = local.x / hw;
        var dy = local.y / hh;
        return dx * dx + dy * dy <= 1f;
    }

    internal static Quaternion Rotation(PortalPreview entry, PortalPreview exit)
    {
        // Undoes the entry frame and applies the exit frame, so a pose relative to the entry comes
        // out the same relative to the exit.
        return exit.ExitRotation * Quaternion.Inverse(entry.EntryRotation);
    }

    internal static Vector3 Point(PortalPreview entry, PortalPreview exit, Vector3 world)
    {
        return exit.Opening.position + Rotation(entry, exit) * (world - entry.Opening.position);
    }

    // Where `local` at `forward` meters along the exit opening's axis is, in world space.
    internal static Vector3 ExitPoint(PortalPreview exit, Vector2 local, float forward)
    {
        return exit.Opening.position + exit.ExitRotation * new Vector3(local.x, local.y, forward);
    }

    // Trails hang behind whatever carried them; wipe them at portal crossings.
    internal static void ClearTrails(Component root)
    {
        foreach (var r in root.GetComponentsInChildren<TrailRenderer>())
        {
            r.Clear();
        }
    }
}
