/*
 * Loads WAV resources into cached AudioClips and plays them as positional one-shots. Builds and
 * animates a HUD icon made of textured quads attached to the camera. Gives throttled feedback when
 * taking the mask off or putting it on is refused, and detects hand presses or squeezes near the
 * camera through the rig's controllers. Also attaches force-pull grips and swaps the mask art to
 * an emissive material. BuildHud must succeed before UpdateHud animates anything, and ShearQuad
 * creates the mesh and vertex array that Shear later edits through _shearV, _shearMesh and
 * _shearK.
 */
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using System.Reflection;
using System.Collections.Generic;
using System.IO;
using System;

namespace VannyMask
{
    public partial class Mod : MelonMod
    {
        /// <summary>
        /// Returns the cached clip while it is still alive, otherwise parses the bytes from Res. A
        /// missing resource or a parse failure logs a warning and returns null, and nothing is
        /// cached then, so the next call tries again.
        /// </summary>
        private AudioClip ResClip(string name)
        {
            if (_resClip.TryGetValue(name, out var c) && c != null && !c.WasCollected) return c;
            var b = Res(name); if (b == null) { LoggerInstance.Warning("missing sound " + name); return null; }
            try
            {
                // walk the RIFF chunks for the format and the sample data, after the 12-byte RIFF header
                int pos = 12, ch = 2, rate = 44100, bits = 16, fmt = 1;
                // If no data chunk is found, both stay zero and no samples are read.
                int data = 0, dlen = 0;
                while (pos + 8 <= b.Length)
                {
                    string id = System.Text.Encoding.ASCII.GetString(b, pos, 4);
                    int sz = BitConverter.ToInt32(b, pos + 4);
                    // The chunk body starts at pos + 8, so the audio format, channel count, sample
                    // rate and bits per sample sit at body offsets 0, 2, 4 and 14.
                    if (id == "fmt ") { fmt = BitConverter.ToInt16(b, pos + 8); ch = BitConverter.ToInt16(b, pos + 10); rate = BitConverter.ToInt32(b, pos + 12); bits = BitConverter.ToInt16(b, pos + 22); }
                    else if (id == "data") { data = pos + 8; dlen = Math.Min(sz, b.Length - data); break; }
                    // Chunks are padded to an even length, so an odd size skips one extra byte: a
                    // 17-byte chunk advances pos by 8 + 17 + 1 = 26.
                    pos += 8 + sz + (sz & 1);
                }
                // n counts samples across all channels: 1000 data bytes at 16 bits give 500
                // samples.
                int n = dlen / (bits / 8);
                var samp = new float[n];
                // 16-bit PCM is scaled into [-1, 1) by dividing by 32768, and 32-bit float (format
                // 3) is copied as is. Any other layout throws and lands in the catch below.
                if (bits == 16) for (int i = 0; i < n; i++) samp[i] = BitConverter.ToInt16(b, data + i * 2) / 32768f;
                else if (bits == 32 && fmt == 3) for (int i = 0; i < n; i++) samp[i] = BitConverter.ToSingle(b, data + i * 4);
                else throw new Exception($"unsupported wav {bits} bit fmt {fmt}");
                // The clip length is in frames per channel, so 500 interleaved stereo samples make
                // 250 frames.
                var clip = AudioClip.Create(name, n / ch, ch, rate, false);
                clip.SetData(samp, 0);
                // DontUnloadUnusedAsset keeps Unity's unused-asset sweep from destroying the clip
                // while the cache still holds it.
                clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
                _resClip[name] = clip;
                return clip;
            }
            catch (Exception e) { LoggerInstance.Warning("wav " + name + ": " + e.Message); return null; }
        }

        /// <summary>
        /// ResClip is called only when a live cached clip or the resource exists, so an absent
        /// sound gives null here without the "missing sound" warning.
        /// </summary>
        private AudioClip ResClipOpt(string n)
        {
            // the clips ride in the mod dll as wav resources
            return (_resClip.TryGetValue(n, out var c) && c != null && !c.WasCollected) || Res(n) != null ? ResClip(n) : null;
        }

