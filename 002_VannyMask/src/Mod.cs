/*
 * Plays the put-on and take-off animation of the mask and streams its looping AR ambience.
 * StartTransition resets a timeline held in _fxT, and UpdateTransition must then be called every
 * frame with the camera. Each frame it advances the timeline, fires the fly sound and the AR
 * on/off switch once each at fixed marks, then draws a camera-parented mask model and a stack of
 * tinted full-screen quads, until EndTransition sets _fxT to -1 (idle). The ambience is a WAV in
 * IMA ADPCM: PreloadAmbience reads its headers and creates an empty AudioClip, UnpackAmbience
 * decodes a few blocks into it on each call, and UpdateAmbience drives that decoding and fades the
 * looping source with _worn.
 */
using System;
using System.Text;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;

[assembly: MelonInfo(typeof(VannyMask.Mod), "VannyMask", "1.0.0", "welroria")]
[assembly: MelonGame]

namespace VannyMask
{
    public partial class Mod : MelonMod
    {
        // Whether the AR overlays are drawn. The full-screen transition FX are drawn on their own.
        private bool _arOn;

        /// <summary>
        /// Timeline marks, in seconds of _fxT. Putting on: fly-on sound at 0.2, AR overlays on at
        /// 0.9, mask model hidden from 0.95. Taking off: overlays off, fly-off sound and mask shown
        /// at 1.0, then the mask lowers from 1.05 to 1.4. Both directions end at FxLength.
        /// </summary>
        private const float FxLength = 1.99f;
        private const float FlyOnAt = 0.2f;
        private const float ArOnAt = 0.9f;
        private const float MaskGoneAt = 0.95f;
        private const float SwapOffAt = 1f;
        private const float LowerFrom = 1.05f;
        private const float LowerEnd = 1.4f;

        /// <summary>
        /// Direction of the running transition; _fxSounded and _fxSwapped latch so that each timed
        /// event fires once per transition.
        /// </summary>
        private bool _fxOn;
        private bool _fxSounded;
        private bool _fxSwapped;
        private GameObject _maskView;
        private GameObject _fxRoot;
        private Material _mWash;
        private Material _mFlash;
        private Material _mGrid;
        private Material _mBands;
        private Material _mGrain;
        private Material _mVig;
        private Material _mDark;
        private Renderer _qWash;
        private Renderer _qFlash;
        private Renderer _qGrid;
        private Renderer _qBands;
        private Renderer _qGrain;
        private Renderer _qVig;
        private Renderer _qDark;
        /// <summary>
        /// Unscaled time of the next random jump of the band and grain texture offsets.
        /// </summary>
        private float _nextJump;
        /// <summary>
        /// Side length of each effect quad, placed 1 unit in front of the camera.
        /// </summary>
        private const float FxSize = 5f;
        private Texture2D _whiteTex;
        private Texture2D _radialTex;
        private Texture2D _noiseTex;

        /// <summary>
        /// Ambience decoding state: _ambAt and _ambEnd bound the data chunk in bytes, _ambBlock is
        /// bytes per ADPCM block, _ambPerBlock frames per block, _ambTotal frames in the clip and
        /// _ambDone frames already written. _ambData is non-null only while decoding is in
        /// progress.
        /// </summary>
        private const string AmbienceRes = "amb_ar.wav";
        private const int AmbBlocksPerStep = 12;
        private const float AmbFade = 0.6f;
        private MelonPreferences_Entry<float> _ambVol;
        private byte[] _ambData;
        private int _ambAt;
        private int _ambEnd;
        private int _ambCh;
        private int _ambBlock;
        private int _ambPerBlock;
        private int _ambTotal;
        private int _ambDone;
        private Il2CppStructArray<float> _ambBuf;
        private AudioClip _ambClip;
        private AudioSource _amb;
        /// <summary>
        /// _ambReady turns true once every frame is in the clip; _ambFailed latches after any error
        /// so the file is never parsed again.
        /// </summary>
        private bool _ambReady;
        private bool _ambFailed;

        private MelonPreferences_Entry<bool> _arSquares;
        private MelonPreferences_Entry<bool> _arTears;
        private const int SquareCount = 28;
        private GameObject _squareRoot;
        private Material _sqWhite;
        private Material _sqPink;
        private GameObject _tearRoot;
        private Material _mTear;
        private float _nextTear;
        private float _tearEnd;
        private float _nextTearJump;
        private const float ArtScale = 39.549f;

