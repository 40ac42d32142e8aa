/*
 * Runs the mask mod's per-frame work. OnUpdate finds the camera, checks the level once a second,
 * and advances the help line, items, transition and ambience. Only while the AR view is on does it
 * also push preferences into the tint, wire and holo materials, keep a tint sphere on the camera,
 * and scan the scene on a timer. Each accepted renderer gets a grid overlay child that copies its
 * mesh, stored as a (source, overlay) pair in _overlays with its instance ID in _seen, so later
 * passes can show, drop or destroy it. Pallets are registered with their solid colliders.
 * UpdatePallets then switches collisions between pallet and rig off or on, depending on the worn
 * state and body overlap, and feeds the phase visuals and sounds.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.AI;

namespace VannyMask
{
    public partial class Mod : MelonMod
    {
        private void ApplyPrefs()
        {
            // The hex colour (or the fallback) is blended toward the second colour by 0.5 * _deep,
            // so at _deep 0 it is used unchanged and at _deep 1 it is an even mix of the two.
            _tintMat.SetColor("_Tint",
                Color.Lerp(Hex(_tintHex.Value, new Color(0.55f, FillRate, 1f)),
                           new Color(1f, AmbFade, 1f, 1f), 0.5f * _deep));
            // The lift grows with depth, from 0.020 at _deep 0 to 0.060 at _deep 1.
            _tintMat.SetFloat("_Lift", 0.020f + 0.040f * _deep);
            _tintMat.SetFloat("_Amount", Mathf.Clamp01(_tintAmount.Value));
            _tintMat.SetFloat("_Scan", Mathf.Clamp01(_scanlines.Value));
            _wireMat.SetColor("_Color", Hex(_lineHex.Value, new Color(1f, 0.25f, 1f)));
            // Keeps the cell size at least 0.02, even when the preference is zero or negative.
            _wireMat.SetFloat("_Cell", Mathf.Max(0.02f, _cell.Value));
            // Line width is held between 0.010 and LatCell, whatever the preference holds.
            _wireMat.SetFloat("_Width", Mathf.Clamp(_lineWidth.Value, 0.010f, LatCell));
            _holoMat.SetColor("_Rim", Hex(_holoHex.Value, new Color(1f, 0.30f, MaskGoneAt)));
        }

        // the player camera
        private Transform Cam()
        {
            // The cached transform is reused until its native object is collected. After that
            // Camera.main is asked again, and a null result leaves _cam null so callers return
            // early.
            if (_cam != null && !_cam.WasCollected) return _cam;
            var c = Camera.main;
            _cam = c != null ? c.transform : null;
            return _cam;
        }

        // ---- the mask ----

        public override void OnUpdate()
        {
            // While disabled, this teardown runs on every frame, so each call here must be
            // harmless to repeat. SetWorn is instant so that no transition starts.
            if (!_enabled.Value) { ShowAfterRadialMenu(); ReleaseLocks(); ForgetWorn(); if (_worn) SetWorn(false, true); StopArView(); StopStereoHum(); HideHud(); HidePhase(); _blurb.Stop(); return; }
            var cam = Cam();
            if (cam == null) return;

            // look at the current level once a second
            if (Time.unscaledTime >= _nextLevelCheck)
            {
                // Unscaled time keeps these timers running when the game's time scale is slowed or
                // paused.
                _nextLevelCheck = Time.unscaledTime + 1f;
                CheckLevel();
            }

            // _helpiAt holds a pending start time set by SetWorn, and -1 means none. It is cleared
            // before starting so the line starts once, and only if the mask is still worn.
            if (_helpiAt > 0f && _worn && Time.unscaledTime >= _helpiAt)
            {
                _helpiAt = -1f;
                _helpi.Volume = Mathf.Clamp01(_helpiVol.Value);
                _helpi.Start(cam);
            }
            if (_helpi.Active) _helpi.Update(cam, Time.unscaledDeltaTime);
            UpdateItems(cam, Time.unscaledDeltaTime);
            UpdateTransition(cam, Time.unscaledDeltaTime);
            UpdateAmbience(cam, Time.unscaledDeltaTime);

            // With AR off, scanning and overlay upkeep are skipped, but the AR extras still get
            // their update.
            if (!_arOn) { UpdateArExtras(cam, Time.unscaledDeltaTime); return; }

            // If Load() fails, the rest of the AR work is skipped this frame and retried on the
            // next one.
            if (!Load()) return;

            // Preferences are reapplied every frame, so edited values show up without a restart.
            ApplyPrefs();
            EnsureTint(cam);

            if (Time.unscaledTime >= _nextScan)
            {
                // The interval has a 0.2 s floor, so a preference of 0 scans five times a second.
                // A failing scan is logged and the frame carries on.
                _nextScan = Time.unscaledTime + Mathf.Max(0.2f, _scanInterval.Value);
                try { Scan(cam.position); }
                catch (Exception e) { LoggerInstance.Warning("scan: " + e.Message); }
            }
            UpdateOverlays();
            UpdateArExtras(cam, Time.unscaledDeltaTime);
        }

        // release every tracked item and show its renderer again
        private void ForgetWorn()
        {
            // Every item loses its kinematic and worn flags, and its renderer is re-enabled if it
            // still exists. Errors on a dead renderer are swallowed.
            foreach (var it in _items)
            {
                it.kin = false;
                it.wornByThis = false;
                it.since = -1f;
                try { if (it.mr != null && !it.mr.WasCollected) it.mr.enabled = true; }
                catch { }
            }
        }

        private void SetWorn(bool on, bool instant)
        {
            // Asking for the current state does nothing, so repeated calls do not replay sounds or
            // restart the transition.
            if (_worn == on) return;
            _worn = on;
            LoggerInstance.Msg(on ? "mask on: AR view" : "mask off");
            // Missing clips only silence the sounds; the worn state still changes.
            bool haveClips = Load();
            if (haveClips) PlaySfx(Pick(on ? _sfxOn : _sfxOff), 1f);
            // The instant path skips the transition: it ends any running one, sets the AR visual
            // at once and, on removal, stops the ambience.
            if (instant)
            {
                if (haveClips) PlaySfx(on ? _flyOn : _flyOff, ArOnAt);
                EndTransition();
                SetArVisual(on);
                if (!on) StopAmbience();
            }
            else StartTransition(on);
            // help line shows once per session unless it is set to show every time
            if (!_worn)
            {
                // Taking the mask off cancels a pending help line and dismisses one already
                // showing.
                _helpiAt = -1f;
                if (_helpi.Active) _helpi.Dismiss();
            }
            else if (_helpiOn.Value && (!_helpiShown || _helpiEvery.Value) && Load() && _helpi.Ui != null)
            {
                // The help line is scheduled FxLength seconds after the mask goes on and then
                // started by OnUpdate.
                _helpiShown = true;
                _helpiAt = Time.unscaledTime + FxLength;
            }
        }

        // ---- the grid: lines painted across the real scene geometry ----

        // a tinted sphere around the camera
        private void EnsureTint(Transform cam)
        {
            // When the tint is turned off, the sphere is only deactivated, so it can be reused
            // later.
            if (!_tintOn.Value)
            {
                if (_tintSphere != null && !_tintSphere.WasCollected && _tintSphere.activeSelf) _tintSphere.SetActive(false);
                return;
            }
            if (_tintSphere == null || _tintSphere.WasCollected)
            {
                // The sphere is created on first use and recreated if Unity has destroyed it.
                _tintSphere = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                _tintSphere.name = "VannyTint";
                var col = _tintSphere.GetComponent<Collider>();
                // The collider is removed so the sphere around the head takes no part in physics.
                if (col != null) UnityEngine.Object.Destroy(col);
                var r = _tintSphere.GetComponent<Renderer>();
                r.sharedMaterial = _tintMat;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
                _tintSphere.layer = 0;
                _tintSphere.transform.SetParent(cam, false);
                _tintSphere.transform.localPosition = Vector3.zero;
                // Unity's primitive sphere has radius 0.5, so a scale of 2 makes a sphere of
                // radius 1 centred on the camera.
                _tintSphere.transform.localScale = Vector3.one * 2f;
                _tintSphere.hideFlags = HideFlags.DontUnloadUnusedAsset;
            }
            // If the camera object changed, the sphere is moved under the new one.
            if (_tintSphere.transform.parent != cam)
                _tintSphere.transform.SetParent(cam, false);
            if (!_tintSphere.activeSelf) _tintSphere.SetActive(true);
        }

        private void Scan(Vector3 from)
        {
            // Budget is the room left under the cap. For example, a cap of 200 with 180 existing
            // overlays allows at most 20 new ones in this scan.
            int budget = Math.Max(0, _maxOverlays.Value - _overlays.Count);   // per scan
            if (budget == 0) return;
            // The range is squared so it can be compared with Bounds.SqrDistance without a square
            // root.
            float r2 = _range.Value * _range.Value;

            var rigs = UnityEngine.Object.FindObjectsOfType<RigManager>();
            // Your own rig is found through the camera's parents and kept in _localRig for
            // AddRenderer's own-body check.
            var own = Cam()?.GetComponentInParent<RigManager>();
            _localRig = own;
            foreach (var rig in rigs)
            {
                if (rig == null) continue;
                // Rigs are compared by native Pointer, since two Il2Cpp wrappers can refer to the
                // same object.
                if (own != null && rig.Pointer == own.Pointer) continue;   // your own body: no scaffold
                budget -= AddFor(rig.transform, true, from, r2, budget);
            }
            // AI bots: take the whole pooled object they belong to
            foreach (var brain in UnityEngine.Object.FindObjectsOfType<AIBrain>())
            {
                if (brain == null) continue;
                var pool = brain.GetComponentInParent<Poolee>();
                // An AI renderer under a Poolee is handled from the pool root, so the whole pooled
                // object gets the holo look.
                budget -= AddFor(pool != null ? pool.transform : brain.transform, true, from, r2, budget);
            }
            foreach (var pool in UnityEngine.Object.FindObjectsOfType<Poolee>())
            {
                if (pool == null) continue;
                // Pooled objects already handled as AI are filtered out in AddRenderer by _seen,
                // so they are not added twice.
                budget -= AddFor(pool.transform, false, from, r2, budget);
            }
            foreach (var host in UnityEngine.Object.FindObjectsOfType<InteractableHost>())
            {
                if (host == null) continue;
                budget -= AddFor(host.transform, false, from, r2, budget);
            }
            if (_staticWorld.Value)
                foreach (var mr in UnityEngine.Object.FindObjectsOfType<MeshRenderer>())
                {
                    // AddRenderer does not check the budget itself, so this loop stops once it
                    // runs out.
                    if (budget <= 0) break;
                    if (mr == null) continue;
                    budget -= AddRenderer(mr, false, from, r2);
                }
            // The skipped-batch count is logged once per scan and then reset.
            if (_skipBatched > 0) { LoggerInstance.Msg($"grid: skipped {_skipBatched} statically batched renderers"); _skipBatched = 0; }
        }

        private int AddFor(Transform root, bool holo, Vector3 from, float r2, int budget)
        {
            if (budget <= 0) return 0;
            int n = 0;
            if (!holo)
            {
                var rb = root.GetComponentInChildren<Rigidbody>();
                // Non-holo roots qualify only with a non-kinematic Rigidbody somewhere below, so
                // only loose physics props get the wire grid.
                if (rb == null || rb.WasCollected || rb.isKinematic) return 0;
            }
            foreach (var r in root.GetComponentsInChildren<Renderer>(false))
            {
                if (n >= budget) break;
                // Returns how many overlays were added, which the caller takes off its budget.
                n += AddRenderer(r, holo, from, r2);
            }
            return n;
        }

        /// <summary>Short hierarchy path for the log.</summary>
        private static string PathOf(Transform t)
        {
            string s = t.name;
            // Walks up at most five parents, so the path holds up to six names, for example
            // "a/b/c/d/e/f".
            for (int i = 0; i < 5 && t.parent != null; i++) { t = t.parent; s = t.name + "/" + s; }
            return s;
        }

        /// <summary>Unity merges static meshes for draw-call batching, which a grid would
        /// treat as one giant object. Those merges are named "Combined Mesh (…)"; skip them
        /// instead of overlaying whole environments.</summary>
        private static bool IsStaticBatched(Renderer r, Mesh mesh)
        {
            // Either Unity's static-batch flag or the merged-mesh name is enough to skip the
            // renderer.
            return r.isPartOfStaticBatch || mesh.name.StartsWith("Combined Mesh (", StringComparison.Ordinal);
        }

        /// <summary>Beams, laser pointers, holograms, particle cards and other effect
        /// geometry.</summary>
        private static bool IsEffect(Material m)
        {
            var sh = m.shader;
            if (sh == null) return false;
            string n = sh.name;
            // The substring checks are case-sensitive.
            return n.Contains("Billboard") || n.Contains("Laser") || n.Contains("Hologram")
                || n.Contains("Particle") || n.Contains("Volumetric");
        }

        private int AddRenderer(Renderer r, bool holo, Vector3 from, float r2)
        {
            if (r == null || !r.enabled) return 0;
            // the pallet's phase visuals get no grid
            if (_phaseRoot != null && !_phaseRoot.WasCollected && r.transform.IsChildOf(_phaseRoot.transform)) return 0;
            // honour the master switches
            if (holo ? !_holoOn.Value : !_wireOn.Value) return 0;
            // The mod's own overlay, effect and tint objects are skipped so overlays never stack
            // on themselves.
            if (r.gameObject.name == OverlayName || r.gameObject.name == "VannyMaskFx" || r.gameObject.name == "VannyTint") return 0;
            int key = r.GetInstanceID();
            // Renderers are keyed by instance ID. Once a renderer is in _seen it is not looked at
            // again until ClearOverlays empties the set.
            if (_seen.Contains(key)) return 0;

            var b = r.bounds;
            // Shadow-only renderers and those with no material are marked seen, so they are
            // rejected for good.
            if (r.shadowCastingMode == UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly
                || r.sharedMaterial == null)
            { _seen.Add(key); return 0; }

            // flat sheets (wall panels, floor slabs) are skipped
            var ext = b.extents;
            float thin = Mathf.Min(ext.x, Mathf.Min(ext.y, ext.z));
            float big = Mathf.Max(ext.x, Mathf.Max(ext.y, ext.z));
            // Extents (1, 1, 0.005) give thin 0.005 < 0.012 and big 1 > 0.05, so the object is
            // skipped as a sheet. A tiny chip of extents (0.01, 0.01, 0.01) passes, because big is
            // not over 0.05.
            if (thin < 0.012f && big > 0.05f) { _seen.Add(key); return 0; }
            // Objects whose extents vector is longer than the _maxObj preference are rejected
            // permanently.
            if (b.extents.magnitude > _maxObj.Value) { _seen.Add(key); return 0; }

            // never your own body
            if (_localRig != null)
            {
                var myRig = r.GetComponentInParent<RigManager>();
                if (myRig != null && myRig.Pointer == _localRig.Pointer) { _seen.Add(key); return 0; }
            }
            // items the mask tracks get no grid
            var pool = r.GetComponentInParent<Poolee>();
            // Renderers inside a pooled object whose ID is in _itemRoots are rejected permanently.
            if (pool != null && _itemRoots.Contains(pool.GetInstanceID())) { _seen.Add(key); return 0; }

            // Out-of-range renderers are not marked seen, so a later scan can add them once the
            // player comes closer.
            if (b.SqrDistance(from) > r2) return 0;

            // TryCast returns null when the renderer is not of that type, which picks the mesh
            // source below.
            var smr = r.TryCast<SkinnedMeshRenderer>();
            var mf = r.TryCast<MeshRenderer>();
            Mesh mesh;
            if (smr != null) mesh = smr.sharedMesh;
            else if (mf != null)
            {
                var f = r.GetComponent<MeshFilter>();
                mesh = f != null ? f.sharedMesh : null;
            }
            else { _seen.Add(key); return 0; }
            // A null mesh is not marked seen, so the renderer is tried again on later scans.
            if (mesh == null) return 0;
            // From here on the renderer counts as seen, even when the batching or effect checks
            // below reject it.
            _seen.Add(key);

            // statically batched objects are one mesh covering all the geometry combined
            if (mf != null && IsStaticBatched(r, mesh)) { _skipBatched++; return 0; }

            // particle cards, beams, laser pointers
            if (!holo && IsEffect(r.sharedMaterial)) return 0;

            // One overlay material per submesh, and at least one, so every submesh is drawn with
            // the grid.
            int subs = Math.Max(1, mesh.subMeshCount);
            var mat = holo ? _holoMat : _wireMat;
            var mats = new Material[subs];
            for (int i = 0; i < subs; i++) mats[i] = mat;

            // The overlay is a child of the source with the same layer, so it follows the source's
            // transform and is seen by the same cameras.
            var go = new GameObject(OverlayName);
            go.layer = r.gameObject.layer;
            go.transform.SetParent(r.transform, false);
            Renderer outR;
            if (smr != null)
            {
                var s2 = go.AddComponent<SkinnedMeshRenderer>();
                s2.sharedMesh = smr.sharedMesh;
                s2.bones = smr.bones;                  // share the original skeleton
                s2.rootBone = smr.rootBone;
                s2.localBounds = smr.localBounds;      // keep culling fixed in the original pose
                s2.updateWhenOffscreen = false;
                s2.quality = smr.quality;
                outR = s2;
            }
            else
            {
                var f = go.AddComponent<MeshFilter>();
                f.sharedMesh = mesh;
                outR = go.AddComponent<MeshRenderer>();
            }
            // Only the first 60 overlays are logged; the counter is not reset in this code.
            if (_ovLog < 60)
            {
                _ovLog++;
                LoggerInstance.Msg($"grid on {(holo ? "[holo] " : "")}{PathOf(r.transform)} ext={b.extents.ToString("F2")} mat={r.sharedMaterial.shader.name} mesh={mesh.name} subs={subs}");
            }
            outR.sharedMaterials = mats;
            outR.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            outR.receiveShadows = false;
            // The pair is kept so UpdateOverlays can copy the source's visibility onto the
            // overlay.
            _overlays.Add((r, outR));
            return 1;
        }

        private void UpdateOverlays()
        {
            // The loop runs backward so RemoveAt does not skip the next entry.
            for (int i = _overlays.Count - 1; i >= 0; i--)
            {
                var (orig, ov) = _overlays[i];
                if (orig == null || orig.WasCollected || ov == null || ov.WasCollected) { _overlays.RemoveAt(i); continue; }
                // An overlay shows only while AR is on and its source is enabled, active and
                // visible to some camera.
                bool wantOn = _arOn && orig.enabled
                    && orig.gameObject.activeInHierarchy && orig.isVisible;
                // Enabled is written only when it changes.
                if (ov.enabled != wantOn) ov.enabled = wantOn;
            }
        }

        private void ClearOverlays()
        {
            // Destroys each overlay's object. Clearing _seen makes the next scan reconsider every
            // renderer.
            foreach (var (_, ov) in _overlays)
                if (ov != null && !ov.WasCollected) UnityEngine.Object.Destroy(ov.gameObject);
            _overlays.Clear();
            _seen.Clear();
        }

        private static System.Numerics.Vector3 Num(Vector3 v)
        {
            return new System.Numerics.Vector3(v.x, v.y, v.z);
        }

        private static Vector3 V3(System.Numerics.Vector3 v)
        {
            return new Vector3(v.X, v.Y, v.Z);
        }

        /// <summary>The pallet's phase visuals show while the AR view is on.</summary>
        private bool PhaseVisuals { get { return _arOn; } }

        private void AddPallet(Poolee p)
        {
            var cols = new List<Collider>();
            // Only non-trigger colliders are kept, inactive ones included; these are the ones
            // SetPhase toggles.
            foreach (var c in p.GetComponentsInChildren<Collider>(true))
            {
                if (c != null && !c.isTrigger) cols.Add(c);
            }
            var art = FindDeep(p.transform, "freddymaskart");
            var rb = p.GetComponent<Rigidbody>();
            // The pallet's Rigidbody, if any, is given a mass of 20.
            if (rb != null) rb.mass = 20f;

            // drop grid overlays already placed on the pallet
            for (int i = _overlays.Count - 1; i >= 0; i--)
            {
                var ov = _overlays[i];
                var src = ov.Item1;
                var grid = ov.Item2;
                if (src == null || src.WasCollected || !src.transform.IsChildOf(p.transform)) continue;
                if (grid != null && !grid.WasCollected) UnityEngine.Object.Destroy(grid.gameObject);
                _overlays.RemoveAt(i);
            }

            _pallets.Add(new Pallet
            {
                poolee = p, cols = cols.ToArray(),
                art = art != null ? art.GetComponent<Renderer>() : null
            });
            // preload the phase clips
            for (int i = 1; i <= 6; i++) { ResClipOpt($"phase_in{i}.wav"); ResClipOpt($"phase_out{i}.wav"); }
            ResClipOpt("phase_loop.wav");
            LoggerInstance.Msg($"phaseable pallet spawned ({cols.Count} colliders)");
        }

        private void ClearPallets()
        {
            foreach (var pl in _pallets)
            {
                // Art is re-enabled before the pallet list is dropped.
                if (pl.art != null && !pl.art.WasCollected) pl.art.enabled = true;   // don't strand wireframe art if the pallet is destroyed
                if (pl.holo != null && !pl.holo.WasCollected) UnityEngine.Object.Destroy(pl.holo);
                if (pl.box != null) Kill(pl.box.mesh);
            }
            // Shared lattice, halo and panel meshes are destroyed along with the per-pallet box
            // meshes.
            Kill(_latMesh);
            Kill(_haloMesh);
            foreach (var w in _panelMeshes) Kill(w.mesh);
            _pallets.Clear();
            // Resetting _nextRigCols to 0 makes the next UpdatePallets rebuild the rig collider
            // lists at once.
            _rigCols.Clear(); _rigIds.Clear(); _carried.Clear();
            _phaseLockUntil = 0f;
            _bodyCols.Clear(); _inPallet = false;
            _near = 0f; _deep = 0f; _nextRigCols = 0f;
            if (_phaseRoot != null && !_phaseRoot.WasCollected) UnityEngine.Object.Destroy(_phaseRoot);
            _phaseRoot = null; _latGo = null; _panelRoot = null;
            _beams.Clear(); _halos.Clear(); _panels42.Clear(); _panelMeshes.Clear();
            if (_phaseLoop != null && !_phaseLoop.WasCollected) _phaseLoop.Stop();
        }

        private static void Kill(Mesh m) { if (m != null && !m.WasCollected) UnityEngine.Object.Destroy(m); }

        /// <summary>
        /// Unlike ClearPallets, this keeps the pallets registered and only hides their phase
        /// visuals.
        /// </summary>
        private void HidePhase()
        {
            foreach (var pl in _pallets)
            {
                if (pl.art != null && !pl.art.WasCollected) pl.art.enabled = true;
                if (pl.holo != null && !pl.holo.WasCollected) pl.holo.SetActive(false);
                // MakeSolid runs per pallet inside its own try, so one failing pallet does not
                // stop the others.
                try { MakeSolid(pl); } catch (Exception e) { LoggerInstance.Warning("pallet solid: " + e.Message); }
            }
            if (_phaseRoot != null && !_phaseRoot.WasCollected) _phaseRoot.SetActive(false);
            if (_phaseLoop != null && !_phaseLoop.WasCollected) _phaseLoop.Stop();
            _inPallet = false;
            _near = 0f; _deep = 0f;
        }

        // ---- physics ----

        /// <summary>Ends the phase once the pallet no longer overlaps, and releases extra
        /// colliders once they no longer overlap the pallet.</summary>
        private void MakeSolid(Pallet pl)
        {
            // A pallet stops ignoring the rig only once it no longer overlaps the body, so
            // collisions are not restored while the body is still inside it.
            if (pl.ignoring && !Overlaps(pl))   // pallet moved away from the body
            {
                SetPhase(pl, false);
                pl.ignoring = false;
            }
            if (pl.extra.Count == 0) return;
            // _dropped is a shared scratch list. Keys are removed after the loop because pl.extra
            // cannot change while it is being enumerated.
            _dropped.Clear();
            foreach (var kv in pl.extra)
            {
                var c = kv.Value;
                if (!Usable(c)) { _dropped.Add(kv.Key); continue; }
                bool inPallet = false;
                foreach (var col in pl.cols)
                {
                    if (!Usable(col)) continue;
                    // The overlap test uses world bounding boxes, not exact shapes.
                    if (col.bounds.Intersects(c.bounds)) inPallet = true;
                }
                if (inPallet) continue;
                foreach (var col in pl.cols)
                {
                    // An extra collider clear of every pallet collider has its collisions restored
                    // with all of them and is then forgotten.
                    if (Usable(col)) Physics.IgnoreCollision(c, col, false);
                }
                _dropped.Add(kv.Key);
            }
            foreach (int id in _dropped) pl.extra.Remove(id);
        }

        /// <summary>Turns collisions between one pallet's colliders and the rig's colliders off or on.</summary>
        private void SetPhase(Pallet pl, bool ignore)
        {
            // Every pallet-collider and rig-collider pair is toggled, so the cost is the product
            // of the two counts.
            foreach (var pc in pl.cols)
                foreach (var rc in _rigCols)
                    if (pc != null && rc != null && !pc.WasCollected && !rc.WasCollected)
                        Physics.IgnoreCollision(rc, pc, ignore);
        }

        // ---- update per frame ----

        private void UpdatePallets(Transform cam, float dt)
        {
            // Pallets whose pooled object is gone are removed before any other work.
            for (int i = _pallets.Count - 1; i >= 0; i--)
                if (_pallets[i].poolee == null || _pallets[i].poolee.WasCollected) _pallets.RemoveAt(i);

            // Rig colliders are rebuilt at most once a second, and only while pallets exist.
            if (_pallets.Count > 0 && Time.unscaledTime >= _nextRigCols)
            {
                _nextRigCols = Time.unscaledTime + 1f;
                _rigCols.Clear(); _bodyCols.Clear();
                var rm = cam.GetComponentInParent<RigManager>();
                if (rm != null)
                    foreach (var c in rm.GetComponentsInChildren<Collider>(true))
                        if (c != null && !c.isTrigger)
                        {
                            _rigCols.Add(c);
                            // colliders outside the hands are the body
                            if (c.GetComponentInParent<Hand>() == null) _bodyCols.Add(c);
                        }
                _rigIds.Clear();
                // Instance IDs of the rig colliders are kept in _rigIds alongside the list.
                foreach (var c in _rigCols) _rigIds.Add(c.GetInstanceID());
            }

            bool inMouth = false;
            bool inside = false;
            Pallet nearest = null;
            // Starts at 99, so the nearest pallet is the one with the smallest box distance found
            // below.
            float nearD = 99f;
            foreach (var pl in _pallets)
            {
                try
                {
                    // Inactive pallets are marked as not ignoring and get no phase or visual work
                    // this frame.
                    if (!pl.poolee.gameObject.activeInHierarchy) { pl.ignoring = false; continue; }

                    if (_worn)
                    {
                        // While worn, the ignore is reapplied every 0.5 s, which covers rig
                        // colliders added by the once-a-second refresh.
                        if (!pl.ignoring || Time.unscaledTime >= pl.nextApply) { SetPhase(pl, true); pl.ignoring = true; pl.nextApply = Time.unscaledTime + 0.5f; }
                    }
                    else if (pl.ignoring)
                    {
                        // After the mask is removed, the pallet keeps phasing while it overlaps
                        // the body, with the same 0.5 s refresh, and turns solid only once clear.
                        if (!Overlaps(pl)) { SetPhase(pl, false); pl.ignoring = false; }
                        else if (Time.unscaledTime >= pl.nextApply) { SetPhase(pl, true); pl.nextApply = Time.unscaledTime + 0.5f; }
                    }

                    var t = pl.poolee.transform;
                    // Each frame the body touches a phasing pallet pushes the phase lock
                    // PhaseLockHold seconds ahead.
                    if (_worn && pl.ignoring && BodyTouches(pl, cam)) _phaseLockUntil = Time.unscaledTime + PhaseLockHold;
                    float bodyReach = _inPallet ? FillRate : 0.06f;   // hysteresis: it lets go a beat late
                    inside |= pl.ignoring && BodyInside(pl, cam, bodyReach);
                    // head in the box, with a wider margin once deep in
                    inMouth |= pl.ignoring && InBox(t, cam.position, _deep > 0.5f ? 0.14f : 0.08f);

                    var lp = t.InverseTransformPoint(cam.position);
                    // The camera is moved into the pallet's local space and clamped to the
                    // PalletMin..PalletMax box; the distance to that clamped point is 0 inside the
                    // box. A camera 0.3 units past PalletMax on x alone gives 0.3.
                    float dist = Vector3.Distance(lp, Vector3.Max(PalletMin, Vector3.Min(PalletMax, lp)));
                    if (PhaseVisuals && dist < nearD) { nearD = dist; nearest = pl; }

                    // Holo visuals need both the AR view and the phase materials to be ready.
                    bool holoOn = PhaseVisuals && EnsurePhaseMats();
                    if (holoOn && (pl.holo == null || pl.holo.WasCollected)) MakeHolo(pl);
                    if (pl.holo != null && !pl.holo.WasCollected && pl.holo.activeSelf != holoOn) pl.holo.SetActive(holoOn);
                    // The pallet's art renderer is hidden while its holo is shown and shown again
                    // otherwise.
                    if (pl.art != null) pl.art.enabled = !holoOn;
                    if (holoOn) WarpBox(pl, cam, dist);
                }
                catch (Exception e) { LoggerInstance.Warning("pallet: " + e.Message); }
            }
            // Both calls run after the loop, so they see the combined inside, mouth and nearest
            // results. Phase effect errors are logged without stopping the frame.
            UpdateCarriedPhase(cam);
            try { PhaseSounds(cam, inside, dt); PhaseEffects(cam, nearest, nearD, inMouth | inside, inMouth, dt); }
            catch (Exception e) { LoggerInstance.Warning("phase fx: " + e.Message); }
        }
    }
}
