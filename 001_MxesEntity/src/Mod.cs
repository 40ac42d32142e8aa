/*
 * Adds a stalking entity to the mask mod's AR mode and drives it from that mod's own update. A
 * Harmony postfix on its OnUpdate hands each call to Tick, which reads the private _arOn flag by
 * reflection and times uninterrupted wear. After SpawnSeconds it spawns the entity and then runs a
 * per-frame state machine of idle, teleport transit, arrival, inhibitor setup and catch. The
 * entity, portal fragments, proximity static and scare overlay are scene objects owned by one
 * encounter and torn down by Reset. The mesh, pose clips, textures, materials and audio are
 * decoded lazily from embedded resources, kept across spawns and freed only by ReleaseResources.
 * Two optional postfixes also change the mask mod's puzzle layouts and pallet rigidbodies, and a
 * catch ends in a timed jumpscare, removal of the worn mask and a kill of the local player's
 * health only.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;

[assembly: MelonInfo(typeof(MxesEntity.Mod), "MxesEntity", "1.0.0", "welroria")]
[assembly: MelonGame]
[assembly: MelonAdditionalDependencies("VannyMask")]

namespace MxesEntity
{
    // Companion for VannyMask. After uninterrupted use of the mask's AR mode, a rabbit entity
    // appears and teleports toward the player. Approaching shows viewport static; within catch
    // distance a jumpscare plays and the local player is killed.
    //
    // VannyMask's state is read and its update methods are patched through Harmony.
    public sealed class Mod : MelonMod
    {
        /// <summary>
        /// Seconds of continuous worn time, measured on unscaled time from _wearStart, before Tick
        /// calls Spawn.
        /// </summary>
        const float SpawnSeconds = 45f;
        /// <summary>
        /// Upper bound in metres on one arrival step. The actual step is also limited to leave 0.9
        /// m to the player and to stop 0.4 m short of any wall the arrival raycast hits.
        /// </summary>
        const float TeleportDistance = 2f;
        /// <summary>
        /// Seconds the entity stands still after each arrival before the next departure. The fade
        /// of the departure portal also uses _nextTeleport minus this value as the arrival time.
        /// </summary>
        const float TeleportPause = 3f;
        /// <summary>
        /// Seconds between departure and arrival, while the entity flickers at its old spot and the
        /// departure portal shrinks.
        /// </summary>
        const float TeleportTransitSeconds = 0.35f;
        /// <summary>
        /// Longest raycast per heading when choosing the spawn spot. A heading with no hit within
        /// this range gets the full 13 m.
        /// </summary>
        const float SpawnDistance = 13f;
        /// <summary>
        /// Horizontal distance at or under which the scare starts. It is also the height below the
        /// camera at which the entity is placed, and the depth used to size the static overlay.
        /// </summary>
        const float CatchDistance = 1.5f;
        /// <summary>
        /// Mass in kilograms given to every pallet rigidbody passed through the AddPallet postfix.
        /// </summary>
        const float PalletMass = 80f;
        /// <summary>
        /// Length of the jumpscare in unscaled seconds. The 25 scare frames are spread evenly
        /// across it, and the kill happens when it runs out.
        /// </summary>
        const float ScareSeconds = 1.9333667f;
        /// <summary>
        /// Harmony instance id. UnpatchSelf in OnDeinitializeMelon removes only the patches
        /// registered under this id.
        /// </summary>
        const string PatchId = "welroria.vannymask.mxes";

        /// <summary>
        /// Harmony postfixes must be static, so they reach the running instance through this field.
        /// It is set in OnInitializeMelon before any patch is applied.
        /// </summary>
        static Mod? _instance;
        Harmony? _harmony;
        /// <summary>
        /// Reflected private bool on the mask mod that Tick reads every update to decide whether
        /// the mask is in AR use. If it is null, nothing is patched.
        /// </summary>
        FieldInfo? _arField;
        /// <summary>
        /// Mask mod instance from the most recent postfix call. Later reflection on its _items,
        /// _panels, _keepSolved and methods uses it.
        /// </summary>
        object? _maskInstance;
        /// <summary>
        /// Unscaled time of the next random scale and colour jitter; each jitter schedules the next
        /// one 0.08 to 0.25 s later.
        /// </summary>
        float _nextGlitch;
        GameObject? _entity;
        Mesh? _mesh;
        /// <summary>
        /// Scratch vertex buffer, allocated in LoadMesh to the mesh's vertex count and refilled by
        /// every AnimatePose. AnimatePose throws if a clip's vertex count differs from its length.
        /// </summary>
        Il2CppStructArray<Vector3>? _posedPositions;
        /// <summary>
        /// Three pose clips in load order. _clipIndex selects one: 0 after spawn, 2 during
        /// departure, arrival and inhibitor setup, 1 after that pose expires.
        /// </summary>
        PoseClip[]? _poseClips;
        int _clipIndex;
        /// <summary>
        /// Unscaled time the current clip started; AnimatePose measures clip playback from here.
        /// </summary>
        float _clipStart;
        /// <summary>
        /// Time after which clip 2 falls back to clip 1 in Tick. It is set 2 s after an arrival and
        /// for the full setup time during inhibitor setup.
        /// </summary>
        float _alertPoseUntil;
        /// <summary>
        /// Pose updates are limited to one per 0.08 s. Writing 0 forces a pose update on the next
        /// check.
        /// </summary>
        float _nextPose;
        Material? _material;
        Texture2D? _baseTexture;
        Texture2D? _emissiveTexture;
        Texture2D? _glowMask;
        Material? _glowMaterial;
        /// <summary>
        /// One material shared by all portal and trail lines. It is created on the first
        /// StartPortal, reused afterwards and destroyed in ReleaseResources.
        /// </summary>
        Material? _portalMaterial;
        MeshRenderer? _glowRenderer;
        Light? _glowLight;
        GameObject? _portal;
        /// <summary>
        /// Fragments spawned at the destination. StartArrivalEffect needs _portalMaterial, so they
        /// appear only after a portal has created it.
        /// </summary>
        GameObject? _arrivalPortal;
        /// <summary>
        /// Entity position at the last StartPortal; StartArrivalEffect lays its trail lines from
        /// here to the arrival point.
        /// </summary>
        Vector3 _portalFrom;
        AudioSource? _sound;
        AudioClip? _spawn, _idle, _alert, _teleportIn, _teleportOut, _scareSound;
        /// <summary>
        /// Limits the alert sound to once per spawn, the first time the entity is within 3 m
        /// horizontally.
        /// </summary>
        bool _alerted;
        MeshRenderer? _renderer;
        /// <summary>
        /// Unscaled time of the next departure. Spawn, each arrival and WarpTo set it.
        /// </summary>
        float _nextTeleport;
        /// <summary>
        /// -1 while the mask is not in AR use; otherwise the unscaled time the current
        /// uninterrupted wear began.
        /// </summary>
        float _wearStart = -1f;
        /// <summary>
        /// Every line under both portal objects, so UpdatePortal can recolour them together.
        /// DestroyPortal clears it, because the lines die with their parents.
        /// </summary>
        readonly List<LineRenderer> _portalLines = new List<LineRenderer>();
        /// <summary>
        /// -1 outside transit; otherwise the unscaled time at which the entity reappears closer to
        /// the player.
        /// </summary>
        float _arriveAt = -1f;
        /// <summary>
        /// -1 unless a departure is in progress. UpdatePortal uses its sign to choose between
        /// shrinking the departure portal and fading all lines.
        /// </summary>
        float _departStart = -1f;
        GameObject? _staticCanvas;
        RawImage? _staticNoise, _staticVeil;
        Texture2D[]? _staticFrames;
        AudioClip? _staticFarClip, _staticNearClip;
        AudioSource? _staticFarAudio, _staticNearAudio;
        /// <summary>
        /// -1 so the first frame advance lands on index 0; DestroyStatic resets it.
        /// </summary>
        int _staticFrame = -1;
        float _nextStaticFrame;
        /// <summary>
        /// Camera the static canvas is parented to. When LocalCamera returns a different one,
        /// UpdateStatic rebuilds the canvas.
        /// </summary>
        Camera? _staticCamera;
        Material? _scareMaterial;
        Texture2D[]? _scareFrames;
        /// <summary>
        /// Lets OnGUI log its first draw only once per scare; StartScare clears it.
        /// </summary>
        bool _scareGuiLogged;
        /// <summary>
        /// Objects built by StartScare: the quad first, then the canvas. The scare audio source is
        /// added to the first, and Reset destroys all of them.
        /// </summary>
        readonly List<GameObject> _scareScreens = new List<GameObject>();
        readonly List<RawImage> _scareImages = new List<RawImage>();
        AudioSource? _scareAudio;
        LineRenderer[]? _electricArms;
        /// <summary>
        /// -1 when no scare is running. While it is 0 or more, Tick does nothing but UpdateScare.
        /// </summary>
        float _scareStart = -1f;
        /// <summary>
        /// Index of the scare frame currently shown, -1 until UpdateScare picks one; OnGUI draws
        /// only when it is not negative.
        /// </summary>
        int _scareFrame = -1;
        readonly List<Canvas> _hiddenCanvases = new List<Canvas>();
        /// <summary>
        /// Horizontal distance beyond which the entity may leave the player to reactivate a solved
        /// inhibitor.
        /// </summary>
        const float LostPlayerDistance = 17f;
        /// <summary>
        /// Panels this far or farther from the entity are ignored by FindDeactivatedPanel.
        /// </summary>
        const float PanelSearchDistance = 13f;
        /// <summary>
        /// Seconds a setup lasts: the panel is reset 2 s in, and the entity warps back to the
        /// player at 4 s.
        /// </summary>
        const float InhibitorSetupSeconds = 4f;
        /// <summary>
        /// -1 when no inhibitor setup is running; otherwise the time it began.
        /// </summary>
        float _setupStart = -1f;
        /// <summary>
        /// Panel object from the mask mod's _panels collection, chosen for the running setup.
        /// </summary>
        object? _setupPanel;
        Vector3 _setupPoint;
        /// <summary>
        /// Makes the panel reset run at most once per setup, at the 2 s mark.
        /// </summary>
        bool _setupApplied;
        /// <summary>
        /// Cooldown end. After a setup finishes, no new one can start for 3 s.
        /// </summary>
        float _nextSetupAllowed;
        AudioClip? _inhibitorActivateClip;

        /// <summary>
        /// Replacement puzzle layouts. Each gives a name, low and high band values for pipes 0 and
        /// 1 (low is under high in every row) and a leak value, and AfterPickLayout writes one
        /// random row into the panel.
        /// </summary>
        static readonly (string Name, float Lo0, float Hi0, float Lo1, float Hi1, float Leak)[] PuzzleLayouts =
        {
            ("Two pipes - training", 0.28f, 0.57f, 0.35f, 0.64f, 0.07f),
            ("Two pipes - staggered", 0.12f, 0.39f, 0.58f, 0.87f, 0.09f),
            ("Two pipes - high charge", 0.63f, 0.86f, 0.55f, 0.80f, 0.11f),
            ("Two pipes - narrow", 0.29f, 0.46f, 0.53f, 0.70f, 0.12f),
            ("Two pipes - inversion", 0.68f, 0.85f, 0.17f, 0.36f, 0.12f),
            ("Two pipes - fast leak", 0.35f, 0.53f, 0.44f, 0.62f, 0.17f),
            ("Two pipes - precision", 0.70f, 0.84f, 0.47f, 0.61f, 0.15f)
        };

        /// <summary>
        /// Vertex animation for the whole mesh. Coordinates holds Frames × Vertices × 3 quantised
        /// values, and Connectors holds, per frame, 6 pairs of vertex indices for the electric
        /// wires.
        /// </summary>
        sealed class PoseClip
        {
            public int Frames, Vertices;
            public float Fps;
            public short[] Coordinates = Array.Empty<short>();
            public int[] Connectors = Array.Empty<int>();
            public Vector3 Position(int frame, int vertex)
            {
                // Flat index into Coordinates. Example with Vertices = 1000: frame 2, vertex 5
                // gives (2000 + 5) × 3 = 6015 for x, then 6016 and 6017 for y and z.
                var i = (frame * Vertices + vertex) * 3;
                // Dividing by 4096 maps the short range to about ±8 units, so a stored 2048
                // becomes 0.5.
                return new Vector3(Coordinates[i] / 4096f, Coordinates[i + 1] / 4096f, Coordinates[i + 2] / 4096f);
            }
        }

        /// <summary>
        /// The OnUpdate postfix is required. If the field or either method is missing, the error is
        /// logged and nothing is patched, so the entity never appears. The layout and pallet
        /// patches are optional.
        /// </summary>
        public override void OnInitializeMelon()
        {
            _instance = this;
            var maskType = typeof(global::VannyMask.Mod);
            _arField = AccessTools.Field(maskType, "_arOn");
            var update = AccessTools.Method(maskType, "OnUpdate");
            var after = AccessTools.Method(typeof(Mod), nameof(AfterMaskUpdate));
            if (_arField == null || update == null || after == null)
            {
                LoggerInstance.Error("Could not connect to VannyMask state; M.X.E.S. disabled.");
                return;
            }
            // The Harmony instance is created only after the required members resolve, so
            // OnDeinitializeMelon's null-conditional unpatch is a no-op when setup failed.
            _harmony = new Harmony(PatchId);
            _harmony.Patch(update, postfix: new HarmonyMethod(after));

            // If PickLayout is absent, the mask mod's own layouts stay in use and nothing is
            // logged.
            var pick = AccessTools.Method(maskType, "PickLayout");
            var pickAfter = AccessTools.Method(typeof(Mod), nameof(AfterPickLayout));
            if (pick != null && pickAfter != null)
                _harmony.Patch(pick, postfix: new HarmonyMethod(pickAfter));

            var addPallet = AccessTools.Method(maskType, "AddPallet");
            var palletAfter = AccessTools.Method(typeof(Mod), nameof(AfterPalletAdded));
            if (addPallet != null && palletAfter != null)
                _harmony.Patch(addPallet, postfix: new HarmonyMethod(palletAfter));
            else LoggerInstance.Warning("Pallet stability adjustment unavailable: VannyMask.AddPallet was not found.");

            LoggerInstance.Msg($"M.X.E.S. ready; mask-world spawn delay: {SpawnSeconds} seconds.");
        }

        /// <summary>
        /// Any scene load ends the encounter and the wear timer. Reset runs first so the entity
        /// objects that use the cached mesh and materials are gone before those assets are
        /// destroyed.
        /// </summary>
        public override void OnSceneWasInitialized(int buildIndex, string sceneName)
        {
            Reset();
            ReleaseResources();
        }

        /// <summary>
        /// Flat-screen fallback that draws the current scare frame over the whole game view,
        /// letterboxed by ScaleToFit. It runs only while a scare is active and a frame has been
        /// chosen.
        /// </summary>
        public override void OnGUI()
        {
            if (_scareStart < 0f || _scareFrames == null || _scareFrame < 0) return;
            // With an active headset camera the scare is rendered in the headset instead.
            if (Camera.allCameras.Any(cam => cam != null && cam.enabled &&
                cam.name.Contains("Headset", StringComparison.OrdinalIgnoreCase))) return;
            // Logged once per scare, because OnGUI can run several times a frame.
            if (!_scareGuiLogged)
            {
                LoggerInstance.Msg($"M.X.E.S. scare IMGUI active at {Screen.width}x{Screen.height}.");
                _scareGuiLogged = true;
            }
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), _scareFrames[_scareFrame], ScaleMode.ScaleToFit);
        }

        public override void OnDeinitializeMelon() { Reset(); ReleaseResources(); _harmony?.UnpatchSelf(); }

        /// <summary>
        /// Destroys the cached assets that outlive a single encounter and nulls their fields so the
        /// next Spawn, UpdateStatic or StartScare reloads them. Scene objects are left to Reset.
        /// </summary>
        void ReleaseResources()
        {
            if (_mesh != null) UnityEngine.Object.Destroy(_mesh);
            // The pose data and scratch buffer are managed arrays, so dropping the references is
            // enough; LoadMesh allocates a new buffer the next time the mesh loads.
            _mesh = null; _posedPositions = null; _poseClips = null;
            if (_material != null) UnityEngine.Object.Destroy(_material);
            if (_baseTexture != null) UnityEngine.Object.Destroy(_baseTexture);
            if (_emissiveTexture != null) UnityEngine.Object.Destroy(_emissiveTexture);
            if (_glowMask != null) UnityEngine.Object.Destroy(_glowMask);
            if (_glowMaterial != null) UnityEngine.Object.Destroy(_glowMaterial);
            if (_portalMaterial != null) UnityEngine.Object.Destroy(_portalMaterial);
            _material = null; _baseTexture = null; _emissiveTexture = null; _glowMask = null; _glowMaterial = null; _portalMaterial = null;
            if (_spawn != null) UnityEngine.Object.Destroy(_spawn);
            if (_idle != null) UnityEngine.Object.Destroy(_idle);
            if (_alert != null) UnityEngine.Object.Destroy(_alert);
            if (_teleportIn != null) UnityEngine.Object.Destroy(_teleportIn);
            if (_teleportOut != null) UnityEngine.Object.Destroy(_teleportOut);
            if (_scareSound != null) UnityEngine.Object.Destroy(_scareSound);
            _spawn = null; _idle = null; _alert = null; _teleportIn = null; _teleportOut = null; _scareSound = null;
            if (_scareMaterial != null) UnityEngine.Object.Destroy(_scareMaterial);
            _scareMaterial = null;
            if (_scareFrames != null) foreach (var frame in _scareFrames) UnityEngine.Object.Destroy(frame);
            _scareFrames = null;
            if (_staticFrames != null) foreach (var frame in _staticFrames) UnityEngine.Object.Destroy(frame);
            _staticFrames = null;
            if (_staticFarClip != null) UnityEngine.Object.Destroy(_staticFarClip);
            if (_staticNearClip != null) UnityEngine.Object.Destroy(_staticNearClip);
            _staticFarClip = null; _staticNearClip = null;
        }

        /// <summary>
        /// Postfix on the mask mod's OnUpdate, so Tick runs once per call of that method, after it
        /// has updated the mask's own state.
        /// </summary>
        static void AfterMaskUpdate(object __instance) => _instance?.Tick(__instance);

        /// <summary>
        /// __0 is the first argument of AddPallet. Only a Component carrying a Rigidbody is
        /// changed; angular drag is raised to at least 2 and a higher existing value is kept.
        /// </summary>
        static void AfterPalletAdded(object __0)
        {
            // Errors are caught and logged here so an exception never reaches the patched
            // AddPallet.
            try
            {
                if (!(__0 is Component comp)) return;
                var rb = comp.GetComponent<Rigidbody>();
                if (rb == null) return;
                rb.mass = PalletMass;
                rb.angularDrag = Mathf.Max(rb.angularDrag, 2f);
                _instance?.LoggerInstance.Msg($"Phaseable pallet mass set to {PalletMass} kg.");
            }
            catch (Exception e) { _instance?.LoggerInstance.Warning("Could not adjust phaseable pallet weight: " + e); }
        }

        /// <summary>
        /// __0 is taken as the panel PickLayout was called for. Its bandLo and bandHi arrays get
        /// entries 0 and 1 and its leak gets the row's value, then the returned name is replaced.
        /// </summary>
        static void AfterPickLayout(object __0, ref string __result)
        {
            // __result is assigned last, so if a field is missing or an array is shorter than 2,
            // the original name stays. Any band values written before the failure remain.
            try
            {
                // The integer overload of Random.Range excludes the upper bound, so indices 0 to 6
                // are possible.
                var layout = PuzzleLayouts[UnityEngine.Random.Range(0, PuzzleLayouts.Length)];
                var panel = __0.GetType();
                ((float[])AccessTools.Field(panel, "bandLo").GetValue(__0))[0] = layout.Lo0;
                ((float[])AccessTools.Field(panel, "bandHi").GetValue(__0))[0] = layout.Hi0;
                ((float[])AccessTools.Field(panel, "bandLo").GetValue(__0))[1] = layout.Lo1;
                ((float[])AccessTools.Field(panel, "bandHi").GetValue(__0))[1] = layout.Hi1;
                AccessTools.Field(panel, "leak").SetValue(__0, layout.Leak);
                __result = layout.Name;
            }
            catch (Exception e) { _instance?.LoggerInstance.Warning("Puzzle variation skipped: " + e.Message); }
        }

        /// <summary>
        /// Order per update: scare, wear check, spawn wait, static, arrival, transit, pose
        /// fallback, inhibitor setup, catch, alert, departure, then facing, animation, glitch and
        /// portal fade. Any exception logs, tears down the encounter and drops cached assets, and
        /// the next worn update starts the timer from zero.
        /// </summary>
        void Tick(object mask)
        {
            try
            {
                _maskInstance = mask;
                // While a scare runs, the worn flag is not read, so taking the mask off mid-scare
                // does not cancel it.
                if (_scareStart >= 0f) { UpdateScare(); return; }
                // A missing field, a null value or a non-bool value all count as not worn.
                var worn = _arField?.GetValue(mask) as bool? == true;
                if (!worn)
                {
                    // Only uninterrupted AR wear counts; taking the mask off resets the timer.
                    Reset();
                    return;
                }
                if (_wearStart < 0f) _wearStart = Time.unscaledTime;

                // Without a camera the update is skipped, but the wear timer keeps running.
                var playerCamera = LocalCamera();
                if (playerCamera == null) return;
                var cam = playerCamera.transform;
                if (_entity == null)
                {
                    if (Time.unscaledTime - _wearStart >= SpawnSeconds) Spawn(cam);
                    return;
                }

                // Height is zeroed because the entity stands 1.5 m below camera height. Example:
                // entity at (3, 0, 4) and camera at (0, 1.5, 0) gives a distance of 5.
                var toPlayer = cam.position - _entity.transform.position;
                toPlayer.y = 0f;
                var distance = toPlayer.magnitude;
                // Static is updated before any branch, so it follows distance during transit and
                // setup as well.
                UpdateStatic(playerCamera, distance);
                if (_arriveAt >= 0f && Time.unscaledTime >= _arriveAt)
                {
                    // Never advance through a wall hit by a short raycast toward the player.
                    var arrivalStep = Math.Min(TeleportDistance, Math.Max(0f, distance - 0.9f));
                    // The ray starts 1.4 m above the entity's origin. A hit at 1.0 m cuts the step
                    // to 0.6 m, and a hit closer than 0.4 m cuts it to 0.
                    if (Physics.Raycast(_entity.transform.position + Vector3.up * 1.4f,
                            toPlayer.normalized, out var arrivalWall, arrivalStep))
                        arrivalStep = Math.Max(0f, arrivalWall.distance - 0.4f);
                    // If the entity is directly under the camera, toPlayer is zero, its normalised
                    // form is zero and the entity does not move.
                    _entity.transform.position += toPlayer.normalized * arrivalStep;
                    _renderer!.enabled = true;
                    if (_glowRenderer != null) _glowRenderer.enabled = true;
                    if (_electricArms != null)
                        foreach (var arm in _electricArms) arm.enabled = true;
                    if (_teleportIn != null) _sound?.PlayOneShot(_teleportIn);
                    _arriveAt = -1f;
                    _departStart = -1f;
                    StartArrivalEffect();
                    // From this arrival time the idle branch fades the departure portal over the
                    // next 0.45 s.
                    _nextTeleport = Time.unscaledTime + TeleportPause;
                    // Clip 2 holds for 2 s after arrival, then the check below switches to clip 1.
                    _alertPoseUntil = Time.unscaledTime + 2f;
                    _nextPose = 0f;
                    // Distance is recomputed after the move so the setup and catch checks use the
                    // new position.
                    toPlayer = cam.position - _entity.transform.position;
                    toPlayer.y = 0f;
                    distance = toPlayer.magnitude;
                }
                if (_arriveAt >= 0f)
                {
                    // Flicker the entity while it is in transit.
                    var fading = ((int)((Time.unscaledTime - _departStart) * 32f) & 1) == 0;
                    _renderer!.enabled = fading; if (_glowRenderer != null) _glowRenderer.enabled = fading;
                    if (_electricArms != null)
                        foreach (var arm in _electricArms) arm.enabled = fading;
                    // Progress runs from 0 to 1 over TeleportTransitSeconds; with _departStart
                    // set, the departure portal shrinks from scale 1 to 0.2.
                    UpdatePortal((Time.unscaledTime - _departStart) / TeleportTransitSeconds);
                    if (Time.unscaledTime >= _nextPose) { AnimatePose(); _nextPose = Time.unscaledTime + 0.08f; }
                    return;
                }
                if (_clipIndex == 2 && Time.unscaledTime >= _alertPoseUntil)
                {
                    _clipIndex = 1; _clipStart = Time.unscaledTime; _nextPose = 0f;
                }
                // A running or newly started setup takes over the update and returns before the
                // catch check, so the entity cannot catch the player while it is at a panel.
                if (TickInhibitorSetup(cam, distance)) return;
                if (distance <= CatchDistance) { StartScare(playerCamera); return; }
                // 9 is 3 m squared on the flattened vector.
                if (!_alerted && toPlayer.sqrMagnitude < 9f)
                {
                    _alerted = true;
                    if (_alert != null) _sound?.PlayOneShot(_alert);
                }
                // Departure only schedules the move: the entity stays at its old spot, flickering,
                // until _arriveAt, and the portal is raised here.
                if (Time.unscaledTime >= _nextTeleport)
                {
                    if (_teleportOut != null) _sound?.PlayOneShot(_teleportOut);
                    _clipIndex = 2; _clipStart = Time.unscaledTime;
                    _departStart = Time.unscaledTime;
                    _arriveAt = Time.unscaledTime + TeleportTransitSeconds;
                    StartPortal(); _nextPose = 0f;
                    return;
                }
                // The look target uses the entity's own height, so it turns only around the
                // vertical axis.
                _entity.transform.LookAt(new Vector3(cam.position.x, _entity.transform.position.y, cam.position.z));
                if (Time.unscaledTime >= _nextPose) { AnimatePose(); _nextPose = Time.unscaledTime + 0.08f; }
                if (Time.unscaledTime >= _nextGlitch)
                {
                    _nextGlitch = Time.unscaledTime + UnityEngine.Random.Range(0.08f, 0.25f);
                    // Scale jitters between 0.97 and 1.03 around the entity's own origin.
                    _entity.transform.localScale = Vector3.one * UnityEngine.Random.Range(0.97f, 1.03f);
                    if (_material != null)
                        _material.SetColor("_EmissionColor", new Color(4f, UnityEngine.Random.Range(4f, 5f), 6f, 1f));
                    if (_electricArms != null)
                        foreach (var arm in _electricArms)
                            arm.startColor = arm.endColor = new Color(0.5f, UnityEngine.Random.Range(1.2f, 2.2f), 5f, 1f);
                    if (_glowMaterial != null)
                    {
                        var glitch = new Color(0.75f, UnityEngine.Random.Range(1.3f, 2.1f), 3f, 1f);
                        _glowMaterial.SetColor("_Color", glitch);
                        _glowMaterial.SetColor("_TintColor", glitch);
                    }
                }
                // Post-arrival fade. Example: arrival at 10.0 sets _nextTeleport to 13.0, so at
                // 10.225 progress is 0.225 / 0.45 = 0.5, and the portals are destroyed from 10.45
                // on.
                if (_portal != null && _departStart < 0f)
                {
                    UpdatePortal((Time.unscaledTime - (_nextTeleport - TeleportPause)) / 0.45f);
                    if (Time.unscaledTime >= _nextTeleport - TeleportPause + 0.45f) DestroyPortal();
                }
            }
            catch (Exception e)
            {
                // Reset clears the wear timer, so after a failure the full spawn delay starts
                // again.
                LoggerInstance.Error("M.X.E.S. update failed: " + e);
                Reset();
                ReleaseResources();
            }
        }

        /// <summary>
        /// Builds the entity, its glow overlay, light, audio and six wire renderers, loading the
        /// shared mesh, clips, textures and sounds only if not already cached. It is placed in the
        /// most open of eight horizontal headings around the camera.
        /// </summary>
        void Spawn(Transform cam)
        {
            _entity = new GameObject("M.X.E.S. (DLC Rabbit)");
            // Sample eight headings and place the entity in the freest direction found.
            var forward = cam.forward; forward.y = 0f; forward.Normalize();
            // best starts at 0 and only a strictly greater distance replaces it, so ties keep the
            // earlier heading, beginning with the camera's forward.
            float best = 0f; var chosen = forward;
            for (int i = 0; i < 8; i++)
            {
                var dir = Quaternion.Euler(0f, i * 45f, 0f) * forward;
                // A wall hit keeps 0.5 m clearance but never gives less than 0.5 m. Example: a
                // wall at 4 m allows 3.5 m.
                float allowed = Physics.Raycast(cam.position, dir, out var wall, SpawnDistance)
                    ? Math.Max(0.5f, wall.distance - 0.5f) : SpawnDistance;
                if (allowed > best) { best = allowed; chosen = dir; }
            }
            // CatchDistance doubles as the drop below camera height so the entity stands near the
            // floor.
            _entity.transform.position = cam.position + chosen * best - Vector3.up * CatchDistance;
            _entity.transform.LookAt(new Vector3(cam.position.x, _entity.transform.position.y, cam.position.z));

            var filter = _entity.AddComponent<MeshFilter>();
            if (_mesh == null) _mesh = LoadMesh();
            // Load order fixes the clip indices used by _clipIndex: 0, 1, 2.
            if (_poseClips == null) _poseClips = new[]{ LoadPoseClip("A_DLC_Rabbit_Watching03"), LoadPoseClip("A_DLC_Rabbit_Agitated05"), LoadPoseClip("A_DLC_Rabbit_Alerted02_R") };
            _clipIndex = 0; _clipStart = Time.unscaledTime;
            filter.sharedMesh = _mesh;
            var r = _entity.AddComponent<MeshRenderer>(); _renderer = r;
            // The body material is built once and reused on later spawns. If no listed shader
            // exists, the throw reaches Tick's catch and the encounter is torn down.
            if (_material == null)
            {
                var shader = Shader.Find("Universal Render Pipeline/Lit (PBR Workflow)")
                    ?? Shader.Find("Universal Render Pipeline/Lit")
                    ?? Shader.Find("Unlit/Texture")
                    ?? throw new InvalidOperationException("No compatible Unity shader found");
                _material = new Material(shader);
                _baseTexture = LoadTexture("TEX_DLC_Rabbit_BaseColor.png");
                _emissiveTexture = LoadTexture("TEX_DLC_Rabbit_01_Emissive.png");
                _material.mainTexture = _baseTexture;
                _material.SetTexture("_BaseMap", _material.mainTexture);
                _material.SetTexture("_EmissionMap", _emissiveTexture);
                _material.SetColor("_BaseColor", Color.white);
                _material.SetColor("_EmissionColor", new Color(1.6f, 2f, 2.5f, 1f));
                _material.EnableKeyword("_EMISSION");
                // Culling is turned off so back faces of the mesh render too.
                _material.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            }
            r.sharedMaterial = _material;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            if (_glowMask == null) _glowMask = LoadTexture("TEX_DLC_Rabbit_GlowMask.png");
            var additive = Shader.Find("UI/Default") ?? Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Transparent");
            if (additive != null)
            {
                // The glow material is rebuilt on every spawn, so the previous one is destroyed
                // first.
                if (_glowMaterial != null) UnityEngine.Object.Destroy(_glowMaterial);
                _glowMaterial = new Material(additive);
                // Queue 3100 is past the standard transparent start of 3000, so the glow draws
                // after the opaque body.
                _glowMaterial.renderQueue = 3100;
                _glowMaterial.mainTexture = _glowMask;
                _glowMaterial.SetTexture("_BaseMap", _glowMask);
                _glowMaterial.SetColor("_TintColor", new Color(0.9f, 1.1f, 1.3f, 1f));
                _glowMaterial.SetColor("_BaseColor", new Color(0.9f, 1.1f, 1.3f, 1f));
                _glowMaterial.SetColor("_Color", new Color(0.9f, 1.1f, 1.3f, 1f));
                _glowMaterial.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
                // Layer an exact UV overlay above the opaque material.
                var glowObject = new GameObject("M.X.E.S. emissive circuitry");
                glowObject.transform.SetParent(_entity.transform, false);
                // The 1.003 scale places the overlay just outside the body surface, so the two do
                // not share the same depth.
                glowObject.transform.localScale = Vector3.one * 1.003f;
                glowObject.AddComponent<MeshFilter>().sharedMesh = _mesh;
                _glowRenderer = glowObject.AddComponent<MeshRenderer>();
                _glowRenderer.sharedMaterial = _glowMaterial;
                _glowRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            else LoggerInstance.Warning("No transparent shader available for M.X.E.S. glow layer.");
            var lightObject = new GameObject("M.X.E.S. blue glow");
            lightObject.transform.SetParent(_entity.transform, false); lightObject.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            _glowLight = lightObject.AddComponent<Light>(); _glowLight.type = LightType.Point;
            _glowLight.color = new Color(0.27f, 0.58f, 1f); _glowLight.range = 3f; _glowLight.intensity = 0.6f;

            _sound = _entity.AddComponent<AudioSource>();
            _sound.spatialBlend = 1f; _sound.maxDistance = 20f;
            if (_spawn == null) _spawn = LoadAudio("spawn.wav");
            if (_idle == null) _idle = LoadAudio("idle.wav");
            if (_alert == null) _alert = LoadAudio("alert.wav");
            // The idle loop starts after the spawn clip's length, so the two do not overlap.
            // LoadAudio throws instead of returning null, so _spawn is set here.
            _sound.PlayOneShot(_spawn);
            _sound.clip = _idle; _sound.loop = true; _sound.PlayDelayed(_spawn.length);
            if (_teleportIn == null) _teleportIn = LoadAudio("teleport_in.wav");
            if (_teleportOut == null) _teleportOut = LoadAudio("teleport_out.wav");
            if (_scareSound == null) _scareSound = LoadAudio("scare.wav");

            _nextTeleport = Time.unscaledTime + TeleportPause;
            _arriveAt = -1f;
            // Electric connectors between vertices of the animated body.
            _electricArms = new LineRenderer[6];
            for (int i = 0; i < 6; i++)
            {
                var wireObject = new GameObject($"M.X.E.S. electric connector {i + 1}");
                wireObject.transform.SetParent(_entity.transform, false);
                var wire = wireObject.AddComponent<LineRenderer>();
                wire.useWorldSpace = false; wire.positionCount = 5; wire.widthMultiplier = 0.025f;
                // Each wire gets its own copy of the body material, so its colours and textures do
                // not change the body.
                var wireMaterial = new Material(_material);
                wireMaterial.mainTexture = Texture2D.whiteTexture;
                wireMaterial.SetTexture("_BaseMap", Texture2D.whiteTexture);
                wireMaterial.SetTexture("_EmissionMap", Texture2D.whiteTexture);
                wireMaterial.SetColor("_BaseColor", new Color(0.4f, 1f, 3f, 1f));
                wireMaterial.SetColor("_EmissionColor", new Color(3f, 5f, 8f, 1f));
                wire.sharedMaterial = wireMaterial;
                wire.startColor = wire.endColor = new Color(0.5f, 2f, 5f, 1f); wire.numCapVertices = 2;
                _electricArms[i] = wire;
            }
            // The first pose is applied right away, so the mesh never shows its bind pose for a
            // frame.
            AnimatePose();
            _nextPose = Time.unscaledTime + 0.08f;
            LoggerInstance.Msg($"M.X.E.S. appeared after {SpawnSeconds} seconds in the mask world; " +
                $"distance={best:F2}m, mesh={_mesh.bounds}, shader={_material.shader.name}, glow={_glowMaterial?.shader.name ?? "none"}.");
        }
        /// <summary>
        /// Replaces any existing portals and records the departure point. If neither shader is
        /// found, the portal object exists without fragments and StartArrivalEffect does nothing
        /// while the material is still null.
        /// </summary>
        void StartPortal()
        {
            DestroyPortal();
            if (_entity == null) return;
            _portalFrom = _entity.transform.position;
            _portal = new GameObject("M.X.E.S. departure fragments");
            _portal.transform.position = _entity.transform.position;
            _portal.transform.rotation = _entity.transform.rotation;
            var shader = Shader.Find("UI/Default") ?? Shader.Find("Unlit/Color");
            if (shader == null) return;
            _portalMaterial ??= new Material(shader);
            _portalMaterial.renderQueue = 3100;
            _portalMaterial.SetColor("_Color", new Color(0.55f, 0.9f, 1.4f, 1f));
            AddFragments(_portal, 24);
        }

        /// <summary>
        /// Adds 28 local fragments at the destination plus 10 world-space trail lines spread along
        /// the path from _portalFrom, all registered in _portalLines for recolouring.
        /// </summary>
        void StartArrivalEffect()
        {
            if (_entity == null || _portalMaterial == null) return;
            _arrivalPortal = new GameObject("M.X.E.S. arrival fragments");
            _arrivalPortal.transform.position = _entity.transform.position;
            _arrivalPortal.transform.rotation = _entity.transform.rotation;
            AddFragments(_arrivalPortal, 28);
            var delta = _entity.transform.position - _portalFrom;
            for (int i = 0; i < 10; i++)
            {
                var trailObject = new GameObject($"teleport trail fragment {i}");
                trailObject.transform.SetParent(_arrivalPortal.transform, false);
                trailObject.transform.localPosition = Vector3.zero;
                var trail = trailObject.AddComponent<LineRenderer>();
                trail.useWorldSpace = true;
                trail.positionCount = 2;
                trail.widthMultiplier = UnityEngine.Random.Range(0.012f, 0.035f);
                trail.sharedMaterial = _portalMaterial;
                trail.startColor = trail.endColor = new Color(0.45f, 0.9f, 1.5f, 0.9f);
                // Trails are spread evenly with up to half a step of jitter. Example: i = 3 with a
                // random value of 0.4 gives t = 0.32, about a third of the way.
                float t = (i + UnityEngine.Random.value * 0.5f) / 10f;
                Vector3 position = _portalFrom + delta * t + Vector3.up * UnityEngine.Random.Range(0.5f, 2.2f);
                position += _entity.transform.right * UnityEngine.Random.Range(-0.4f, 0.4f);
                trail.SetPosition(0, position);
                trail.SetPosition(1, position + new Vector3(
                    UnityEngine.Random.Range(-0.15f, 0.15f), UnityEngine.Random.Range(-0.2f, 0.2f),
                    UnityEngine.Random.Range(-0.15f, 0.15f)));
                _portalLines.Add(trail);
            }
        }

        /// <summary>
        /// Fragments use local space, so scaling the root in UpdatePortal shrinks or grows them
        /// around the root's position.
        /// </summary>
        void AddFragments(GameObject root, int count)
        {
            for (int i = 0; i < count; i++)
            {
                var lineObject = new GameObject($"digital fragment {i}");
                lineObject.transform.SetParent(root.transform, false);
                var line = lineObject.AddComponent<LineRenderer>();
                line.useWorldSpace = false; line.positionCount = 2;
                line.widthMultiplier = UnityEngine.Random.Range(0.012f, 0.055f);
                line.sharedMaterial = _portalMaterial;
                line.startColor = line.endColor = new Color(0.45f, 0.9f, 1.5f, 0.9f);
                float x = UnityEngine.Random.Range(-0.65f, 0.65f), y = UnityEngine.Random.Range(0.1f, 2.7f);
                float z = UnityEngine.Random.Range(-0.35f, 0.35f), len = UnityEngine.Random.Range(0.08f, 0.33f);
                line.SetPosition(0, new Vector3(x, y, z));
                line.SetPosition(1, new Vector3(x + UnityEngine.Random.Range(-0.06f, 0.06f), y + len, z));
                _portalLines.Add(line);
            }
        }

        /// <summary>
        /// While _departStart is set, the departure portal shrinks from 1 to 0.2 and the lines
        /// pulse at full strength. Afterwards it stays at 0.2 and the lines fade by 1 − t. Nothing
        /// is scaled if the departure portal is gone.
        /// </summary>
        void UpdatePortal(float progress)
        {
            if (_portal == null) return;
            var t = Mathf.Clamp01(progress);
            _portal.transform.localScale = Vector3.one * (_departStart >= 0f ? Mathf.Lerp(1f, 0.2f, t) : 0.2f);
            if (_arrivalPortal != null)
                _arrivalPortal.transform.localScale = Vector3.one * Mathf.Lerp(0.4f, 1.25f, t);
            foreach (var line in _portalLines)
            {
                if (line == null) continue;
                // The pulse swings between 0.3 and 1.0. Halfway through a fade (t = 0.5) it swings
                // between 0.15 and 0.5, and colour and alpha both scale with it.
                float w = (0.65f + 0.35f * Mathf.Sin(Time.unscaledTime * 38f)) * (_departStart >= 0f ? 1f : 1f - t);
                line.startColor = line.endColor = new Color(0.55f * w, 1.1f * w, 1.8f * w, w);
            }
        }

        /// <summary>
        /// Destroying the two roots also removes their child lines, which is why the list is
        /// cleared rather than walked.
        /// </summary>
        void DestroyPortal()
        {
            if (_portal != null) UnityEngine.Object.Destroy(_portal);
            if (_arrivalPortal != null) UnityEngine.Object.Destroy(_arrivalPortal);
            _portal = null; _arrivalPortal = null; _portalLines.Clear();
        }

        /// <summary>
        /// Fullscreen veil, flickering noise and two looping sounds attached to the given camera.
        /// They are built lazily, rebuilt when the camera changes and hidden when the entity is
        /// far.
        /// </summary>
        void UpdateStatic(Camera camera, float distance)
        {
            // Interference begins inside 8 m and reaches full strength at 1.5 m.
            float intensity = Mathf.Clamp01((8f - distance) / 6.5f);
            // Worked value: at 4.75 m, intensity is (8 − 4.75) / 6.5 = 0.5; at 7.95 m it is under
            // 0.01 and the overlay is hidden.
            if (intensity <= 0.01f)
            {
                if (_staticCanvas != null) _staticCanvas.SetActive(false);
                return;
            }
            if (_staticCanvas == null || _staticCamera != camera)
            {
                DestroyStatic();
                // The four noise frames are decoded once and kept across rebuilds;
                // ReleaseResources frees them.
                _staticFrames ??= Enumerable.Range(0, 4).Select(i => LoadTexture($"static_{i:00}.png")).ToArray();
                foreach (var frame in _staticFrames)
                {
                    frame.filterMode = FilterMode.Point;
                    frame.wrapMode = TextureWrapMode.Repeat;
                }
                _staticCanvas = new GameObject("M.X.E.S. proximity interference");
                // The lowest layer the camera renders, so the overlay is visible to it. With an
                // empty culling mask, First throws and Tick's catch handles it.
                _staticCanvas.layer = Enumerable.Range(0, 32).First(layer => (camera.cullingMask & (1 << layer)) != 0);
                _staticCanvas.transform.SetParent(camera.transform, false);
                _staticCanvas.transform.localPosition = new Vector3(0f, 0f, 0.75f);
                var canvas = _staticCanvas.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.WorldSpace;
                canvas.overrideSorting = true; canvas.sortingOrder = 32000;
                var rect = _staticCanvas.GetComponent<RectTransform>() ?? _staticCanvas.AddComponent<RectTransform>();
                rect.sizeDelta = new Vector2(1600f, 900f);
                // A field of view outside 30 to 150 degrees is replaced by 90.
                float viewportFov = (camera.fieldOfView is >= 30f and <= 150f) ? camera.fieldOfView : 90f;
                // Example at 90 degrees: tan 45° = 1, so the half height is 1.5. Scaled up by 15%,
                // this sets the canvas's 1600 × 900 units to world size.
                float viewportHalfHeight = CatchDistance * Mathf.Tan(viewportFov * 0.5f * Mathf.Deg2Rad);
                rect.localScale = new Vector3(viewportHalfHeight * camera.aspect * 1.15f / 1600f,
                    viewportHalfHeight * 1.15f / 900f, 1f);
                // The veil is added before the noise, so the noise draws above it in the canvas.
                _staticVeil = AddOverlayImage(_staticCanvas, "dark AR veil");
                _staticVeil.texture = Texture2D.whiteTexture;
                _staticNoise = AddOverlayImage(_staticCanvas, "animated AR static");
                _staticFarClip ??= LoadAudio("static_far.wav");
                _staticNearClip ??= LoadAudio("static_close.wav");
                // Both loops start silent; their volumes are set from intensity on every call
                // below.
                _staticFarAudio = _staticCanvas.AddComponent<AudioSource>();
                _staticFarAudio.clip = _staticFarClip; _staticFarAudio.loop = true; _staticFarAudio.spatialBlend = 0f;
                _staticFarAudio.volume = 0f; _staticFarAudio.Play();
                _staticNearAudio = _staticCanvas.AddComponent<AudioSource>();
                _staticNearAudio.clip = _staticNearClip; _staticNearAudio.loop = true; _staticNearAudio.spatialBlend = 0f;
                _staticNearAudio.volume = 0f; _staticNearAudio.Play();
                _staticCamera = camera;
                LoggerInstance.Msg($"M.X.E.S. proximity static attached to {camera.name}.");
            }
            _staticCanvas.SetActive(true);
            if (_staticFarAudio != null && !_staticFarAudio.isPlaying) _staticFarAudio.Play();
            if (_staticNearAudio != null && !_staticNearAudio.isPlaying) _staticNearAudio.Play();
            // Veil alpha rises with intensity squared and noise alpha linearly. At 0.5 the veil
            // alpha is 0.04 and the noise alpha is 0.21.
            _staticVeil!.color = new Color(0.28f, 0.27f, 0.34f, 0.16f * intensity * intensity);
            _staticNoise!.color = new Color(1f, 1f, 1f, 0.42f * intensity);
            // Far static peaks near intensity 0.91 at about 0.1 and falls to 0.099 at full
            // strength. Near static is cubic, reaching 0.054 at 0.5 and 0.43 at 1.
            if (_staticFarAudio != null) _staticFarAudio.volume = 0.22f * intensity * (1f - 0.55f * intensity);
            if (_staticNearAudio != null) _staticNearAudio.volume = 0.43f * intensity * intensity * intensity;
            // A new frame every 0.09 s, cycling 0 to 3. The random UV offset works with the Repeat
            // wrap mode to shift the noise pattern each time.
            if (Time.unscaledTime >= _nextStaticFrame)
            {
                _staticFrame = (_staticFrame + 1) % _staticFrames.Length;
                _staticNoise.texture = _staticFrames[_staticFrame];
                _staticNoise.uvRect = new Rect(UnityEngine.Random.value, UnityEngine.Random.value, 1f, 1f);
                _nextStaticFrame = Time.unscaledTime + 0.09f;
            }
        }

        /// <summary>
        /// Creates a RawImage that stretches over its whole parent on the parent's layer and does
        /// not catch UI raycasts.
        /// </summary>
        static RawImage AddOverlayImage(GameObject parent, string name)
        {
            var overlay = new GameObject(name) { layer = parent.layer };
            overlay.transform.SetParent(parent.transform, false);
            var image = overlay.AddComponent<RawImage>();
            image.rectTransform.anchorMin = Vector2.zero; image.rectTransform.anchorMax = Vector2.one;
            image.rectTransform.offsetMin = Vector2.zero; image.rectTransform.offsetMax = Vector2.zero;
            image.raycastTarget = false;
            return image;
        }

        /// <summary>
        /// Destroying the canvas also removes its images and audio sources, so their fields are
        /// only nulled. Static textures and clips stay cached.
        /// </summary>
        void DestroyStatic()
        {
            if (_staticCanvas != null) UnityEngine.Object.Destroy(_staticCanvas);
            _staticCanvas = null; _staticNoise = null; _staticVeil = null; _staticCamera = null; _staticFrame = -1;
            _staticFarAudio = null; _staticNearAudio = null;
        }

        /// <summary>
        /// Clears the static and builds an opaque quad and a world-space frame canvas in front of
        /// the headset camera. It then plays the scare sound, silences the entity and shows the
        /// first frame at once.
        /// </summary>
        void StartScare(Camera camera)
        {
            DestroyStatic();
            // The 25 scare frames are decoded on the first scare and reused afterwards.
            _scareFrames ??= Enumerable.Range(0, 25).Select(i => LoadTexture($"scare_{i:00}.jpg")).ToArray();
            var shader = Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Unlit/Texture")
                ?? throw new InvalidOperationException("No unlit shader for M.X.E.S. scare");
            _scareMaterial ??= new Material(shader);
            // Queue 5000, ZTest Always and no depth write make the quad draw over everything
            // regardless of depth.
            _scareMaterial.renderQueue = 5000;
            _scareMaterial.SetColor("_BaseColor", Color.white);
            _scareMaterial.SetColor("_Color", Color.white);
            _scareMaterial.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
            _scareMaterial.SetInt("_ZWrite", 0);
            _scareMaterial.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            _scareScreens.Clear();
            _scareImages.Clear();
            var localCamera = LocalCamera() ?? camera;
            {
                // A disabled or missing camera throws here; Tick's catch then tears the encounter
                // down instead of showing a partial scare.
                if (localCamera == null || !localCamera.enabled) throw new InvalidOperationException("No local headset camera for M.X.E.S. scare");
                var cameraMask = localCamera.cullingMask;
                if (cameraMask == 0) throw new InvalidOperationException("Local headset camera has no visible layers");
                // A square, opaque quad parented to the headset camera is rendered into both eyes.
                var screen = GameObject.CreatePrimitive(PrimitiveType.Quad);
                screen.name = "M.X.E.S. jumpscare screen";
                // The lowest layer in the camera's culling mask, so the screen is visible to that
                // camera.
                screen.layer = Enumerable.Range(0, 32).First(layer => (cameraMask & (1 << layer)) != 0);
                // The primitive's collider is removed so the screen cannot collide with anything
                // around the head.
                var collider = screen.GetComponent<Collider>(); if (collider != null) UnityEngine.Object.Destroy(collider);
                screen.transform.SetParent(localCamera.transform, false);
                // At least 0.85 m away and always past the near clip plane, so the quad is not
                // clipped.
                float screenDistance = Math.Max(0.85f, localCamera.nearClipPlane + 0.1f);
                screen.transform.localPosition = new Vector3(0f, 0f, screenDistance);
                screen.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
                float fov = (localCamera.fieldOfView is >= 30f and <= 150f) ? localCamera.fieldOfView : 90f;
                // Example at 0.85 m and 90 degrees: 2 × 0.85 × 1 × 1.2 = 2.04 m per side, wider
                // than the view at that depth.
                float squareHalf = 2f * screenDistance * Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad) * 1.2f;
                screen.transform.localScale = new Vector3(squareHalf, squareHalf, 1f);
                screen.GetComponent<MeshRenderer>().sharedMaterial = _scareMaterial;
                _scareScreens.Add(screen);
                // A world-space canvas parented to the headset camera, just in front of the quad.
                var canvasObject = new GameObject("M.X.E.S. VR jumpscare canvas");
                canvasObject.layer = screen.layer;
                canvasObject.transform.SetParent(localCamera.transform, false);
                // 2 cm nearer than the quad, so the frame canvas draws in front of it.
                canvasObject.transform.localPosition = new Vector3(0f, 0f, screenDistance - 0.02f);
                canvasObject.transform.localRotation = Quaternion.identity;
                var canvas = canvasObject.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.WorldSpace;
                canvas.overrideSorting = true; canvas.sortingOrder = 32767;
                var rect = canvasObject.GetComponent<RectTransform>() ?? canvasObject.AddComponent<RectTransform>();
                rect.sizeDelta = new Vector2(640f, 640f);
                // The 640 × 640 canvas units are scaled to the same world size as the quad.
                rect.localScale = new Vector3(squareHalf / 640f, squareHalf / 640f, 1f);
                var imageObject = new GameObject("animated jumpscare frames") { layer = screen.layer };
                imageObject.transform.SetParent(canvasObject.transform, false);
                var image = imageObject.AddComponent<RawImage>();
                image.rectTransform.anchorMin = Vector2.zero; image.rectTransform.anchorMax = Vector2.one;
                image.rectTransform.offsetMin = Vector2.zero; image.rectTransform.offsetMax = Vector2.zero;
                image.raycastTarget = false; _scareImages.Add(image);
                _scareScreens.Add(canvasObject);
                LoggerInstance.Msg($"M.X.E.S. scare target: {localCamera.name}, stereo={localCamera.stereoEnabled}, eye={localCamera.stereoTargetEye}, fov={localCamera.fieldOfView:F1}, square={squareHalf:F2}m, layer={screen.layer}.");
            }
            if (_scareScreens.Count == 0) throw new InvalidOperationException("No active camera for M.X.E.S. scare");
            // The source sits on the quad, so Reset's destruction of the scare screens also
            // removes it.
            _scareAudio = _scareScreens[0].AddComponent<AudioSource>();
            _scareAudio.spatialBlend = 0f;
            if (_scareSound != null) _scareAudio.PlayOneShot(_scareSound);
            _sound?.Stop();
            // Running UpdateScare now shows frame 0 on this update, without waiting for the next
            // one.
            _scareStart = Time.unscaledTime; _scareFrame = -1; _scareGuiLogged = false; UpdateScare();
            LoggerInstance.Msg($"M.X.E.S. caught the player; displaying RUIN scare on {_scareScreens.Count} camera(s), shader={_scareMaterial.shader.name}, supported={_scareMaterial.shader.isSupported}.");
        }

        /// <summary>
        /// Advances the scare frames and, once time runs out, drops the local mask, resets the
        /// encounter and then applies kill damage.
        /// </summary>
        void UpdateScare()
        {
            float elapsed = Time.unscaledTime - _scareStart;
            if (elapsed >= ScareSeconds)
            {
                // Camera and health are found before Reset, and the mask is removed while
                // _maskInstance is still set.
                var playerCamera = LocalCamera();
                var health = playerCamera != null ? LocalHealth(playerCamera) : null;
                if (playerCamera != null) RemoveLocalMask(playerCamera);
                Reset();
                // Only the local player's health is affected.
                if (health == null) LoggerInstance.Error("M.X.E.S. scare ended, but local Player_Health was not found; no remote player was harmed.");
                else health.ApplyKillDamage();
                return;
            }
            // The frame index is proportional to elapsed time. Example: at 1.0 s of 1.93 s with 25
            // frames, 12.93 truncates to 12; the clamp keeps the index in range.
            int frame = Math.Clamp((int)(elapsed / ScareSeconds * _scareFrames.Length), 0, _scareFrames.Length - 1);
            // Textures are assigned only when the frame changes, not on every update.
            if (frame == _scareFrame) return;
            _scareFrame = frame;
            _scareMaterial.mainTexture = _scareFrames[frame];
            _scareMaterial.SetTexture("_BaseMap", _scareFrames[frame]);
            _scareMaterial.SetTexture("_MainTex", _scareFrames[frame]);
            foreach (var image in _scareImages)
                if (image != null) image.texture = _scareFrames[frame];
        }

        // Prefer the rig's health; otherwise accept a single Player_Health in the scene.
        static Player_Health? LocalHealth(Camera camera)
        {
            // Uses the health of the rig above the camera; a failed TryCast gives null.
            var rig = camera.GetComponentInParent<RigManager>();
            if (rig != null && rig.health != null) return rig.health.TryCast<Player_Health>();
            var health = UnityEngine.Object.FindObjectsOfType<Player_Health>();
            // With zero or several Player_Health objects the result is null, and UpdateScare logs
            // an error instead of harming anyone.
            return health.Length == 1 ? health[0] : null;
        }

        static Camera? LocalCamera()
        {
            // Prefer an enabled headset camera over other cameras.
            var main = Camera.main;
            // Camera.main is taken only when it is enabled and its name contains "Headset".
            // Otherwise other cameras are searched, and Camera.main, which may be null, is the
            // last fallback.
            if (main != null && main.enabled && main.name.Contains("Headset", StringComparison.OrdinalIgnoreCase)) return main;
            return Camera.allCameras.FirstOrDefault(cam => cam != null && cam.enabled &&
                cam.name.Contains("Headset", StringComparison.OrdinalIgnoreCase)) ?? main;
        }

        /// <summary>
        /// Finds the first _items entry flagged wornByThis whose WornByMe check also passes for
        /// this camera, then restores its visible parts and clears its state.
        /// </summary>
        void RemoveLocalMask(Camera camera)
        {
            if (_maskInstance == null) return;
            try
            {
                // Drop only the mask this player is wearing, then clear the worn state.
                var maskType = _maskInstance.GetType();
                // Without an _items collection the method returns before SetWorn is called.
                var items = AccessTools.Field(maskType, "_items")?.GetValue(_maskInstance) as System.Collections.IEnumerable;
                if (items == null) return;
                foreach (var entry in items)
                {
                    if (entry == null) continue;
                    var entryType = entry.GetType();
                    var wornByThis = AccessTools.Field(entryType, "wornByThis")?.GetValue(entry);
                    if (wornByThis is not true) continue;
                    var worn = AccessTools.Method(maskType, "WornByMe")
                        ?.Invoke(_maskInstance, new object[] { entry, camera.transform });
                    if (worn is not true) continue;

                    if (AccessTools.Field(entryType, "maskoff")?.GetValue(entry) is Transform viewmodel) viewmodel.gameObject.SetActive(true);
                    if (AccessTools.Field(entryType, "poolee")?.GetValue(entry) is Component poolee)
                    {
                        var t = poolee.transform;
                        t.SetParent(null, true);
                        // The mask is dropped at 0.45 m right, 0.35 m forward and 0.28 m below the
                        // head.
                        t.position = camera.transform.position + camera.transform.right * 0.45f + camera.transform.forward * 0.35f - camera.transform.up * 0.28f;
                        // The rigidbody is made non-kinematic so the dropped mask falls under
                        // physics.
                        if (AccessTools.Field(entryType, "rb")?.GetValue(entry) is Rigidbody rb) rb.isKinematic = false;
                    }
                    if (AccessTools.Field(entryType, "mr")?.GetValue(entry) is Renderer renderer) renderer.enabled = true;
                    // The wear flags and timestamp are cleared so the entry is no longer treated
                    // as worn.
                    AccessTools.Field(entryType, "wornByThis")?.SetValue(entry, false);
                    AccessTools.Field(entryType, "lockedMine")?.SetValue(entry, false);
                    AccessTools.Field(entryType, "since")?.SetValue(entry, -1f);
                    LoggerInstance.Msg("M.X.E.S. removed the local player's mask after the jumpscare.");
                    break;
                }
                // Runs after the loop whether or not an entry matched. The argument values are
                // passed as they are.
                AccessTools.Method(maskType, "SetWorn")?.Invoke(_maskInstance, new object[] { false, true });
            }
            catch (Exception e) { LoggerInstance.Warning("Could not finish local mask removal: " + e); }
        }

        /// <summary>
        /// Reads a resource embedded under the MxesEntity.Resources prefix fully into memory; a
        /// missing name throws FileNotFoundException.
        /// </summary>
        static byte[] Resource(string name)
        {
            using var stream = typeof(Mod).Assembly.GetManifestResourceStream("MxesEntity.Resources." + name)
                ?? throw new FileNotFoundException("Embedded M.X.E.S. resource missing", name);
            using var ms = new MemoryStream(); stream.CopyTo(ms); return ms.ToArray();
        }

        /// <summary>
        /// Layout: vertex count and index count as Int32, then vc positions of three floats, vc
        /// normals, vc UVs of two floats and tc Int32 triangle indices. Example: vc = 1000 and tc =
        /// 3000 need 8 + 12000 + 12000 + 8000 + 12000 bytes.
        /// </summary>
        Mesh LoadMesh()
        {
            using var reader = new BinaryReader(new MemoryStream(Resource("rabbit.mesh")));
            int vc = reader.ReadInt32(), tc = reader.ReadInt32();
            var vertices = new Il2CppStructArray<Vector3>(vc);
            var normals = new Il2CppStructArray<Vector3>(vc);
            var uvs = new Il2CppStructArray<Vector2>(vc);
            var triangles = new Il2CppStructArray<int>(tc);
            for (int i = 0; i < vc; i++) vertices[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            // Sized to the mesh's vertex count, so every pose clip must have the same vertex
            // count.
            _posedPositions = new Il2CppStructArray<Vector3>(vc);
            for (int i = 0; i < vc; i++) normals[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            for (int i = 0; i < vc; i++) uvs[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
            for (int i = 0; i < tc; i++) triangles[i] = reader.ReadInt32();

            var mesh = new Mesh();
            mesh.name = "M.X.E.S. LOD0";
            // 32-bit indices allow more than 65535 vertices.
            mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.vertices = vertices; mesh.normals = normals; mesh.uv = uvs; mesh.triangles = triangles;
            // Marked dynamic because AnimatePose replaces the vertex array about every 0.08 s.
            mesh.MarkDynamic();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// The pose file holds frames, vertices and fps, then frames × vertices × 3 Int16
        /// coordinates. The connector file must repeat the frame count and 6, then hold frames × 6
        /// × 2 Int32 indices, each checked to be under vertices.
        /// </summary>
        static PoseClip LoadPoseClip(string name)
        {
            using var reader = new BinaryReader(new MemoryStream(Resource(name + ".poses")));
            int frames = reader.ReadInt32(), vertices = reader.ReadInt32();
            float fps = reader.ReadSingle();
            // At least 2 frames are needed because AnimatePose interpolates between a frame and
            // the next.
            if (frames < 2 || vertices < 1 || fps <= 0f) throw new InvalidDataException("Bad rabbit pose clip: " + name);
            var coordinates = new short[frames * vertices * 3];
            var raw = reader.ReadBytes(coordinates.Length * 2);
            // A short read means the file is truncated and throws instead of leaving zeros.
            if (raw.Length != coordinates.Length * 2) throw new EndOfStreamException(name);
            // BlockCopy copies the bytes in machine byte order into the shorts.
            Buffer.BlockCopy(raw, 0, coordinates, 0, raw.Length);
            using var connectorReader = new BinaryReader(new MemoryStream(Resource(name + ".connectors")));
            if (connectorReader.ReadInt32() != frames || connectorReader.ReadInt32() != 6)
                throw new InvalidDataException("Bad rabbit connector clip: " + name);
            var connectors = new int[frames * 6 * 2];
            for (int i = 0; i < connectors.Length; i++)
            {
                connectors[i] = connectorReader.ReadInt32();
                if (connectors[i] < 0 || connectors[i] >= vertices) throw new InvalidDataException("Bad rabbit connector index");
            }
            return new PoseClip { Frames = frames, Vertices = vertices, Fps = fps, Coordinates = coordinates, Connectors = connectors };
        }

        /// <summary>
        /// Interpolates the current clip between two frames into the scratch buffer, pushes it to
        /// the mesh and routes each wire between its two connector vertices of the earlier frame.
        /// </summary>
        void AnimatePose()
        {
            if (_mesh == null || _posedPositions == null || _poseClips == null) return;
            var clip = _poseClips[_clipIndex];
            if (_posedPositions.Length != clip.Vertices)
                throw new InvalidDataException("Rabbit pose vertex count mismatch");
            // The cursor wraps over Frames − 1. Example: 30 frames at 30 fps, 1.5 s in: 45 wraps
            // to 16, so frames 16 and 17 blend with weight 0.
            float frameCursor = Mathf.Repeat((Time.unscaledTime - _clipStart) * clip.Fps, clip.Frames - 1);
            // The Min keeps frameB in range; after wrapping, frameA is at most Frames − 2.
            int frameA = (int)frameCursor, frameB = Math.Min(frameA + 1, clip.Frames - 1);
            float blend = frameCursor - frameA;
            for (int i = 0; i < clip.Vertices; i++)
                _posedPositions[i] = Vector3.Lerp(clip.Position(frameA, i), clip.Position(frameB, i), blend);
            _mesh.vertices = _posedPositions;
            // Normals and bounds are recomputed after each vertex change, so lighting and culling
            // follow the pose.
            _mesh.RecalculateNormals();
            _mesh.RecalculateBounds();
            if (_electricArms == null) return;
            for (int i = 0; i < 6; i++)
            {
                var line = _electricArms[i];
                // Each frame holds 6 pairs, so wire i of frame f starts at (f × 6 + i) × 2.
                // Example: frame 3, wire 2 gives 40.
                int off = (frameA * 6 + i) * 2;
                var a = _posedPositions[clip.Connectors[off]];
                var b = _posedPositions[clip.Connectors[off + 1]];
                for (int step = 0; step < 5; step++)
                {
                    var point = Vector3.Lerp(a, b, step / 4f);
                    // Points 1 and 3 are lifted 4 cm, so each wire zigzags instead of running
                    // straight.
                    if (step == 1 || step == 3) point.y += 0.04f;
                    line.SetPosition(step, point);
                }
            }
        }

        /// <summary>
        /// Copies the bytes one at a time into an Il2Cpp array for ImageConversion. The 2 × 2
        /// texture is resized to the decoded image, and a failed decode throws.
        /// </summary>
        static Texture2D LoadTexture(string name)
        {
            var bytes = Resource(name);
            var data = new Il2CppStructArray<byte>(bytes.Length);
            for (int i = 0; i < bytes.Length; i++) data[i] = bytes[i];
            var texture = new Texture2D(2, 2); if (!ImageConversion.LoadImage(texture, data)) throw new InvalidDataException("Could not decode texture: " + name);
            texture.name = name; return texture;
        }

        // Minimal PCM16 WAV reader.
        static AudioClip LoadAudio(string name)
        {
            // Walks the RIFF chunks and takes the format from "fmt " and the samples from "data".
            // Any other chunk is skipped by its size plus one pad byte when the size is odd, so a
            // chunk of size 7 is followed by the next at +8.
            using var r = new BinaryReader(new MemoryStream(Resource(name)));
            if (new string(r.ReadChars(4)) != "RIFF") throw new InvalidDataException(name);
            r.ReadUInt32(); if (new string(r.ReadChars(4)) != "WAVE") throw new InvalidDataException(name);
            int channels = 0, rate = 0; byte[]? pcm = null;
            while (r.BaseStream.Position + 8 <= r.BaseStream.Length)
            {
                var id = new string(r.ReadChars(4)); int size = r.ReadInt32(); long next = r.BaseStream.Position;
                // After the format tag come channels, sample rate, byte rate and block align, then
                // bits per sample. Only format 1 at 16 bits is accepted.
                if (id == "fmt ") { if (r.ReadUInt16() != 1) throw new InvalidDataException("Expected PCM WAV: " + name); channels = r.ReadUInt16(); rate = r.ReadInt32(); r.ReadInt32(); r.ReadUInt16(); if (r.ReadUInt16() != 16) throw new InvalidDataException("Expected 16-bit WAV: " + name); }
                else if (id == "data") pcm = r.ReadBytes(size);
                r.BaseStream.Position = next + size + (size & 1);
            }
            if (pcm == null || channels == 0 || rate == 0) throw new InvalidDataException(name);
            // Little-endian Int16 samples are scaled by 1/32768 into −1 to just under 1 and stay
            // interleaved. Example: 176400 stereo bytes give 88200 samples, or 44100 frames.
            var samples = new Il2CppStructArray<float>(pcm.Length / 2);
            for (int i = 0; i < samples.Length; i++) samples[i] = BitConverter.ToInt16(pcm, i * 2) / 32768f;
            // The clip length counts frames per channel, so samples are divided by channels.
            var clip = AudioClip.Create(name, samples.Length / channels, channels, rate, false);
            clip.SetData(samples, 0); return clip;
        }

        /// <summary>
        /// Ends the current encounter: all timers go back to their idle values, the scare screens,
        /// static, portals and entity hierarchy are destroyed and cached assets are kept. Tick's
        /// worn check calls this on every update while the mask is off.
        /// </summary>
        void Reset()
        {
            ResetInhibitorFeature();
            _wearStart = -1f;
            _scareStart = -1f;
            _arriveAt = -1f;
            _departStart = -1f;
            foreach (var screen in _scareScreens)
                if (screen != null) UnityEngine.Object.Destroy(screen);
            _scareScreens.Clear(); _scareImages.Clear();
            DestroyStatic();
            DestroyPortal();
            _scareAudio = null; _staticFarAudio = null; _staticNearAudio = null;
            foreach (var canvas in _hiddenCanvases)
                if (canvas != null) canvas.enabled = true;
            _hiddenCanvases.Clear();
            if (_electricArms != null)
                foreach (var arm in _electricArms)
                    if (arm != null && arm.sharedMaterial != null)
                        UnityEngine.Object.Destroy(arm.sharedMaterial);
            _electricArms = null;
            if (_entity != null) UnityEngine.Object.Destroy(_entity);
            _entity = null; _renderer = null; _glowRenderer = null; _glowLight = null; _sound = null; _alerted = false;
        }

        /// <summary>
        /// Returns true while a setup controls the entity. It starts one when the player is beyond
        /// 17 m, the cooldown has passed and no inhibitor is active: the entity warps beside the
        /// nearest solved panel, resets it at 2 s and warps back at 4 s.
        /// </summary>
        bool TickInhibitorSetup(Transform playerCamera, float distance)
        {
            if (_entity == null || _maskInstance == null) return false;
            if (_setupStart >= 0f)
            {
                float elapsed = Time.unscaledTime - _setupStart;
                // Keep the entity facing the panel it is setting up.
                if (_setupPoint != _entity.transform.position)
                    _entity.transform.LookAt(new Vector3(_setupPoint.x, _entity.transform.position.y, _setupPoint.z));
                if (Time.unscaledTime >= _nextPose) { AnimatePose(); _nextPose = Time.unscaledTime + 0.08f; }
                if (_portal != null)
                {
                    // WarpTo created the portal when the setup began, so the fade is timed from
                    // the setup start.
                    UpdatePortal(elapsed / 0.45f);
                    if (elapsed >= 0.45f) DestroyPortal();
                }
                if (!_setupApplied && elapsed >= 2f)
                {
                    _setupApplied = true;
                    // The activation sound plays only if the panel reset succeeded.
                    if (_setupPanel != null && ActivateExistingPanel(_setupPanel))
                    {
                        _inhibitorActivateClip ??= LoadAudio("inhibitor_activate.wav");
                        if (_inhibitorActivateClip != null) _sound?.PlayOneShot(_inhibitorActivateClip);
                    }
                }
                if (elapsed >= InhibitorSetupSeconds)
                {
                    _setupStart = -1f; _setupPanel = null;
                    ReturnToPlayer(playerCamera);
                    // A 3 s cooldown stops a new setup right after the entity returns, even if the
                    // player is still far away.
                    _nextSetupAllowed = Time.unscaledTime + 3f;
                    LoggerInstance.Msg("M.X.E.S. finished activating the inhibitor and returned to the player.");
                }
                return true;
            }
            // Only intercede when the player is far away and no inhibitor is active.
            if (distance <= LostPlayerDistance || Time.unscaledTime < _nextSetupAllowed || global::VannyMask.Mod.InhibitorActive)
                return false;
            // Only a panel with both a panel object and an active poolee starts a setup; otherwise
            // the normal chase continues.
            FindDeactivatedPanel(out _setupPanel, out var panel, out _setupPoint);
            if (_setupPanel == null || panel == null) return false;
            // The entity lands 1.6 m from the panel on the side it came from. If it already stands
            // on the panel, the direction opposite the camera's forward is used.
            var away = (_entity.transform.position - _setupPoint).normalized; away.y = 0f;
            if (away.sqrMagnitude < 0.01f) away = -playerCamera.forward; away.Normalize();
            WarpTo(_setupPoint + away * 1.6f);
            _setupStart = Time.unscaledTime; _setupApplied = false;
            // Clip 2 is held for the whole setup, so Tick's fallback to clip 1 does not happen
            // until it ends.
            _clipIndex = 2; _clipStart = Time.unscaledTime; _alertPoseUntil = Time.unscaledTime + InhibitorSetupSeconds;
            _nextPose = 0f;
            LoggerInstance.Msg("M.X.E.S. lost the player and began reactivating a solved inhibitor.");
            return true;
        }

        /// <summary>
        /// Picks the solved, once-active panel with an active poolee that is nearest the entity and
        /// strictly closer than 13 m. With no match, the outputs stay null and zero.
        /// </summary>
        void FindDeactivatedPanel(out object? chosen, out Component? chosenPoolee, out Vector3 position)
        {
            chosen = null; chosenPoolee = null; position = Vector3.zero;
            if (_maskInstance == null || _entity == null) return;
            var panels = AccessTools.Field(_maskInstance.GetType(), "_panels")?.GetValue(_maskInstance) as System.Collections.IEnumerable;
            if (panels == null) return;
            float nearest = PanelSearchDistance;
            foreach (var panel in panels)
            {
                if (panel == null) continue;
                var type = panel.GetType();
                // Only consider solved panels that had been active.
                if (AccessTools.Field(type, "solved")?.GetValue(panel) is not true) continue;
                if (AccessTools.Field(type, "wasActive")?.GetValue(panel) is not true) continue;
                var poolee = AccessTools.Field(type, "poolee")?.GetValue(panel) as Component;
                if (poolee == null || !poolee.gameObject.activeInHierarchy) continue;
                var point = poolee.transform.position;
                float d = Vector3.Distance(_entity.transform.position, point);
                // Ties keep the earlier panel, because only a strictly smaller distance replaces
                // the current choice.
                if (d >= nearest) continue;
                nearest = d; chosen = panel; chosenPoolee = poolee; position = point;
            }
        }

        /// <summary>
        /// Removes the panel from the mask mod's _keepSolved set by poolee instance id, calls
        /// ResetPanel and checks that it is no longer solved before marking an inhibitor active.
        /// Any failure is logged and returns false.
        /// </summary>
        bool ActivateExistingPanel(object panel)
        {
            if (_maskInstance == null) return false;
            try
            {
                var poolee = AccessTools.Field(panel.GetType(), "poolee")?.GetValue(panel) as Component;
                if (poolee == null || !poolee.gameObject.activeInHierarchy) return false;
                (AccessTools.Field(_maskInstance.GetType(), "_keepSolved")?.GetValue(_maskInstance)
                    as System.Collections.Generic.HashSet<int>)?.Remove(poolee.GetInstanceID());
                var reset = AccessTools.Method(_maskInstance.GetType(), "ResetPanel")
                    ?? throw new MissingMethodException("VannyMask.ResetPanel");
                reset.Invoke(_maskInstance, new[] { panel });
                if (AccessTools.Field(panel.GetType(), "solved")?.GetValue(panel) is true)
                    throw new InvalidOperationException("The inhibitor remained solved after reset");
                // Setting the mask mod's static InhibitorActive also blocks further setups through
                // the start condition in TickInhibitorSetup.
                global::VannyMask.Mod.InhibitorActive = true;
                LoggerInstance.Msg($"M.X.E.S. reset the nearby inhibitor puzzle at {poolee.transform.position}.");
                return true;
            }
            catch (Exception e) { LoggerInstance.Warning("Could not reactivate an existing inhibitor: " + e); return false; }
        }

        /// <summary>
        /// Moves the entity instantly, with departure fragments at the old spot and arrival
        /// fragments and trails at the new one. With _departStart at -1, UpdatePortal treats the
        /// lines as fading.
        /// </summary>
        void WarpTo(Vector3 destination)
        {
            if (_entity == null) return;
            StartPortal();
            _entity.transform.position = destination;
            _departStart = -1f;
            StartArrivalEffect();
            if (_teleportOut != null) _sound?.PlayOneShot(_teleportOut);
            if (_teleportIn != null) _sound?.PlayOneShot(_teleportIn);
            // The next regular teleport waits 3 s after the warp.
            _nextTeleport = Time.unscaledTime + 3f;
        }

        /// <summary>
        /// Like Spawn's heading search, but within 6.5 m and with a 1.8 m floor. Example: a wall at
        /// 2 m gives max(1.8, 1.5) = 1.8 m.
        /// </summary>
        void ReturnToPlayer(Transform camera)
        {
            if (_entity == null) return;
            var forward = camera.forward; forward.y = 0f; forward.Normalize();
            float best = 0f; var chosen = forward;
            float search = 6.5f;
            for (int i = 0; i < 8; i++)
            {
                var dir = Quaternion.Euler(0f, i * 45f, 0f) * forward;
                float allowed = Physics.Raycast(camera.position, dir, out var wall, search)
                    ? Mathf.Max(1.8f, wall.distance - 0.5f) : search;
                if (allowed > best) { best = allowed; chosen = dir; }
            }
            WarpTo(camera.position + chosen * best - Vector3.up * CatchDistance);
            // Clip 1 starts right away, so the clip-2 pose from the setup does not continue after
            // the return.
            _clipIndex = 1; _clipStart = Time.unscaledTime; _nextPose = 0f;
        }

        void ResetInhibitorFeature()
        {
            // The cooldown is cleared so a setup can start as soon as the conditions hold after
            // the next spawn.
            _setupStart = -1f; _setupPanel = null; _setupApplied = false; _nextSetupAllowed = 0f;
            // The activation clip is freed on every reset, and TickInhibitorSetup decodes it again
            // the next time it is needed.
            if (_inhibitorActivateClip != null) UnityEngine.Object.Destroy(_inhibitorActivateClip);
            _inhibitorActivateClip = null;
        }
    }
}