        /// <summary>
        /// Each call spawns a throwaway GameObject at pos carrying its own AudioSource, so
        /// overlapping calls do not cut each other off.
        /// </summary>
        private void Play3D(string name, Vector3 pos, float gain = 1f)
        {
            try
            {
                var c = ResClipOpt(name); if (c == null) return;
                var o = new GameObject("VannySfx3D") { transform = { position = pos } };
                var src = o.AddComponent<AudioSource>();
                // A spatial blend of 1 makes the sound fully 3D: full volume within 0.8 m, fading
                // out by 14 m.
                src.clip = c; src.spatialBlend = 1f; src.minDistance = 0.8f; src.maxDistance = 14f;
                // The configured effects volume is multiplied by gain and clamped, so a gain above
                // 1 cannot push the volume past 1.
                src.volume = Mathf.Clamp01(_sfxVol.Value * gain);
                src.Play();
                // The object outlives the clip by half a second before it is destroyed.
                GameObject.Destroy(o, c.length + 0.5f);
            }
            catch (Exception e) { LoggerInstance.Warning("sfx3d: " + e.Message); }
        }

        /// <summary>
        /// k is a flat list of time/value pairs in rising time order. Before the first key it
        /// returns the first value, past the last key the last value, and in between a
        /// smoothstep-eased blend. With k = {0,0, 0.4,1, 0.8,0} and t = 0.6, i = 4 gives f = 0.5,
        /// which eases to 0.5, so the result is Lerp(1, 0, 0.5) = 0.5.
        /// </summary>
        private static float Keyed(float[] k, float t)
        {
            if (t <= k[0]) return k[1];
            for (int i = 2; i < k.Length; i += 2)
                if (t < k[i]) { float f = (t - k[i - 2]) / (k[i] - k[i - 2]); return Mathf.Lerp(k[i - 1], k[i + 1], f * f * (3f - 2f * f)); }
            return k[k.Length - 1];
        }

        // HUD helpers: a standalone UI material with a texture on _MainTex
        private UnityEngine.Material UiMat(Texture2D t, int queue)
        {
            // Each call copies _helpi.Ui, so every HUD layer owns its own material and Alpha can
            // fade it without touching the others.
            var m = new UnityEngine.Material(_helpi.Ui) { hideFlags = HideFlags.DontUnloadUnusedAsset };
            if (t != null) m.SetTexture("_MainTex", t);
            m.SetColor("_Color", Color.white);
            m.SetFloat("_Reveal", 1000f);
            // The render queue sets the drawing order among the HUD layers.
            m.renderQueue = queue;
            return m;
        }

        /// <summary>
        /// Only the alpha of _Color changes, clamped to [0, 1], and the tint stays as it was.
        /// </summary>
        private static void Alpha(UnityEngine.Material m, float a)
        {
            var col = m.GetColor("_Color");
            col.a = Mathf.Clamp01(a);
            m.SetColor("_Color", col);
        }

        /// <summary>
        /// Builds a collider-free, shadow-free quad carrying the given shared material and places
        /// it under parent with local coordinates.
        /// </summary>
        private static Renderer UiQuad(Transform parent, string n, UnityEngine.Material m, Vector3 pos, Vector3 scale)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
            go.name = n;
            var col = go.GetComponent<Collider>();
            // Removing the primitive's collider keeps the HUD quad from colliding with anything.
            if (col != null) GameObject.Destroy(col);
            var r = go.GetComponent<Renderer>();
            r.sharedMaterial = m;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localScale = scale;
            return r;
        }

