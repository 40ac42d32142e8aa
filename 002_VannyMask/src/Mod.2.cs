/*
 * Runs the mod's per-frame item handling and the extra AR effects that show while the mask is
 * worn. UpdateItems runs a scan every 0.7 s. The scan sorts pooled spawnables by crate barcode, or
 * by a mask-art child when there is no barcode, and hands them to the wrench, panel, pallet or
 * mask handlers. Each tracked mask is then tested for being held kinematic at the player's head;
 * after a delay it is marked worn and SetWorn is called. OnLateUpdate runs after that Update pass
 * and snaps each kinematic mask onto the head camera. The floating squares and the brief tear band
 * are built on first use, switched by config entries and hidden by StopArView.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;
using Il2CppSLZ.Marrow.Warehouse;

namespace VannyMask
{
    public partial class Mod : MelonMod
    {
        /// <summary>
        /// Keeps SquareCount quads drifting around the camera. The root and quads are built on the
        /// first active call, or again after Unity has collected the root. Each square is re-placed
        /// when its life runs out or it strays too far, and then rises by its own speed.
        /// </summary>
        private void UpdateSquares(Transform cam, float dt)
        {
            // When the AR view or the squares option is off, the root is only deactivated, not
            // destroyed, so turning it back on skips the rebuild.
            if (!_arOn || !_arSquares.Value)
            {
                if (_squareRoot != null && !_squareRoot.WasCollected && _squareRoot.activeSelf) _squareRoot.SetActive(false);
                return;
            }
            Vector3 cp = cam.position;
            if (_squareRoot == null || _squareRoot.WasCollected)
            {
                // If EnsureLit fails, nothing is built and the next call tries again.
                if (!EnsureLit()) return;
                _squareRoot = new GameObject("VannyArSquares");
                // The two materials outlive the root and are rebuilt only if they were collected.
                if (_sqWhite == null || _sqWhite.WasCollected) _sqWhite = SolidMat(new Color32(250, 238, 255, 255), 0f, 1f);
                if (_sqPink == null || _sqPink.WasCollected) _sqPink = SolidMat(new Color32(255, 140, 225, 255), 0f, 1f);
                for (int i = 0; i < SquareCount; i++)
                {
                    // Indices 0, 3, 6 and so on get the white material; all the others get pink.
                    _sqR[i] = UiQuad(_squareRoot.transform, "square", i % 3 == 0 ? _sqWhite : _sqPink, Vector3.zero, Vector3.one);
                    _sq[i] = _sqR[i].transform;
                    PlaceSquare(i, cp);
                }
            }
            if (!_squareRoot.activeSelf) _squareRoot.SetActive(true);
            float now = Time.unscaledTime;
            for (int i = 0; i < SquareCount; i++)
            {
                _sqLife[i] -= dt;
                Vector3 p = _sq[i].position;
                // 36 is 6 m squared. A square 7 m from the camera is re-placed even if it has life
                // left.
                if (_sqLife[i] <= 0f || (p - cp).sqrMagnitude > 36f)
                {
                    PlaceSquare(i, cp);
                    p = _sq[i].position;
                }
                // The rise is applied after any re-placement, so a square placed this frame also
                // moves this frame.
                p.y += _sqRise[i] * dt;
                Vector3 to = p - cp;
                // LookRotation needs a non-zero direction, so position and rotation are written
                // together only when the square is farther than 0.1 m away.
                if (to.sqrMagnitude > 0.01f) _sq[i].SetPositionAndRotation(p, Quaternion.LookRotation(to));
                // The noise is sampled at time times 5 with a different offset per index, so each
                // square flickers on its own. Values under 0.76 mean shown. Squares within 0.6 m
                // (0.36 squared) are always hidden.
                bool vis = Mathf.PerlinNoise(now * 5f + i * 7.3f, i * 1.7f) < 0.76f && to.sqrMagnitude > 0.36f;
                // The renderer flag is written only when it changes.
                if (_sqR[i].enabled != vis) _sqR[i].enabled = vis;
            }
        }

        /// <summary>
        /// Schedules a short flash of a thin banded strip in front of the view. Every 6 to 15 s, a
        /// window of 0.08 to 0.2 s opens. Inside the window the strip jumps every 0.04 s to a new
        /// spot and a new texture offset.
        /// </summary>
        private void UpdateTears(Transform cam)
        {
            float now = Time.unscaledTime;
            // While disabled, or while the helper UI is missing, the next tear is pushed 4 to 10 s
            // ahead. This way re-enabling does not fire a tear at once.
            if (!_arOn || !_arTears.Value || _helpi.Ui == null)
            {
                if (_tearRoot != null && !_tearRoot.WasCollected && _tearRoot.activeSelf) _tearRoot.SetActive(false);
                _nextTear = now + UnityEngine.Random.Range(4f, 10f);
                _tearEnd = 0f;
                return;
            }
            if (now >= _nextTear)
            {
                _nextTear = now + UnityEngine.Random.Range(6f, 15f);
                _tearEnd = now + UnityEngine.Random.Range(0.08f, 0.2f);
                // Resetting the jump time to 0 makes the first frame of a new window place the
                // strip right away.
                _nextTearJump = 0f;
            }
            if (now >= _tearEnd)
            {
                if (_tearRoot != null && !_tearRoot.WasCollected && _tearRoot.activeSelf) _tearRoot.SetActive(false);
                return;
            }
            if (_tearRoot == null || _tearRoot.WasCollected)
            {
                Texture2D t = ResTex("fx_bands.png");
                // With no texture the method returns before building anything. It tries again on
                // each later frame of the window.
                if (t == null) return;
                // Repeat wrapping lets the random vertical offset between 0 and 1 scroll the bands
                // without clamping at the edge.
                t.wrapMode = TextureWrapMode.Repeat;
                _tearRoot = new GameObject("VannyArTear") { hideFlags = HideFlags.DontUnloadUnusedAsset };
                _mTear = UiMat(t, 3981);
                _mTear.SetColor("_Color", new Color(1f, 0.65f, 1f, 0.3f));
                // The quad is 5 wide and 0.05 tall, a thin strip.
                UiQuad(_tearRoot.transform, "tear", _mTear, Vector3.zero, new Vector3(5f, 0.05f, 1f));
            }
            Transform ta = _tearRoot.transform;
            // Parenting with worldPositionStays false makes the local position below relative to
            // the view.
            if (ta.parent != cam) ta.SetParent(cam, false);
            if (now >= _nextTearJump)
            {
                _nextTearJump = now + 0.04f;
                // x jitters within ±0.05. y ranges from -0.35 up to PhaseLockHold. z stays 1 m in
                // front of the camera.
                ta.localPosition = new Vector3(UnityEngine.Random.Range(-0.05f, 0.05f), UnityEngine.Random.Range(-0.35f, PhaseLockHold), 1f);
                ta.localRotation = Quaternion.identity;
                _mTear.SetTextureOffset("_MainTex", new Vector2(0f, UnityEngine.Random.value));
            }
            if (!_tearRoot.activeSelf) _tearRoot.SetActive(true);
        }

        private void UpdateArExtras(Transform cam, float dt)
        {
            // An exception in UpdateSquares also skips UpdateTears for that frame. The error is
            // logged rather than passed on.
            try { UpdateSquares(cam, dt); UpdateTears(cam); } catch (Exception e) { LoggerInstance.Warning("ar extras: " + e.Message); }
        }

        /// <summary>
        /// Shuts down the AR view: it ends any transition, turns off the visuals, ambience and
        /// helper, then hides the tint sphere and both effect roots. The roots are kept so they can
        /// be reused.
        /// </summary>
        private void StopArView()
        {
            EndTransition();
            SetArVisual(false);
            StopAmbience();
            _helpi.Stop();
            if (_tintSphere != null && !_tintSphere.WasCollected && _tintSphere.activeSelf) _tintSphere.SetActive(false);
            foreach (var g in new[] { _squareRoot, _tearRoot })
                if (g != null && !g.WasCollected && g.activeSelf) g.SetActive(false);
        }

        /// <summary>
        /// Registers the item and wear settings. The other methods read each entry through .Value
        /// where it is used.
        /// </summary>
        private void InitItems(MelonPreferences_Category cat)
        {
            _inhTest = cat.CreateEntry("InhibitorTest", false, description: "Testing: F9 toggles the AR inhibitor (the mask can't be put on or taken off while it is on)");
            _invertDial = cat.CreateEntry("InvertDial", false, description: "Flip the direction the conduit dial turns when you twist the Faz Wrench");
            _dialGain = cat.CreateEntry("DialTwistGain", 1.3f, description: "How far the conduit dial turns per degree you twist your wrist (its stops are at 0, 68, 111 and 180 degrees)");
            _puzzleBright = cat.CreateEntry("PuzzleBrightness", 1.0f, description: "Brightness of the conduit panel's tubes, lamps and wrench symbol (1 = matched to the game)");
            _inhLight = cat.CreateEntry("InhibitorLightIntensity", 1.5f, description: "Brightness of the AR inhibitor's cyan light (0 = no light)");
            _itemPrefix = cat.CreateEntry("MaskBarcodePrefix", "welroria.VannyMaskAR.Spawnable.", description: "Crate barcode prefix of the spawnable Vanny mask");
            _wearDelay = cat.CreateEntry("WornDelay", 0.2f, description: "Seconds the mask must be worn (kinematic, at your head) before the AR view starts");
            _nearHead = cat.CreateEntry("WornMaxDistance", 0.8f, description: "A kinematic mask farther than this (metres) from your head camera is not counted as worn");
            _wearForward = cat.CreateEntry("WearOffsetForward", 0.015f, description: "Move the worn mask forward (metres, along your view) relative to your eyes; negative = towards your face");
            _wearUp = cat.CreateEntry("WearOffsetUp", 0.0f, description: "Move the worn mask up (metres, along your head's up); negative = down");
        }

        private void ClearItems()
        {
            // Clears all item tracking. Emptying _itemSeen makes every poolee be classified again.
            // Setting _nextItemScan to 0 makes the next UpdateItems scan at once. The -1 values
            // mean "not set" for the checks that test for below 0.
            ClearPallets();
            ClearPuzzle();
            _items.Clear();
            _itemSeen.Clear();
            _itemRoots.Clear();
            _nextItemScan = 0f;
            _orphanAt = -1f;
            _denyCount = 0;
            _nextDeny = 0f;
            _hudLoopT = 0f;
            _hudUntil = 0f;
            _hudWornAt = -1f;
            _nextInhBlurb = 0f;
            _blurb.Stop();
        }

        /// <summary>
        /// Depth-first, pre-order search that returns the first transform with that name, including
        /// t itself. It returns null if there is none.
        /// </summary>
        private static Transform FindDeep(Transform t, string name)
        {
            if (t.name == name) return t;
            for (int i = 0; i < t.childCount; i++)
            {
                Transform r = FindDeep(t.GetChild(i), name);
                if (r != null) return r;
            }
            return null;
        }

        /// <summary>
        /// Classifies each pooled object once, keyed by instance ID in _itemSeen, so later scans
        /// skip it. Three fixed barcodes go to the wrench, panel and pallet handlers. Objects
        /// belonging to a player rig are marked and ignored. The rest are checked as possible
        /// masks.
        /// </summary>
        private void ScanItems()
        {
            string prefix = _itemPrefix.Value;
            var all = UnityEngine.Object.FindObjectsOfType<Poolee>();
            foreach (var p in all)
            {
                if (p == null) continue;
                int id = p.GetInstanceID();
                if (_itemSeen.Contains(id)) continue;
                SpawnableCrate sc = p.SpawnableCrate;
                // code stays null when the poolee has no crate or no barcode.
                string code = sc != null && sc.Barcode != null ? sc.Barcode.ID : null;
                if (code == "welroria.VannyMaskAR.Spawnable.FreddyMaskSpringlockRemote")
                {
                    _itemSeen.Add(id);
                    _itemRoots.Add(id);
                    // The ID is recorded before the handler runs, so a handler that throws is not
                    // retried on later scans.
                    try { AddWrench(p); } catch (Exception e) { LoggerInstance.Warning("wrench: " + e); }
                    continue;
                }
                if (code == "welroria.VannyMaskAR.Spawnable.FreddyMask")
                {
                    _itemSeen.Add(id);
                    _itemRoots.Add(id);
                    try { AddPanel(p); } catch (Exception e) { LoggerInstance.Warning("inhibitor: " + e); }
                    continue;
                }
                if (code == "welroria.VannyMaskAR.Spawnable.FreddyMaskNightVision")
                {
                    _itemSeen.Add(id);
                    try { _itemRoots.Add(id); AddPallet(p); } catch (Exception e) { LoggerInstance.Warning("pallet: " + e); }
                    continue;
                }
                try
                {
                    // Anything inside or above a RigManager is skipped. The catch makes a failed
                    // lookup fall through to the mask checks.
                    if (p.GetComponentInChildren<RigManager>(true) != null || p.GetComponentInParent<RigManager>(true) != null)
                    { _itemSeen.Add(id); continue; }
                }
                catch { }
                Transform a = FindDeep(p.transform, "freddymaskart");
                // Objects with neither mask art nor a barcode are not added to _itemSeen, so every
                // scan looks at them again.
                if (a == null && code == null) continue;
                int verts = -1;
                try
                { var mf = a != null ? a.GetComponent<MeshFilter>() : null; if (mf != null && mf.sharedMesh != null) verts = mf.sharedMesh.vertexCount; }
                catch { }
                _itemSeen.Add(id);
                // With a barcode, the mask counts if it is the no-springlocks ID or starts with
                // the configured prefix. The three fixed IDs above were already handled and
                // skipped. Without a barcode it needs a fixed vertex count and a name containing
                // "Mask". A mesh that cannot be read leaves verts at -1, so that check fails.
                bool ours = code != null ? (code == "welroria.VannyMaskAR.Spawnable.FreddyMaskNoSpringlocks" || code.StartsWith(prefix, StringComparison.Ordinal))
                                        : (verts == 11436 && p.name.IndexOf("Mask", StringComparison.OrdinalIgnoreCase) >= 0);
                if (a != null) LoggerInstance.Msg($"mask candidate: '{p.name}' code={code} verts={verts} ours={ours}");
                if (!ours) continue;
                // The original local rotations of the art and collider are stored here.
                // OnLateUpdate uses them to restore those children after rescaling.
                Item it = new Item
                {
                    poolee = p,
                    rb = p.GetComponent<Rigidbody>() ?? p.GetComponentInChildren<Rigidbody>(),
                    art = a,
                    artRot = a != null ? a.localRotation : Quaternion.identity,
                    col = FindDeep(p.transform, "freddymaskColliderNormal"),
                };
                if (a != null) it.mr = a.GetComponent<Renderer>();
                if (it.col != null) it.grip = it.col.GetComponent<Grip>();
                it.maskoff = FindDeep(p.transform, "maskoff");
                it.maskT = FindDeep(p.transform, "mask");
                // A failure in this diagnostic is logged and does not stop the mask being
                // registered.
                try { LogForcePull(p.transform); } catch (Exception e) { LoggerInstance.Warning("forcepull diag: " + e.Message); }
                if (it.col != null) it.colRot = it.col.localRotation;
                PreloadAmbience();
                _items.Add(it);
                _itemRoots.Add(id);
                try { ApplyGlow(it); } catch (Exception e) { LoggerInstance.Warning("glow: " + e.Message); }
                try { AddForcePull(it.col, it.poolee, "mask"); } catch (Exception e) { LoggerInstance.Warning("force pull: " + e); }
                LoggerInstance.Msg($"Vanny mask spawned ({code}): rb={it.rb != null} art={it.art != null} collider={it.col != null}. Grab it and put it on your face.");
            }
        }

        /// <summary>
        /// Scans on a 0.7 s timer, runs the other subsystems, then walks the masks backwards so
        /// that RemoveAt does not skip the next item.
        /// </summary>
        private void UpdateItems(Transform cam, float dt)
        {
            if (Time.unscaledTime >= _nextItemScan)
            {
                _nextItemScan = Time.unscaledTime + 0.7f;
                try { ScanItems(); } catch (Exception e) { LoggerInstance.Warning("item scan: " + e.Message); }
            }
            // F9 toggles the inhibitor test only while its config entry is on. Input errors are
            // ignored.
            try { if (_inhTest.Value && UnityEngine.Input.GetKeyDown(KeyCode.F9)) { _testInh = !_testInh; LoggerInstance.Msg("inhibitor test toggle " + (_testInh ? "ON" : "OFF")); } } catch { }
            InhibitorVrToggle(cam);
            UpdatePuzzle(cam, dt);
            UpdatePallets(cam, dt);
            UpdateHud(cam, dt);
            _blurb.Update(dt);
            for (int i = _items.Count - 1; i >= 0; i--)
            {
                Item it = _items[i];
                // If a worn mask's poolee or body is destroyed, worn is cleared before the entry
                // is removed.
                if (it.poolee == null || it.poolee.WasCollected || it.rb == null || it.rb.WasCollected)
                {
                    if (it.wornByThis && _worn) SetWorn(false, true);
                    _items.RemoveAt(i);
                    continue;
                }
                bool kin = false;
                // A mask counts as kinematic-at-head when it is live and either hold-locked, or
                // kinematic, close enough and WornByMe. The distance limit is _nearHead once it is
                // worn and LatCell before that. Any exception leaves it false.
                try { kin = Live(it) ? (HoldLockedKin(it) || (it.rb.isKinematic && UnityEngine.Vector3.Distance(cam.position, it.poolee.transform.position) < (it.wornByThis ? _nearHead.Value : LatCell) && WornByMe(it, cam))) : false; }
                catch { }
                it.kin = kin;
                try { ApplyMaskLock(it); } catch (Exception e) { LoggerInstance.Warning("mask lock: " + e.Message); }
                try { WatchPutOn(it, cam); } catch (Exception e) { LoggerInstance.Warning("put-on watch: " + e.Message); }
                // One-shot: dumpAt is reset to -1 before the dump, so it fires once.
                if (it.dumpAt > 0 && Time.unscaledTime >= it.dumpAt) { it.dumpAt = -1f; try { DumpState(it); } catch (Exception e) { LoggerInstance.Warning("dump: " + e.Message); } }
                // A take-off that was scheduled earlier. It is cleared first so it fires once, and
                // skipped while the mask is still kinematic.
                if (it.snatchAt > 0 && Time.unscaledTime >= it.snatchAt)
                {
                    Hand sh = it.snatchHand;
                    it.snatchAt = -1f; it.snatchHand = null;
                    if (!kin) Snatch(it, sh, "take-off"); // a trigger pull near the face isn't a take-off while it's still kinematic
                }
                // A locked, worn mask refuses a grab at the face. In every other case the watching
                // flag is reset.
                if (it.lockedMine && it.wornByThis)
                {
                    if (GrabbedAtFace(it, cam)) Deny();
                }
                else it.watching = false;
                // A trigger press at the face while worn is refused if the mask is locked.
                // Otherwise it shows the maskoff part and schedules a snatch by the pressing hand
                // after ApproachTime.
                if (kin && it.wornByThis && HandAtFacePressed(cam))
                {
                    if (it.locked) Deny();
                    else
                    {
                        LoggerInstance.Msg("take-off gesture (trigger at face)");
                        try { DumpState(it); } catch { }
                        if (it.maskoff != null) it.maskoff.gameObject.SetActive(true);
                        if (_pressHand != null) { it.snatchHand = _pressHand; it.snatchAt = Time.unscaledTime + ApproachTime; }
                    }
                }
                // Body-collision ignores are undone once the mask is off and either more than 0.45
                // m from the head, or past restoreAt, which is 6 s after take-off.
                if (it.ignored.Count > 0 && !kin && !it.wornByThis)
                {
                    bool far = UnityEngine.Vector3.Distance(cam.position, it.poolee.transform.position) > 0.45f;
                    if (far || Time.unscaledTime > it.restoreAt)
                    {
                        foreach (var ig in it.ignored)
                            try { if (ig.Item1 != null && ig.Item2 != null && !ig.Item1.WasCollected && !ig.Item2.WasCollected) Physics.IgnoreCollision(ig.Item1, ig.Item2, false); } catch { }
                        it.ignored.Clear();
                        LoggerInstance.Msg("mask collisions restored");
                    }
                }
                // Worn state is on but no item holds it, as after a re-scan builds a fresh Item. A
                // kinematic mask that DonorWorn accepts takes over without calling SetWorn again.
                if (kin && !it.wornByThis && _worn && DonorWorn(it) && !_items.Exists(o => o.wornByThis))
                {
                    it.wornByThis = true;
                    LoggerInstance.Msg("Vanny mask found again on your head (re-scan)");
                    try { IgnoreBody(it, cam); } catch (Exception e) { LoggerInstance.Warning("ignore-collision: " + e.Message); }
                    continue;
                }
                if (kin && !it.wornByThis)
                {
                    // since marks the first kinematic frame, and every non-kinematic frame resets
                    // it. With the default 0.2 s, a mask kinematic from t=10.0 becomes worn at
                    // t=10.2.
                    if (it.since < 0) it.since = Time.unscaledTime;
                    if (Time.unscaledTime - it.since >= _wearDelay.Value && !_worn)
                    {
                        it.wornByThis = true;
                        // Records the mask's rotation relative to the head camera when it is put
                        // on.
                        try { it.qRel = Quaternion.Inverse(cam.rotation) * it.poolee.transform.rotation; it.haveQ = true;
                            LoggerInstance.Msg($"donor pose rel. to head cam: euler={it.qRel.eulerAngles} pos={Quaternion.Inverse(cam.rotation) * (it.poolee.transform.position - cam.position)}"); } catch { }
                        LoggerInstance.Msg("Vanny mask worn (donor equipped it)");
                        it.dumpAt = Time.unscaledTime + 1.5f;
                        try { IgnoreBody(it, cam); } catch (Exception e) { LoggerInstance.Warning("ignore-collision: " + e.Message); }
                        SetWorn(true, false);
                    }
                }
                else if (!kin && it.wornByThis)
                {
                    // Taking a mask off starts the 6 s collision-restore timer. SetWorn's second
                    // argument is true when the mask is no longer live.
                    it.wornByThis = false; it.since = -1f;
                    LoggerInstance.Msg("Vanny mask taken off");
                    it.restoreAt = Time.unscaledTime + 6f;
                    if (_worn) SetWorn(false, !Live(it));
                }
                else if (!kin) it.since = -1f;
            }
            // Grace period for a worn state with no worn item. The first such frame sets a
            // deadline 2 s ahead and returns. If the state is still orphaned at the deadline, worn
            // is cleared. Any frame with a worn item resets the deadline.
            if (_worn && !_items.Exists(o => o.wornByThis))
            {
                if (_orphanAt < 0) { _orphanAt = Time.unscaledTime + 2f; return; }
                if (Time.unscaledTime >= _orphanAt)
                { _orphanAt = -1f; LoggerInstance.Msg("worn mask is gone"); SetWorn(false, true); }
                return;
            }
            _orphanAt = -1f;
        }

        /// <summary>
        /// Runs after the Update pass. HoldPanels runs even when the mod is disabled or has no
        /// masks. Each kinematic mask gets its art renderer hidden and its root set directly from
        /// the head camera. Non-kinematic masks only get their renderer shown again.
        /// </summary>
        public override void OnLateUpdate()
        {
            HoldPanels();
            if (!_enabled.Value || _items.Count == 0) return;
            Transform cam = Cam();
            if (cam == null) return;
            foreach (Item it in _items)
            {
                if (it.poolee == null || it.poolee.WasCollected) continue;
                // The renderer is enabled exactly when the mask is not kinematic. It is written
                // only when that does not already hold.
                try { if (it.mr != null && !it.mr.WasCollected && it.mr.enabled == it.kin) it.mr.enabled = !it.kin; } catch { }
                if (!it.kin) continue;
                try
                {
                    Transform ct = it.poolee.transform;
                    // Detaching keeps the world pose, so the root's transform is its world
                    // transform. With scale one, the offset maths below needs no scaling.
                    if (ct.parent != null) ct.SetParent(null, true);
                    // The root faces the camera's rotation turned 180° about up.
                    ct.rotation = cam.rotation * Quaternion.Euler(0f, 180f, 0f);
                    ct.localScale = Vector3.one;
                    foreach (var part in new[] { it.art, it.col })
                    {
                        if (part == null || part.WasCollected) continue;
                        part.localScale = new Vector3(ArtScale, ArtScale, ArtScale);
                        part.localPosition = ArtLocalPos;
                        part.localRotation = (part == it.art) ? it.artRot : it.colRot;
                    }
                    Vector3 forward = cam.position + cam.forward * _wearForward.Value + cam.up * _wearUp.Value;
                    // Subtracting the rotated EyeInRoot offset puts that point on the target. For
                    // example, with an identity rotation and an offset of (0, 0, 0.1), the root
                    // sits 0.1 m behind the target along z.
                    ct.position = forward - ct.rotation * EyeInRoot;
                }
                catch (Exception e) { LoggerInstance.Warning("align: " + e.Message); }
            }
        }

        /// <summary>
        /// An unparented mask counts as worn. A parented one counts only if it sits under the same
        /// RigManager as the camera. If either has no rig, the result is false.
        /// </summary>
        private bool WornByMe(Item it, Transform cam)
        {
            Transform pt = it.poolee.transform;
            if (pt.parent == null) return true;
            RigManager rm = cam.GetComponentInParent<RigManager>();
            RigManager hook = pt.GetComponentInParent<RigManager>();
            return rm != null && hook != null && hook == rm;
        }

        /// <summary>
        /// Turns off collision between every rig collider and every mask collider, inactive ones
        /// included. Each pair is recorded in it.ignored so UpdateItems can restore it later. The
        /// logged count is rig colliders times mask colliders, minus any identical pairs.
        /// </summary>
        private void IgnoreBody(Item it, Transform cam)
        {
            RigManager rm = cam.GetComponentInParent<RigManager>();
            if (rm == null) return;
            Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<Collider> mcs = it.poolee.GetComponentsInChildren<Collider>(true);
            int n = 0;
            foreach (Collider rc in rm.GetComponentsInChildren<Collider>(true))
                foreach (Collider mc in mcs)
                    if (rc != null && mc != null && rc != mc) { Physics.IgnoreCollision(rc, mc, true); it.ignored.Add((rc, mc)); n++; }
            LoggerInstance.Msg($"mask ignores {n} body collider pairs");
        }

        /// <summary>
        /// Forces the given hand onto the Grip found on the mask's collider transform. It returns
        /// quietly if there is no grip or no hand, and only logs failures.
        /// </summary>
        private void Snatch(Item it, Hand hand, string why)
        {
            try
            {
                Grip grip = it.col != null ? it.col.GetComponent<Grip>() : null;
                if (grip == null || hand == null) return;
                grip.Snatch(hand, true);
                LoggerInstance.Msg("snatch (" + why + ") -> " + hand.name);
            }
            catch (Exception e) { LoggerInstance.Warning("snatch: " + e.Message); }
        }

        /// <summary>
        /// Reads the embedded resource named "res." plus name fully into a byte array. It returns
        /// null if the resource is not there.
        /// </summary>
        private static byte[] Res(string name)
        {
            using (var s = typeof(Mod).Assembly.GetManifestResourceStream("res." + name))
            {
                if (s == null) return null;
                using (var ms = new MemoryStream()) { s.CopyTo(ms); return ms.ToArray(); }
            }
        }

        /// <summary>
        /// Caches textures by resource name and rebuilds one only if the cached copy was collected.
        /// The 2×2 size is replaced when LoadImage decodes the image. DontUnloadUnusedAsset keeps
        /// the texture from being unloaded as unused.
        /// </summary>
        private Texture2D ResTex(string name)
        {
            Texture2D t;
            if (_resTex.TryGetValue(name, out t) && t != null && !t.WasCollected) return t;
            byte[] b = Res(name);
            if (b == null) return null;
            t = new Texture2D(2, 2, TextureFormat.RGBA32, false) { hideFlags = HideFlags.DontUnloadUnusedAsset };
            ImageConversion.LoadImage(t, b);
            _resTex[name] = t;
            return t;
        }
    }
}