        public static bool InhibitorActive;
        private MelonPreferences_Entry<bool> _inhTest;
        private MelonPreferences_Entry<bool> _invertDial;
        private MelonPreferences_Entry<float> _dialGain;
        private MelonPreferences_Entry<float> _inhLight;
        private MelonPreferences_Entry<float> _puzzleBright;
        private float _nextDeny;
        private int _denyCount;
        private MelonPreferences_Entry<string> _itemPrefix;
        private MelonPreferences_Entry<float> _wearDelay;
        private MelonPreferences_Entry<float> _wearForward;
        private MelonPreferences_Entry<float> _wearUp;
        private MelonPreferences_Entry<float> _nearHead;
        private float _nextItemScan;
        private Hand _pressHand;
        private GameObject _hudRoot;
        private GameObject _hudBlocked;
        private GameObject _hudNormal;
        private Material[] _hudLoop;
        private Material[] _hudIdle;
        private const float HudIconDelay = 1.1f;
        private const float HudLinger = 2f;
        private const float HudFade = 0.5f;
        private float _hudUntil;
        private Mesh _shearMesh;
        private Il2CppStructArray<Vector3> _shearV;
        private float _shearK;
        private float _hudLoopT;
        private const float HudLoop = 0.8f;
        private const float HudShearDeg = 10.701f;
        private const float BlurbSeconds = 4f;
        private float _nextInhBlurb;
        private bool _fpLogged;
        private Texture2D _emisTex;
        private Shader _litSh;
        private Texture _maskBaseTex;
        private float _phaseLockUntil;
        private const float PhaseLockHold = 0.35f;
        private float _nextCarried;

        private const string OverlayName = "VannyAR";
        private MelonPreferences_Entry<bool> _enabled;
        private MelonPreferences_Entry<bool> _staticWorld;
        private MelonPreferences_Entry<float> _maskScale;
        private MelonPreferences_Entry<float> _tintAmount;
        private MelonPreferences_Entry<float> _scanlines;
        private MelonPreferences_Entry<float> _cell;
        private MelonPreferences_Entry<float> _lineWidth;
        private MelonPreferences_Entry<float> _scanInterval;
        private MelonPreferences_Entry<float> _range;
        private MelonPreferences_Entry<string> _tintHex;
        private MelonPreferences_Entry<string> _lineHex;
        private MelonPreferences_Entry<string> _holoHex;
        private MelonPreferences_Entry<int> _maxOverlays;
        private Shader _tintSh;
        private Shader _wireSh;
        private Shader _holoSh;
        private GameObject _maskPrefab;
        private bool _loadFailed;
        private Material _tintMat;
        private Material _wireMat;
        private Material _holoMat;
        private GameObject _tintSphere;
        private Transform _cam;
        private bool _worn;
        private float _nextScan;
        private MelonPreferences_Entry<float> _sfxVol;
        private MelonPreferences_Entry<float> _maxObj;
        private MelonPreferences_Entry<bool> _tintOn;
        private MelonPreferences_Entry<bool> _wireOn;
        private MelonPreferences_Entry<bool> _holoOn;
        private AudioClip[] _sfxOn;
        private AudioClip[] _sfxOff;
        private AudioClip _flyOn;
        private AudioClip _flyOff;
        private AudioClip _canUse;
        private AudioSource _sfxSrc;
        private RigManager _localRig;
        private MelonPreferences_Entry<bool> _helpiOn;
        private MelonPreferences_Entry<bool> _helpiEvery;
        private MelonPreferences_Entry<float> _helpiVol;
        private bool _helpiShown;
        private string _levelId;
        private float _nextLevelCheck;
        private int _ovLog;
        private int _skipBatched;

        private const float LatCell = 0.4f;
        private const float BeamTh = 0.008f;
        private const float HaloW = 0.036f;
        private const int HaloCount = 80;
        private float _nextRigCols;
        private float _near;
        private float _deep;
        private bool _inPallet;
        private float _inChanged;
        private GameObject _phaseRoot;
        private GameObject _latGo;
        private GameObject _panelRoot;
        private Mesh _latMesh;
        private Mesh _haloMesh;
        private Il2CppStructArray<Vector3> _latV;
        private Material _mBeam;
        private Material _mHalo;
        private Material _mBoxGrid;
        private Material _mPanel;
        private Material _mBar;
        private Vector3 _panelAnchor;
        private int[] _beamOrder;
        private float[] _beamDist;
        private System.Numerics.Vector3[] _ends;
        private AudioSource _phaseOne;
        private AudioSource _phaseOut;
        private AudioSource _phaseLoop;
        private bool _testInh;
        private bool _prevInh;
        private bool _arWarned;
        private const float RowA = 0.029f;
        private const float RowB = -0.025f;
        private const float PipeX0 = -0.209f;
        private const float ZPipe = -0.008f;
        private const int WorldQueue = 2990;
        private const int SoftSlices = 3;
        private const float SoftWidth = 0.036f;
        private Material _faceMat;
        private Material _helpMat;
        private const float LidTravel = 0.331f;
        private const float HumGain = 0.8f;
        private const float StereoGain = 0.2f;
        private const string StereoLoop = "inh_loop_st.wav";
        private Material _inhGlowMat;
        private AudioSource _inhSt;
        private const float FillRate = 0.12f;
        private const float StopHysteresis = 4f;
        private const float ApproachTime = 0.15f;
        private const float SeatTime = 0.45000002f;
        private float _nextPuzzleWarn;
        private bool _menuHiding;
        private int _menuLog;
        private int _emisAmtId;
        private const float FedGlow = 0.18f;

