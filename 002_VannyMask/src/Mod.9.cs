/*
 * Runs a world-placed panel puzzle that keeps InhibitorActive on while any active panel is
 * unsolved. A held wrench whose tip reaches a panel's dial gets seated: it is frozen, posed
 * against the dial every frame, and the holding controller's twist about the dial axis turns the
 * dial between stops. The dial's row drives the two column levels, and a panel is solved once both
 * levels stay inside their bands for 0.1 s while the wrench is seated. UpdatePuzzle is the
 * per-frame driver. HoldPanels re-pins placed panels and seated wrenches. Panels and wrenches
 * share state through Wrench.into, which points a seated wrench at its panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Warehouse;
using MelonLoader;
using UnityEngine;

namespace VannyMask

{
    // ------------------------------------------------------- AR inhibitor

    /// <summary>
    ///     A panel dropped in the world, with a dial and two level columns. While it stands unsolved the
    ///     AR inhibitor is active; turn the dial with a wrench until each column's level sits in its band.
    /// </summary>
    /// 
    public partial class Mod : MelonMod
    {
        float _fxT = -1f;
        /// <summary>
        /// The four arrays are parallel: each slot index refers to the same entry in all of them,
        /// 28 slots in total.
        /// </summary>
        readonly Transform[] _sq = new Transform[28];
        readonly Renderer[] _sqR = new Renderer[28];
        readonly float[] _sqLife = new float[28];
        readonly float[] _sqRise = new float[28];
        readonly List<Item> _items = new List<Item>();
        readonly HashSet<int> _itemSeen = new HashSet<int>();
        readonly HashSet<int> _itemRoots = new HashSet<int>();
        float _orphanAt = -1f;
        readonly Dictionary<string, Texture2D> _resTex = new Dictionary<string, Texture2D>();
        readonly Dictionary<string, AudioClip> _resClip = new Dictionary<string, AudioClip>();
        float _hudWornAt = -1f;
        readonly HelpiBlurb _blurb = new HelpiBlurb();
        readonly HashSet<int> _lockedCols = new HashSet<int>();
        readonly HashSet<int> _rigIds = new HashSet<int>();
        readonly Dictionary<int, Collider> _carried = new Dictionary<int, Collider>();
        readonly List<int> _dropped = new List<int>();
        Helpi _helpi = new Helpi();
        float _helpiAt = -1f;
        readonly List<(Renderer, Renderer)> _overlays = new List<(Renderer, Renderer)>();
        readonly HashSet<int> _seen = new HashSet<int>();
        readonly List<Pallet> _pallets = new List<Pallet>();
        readonly List<Collider> _rigCols = new List<Collider>();
        readonly List<Collider> _bodyCols = new List<Collider>();
        readonly List<PhaseBeam> _beams = new List<PhaseBeam>();
        readonly List<Transform> _halos = new List<Transform>();
        readonly List<PhasePanel> _panels42 = new List<PhasePanel>();
        readonly List<WarpMesh> _panelMeshes = new List<WarpMesh>();
        /// <summary>
        /// Both arrays start at -1 in each of their two slots.
        /// </summary>
        readonly int[] _lastIn = new int[] { -1, -1 };
        readonly int[] _lastOut = new int[] { -1, -1 };
        readonly List<Panel> _panels = new List<Panel>();
        readonly List<Wrench> _wrenches = new List<Wrench>();
        readonly Dictionary<string, Mesh> _meshes = new Dictionary<string, Mesh>();
        readonly Dictionary<int, Texture2D> _flatTex = new Dictionary<int, Texture2D>();
        readonly Dictionary<int, Material> _flatMats = new Dictionary<int, Material>();
        float _flatGain = 1f;
        readonly HashSet<int> _keepSolved = new HashSet<int>();
        int _lastClick = -1;
        /// <summary>
        /// Holds only the renderers that HideForRadialMenu switched off itself, so the restore
        /// turns those back on and leaves renderers that were already disabled as they were.
        /// </summary>
        readonly List<Renderer> _menuHidden = new List<Renderer>();

        // --------------------------------- AR inhibitor puzzle

        void PlacePanel(Panel pn)
        {
            // Casts a ray straight down, starting 0.4 m above the panel root and reaching 4 m. It
            // keeps the nearest hit that is not the panel itself, a trigger, or part of a player
            // rig. For example, a root at y=1 casts from y=1.4 down to y=-2.6.
            Transform root = pn.poolee.transform;
            Vector3 from = root.position + Vector3.up * 0.4f;
            float best = float.MaxValue;
            Vector3 ground = root.position;
            bool found = false;
            foreach (RaycastHit hit in Physics.RaycastAll(from, Vector3.down, 4f))
            {
                Collider col = hit.collider;
                if (col == null || col.isTrigger || col.transform.IsChildOf(root))
                    continue;
                try
                {
                    // If the rig lookup throws, the hit is still kept as a ground candidate.
                    if (col.GetComponentInParent<RigManager>() != null)
                        continue;
                }
                catch { }
                if (hit.distance < best)
                {
                    best = hit.distance;
                    ground = hit.point;
                    found = true;
                }
            }
            // Only the horizontal part of the panel's forward is kept, so the panel always stands
            // upright. If the forward points almost straight up or down, the projection is near
            // zero and world forward is used instead.
            Vector3 facing = Vector3.ProjectOnPlane(root.forward, Vector3.up);
            if (facing.sqrMagnitude < 0.0001f)
                facing = Vector3.forward;
            pn.rot = Quaternion.LookRotation(facing.normalized, Vector3.up);
            pn.pos = found ? ground : root.position;
            pn.placed = true;
            // Applies the chosen pose at once. From then on it stays fixed because the panel loop
            // calls HoldPanel every frame.
            HoldPanel(pn);
            LoggerInstance.Msg($"AR Inhibitor placed at {pn.pos} (ground {(found ? "found" : "not found")}) - static");
        }

        void HoldPanel(Panel pn)
        {
            // Does nothing until PlacePanel has chosen a pose, or after the pooled object has been
            // collected.
            if (!pn.placed || pn.poolee == null || pn.poolee.WasCollected)
                return;
            Transform root = pn.poolee.transform;
            // The transform is written only when it has drifted, and the rigidbody is made
            // kinematic so physics cannot push the panel away from the stored pose.
            if (root.position != pn.pos || root.rotation != pn.rot)
                root.SetPositionAndRotation(pn.pos, pn.rot);
            try
            {
                if (pn.rb != null && !pn.rb.isKinematic)
                    pn.rb.isKinematic = true;
            }
            catch { }
        }

        /// <summary>
        /// Each panel and each wrench gets its own try block, so an exception on one does not stop
        /// the rest from being pinned.
        /// </summary>
        void HoldPanels()
        {
            foreach (Panel pn in _panels)
            {
                try
                {
                    if (pn.wasActive)
                        HoldPanel(pn);
                }
                catch { }
            }
            foreach (Wrench w in _wrenches)
            {
                try
                {
                    if (w.into != null)
                        PoseWrench(w);
                }
                catch { }
            }
        }

        void PoseWrench(Wrench w)
        {
            Panel pn = w.into;
            Transform panel = pn.root;
            // The dial axis is the panel's local forward. Right and up are turned about it by
            // pn.dial degrees, so the wrench pose turns with the dial.
            Vector3 inward = panel.TransformDirection(Vector3.forward);
            Quaternion turn = Quaternion.AngleAxis(pn.dial, inward);
            Vector3 right = turn * panel.TransformDirection(Vector3.right);
            Vector3 up = turn * panel.TransformDirection(Vector3.up);
            float since = Time.unscaledTime - w.insertAt;
            // Steps through SeatKeys rows at one row per 0.05 s once ApproachTime has passed. k is
            // capped one below the last row so k+1 stays in range. Example: since = ApproachTime +
            // 0.12 gives key 2.4, so k=2 and f=0.4, a blend 40% of the way from row 2 to row 3
            // (given at least four rows). At the end, key is clamped to the last row, k is the one
            // before it and f=1.
            float key = Mathf.Clamp((since - ApproachTime) / 0.05f, 0f, SeatKeys.GetLength(0) - 1);
            int k = Mathf.Min((int)key, SeatKeys.GetLength(0) - 2);
            float f = key - k;
            float Key(int m) => Mathf.Lerp(SeatKeys[k, m], SeatKeys[k + 1, m], f);
            // Reads three columns starting at n as components along the turned right, up and
            // inward-negated axes. Columns 0-2 give an offset scaled by 0.01 from PlugLocal,
            // columns 3-5 the up vector and columns 6-8 the look direction.
            Vector3 Axes(int n) => right * Key(n) + up * Key(n + 1) - inward * Key(n + 2);
            Vector3 pos = panel.TransformPoint(PlugLocal) + Axes(0) * 0.01f;
            Quaternion rot = Quaternion.LookRotation(Axes(6), Axes(3));
            // During the approach, key is 0. The pose eases with smoothstep from where the wrench
            // was at insertion toward the first key. That start pose is stored in panel space, so
            // it follows the panel.
            if (since < ApproachTime)
            {
                float t = Mathf.SmoothStep(0f, 1f, since / ApproachTime);
                pos = Vector3.Lerp(panel.TransformPoint(w.fromPos), pos, t);
                rot = Quaternion.Slerp(panel.rotation * w.fromRot, rot, t);
            }
            // Keeps the seated wrench kinematic every frame so physics cannot fight the pose
            // written on the next line.
            if (w.rb != null && !w.rb.isKinematic)
                w.rb.isKinematic = true;
            w.root.SetPositionAndRotation(pos, rot);
        }

        void Release(Wrench w)
        {
            w.into = null;
            w.twisting = false;
            // Blocks reinsertion for one second, so a wrench pulled out next to the dial is not
            // seated again straight away. Setting drawn to held means a hand that still holds the
            // wrench does not replay the equip sound.
            w.noInsertUntil = Time.unscaledTime + 1f;
            w.drawn = w.held;
            w.stowAt = -1f;
            try
            {
                if (w.rb != null)
                    w.rb.isKinematic = false;
            }
            catch { }
            PlaySfx(ResClip("tool_remove.wav"), 0.8f);
            LoggerInstance.Msg("wrench removed");
        }

        void PullOut(Wrench w)
        {
            // The panel has to be read before Release clears w.into.
            Panel pn = w.into;
            Release(w);
            EndSession(pn);
            if (pn.solved)
                return;
            // Pulling out of an unsolved panel throws away progress: both levels drop to zero, the
            // band timer resets and the panel steps back.
            pn.lvl[0] = pn.lvl[1] = 0f;
            pn.inBandT = 0f;
            pn.swingT = -1f;
            BeginStepBack(pn);
        }

        /// <summary>
        /// Handles equip and unequip sounds. While seated there are none. Picking the wrench up
        /// plays equip once. Letting go starts a 0.25 s delay before the unequip sound, and a
        /// regrab inside that delay clears it in the held branch, so a quick hand swap stays
        /// silent.
        /// </summary>
        void WrenchSounds(Wrench w)
        {
            if (w.into != null)
            {
                w.drawn = false;
                w.stowAt = -1f;
                return;
            }
            if (w.held)
            {
                w.stowAt = -1f;
                if (!w.drawn)
                {
                    w.drawn = true;
                    Play3D("wrench_equip.wav", w.root.position, 0.7f);
                }
            }
            else if (w.drawn)
            {
                if (w.stowAt < 0f)
                {
                    w.stowAt = Time.unscaledTime + 0.25f;
                    return;
                }
                if (Time.unscaledTime >= w.stowAt)
                {
                    w.drawn = false;
                    w.stowAt = -1f;
                    Play3D("wrench_unequip.wav", w.root.position, 0.7f);
                }
            }
        }

        Transform HoldingController(Transform cam, Wrench w)
        {
            RigManager rig = null;
            try
            {
                rig = cam.GetComponentInParent<RigManager>();
            }
            catch { }
            if (rig == null || rig.physicsRig == null)
                return null;
            // Checks the left hand first and returns the controller of the first hand within 0.22
            // m of the wrench root. If neither hand is that close, or there is no rig above the
            // camera, it returns null.
            foreach (Hand hand in new Hand[] { rig.physicsRig.leftHand, rig.physicsRig.rightHand })
            {
                if (hand != null && hand.Controller != null
                    && Vector3.Distance(hand.transform.position, w.root.position) < 0.22f)
                    return hand.Controller.transform;
            }
            return null;
        }

        void UpdateWrenchInDial(Transform cam, Wrench w)
        {
            Panel pn = w.into;
            Vector3 axis = pn.root.TransformDirection(Vector3.forward);
            // The dial cannot be turned until the wrench is held and SeatTime has passed since
            // insertion. Dropping the wrench also ends any twist in progress.
            if (!w.held || Time.unscaledTime - w.insertAt < SeatTime)
            {
                w.twisting = false;
                return;
            }
            Transform ctrl = HoldingController(cam, w);
            if (ctrl == null)
                return;
            // Moving the holding controller more than 0.28 m from the seated wrench pulls it out.
            // This check runs before the solved check, so a wrench can still be removed from a
            // solved panel.
            if (Vector3.Distance(ctrl.position, w.root.position) > 0.28f)
            {
                PullOut(w);
                return;
            }
            if (pn.solved)
                return;
            if (!w.twisting)
            {
                // If the controller's up vector lies nearly along the dial axis, its projection is
                // too short to measure a turn (sqrMagnitude below 0.15, within about 23 degrees of
                // the axis for a unit vector), so the controller's right vector is tracked instead
                // for this whole twist.
                w.useRight = Vector3.ProjectOnPlane(ctrl.up, axis).sqrMagnitude < 0.15f;
                w.lastDir = Vector3.ProjectOnPlane(w.useRight ? ctrl.right : ctrl.up, axis);
                w.twisting = true;
                // The twist is measured from the angle of the stop the dial was on at grab time,
                // not from the animated pn.dial.
                w.dialAtGrab = Stops[pn.stop];
                w.twist = 0f;
                return;
            }
            Vector3 dir = Vector3.ProjectOnPlane(w.useRight ? ctrl.right : ctrl.up, axis);
            // Frames where the tracked vector nearly lines up with the axis are skipped, because
            // its projected direction would jump around.
            if (dir.sqrMagnitude < 0.02f)
                return;
            w.twist += Vector3.SignedAngle(w.lastDir, dir, axis);
            w.lastDir = dir;
            float gain = Mathf.Clamp(_dialGain.Value, 0.5f, 3f) * (_invertDial.Value ? -1f : 1f);
            // The accumulated signed angle is scaled by the gain, clamped to 0.5-3 and negated
            // when inverted. Example: a grab at 0 degrees with 30 degrees of twist and gain 1.5
            // asks SnapStop for 45 degrees.
            SetStop(pn, SnapStop(pn.stop, w.dialAtGrab + w.twist * gain));
        }

        bool WrenchFits(Panel pn, Wrench w)
        {
            Transform wrench = w.root;
            Transform panel = pn.root;
            Vector3 tip = wrench.TransformPoint(WrenchTipLocal);
            Vector3 dial = panel.TransformPoint(DialLocal);
            Vector3 axis = panel.TransformDirection(Vector3.forward);
            // Three checks must all pass: the wrench tip is within 0.11 m of the dial point, the
            // wrench's up is within 45 degrees of the dial axis, and its forward, flattened onto
            // the dial plane, is within 55 degrees of the panel's flattened up.
            if (Vector3.Distance(tip, dial) > 0.11f)
                return false;
            if (Vector3.Angle(wrench.TransformDirection(Vector3.up), axis) > 45f)
                return false;
            return Vector3.Angle(Vector3.ProjectOnPlane(wrench.TransformDirection(Vector3.forward), axis),
                                 Vector3.ProjectOnPlane(panel.TransformDirection(Vector3.up), axis)) < 55f;
        }

        void PuzzleWarn(string what, Exception e)
        {
            // Logs at most one warning every 5 seconds, and warnings raised in between are
            // dropped. Because panel and wrench errors share this timer, one can hide the other.
            if (Time.unscaledTime < _nextPuzzleWarn)
                return;
            _nextPuzzleWarn = Time.unscaledTime + 5f;
            LoggerInstance.Warning(what + ": " + e?.ToString());
        }

        static bool RadialMenuOpen()
        {
            // Follows UIRig, then the pop-up menu, then the radial page view, and returns false as
            // soon as any link is missing.
            UIRig ui = UIRig.Instance;
            if (ui == null)
                return false;
            PopUpMenuView menu = ui.popUpMenu;
            if (menu == null)
                return false;
            PageView page = menu.radialPageView;
            return page != null && page.m_IsActivated;
        }

        // The panels are not drawn while the radial menu is open.
        void HideForRadialMenu()
        {
            bool open = false;
            // The menu is only checked while at least one panel exists. With none, open stays
            // false, so any hiding still in effect is undone.
            if (_panels.Count > 0)
            {
                try
                {
                    open = RadialMenuOpen();
                }
                catch (Exception ex)
                {
                    // One counter limits both messages: at most three check failures are logged,
                    // and open messages stop once the count reaches six.
                    if (_menuLog++ < 3)
                        LoggerInstance.Warning("radial menu check: " + ex.Message);
                }
            }
            // Acts only when the open state changes, so renderers are collected once per menu
            // opening and restored once per closing.
            if (open == _menuHiding)
                return;
            if (!open)
            {
                ShowAfterRadialMenu();
                return;
            }
            _menuHiding = true;
            foreach (Panel pn in _panels)
            {
                try
                {
                    foreach (Renderer r in pn.poolee.GetComponentsInChildren<Renderer>())
                    {
                        if (r != null && r.enabled)
                        {
                            r.enabled = false;
                            _menuHidden.Add(r);
                        }
                    }
                }
                catch { }
            }
            if (_menuLog++ < 6)
                LoggerInstance.Msg($"radial menu open: inhibitor not drawn ({_menuHidden.Count} renderers)");
        }

        void ShowAfterRadialMenu()
        {
            foreach (Renderer r in _menuHidden)
            {
                try
                {
                    // Renderers destroyed while the menu was open are skipped.
                    if (r != null && !r.WasCollected)
                        r.enabled = true;
                }
                catch { }
            }
            _menuHidden.Clear();
            _menuHiding = false;
        }

        void UpdatePuzzle(Transform cam, float dt)
        {
            // The per-frame order matters: dead panels and wrenches are dropped first, then
            // wrenches are seated or turned, then panels are stepped and drawn, and only after
            // that are the hum and the inhibitor flag worked out from the surviving panels.
            RepaintOnBrightness();
            // Walks backward so RemoveAt does not skip entries. A wrench seated in a collected
            // panel is unfrozen and unlinked before the panel is dropped.
            for (int i = _panels.Count - 1; i >= 0; i--)
            {
                Panel pn = _panels[i];
                if (pn.poolee == null || pn.poolee.WasCollected)
                {
                    foreach (Wrench w in _wrenches)
                    {
                        if (w.into == pn)
                        {
                            Unfreeze(w);
                            w.into = null;
                        }
                    }
                    try { DropPanelAssets(pn); }
                    catch { }
                    _panels.RemoveAt(i);
                }
            }
            HideForRadialMenu();
            for (int i = _wrenches.Count - 1; i >= 0; i--)
            {
                Wrench w = _wrenches[i];
                if (w.poolee == null || w.poolee.WasCollected)
                    _wrenches.RemoveAt(i);
            }

            foreach (Wrench w in _wrenches)
            {
                try
                {
                    bool active = false;
                    try { active = w.poolee.gameObject.activeInHierarchy; }
                    catch { }
                    // A wrench whose object is inactive loses its seat and its held and sound
                    // state, so it starts fresh when it comes back.
                    if (!active)
                    {
                        Unfreeze(w);
                        w.into = null;
                        w.held = false;
                        w.drawn = false;
                        w.stowAt = -1f;
                        continue;
                    }
                    bool held = false;
                    try { held = w.grip != null && w.grip.HasAttachedHands(); }
                    catch { }
                    // A grab or a release cancels any twist, so the next grab takes a new
                    // reference direction.
                    if (held != w.held)
                        w.twisting = false;
                    w.held = held;
                    WrenchSounds(w);
                    if (w.into != null)
                    {
                        UpdateWrenchInDial(cam, w);
                        continue;
                    }
                    if (!held || Time.unscaledTime < w.noInsertUntil)
                        continue;
                    // After a refusal, the wrench is not offered to any panel again until it no
                    // longer fits any placed panel. The player has to take it out and push it in
                    // again.
                    if (w.refused)
                    {
                        bool stillFits = false;
                        foreach (Panel pn in _panels)
                            stillFits |= pn.placed && WrenchFits(pn, w);
                        if (stillFits)
                            continue;
                        w.refused = false;
                    }
                    foreach (Panel pn in _panels)
                    {
                        // Only active, placed, unsolved panels accept a wrench, and each panel
                        // takes at most one.
                        if (!pn.wasActive || pn.solved || !pn.placed || !WrenchFits(pn, w))
                            continue;
                        bool taken = false;
                        foreach (Wrench other in _wrenches)
                        {
                            if (other.into == pn)
                                taken = true;
                        }
                        if (taken)
                            continue;
                        // The first insertion while worn is refused with a blurb. Because
                        // _arWarned is then set, later insertions go ahead even while worn.
                        if (_worn && !_arWarned)
                        {
                            _arWarned = true;
                            w.refused = true;
                            ShowBlurb("blurb_armode.png", 4f);
                            LoggerInstance.Msg("conduit panel: not permitted in AR mode (first time)");
                            break;
                        }
                        w.insertAt = Time.unscaledTime;
                        // Records the wrench pose in panel space so PoseWrench can blend from it
                        // during the approach.
                        w.fromPos = pn.root.InverseTransformPoint(w.root.position);
                        w.fromRot = Quaternion.Inverse(pn.root.rotation) * w.root.rotation;
                        w.into = pn;
                        pn.stop = 0;
                        pn.dial = 0f;
                        pn.stepBack = false;
                        pn.swingT = -1f;
                        w.drawn = false;
                        w.stowAt = -1f;
                        try
                        {
                            // Collisions are turned off between every collider of the wrench and
                            // every collider of the panel, inactive ones included, so the seated
                            // wrench does not push on the panel.
                            foreach (Collider wc in w.poolee.GetComponentsInChildren<Collider>(true))
                                foreach (Collider pc in pn.poolee.GetComponentsInChildren<Collider>(true))
                                    Physics.IgnoreCollision(wc, pc, true);
                        }
                        catch { }
                        PlaySfx(ResClip("tool_insert.wav"), 0.9f);
                        LoggerInstance.Msg("wrench inserted");
                        BeginSession(pn);
                        try
                        {
                            // The hand is forced off the wrench so its pose is driven only by
                            // PoseWrench. The player grabs it again to turn the dial.
                            w.grip.ForceDetach();
                        }
                        catch (Exception ex)
                        {
                            LoggerInstance.Warning("detach: " + ex.Message);
                        }
                        w.held = false;
                        break;
                    }
                }
                catch (Exception ex)
                {
                    PuzzleWarn("wrench", ex);
                }
            }

            foreach (Panel pn in _panels)
            {
                try
                {
                    bool active = false;
                    try { active = pn.poolee.gameObject.activeInHierarchy; }
                    catch { }
                    if (!active)
                    {
                        // Session and tube sounds stop once, on the frame the panel goes inactive.
                        // Clearing placed makes it look for the ground again when it returns.
                        if (pn.wasActive)
                        {
                            foreach (Wrench w in _wrenches)
                            {
                                if (w.into == pn)
                                {
                                    Unfreeze(w);
                                    w.into = null;
                                    w.twisting = false;
                                }
                            }
                            StopSession(pn);
                            StopTubeSounds(pn);
                        }
                        pn.wasActive = false;
                        pn.placed = false;
                        continue;
                    }
                    // A panel that has just become active is reset before it is placed or stepped.
                    if (!pn.wasActive)
                        ResetPanel(pn);
                    if (!pn.placed && Time.unscaledTime >= pn.placeAt)
                    {
                        try
                        {
                            PlacePanel(pn);
                        }
                        catch (Exception ex)
                        {
                            // If placement throws, the panel is pinned where it currently stands
                            // so it is not tried again every frame.
                            LoggerInstance.Warning("place: " + ex.Message);
                            pn.placed = true;
                            pn.pos = pn.poolee.transform.position;
                            pn.rot = pn.poolee.transform.rotation;
                        }
                    }
                    else if (pn.placed)
                    {
                        HoldPanel(pn);
                    }
                    AnimateMachine(pn, dt);

                    bool inDial = false;
                    foreach (Wrench w in _wrenches)
                    {
                        if (w.into == pn)
                            inDial = true;
                    }
                    SessionSounds(pn, inDial, dt);
                    // Without a seated wrench, and outside a step-back, the dial falls back to
                    // stop 0.
                    if (!inDial && !pn.stepBack)
                        pn.stop = 0;
                    AnimateDial(pn, dt);

                    // Row is -1 when no row is fed. Glow moves toward 1 for the fed row and toward
                    // 0 for the other at a rate of 1/ApproachTime per second, so a full change
                    // takes ApproachTime.
                    int row = inDial && !pn.solved && !pn.stepBack ? Row(pn.stop) : -1;
                    for (int r = 0; r < 2; r++)
                        pn.glow[r] = Mathf.MoveTowards(pn.glow[r], r == row ? 1f : 0f, dt / ApproachTime);
                    // Solved panels skip level stepping and the band check and are only redrawn.
                    if (pn.solved)
                    {
                        TubeSounds(pn, false, false, dt);
                        Draw(pn);
                        continue;
                    }

                    float was0 = pn.lvl[0];
                    float was1 = pn.lvl[1];
                    Step(pn, row, dt);
                    // Only changes larger than 1e-6 count as rising or falling, and only while a
                    // wrench is seated.
                    bool rising = inDial && (pn.lvl[0] > was0 + 1e-06f || pn.lvl[1] > was1 + 1e-06f);
                    bool falling = inDial && (pn.lvl[0] < was0 - 1e-06f || pn.lvl[1] < was1 - 1e-06f);
                    TubeSounds(pn, rising, falling, dt);

                    bool inBand = true;
                    for (int r = 0; r < 2; r++)
                        inBand &= pn.lvl[r] >= pn.bandLo[r] && pn.lvl[r] <= pn.bandHi[r];
                    // The timer grows only while both levels are inside their bands with a wrench
                    // seated, and any frame out of band clears it. At 60 fps, about six frames in
                    // a row solve the panel.
                    pn.inBandT = inBand && inDial ? pn.inBandT + dt : 0f;
                    if (pn.inBandT >= 0.1f)
                    {
                        pn.solved = true;
                        BeginStepBack(pn);
                        // The swing animation starts from the dial's current angle.
                        pn.swingFrom = pn.dial;
                        pn.swingT = 0f;
                        LoggerInstance.Msg("conduit puzzle SOLVED");
                        SetLid(pn, false);
                        EndSession(pn);
                        try
                        {
                            Play3D("lid_lower.wav", MachinePos(pn), 1f);
                        }
                        catch { }
                        PlaySfx(ResClip("conduit_solved.wav"), 0.9f);
                    }
                    Draw(pn);
                }
                catch (Exception ex)
                {
                    PuzzleWarn("panel", ex);
                }
            }

            bool anyUnsolved = false;
            bool anySolved = false;
            foreach (Panel pn in _panels)
            {
                if (pn.wasActive)
                {
                    if (pn.solved)
                        anySolved = true;
                    else
                        anyUnsolved = true;
                }
            }
            StereoHum(anyUnsolved, anySolved, dt);

            // _testInh forces the inhibitor on even when no panel is unsolved.
            bool inhibit = _testInh;
            foreach (Panel pn in _panels)
            {
                if (pn.wasActive && !pn.solved)
                    inhibit = true;
            }
            // Sounds play and the log is written only when the flag changes. Turning on also
            // resets _denyCount.
            if (inhibit != _prevInh)
            {
                if (inhibit)
                {
                    _denyCount = 0;
                    PlaySfx(ResClipOpt("block.wav"), 1f);
                }
                else
                {
                    PlaySfx(_canUse, 0.45f);
                }
                LoggerInstance.Msg("AR inhibitor " + (inhibit ? "ACTIVE" : "OFF"));
                _prevInh = inhibit;
            }
            InhibitorActive = inhibit;
        }

        static Color32 Mix(Color32 a, Color32 b, float t)
        {
            // Interpolates each channel on its own with full alpha, and the byte cast truncates.
            // Example: red 0 to 255 at t=0.25 gives 63.75, stored as 63.
            return new Color32((byte)(a.r + (b.r - a.r) * t), (byte)(a.g + (b.g - a.g) * t),
                               (byte)(a.b + (b.b - a.b) * t), 255);
        }

        void PaintRow(Panel pn, int i, int state)
        {
            // Draw uses state 1 for a level inside the band, 2 for a level above it and 0 for one
            // below. States 0 and 2 share the fill colors and differ only in the soft strips' end
            // color.
            bool inside = state == 1;
            pn.look[i] = state;
            pn.fillK[i] = Paint(pn.fillM[i], inside ? ColInside : ColCurrent);
            pn.overK[i] = Paint(pn.overM[i], inside ? ColInsideOver : ColCurrentOver);
            Color32 from = inside ? ColTarget : ColEmpty;
            Color32 to = inside ? ColInsideOver : state == 2 ? ColCurrentOver : ColCurrent;
            // The three soft strips take colors 1/4, 2/4 and 3/4 of the way from the start color
            // to the end color.
            for (int s = 0; s < 3; s++)
                pn.softK[i * 3 + s] = Paint(pn.softM[i * 3 + s], Mix(from, to, (s + 1f) / 4f));
            // Setting this to -1 makes the next GlowRow rewrite the emission amounts with the
            // newly painted base values.
            pn.glowShown[i] = -1f;
        }

        void GlowRow(Panel pn, int i)
        {
            // Material writes are skipped until the glow has moved by at least 0.001 since it was
            // last applied.
            if (Mathf.Abs(pn.glow[i] - pn.glowShown[i]) < 0.001f)
                return;
            // The shader property id is looked up once, and 0 means it has not been fetched yet.
            if (_emisAmtId == 0)
                _emisAmtId = Shader.PropertyToID("_EmisAmt");
            float glow = pn.glowShown[i] = pn.glow[i];
            // At zero glow, the value written is the painted base minus 1. Full glow multiplies
            // the base by 1 + FedGlow. Soft strips use a base of at least 1 and scale the glow by
            // (s+1)/4, so strips further along glow more.
            float gain = 1f + FedGlow * glow;
            pn.fillM[i].SetFloat(_emisAmtId, pn.fillK[i] * gain - 1f);
            pn.overM[i].SetFloat(_emisAmtId, pn.overK[i] * gain - 1f);
            for (int s = 0; s < 3; s++)
                pn.softM[i * 3 + s].SetFloat(_emisAmtId,
                    Mathf.Max(1f, pn.softK[i * 3 + s]) * (1f + FedGlow * glow * (s + 1f) / 4f) - 1f);
        }

        void Draw(Panel pn)
        {
            bool inDial = false;
            foreach (Wrench w in _wrenches)
            {
                if (w.into == pn)
                    inDial = true;
            }
            // The help object is shown only while a wrench is seated and the panel is unsolved,
            // and it is toggled only when that state changes.
            if (pn.help != null && pn.help.activeSelf != (inDial && !pn.solved))
                pn.help.SetActive(inDial && !pn.solved);
            if (pn.icon != null)
            {
                // Until solved, the icon dims for 0.13 s in every 1.355 s cycle.
                Material mat = Flat(pn.solved ? ColIconDone
                                    : Time.unscaledTime % 1.355f < 0.13f ? ColIconDim : ColIcon);
                if (pn.icon.sharedMaterial != mat)
                    pn.icon.sharedMaterial = mat;
            }
            if (pn.plug != null)
                pn.plug.transform.localRotation = Quaternion.AngleAxis(pn.dial, Vector3.forward);

            // The lamp for the fed row stays lit during step-back as well, so the reset of the
            // dial stays visible.
            int row = pn.stepBack || inDial && !pn.solved ? Row(pn.stop) : -1;
            for (int r = 0; r < 2; r++)
            {
                if (pn.lamps[r] != null && pn.lamps[r].activeSelf != (r == row))
                    pn.lamps[r].SetActive(r == row);
            }

            for (int c = 0; c < 2; c++)
            {
                float lo = pn.bandLo[c];
                float hi = pn.bandHi[c];
                float lvl = pn.lvl[c];
                // Column coordinates run from 0 at the top to 1 at the bottom. Example: lvl 0.3
                // with a band of 0.4-0.6 gives top 0.7, bandTop 0.4 and bandBottom 0.6. That makes
                // look 0, since the level is below the band, and inside 0.6.
                float top = 1f - lvl;
                float bandTop = 1f - hi;
                float bandBottom = 1f - lo;
                int look = lvl >= lo && lvl <= hi ? 1 : top < bandTop ? 2 : 0;
                if (pn.look[c] != look)
                    PaintRow(pn, c, look);
                GlowRow(pn, c);
                float inside = Mathf.Clamp(top, bandTop, bandBottom);
                // With the example values, red gets 0-0.4 and 0.6-0.7, band gets 0.4-0.6, fill
                // gets 0.7-1 and over gets 0.6-0.6, which is empty.
                SetRange(pn.red[c], 0f, Mathf.Min(top, bandTop), bandBottom, Mathf.Max(top, bandBottom));
                SetRange(pn.band[c], bandTop, inside, 0f, 0f);
                SetRange(pn.fill[c], Mathf.Max(top, bandBottom), 1f, 0f, 0f);
                SetRange(pn.over[c], Mathf.Min(top, inside), bandBottom, 0f, 0f);
                bool moving = lvl > 0.001f && lvl < 0.999f;
                // The soft strips are held inside whichever region holds the level's top: above
                // the band (0 to bandTop), inside it, or below it (bandBottom to 1).
                float softLo = top < bandTop ? 0f : top > bandBottom ? bandBottom : bandTop;
                float softHi = top < bandTop ? bandTop : top > bandBottom ? 1f : bandBottom;
                for (int s = 0; s < 3; s++)
                {
                    // The three strips are 0.012 wide and start 0.018 above the top, giving
                    // top-0.018 to top-0.006, top-0.006 to top+0.006, and top+0.006 to top+0.018.
                    // At a level of 0 or 1 they collapse to nothing.
                    float from = top - 0.018f + 0.011999999f * s;
                    float to = from + 0.011999999f;
                    SetRange(pn.soft[c * 3 + s],
                             moving ? Mathf.Clamp(from, softLo, softHi) : 0f,
                             moving ? Mathf.Clamp(to, softLo, softHi) : 0f, 0f, 0f);
                }
                // Thin 0.009-wide markers are drawn at each edge of the band.
                SetRange(pn.ringA[c], bandTop - 0.0045f, bandTop + 0.0045f, 0f, 0f);
                SetRange(pn.ringB[c], bandBottom - 0.0045f, bandBottom + 0.0045f, 0f, 0f);
            }
        }
    }
}
