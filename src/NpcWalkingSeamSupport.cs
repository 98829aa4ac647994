/*
 * Decides whether a point has a small, dry, nearly level ring of floor around it, using the
 * standing capsule's footprint to size the ring. TrySupport derives the ring radius and checks
 * that it fits the footprint, then runs TryRing on eight axis and diagonal samples. Only when that
 * pass stopped on a sample that found nothing at the requested level does it retry with the
 * samples turned 22.5 degrees. Each call appends diagnostics to the reason string, and on success
 * support holds the hit of the first sample.
 */
using System;
using UnityEngine;

namespace RoleplayNPCs
{
    /// <summary>
    /// Measures the center drop required by a normal movement continuation.
    /// </summary>
    internal static class NpcWalkingSeamSupport
    {
        internal static bool TrySupport(Vector3 point, Character self,
            out RaycastHit support, out string reason)
        {
            support = default(RaycastHit);
            if (!NpcStandingCapsule.TryGet(self, point, out Vector3 p0, out Vector3 p1, out float radius))
            {
                reason = "seam capsule shape is unsupported";
                return false;
            }

            // The ring radius is at most 0.20: a capsule radius of 0.3 gives 0.20, and one of 0.15
            // gives 0.15.
            float reach = Math.Min(0.20f, radius);
            reason = "seam radius=" + NpcDryRoute.Number(radius) + "; reach=" + NpcDryRoute.Number(reach);
            if (float.IsNaN(reach) || float.IsInfinity(reach) || reach <= 0f) return false;
            float dx0 = p0.x - point.x, dz0 = p0.z - point.z;
            // The ring must fit inside the capsule's circle even when the capsule's first sphere
            // center is shifted sideways from the point; for example, radius 0.3, shift 0.05 and
            // reach 0.2 give 0.25, which passes.
            if (Math.Sqrt(dx0 * dx0 + dz0 * dz0) + reach > radius + 0.0001f)
            {
                reason += "; ring exceeds capsule footprint";
                return false;
            }

            if (TryRing(point, self, reach, false, out support, out string axisReason, out bool axisEmpty))
            {
                reason += "; " + axisReason;
                return true;
            }
            string firstReason = axisReason;
            // The retry happens only when the axis pass ended on an empty probe; other failures,
            // such as slope, height or liquid, are final.
            if (axisEmpty && TryRing(point, self, reach, true, out support, out axisReason, out _))
            {
                reason += "; " + axisReason;
                return true;
            }
            reason += "; first=" + firstReason + "; final=" + axisReason;
            return false;
        }