        /// <summary>
        /// Returns true at once if the HUD already exists. All textures are fetched before any
        /// object is created, so a missing one returns false without leaving a partial hierarchy,
        /// and a later call can retry.
        /// </summary>
        private bool BuildHud(Transform cam)
        {
            if (_hudRoot != null && !_hudRoot.WasCollected) return true;
            var loopNames = new[] { "inh_g1.png", "inh_g2.png", "inh_g3.png", "inh_g4.png", "inh_g5.png", "hud_outline.png", "inh_stop.png" };
            var loopTex = new Texture2D[loopNames.Length];
            for (int i = 0; i < loopNames.Length; i++)
            {
                loopTex[i] = ResTex(loopNames[i]);
                if (loopTex[i] == null) return false;
                loopTex[i].wrapMode = TextureWrapMode.Clamp;
            }
            var idleNames = new[] { "inh_backing.png", "hud_eyes.png", "hud_eyes2.png", "hud_outline.png" };
            var idleTex = new Texture2D[idleNames.Length];
            for (int i = 0; i < idleNames.Length; i++)
            {
                idleTex[i] = ResTex(idleNames[i]);
                if (idleTex[i] == null) return false;
                idleTex[i].wrapMode = TextureWrapMode.Clamp;
            }

            _hudRoot = new GameObject("VannyHudIcon") { hideFlags = HideFlags.DontUnloadUnusedAsset };
            _hudRoot.transform.SetParent(cam, false);
            _hudRoot.transform.localPosition = new Vector3(-0.2f, -0.15f, 0.55f);
            // The whole icon is scaled by FillRate.
            _hudRoot.transform.localScale = Vector3.one * FillRate;

            _hudBlocked = new GameObject("blocked");
            _hudBlocked.transform.SetParent(_hudRoot.transform, false);
            _hudLoop = new UnityEngine.Material[loopNames.Length];
            for (int i = 0; i < loopNames.Length; i++)
            {
                // The five inh_g layers share queue 4020, while layers 5 and 6 get 4021 and 4022
                // so they draw on top.
                _hudLoop[i] = UiMat(loopTex[i], 4020 + (i < 5 ? 0 : i - 4));
                var r = UiQuad(_hudBlocked.transform, "layer" + i, _hudLoop[i], Vector3.zero, Vector3.one);
                // Only layer 5 (the outline) uses the shear mesh, so Shear slants just that layer.
                if (i == 5) r.GetComponent<MeshFilter>().sharedMesh = ShearQuad();
            }

            _hudNormal = new GameObject("normal");
            _hudNormal.transform.SetParent(_hudRoot.transform, false);
            _hudIdle = new UnityEngine.Material[idleNames.Length];
            for (int i = 0; i < idleNames.Length; i++)
            {
                // The idle layers get queues 4020 to 4023 in array order, so later names draw over
                // earlier ones.
                _hudIdle[i] = UiMat(idleTex[i], 4020 + i);
                UiQuad(_hudNormal.transform, "layer" + i, _hudIdle[i], Vector3.zero, Vector3.one);
            }
            return true;
        }

        /// <summary>
        /// Builds a unit quad centred on the origin, where bit 0 of the index picks x and bit 1
        /// picks y: vertex 0 is (-0.5, -0.5) and vertex 3 is (0.5, 0.5). The vertex array is kept
        /// in _shearV so Shear can rewrite it, and _shearK is reset to match the unsheared shape.
        /// </summary>
        private Mesh ShearQuad()
        {
            _shearV = new Il2CppStructArray<Vector3>(4);
            var uv = new Il2CppStructArray<Vector2>(4);
            var tris = new Il2CppStructArray<int>(6);
            for (int i = 0; i < 4; i++)
            {
                _shearV[i] = new Vector3((i & 1) - 0.5f, (i >> 1) - 0.5f, 0f);
                uv[i] = new Vector2(i & 1, i >> 1);
            }
            // Two triangles, 0-2-1 and 2-3-1, cover the quad.
            var idx = new[] { 0, 2, 1, 2, 3, 1 };
            for (int i = 0; i < 6; i++) tris[i] = idx[i];
            _shearMesh = new Mesh { name = "VannyShearQuad", hideFlags = HideFlags.DontUnloadUnusedAsset };
            _shearMesh.vertices = _shearV;
            _shearMesh.uv = uv;
            _shearMesh.triangles = tris;
            _shearMesh.RecalculateBounds();
            _shearK = 0f;
            return _shearMesh;
        }

        /// <summary>
        /// Shifts each vertex sideways by -k*y with k = tan(degrees). At 45 degrees k = 1, so the
        /// top edge moves by -0.5 and the bottom edge by +0.5.
        /// </summary>
        private void Shear(float degrees)
        {
            float k = Mathf.Tan(degrees * Mathf.Deg2Rad);
            // shears under 0.002 from the last applied value are skipped
            if (_shearMesh == null || _shearMesh.WasCollected || Mathf.Abs(k - _shearK) < 0.002f) return;
            _shearK = k;
            for (int i = 0; i < 4; i++)
            {
                float y = (i >> 1) - 0.5f;
                _shearV[i] = new Vector3((i & 1) - 0.5f - k * y, y, 0f);
            }
            // The mesh picks up the edited positions only once the array is assigned back to it.
            _shearMesh.vertices = _shearV;
        }