        /// <summary>
        /// Clamped smoothstep: 0.25 gives 0.0625 * 2.5 = 0.15625, and 0.5 gives 0.5.
        /// </summary>
        private static float Smooth01(float x)
        {
            x = Mathf.Clamp01(x);
            return x * x * (3f - 2f * x);
        }

        // Rises over the first second, then falls back to 0 by the end of the transition.
        private static float FxLevel(float t)
        {
            // Both halves give 1 at t = 1, so the curve is continuous; t = 1.495 gives (1.99 -
            // 1.495) / 0.99 = 0.5, and 0.5 again; at 1.99 it reaches 0.
            return t < 1f ? Smooth01(t) : Smooth01((FxLength - t) / 0.99f);
        }

        /// <summary>
        /// Piecewise linear remap used as the key into the effect curves: level 0 to 0.7 maps to 0
        /// to 0.45, and 0.7 to 1 maps to 0.45 to 1, so the top 30% of the level covers more than
        /// half of each curve. Example: 0.35 gives 0.225 and 0.85 gives 0.725.
        /// </summary>
        private static float FxBias(float level)
        {
            return level < 0.7f
                ? level * 0.64285713f
                : 0.45f + (level - 0.7f) * 1.8333333f;
        }

        private void SetArVisual(bool on)
        {
            // Repeated calls with the same state return here, so the overlays are cleared only on
            // an actual change to off.
            if (_arOn == on) return;
            _arOn = on;

            _nextScan = 0f;
            // Turning off clears the overlays and hides the tint sphere. Turning on only sets the
            // flag and zeroes the scan timer.
            if (!on)
            {
                ClearOverlays();
                if (_tintSphere != null && !_tintSphere.WasCollected)
                    _tintSphere.SetActive(false);
            }
        }

        /// <summary>
        /// Restarts the timeline from 0 in either direction, clearing both event latches and the
        /// jitter timer.
        /// </summary>
        private void StartTransition(bool on)
        {
            _fxOn = on;
            _fxT = 0f;
            _fxSounded = false;
            _fxSwapped = false;
            _nextJump = 0f;
            // Taking off while AR is already off starts at 1 s: on the first update the swap fires
            // at once (SetArVisual is a no-op, but the fly-off sound plays), the mask lowers, and
            // the effects fade from their peak.
            if (!on && !_arOn)
                _fxT = 1f;
        }

        private void EndTransition()
        {
            // -1 is the idle marker that UpdateTransition tests; both view roots are only
            // deactivated, so the next transition reuses them.
            _fxT = -1f;
            if (_maskView != null && !_maskView.WasCollected)
                _maskView.SetActive(false);
            if (_fxRoot != null && !_fxRoot.WasCollected)
                _fxRoot.SetActive(false);
        }

        private void UpdateTransition(Transform cam, float dt)
        {
            // Negative means no transition is running.
            if (_fxT < 0f) return;

            // Events and drawing use the time at the start of this frame. The step is capped at
            // 0.05 s, so a long frame slows the animation instead of jumping past its stages.
            float t = _fxT;
            _fxT += Mathf.Min(dt, 0.05f);
            if (_fxOn)
            {
                // Putting on: the sound at 0.2 s and the AR switch at 0.9 s, each once.
                if (!_fxSounded && t >= FlyOnAt)
                {
                    _fxSounded = true;
                    PlaySfx(_flyOn, 0.9f);
                }
                if (!_fxSwapped && t >= ArOnAt)
                {
                    _fxSwapped = true;
                    SetArVisual(true);
                }
            }
            else if (!_fxSwapped && t >= SwapOffAt)
            {
                _fxSwapped = true;
                SetArVisual(false);
                PlaySfx(_flyOff, 0.9f);
            }

            // Reaching FxLength hides both roots and returns to idle without drawing the last
            // frame.
            if (t >= FxLength)
            {
                EndTransition();
                return;
            }

            try
            {
                DrawMaskView(cam, t);
                DrawTransitionFx(cam, t);
            }
            catch (Exception e)
            {
                LoggerInstance.Warning("transition: " + e.Message);
                EndTransition();
                SetArVisual(_worn);
            }
        }

