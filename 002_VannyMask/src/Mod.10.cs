/*
 * Gathers the fixed data of the Mod, a MelonMod, and the record types its per-object logic keeps
 * state in: placement offsets, keyed curves, the IMA ADPCM step and index tables, a colour
 * palette, three band layouts and audio clip names. The nested classes Item, Pallet, WarpMesh,
 * PhaseBeam, PhasePanel, Panel, Wrench and PipeCut are plain field holders whose initialisers fix
 * their starting state, such as time fields at -1, per-channel arrays of two and soft arrays of
 * six. FxQuad is the one method; it builds a material and a quad under _fxRoot and hands back
 * both. The static lists are shared by every Mod instance and keep their contents between uses.
 */
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using MelonLoader;
using UnityEngine;

namespace VannyMask
{
    public partial class Mod : MelonMod
    {
        /// <summary>
        /// MaskAwayPos lies 0.14 further right, 0.29 lower and 0.05 further forward than
        /// MaskViewPos.
        /// </summary>
        private static readonly Vector3 MaskViewPos = new Vector3(0f, -0.01f, 0.07f);
        private static readonly Vector3 MaskAwayPos = new Vector3(0.14f, -0.30f, 0.12f);

        /// <summary>
        /// Each curve is a flat list with an even count whose even-indexed entries rise.
        /// CurveBright drops from 1 to 0 at 0.5 and is back at 1 by 0.62. CurveChroma climbs from 0
        /// to 1 between 0.33 and 0.44, holds to 0.9 and returns to 0 at 1.
        /// </summary>
        private static readonly float[] CurveBright = { 0.38f, 1f, 0.5f, 0f, 0.62f, 1f };
        private static readonly float[] CurveChroma = { 0.33f, 0f, 0.44f, 1f, 0.9f, 1f, 1f, 0f };
        /// <summary>
        /// Seven pairs packed between 0.69 and 0.87 that alternate high and low, starting and
        /// ending at 0.
        /// </summary>
        private static readonly float[] CurveFlicker = { 0.69f, 0f, 0.72f, 1f, 0.755f, 0.2f, 0.79f, 0.8f, 0.825f, 0.1f, 0.845f, 0.6f, 0.87f, 0f };
        /// <summary>
        /// Vignette peaks at 0.99 at 0.853, then falls to 0.2; grain rises to 0.87 at 0.736 and
        /// ends at 0.43.
        /// </summary>
        private static readonly float[] CurveVignette = { 0f, 0.4f, 0.853f, 0.99f, 0.962f, 0.2f };
        private static readonly float[] CurveGrain = { 0f, 0f, 0.736f, 0.87f, 1f, 0.43f };

        /// <summary>
        /// Makes a quad at the origin of _fxRoot, sized by size, and returns its material through
        /// m so the caller can drive it later.
        /// </summary>
        private UnityEngine.Renderer FxQuad(string n, Texture2D tex, int queue, out Material m, Vector3 size)
        {
            // _fxRoot must already exist, since its transform is read here; the quad sits at its
            // local origin, so any placement comes from _fxRoot or from later moves.
            m = UiMat(tex, queue);
            return UiQuad(_fxRoot.transform, n, m, Vector3.zero, size);
        }

        // IMA ADPCM tables (89 steps)
        private static readonly int[] ImaSteps =
        {
            7, 8, 9, 10, 11, 12, 13, 14, 16, 17, 19, 21, 23, 25, 28, 31, 34,
            37, 41, 45, 50, 55, 60, 66, 73, 80, 88, 97, 107, 118, 130, 143,
            157, 173, 190, 209, 230, 253, 279, 307, 337, 371, 408, 449, 494,
            544, 598, 658, 724, 796, 876, 963, 1060, 1166, 1282, 1411, 1552,
            1707, 1878, 2066, 2272, 2499, 2749, 3024, 3327, 3660, 4026,
            4428, 4871, 5358, 5894, 6484, 7132, 7845, 8630, 9493, 10442,
            11487, 12635, 13899, 15289, 16818, 18500, 20350, 22385, 24623,
            27086, 29794, 32767
        };
        /// <summary>
        /// In IMA ADPCM, each 4-bit code's three magnitude bits index this table: codes 0 to 3
        /// lower the step index by one, and 4 to 7 raise it by 2, 4, 6 or 8. The standard clamps
        /// the result to 0..88, the bounds of ImaSteps, so index 88 plus 8 stays at 88 and step
        /// 32767.
        /// </summary>
        private static readonly int[] ImaIndex = { -1, -1, -1, -1, 2, 4, 6, 8 };

