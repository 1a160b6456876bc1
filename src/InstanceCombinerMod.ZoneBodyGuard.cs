/*
 * Keeps networked rigid bodies from falling through or escaping the world near zone borders whose
 * replacement geometry isn't ready yet. Each ZoneBodyGuard projects where its bodies are heading,
 * asks the mod whether zone transitions and replacements around both points are settled, and
 * otherwise freezes the bodies as kinematic while saving their motion. The frozen motion is
 * written back when the guard is released, disabled or destroyed. Velocity writes made while
 * frozen are captured through DeferVelocity. Harmony postfixes on object creation and
 * ZNetView.Awake attach a guard to each new networked object.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using UnityEngine;

namespace ValheimInstanceCombiner
{
    public partial class InstanceCombinerMod : BaseUnityPlugin
    {
        public sealed partial class ZoneBodyGuard : MonoBehaviour
        {
            /// <summary>
            /// Cached inputs of the last full check; -1 and long.MinValue never match live values,
            /// so they force the next Step to re-evaluate.
            /// </summary>
            private int coverage = -1;
            private int revision = -1;
            private long owner = long.MinValue;
            private int preparedRevision = -1;

            /// <summary>
            /// Returns true when the bodies are free to move and false while they stay frozen.
            /// Leaving early on an inactive session or lost ownership releases any hold first.
            /// </summary>
            internal bool Step()
            {
                if (mod == null || !mod.enabled || ZNet.instance == null)
                {
                    ReleaseWithReason("session-inactive");
                    return true;
                }

                if (view != null
                    && (!view.IsValid()
                    || !view.IsOwner()))
                {
                    ReleaseWithReason("ownership-or-view-changed");
                    owner = long.MinValue;
                    return true;
                }

                bool alive = false;
                for (int i = 0; i < bodies.Length; i++)
                {
                    if (bodies[i] != null)
                    {
                        alive = true;
                        break;
                    }
                }

                if (!alive)
                {
                    ReleaseWithReason("body-removed");
                    // With every body gone the guard stops itself, which also runs OnDisable.
                    enabled = false;
                    return true;
                }

                long currentOwner = view != null
                    ? view.GetZDO().GetOwner()
                    : 0L;
                Vector3 position = transform.position;
                // Skips the full check, for at most 0.2 seconds, while ownership and both mod
                // revisions are unchanged and the object has moved less than 0.5 units (0.25
                // squared).
                if (owner == currentOwner
                    && coverage == mod.collisionCoverageRevision
                    && revision == mod.zoneGuardRevision
                    && Time.unscaledTime < nextCheck
                    && (position - lastPosition).sqrMagnitude < 0.25f)
                {
                    return !held;
                }

                const float MaximumReplacementDistance = 8f;

                Vector3 candidate = position;
                // A free body is projected half a second ahead, clamped to 16 units: a velocity of
                // (10,0,0) gives 5 units ahead, while (40,0,0) would give 20 and is clamped to 16.
                // A held body has no useful velocity, so the offset saved when it was frozen is
                // used instead.
                if (!held && bodies.Length > 0 && bodies[0] != null)
                    candidate += Vector3.ClampMagnitude(
                        bodies[0].linearVelocity * 0.5f, 16f);
                else if (held)
                    candidate = position + heldAhead;

                bool mayRelease = !mod.IsZoneTransitionNear(
                        position, MaximumReplacementDistance)
                    && !mod.IsZoneTransitionNear(
                        candidate, MaximumReplacementDistance);

                if (mayRelease)
                    mayRelease = mod.IsZoneReplacementReady(
                        position, MaximumReplacementDistance);
                // The projected point is checked separately only when it lies more than 1 unit
                // from the current position.
                if (mayRelease && (candidate - position).sqrMagnitude > 1f)
                    mayRelease = mod.IsZoneReplacementReady(
                        candidate, MaximumReplacementDistance);

                if (mayRelease)
                {
                    Release();
                }
                else if (!held)
                {
                    // Saves each body's kinematic flag and motion before freezing it. Bodies that
                    // were already kinematic keep their flag and are never turned dynamic on
                    // release.
                    for (int i = 0; i < bodies.Length; i++)
                    {
                        Rigidbody body = bodies[i];
                        if (body == null) continue;
                        kinematic[i] = body.isKinematic;
                        velocity[i] = body.linearVelocity;
                        angular[i] = body.angularVelocity;
                        if (!kinematic[i]) body.isKinematic = true;
                    }

                    held = true;
                    heldAhead = candidate - position;
                }

                // Stamps are refreshed whatever the outcome, so a release here is not undone by
                // the coverage reset inside ReleaseWithReason.
                owner = currentOwner;
                coverage = mod.collisionCoverageRevision;
                revision = mod.zoneGuardRevision;
                lastPosition = position;
                nextCheck = Time.unscaledTime + 0.2f;
                return mayRelease;
            }

            internal void Release()
            {
                ReleaseWithReason("replacement-ready");
            }

            /// <summary>
            /// Only a held guard whose view has become invalid or passed to another peer is
            /// released. Clearing owner makes the next Step skip its cache.
            /// </summary>
            internal void ReleaseLostOwnership()
            {
                if (held && view != null
                    && (!view.IsValid() || !view.IsOwner()))
                {
                    ReleaseWithReason("ownership-before-client-sync");
                    owner = long.MinValue;
                }
            }

            /// <summary>
            /// Reports the cells a frozen guard is waiting on, around both its position and the
            /// saved projected point.
            /// </summary>
            internal void AddWaitingCells(HashSet<Vector2Int> cells)
            {
                if (!held || view != null
                    && (!view.IsValid() || !view.IsOwner()))
                    return;

                AddNearby(transform.position, cells);
                AddNearby(transform.position + heldAhead, cells);
            }

            /// <summary>
            /// Reports cells near every enabled guard that still has a body, using the same
            /// projection as Step: the saved offset when held, otherwise half a second of clamped
            /// velocity.
            /// </summary>
            internal void AddActiveCollisionCells(
                HashSet<Vector2Int> cells)
            {
                if (!isActiveAndEnabled || view != null
                    && (!view.IsValid() || !view.IsOwner()))
                    return;

                bool alive = false;
                foreach (Rigidbody body in bodies)
                {
                    if (body != null)
                    {
                        alive = true;
                        break;
                    }
                }

                if (!alive)
                    return;

                AddNearby(transform.position, cells);
                Vector3 translation = held
                    ? heldAhead
                    : bodies.Length > 0 && bodies[0] != null
                        ? Vector3.ClampMagnitude(
                            bodies[0].linearVelocity * 0.5f, 16f)
                        : Vector3.zero;
                AddNearby(transform.position + translation, cells);
            }

            private static void AddNearby(
                Vector3 point,
                HashSet<Vector2Int> cells)
            {
                Vector2Int central = GetCell(point);
                // Checks the 3x3 block around the point's cell. The centre cell always passes
                // because its distance is zero; a neighbour passes within 8 units, the radius the
                // guard's Step checks readiness with.
                for (int x = -1; x <= 1; x++)
                for (int z = -1; z <= 1; z++)
                {
                    Vector2Int candidate = central
                        + new Vector2Int(x, z);
                    // Distance along x from the point to the candidate cell's span; it is zero
                    // inside the span, and a point 3 units left of the cell's lower edge gives 3.
                    float dx = Mathf.Max(
                        candidate.x * CellSize - point.x,
                        0f,
                        point.x - (candidate.x + 1) * CellSize);
                    float dz = Mathf.Max(
                        candidate.y * CellSize - point.z,
                        0f,
                        point.z - (candidate.y + 1) * CellSize);
                    if (dx * dx + dz * dz <= 8f * 8f)
                        cells.Add(candidate);
                }
            }

            /// <summary>
            /// Returns true when the write was stored for restoration and should not reach the
            /// body. That happens only for a held, currently kinematic body in this guard that was
            /// dynamic before freezing. Any other body returns false.
            /// </summary>
            internal bool DeferVelocity(
                Rigidbody body,
                Vector3 value,
                bool rotation)
            {
                if (!held || !body.isKinematic) return false;
                for (int i = 0; i < bodies.Length; i++)
                {
                    if (bodies[i] != body || kinematic[i]) continue;
                    if (rotation) angular[i] = value;
                    else velocity[i] = value;
                    return true;
                }
                return false;
            }

            internal void ReleaseWithReason(string reason)
            {
                // Restores each surviving body's original kinematic flag, and for bodies that were
                // dynamic, the velocities saved at freeze time or deferred since.
                if (!held) return;
                for (int i = 0; i < bodies.Length; i++)
                {
                    Rigidbody body = bodies[i];
                    if (body == null) continue;
                    if (body.isKinematic != kinematic[i])
                        body.isKinematic = kinematic[i];
                    if (!kinematic[i])
                    {
                        body.linearVelocity = velocity[i];
                        body.angularVelocity = angular[i];
                    }
                }
                held = false;
                // Clearing coverage forces the next Step to run a full check.
                coverage = -1;
            }

            private void OnDisable()
            {
                ReleaseWithReason("disabled");
                coverage = -1;
            }

            private void OnDestroy()
            {
                ReleaseWithReason("destroyed");
                // Removes the guard from the mod's registry so later cell queries no longer visit
                // it.
                if (mod != null) mod.zoneBodies.Remove(this);
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "CreateObject")]
        private static class ZoneBodyCreatedPatch
        {
            /// <summary>
            /// Runs after the scene instantiates a networked object and passes the created object
            /// to AttachZoneBodyGuard.
            /// </summary>
            private static void Postfix(GameObject __result)
            {
                if (Instance != null)
                    Instance.AttachZoneBodyGuard(__result);
            }
        }

        [HarmonyPatch(typeof(ZNetView), "Awake")]
        private static class ZoneBodyAwakePatch
        {
            /// <summary>
            /// Covers networked objects whose view wakes up outside CreateObject. An object can
            /// reach AttachZoneBodyGuard through both postfixes.
            /// </summary>
            private static void Postfix(ZNetView __instance)
            {
                if (Instance != null)
                    Instance.AttachZoneBodyGuard(__instance.gameObject);
            }
        }
    }
}