        private void DrawMaskView(Transform cam, float t)
        {
            // Putting on, the mask stays in front of the face until 0.95 s, just after AR appears
            // at 0.9 s. Taking off, it is shown from 1 s until it has finished lowering at 1.4 s.
            bool shown = _fxOn ? t < MaskGoneAt : t >= SwapOffAt && t < LowerEnd;
            if (!shown)
            {
                // activeSelf is checked first so SetActive is not called on every hidden frame.
                if (_maskView != null && !_maskView.WasCollected && _maskView.activeSelf)
                    _maskView.SetActive(false);
                return;
            }
            // With no loaded prefab nothing is drawn on this frame; the check runs again on the
            // next frame.
            if (!Load() || _maskPrefab == null) return;

            if (_maskView == null || _maskView.WasCollected)
            {
                // Built once and kept across transitions. The copy's colliders are destroyed so
                // that it cannot collide with anything, and its shadows are turned off.
                _maskView = new GameObject("VannyMaskView") { hideFlags = HideFlags.DontUnloadUnusedAsset };
                GameObject mask = UnityEngine.Object.Instantiate<GameObject>(_maskPrefab);
                mask.name = "VannyMaskFx";
                mask.SetActive(true);
                mask.transform.SetParent(_maskView.transform, false);
                foreach (Collider col in mask.GetComponentsInChildren<Collider>(true))
                    UnityEngine.Object.Destroy(col);
                foreach (Renderer r in mask.GetComponentsInChildren<Renderer>(true))
                {
                    r.shadowCastingMode = ShadowCastingMode.Off;
                    r.receiveShadows = false;
                }
            }

            Transform view = _maskView.transform;
            // Reparented only when the parent differs, for example after the camera object
            // changes. Passing false keeps the local values that are set right after.
            if (view.parent != cam)
                view.SetParent(cam, false);
            // away is 0 throughout putting on. Taking off, t = 1.225 gives (1.225 - 1.05) / 0.35 =
            // 0.5, so the mask sits halfway between MaskViewPos and MaskAwayPos, tilted 12.5° in
            // pitch and -6° in roll.
            float away = _fxOn ? 0f : Smooth01((t - LowerFrom) / (LowerEnd - LowerFrom));
            view.localPosition = Vector3.Lerp(MaskViewPos, MaskAwayPos, away);
            // The fixed 180° yaw turns the model around relative to the camera before the lowering
            // tilt is applied.
            view.localRotation = Quaternion.Euler(25f * away, 0f, -12f * away) * Quaternion.Euler(0f, 180f, 0f);
            // The user scale is clamped to 0.6 to 1.4 here, whatever the preference holds.
            view.localScale = Vector3.one * Mathf.Clamp(_maskScale.Value, 0.6f, 1.4f);
            if (!_maskView.activeSelf)
                _maskView.SetActive(true);
        }

        /// <summary>
        /// Builds a square RGBA32 texture without mipmaps by calling px for every texel in
        /// row-major order (index y * size + x). It is flagged so Unity's unused-asset unloading
        /// skips it.
        /// </summary>
        private static Texture2D MakeTex(int size, Func<int, int, Color32> px, TextureWrapMode wrap, FilterMode filter = FilterMode.Bilinear)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { hideFlags = HideFlags.DontUnloadUnusedAsset };
            Color32[] pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                    pixels[y * size + x] = px(x, y);
            tex.SetPixels32(pixels);
            tex.Apply();
            tex.wrapMode = wrap;
            tex.filterMode = filter;
            return tex;
        }

        private Texture2D WhiteTex()
        {
            // Cached, and rebuilt if the native object was collected.
            if (_whiteTex == null || _whiteTex.WasCollected)
                return _whiteTex = MakeTex(2, (x, y) => new Color32(255, 255, 255, 255), TextureWrapMode.Clamp, FilterMode.Bilinear);
            return _whiteTex;
        }