        private static readonly Vector3 EyeInRoot = new Vector3(0f, -0.017f, -0.098f);
        private static readonly Vector3 ArtLocalPos = new Vector3(0f, -0.0967f, 0.0386f);

        private static readonly float[] HudIdleAlpha = { 0.3f, 1f, 0.7f, 1f };
        /// <summary>
        /// Seven rows, each a flat even-length list whose even-indexed entries rise to at most 0.8.
        /// Rows 0 to 4 hold 1 over staggered windows (up to 0.1, 0.15 to 0.3, 0.3 to 0.45, 0.5 to
        /// 0.6, 0.6 to 0.75), while rows 5 and 6 carry more alternating keys.
        /// </summary>
        private static readonly float[][] HudKeys = new float[][]
        {
            new[] { 0f,1f, .1f,1f, .15f,0f },
            new[] { .1f,0f, .15f,1f, .3f,1f, .35f,0f },
            new[] { 0f,0f, .3f,1f, .45f,1f, .5f,0f },
            new[] { .45f,0f, .5f,1f, .6f,1f, .65f,0f },
            new[] { 0f,0f, .6f,1f, .75f,1f, .8f,0f },
            new[] { 0f,1f, .1f,0f, .15f,1f, .2f,0f, .4f,1f, .45f,.5f, .55f,1f, .8f,0f },
            new[] { 0f,.5f, .05f,1f, .1f,.5f, .15f,.5f, .2f,0f, .35f,1f, .8f,1f }
        };

        /// <summary>
        /// PalletCentre ± PalletHalf gives exactly PalletMin and PalletMax (y 0.1 ± 0.1, x and z ±
        /// 0.6), so the same box is stored twice and both forms must change together.
        /// </summary>
        private static readonly Vector3 PalletCentre = new Vector3(0f, 0.1f, 0f);
        private static readonly Vector3 PalletHalf = new Vector3(0.6f, 0.1f, 0.6f);
        private static readonly Vector3 PalletMin = new Vector3(-0.6f, 0f, -0.6f);
        private static readonly Vector3 PalletMax = new Vector3(0.6f, 0.2f, 0.6f);
        private static readonly Color PanelCol = new Color(0.55f, 0.14f, 0.53f, 1f);

        private static readonly Vector3 PlateLocal = new Vector3(0.72f, 1.07f, -0.293f);
        /// <summary>
        /// DialLocal and PlugLocal share x and y and differ only by 0.009 in z.
        /// </summary>
        private static readonly Vector3 DialLocal = new Vector3(0.21f, 0f, -0.028f);
        private static readonly Vector3 PlugLocal = new Vector3(0.21f, 0f, -0.037f);
        private static readonly Vector3 WrenchTipLocal = new Vector3(0f, 0.148f, 0.012f);