        private void HideHud()
        {
            // Deactivates the root only when it exists and is active.
            if (_hudRoot != null && !_hudRoot.WasCollected && _hudRoot.activeSelf) _hudRoot.SetActive(false);
        }

        private void UpdateHud(Transform cam, float dt)
        {
            // While the mask is worn, _hudWornAt records when wearing began, and after
            // HudIconDelay seconds _hudUntil is pushed 2 s ahead every frame. After removal the
            // icon fades over the last 0.5 s: with _hudUntil = 12, fade is 0.5 at 11.75 and the
            // HUD hides at 12.
            float now = Time.unscaledTime;
            if (_worn)
            {
                if (_hudWornAt < 0f) _hudWornAt = now;
                if (now - _hudWornAt >= HudIconDelay) _hudUntil = now + 2f;
            }
            else _hudWornAt = -1f;

            bool blocked = InhibitorActive;
            // While the inhibitor is active, fade is unused and the blocked group shows instead.
            float fade = blocked ? 0f : Mathf.Clamp01((_hudUntil - now) / 0.5f);
            // Resetting the loop clock whenever not blocked makes the blocked animation start from
            // its first frame each time.
            if (!blocked) _hudLoopT = 0f;
            if (!blocked && fade <= 0f) { HideHud(); return; }
            // The HUD is built lazily, only once something has to be shown. If assets are not
            // ready yet this returns and retries on the next frame.
            if (!Load() || _helpi.Ui == null || !BuildHud(cam)) return;

            if (!_hudRoot.activeSelf) _hudRoot.SetActive(true);
            // Reparents if the camera changed since the HUD was built.
            if (_hudRoot.transform.parent != cam) _hudRoot.transform.SetParent(cam, false);
            if (_hudBlocked.activeSelf != blocked) _hudBlocked.SetActive(blocked);
            if (_hudNormal.activeSelf == blocked) _hudNormal.SetActive(!blocked);

            if (blocked)
            {
                // The loop repeats every 0.8 s. Each loop layer's alpha follows its row of
                // HudKeys, and the shear ramps from 0 to HudShearDeg across the loop, then snaps
                // back.
                _hudLoopT = Mathf.Repeat(_hudLoopT + dt, 0.8f);
                for (int i = 0; i < _hudLoop.Length; i++) Alpha(_hudLoop[i], Keyed(HudKeys[i], _hudLoopT));
                Shear(HudShearDeg * _hudLoopT / 0.8f);
                return;
            }
            // Idle layers fade together, each scaled from its own HudIdleAlpha base.
            for (int i = 0; i < _hudIdle.Length; i++) Alpha(_hudIdle[i], HudIdleAlpha[i] * fade);
        }

        /// <summary>
        /// Only when the test setting is on and the mask is worn, pressing A on a hand within 0.3 m
        /// of the camera flips _testInh.
        /// </summary>
        private void InhibitorVrToggle(Transform cam)
        {
            if (!_inhTest.Value || !_worn) return;
            RigManager rm = null;
            // An exception from the lookup counts as having no rig.
            try { rm = cam.GetComponentInParent<RigManager>(); } catch { }
            if (rm == null || rm.physicsRig == null) return;
            foreach (var hand in new[] { rm.physicsRig.leftHand, rm.physicsRig.rightHand })
            {
                var ctrl = hand != null ? hand.Controller : null;
                if (ctrl != null && ctrl.GetAButtonDown() && Vector3.Distance(hand.transform.position, cam.position) < 0.3f)
                {
                    _testInh = !_testInh;
                    LoggerInstance.Msg("inhibitor test toggle " + (_testInh ? "ON" : "OFF") + " (A/X at face)");
                }
            }
        }