        /// <summary>
        /// Vignette mask: r is the texel's distance from the centre in UV units, and the alpha
        /// ramps with atan(5r) from 0 at 22° to 255 at 52°. That means clear within r ≈ 0.081 and
        /// opaque beyond r ≈ 0.256. Example: r = 0.1 gives 26.6°, so Smooth01(0.152) ≈ 0.062, about
        /// alpha 15.
        /// </summary>
        private Texture2D RadialTex()
        {
            if (_radialTex == null || _radialTex.WasCollected)
            {
                return _radialTex = MakeTex(128, (x, y) =>
                {
                    float dx = (x + 0.5f) / 128f - 0.5f;
                    float dy = (y + 0.5f) / 128f - 0.5f;
                    float angle = Mathf.Atan(Mathf.Sqrt(dx * dx + dy * dy) * 5f) * Mathf.Rad2Deg;
                    return new Color32(255, 255, 255, (byte)(255f * Smooth01((angle - 22f) / 30f)));
                }, TextureWrapMode.Clamp, FilterMode.Bilinear);
            }
            return _radialTex;
        }

        /// <summary>
        /// Seed 7 makes the grain identical every time it is rebuilt. Each texel gets a random grey
        /// and a random alpha; point filtering and repeat wrap keep the grain sharp when tiled.
        /// </summary>
        private Texture2D NoiseTex()
        {
            if (_noiseTex != null && !_noiseTex.WasCollected)
                return _noiseTex;
            System.Random rnd = new System.Random(7);
            return _noiseTex = MakeTex(128, (x, y) =>
            {
                byte v = (byte)rnd.Next(256);
                return new Color32(v, v, v, (byte)rnd.Next(256));
            }, TextureWrapMode.Repeat, FilterMode.Point);
        }

        /// <summary>
        /// A layer at alpha 0.004 or below has its renderer disabled instead of being drawn
        /// transparent. The colour is written only while visible, with alpha clamped to 0..1.
        /// </summary>
        private static void Fx(Renderer r, Material m, float red, float green, float blue, float a)
        {
            bool visible = a > 0.004f;
            if (r.enabled != visible)
                r.enabled = visible;
            if (visible)
                m.SetColor("_Color", new Color(red, green, blue, Mathf.Clamp01(a)));
        }

        private bool BuildTransitionFx()
        {
            // Once built, the layers are reused. If _helpi.Ui or either texture is missing, this
            // returns false and DrawTransitionFx skips the frame and retries on the next one.
            if (_fxRoot != null && !_fxRoot.WasCollected)
                return true;

            Texture2D grid = ResTex("fx_pixelgrid.png");
            Texture2D bands = ResTex("fx_bands.png");
            if (_helpi.Ui == null || grid == null || bands == null)
                return false;
            // Repeat wrap is needed because the grid and band materials are tiled and scrolled by
            // texture scale and offset.
            grid.wrapMode = bands.wrapMode = TextureWrapMode.Repeat;

            // Seven camera-facing layers share one root, with ascending numbers from wash (3990)
            // to dark (3996). The grid tiles 14×14, the bands stretch 1×3 and the grain tiles 8×8
            // across each quad.
            _fxRoot = new GameObject("VannyTransition") { hideFlags = HideFlags.DontUnloadUnusedAsset };
            Vector3 size = new Vector3(FxSize, FxSize, 1f);
            _qWash = FxQuad("wash", WhiteTex(), 3990, out _mWash, size);
            _qFlash = FxQuad("flash", WhiteTex(), 3991, out _mFlash, size);
            _qGrid = FxQuad("pixelgrid", grid, 3992, out _mGrid, size);
            _mGrid.SetTextureScale("_MainTex", new Vector2(14f, 14f));
            _qBands = FxQuad("bands", bands, 3993, out _mBands, size);
            _mBands.SetTextureScale("_MainTex", new Vector2(1f, 3f));
            _qGrain = FxQuad("grain", NoiseTex(), 3994, out _mGrain, size);
            _mGrain.SetTextureScale("_MainTex", new Vector2(8f, 8f));
            _qVig = FxQuad("vignette", RadialTex(), 3995, out _mVig, size);
            _qDark = FxQuad("dark", WhiteTex(), 3996, out _mDark, size);
            return true;
        }