        /// <summary>
        /// Stored as Color32 bytes; each has alpha 0xFF, so all are fully opaque.
        /// </summary>
        private static readonly Color32 ColCurrent = new Color32(0xE8, 0x6C, 0x5A, 0xFF);
        private static readonly Color32 ColCurrentOver = new Color32(0xD8, 0x38, 0x26, 0xFF);
        private static readonly Color32 ColInside = new Color32(0xD2, 0xFA, 0xFC, 0xFF);
        private static readonly Color32 ColInsideOver = new Color32(0x55, 0xDC, 0xE8, 0xFF);
        private static readonly Color32 ColEmpty = new Color32(0x50, 0x23, 0x26, 0xFF);
        private static readonly Color32 ColTarget = new Color32(0x14, 0x5F, 0x6E, 0xFF);
        private static readonly Color32 ColStub = new Color32(0x46, 0x06, 0x0A, 0xFF);
        private static readonly Color32 ColSeam = new Color32(0x08, 0x08, 0x0A, 0xFF);
        private static readonly Color32 ColLamp = new Color32(0xF5, 0xFE, 0xFF, 0xFF);
        private static readonly Color32 ColIcon = new Color32(0xCD, 0xFA, 0xE1, 0xFF);
        private static readonly Color32 ColIconDim = new Color32(0x06, 0x2D, 0x12, 0xFF);
        private static readonly Color32 ColIconDone = new Color32(0xFD, 0xF3, 0xC6, 0xFF);

        private class Item
        {
            public Poolee poolee;
            public Rigidbody rb;
            public Transform art;
            public Transform col;
            public bool haveQ;
            public bool kin;
            public Quaternion artRot = Quaternion.identity;
            public Quaternion colRot = Quaternion.identity;
            /// <summary>
            /// The default relative rotation is a half turn about Y, not identity like artRot and
            /// colRot.
            /// </summary>
            public Quaternion qRel = Quaternion.Euler(0f, 180f, 0f);
            public Transform maskoff;
            public Transform maskT;
            public bool locked;
            public bool lockedMine;
            public Collider gripCol;
            /// <summary>
            /// Being readonly, the list instance stays the same for the Item's life; only its
            /// contents can change.
            /// </summary>
            public readonly List<(Collider a, Collider b)> ignored = new List<(Collider a, Collider b)>();
            /// <summary>
            /// dumpAt, since and snatchAt start at -1, below any non-negative time, while restoreAt
            /// keeps the default 0.
            /// </summary>
            public float dumpAt = -1f;
            public float since = -1f;
            public Behaviour[] offScripts;
            public Transform putOn;
            public Behaviour[] onScripts;
            public bool putTried;
            public Hand snatchHand;
            public float snatchAt = -1f;
            public float restoreAt;
            public Renderer mr;
            public bool wornByThis;
            public Grip grip;
            public bool watching;
            public bool gripHeld;
            public bool sqL, sqR;
        }

        private class Pallet
        {
            public Poolee poolee;
            public Collider[] cols;
            public Renderer art;
            public bool ignoring;
            /// <summary>
            /// Keyed by int, with the Collider as the value; Add throws on a repeated key, while
            /// the indexer overwrites it.
            /// </summary>
            public readonly Dictionary<int, Collider> extra = new Dictionary<int, Collider>();
            public float nextApply;
            public GameObject holo;
            public WarpMesh box;
            public bool bent;
        }

        private class WarpMesh
        {
            public Mesh mesh;
            public Vector3[] home;
            /// <summary>
            /// home is a managed array, while cur is an Il2CppStructArray, a buffer held on the
            /// IL2CPP side; both start unset and must be filled before use.
            /// </summary>
            public Il2CppStructArray<Vector3> cur;
        }

        private class PhaseBeam
        {
            /// <summary>
            /// These are System.Numerics.Vector3, not UnityEngine.Vector3, so values passed to
            /// Unity APIs need explicit conversion.
            /// </summary>
            public System.Numerics.Vector3 a, b, da, db;
            public float s;
            public bool reacts, away;
        }

        private class PhasePanel
        {
            public Transform t;
            public Vector3 off;
            public Quaternion rot;
            public float phase;
        }