        private void Deny()
        {
            // All refusals share one cooldown through _nextDeny.
            if (Time.unscaledTime < _nextDeny) return;
            // With the inhibitor inactive, the refusal is put down to phasing and the cooldown is
            // a fixed 1.2 s.
            if (!InhibitorActive)
            {
                _nextDeny = Time.unscaledTime + 1.2f;
                LoggerInstance.Msg("phasing: the mask cannot be removed inside a pallet");
                PlaySfx(ResClipOpt("cannotUse2.wav"), 1f);
                return;
            }
            _nextDeny = Time.unscaledTime + LatCell;
            _denyCount++;
            LoggerInstance.Msg($"the AR inhibitor is active: the mask cannot be removed (attempt {_denyCount})");
            // The sound plays only on odd attempts (1st, 3rd, ...).
            if ((_denyCount & 1) == 1) PlaySfx(ResClipOpt("cannotUse2.wav"), 1f);
            // _nextInhBlurb is shared with DenyPutOn, so the inhibitor blurb shows at most once
            // every 10 s from either path.
            if (Time.unscaledTime >= _nextInhBlurb)
            {
                _nextInhBlurb = Time.unscaledTime + 10f;
                ShowBlurb("blurb_inhibitor.png", 4f);
            }
        }

        private void DenyPutOn()
        {
            // Same throttling as Deny, but the sound plays on every allowed attempt and no count
            // is kept.
            if (Time.unscaledTime < _nextDeny) return;
            _nextDeny = Time.unscaledTime + LatCell;
            LoggerInstance.Msg("the AR inhibitor is active: the mask cannot be put on");
            PlaySfx(ResClipOpt("cannotUse2.wav"), 1f);
            if (Time.unscaledTime >= _nextInhBlurb)
            {
                _nextInhBlurb = Time.unscaledTime + 10f;
                ShowBlurb("blurb_inhibitor.png", 4f);
            }
        }

        private void ShowBlurb(string message, float seconds)
        {
            try
            {
                var cam = Cam();
                if (cam == null || !Load() || _helpi.Ui == null) return;
                // message names a texture resource that is looked up through ResTex.
                _blurb.Show(cam, _helpi.Ui, ResTex(message), ResTex("blurb_bar_bg.png"), ResTex("blurb_bar.png"), seconds);
            }
            catch (Exception e) { LoggerInstance.Warning("blurb: " + e.Message); }
        }

        // true on the rising edge of a grip hold or a squeeze at the face
        private bool GrabbedAtFace(Item it, Transform cam)
        {
            bool gripHeld = false;
            try { gripHeld = it.grip != null && !it.grip.WasCollected && it.grip.HasAttachedHands(); } catch { }
            bool sqL = false, sqR = false;
            RigManager rm = null;
            try { rm = cam.GetComponentInParent<RigManager>(); } catch { }
            if (rm != null && rm.physicsRig != null)
            {
                sqL = SqueezeAtFace(rm.physicsRig.leftHand, cam);
                sqR = SqueezeAtFace(rm.physicsRig.rightHand, cam);
            }
            // The first call for an item only records state, because watching is still false. A
            // grip or squeeze already in progress when watching starts therefore never counts as a
            // new grab.
            bool edge = it.watching && ((gripHeld && !it.gripHeld) || (sqL && !it.sqL) || (sqR && !it.sqR));
            it.watching = true;
            it.gripHeld = gripHeld;
            it.sqL = sqL;
            it.sqR = sqR;
            return edge;
        }

        private static bool SqueezeAtFace(Hand h, Transform cam)
        {
            var ctrl = h != null ? h.Controller : null;
            if (ctrl == null) return false;
            // A squeeze counts only while the hand is within 0.25 m of the camera.
            try { return ctrl.GetGrabbedState() && Vector3.Distance(h.transform.position, cam.position) < 0.25f; }
            catch { return false; }
        }

        private bool HandAtFacePressed(Transform cam)
        {
            // Cleared on every call, so it is null whenever this returns false.
            _pressHand = null;
            RigManager rm = null;
            try
            {
                rm = cam.GetComponentInParent<RigManager>();
            }
            catch
            {
            }
            if (rm == null || rm.physicsRig == null) return false;
            // The left hand is checked first, and the first hand that presses within 0.25 m wins.
            foreach (var hand in new[] { rm.physicsRig.leftHand, rm.physicsRig.rightHand })
            {
                var ctrl = hand != null ? hand.Controller : null;
                if (ctrl != null && ctrl.GetPrimaryInteractionButtonDown() && Vector3.Distance(hand.transform.position, cam.position) < 0.25f)
                {
                    _pressHand = hand;
                    return true;
                }
            }
            return false;
        }