        private void DrawTransitionFx(Transform cam, float t)
        {
            if (!BuildTransitionFx()) return;

            // The root is placed 1 unit ahead of the camera only when it is reparented; afterwards
            // it follows the camera as a child.
            Transform root = _fxRoot.transform;
            if (root.parent != cam)
            {
                root.SetParent(cam, false);
                root.localPosition = new Vector3(0f, 0f, 1f);
                root.localRotation = Quaternion.identity;
            }
            if (!_fxRoot.activeSelf)
                _fxRoot.SetActive(true);

            // Intensity chain: the timeline gives level, level gives bias, and bias is looked up
            // in each effect curve. ramp reaches 1 once level is 0.2, so vignette and grain fade
            // in over the first part of the rise.
            float level = FxLevel(t);
            float bias = FxBias(level);
            float ramp = Mathf.Clamp01(level * 5f);
            // The brightness curve is inverted into the alpha of the black layer.
            float dark = 1f - Keyed(CurveBright, bias);
            float chroma = Keyed(CurveChroma, bias);
            float flicker = Keyed(CurveFlicker, bias);
            float vignette = Keyed(CurveVignette, bias) * ramp;
            float grain = Keyed(CurveGrain, bias) * ramp;
            // The same visibility rule as DrawMaskView. The wash tints the view only while the
            // mask model is in front of the face.
            bool maskShown = _fxOn ? t < MaskGoneAt : t >= SwapOffAt && t < LowerEnd;
            // Putting on, tintK runs from 0 at 0.7 s to 1 at 0.85 s. This moves the wash from a
            // dark tint at alpha 0.5 to a bright pink-violet at alpha 0.25 just before AR appears;
            // taking off, it stays at the dark tint.
            float tintK = _fxOn ? Smooth01((t - 0.7f) / 0.15f) : 0f;

            Fx(_qWash, _mWash, Mathf.Lerp(0.07f, 0.7f, tintK), Mathf.Lerp(0.02f, 0.18f, tintK), Mathf.Lerp(0.11f, 0.85f, tintK), maskShown ? Mathf.Lerp(0.5f, 0.25f, tintK) : 0f);
            Fx(_qFlash, _mFlash, 1f, 0.7f, 0.95f, flicker * 0.28f);
            Fx(_qGrid, _mGrid, 1f, 0.78f, 1f, Mathf.Max(flicker * 0.3f, chroma * 0.06f));
            Fx(_qBands, _mBands, 1f, 0.3f, 0.9f, chroma * 0.4f);
            Fx(_qGrain, _mGrain, 1f, 1f, 1f, grain * 0.12f);
            Fx(_qVig, _mVig, 0.03f, 0f, 0.05f, vignette * 0.9f);
            Fx(_qDark, _mDark, 0f, 0f, 0f, dark * 0.97f);

            // Jitter is paced by unscaled time every 0.05 s, independent of frame rate. The bands
            // jump vertically and the grain in both axes.
            if (Time.unscaledTime >= _nextJump)
            {
                _nextJump = Time.unscaledTime + 0.05f;
                _mBands.SetTextureOffset("_MainTex", new Vector2(0f, UnityEngine.Random.value));
                _mGrain.SetTextureOffset("_MainTex", new Vector2(UnityEngine.Random.value, UnityEngine.Random.value));
            }
        }

        private void PreloadAmbience()
        {
            // Returns when decoding already failed or the clip is complete. A non-null _ambData
            // means a decode is in progress, so nothing is re-parsed.
            if (_ambFailed || _ambReady && _ambClip != null && !_ambClip.WasCollected) return;
            if (_ambData != null) return;

            try
            {
                byte[] data = Res(AmbienceRes);
                if (data == null)
                {
                    _ambFailed = true;
                    return;
                }

                // WAV chunks start after the 12-byte RIFF/WAVE header. Each chunk has a 4-byte
                // ASCII id and a little-endian 32-bit length, and an odd length is followed by one
                // pad byte.
                int pos = 12;
                int rate = 0;
                int format = 0;
                _ambCh = 0;
                _ambTotal = 0;
                _ambAt = 0;
                _ambEnd = 0;
                while (pos + 8 <= data.Length)
                {
                    string id = Encoding.ASCII.GetString(data, pos, 4);
                    int len = BitConverter.ToInt32(data, pos + 4);
                    if (id == "fmt ")
                    {
                        // fmt fields: format tag, channel count, sample rate, block align in
                        // bytes, and the frames-per-block value from the IMA extension.
                        format = BitConverter.ToInt16(data, pos + 8);
                        _ambCh = BitConverter.ToInt16(data, pos + 10);
                        rate = BitConverter.ToInt32(data, pos + 12);
                        _ambBlock = BitConverter.ToInt16(data, pos + 20);
                        _ambPerBlock = BitConverter.ToInt16(data, pos + 26);
                    }
                    else if (id == "fact")
                    {
                        // The fact chunk gives the exact frame count, which the final padded block
                        // would otherwise overstate.
                        _ambTotal = BitConverter.ToInt32(data, pos + 8);
                    }
                    else if (id == "data")
                    {
                        // The data length is clipped to the bytes actually in the file; scanning
                        // stops here, so chunks after data are ignored.
                        _ambAt = pos + 8;
                        _ambEnd = _ambAt + Math.Min(len, data.Length - _ambAt);
                        break;
                    }
                    pos += 8 + len + (len & 1);
                }

                // 17 is the IMA ADPCM format tag. A block must be larger than its
                // 4-byte-per-channel header and hold more than one frame.
                if (format != 17 || _ambCh < 1 || _ambCh > 2 || _ambBlock <= 4 * _ambCh || _ambPerBlock <= 1 || _ambAt == 0)
                    throw new Exception("not an IMA ADPCM wav");

                // Only whole blocks count: 10000 data bytes with 512-byte mono blocks of 1017
                // frames gives 19 blocks, 19323 frames.
                int frames = (_ambEnd - _ambAt) / _ambBlock * _ambPerBlock;
                // The fact value is kept only when it is positive and no larger than what the
                // whole blocks can supply.
                if (_ambTotal <= 0 || _ambTotal > frames)
                    _ambTotal = frames;

                // The clip is created empty and non-streamed; UnpackAmbience fills it. Keeping the
                // bytes in _ambData starts that decode.
                _ambClip = AudioClip.Create("VannyArAmbience", _ambTotal, _ambCh, rate, false);
                _ambClip.hideFlags = HideFlags.DontUnloadUnusedAsset;
                _ambData = data;
                _ambDone = 0;
                _ambReady = false;
                _ambBuf = null;
            }
            catch (Exception e)
            {
                // Any parse error latches failure, so the ambience stays silent and is never
                // retried.
                _ambFailed = true;
                _ambData = null;
                LoggerInstance.Warning("AR ambience: " + e.Message);
            }
        }