        private class Panel
        {
            public Poolee poolee;
            public Rigidbody rb;
            public Transform root;
            /// <summary>
            /// The two-slot arrays run in parallel by channel index 0 or 1, matching the two bands
            /// (lo0/hi0, lo1/hi1) a Layout carries; the six-slot soft arrays also run together.
            /// </summary>
            public float[] lvl = new float[2];
            public float[] bandLo = new float[2];
            public float[] bandHi = new float[2];
            public float drive;
            public float leak;
            public float swingT = -1f;
            public bool solved;
            public float inBandT;
            public int stop;
            public float dial;
            public bool stepBack;
            public float nextStepAt;
            public float swingFrom;
            public float[] glow = new float[2];
            public float[] glowShown = new float[2];
            /// <summary>
            /// fillK and overK start at 1 per channel, while the other per-channel floats start at
            /// 0.
            /// </summary>
            public float[] fillK = { 1f, 1f };
            public float[] overK = { 1f, 1f };
            public float[] softK = new float[6];
            public PipeCut[] red = new PipeCut[2];
            public PipeCut[] band = new PipeCut[2];
            public PipeCut[] fill = new PipeCut[2];
            public PipeCut[] over = new PipeCut[2];
            public PipeCut[] ringA = new PipeCut[2];
            public PipeCut[] ringB = new PipeCut[2];
            public PipeCut[] soft = new PipeCut[6];
            public Material[] fillM = new Material[2];
            public Material[] overM = new Material[2];
            public Material[] softM = new Material[6];
            public int[] look = new int[2];
            public Renderer icon;
            public GameObject plug;
            public GameObject help;
            public GameObject[] lamps = new GameObject[2];
            public MeshFilter artMf;
            public AudioSource hum;
            public Transform lid;
            public CapsuleCollider cap;
            public Light light;
            public bool lidUp;
            public float lidY;
            public float lidFrom;
            /// <summary>
            /// lidT, swingT, headAt, loopAt and tailAt all start at -1, while lidY, lidFrom and the
            /// other floats start at 0.
            /// </summary>
            public float lidT = -1f;
            public float lightLvl;
            public float lightFrom;
            public AudioSource tubeFill;
            public AudioSource tubeEmpty;
            public AudioSource tubeBoth;
            public AudioSource conduit;
            public float headAt = -1f;
            public float loopAt = -1f;
            public float tailAt = -1f;
            public bool session;
            public bool wasActive;
            public bool placed;
            public float placeAt;
            public Vector3 pos;
            public Quaternion rot;
        }

        private class Wrench
        {
            public Poolee poolee;
            public Rigidbody rb;
            public Transform root;
            public Grip grip;
            /// <summary>
            /// into holds a reference to a Panel record, so the wrench and the panel list see the
            /// same object, not a copy.
            /// </summary>
            public Panel into;
            public bool held;
            public float noInsertUntil;
            public bool refused;
            public bool drawn;
            public float insertAt;
            public Vector3 fromPos;
            public Quaternion fromRot;
            public bool twisting;
            public bool useRight;
            public Vector3 lastDir;
            public float dialAtGrab;
            public float twist;
            /// <summary>
            /// stowAt starts at -1, like the Item and Panel time fields.
            /// </summary>
            public float stowAt = -1f;
        }

        private class PipeCut
        {
            public Mesh mesh;
            public Vector3[] V, N;
            public Vector2[] U;
            public int[] I;
            public float len;
            /// <summary>
            /// range holds four entries, all starting at -1; len and grow start at 0.
            /// </summary>
            public float[] range = { -1f, -1f, -1f, -1f };
            public float grow;
        }

        /// <summary>
        /// Bundles the Mod and a size into one value, so both travel as a single argument.
        /// </summary>
        private struct FxQuadArgs { public Mod mod; public Vector3 size; }

        /// <summary>
        /// One polygon vertex: position, normal and texture coordinate kept together.
        /// </summary>
        private struct Pt { public Vector3 p, n; public Vector2 u; }

        /// <summary>
        /// Static, so every Mod instance shares these lists and their contents carry over from one
        /// use to the next; _polyA and _polyB start with capacity 8 and grow past it as needed.
        /// </summary>
        private static readonly List<Vector3> _cutV = new List<Vector3>();
        private static readonly List<Vector3> _cutN = new List<Vector3>();
        private static readonly List<Vector2> _cutU = new List<Vector2>();
        private static readonly List<int> _cutI = new List<int>();
        private static readonly List<Pt> _polyA = new List<Pt>(8);
        private static readonly List<Pt> _polyB = new List<Pt>(8);

