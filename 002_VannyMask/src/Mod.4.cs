/*
 * Enforces the mask's locks, manages collision phasing between pallets and carried items, and
 * handles setup, asset loading and level resets. ApplyMaskLock runs ApplyPutOnLock first and then
 * recomputes the item's lock. While locked, it disables the take-off scripts and the grip
 * collider, records that collider's ID in _lockedCols and forces any hand off; unlocking
 * re-enables only colliders whose IDs were recorded. UpdateCarriedPhase runs at most every 0.1 s:
 * it gathers the colliders of worn, held and slotted items into _carried, makes each ignoring
 * pallet ignore them, and restores collisions for entries in pallet.extra that are no longer
 * carried and no longer overlap. Load reads the embedded bundle once and latches _loadFailed on
 * error, while OnInitializeMelon, OnSceneWasInitialized and CheckLevel register preferences and
 * reset state.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;
using MelonLoader;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;

namespace VannyMask
{
    public partial class Mod : MelonMod
    {
        /// <summary>
        /// Keeps the put-on behaviours switched off while the inhibitor is active and the item is
        /// live. Otherwise, if any of them was left off, it deactivates their object and turns them
        /// all back on. Returns early when the poolee is gone or the child can't be found.
        /// </summary>
        private void ApplyPutOnLock(Item it)
        {
            if (it.poolee == null || it.poolee.WasCollected)
            {
                return;
            }
            if (it.putOn == null || it.putOn.WasCollected)
            {
                // The child transform is looked up again only when the cached one is missing or
                // destroyed, and onScripts is refreshed with it so the array always belongs to the
                // current putOn.
                it.putOn = FindDeep(it.poolee.transform, "if False");
                if (it.putOn == null)
                {
                    return;
                }
                it.onScripts = it.putOn.GetComponents<Behaviour>();
            }
            // Only scripts that are still enabled are written, so repeated per-frame calls while
            // locked do no redundant assignments.
            if (InhibitorActive && Live(it))
            {
                foreach (Behaviour script in it.onScripts)
                {
                    if (script != null && script.enabled)
                    {
                        script.enabled = false;
                    }
                }
                return;
            }
            // The restore path runs only if at least one script is off, so an already-unlocked
            // item costs just this scan.
            bool anyDisabled = false;
            foreach (Behaviour script in it.onScripts)
            {
                if (script != null && !script.enabled)
                {
                    anyDisabled = true;
                }
            }
            if (!anyDisabled)
            {
                return;
            }
            // The object is deactivated before its scripts are re-enabled, so they come back on an
            // inactive object instead of resuming on a live one.
            it.putOn.gameObject.SetActive(false);
            foreach (Behaviour script in it.onScripts)
            {
                if (script != null)
                {
                    script.enabled = true;
                }
            }
        }

        /// <summary>
        /// Calls DenyPutOn once per approach when, with the inhibitor active, a hand holds a live,
        /// non-kin item within 0.25 m of the camera. putTried latches after firing and clears when
        /// any condition fails or the item is farther than PhaseLockHold. For example, holding at
        /// 0.2 m fires once and staying there fires nothing more; only moving out past
        /// PhaseLockHold and back in fires again. Between 0.25 m and PhaseLockHold the latch is
        /// kept.
        /// </summary>
        private void WatchPutOn(Item it, Transform cam)
        {
            if (!InhibitorActive || it.kin || !Live(it) || it.grip == null || it.grip.WasCollected || !it.grip.HasAttachedHands())
            {
                it.putTried = false;
                return;
            }
            float distance = Vector3.Distance(cam.position, it.poolee.transform.position);
            if (distance > PhaseLockHold)
            {
                it.putTried = false;
                return;
            }
            if (distance < 0.25f && !it.putTried)
            {
                it.putTried = true;
                DenyPutOn();
            }
        }

        /// <summary>
        /// Recomputes the item's lock on every call and applies or reverses it. The item locks when
        /// it is this player's kin mask, is worn, and either the inhibitor or the phase lock holds.
        /// It also locks when it is a worn non-kin mask under a RigManager while the inhibitor is
        /// active. Unlocking undoes only what the locked branch changed.
        /// </summary>
        private void ApplyMaskLock(Item it)
        {
            ApplyPutOnLock(it);
            // The put-on lock has already run, so it still applies when the collider or take-off
            // object is missing and this method returns.
            if (it.col == null || it.col.WasCollected || it.maskoff == null || it.maskoff.WasCollected)
            {
                return;
            }
            // Components read from col and maskoff are cached on the item after the first call and
            // reused afterwards.
            if (it.gripCol == null)
            {
                it.gripCol = it.col.GetComponent<Collider>();
            }
            if (it.grip == null)
            {
                it.grip = it.col.GetComponent<Grip>();
            }
            if (it.offScripts == null)
            {
                it.offScripts = it.maskoff.GetComponents<Behaviour>();
            }
            // Example: a kin mask that is worn, with the inhibitor off and PhaseLocked true, gives
            // mine=true, lockNow=true, lockedMine=true. A worn non-kin mask on a rig with the
            // inhibitor on gives onRig=true, lockNow=true, lockedMine=false.
            bool donorOn = Live(it) && DonorWorn(it);
            bool mine = donorOn && it.kin;
            bool onRig = donorOn && !it.kin && InhibitorActive && it.poolee.GetComponentInParent<RigManager>() != null;
            bool lockNow = (mine && (InhibitorActive || PhaseLocked)) | onRig;
            // The previous state is kept only so the log line below is written on transitions, not
            // every frame.
            bool wasLocked = it.locked;
            it.locked = lockNow;
            it.lockedMine = lockNow & mine;
            if (lockNow)
            {
                foreach (Behaviour script in it.offScripts)
                {
                    if (script != null && script.enabled)
                    {
                        script.enabled = false;
                    }
                }
                if (it.maskoff.gameObject.activeSelf)
                {
                    it.maskoff.gameObject.SetActive(false);
                }
                // The collider's ID is recorded only when this code switched it off, so the unlock
                // branch never re-enables a collider that was already off for another reason.
                if (it.gripCol != null && it.gripCol.enabled)
                {
                    it.gripCol.enabled = false;
                    _lockedCols.Add(it.gripCol.GetInstanceID());
                }
                // Any hand already holding the grip is detached, so the mask cannot stay held once
                // locked.
                if (it.grip != null && it.grip.HasAttachedHands())
                {
                    it.grip.ForceDetach();
                    LoggerInstance.Msg("mask lock: a hand was thrown off");
                }
                // Snatch tracking is cleared to -1 and null whenever the lock holds.
                it.snatchAt = -1f;
                it.snatchHand = null;
            }
            else
            {
                // Same restore pattern as the put-on scripts: the take-off object is deactivated
                // and its behaviours re-enabled only if one was found off.
                bool anyDisabled = false;
                foreach (Behaviour script in it.offScripts)
                {
                    if (script != null && !script.enabled)
                    {
                        anyDisabled = true;
                    }
                }
                if (anyDisabled)
                {
                    it.maskoff.gameObject.SetActive(false);
                    foreach (Behaviour script in it.offScripts)
                    {
                        if (script != null)
                        {
                            script.enabled = true;
                        }
                    }
                }
                // Remove succeeds only for a recorded ID, so the collider is re-enabled once per
                // lock cycle and the set doesn't keep stale entries.
                if (it.gripCol != null && _lockedCols.Remove(it.gripCol.GetInstanceID()))
                {
                    it.gripCol.enabled = true;
                    // On the player's own mask, the re-enabled collider gets its body and pallet
                    // ignores re-applied by ReignoreMask.
                    if (mine)
                    {
                        ReignoreMask(it);
                    }
                }
            }
            if (lockNow != wasLocked)
            {
                LoggerInstance.Msg(lockNow ? $"mask LOCKED (inhibitor={InhibitorActive} phasing={PhaseLocked})" : "mask unlocked");
            }
        }

        /// <summary>
        /// Rebuilds the grip collider's ignore pairs after it was re-enabled. It clears the item's
        /// ignored list and redoes the body ignores from the camera, logging but not rethrowing
        /// failures. It then makes the collider ignore every usable collider of each pallet that is
        /// currently ignoring.
        /// </summary>
        private void ReignoreMask(Item it)
        {
            try
            {
                Transform cam = Cam();
                if (cam != null)
                {
                    it.ignored.Clear();
                    IgnoreBody(it, cam);
                }
            }
            catch (Exception ex)
            {
                LoggerInstance.Warning("re-ignore: " + ex.Message);
            }
            foreach (Pallet pallet in _pallets)
            {
                if (!pallet.ignoring)
                {
                    continue;
                }
                foreach (Collider palletCol in pallet.cols)
                {
                    if (Usable(palletCol) && Usable(it.gripCol))
                    {
                        Physics.IgnoreCollision(it.gripCol, palletCol, true);
                        // Registering the collider in extra, keyed by instance ID, lets
                        // UpdateCarriedPhase restore the collision later; repeated calls overwrite
                        // instead of duplicating.
                        pallet.extra[it.gripCol.GetInstanceID()] = it.gripCol;
                    }
                }
            }
        }

        /// <summary>
        /// Clears the phase-lock time and turns InhibitorActive off just for the loop, so every
        /// item is re-evaluated as if the inhibitor were off. It then puts the inhibitor flag back
        /// as it was. A failure on one item is logged and the rest still run.
        /// </summary>
        public void ReleaseLocks()
        {
            _phaseLockUntil = 0f;
            bool inhibitor = InhibitorActive;
            InhibitorActive = false;
            foreach (Item item in _items)
            {
                try
                {
                    ApplyMaskLock(item);
                }
                catch (Exception ex)
                {
                    LoggerInstance.Warning("unlock: " + ex.Message);
                }
            }
            InhibitorActive = inhibitor;
        }

        /// <summary>
        /// True if the camera, in the pallet's local space relative to PalletCentre, is within
        /// PalletHalf plus 0.2 on every axis. It is also true if an oriented box of PalletHalf plus
        /// 0.03 around the pallet overlaps any collider whose ID is in _rigIds. For example, with
        /// PalletHalf.x = 0.5 the camera counts as touching while |local.x| &lt; 0.7. The first
        /// margin is in local units, which equal metres only at unit scale.
        /// </summary>
        private bool BodyTouches(Pallet pl, Transform cam)
        {
            Transform body = pl.poolee.transform;
            Vector3 local = body.InverseTransformPoint(cam.position) - PalletCentre;
            if (Mathf.Abs(local.x) < PalletHalf.x + 0.2f && Mathf.Abs(local.y) < PalletHalf.y + 0.2f && Mathf.Abs(local.z) < PalletHalf.z + 0.2f)
            {
                return true;
            }
            // Layer mask -1 tests every layer, and triggers are excluded from the overlap.
            foreach (Collider hit in Physics.OverlapBox(body.TransformPoint(PalletCentre), PalletHalf + new Vector3(0.03f, 0.03f, 0.03f), body.rotation, -1, QueryTriggerInteraction.Ignore))
            {
                if (hit != null && _rigIds.Contains(hit.GetInstanceID()))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Every 0.1 s of unscaled time, rebuilds the carried set and syncs each pallet's ignore
        /// pairs with it. It does nothing when no pallet exists.
        /// </summary>
        private void UpdateCarriedPhase(Transform cam)
        {
            if (_pallets.Count == 0 || Time.unscaledTime < _nextCarried)
            {
                return;
            }
            // Unscaled time keeps this ticking while the time scale is slowed or zero.
            _nextCarried = Time.unscaledTime + 0.1f;
            // _carried is rebuilt from scratch and only filled while the mask is worn, so after it
            // comes off every non-rig entry in extra becomes a candidate for restoring.
            _carried.Clear();
            if (_worn)
            {
                try
                {
                    CollectCarried(cam);
                }
                catch (Exception ex)
                {
                    LoggerInstance.Warning("carried: " + ex.Message);
                }
            }
            foreach (Pallet pallet in _pallets)
            {
                try
                {
                    // New carried colliders are ignored only by pallets that are currently
                    // ignoring; every pallet still goes through the restore pass below.
                    if (pallet.ignoring)
                    {
                        foreach (KeyValuePair<int, Collider> carried in _carried)
                        {
                            foreach (Collider palletCol in pallet.cols)
                            {
                                if (Usable(palletCol) && Usable(carried.Value))
                                {
                                    Physics.IgnoreCollision(carried.Value, palletCol, true);
                                    pallet.extra[carried.Key] = carried.Value;
                                }
                            }
                        }
                    }
                    // Keys to remove are gathered in _dropped because pallet.extra can't be
                    // modified while it is being enumerated.
                    _dropped.Clear();
                    foreach (KeyValuePair<int, Collider> entry in pallet.extra)
                    {
                        if (_carried.ContainsKey(entry.Key))
                        {
                            continue;
                        }
                        // Rig colliders keep their ignores as long as this pallet is still
                        // ignoring.
                        if (pallet.ignoring && _rigIds.Contains(entry.Key))
                        {
                            continue;
                        }
                        Collider col = entry.Value;
                        // Destroyed colliders are simply forgotten, without touching
                        // IgnoreCollision.
                        if (!Usable(col))
                        {
                            _dropped.Add(entry.Key);
                            continue;
                        }
                        bool overlapping = false;
                        // Collision is switched back on only once the collider's bounds no longer
                        // intersect any pallet collider's bounds, so it is not restored while the
                        // two still overlap.
                        foreach (Collider palletCol in pallet.cols)
                        {
                            if (Usable(palletCol) && palletCol.bounds.Intersects(col.bounds))
                            {
                                overlapping = true;
                            }
                        }
                        if (overlapping)
                        {
                            continue;
                        }
                        foreach (Collider palletCol in pallet.cols)
                        {
                            if (Usable(palletCol))
                            {
                                Physics.IgnoreCollision(col, palletCol, false);
                            }
                        }
                        _dropped.Add(entry.Key);
                    }
                    foreach (int id in _dropped)
                    {
                        pallet.extra.Remove(id);
                    }
                }
                catch (Exception ex)
                {
                    LoggerInstance.Warning("carried phase: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Fills _carried from three sources: this player's live kin items, whatever grip each hand
        /// is holding, and weapons in the rig's inventory slots, including inactive ones. Nothing
        /// is added when the camera has no RigManager parent with a physics rig.
        /// </summary>
        private void CollectCarried(Transform cam)
        {
            RigManager rig = cam.GetComponentInParent<RigManager>();
            if (rig == null || rig.physicsRig == null)
            {
                return;
            }
            foreach (Item item in _items)
            {
                if (Live(item) && item.kin)
                {
                    AddColliders(item.poolee.transform);
                }
            }
            foreach (Hand hand in new Hand[] { rig.physicsRig.leftHand, rig.physicsRig.rightHand })
            {
                HandReciever receiver = hand != null ? hand.AttachedReceiver : null;
                // TryCast gives null when the receiver isn't a Grip, so other receivers are
                // skipped.
                Grip grip = receiver != null ? receiver.TryCast<Grip>() : null;
                if (grip != null)
                {
                    AddCarried(grip.transform);
                }
            }
            foreach (InventorySlotReceiver slot in rig.GetComponentsInChildren<InventorySlotReceiver>(true))
            {
                WeaponSlot weapon = slot != null ? slot._slottedWeapon : null;
                if (weapon != null)
                {
                    AddSlotted(weapon);
                }
            }
        }

        /// <summary>
        /// Finds the held object's root, trying Poolee first, then MarrowEntity, then the host
        /// itself. Hosts that are static or have no rigidbody are skipped. So are roots that
        /// contain a RigManager, which keeps a held rig out of the set, and roots that are pallets
        /// themselves.
        /// </summary>
        private void AddCarried(Transform from)
        {
            InteractableHost host = from.GetComponentInParent<InteractableHost>();
            if (host == null || host.IsStatic || !host.HasRigidbody)
            {
                return;
            }
            Poolee poolee = from.GetComponentInParent<Poolee>();
            Il2CppSLZ.Marrow.Interaction.MarrowEntity entity = from.GetComponentInParent<Il2CppSLZ.Marrow.Interaction.MarrowEntity>();
            Transform root = poolee != null ? poolee.transform : entity != null ? entity.transform : host.transform;
            if (root.GetComponentInChildren<RigManager>(true) != null)
            {
                return;
            }
            foreach (Pallet pallet in _pallets)
            {
                if (pallet.poolee.transform == root)
                {
                    return;
                }
            }
            AddColliders(root);
        }

        /// <summary>
        /// Same filtering as AddCarried for a slotted weapon, except the root is resolved by
        /// MarrowEntity before Poolee, and the slot's own transform is used when it has no host.
        /// </summary>
        private void AddSlotted(WeaponSlot w)
        {
            InteractableHost host = w.interactableHost;
            Transform start = host != null ? host.transform : w.transform;
            Il2CppSLZ.Marrow.Interaction.MarrowEntity entity = start.GetComponentInParent<Il2CppSLZ.Marrow.Interaction.MarrowEntity>();
            Poolee poolee = start.GetComponentInParent<Poolee>();
            Transform root = entity != null ? entity.transform : poolee != null ? poolee.transform : start;
            if (root.GetComponentInChildren<RigManager>(true) != null)
            {
                return;
            }
            foreach (Pallet pallet in _pallets)
            {
                if (pallet.poolee.transform == root)
                {
                    return;
                }
            }
            AddColliders(root);
        }

        /// <summary>
        /// Adds every non-trigger collider under root, including inactive ones, keyed by instance
        /// ID so overlapping sources collapse into one entry.
        /// </summary>
        private void AddColliders(Transform root)
        {
            foreach (Collider col in root.GetComponentsInChildren<Collider>(true))
            {
                if (col != null && !col.isTrigger)
                {
                    _carried[col.GetInstanceID()] = col;
                }
            }
        }

        /// <summary>
        /// Registers all preferences in one category and keeps each entry in a field read
        /// elsewhere. Some defaults reuse the ArOnAt and FillRate values. InitItems adds its own
        /// entries to the same category.
        /// </summary>
        public override void OnInitializeMelon()
        {
            MelonPreferences_Category category = MelonPreferences.CreateCategory("VannyMask", "Vanny Mask (AR)");
            _enabled = category.CreateEntry("Enabled", true, null, "Master switch");
            _maskScale = category.CreateEntry("PutOnMaskScale", ArOnAt, null, "Size of the mask seen from inside while it goes on / comes off (1 = the game's size, big)");
            _tintHex = category.CreateEntry("TintColor", "8C1FFF", null, "AR tint colour (hex RGB)");
            _tintAmount = category.CreateEntry("TintAmount", 1f, null, "AR tint strength 0..1");
            _scanlines = category.CreateEntry("ArScanlineStrength", 0.25f, null, "Strength of the AR view's scrolling scanlines 0..1 (0 = none)");
            _arSquares = category.CreateEntry("ArSquares", true, null, "Small white / pink squares floating around you in the AR view");
            _arTears = category.CreateEntry("ArTears", true, null, "A thin glitch tear across the AR view now and then");
            _ambVol = category.CreateEntry("ArAmbienceVolume", 0.45f, null, "Volume of the AR world's ambience loop 0..1 (times SoundVolume)");
            _lineHex = category.CreateEntry("GridColor", "FF40FF", null, "Wire grid colour on props (hex RGB)");
            _holoHex = category.CreateEntry("OutlineColor", "FF4DF2", null, "Hologram outline colour on NPCs / players (hex RGB)");
            _cell = category.CreateEntry("GridCell", FillRate, null, "Wire grid cell size in metres");
            _lineWidth = category.CreateEntry("GridWidth", 0.07f, null, "Wire grid line width (fraction of a cell)");
            _staticWorld = category.CreateEntry("WireStaticWorld", false, null, "Also put the grid on every static mesh near you (heavier, off by default)");
            _range = category.CreateEntry("Range", 40f, null, "Only objects within this many metres get overlays");
            _scanInterval = category.CreateEntry("ScanInterval", 0.8f, null, "Seconds between scans for new props / NPCs");
            _maxOverlays = category.CreateEntry("MaxOverlays", 700, null, "Safety cap on the number of overlay renderers");
            _helpiOn = category.CreateEntry("HelpiWelcome", true, null, "Helpi's 'Welcome, New User' dialog the first time you put the mask on in a level");
            _helpiEvery = category.CreateEntry("HelpiEveryTime", false, null, "Testing: show Helpi every time the mask goes on");
            _helpiVol = category.CreateEntry("HelpiVolume", ArOnAt, null, "Helpi's mumble volume 0..1");
            _sfxVol = category.CreateEntry("SoundVolume", 0.8f, null, "Volume of the mask put-on / take-off sounds 0..1");
            _maxObj = category.CreateEntry("MaxObjectRadius", 6f, null, "Objects bigger than this (metres, half their bounding box diagonal) never get the AR overlays: stops giant level meshes becoming walls");
            _tintOn = category.CreateEntry("EffectTint", true, null, "Purple AR tint (turn off to diagnose)");
            _wireOn = category.CreateEntry("EffectGrid", true, null, "Wire grid on props and items (turn off to diagnose)");
            _holoOn = category.CreateEntry("EffectOutline", true, null, "Hologram outline on NPCs and players (turn off to diagnose)");
            InitItems(category);
            LoggerInstance.Msg("Vanny Mask ready: spawn the Vanny Mask (spawn menu), pick it up with the trigger and bring it to your face; ");
        }

        /// <summary>
        /// On each scene load, removes overlays and forgets the cached camera. _nextScan is set to
        /// 0 so the next scan isn't delayed, and tracked items are cleared.
        /// </summary>
        public override void OnSceneWasInitialized(int buildIndex, string sceneName)
        {
            ClearOverlays();
            _cam = null;
            _nextScan = 0f;
            ClearItems();
        }

        /// <summary>
        /// Parses exactly six hex digits after trimming spaces and a leading '#'. Null, three-digit
        /// or eight-digit input returns fallback, and alpha is always 1. Example: "8C1FFF" gives
        /// 0x8C1FFF, so r = 140/255 ≈ 0.549, g = 31/255 ≈ 0.122, b = 1.
        /// </summary>
        private static Color Hex(string s, Color fallback)
        {
            s = (s ?? "").Trim().TrimStart('#');
            int rgb;
            if (s.Length == 6 && int.TryParse(s, System.Globalization.NumberStyles.HexNumber, null, out rgb))
            {
                return new Color((rgb >> 16 & 255) / 255f, (rgb >> 8 & 255) / 255f, (rgb & 255) / 255f, 1f);
            }
            return fallback;
        }

        /// <summary>
        /// Loads the embedded bundle once. A non-null _tintSh means success and _loadFailed means a
        /// failure already happened, and neither case retries. The three shaders, their materials
        /// and the prefab are required: any missing one throws into the outer catch. The Helpi
        /// dialog and the sounds each have their own try, so a problem there only disables that
        /// feature.
        /// </summary>
        private bool Load()
        {
            if (_tintSh != null)
            {
                return true;
            }
            if (_loadFailed)
            {
                return false;
            }
            try
            {
                // GetManifestResourceStream returns null for a missing resource, and the CopyTo
                // call then throws into the outer catch, which latches the failure.
                using (System.IO.Stream stream = typeof(Mod).Assembly.GetManifestResourceStream("vannymask"))
                using (System.IO.MemoryStream buffer = new System.IO.MemoryStream())
                {
                    stream.CopyTo(buffer);
                    AssetBundle bundle = AssetBundle.LoadFromMemory(buffer.ToArray());
                    if (bundle == null)
                    {
                        throw new Exception("bundle did not load");
                    }
                    // DontUnloadUnusedAsset keeps the bundle and each loaded asset from being
                    // freed by Unity's unused-asset cleanup while references exist only on the
                    // managed side.
                    bundle.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    _tintSh = Sh(bundle, "VannyTint");
                    _wireSh = Sh(bundle, "VannyWire");
                    _holoSh = Sh(bundle, "VannyHolo");
                    _maskPrefab = bundle.LoadAsset("VannyMaskPrefab", Il2CppType.Of<GameObject>()).Cast<GameObject>();
                    _maskPrefab.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    _tintMat = Mat(_tintSh);
                    _wireMat = Mat(_wireSh);
                    _holoMat = Mat(_holoSh);
                    try
                    {
                        // If any Helpi asset is missing, Ui is reset to null in the catch; fields
                        // already assigned before the throw keep their values.
                        _helpi.Ui = Sh(bundle, "VannyUI");
                        _helpi.PanelTex = Tex(bundle, "HelpiPanelBacking");
                        _helpi.HelpiTex = Tex(bundle, "helpi_happy");
                        _helpi.WelcomeTex = Tex(bundle, "text_welcome");
                        List<AudioClip> clips = new List<AudioClip>();
                        // Clip numbers 01 to 60 are probed and missing ones are skipped, so Clips
                        // holds only the clips present, possibly none.
                        for (int i = 1; i <= 60; i++)
                        {
                            UnityEngine.Object asset = bundle.LoadAsset($"vo_helpie_vocalization_{i:00}", Il2CppType.Of<AudioClip>());
                            if (asset != null)
                            {
                                AudioClip clip = asset.Cast<AudioClip>();
                                clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
                                clips.Add(clip);
                            }
                        }
                        _helpi.Clips = clips.ToArray();
                        _helpi.Log = LoggerInstance;
                        _helpi.ContinuePressed = TriggerPressed;
                        LoggerInstance.Msg($"Helpi: {clips.Count} mumble clips");
                    }
                    catch (Exception ex)
                    {
                        _helpi.Ui = null;
                        LoggerInstance.Warning("Helpi dialog disabled: " + ex.Message);
                    }
                    try
                    {
                        List<AudioClip> onClips = new List<AudioClip>();
                        List<AudioClip> offClips = new List<AudioClip>();
                        // Put-on and take-off clips 01 to 04 are probed the same way; a missing
                        // one is left out instead of failing.
                        for (int i = 1; i <= 4; i++)
                        {
                            AudioClip on = Clip(bundle, $"sfx_AR_mask_on_{i:00}");
                            if (on != null)
                            {
                                onClips.Add(on);
                            }
                            AudioClip off = Clip(bundle, $"sfx_AR_mask_off_{i:00}");
                            if (off != null)
                            {
                                offClips.Add(off);
                            }
                        }
                        _sfxOn = onClips.ToArray();
                        _sfxOff = offClips.ToArray();
                        _flyOn = Clip(bundle, "fly_AR_mask_on");
                        _flyOff = Clip(bundle, "fly_AR_mask_off");
                        _canUse = Clip(bundle, "sfx_AR_mask_canUse");
                        LoggerInstance.Msg($"mask sounds: on x{_sfxOn.Length}, off x{_sfxOff.Length}");
                    }
                    catch (Exception ex)
                    {
                        LoggerInstance.Warning("mask sounds disabled: " + ex.Message);
                    }
                    // isSupported reports whether each shader can run on the current graphics
                    // device; it is logged only.
                    LoggerInstance.Msg($"loaded: tint={_tintSh.isSupported} wire={_wireSh.isSupported} holo={_holoSh.isSupported}");
                    return true;
                }
            }
            catch (Exception ex)
            {
                // The latch makes every later call return false at once instead of reading the
                // bundle again.
                _loadFailed = true;
                // A shader set before the missing asset would let the next call pass as loaded.
                _tintSh = null;
                LoggerInstance.Error("Vanny Mask disabled, could not load its bundle: " + ex);
                return false;
            }
        }

        /// <summary>
        /// Throws rather than returning null, so a missing shader aborts the whole load or the
        /// Helpi block.
        /// </summary>
        private static Shader Sh(AssetBundle ab, string n)
        {
            Shader shader = ab.LoadAsset(n, Il2CppType.Of<Shader>())?.Cast<Shader>();
            if (shader == null)
            {
                throw new Exception("shader missing in bundle: " + n);
            }
            shader.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return shader;
        }

        /// <summary>
        /// Returns null for a missing clip, so optional sounds never abort loading.
        /// </summary>
        private static AudioClip Clip(AssetBundle ab, string n)
        {
            UnityEngine.Object asset = ab.LoadAsset(n, Il2CppType.Of<AudioClip>());
            if (asset == null)
            {
                return null;
            }
            AudioClip clip = asset.Cast<AudioClip>();
            clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return clip;
        }

        /// <summary>
        /// Plays a clip through one shared 2D source parented to the camera. The source is created
        /// on first use and recreated if destroyed. Volume is SoundVolume × gain clamped to 0..1,
        /// so 0.8 × 1.5 = 1.2 plays at 1.0. It does nothing for a null clip or when no camera is
        /// found, and errors are logged.
        /// </summary>
        private void PlaySfx(AudioClip c, float gain = 1f)
        {
            if (c == null)
            {
                return;
            }
            try
            {
                Transform cam = Cam();
                if (cam == null)
                {
                    return;
                }
                if (_sfxSrc == null || _sfxSrc.WasCollected)
                {
                    GameObject holder = new GameObject("VannyAudio");
                    holder.transform.SetParent(cam, false);
                    _sfxSrc = holder.AddComponent<AudioSource>();
                    // A spatialBlend of 0 makes the source fully 2D, so volume doesn't depend on
                    // position.
                    _sfxSrc.spatialBlend = 0f;
                    _sfxSrc.playOnAwake = false;
                }
                _sfxSrc.PlayOneShot(c, Mathf.Clamp01(_sfxVol.Value * gain));
            }
            catch (Exception ex)
            {
                LoggerInstance.Warning("sfx: " + ex.Message);
            }
        }

        /// <summary>
        /// The integer overload of Random.Range excludes its upper bound, so any index from 0 to
        /// Length-1 can be picked; a null or empty array gives null.
        /// </summary>
        private static AudioClip Pick(AudioClip[] a)
        {
            if (a == null || a.Length == 0)
            {
                return null;
            }
            return a[UnityEngine.Random.Range(0, a.Length)];
        }

        /// <summary>
        /// Throws on a missing texture, so the Helpi try block fails as a whole.
        /// </summary>
        private static Texture2D Tex(AssetBundle ab, string n)
        {
            Texture2D texture = ab.LoadAsset(n, Il2CppType.Of<Texture2D>())?.Cast<Texture2D>();
            if (texture == null)
            {
                throw new Exception("texture missing in bundle: " + n);
            }
            texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return texture;
        }

        /// <summary>
        /// Set as the Helpi dialog's continue callback. It is true on the frame either hand's
        /// primary interaction button goes down. Errors while finding the rig, or a missing rig,
        /// give false.
        /// </summary>
        private bool TriggerPressed()
        {
            RigManager rig = null;
            try
            {
                Transform cam = Cam();
                rig = cam != null ? cam.GetComponentInParent<RigManager>() : null;
            }
            catch
            {
            }
            if (rig == null || rig.physicsRig == null)
            {
                return false;
            }
            foreach (Hand hand in new Hand[] { rig.physicsRig.leftHand, rig.physicsRig.rightHand })
            {
                BaseController controller = hand != null ? hand.Controller : null;
                if (controller != null && controller.GetPrimaryInteractionButtonDown())
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Tracks the current level's barcode ID. A null or empty ID, as while the session isn't
        /// ready, is ignored. The first ID seen is only recorded. A different ID later resets Helpi
        /// and overlay logging, and takes the mask off if worn. It then ends any transition, hides
        /// the AR visuals and stops the ambience.
        /// </summary>
        private void CheckLevel()
        {
            string level = null;
            try
            {
                level = Il2CppSLZ.Marrow.SceneStreaming.SceneStreamer.Session?.Level?.Barcode?.ID;
            }
            catch
            {
            }
            if (string.IsNullOrEmpty(level))
            {
                return;
            }
            if (_levelId == null)
            {
                _levelId = level;
                LoggerInstance.Msg("level: " + level);
                return;
            }
            if (level == _levelId)
            {
                return;
            }
            _levelId = level;
            _ovLog = 0;
            _helpiShown = false;
            _helpiAt = -1f;
            _helpi.Stop();
            if (_worn)
            {
                // The mask is taken off only when it is currently worn.
                SetWorn(false, true);
            }
            EndTransition();
            SetArVisual(false);
            StopAmbience();
            LoggerInstance.Msg("new level: " + level);
        }

        /// <summary>
        /// Creates a material for the shader and flags it like the other loaded assets, so it isn't
        /// freed by unused-asset cleanup.
        /// </summary>
        private static Material Mat(Shader s)
        {
            Material material = new Material(s);
            material.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return material;
        }
    }
}