        /// <summary>
        /// Decodes one IMA ADPCM block into interleaved floats at offset, writing at most frames
        /// frames. Each channel's header holds a 16-bit start sample (frame 0) and a step index
        /// clamped to 88, the last table index.
        /// </summary>
        private static void ImaBlock(byte[] d, int at, int block, int ch, int per, Il2CppStructArray<float> to, int offset, int frames)
        {
            for (int c = 0; c < ch; c++)
            {
                int head = at + 4 * c;
                int sample = BitConverter.ToInt16(d, head);
                int index = Math.Min((int)d[head + 2], 88);
                if (frames > 0)
                    to[offset + c] = sample / 32768f;

                // After the headers, channels alternate in 4-byte words of 8 nibbles, low nibble
                // first. Stereo, channel 1, k = 9: base at + 12, plus one word round (8 bytes),
                // byte 0, high nibble, so the byte at at + 20.
                int nibbles = at + 4 * ch + 4 * c;
                for (int n = 1; n < per && n < frames; n++)
                {
                    int k = n - 1;
                    int packed = d[nibbles + k / 8 * 4 * ch + k % 8 / 2];
                    int code = (k & 1) == 0 ? packed & 15 : packed >> 4;
                    int step = ImaSteps[index];
                    // Standard IMA reconstruction: step/8 plus step, step/2 and step/4 for the
                    // three magnitude bits, with bit 8 as the sign. The sample is then clamped to
                    // 16 bits.
                    int diff = step >> 3;
                    if ((code & 4) != 0) diff += step;
                    if ((code & 2) != 0) diff += step >> 1;
                    if ((code & 1) != 0) diff += step >> 2;
                    sample += (code & 8) != 0 ? -diff : diff;
                    if (sample > 32767) sample = 32767;
                    else if (sample < -32768) sample = -32768;
                    // The step index moves by the table entry for the code's magnitude and stays
                    // within 0..88.
                    index += ImaIndex[code & 7];
                    if (index < 0) index = 0;
                    else if (index > 88) index = 88;
                    // Samples are scaled by 1/32768 into the range -1 to just under 1.
                    to[offset + n * ch + c] = sample / 32768f;
                }
            }
        }

