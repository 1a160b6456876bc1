/*
 * Finds transparent renderers in the scene, tracks reflection probes and point/spot lights once
 * per frame, and uses them to group, light and draw the instanced glass batches.
 * SetCrystalCameraVisibility is the per-camera entry point: it refreshes the environment, gathers
 * the visible bounds of other transparents through the scene tracker or a direct fallback, builds
 * shared sorting barriers, and then plans and submits each batch. Two global counters connect the
 * stages. crystalProbeRevision forces a batch to regroup its panes by probe, while
 * crystalPayloadRevision only rewrites the property blocks. Each batch stores the revisions it
 * last used and compares them with these counters.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValheimInstanceCombiner
{
    public partial class InstanceCombinerMod : BaseUnityPlugin
    {
        /// <summary>
        /// Includes inactive children (the true argument). The shared scratch list is cleared
        /// first, so no renderers carry over from an earlier call.
        /// </summary>
        private void RegisterCrystalTransparentRoot(GameObject root)
        {
            if (root == null) return;
            crystalRendererScratch.Clear();
            root.GetComponentsInChildren<Renderer>(true, crystalRendererScratch);
            foreach (Renderer renderer in crystalRendererScratch) RegisterCrystalTransparentRenderer(renderer);
        }
        private void RegisterCrystalTransparentRenderer(Renderer renderer)
        {
            // Renderers that fail the material test are not remembered, so a later call checks
            // them again. Renderers with the marker are skipped, and the hidden reflection query
            // object carries that marker.
            if (renderer == null || crystalTransparentCandidates.Contains(renderer)) return;
            if (renderer.GetComponent<CrystalVisualMarker>() != null) return;
            crystalMaterialScratch.Clear();
            renderer.GetSharedMaterials(crystalMaterialScratch);
            // A renderer qualifies if any shared material draws after opaque geometry. For
            // example, renderQueue 3000 qualifies, while 2450 (alpha test) does not, because it is
            // below GeometryLast.
            if (crystalMaterialScratch.Any(m => m != null && m.renderQueue > (int)RenderQueue.GeometryLast))
            {
                crystalTransparentCandidates.Add(renderer);
                // When the tracker does not exist yet, the seeding pass in
                // RefreshCrystalEnvironment registers candidates later.
                if (crystalSceneTracker != null) crystalSceneTracker.Register(renderer);
            }
        }
        private void RefreshCrystalEnvironment()
        {
            // This runs before the once-per-frame guard because it resets crystalEnvironmentFrame
            // to -1 when it drops a stale tracker. That lets the rebuild below happen in this same
            // call.
            MaintainCrystalSceneTracking();
            if (crystalEnvironmentFrame == Time.frameCount) return;
            crystalEnvironmentFrame = Time.frameCount;
            if (crystalSceneTracker == null && !crystalSceneTrackerFailed)
            {
                try
                {
                    // Stamping the frame at construction keeps MaintainCrystalSceneTracking from
                    // treating a new tracker as stale.
                    crystalSceneLastFrame = Time.frameCount;
                    // The tracker's callback registers a renderer it discovers and tells the
                    // tracker whether that renderer became a transparent candidate.
                    crystalSceneTracker = new CrystalTransparentScene(r =>
                    {
                        RegisterCrystalTransparentRenderer(r);
                        return crystalTransparentCandidates.Contains(r);
                    });
                }
                catch (Exception ex)
                {
                    // The failed flag stops construction from being retried every frame.
                    // Visibility then falls back to the direct bounds loop in
                    // SetCrystalCameraVisibility.
                    crystalSceneTrackerFailed = true;
                    Logger.LogWarning("Glass scene tracking unavailable; using direct visibility checks: " + ex.GetType().Name);
                }
            }
            // Seeding scans every renderer in the scene. It happens again only after
            // MaintainCrystalSceneTracking or DisposeCrystalGroupedRendering resets the flag.
            if (!crystalSceneSeeded)
            {
                foreach (Renderer renderer in FindObjectsByType<Renderer>(FindObjectsSortMode.None))
                {
                    RegisterCrystalTransparentRenderer(renderer);
                    if (crystalSceneTracker != null && crystalTransparentCandidates.Contains(renderer)) crystalSceneTracker.Register(renderer);
                }
                crystalSceneSeeded = true;
            }
            // Only point and spot lights are collected. SetCrystalSimpleLights reads this array
            // and builds its per-frame light table from it.
            crystalFrameLights = Light.GetLights(LightType.Point, 0).Concat(Light.GetLights(LightType.Spot, 0)).ToArray();
            Texture skyTexture = ReflectionProbe.defaultTexture;
            Vector4 skyHdr = ReflectionProbe.defaultTextureHDRDecodeValues;
            ReflectionProbe[] probes = FindObjectsByType<ReflectionProbe>(FindObjectsSortMode.None);
            crystalFrameProbes = probes;
            // Uniform-probe validations are cached for one environment refresh only, because
            // probes can move between frames.
            crystalUniformProbeChecks.Clear();
            // A count mismatch catches removed probes, which the loop below never visits because
            // it walks only live probes.
            bool layoutChanged = probes.Length != crystalProbeSnapshots.Count;
            bool payloadChanged = skyTexture != crystalSkyTexture || !skyHdr.Equals(crystalSkyHdr);
            foreach (ReflectionProbe probe in probes)
            {
                CrystalProbeSnapshot snapshot = new CrystalProbeSnapshot { probe = probe, bounds = probe.bounds, position = probe.transform.position, hdr = probe.textureHDRDecodeValues, blend = probe.blendDistance, importance = probe.importance, box = probe.boxProjection, active = probe.isActiveAndEnabled, texture = probe.texture };
                int id = probe.GetInstanceID();
                bool known = crystalProbeSnapshots.TryGetValue(id, out CrystalProbeSnapshot previous);
                // A layout difference (whatever SameLayout compares) makes every batch regroup its
                // panes. A difference that is only in payload, such as a new texture, just
                // rewrites property blocks.
                if (!known || !snapshot.SameLayout(previous)) layoutChanged = true;
                if (!known || !snapshot.Equals(previous)) payloadChanged = true;
                crystalProbeSnapshots[id] = snapshot;
            }
            if (layoutChanged)
            {
                // Stale ids are pruned only on a layout change. A probe replaced by a new one
                // shows up as an unknown id, so that case still triggers the prune.
                HashSet<int> live = new HashSet<int>(probes.Select(p => p.GetInstanceID()));
                foreach (int id in crystalProbeSnapshots.Keys.ToArray())
                    if (!live.Contains(id)) crystalProbeSnapshots.Remove(id);
                crystalProbeRevision++;
            }
            // A layout change also bumps the payload revision, so batches that regroup will
            // rewrite their blocks as well.
            if (layoutChanged | payloadChanged) crystalPayloadRevision++;
            crystalSkyTexture = skyTexture;
            crystalSkyHdr = skyHdr;
        }
        private void RefreshCrystalReflections(CrystalBatchState state)
        {
            if (state.probeRevision == crystalProbeRevision)
            {
                RefreshCrystalReflectionPayload(state);
                return;
            }
            if (crystalReflectionQuery == null)
            {
                // This hidden renderer never draws. It exists so GetClosestReflectionProbes can
                // report the probes and blend weights Unity would choose for arbitrary bounds.
                GameObject queryObject = new GameObject("PUP_CrystalReflectionQuery") { hideFlags = HideFlags.HideAndDontSave };
                queryObject.AddComponent<MeshFilter>();
                queryObject.AddComponent<CrystalVisualMarker>();
                crystalReflectionQuery = queryObject.AddComponent<MeshRenderer>();
                crystalReflectionQuery.forceRenderingOff = true;
                crystalReflectionQuery.reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;
            }
            // The query takes the batch's mesh and material before any bounds are queried against
            // it.
            crystalReflectionQuery.GetComponent<MeshFilter>().sharedMesh = state.source.mesh;
            crystalReflectionQuery.sharedMaterial = state.source.material;
            // If the whole batch sits inside one probe, it gets one shared block and no per-pane
            // regrouping.
            if (TryRefreshUniformCrystalReflection(state)) return;
            // Leaving the uniform mode counts as a membership change, even when every pane key
            // happens to match.
            bool membershipChanged = state.uniformReflectionKey != null;
            state.uniformReflectionKey = null;
            crystalReflectionRebuilds++;
            // Groups and blocks are rebuilt from scratch, while bindings are reused by index.
            // Entries beyond the ones used this pass are trimmed after the loop.
            state.reflectionGroups.Clear();
            state.blocks.Clear();
            int bindingCount = 0;
            foreach (CrystalReflectionRegion region in state.reflectionRegions)
            {
                // Each region is tested once. Panes in a uniform region reuse the region's key
                // without their own probe query.
                region.uniform = TrySelectUniformCrystalProbe(region.bounds, out region.probe) && ValidateUniformCrystalProbe(region.bounds, region.probe);
                if (region.uniform) region.key = RegisterCrystalReflection(state, region.probe, null, 1f, region.bounds, ref bindingCount);
            }
            for (int i = 0; i < state.matrices.Length; i++)
            {
                CrystalReflectionRegion region = state.reflectionRegions[state.reflectionRegion[i]];
                string key;
                if (region.uniform) key = region.key;
                else
                {
                    ReflectionProbe first, second;
                    float weight;
                    // A pane is tested on its own for a single covering probe before falling back
                    // to Unity's two-probe blend query.
                    if (TrySelectUniformCrystalProbe(state.bounds[i], out first) && ValidateUniformCrystalProbe(state.bounds[i], first))
                    {
                        second = null;
                        weight = 1f;
                    }
                    else
                    {
                        crystalReflectionQuery.bounds = state.bounds[i];
                        crystalProbeScratch.Clear();
                        crystalReflectionQuery.GetClosestReflectionProbes(crystalProbeScratch);
                        first = crystalProbeScratch.Count > 0 ? crystalProbeScratch[0].probe : null;
                        second = crystalProbeScratch.Count > 1 ? crystalProbeScratch[1].probe : null;
                        // The weight is the first probe's blend weight. With no probe at all,
                        // weight 1 makes the sky fallback fully opaque.
                        weight = first == null ? 1f : crystalProbeScratch[0].weight;
                    }
                    key = RegisterCrystalReflection(state, first, second, weight, state.bounds[i], ref bindingCount);
                }
                // Keys are written only when they differ, so membershipChanged reflects real
                // reassignments and avoids needless planner invalidation.
                if (state.paneReflectionKeys[i] != key)
                {
                    membershipChanged = true;
                    state.keys[state.matrices[i]] = key;
                    state.paneReflectionKeys[i] = key;
                }
            }
            // Bindings past bindingCount belong to groups that no longer exist, and their blocks
            // are no longer in state.blocks.
            if (state.bindings.Count > bindingCount) state.bindings.RemoveRange(bindingCount, state.bindings.Count - bindingCount);
            if (membershipChanged)
            {
                state.reflectionMembershipRevision++;
                state.planner.InvalidateCompatibility();
            }
            state.probeRevision = crystalProbeRevision;
            // A payloadRevision of -1 can never equal the global counter, so every reassigned
            // binding gets its properties written.
            state.payloadRevision = -1;
            RefreshCrystalReflectionPayload(state);
        }
        /// <summary>
        /// Panes with the same probes and weight share a group only if their pane bounds give the
        /// same encapsulated boxes. A pane entirely inside the probe leaves the probe bounds
        /// unchanged, while a pane poking outside creates a separate key. A missing probe uses a
        /// unit box at the origin.
        /// </summary>
        private string RegisterCrystalReflection(CrystalBatchState state, ReflectionProbe first, ReflectionProbe second, float weight, Bounds paneBounds, ref int bindingCount)
        {
            Bounds firstBounds = first == null ? new Bounds(Vector3.zero, Vector3.one) : first.bounds;
            Bounds secondBounds = second == null ? new Bounds(Vector3.zero, Vector3.one) : second.bounds;
            if (first != null) firstBounds.Encapsulate(paneBounds);
            if (second != null) secondBounds.Encapsulate(paneBounds);
            CrystalReflectionKey key = new CrystalReflectionKey { first = first == null ? 0 : first.GetInstanceID(), second = second == null ? 0 : second.GetInstanceID(), weight = weight, firstBounds = firstBounds, secondBounds = secondBounds };
            if (!state.reflectionGroups.TryGetValue(key, out int index))
            {
                // Indices are dense, from 0 to bindingCount - 1, in the order groups are first
                // seen during the pass.
                index = bindingCount++;
                state.reflectionGroups.Add(key, index);
                // Names and bindings grow by at most one entry per new index, so both lists stay
                // aligned with the indices. Entries from earlier rebuilds, including their
                // property blocks, are reused.
                if (index == state.reflectionNames.Count) state.reflectionNames.Add("reflection:" + index.ToString());
                if (index == state.bindings.Count) state.bindings.Add(new CrystalReflectionBinding { block = new MaterialPropertyBlock() });
                CrystalReflectionBinding binding = state.bindings[index];
                binding.first = first;
                binding.second = second;
                binding.firstBounds = firstBounds;
                binding.secondBounds = secondBounds;
                binding.weight = weight;
                state.blocks.Add(state.reflectionNames[index], binding.block);
            }
            return state.reflectionNames[index];
        }
        /// <summary>
        /// Returns false for an empty batch or when no single probe covers the combined bounds.
        /// Otherwise every pane shares one key, "uniform:&lt;id&gt;", where id 0 means sky only.
        /// </summary>
        private bool TryRefreshUniformCrystalReflection(CrystalBatchState state)
        {
            if (state.bounds.Length == 0) return false;
            if (!TrySelectUniformCrystalProbe(state.combinedBounds, out ReflectionProbe probe) || !ValidateUniformCrystalProbe(state.combinedBounds, probe)) return false;
            string key = "uniform:" + (probe == null ? 0 : probe.GetInstanceID()).ToString();
            // The maps are rebuilt only when the covering probe changes. Otherwise only the single
            // binding's probe data is refreshed below.
            if (state.uniformReflectionKey != key)
            {
                state.keys.Clear();
                state.blocks.Clear();
                state.bindings.Clear();
                for (int i = 0; i < state.matrices.Length; i++)
                {
                    state.keys[state.matrices[i]] = key;
                    state.paneReflectionKeys[i] = key;
                }
                MaterialPropertyBlock block = new MaterialPropertyBlock();
                state.blocks.Add(key, block);
                state.bindings.Add(new CrystalReflectionBinding { block = block });
                state.uniformReflectionKey = key;
                state.reflectionMembershipRevision++;
                state.planner.InvalidateCompatibility();
                crystalReflectionRebuilds++;
            }
            CrystalReflectionBinding binding = state.bindings[0];
            binding.first = probe;
            binding.second = null;
            binding.weight = 1f;
            binding.firstBounds = probe == null ? new Bounds(Vector3.zero, Vector3.one) : probe.bounds;
            binding.secondBounds = new Bounds(Vector3.zero, Vector3.one);
            state.probeRevision = crystalProbeRevision;
            state.payloadRevision = -1;
            RefreshCrystalReflectionPayload(state);
            return true;
        }
        /// <summary>
        /// A probe qualifies only if its bounds, shrunk by the blend distance on each side, contain
        /// the given bounds. Among qualifying probes, strictly higher importance wins, and ties
        /// keep the first one found. The method returns true with a null probe when no active probe
        /// touches the bounds at all.
        /// </summary>
        private bool TrySelectUniformCrystalProbe(Bounds bounds, out ReflectionProbe selected)
        {
            selected = null;
            int selectedId = 0;
            int selectedImportance = int.MinValue;
            foreach (KeyValuePair<int, CrystalProbeSnapshot> entry in crystalProbeSnapshots)
            {
                CrystalProbeSnapshot snapshot = entry.Value;
                if (!snapshot.active || !snapshot.bounds.Intersects(bounds)) continue;
                if (selectedId != 0 && snapshot.importance <= selectedImportance) continue;
                Bounds inner = snapshot.bounds;
                Vector3 blend = Vector3.one * (2f * Mathf.Max(0f, snapshot.blend));
                // Shrinking would leave zero or negative size. For example, blend 5 on a 10-wide
                // box removes all of it, so the probe is skipped.
                if (inner.size.x <= blend.x || inner.size.y <= blend.y || inner.size.z <= blend.z) continue;
                // The vector is twice the blend distance, so size drops by blend on each side. A
                // 10-wide box with blend 1 leaves an 8-wide inner box.
                inner.size -= blend;
                if (inner.Contains(bounds.min) && inner.Contains(bounds.max))
                {
                    selected = snapshot.probe;
                    selectedId = entry.Key;
                    selectedImportance = snapshot.importance;
                }
            }
            foreach (KeyValuePair<int, CrystalProbeSnapshot> entry in crystalProbeSnapshots)
            {
                if (!entry.Value.active || entry.Key == selectedId) continue;
                // Any other active probe touching the bounds with equal or higher importance could
                // blend in, so the result is not uniform. With nothing selected, any touching
                // probe fails the test.
                if (entry.Value.bounds.Intersects(bounds) && (selectedId == 0 || entry.Value.importance >= selectedImportance)) return false;
            }
            return true;
        }
        /// <summary>
        /// Confirms the choice against Unity's own probe query. The result is cached by probe id
        /// for the current environment refresh, so the first bounds checked for a probe decide for
        /// later bounds in that refresh.
        /// </summary>
        private bool ValidateUniformCrystalProbe(Bounds bounds, ReflectionProbe selected)
        {
            int id = selected == null ? 0 : selected.GetInstanceID();
            if (crystalUniformProbeChecks.TryGetValue(id, out bool valid)) return valid;
            crystalReflectionQuery.bounds = bounds;
            crystalProbeScratch.Clear();
            crystalReflectionQuery.GetClosestReflectionProbes(crystalProbeScratch);
            // With no selected probe, Unity must report no probes. Otherwise the selected probe
            // must come first with weight 1, and any second probe must have weight 0.
            if (selected == null) valid = crystalProbeScratch.Count == 0;
            else valid = crystalProbeScratch.Count != 0 && crystalProbeScratch[0].probe == selected && crystalProbeScratch[0].weight == 1f && (crystalProbeScratch.Count <= 1 || crystalProbeScratch[1].weight == 0f);
            crystalUniformProbeChecks[id] = valid;
            return valid;
        }
        /// <summary>
        /// Writes both reflection slots of every binding into its block. The blend weight goes in
        /// BoxMin.w, the blend distance in BoxMax.w, and the box-projection flag in
        /// ProbePosition.w. A missing probe falls back to the default sky texture and HDR values.
        /// </summary>
        private void RefreshCrystalReflectionPayload(CrystalBatchState state)
        {
            if (state.payloadRevision == crystalPayloadRevision) return;
            crystalReflectionPayloadUpdates++;
            foreach (CrystalReflectionBinding binding in state.bindings)
            {
                MaterialPropertyBlock block = binding.block;
                for (int slot = 0; slot < 2; slot++)
                {
                    ReflectionProbe probe = slot == 0 ? binding.first : binding.second;
                    Bounds box = slot == 0 ? binding.firstBounds : binding.secondBounds;
                    string prefix = "unity_SpecCube" + slot.ToString();
                    Texture texture = probe == null ? ReflectionProbe.defaultTexture : probe.texture;
                    // A null texture is not written, so any texture the block already holds stays
                    // in place.
                    if (texture != null) block.SetTexture(prefix, texture);
                    block.SetVector(prefix + "_HDR", probe == null ? ReflectionProbe.defaultTextureHDRDecodeValues : probe.textureHDRDecodeValues);
                    Vector3 min = box.min;
                    Vector3 max = box.max;
                    Vector3 position = probe == null ? Vector3.zero : probe.transform.position;
                    block.SetVector(prefix + "_BoxMin", new Vector4(min.x, min.y, min.z, binding.weight));
                    block.SetVector(prefix + "_BoxMax", new Vector4(max.x, max.y, max.z, probe == null ? 0f : probe.blendDistance));
                    block.SetVector(prefix + "_ProbePosition", new Vector4(position.x, position.y, position.z, probe != null && probe.boxProjection ? 1f : 0f));
                }
            }
            state.payloadRevision = crystalPayloadRevision;
        }
        private void SetCrystalCameraVisibility(Camera camera, bool visible)
        {
            SetLegacyCrystalCameraVisibility(camera, visible);
            // Only the batch camera does work, and only when it becomes visible with batches
            // submitted.
            if (!visible || camera == null || camera != crystalBatchCamera || submittedCrystalBatches.Count == 0) return;
            double started = Time.realtimeSinceStartupAsDouble;
            RefreshCrystalEnvironment();
            crystalFrameEnvironmentMs += (Time.realtimeSinceStartupAsDouble - started) * 1000d;
            started = Time.realtimeSinceStartupAsDouble;
            if (crystalSceneTracker != null)
            {
                try
                {
                    // If more than one frame has passed since the tracker was last used, it is
                    // rebuilt and every scene renderer is registered again.
                    if (crystalSceneLastFrame >= 0 && Time.frameCount - crystalSceneLastFrame > 1)
                    {
                        crystalSceneTracker.Rebuild();
                        foreach (Renderer renderer in FindObjectsByType<Renderer>(FindObjectsSortMode.None))
                        {
                            RegisterCrystalTransparentRenderer(renderer);
                            if (crystalTransparentCandidates.Contains(renderer)) crystalSceneTracker.Register(renderer);
                        }
                    }
                    crystalSceneTracker.Refresh();
                    // The first batch's planner filters tracked scene bounds for the camera and
                    // writes the result into crystalVisibleExternalBounds.
                    submittedCrystalBatches[0].planner.FilterSceneBounds(camera, crystalSceneTracker, crystalVisibleExternalBounds);
                }
                catch (Exception ex)
                {
                    // After any tracker exception, the fallback below is used from then on,
                    // because the failed flag blocks recreation.
                    crystalSceneTracker.Dispose();
                    crystalSceneTracker = null;
                    crystalSceneTrackerFailed = true;
                    Logger.LogWarning("Glass scene tracking stopped; using direct visibility checks: " + ex.GetType().Name);
                }
            }
            crystalSceneLastFrame = Time.frameCount;
            if (crystalSceneTracker == null)
            {
                // Destroyed renderers are dropped first, so reading enabled or bounds does not
                // touch them. Only enabled, not forced-off, active renderers contribute bounds.
                crystalTransparentCandidates.RemoveWhere(r => r == null);
                crystalExternalBounds.Clear();
                foreach (Renderer renderer in crystalTransparentCandidates)
                    if (renderer.enabled && !renderer.forceRenderingOff && renderer.gameObject.activeInHierarchy) crystalExternalBounds.Add(renderer.bounds);
                submittedCrystalBatches[0].planner.FilterVisibleBounds(camera, crystalExternalBounds, crystalVisibleExternalBounds);
            }
            // When the unified path draws everything, per-batch planning and submission are
            // skipped.
            if (TryDrawUnifiedCrystal(camera, started)) return;
            foreach (CrystalBatchState batchState in submittedCrystalBatches)
                batchState.planner.FilterVisibleBounds(camera, batchState.bounds, batchState.visibleBounds);
            // Barriers come from scene transparents and every batch's visible bounds, all planned
            // through one planner and sorted once for reuse by each batch.
            crystalSharedBarriers.Clear();
            CrystalBatchPlanner sharedPlanner = submittedCrystalBatches[0].planner;
            sharedPlanner.AddExternal(camera, crystalVisibleExternalBounds, crystalSharedBarriers, null);
            foreach (CrystalBatchState batchState in submittedCrystalBatches)
                sharedPlanner.AddExternal(camera, batchState.visibleBounds, crystalSharedBarriers, batchState);
            crystalSharedBarriers.Sort();
            // Scene filtering time is counted both as scene time and as planning time.
            double sceneMs = (Time.realtimeSinceStartupAsDouble - started) * 1000d;
            crystalFrameSceneMs += sceneMs;
            crystalFramePlanMs += sceneMs;
            foreach (CrystalBatchState state in submittedCrystalBatches)
            {
                started = Time.realtimeSinceStartupAsDouble;
                RefreshCrystalReflections(state);
                crystalFrameReflectionMs += (Time.realtimeSinceStartupAsDouble - started) * 1000d;
                started = Time.realtimeSinceStartupAsDouble;
                // Each batch sorts against scene transparents and the other batches' panes, but
                // not against its own.
                crystalExternalBounds.Clear();
                crystalExternalBounds.AddRange(crystalVisibleExternalBounds);
                foreach (CrystalBatchState other in submittedCrystalBatches)
                    if (!ReferenceEquals(other, state)) crystalExternalBounds.AddRange(other.visibleBounds);
                state.planner.AllowSinglePass = true;
                state.planner.KnownAllUnlit = true;
                // Batches are split by reflection key, looked up per matrix. batch.compatibility
                // is later used to find the matching property block.
                List<CrystalBatchPlanner.Batch> batches = state.planner.PlanShared(camera, state.source.mesh, state.matrices, crystalExternalBounds, null, m => state.keys[m], crystalSharedBarriers, state);
                double groupingMs = (Time.realtimeSinceStartupAsDouble - started) * 1000d;
                crystalFrameGroupingMs += groupingMs;
                crystalFramePlanMs += groupingMs;
                crystalFrameBatches += batches.Count;
                started = Time.realtimeSinceStartupAsDouble;
                foreach (CrystalBatchPlanner.Batch batch in batches)
                {
                    if (batch.singlePass)
                    {
                        crystalFrameFastBatches++;
                        crystalFrameFastPanes += batch.matrices.Count;
                    }
                    // Shadow casting is off, but shadows are still received. Light probes are
                    // custom-provided, so the prepared block supplies the lighting.
                    RenderParams renderParams = new RenderParams(state.material) { camera = camera, worldBounds = batch.bounds, matProps = PrepareCrystalFastBlock(state.blocks[batch.compatibility], batch.matrices.Count, batch.bounds), shadowCastingMode = ShadowCastingMode.Off, receiveShadows = true, lightProbeUsage = LightProbeUsage.CustomProvided, reflectionProbeUsage = ReflectionProbeUsage.BlendProbes };
                    Graphics.RenderMeshInstanced(in renderParams, state.source.mesh, 0, batch.Instances, batch.matrices.Count, 0);
                }
                crystalFrameSubmitMs += (Time.realtimeSinceStartupAsDouble - started) * 1000d;
            }
        }
        /// <summary>
        /// Null groups and groups without a grouped state are skipped. Legacy visuals for all the
        /// given groups are destroyed afterward.
        /// </summary>
        private void DestroyCrystalVisuals(IEnumerable<GpuDrawGroup> groups)
        {
            foreach (GpuDrawGroup group in groups)
            {
                if (group == null || !crystalBatches.TryGetValue(group, out CrystalBatchState state)) continue;
                if (crystalUnifiedSources.Contains(state)) DisposeCrystalUnifiedVisual();
                submittedCrystalBatches.Remove(state);
                if (state.material != null) UnityEngine.Object.Destroy(state.material);
                if (state.singlePassMaterial != null) UnityEngine.Object.Destroy(state.singlePassMaterial);
                crystalBatches.Remove(group);
            }
            DestroyLegacyCrystalVisuals(groups);
        }
        /// <summary>
        /// A tracker unused for more than one frame is disposed. For example, last used on frame
        /// 100 and now frame 102 gives a gap of 2, so it is dropped, while frame 101 keeps it.
        /// Clearing the seeded flag and the environment frame makes the next environment refresh
        /// rebuild and rescan immediately.
        /// </summary>
        private void MaintainCrystalSceneTracking()
        {
            if (crystalSceneTracker == null || crystalSceneLastFrame < 0 || Time.frameCount - crystalSceneLastFrame <= 1)
            {
                return;
            }
            crystalSceneTracker.Dispose();
            crystalSceneTracker = null;
            crystalSceneLastFrame = -1;
            crystalSceneSeeded = false;
            crystalEnvironmentFrame = -1;
        }
        private void DisposeCrystalGroupedRendering()
        {
            DisposeCrystalUnifiedVisual();
            foreach (CrystalBatchState state in crystalBatches.Values)
            {
                if (state.material != null) UnityEngine.Object.Destroy(state.material);
                if (state.singlePassMaterial != null) UnityEngine.Object.Destroy(state.singlePassMaterial);
            }
            crystalBatches.Clear();
            submittedCrystalBatches.Clear();
            crystalTransparentCandidates.Clear();
            if (crystalSceneTracker != null) crystalSceneTracker.Dispose();
            crystalSceneTracker = null;
            crystalSceneLastFrame = -1;
            crystalSceneSeeded = false;
            if (crystalReflectionQuery != null) UnityEngine.Object.Destroy(crystalReflectionQuery.gameObject);
            // Unload(true) also unloads assets loaded from the bundle, so the shader fields are
            // cleared right after.
            if (crystalShaderBundle != null) crystalShaderBundle.Unload(true);
            crystalReflectionQuery = null;
            crystalShaderBundle = null;
            crystalGroupedShader = null;
            crystalSinglePassShader = null;
        }
        private void SetCrystalSimpleLights(MaterialPropertyBlock block, Bounds bounds)
        {
            // The light table is built once per frame and then reused for every block in that
            // frame.
            if (crystalSimpleLightFrame != Time.frameCount)
            {
                crystalSimpleLightFrame = Time.frameCount;
                // The array only grows, so it holds at most as many lights as the largest frame
                // seen.
                if (crystalSimpleLights.Length < crystalFrameLights.Length) crystalSimpleLights = new CrystalSimpleLight[crystalFrameLights.Length];
                crystalSimpleLightCount = 0;
                foreach (Light light in crystalFrameLights)
                {
                    if (light == null || !light.isActiveAndEnabled || light.intensity <= 0f || light.range <= 0f) continue;
                    Vector3 position = light.transform.position;
                    Vector3 forward = light.transform.forward;
                    Color color = QualitySettings.activeColorSpace == ColorSpace.Linear ? light.color.linear : light.color;
                    color *= light.intensity;
                    float rangeSquared = light.range * light.range;
                    // position.w stores 1/range². direction.w stores the cosine of half the spot
                    // angle, or -1 for point lights. For example, a 60° spot stores cos 30°, about
                    // 0.866.
                    crystalSimpleLights[crystalSimpleLightCount++] = new CrystalSimpleLight
                    {
                        position = new Vector4(position.x, position.y, position.z, 1f / rangeSquared),
                        color = new Vector4(color.r, color.g, color.b, 1f),
                        direction = new Vector4(forward.x, forward.y, forward.z, light.type == LightType.Spot ? Mathf.Cos(light.spotAngle * Mathf.Deg2Rad * 0.5f) : -1f),
                        rangeSquared = rangeSquared
                    };
                }
            }
            int count = 0;
            // Only the scores are reset. Array slots at or beyond count keep earlier values, and
            // the count passed to the block tells how many are valid.
            for (int i = 0; i < 4; i++) crystalSimpleScores[i] = float.NegativeInfinity;
            for (int i = 0; i < crystalSimpleLightCount; i++)
            {
                CrystalSimpleLight light = crystalSimpleLights[i];
                Vector3 position = light.position;
                if (bounds.SqrDistance(position) >= light.rangeSquared) continue;
                // The score is the brightest color channel divided by 1 + d²/r². For example, peak
                // 2 at distance 5 with range 10 gives 2 / 1.25 = 1.6.
                float score = Mathf.Max(light.color.x, Mathf.Max(light.color.y, light.color.z)) / (1f + (position - bounds.center).sqrMagnitude / light.rangeSquared);
                // Once four lights are held, a light no brighter than the weakest of them is
                // dropped.
                if (count == 4 && score <= crystalSimpleScores[3]) continue;
                int slot = Mathf.Min(count, 3);
                // Insertion keeps the four slots sorted by descending score. When full, insertion
                // starts at slot 3, so the weakest entry is overwritten.
                while (slot > 0 && score > crystalSimpleScores[slot - 1])
                {
                    crystalSimpleScores[slot] = crystalSimpleScores[slot - 1];
                    crystalSimplePositions[slot] = crystalSimplePositions[slot - 1];
                    crystalSimpleColors[slot] = crystalSimpleColors[slot - 1];
                    crystalSimpleDirections[slot] = crystalSimpleDirections[slot - 1];
                    slot--;
                }
                crystalSimpleScores[slot] = score;
                crystalSimplePositions[slot] = light.position;
                crystalSimpleColors[slot] = light.color;
                crystalSimpleDirections[slot] = light.direction;
                count = Mathf.Min(count + 1, 4);
            }
            block.SetVectorArray(CrystalSimplePositionId, crystalSimplePositions);
            block.SetVectorArray(CrystalSimpleColorId, crystalSimpleColors);
            block.SetVectorArray(CrystalSimpleDirectionId, crystalSimpleDirections);
            block.SetInt(CrystalSimpleCountId, count);
        }
    }
}