        // lid_rise, lid_fall
        private static readonly float[] LidRise = { 0f, 0.0725f, 0.281f, 0.595f, 1f };
        /// <summary>
        /// Both climb from 0 to 1 over five entries, LidFall more slowly at first (0.033 against
        /// 0.0725 at the second entry).
        /// </summary>
        private static readonly float[] LidFall = { 0f, 0.033f, 0.172f, 0.474f, 1f };

        /// <summary>
        /// Four ascending values from 0 to 180; ClickClips also holds four names.
        /// </summary>
        private static readonly float[] Stops = { 0f, 68f, 111f, 180f };
        private static readonly string[] ClickClips =
        {
            "switch_turn1.wav", "switch_turn2.wav", "switch_turn3.wav", "switch_turn4.wav"
        };

        /// <summary>
        /// A rectangular float[,], so every row must have nine values, and GetLength(0) gives the
        /// seven rows.
        /// </summary>
        private static readonly float[,] SeatKeys = new float[,]
        {
            {  0.000f, -2.68f, 16.59f,  -0.007f,  0.122f, -0.992f, -0.059f, 0.991f,  0.123f },
            { -0.120f, -2.66f, 16.45f,  -0.001f,  0.121f, -0.993f, -0.010f, 0.993f,  0.121f },
            { -0.180f, -1.97f, 16.13f,   0.001f,  0.071f, -0.997f,  0.014f, 0.997f,  0.071f },
            { -0.120f, -0.71f, 14.15f,   0.000f, -0.006f, -1.000f, -0.055f, 0.998f, -0.006f },
            { -0.110f,  0.06f, 13.20f,   0.005f, -0.045f, -0.999f, -0.106f, 0.993f, -0.045f },
            { -0.140f, -0.38f, 13.44f,   0.000f, -0.008f, -1.000f, -0.017f, 1.000f, -0.008f },
            { -0.150f, -0.49f, 13.40f,   0.000f, 0.000f,  -1.000f,  0.000f, 1.000f,  0.000f }
        };

        /// <summary>
        /// A struct, so reading one from Layouts copies it, and changing the copy leaves the array
        /// entry unchanged.
        /// </summary>
        private struct Layout
        {
            public string name;
            public float lo0, hi0, lo1, hi1, leak;
        }

        /// <summary>
        /// In every layout both bands lie within 0..1 with lo below hi; band widths are 0.25, 0.30
        /// and 0.20, and leak is 0.10, 0.10 and 0.25.
        /// </summary>
        private static readonly Layout[] Layouts =
        {
            new Layout { name = "Gator Golf 1A", lo0 = 0.60f, hi0 = 0.85f, lo1 = 0.50f, hi1 = 0.75f, leak = 0.10f },
            new Layout { name = "Food court",    lo0 = 0.20f, hi0 = 0.50f, lo1 = 0.65f, hi1 = 0.95f, leak = 0.10f },
            new Layout { name = "Gator Golf 2A", lo0 = 0.10f, hi0 = 0.30f, lo1 = 0.70f, hi1 = 0.90f, leak = 0.25f }
        };

        /// <summary>
        /// Each of the three lists holds four clip names.
        /// </summary>
        private static readonly string[] InteractClips = { "conduit_interact1.wav", "conduit_interact2.wav", "conduit_interact3.wav", "conduit_interact4.wav" };
        private static readonly string[] HeadClips     = { "conduit_head1.wav",     "conduit_head2.wav",     "conduit_head3.wav",     "conduit_head4.wav" };
        private static readonly string[] TailClips     = { "conduit_tail1.wav",     "conduit_tail2.wav",     "conduit_tail3.wav",     "conduit_tail4.wav" };
    }
}