        private void UnpackAmbience()
        {
            // Does nothing when no decode is in progress.
            if (_ambData == null) return;

            try
            {
                // If the clip was collected, the decode is dropped without marking failure;
                // UpdateAmbience then calls PreloadAmbience, which parses the file again.
                if (_ambClip == null || _ambClip.WasCollected)
                {
                    _ambData = null;
                    _ambBuf = null;
                    return;
                }

                // At most 12 blocks are decoded per call to spread the cost over frames; with 1017
                // frames per block, that is 12204 frames. The last call gets whatever remains.
                int frames = Math.Min(_ambTotal - _ambDone, AmbBlocksPerStep * _ambPerBlock);
                // The buffer is reused between calls and reallocated only when the chunk size
                // changes, normally just for the final chunk.
                if (_ambBuf == null || _ambBuf.Length != frames * _ambCh)
                    _ambBuf = new Il2CppStructArray<float>((long)(frames * _ambCh));

                // _ambDone advances by whole chunks until the end, so it divides evenly into a
                // block index.
                int firstBlock = _ambDone / _ambPerBlock;
                for (int b = 0; b * _ambPerBlock < frames; b++)
                    ImaBlock(_ambData, _ambAt + (firstBlock + b) * _ambBlock, _ambBlock, _ambCh, _ambPerBlock, _ambBuf, b * _ambPerBlock * _ambCh, frames - b * _ambPerBlock);

                // SetData writes at frame offset _ambDone. Once all frames are written, the source
                // bytes and buffer are released.
                _ambClip.SetData(_ambBuf, _ambDone);
                _ambDone += frames;
                if (_ambDone >= _ambTotal)
                {
                    _ambReady = true;
                    _ambData = null;
                    _ambBuf = null;
                }
            }
            catch (Exception e)
            {
                // A decode error latches failure and frees the data.
                _ambFailed = true;
                _ambData = null;
                _ambBuf = null;
                LoggerInstance.Warning("AR ambience: " + e.Message);
            }
        }

        private void UpdateAmbience(Transform cam, float dt)
        {
            // Decoding advances every frame, whether or not the mask is worn.
            UnpackAmbience();
            // Target volume is the effects volume times the ambience volume, clamped to 0..1.
            float target = Mathf.Clamp01(_sfxVol.Value * _ambVol.Value);
            if (_worn)
            {
                // While worn but not fully decoded, ambience stays silent. PreloadAmbience returns
                // at once during a decode, or re-parses if the clip was lost.
                if (!_ambReady || _ambClip == null || _ambClip.WasCollected)
                {
                    _ambReady = false;
                    PreloadAmbience();
                    return;
                }
                if (_amb == null || _amb.WasCollected)
                {
                    // The source is a 2D, looping child of the camera and starts silent so that it
                    // fades in.
                    GameObject go = new GameObject("VannyArAmbience");
                    go.transform.SetParent(cam, false);
                    _amb = go.AddComponent<AudioSource>();
                    _amb.playOnAwake = false;
                    _amb.loop = true;
                    _amb.spatialBlend = 0f;
                    _amb.volume = 0f;
                }
                if (!_amb.isPlaying)
                {
                    _amb.clip = _ambClip;
                    _amb.volume = 0f;
                    _amb.Play();
                }
                // The fade covers the target in AmbFade seconds: target 0.5 rises by 0.5 * dt /
                // 0.6 per frame and is reached after 0.6 s. The 0.01 floor keeps a zero target
                // from freezing the fade.
                _amb.volume = Mathf.MoveTowards(_amb.volume, target, Mathf.Max(0.01f, target) * dt / AmbFade);
                return;
            }

            if (_amb != null && !_amb.WasCollected && _amb.isPlaying)
            {
                // Fade-out uses the same rate, scaled by the current target. The source is stopped
                // once its volume reaches 0.001 or below, so the next put-on restarts playback
                // from silence.
                _amb.volume = Mathf.MoveTowards(_amb.volume, 0f, Mathf.Max(0.01f, target) * dt / AmbFade);
                if (_amb.volume <= 0.001f)
                    _amb.Stop();
            }
        }

        /// <summary>
        /// Cuts the ambience at once, without a fade.
        /// </summary>
        private void StopAmbience()
        {
            if (_amb != null && !_amb.WasCollected)
            {
                _amb.volume = 0f;
                _amb.Stop();
            }
        }

        /// <summary>
        /// Respawns square i at a random angle and a horizontal distance of 1 to 4.5 units from
        /// head, between 1.1 below and 1 above it. Its scale is 0.008 to 0.026, _sqLife[i] gets a
        /// value in 2.5..7 and _sqRise[i] one in 0.015..0.07.
        /// </summary>
        private void PlaceSquare(int i, Vector3 head)
        {
            float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            float dist = UnityEngine.Random.Range(1f, 4.5f);
            _sq[i].position = head + new Vector3(Mathf.Cos(angle) * dist, UnityEngine.Random.Range(-1.1f, 1f), Mathf.Sin(angle) * dist);
            _sq[i].localScale = Vector3.one * UnityEngine.Random.Range(0.008f, 0.026f);
            _sqLife[i] = UnityEngine.Random.Range(2.5f, 7f);
            _sqRise[i] = UnityEngine.Random.Range(0.015f, 0.07f);
        }
    }
}
