/*
 * Declares the plugin's shared helper types, cached reflection handles and Harmony patches, and
 * routes the game's own calls into the plugin singleton. Most patches first check
 * InstanceCombinerMod.Instance; when it is null they return without acting, and prefixes let the
 * original run. Prefixes that return false skip the original method and set __result themselves,
 * so spawning, mob updates and object creation wait until the singleton reports collision or
 * suppression ready. CartCollisionGuard is the one stateful component here: it freezes a cart's
 * rigidbodies as kinematic while PrepareExactCollision reports no coverage, and restores their
 * saved state once coverage returns. The remaining nested classes and structs are plain data
 * holders for comfort rows, crystal reflection batching, GPU instancing and cached mesh and
 * collider data.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ValheimInstanceCombiner
{
    public partial class InstanceCombinerMod : BaseUnityPlugin
    {
        // === BAKE MATERIALS ===
        private static readonly string[] BakeMaterialNames = new string[]
        {
            "Wood", "Stone", "Black Marble", "Grausten", "Iron", "Other", "Corewood", "Darkwood",
            "Shingle Roof", "Ashwood", "Thatch Roof", "Copper", "Flametal", "Crystal", "Ice",
            "Timberwood", "Finewood"
        };

        /// <summary>
        /// Index-aligned with BakeMaterialNames: both arrays hold 17 entries, and entry i here is
        /// the Russian label for entry i there, so a name added to one needs the same slot in the
        /// other.
        /// </summary>
        private static readonly string[] BakeMaterialRussianNames = new string[]
        {
            "Древесина", "Камень", "Черный мрамор", "Серокамень", "Железо", "Прочие материалы",
            "Цельная древесина", "Детали из темного дерева", "Шиферная крыша", "Пепельная древесина",
            "Соломенная крыша", "Медь", "Огнеметалл", "Кристалл", "Лед", "Древесина северной ели",
            "Качественная древесина"
        };

        /// <summary>
        /// Live cart guards. Each guard adds itself in Initialize and removes itself in OnDestroy,
        /// so the set only holds guards that have been initialized and not yet destroyed.
        /// </summary>
        private static readonly HashSet<CartCollisionGuard> cartCollisionGuards = new HashSet<CartCollisionGuard>();

        // === NATIVE SUPPORT ACCESS ===
        private static readonly Func<WearNTear, bool> NativeHasSupport =
            (Func<WearNTear, bool>)Delegate.CreateDelegate(typeof(Func<WearNTear, bool>),
                AccessTools.Method(typeof(WearNTear), "HaveSupport"));
        /// <summary>
        /// Like NativeHasSupport, these are open-instance delegates: the WearNTear argument becomes
        /// the receiver of the private method, so each call avoids MethodInfo.Invoke. If a method
        /// is not found, CreateDelegate throws during static initialization and the whole class
        /// fails to load.
        /// </summary>
        private static readonly Action<WearNTear> NativeUpdateSupport =
            (Action<WearNTear>)Delegate.CreateDelegate(typeof(Action<WearNTear>),
                AccessTools.Method(typeof(WearNTear), "UpdateSupport"));
        private static readonly Action<WearNTear> NativeClearSupport =
            (Action<WearNTear>)Delegate.CreateDelegate(typeof(Action<WearNTear>),
                AccessTools.Method(typeof(WearNTear), "ClearCachedSupport"));

        // === CRYSTAL SHADER PROPERTIES ===
        private static readonly int CrystalSimplePositionId = Shader.PropertyToID("_PupSimplePosition");
        /// <summary>
        /// Property ids are cached once through Shader.PropertyToID, so setting these values on
        /// materials or property blocks avoids a string lookup on every call.
        /// </summary>
        private static readonly int CrystalSimpleColorId = Shader.PropertyToID("_PupSimpleColor");
        private static readonly int CrystalSimpleDirectionId = Shader.PropertyToID("_PupSimpleDirection");
        private static readonly int CrystalSimpleCountId = Shader.PropertyToID("_PupSimpleCount");
        /// <summary>
        /// Unity's built-in spherical-harmonics ambient uniforms: seven names covering the three
        /// SHA, three SHB and one SHC coefficient vectors.
        /// </summary>
        private static readonly string[] CrystalSharedAmbientNames = new string[]
        {
            "unity_SHAr", "unity_SHAg", "unity_SHAb", "unity_SHBr", "unity_SHBg", "unity_SHBb", "unity_SHC"
        };

        /// <summary>
        /// Built once by CreateSupportReader during static initialization and shared by every
        /// caller.
        /// </summary>
        private static readonly Func<WearNTear, float> ReadWearSupport = CreateSupportReader();
        /// <summary>
        /// The ordinal comparer makes membership exact and case-sensitive.
        /// </summary>
        private static readonly HashSet<string> ambiguousGpuSourceKeys = new HashSet<string>(StringComparer.Ordinal);
        private static readonly FieldInfo WearSupportField = AccessTools.Field(typeof(WearNTear), "m_support");
        /// <summary>
        /// Unlike the AccessTools lookups, plain GetField returns null instead of throwing when
        /// m_instances is absent, so users of this field must handle null.
        /// </summary>
        private static readonly FieldInfo ZNetSceneInstancesField =
            typeof(ZNetScene).GetField("m_instances", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// AccessTools.Method and AccessTools.Field return null when the member is missing, so
        /// these four handles can be null at run time.
        /// </summary>
        private static readonly MethodInfo VineSupportedMethod = AccessTools.Method(typeof(Vine), "IsSupported");
        private static readonly FieldInfo VineSupportSensor = AccessTools.Field(typeof(Vine), "m_supportCollider");
        private static readonly FieldInfo VinePieceMask = AccessTools.Field(typeof(Vine), "s_pieceMask");
        private static readonly FieldInfo PlantPieceMask = AccessTools.Field(typeof(Plant), "m_pieceMask");
        /// <summary>
        /// MethodDelegate with a null instance builds an open delegate: the ZDO passed in is the
        /// target of the OutsideZones getter, and virtualCall true keeps virtual dispatch.
        /// </summary>
        private static readonly Func<ZDO, bool> IsOutsideRestoreSector =
            AccessTools.MethodDelegate<Func<ZDO, bool>>(
                AccessTools.PropertyGetter(typeof(ZDO), "OutsideZones"), null, true);
        /// <summary>
        /// Open delegate over ZDO.SetSector: the first argument is the ZDO, the second the sector
        /// to store.
        /// </summary>
        private static readonly Action<ZDO, ZoneSystem.SectorIndex> SetRestoreSector =
            AccessTools.MethodDelegate<Action<ZDO, ZoneSystem.SectorIndex>>(
                AccessTools.Method(typeof(ZDO), "SetSector"), null, true);
        private static readonly Func<WearNTear, bool> NativeRoofCheck =
            (Func<WearNTear, bool>)Delegate.CreateDelegate(typeof(Func<WearNTear, bool>),
                AccessTools.Method(typeof(WearNTear), "HaveRoof"));
        /// <summary>
        /// A FieldRef returns a ref to m_roofCheckOffset, so callers can both read and assign the
        /// private float without reflection boxing.
        /// </summary>
        private static readonly AccessTools.FieldRef<WearNTear, float> RoofCheckOffset =
            AccessTools.FieldRefAccess<WearNTear, float>("m_roofCheckOffset");
        /// <summary>
        /// Exact, case-sensitive names of five Ashlands ruin pieces; a name differing in case or
        /// suffix does not match.
        /// </summary>
        private static readonly HashSet<string> RotatedRuinNames = new HashSet<string>(StringComparer.Ordinal)
        {
            "Ashlands_Pillar4", "Ashlands_Pillar4_tip", "Ashlands_Pillar4_tip3",
            "Ashlands_Ruins_twist_PillarBase", "Ashlands_Ruins_twist_PillarBaseSmall"
        };
        private static readonly FieldInfo WorldBuildingFalling = AccessTools.Field(typeof(StaticPhysics), "m_falling");

        // === COMFORT ===
        private sealed class ComfortRows
        {
            internal ZNetScene scene;
            internal int count;
            internal readonly List<BakedRecord> rows = new List<BakedRecord>();
        }

        /// <summary>
        /// Runs after SE_Rested.GetNearbyComfortPieces has built its list, so baked pieces are
        /// added on top of the game's own results.
        /// </summary>
        [HarmonyPatch(typeof(SE_Rested), "GetNearbyComfortPieces")]
        private static class BakedComfortPatch
        {
            /// <summary>
            /// __0 binds to the original method's first argument by position, here the position the
            /// search was made around.
            /// </summary>
            private static void Postfix(Vector3 __0, List<Piece> __result)
            {
                if (InstanceCombinerMod.Instance != null && __result != null)
                {
                    // The list is passed by reference, so AddBakedComfort can extend the exact
                    // list the game goes on to use.
                    InstanceCombinerMod.Instance.AddBakedComfort(__0, __result);
                }
            }
        }

        // === CART COLLISION ===
        public sealed class CartCollisionGuard : MonoBehaviour
        {
            /// <summary>
            /// Used only for the validity and ownership test; a guard on an object this client does
            /// not own never freezes anything.
            /// </summary>
            private ZNetView view;
            /// <summary>
            /// Includes inactive children. The array is captured once in Initialize, so rigidbodies
            /// added later are not frozen or restored.
            /// </summary>
            private Rigidbody[] bodies;
            /// <summary>
            /// kinematic, velocities and angularVelocities are parallel to bodies by index and hold
            /// each body's state from the moment it was frozen.
            /// </summary>
            private bool[] kinematic;
            private Vector3[] velocities;
            private Vector3[] angularVelocities;
            /// <summary>
            /// Position at the last full check, used to skip rechecks until the cart has moved at
            /// least 0.5 m.
            /// </summary>
            private Vector3 position;
            private float nextCheck;
            /// <summary>
            /// True while this guard has forced the bodies kinematic; Release acts only when it is
            /// set.
            /// </summary>
            private bool held;
            /// <summary>
            /// collisionCoverageRevision seen at the last full check. -1 never matches a revision,
            /// so it forces a full check on the next Step.
            /// </summary>
            internal int revision = -1;

            /// <summary>
            /// Must run once after the component is attached, because it sizes the saved-state
            /// arrays to the body count. The immediate Step lets a freeze apply before the first
            /// FixedUpdate.
            /// </summary>
            internal void Initialize()
            {
                view = GetComponent<ZNetView>();
                bodies = GetComponentsInChildren<Rigidbody>(true);
                kinematic = new bool[bodies.Length];
                velocities = new Vector3[bodies.Length];
                angularVelocities = new Vector3[bodies.Length];
                cartCollisionGuards.Add(this);
                Step();
            }

            private void FixedUpdate()
            {
                Step();
            }

            /// <summary>
            /// Decides once per physics step whether the cart may move. It thaws when exact
            /// collision is prepared around the cart and, if the cart is moving, around where it is
            /// heading, and freezes otherwise.
            /// </summary>
            internal void Step()
            {
                InstanceCombinerMod mod = InstanceCombinerMod.Instance;
                // Losing ownership or the mod being disabled hands the bodies back, and the
                // revision reset makes the next owned step do a full check rather than reuse an
                // old result.
                if (mod == null || !mod.enabled || ZNet.instance == null || view == null ||
                    !view.IsValid() || !view.IsOwner())
                {
                    Release();
                    revision = -1;
                    return;
                }
                Vector3 current = transform.position;
                // A recheck is skipped only when coverage has not changed and the timer has not
                // run out. Then a held cart always waits, and a free cart waits unless it moved
                // 0.5 m or more: a 0.4 m move gives 0.16 < 0.25 and is skipped.
                if (revision == mod.collisionCoverageRevision && Time.unscaledTime < nextCheck)
                {
                    if (held || (current - position).sqrMagnitude < 0.25f)
                    {
                        return;
                    }
                }
                // A true return is read as the 6 m radius around the cart being covered.
                bool covered = mod.PrepareExactCollision(current, 6f);
                if (covered && !held && bodies.Length != 0 && bodies[0] != null)
                {
                    // Looks 0.35 s ahead along the first body's velocity, capped at 8 m. At 30 m/s
                    // the raw 10.5 m is clamped to 8 m; at 2 m/s the 0.7 m offset gives 0.49,
                    // which is under 1, so no second check is made.
                    Vector3 predicted = current + Vector3.ClampMagnitude(bodies[0].linearVelocity * 0.35f, 8f);
                    if ((predicted - current).sqrMagnitude > 1f)
                    {
                        // When the lookahead applies, the destination result replaces the current
                        // one, so a covered cart heading into uncovered ground is frozen before it
                        // gets there.
                        covered = mod.PrepareExactCollision(predicted, 6f);
                    }
                }
                if (covered)
                {
                    Release();
                }
                else if (!held)
                {
                    // The saved values are only taken when moving from free to held, so repeated
                    // uncovered steps do not overwrite them with the kinematic zeros.
                    for (int i = 0; i < bodies.Length; i++)
                    {
                        Rigidbody body = bodies[i];
                        if (body == null) continue;
                        kinematic[i] = body.isKinematic;
                        velocities[i] = body.linearVelocity;
                        angularVelocities[i] = body.angularVelocity;
                        body.isKinematic = true;
                    }
                    held = true;
                }
                position = current;
                revision = mod.collisionCoverageRevision;
                // Unscaled time keeps the interval independent of Time.timeScale. A held cart is
                // rechecked every 0.05 s so it thaws quickly; a free one every 0.2 s.
                nextCheck = Time.unscaledTime + (held ? 0.05f : 0.2f);
            }

            /// <summary>
            /// Calling it again is harmless, since it returns at once when nothing is held.
            /// </summary>
            internal void Release()
            {
                if (!held) return;
                for (int i = 0; i < bodies.Length; i++)
                {
                    Rigidbody body = bodies[i];
                    if (body == null) continue;
                    body.isKinematic = kinematic[i];
                    // Velocities are restored only to bodies that were dynamic before the freeze;
                    // a body that was already kinematic only gets its flag back.
                    if (!kinematic[i])
                    {
                        body.linearVelocity = velocities[i];
                        body.angularVelocity = angularVelocities[i];
                    }
                }
                held = false;
            }

            /// <summary>
            /// Resetting the revision makes a re-enabled guard run a full check instead of trusting
            /// its last result.
            /// </summary>
            private void OnDisable()
            {
                Release();
                revision = -1;
            }

            /// <summary>
            /// Hands the bodies back before the guard leaves the shared set, so a destroyed guard
            /// never leaves a cart frozen.
            /// </summary>
            private void OnDestroy()
            {
                Release();
                cartCollisionGuards.Remove(this);
            }
        }

        /// <summary>
        /// Hooks cart creation; a cart that already has a CartCollisionGuard is skipped, so a
        /// second Awake does not attach another guard.
        /// </summary>
        [HarmonyPatch(typeof(Vagon), "Awake")]
        private static class CartCollisionAwakePatch
        {
            private static void Postfix(Vagon __instance)
            {
                if (InstanceCombinerMod.Instance == null || __instance == null ||
                    __instance.GetComponent<CartCollisionGuard>() != null)
                {
                    return;
                }
                InstanceCombinerMod.Instance.AttachZoneBodyGuard(__instance.gameObject);
            }
        }

        // === MOB COLLISION ===
        private sealed class MobCollisionState
        {
            /// <summary>
            /// Per-character state with the same roles as the cart guard's fields, but for a single
            /// rigidbody and its original kinematic flag.
            /// </summary>
            internal Vector3 position;
            internal float nextCheck;
            internal bool held;
            internal bool wasKinematic;
            internal Rigidbody body;
            internal int revision = -1;
        }

        /// <summary>
        /// Returning false from this prefix skips the character's whole fixed update for that
        /// frame, so a mob stays still until PrepareMobCollision reports true.
        /// </summary>
        [HarmonyPatch(typeof(Character), "CustomFixedUpdate")]
        private static class MobCollisionFixedPatch
        {
            private static bool Prefix(Character __instance)
            {
                return InstanceCombinerMod.Instance == null ||
                       InstanceCombinerMod.Instance.PrepareMobCollision(__instance);
            }
        }

        [HarmonyPatch(typeof(BaseAI), "UpdateAI")]
        private static class MobCollisionAiPatch
        {
            /// <summary>
            /// The AI update is skipped together with the physics update; __result false is what
            /// the caller receives for the skipped call.
            /// </summary>
            private static bool Prefix(BaseAI __instance, ref bool __result)
            {
                if (InstanceCombinerMod.Instance == null ||
                    InstanceCombinerMod.Instance.PrepareMobCollision(
                        InstanceCombinerMod.Instance.GetCollisionCharacter(__instance)))
                {
                    return true;
                }
                __result = false;
                return false;
            }
        }

        // === SPAWN COLLISION ===
        [HarmonyPatch(typeof(SpawnArea), "FindSpawnPoint")]
        private static class SpawnAreaCollisionPatch
        {
            /// <summary>
            /// The check radius is the spawn area's radius plus 2 m. Until that area is ready, the
            /// search reports that no spawn point was found.
            /// </summary>
            private static bool Prefix(SpawnArea __instance, ref bool __result)
            {
                if (InstanceCombinerMod.Instance == null ||
                    InstanceCombinerMod.Instance.PrepareExactCollision(__instance.transform.position,
                        __instance.m_spawnRadius + 2f))
                {
                    return true;
                }
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(CreatureSpawner), "Spawn")]
        private static class CreatureSpawnerCollisionPatch
        {
            /// <summary>
            /// A creature spawner does not spawn until collision within 4 m of it is ready; the
            /// spawn is retried the next time the game calls Spawn.
            /// </summary>
            private static bool Prefix(CreatureSpawner __instance)
            {
                return InstanceCombinerMod.Instance == null ||
                       InstanceCombinerMod.Instance.PrepareExactCollision(__instance.transform.position, 4f);
            }
        }

        [HarmonyPatch(typeof(SpawnSystem), "IsSpawnPointGood")]
        private static class SpawnSystemCollisionPatch
        {
            /// <summary>
            /// __1 is the candidate point, bound by position as the second argument. Reporting
            /// false makes the spawn system reject the point rather than place a creature on ground
            /// that is not ready.
            /// </summary>
            private static bool Prefix(ref Vector3 __1, ref bool __result)
            {
                if (InstanceCombinerMod.Instance == null ||
                    InstanceCombinerMod.Instance.PrepareExactCollision(__1, 4f))
                {
                    return true;
                }
                __result = false;
                return false;
            }
        }

        // === CRYSTAL REFLECTIONS ===
        private sealed class CrystalReflectionBinding
        {
            /// <summary>
            /// first and second are two reflection probes blended by weight, each with its own
            /// bounds; block holds the values applied for this pair.
            /// </summary>
            public ReflectionProbe first;
            public ReflectionProbe second;
            public Bounds firstBounds;
            public Bounds secondBounds;
            public float weight;
            public MaterialPropertyBlock block;
        }

        /// <summary>
        /// Value key used to share one binding among batches with the same probe pair. weight and
        /// both bounds are compared exactly, so a tiny float difference gives a separate key.
        /// </summary>
        private struct CrystalReflectionKey : IEquatable<CrystalReflectionKey>
        {
            public int first;
            public int second;
            public float weight;
            public Bounds firstBounds;
            public Bounds secondBounds;

            public bool Equals(CrystalReflectionKey other)
            {
                return first == other.first && second == other.second && weight.Equals(other.weight) &&
                       firstBounds.Equals(other.firstBounds) && secondBounds.Equals(other.secondBounds);
            }

            public override bool Equals(object other)
            {
                return other is CrystalReflectionKey && Equals((CrystalReflectionKey)other);
            }

            /// <summary>
            /// Multiply-by-397 then XOR, with unchecked integer wraparound. Every field used in
            /// Equals feeds the hash, so equal keys always hash alike.
            /// </summary>
            public override int GetHashCode()
            {
                return (((first * 397 ^ second) * 397 ^ weight.GetHashCode()) * 397 ^ firstBounds.GetHashCode()) * 397 ^
                       secondBounds.GetHashCode();
            }
        }

        /// <summary>
        /// Per-batch crystal draw state. probeRevision and payloadRevision start at -1 so the first
        /// comparison with a real revision always fails and forces a rebuild. keys is indexed by
        /// exact Matrix4x4 equality.
        /// </summary>
        private sealed class CrystalBatchState
        {
            public GameObject root;
            public GpuDrawGroup source;
            public Matrix4x4[] matrices;
            public Bounds[] bounds;
            public Bounds combinedBounds;
            public string uniformReflectionKey;
            public int[] reflectionRegion;
            public string[] paneReflectionKeys;
            public Material material;
            public Material singlePassMaterial;
            public int reflectionMembershipRevision;
            public readonly List<Bounds> visibleBounds = new List<Bounds>();
            public readonly List<CrystalReflectionRegion> reflectionRegions = new List<CrystalReflectionRegion>();
            public readonly CrystalBatchPlanner planner = new CrystalBatchPlanner();
            public readonly Dictionary<Matrix4x4, string> keys = new Dictionary<Matrix4x4, string>();
            public readonly Dictionary<string, MaterialPropertyBlock> blocks = new Dictionary<string, MaterialPropertyBlock>();
            public int probeRevision = -1;
            public int payloadRevision = -1;
            public readonly List<CrystalReflectionBinding> bindings = new List<CrystalReflectionBinding>();
            public readonly Dictionary<CrystalReflectionKey, int> reflectionGroups = new Dictionary<CrystalReflectionKey, int>();
            public readonly List<string> reflectionNames = new List<string>();
        }

        private sealed class CrystalReflectionRegion
        {
            public Bounds bounds;
            public bool uniform;
            public ReflectionProbe probe;
            public string key;
        }

        /// <summary>
        /// Captured copy of a probe's state, compared to detect change. The probe reference itself
        /// takes part in neither comparison.
        /// </summary>
        private struct CrystalProbeSnapshot : IEquatable<CrystalProbeSnapshot>
        {
            public ReflectionProbe probe;
            public Bounds bounds;
            public Vector3 position;
            public Vector4 hdr;
            public float blend;
            public int importance;
            public bool box;
            public bool active;
            public Texture texture;

            /// <summary>
            /// Ignores hdr and texture, so it tells a change of placement, size or blending apart
            /// from a change of the probe's captured content.
            /// </summary>
            public bool SameLayout(CrystalProbeSnapshot other)
            {
                return bounds.Equals(other.bounds) && position.Equals(other.position) && blend.Equals(other.blend) &&
                       importance == other.importance && box == other.box && active == other.active;
            }

            /// <summary>
            /// texture is compared with Unity's object equality, so a probe that rerenders into a
            /// new texture counts as changed even if nothing else differs.
            /// </summary>
            public bool Equals(CrystalProbeSnapshot other)
            {
                return bounds.Equals(other.bounds) && position.Equals(other.position) && hdr.Equals(other.hdr) &&
                       blend.Equals(other.blend) && importance == other.importance && box == other.box &&
                       active == other.active && texture == other.texture;
            }
        }

        [HarmonyPatch(typeof(ZNetView), "Awake")]
        private static class CrystalTransparentSpawnPatch
        {
            /// <summary>
            /// Each new networked object is registered once the crystal scene has been seeded;
            /// objects awakened before that are not registered by this patch.
            /// </summary>
            private static void Postfix(ZNetView __instance)
            {
                if (InstanceCombinerMod.Instance != null && InstanceCombinerMod.Instance.crystalSceneSeeded)
                {
                    InstanceCombinerMod.Instance.RegisterCrystalTransparentRoot(__instance.gameObject);
                }
            }
        }

        [HarmonyPatch(typeof(EffectList), "Create")]
        private static class CrystalTransparentEffectPatch
        {
            /// <summary>
            /// __result holds the objects the effect list just created; each one is registered the
            /// same way a newly awakened network object is.
            /// </summary>
            private static void Postfix(GameObject[] __result)
            {
                if (InstanceCombinerMod.Instance == null || !InstanceCombinerMod.Instance.crystalSceneSeeded ||
                    __result == null)
                {
                    return;
                }
                foreach (GameObject created in __result)
                {
                    InstanceCombinerMod.Instance.RegisterCrystalTransparentRoot(created);
                }
            }
        }

        /// <summary>
        /// Extends a reflection key with an integer kind; two bindings with equal reflection data
        /// but different kinds stay separate.
        /// </summary>
        private struct CrystalUnifiedBindingKey : IEquatable<CrystalUnifiedBindingKey>
        {
            public int kind;
            public CrystalReflectionKey reflection;

            public bool Equals(CrystalUnifiedBindingKey other)
            {
                return kind == other.kind && reflection.Equals(other.reflection);
            }

            public override bool Equals(object value)
            {
                return value is CrystalUnifiedBindingKey && Equals((CrystalUnifiedBindingKey)value);
            }

            public override int GetHashCode()
            {
                return kind * 397 ^ reflection.GetHashCode();
            }
        }

        /// <summary>
        /// Has no members, so its presence on a GameObject is the only information it carries.
        /// </summary>
        private sealed class CrystalVisualMarker : MonoBehaviour
        {
        }

        private sealed class RainDrawData
        {
            internal MeshFilter filter;
            internal Transform transform;
            internal readonly List<Material> materials = new List<Material>();
        }

        private sealed class AiCharacterReference
        {
            internal Character character;
        }

        // === HELD BODIES ===
        [HarmonyPatch(typeof(ZSyncTransform), "ClientSync")]
        private static class HeldClientOwnershipPatch
        {
            /// <summary>
            /// ___m_body and ___m_isKinematicBody are private ZSyncTransform fields bound by name.
            /// A body the sync treats as dynamic but that is currently kinematic is taken to be
            /// frozen by a guard, and on a client sync that guard gives up its hold.
            /// </summary>
            private static void Prefix(Rigidbody ___m_body, bool ___m_isKinematicBody)
            {
                if (___m_isKinematicBody || ___m_body == null || !___m_body.isKinematic)
                {
                    return;
                }
                ZoneBodyGuard guard = ___m_body.GetComponentInParent<ZoneBodyGuard>(true);
                if (guard != null)
                {
                    guard.ReleaseLostOwnership();
                }
            }
        }

        [HarmonyPatch(typeof(ZSyncTransform), "OwnerSync")]
        private static class HeldOwnerVelocityPatch
        {
            /// <summary>
            /// Replaces every call to the Rigidbody linearVelocity and angularVelocity setters with
            /// a call to a static method of the same shape. The stack already holds the body and
            /// the Vector3, so only the opcode, changed to Call for a static target, and the
            /// operand are swapped.
            /// </summary>
            internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                MethodInfo linear = AccessTools.PropertySetter(typeof(Rigidbody), "linearVelocity");
                MethodInfo angular = AccessTools.PropertySetter(typeof(Rigidbody), "angularVelocity");
                foreach (CodeInstruction instruction in instructions)
                {
                    if (instruction.Calls(linear) || instruction.Calls(angular))
                    {
                        bool isAngular = instruction.Calls(angular);
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = AccessTools.Method(typeof(InstanceCombinerMod),
                            isAngular ? "SetHeldAngularVelocity" : "SetHeldLinearVelocity");
                    }
                    yield return instruction;
                }
            }
        }

        [HarmonyPatch(typeof(Ship), "CustomFixedUpdate")]
        private static class HeldShipVelocityPatch
        {
            /// <summary>
            /// Applies the same setter rewrite to the ship's fixed update.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                return HeldOwnerVelocityPatch.Transpiler(instructions);
            }
        }

        [HarmonyPatch(typeof(Floating), "CustomFixedUpdate")]
        private static class HeldFloatingPhysicsPatch
        {
            /// <summary>
            /// Floating physics run only when the object has no ZoneBodyGuard or its Step returns
            /// true; otherwise the buoyancy update is skipped for that frame.
            /// </summary>
            private static bool Prefix(Floating __instance)
            {
                ZoneBodyGuard guard = __instance.GetComponent<ZoneBodyGuard>();
                return guard == null || guard.Step();
            }
        }

        // === GPU DRAWING ===
        private sealed class GpuDrawGroup
        {
            /// <summary>
            /// chunks holds instance transforms split into arrays; stableIds uses ordinal,
            /// case-sensitive comparison.
            /// </summary>
            public List<MeshRenderer> crystalRenderers;
            public List<Mesh> crystalStaticMeshes;
            public Mesh mesh;
            public int subMesh;
            public Material material;
            public bool usesTessellation;
            public Bounds worldBounds;
            public bool hasWorldBounds;
            public readonly HashSet<string> stableIds = new HashSet<string>(StringComparer.Ordinal);
            public bool tessellationEnabled = true;
            public bool cameraVisible = true;
            public readonly List<Matrix4x4[]> chunks = new List<Matrix4x4[]>();
        }

        /// <summary>
        /// Describes a mesh and material by name, vertex count, submesh count and bounds size
        /// instead of object references, so the group can be stored and matched later.
        /// </summary>
        private sealed class RawGpuGroup
        {
            public string meshName;
            public int vertexCount;
            public int subMeshCount;
            public Vector3 boundsSize;
            public int subMesh;
            public string materialName;
            public readonly List<Matrix4x4[]> chunks = new List<Matrix4x4[]>();
        }

        private sealed class RawGpuCache
        {
            public bool fullVisual;
            public readonly List<RawGpuGroup> groups = new List<RawGpuGroup>();
        }

        // === CACHE DATA ===
        private sealed class RawMeshData
        {
            /// <summary>
            /// Raw vertex data kept outside a Mesh object; triangles is jagged, with one index
            /// array per outer entry.
            /// </summary>
            public Vector3[] vertices;
            public Vector3[] normals;
            public Vector4[] tangents;
            public Vector2[] uv;
            public int[][] triangles;
        }

        private sealed class RawSubCluster
        {
            public RawMeshData mesh;
            public string[] materialNames;
            public readonly List<CachedColliderData> colliders = new List<CachedColliderData>();
        }

        private sealed class PreparedSubCluster
        {
            public SubClusterCacheEntry entry;
            public RawSubCluster raw;
            public long sourceBytes;
        }

        private sealed class BakedRecord
        {
            public string customId;
            public long userId;
            public uint id;
            public int prefabHash;
            public long fractureState;
            public byte wearState;
            public Vector3 position;
            public Quaternion rotation;
            public Vector3 scale;
        }

        /// <summary>
        /// type selects the collider shape, and only the fields for that shape carry meaning. subX,
        /// subZ and colliderIndex start at -1 until they are set.
        /// </summary>
        private sealed class CachedColliderData
        {
            public byte type;
            public int layer;
            public Vector3 position;
            public Quaternion rotation;
            public Vector3 scale;
            public bool trigger;
            public Vector3 center;
            public Vector3 size;
            public float radius;
            public float height;
            public int direction;
            public bool convex;
            public string meshName;
            public Mesh mesh;
            public RawMeshData rawMesh;
            public int subX = -1;
            public int subZ = -1;
            public int colliderIndex = -1;
        }

        private sealed class PendingCollider
        {
            public Vector2Int cell;
            public GameObject root;
            public CachedColliderData data;
        }

        private sealed class SubClusterCacheEntry
        {
            public int x;
            public int z;
            public string name;
            public string fileName;
        }

        /// <summary>
        /// Parts to merge for one source material, held as CombineInstance entries in the form
        /// Mesh.CombineMeshes takes.
        /// </summary>
        private sealed class MaterialCombineGroup
        {
            public Material source;
            public readonly List<CombineInstance> parts = new List<CombineInstance>();
        }

        // === LOADING AND PORTALS ===
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class PlayerSpawnPatch
        {
            private static void Postfix()
            {
                // Finds the plugin by searching the scene rather than reading Instance. Saved
                // state is loaded before the fast initial load begins, so that load starts from
                // the restored state.
                InstanceCombinerMod mod = UnityEngine.Object.FindFirstObjectByType<InstanceCombinerMod>();
                if (mod != null)
                {
                    mod.LoadState();
                    mod.BeginSinglePlayerFastInitialLoad();
                }
            }
        }

        [HarmonyPatch(typeof(ZNet), "LoadWorld")]
        private static class SinglePlayerWorldLoadIndexPatch
        {
            private static void Postfix()
            {
                // Single-player only. The stable index is prepared first, then saved state is
                // loaded, then prewarming starts.
                if (InstanceCombinerMod.Instance != null && ZNet.instance != null && ZNet.IsSinglePlayer)
                {
                    InstanceCombinerMod.Instance.PrepareSinglePlayerStableIndexDuringWorldLoad();
                    InstanceCombinerMod.Instance.LoadState();
                    InstanceCombinerMod.Instance.BeginSinglePlayerFastWorldLoadPrewarm();
                }
            }
        }

        [HarmonyPatch(typeof(Player), "TeleportTo")]
        private static class PortalDestinationPrewarmPatch
        {
            /// <summary>
            /// pos and distantTeleport bind to the original arguments by name. Only a teleport the
            /// game accepted and marked distant starts the fast portal path and destination
            /// prewarming.
            /// </summary>
            private static void Postfix(Vector3 pos, bool distantTeleport, bool __result)
            {
                if (__result && distantTeleport && InstanceCombinerMod.Instance != null)
                {
                    InstanceCombinerMod.Instance.BeginSinglePlayerFastPortal(pos);
                    InstanceCombinerMod.Instance.PrewarmRemotePortalDestination(pos);
                }
            }
        }

        [HarmonyPatch(typeof(Player), "UpdateTeleport")]
        private static class SinglePlayerPortalArrivalPatch
        {
            /// <summary>
            /// __state carries the teleporting flag from before the update into the Postfix; a
            /// change from true to false marks the moment of arrival.
            /// </summary>
            private static void Prefix(Player __instance, out bool __state)
            {
                __state = __instance != null && __instance.IsTeleporting();
            }

            private static void Postfix(Player __instance, bool __state)
            {
                if (__state && __instance != null && !__instance.IsTeleporting() &&
                    InstanceCombinerMod.Instance != null)
                {
                    InstanceCombinerMod.Instance.FinishSinglePlayerPortalCurtain();
                }
            }
        }

        [HarmonyPatch(typeof(Hud), "UpdateBlackScreen")]
        private static class SinglePlayerPortalCurtainPatch
        {
            private static void Postfix(Hud __instance)
            {
                if (__instance == null || InstanceCombinerMod.Instance == null)
                {
                    return;
                }
                // The single | evaluates both methods on every call, unlike ||, and the curtain is
                // held if either returns true.
                if (!(InstanceCombinerMod.Instance.ShouldHoldSinglePlayerPortalCurtain() |
                      InstanceCombinerMod.Instance.ShouldHoldRemotePortalCurtain()))
                {
                    return;
                }
                // The field and the alpha property are looked up by reflection on each call; if
                // the field is missing or is not a Component, nothing is changed.
                Component loadingScreen =
                    AccessTools.Field(typeof(Hud), "m_loadingScreen")?.GetValue(__instance) as Component;
                if (loadingScreen == null)
                {
                    return;
                }
                loadingScreen.gameObject.SetActive(true);
                // Forces the loading screen fully opaque after the game's own fade logic has run;
                // if the runtime type has no alpha property, only the activation applies.
                AccessTools.Property(loadingScreen.GetType(), "alpha")?.SetValue(loadingScreen, 1f, null);
            }
        }

        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        private static class MultiplayerClientShutdownPatch
        {
            /// <summary>
            /// Runs before ZNet shuts down, while the network objects are still in place.
            /// </summary>
            private static void Prefix()
            {
                if (InstanceCombinerMod.Instance != null)
                {
                    InstanceCombinerMod.Instance.BeginMultiplayerClientShutdown();
                }
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "CreateObject")]
        private static partial class HideBakedObjectAtCreationPatch
        {
            /// <summary>
            /// When suppression succeeds the original is skipped and the caller receives null, so
            /// no GameObject is built for that ZDO.
            /// </summary>
            private static bool Prefix(ZDO zdo, ref GameObject __result)
            {
                if (InstanceCombinerMod.Instance == null ||
                    !InstanceCombinerMod.Instance.TrySuppressRemoteOriginalCreation(zdo))
                {
                    return true;
                }
                __result = null;
                return false;
            }
        }
    }
}