        private void DumpState(Item it)
        {
            // Formats a transform with its own and hierarchy active flags, or "null".
            string P(Transform t) => t == null ? "null" : $"{t.name} self={t.gameObject.activeSelf} h={t.gameObject.activeInHierarchy}";
            var col = it.col != null ? it.col.GetComponent<Collider>() : null;
            var parent = it.poolee.transform.parent;
            LoggerInstance.Msg($"state: root kin={it.rb.isKinematic} | mask[{P(it.maskT)}] maskoff[{P(it.maskoff)}] col[{P(it.col)}] colTrigger={(col != null ? col.isTrigger.ToString() : "?")} colEnabled={(col != null ? col.enabled.ToString() : "?")} layer={(it.col != null ? it.col.gameObject.layer : -1)} parent={(parent != null ? parent.name : "none")}");
        }

        private void AddForcePull(Transform colT, Poolee root, string tag)
        {
            if (colT == null) return;
            var go = colT.gameObject;
            var grip = go.GetComponent<Grip>();
            if (grip == null) { LoggerInstance.Warning("force pull: no grip on the " + tag + " collider"); return; }
            // Returning here keeps repeated calls from stacking several pull components on one
            // grip.
            if (go.GetComponent<ForcePullGrip>() != null) { LoggerInstance.Msg("force pull: " + tag + " grip already has one"); return; }

            bool wasActive = go.activeSelf;
            // The object is inactive while the component is added and configured, so its Unity
            // callbacks wait until it is reactivated. The prior active state is then restored, and
            // an inactive object stays inactive.
            go.SetActive(false);
            var fp = go.AddComponent<ForcePullGrip>();
            fp._grip = grip;
            fp.maxForce = 250f;
            fp.maxSpeed = float.PositiveInfinity;
            try
            {
                grip.gripOptions = grip.gripOptions | InteractionOptions.ForcePull;
                grip.gripDistance = float.PositiveInfinity;
            }
            catch (Exception e) { LoggerInstance.Warning("grip tweak: " + e.Message); }
            go.SetActive(wasActive);

            try
            {
                // The host is searched on the root first and then its children. Each host step has
                // its own catch, so one failure does not skip the rest.
                var host = root.GetComponent<InteractableHost>() ?? root.GetComponentInChildren<InteractableHost>();
                if (host != null)
                {
                    try
                    {
                        // The Contains check avoids adding the same grip to the host list twice.
                        if (host._fpGrips != null && !host._fpGrips.Contains(fp)) host._fpGrips.Add(fp);
                    }
                    catch (Exception e) { LoggerInstance.Warning("fpGrips: " + e.Message); }
                    try { host.EnableFarHover(); }
                    catch (Exception e) { LoggerInstance.Warning("EnableFarHover: " + e.Message); }
                    LoggerInstance.Msg($"force-grab ({tag}): host fpGrips={(host._fpGrips != null ? host._fpGrips.Count : -1)} farHover={host.IsFarHoverEnabled}");
                }
                else LoggerInstance.Warning("force pull: no InteractableHost on " + tag);
            }
            catch (Exception e) { LoggerInstance.Warning("force pull host: " + e.Message); }
            LoggerInstance.Msg("force-grab: ForcePullGrip added to the " + tag + " grip");
        }