        private static bool TryRing(Vector3 point, Character self, float reach, bool rotated,
            out RaycastHit support, out string reason, out bool empty)
        {
            support = default(RaycastHit);
            reason = "seam footprint is not supported";
            empty = false;
            float min = float.MaxValue, max = float.MinValue;
            bool nativeTransition = false;
            bool landingSupport = false;
            float landingMin = float.MaxValue, landingMax = float.MinValue;
            // Samples 0 to 3 lie on the ±x and ±z axes and 4 to 7 on the diagonals (4: +x+z, 5:
            // +x-z, 6: -x+z, 7: -x-z), all at distance reach from the point.
            for (int i = 0; i < 8; ++i)
            {
                float x = i == 0 ? reach : i == 1 ? -reach : 0f;
                float z = i == 2 ? reach : i == 3 ? -reach : 0f;
                if (i >= 4)
                {
                    x = (i < 6 ? 1f : -1f) * reach * 0.7071068f;
                    z = (i % 2 == 0 ? 1f : -1f) * reach * 0.7071068f;
                }
                // Turning by 22.5 degrees puts every sample halfway between two of the unrotated
                // ones.
                if (rotated)
                {
                    const float Cos22_5 = 0.9238795f, Sin22_5 = 0.3826834f;
                    float rx = x * Cos22_5 - z * Sin22_5;
                    float rz = x * Sin22_5 + z * Cos22_5;
                    x = rx;
                    z = rz;
                }
                reason = "seam " + (rotated ? "rotated" : "axis") + " sample=" + i
                    + "; offset=(" + NpcDryRoute.Number(x) + "," + NpcDryRoute.Number(z) + ")";
                bool ok = NpcSafePlacement.TrySupport(point + new Vector3(x, 0f, z), 0.6f, 1.2f,
                    self, out RaycastHit hit, out string probe);
                bool nativeStair = NpcWalkingSupportSlope.IsNativeWoodStair(hit);
                bool allowedStair = nativeStair && NpcWalkingSupportSlope.Allows(hit);
                // A sample the placement probe rejects is still kept if its hit is a native wood
                // stair whose slope is allowed. The empty flag is set only here, for a hit-less
                // probe that returned exactly that message.
                if (!ok && !allowedStair)
                {
                    empty = hit.collider == null && probe == "no support at the requested level";
                    reason += "; probe=" + probe + "; normalY="
                        + (hit.collider == null ? "unknown" : NpcDryRoute.Number(hit.normal.y));
                    return false;
                }
                reason += "; hitY=" + NpcDryRoute.Number(hit.point.y)
                    + "; normalY=" + NpcDryRoute.Number(hit.normal.y);
                if (hit.collider == null || !NpcSafePlacement.IsFloor(hit.collider)
                    || !Finite(hit.point.y) || !Finite(hit.normal.y)
                    || hit.normal.y < 0.9f && !allowedStair)
                {
                    reason += "; not eligible stationary support at route level";
                    return false;
                }
                nativeTransition |= nativeStair;
                if (!nativeStair && hit.normal.y >= 0.9f)
                {
                    landingSupport = true;
                    landingMin = Math.Min(landingMin, hit.point.y);
                    landingMax = Math.Max(landingMax, hit.point.y);
                }
                min = Math.Min(min, hit.point.y);
                max = Math.Max(max, hit.point.y);
                // Height limits are checked after every sample, so the loop stops at the first
                // outlier: all hits must lie within 0.25 of the point, the total spread must be at
                // most 0.101, and flat non-stair hits must be within 0.051 of each other.
                if (min < point.y - 0.25f || max > point.y + 0.25f
                    || (max - min) > 0.101f
                    || landingSupport && landingMax - landingMin > 0.051f)
                {
                    reason += "; unsafe ring height or landing spread";
                    return false;
                }
                float liquid = Floating.GetLiquidLevel(hit.point, 1f, LiquidType.All);
                if (!Finite(liquid) || liquid > hit.point.y + 0.1f)
                {
                    reason += "; liquidY=" + NpcDryRoute.Number(liquid);
                    return false;
                }
                if (i == 0) support = hit;
            }
            // The final test passes in one of two ways. Either all hits lie within 0.15 with a
            // spread of at most 0.05 (0.051 when a stair was seen), as with hits at 10.02 and
            // 10.06 for a point at 10. Or a stair is mixed with flat landing hits inside the wider
            // 0.25 and 0.101 limits, and those flat hits differ by at most 0.05.
            bool stationaryLevel = min >= point.y - 0.15f && max <= point.y + 0.15f
                && (max - min) <= 0.05f + (nativeTransition ? 0.001f : 0f);
            bool stairTransition = nativeTransition && landingSupport
                && min >= point.y - 0.25f && max <= point.y + 0.25f
                && (max - min) <= 0.101f && landingMax - landingMin <= 0.05f;
            if (!stationaryLevel && !stairTransition)
            {
                reason += "; uneven ring heights or wrong route level; spread="
                    + NpcDryRoute.Number(max - min)
                    + "; minOffset=" + NpcDryRoute.Number(min - point.y)
                    + "; maxOffset=" + NpcDryRoute.Number(max - point.y);
                return false;
            }
            // Liquid is also checked at the point itself, at the height of the first sample's hit.
            float centralLiquid = Floating.GetLiquidLevel(
                new Vector3(point.x, support.point.y, point.z), 1f, LiquidType.All);
            if (!Finite(centralLiquid) || centralLiquid > support.point.y + 0.1f)
            {
                reason = "seam center liquidY=" + NpcDryRoute.Number(centralLiquid);
                return false;
            }
            reason = "ready (bounded dry seam footprint; rotated=" + rotated + "; stairTransition="
                + (stationaryLevel ? false : stairTransition) + ")";
            return true;
        }

        private static bool Finite(float value)
            => !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