        private void LogForcePull(Transform root)
        {
            // The flag is set before any work, so this logs at most once even if it throws partway
            // through.
            if (_fpLogged) return;
            _fpLogged = true;
            var type = typeof(ForcePullGrip);
            LoggerInstance.Msg("ForcePullGrip props: " + string.Join(", ", Array.ConvertAll(type.GetProperties(), x => x.PropertyType.Name + " " + x.Name)));
            foreach (var fp in UnityEngine.Object.FindObjectsOfType<ForcePullGrip>())
            {
                if (fp == null) continue;
                var col = fp.GetComponent<Collider>();
                LoggerInstance.Msg("existing ForcePullGrip on " + PathOf(fp.transform) + $" layer={fp.gameObject.layer} collider={(col != null ? col.GetType().Name + " trigger=" + col.isTrigger : "none")}");
                foreach (PropertyInfo p in type.GetProperties())
                {
                    try
                    {
                        // Indexers and inherited properties are skipped. The return below stops
                        // after the first non-null existing ForcePullGrip.
                        if (p.GetIndexParameters().Length == 0 && p.DeclaringType == type)
                            LoggerInstance.Msg($"   {p.Name} = {p.GetValue(fp)}");
                    }
                    catch { }
                }
                return;
            }
        }

        // the real Lit shader is borrowed off our own mask prefab; the LED display is lit by the vanny_emis map
        private void ApplyGlow(Item it)
        {
            // The shader is taken once from the first renderer in the prefab, inactive ones
            // included.
            if (_litSh == null && Load() && _maskPrefab != null)
            {
                var pr = _maskPrefab.GetComponentInChildren<Renderer>(true);
                if (pr != null && pr.sharedMaterial != null) _litSh = pr.sharedMaterial.shader;
            }
            if (_emisTex == null)
            {
                using (Stream s = typeof(Mod).Assembly.GetManifestResourceStream("vanny_emis"))
                using (var ms = new MemoryStream())
                {
                    s.CopyTo(ms);
                    // The 2x2 size is only a starting point, and LoadImage resizes the texture to
                    // the decoded image.
                    _emisTex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { hideFlags = HideFlags.DontUnloadUnusedAsset };
                    ImageConversion.LoadImage(_emisTex, ms.ToArray());
                }
            }
            if (_litSh == null || it.art == null) { LoggerInstance.Warning("glow: shader or art missing"); return; }
            var r = it.art.GetComponent<Renderer>();
            if (r == null) return;
            var old = r.sharedMaterial;
            // Art already switched to the emissive material is left alone, so repeated calls are
            // cheap.
            if (old != null && old.shader == _litSh && old.HasProperty("_Emis")) return;

            var mat = new UnityEngine.Material(_litSh) { hideFlags = HideFlags.DontUnloadUnusedAsset, renderQueue = WorldQueue };
            Texture baseTex = null;
            try { if (old != null) baseTex = old.mainTexture; } catch { }
            // The base texture from the first material that has one is remembered and reused for
            // later art whose material lacks one.
            if (baseTex == null) baseTex = _maskBaseTex;
            else _maskBaseTex = baseTex;
            mat.SetTexture("_BaseMap", baseTex);
            mat.SetTexture("_Emis", _emisTex);
            mat.SetFloat("_EmisAmt", 2.2f);
            mat.SetFloat("_Ambient", 0.7f);
            r.sharedMaterial = mat;
            LoggerInstance.Msg("LED glow material applied");
        }

        /// <summary>
        /// True until _phaseLockUntil passes, measured on the unscaled clock.
        /// </summary>
        private bool PhaseLocked => Time.unscaledTime < _phaseLockUntil;

        private static bool Live(Item it)
        {
            // An item counts as live only while its pooled object exists and is active in the
            // hierarchy.
            return it.poolee != null && !it.poolee.WasCollected && it.poolee.gameObject.activeInHierarchy;
        }

        private static bool DonorWorn(Item it)
        {
            // Without a mask transform, the item's kin flag decides; otherwise the mask's own
            // active flag does.
            if (it.maskT == null || it.maskT.WasCollected) return it.kin;
            return it.maskT.gameObject.activeSelf;
        }

        private static bool Usable(Collider c)
        {
            // A collider is usable only if it is present, enabled and active in the hierarchy.
            return c != null && !c.WasCollected && c.enabled && c.gameObject.activeInHierarchy;
        }

        private bool HoldLockedKin(Item it)
        {
            // Applies only to locked items that are live and worn. It sets the body kinematic only
            // when it is not already, and reports whether the hold applied.
            if (!it.lockedMine || !Live(it) || !DonorWorn(it)) return false;
            if (!it.rb.isKinematic) it.rb.isKinematic = true;
            return true;
        }
    }
}
