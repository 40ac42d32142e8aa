/*
 * Turns packed binary mesh resources into Unity meshes and builds flat-colour and face materials
 * whose texture and emission are worked out by inverting sRGB encoding and a filmic tonemap curve,
 * so a requested on-screen colour shows up close to as asked. Calibrate produces the texture
 * colour and gain. Paint applies them to a material, and RepaintOnBrightness reruns Paint over
 * every cached material when the brightness setting changes. For pipes, Shape loads a mesh once
 * per PipeCut and SetRange rebuilds that cut's visible mesh from up to two x intervals, clipping
 * straddling triangles with ClipX. ClearPuzzle releases panel and wrench state.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;

namespace VannyMask;

public partial class Mod : MelonMod
{
    /// <summary>
    /// Buffer layout: int32 vertex count nv at offset 0, int32 index count ni at 4, then nv
    /// positions (12 bytes each), nv normals (12), nv UVs (8) and ni int32 indices, read in machine
    /// byte order. Example: nv=3, ni=3 puts normals at 44, UVs at 80, indices at 104, and needs 116
    /// bytes. A shorter buffer makes BitConverter throw.
    /// </summary>
    private static void ReadMesh(byte[] b, out Vector3[] V, out Vector3[] N, out Vector2[] U, out int[] I)
    {
        float F(int k) { return BitConverter.ToSingle(b, k); }
        int nv = BitConverter.ToInt32(b, 0), ni = BitConverter.ToInt32(b, 4); int o = 8;
        V = new Vector3[nv]; N = new Vector3[nv]; U = new Vector2[nv]; I = new int[ni];
        for (int k = 0; k < nv; k++)
            V[k] = new Vector3(F(o + 12 * k), F(o + 12 * k + 4), F(o + 12 * k + 8));
        o += 12 * nv;
        for (int k = 0; k < nv; k++)
            N[k] = new Vector3(F(o + 12 * k), F(o + 12 * k + 4), F(o + 12 * k + 8));
        o += 12 * nv;
        for (int k = 0; k < nv; k++)
            U[k] = new Vector2(F(o + 8 * k), F(o + 8 * k + 4));
        o += 8 * nv;
        for (int k = 0; k < ni; k++)
            I[k] = BitConverter.ToInt32(b, o + 4 * k);
    }

    /// <summary>
    /// Copies the managed arrays into Il2Cpp struct arrays, the type the mesh setters take here.
    /// Normals come from the data, so only bounds are recalculated.
    /// </summary>
    private static Mesh MakeMesh(string name, Vector3[] V, Vector3[] N, Vector2[] U, int[] I)
    {
        var vs = new Il2CppStructArray<Vector3>(V.Length); var ns = new Il2CppStructArray<Vector3>(N.Length); var us = new Il2CppStructArray<Vector2>(U.Length);
        for (int k = 0; k < V.Length; k++) { vs[k] = V[k]; ns[k] = N[k]; us[k] = U[k]; }
        var ts = new Il2CppStructArray<int>(I.Length);
        for (int k = 0; k < I.Length; k++) ts[k] = I[k];
        var me = new Mesh { name = name, hideFlags = HideFlags.DontUnloadUnusedAsset };
        // Default 16-bit indices cannot address more than 65535 vertices. The format is switched
        // before triangles are assigned on the next line, because that order matters.
        if (V.Length > 65000) me.indexFormat = IndexFormat.UInt32;
        me.vertices = vs; me.normals = ns; me.uv = us; me.triangles = ts;
        me.RecalculateBounds();
        return me;
    }

    private Mesh ResMesh(string name)
    {
        // WasCollected catches wrappers whose native mesh has been destroyed, so such entries are
        // rebuilt rather than returned.
        if (_meshes.TryGetValue(name, out Mesh m) && m != null && !m.WasCollected) return m;
        byte[] b = Res(name);
        // A missing resource is not cached, so every later call retries the load and warns again.
        if (b == null) { LoggerInstance.Warning("missing mesh " + name); return null; }
        ReadMesh(b, out Vector3[] V, out Vector3[] N, out Vector2[] U, out int[] I);
        m = MakeMesh(name, V, N, U, I);
        _meshes[name] = m;
        return m;
    }

    /// <summary>
    /// A 2x2 single-colour texture serves as both base and emission map. _litSh must already be set
    /// through EnsureLit.
    /// </summary>
    private Material SolidMat(Color c, float emis, float amb = 1f)
    {
        var tx = new Texture2D(2, 2, TextureFormat.RGBA32, false) { hideFlags = HideFlags.DontUnloadUnusedAsset };
        var cs = new Color32[4];
        for (int k = 0; k < 4; k++) cs[k] = c;
        tx.SetPixels32(cs); tx.Apply();
        var m = new Material(_litSh) { hideFlags = HideFlags.DontUnloadUnusedAsset };
        m.SetTexture("_BaseMap", tx);
        m.SetTexture("_Emis", tx);
        m.SetFloat("_EmisAmt", emis);
        m.SetFloat("_Ambient", amb);
        return m;
    }

    /// <summary>
    /// Standard sRGB decode and encode, each on one channel in 0..1.
    /// </summary>
    private static float ToLinear(float c) { return c <= 0.04045f ? c / 12.92f : Mathf.Pow((c + 0.055f) / 1.055f, 2.4f); }
    private static float ToSrgb(float c) { return c <= 0.0031308f ? c * 12.92f : 1.055f * Mathf.Pow(c, 1f / 2.4f) - 0.055f; }

    /// <summary>
    /// Rational filmic curve. With these constants, x=0 gives D*E/(D*F) - E/F = 0, so black stays
    /// black.
    /// </summary>
    private static float NeutralCurve(float x)
    {
        const float A = 0.2f, B = 0.29f, C = 0.24f, D = 0.272f, E = 0.02f, F = 0.3f;
        return (x * (A * x + C * B) + D * E) / (x * (A * x + B) + D * F) - E / F;
    }

    private static float Untonemap(float screen)
    {
        // w scales the curve so an input of 5.3 comes out as exactly 1 after the outer multiply by
        // w.
        float w = 1f / NeutralCurve(5.3f);
        float lo = 0f, hi = 12f;
        // Bisection over [0,12] finds x with NeutralCurve(x*w)*w ≈ screen. Thirty-two halvings
        // narrow the bracket to 12/2^32. Targets above what x=12 reaches come back just under 12.
        for (int k = 0; k < 32; k++)
        {
            float mid = 0.5f * (lo + hi);
            if (NeutralCurve(mid * w) * w < screen) lo = mid; else hi = mid;
        }
        return 0.5f * (lo + hi);
    }

    /// <summary>
    /// Falls back to 1 when the preference is absent and clamps to [0.2, 3].
    /// </summary>
    private float PuzzleGain => Mathf.Clamp(_puzzleBright != null ? _puzzleBright.Value : 1f, 0.2f, 3f);

    // paint math
    // -----------------------------------------------------
    private float Calibrate(Color32 screen, out Color32 tex)
    {
        // Each channel goes sRGB to linear, then through the inverse tonemap, then is multiplied
        // by the gain.
        float g = PuzzleGain;
        float lr = Untonemap(ToLinear(screen.r / 255f)) * g, lg = Untonemap(ToLinear(screen.g / 255f)) * g, lb = Untonemap(ToLinear(screen.b / 255f)) * g;
        // If any channel exceeds 1, all three are divided by the largest one, which keeps their
        // ratio inside texture range. The divisor is returned as the extra brightness. Example:
        // linear (2, 1, 0.5) gives scale 2 and texture (1, 0.5, 0.25) re-encoded to sRGB. If every
        // channel is at most 1, scale is 1.
        float scale = Mathf.Max(1f, Mathf.Max(lr, Mathf.Max(lg, lb)));
        tex = new Color32(
            (byte)Mathf.RoundToInt(255f * ToSrgb(lr / scale)),
            (byte)Mathf.RoundToInt(255f * ToSrgb(lg / scale)),
            (byte)Mathf.RoundToInt(255f * ToSrgb(lb / scale)), 255);
        return scale;
    }

    /// <summary>
    /// Packs RGB into 24 bits and ignores alpha, e.g. (255,128,0) becomes 0xFF8000.
    /// RepaintOnBrightness unpacks it again.
    /// </summary>
    private static int Key(Color32 c) { return (c.r << 16) | (c.g << 8) | c.b; }

    private float Paint(Material m, Color32 c)
    {
        float gain = Calibrate(c, out Color32 tx);
        Texture2D tex;
        // Textures are cached by the calibrated colour, so different requested colours that
        // calibrate alike share one texture.
        if (!_flatTex.TryGetValue(Key(tx), out tex) || tex == null || tex.WasCollected)
        {
            tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { hideFlags = HideFlags.DontUnloadUnusedAsset };
            var cs = new Color32[4];
            for (int k = 0; k < 4; k++) cs[k] = tx;
            tex.SetPixels32(cs); tex.Apply();
            _flatTex[Key(tx)] = tex;
        }
        m.SetTexture("_BaseMap", tex);
        m.SetTexture("_Emis", tex);
        // Emission amount is scale minus one, so it is zero unless some channel needed boosting.
        m.SetFloat("_EmisAmt", gain - 1f);
        m.SetFloat("_Ambient", 1f);
        return gain;
    }

    /// <summary>
    /// A new material outside _flatMats. The caller owns it, and brightness changes do not repaint
    /// it.
    /// </summary>
    private Material OwnFlat(Color32 c)
    {
        var m = new Material(_litSh) { hideFlags = HideFlags.DontUnloadUnusedAsset, renderQueue = WorldQueue };
        Paint(m, c);
        return m;
    }

    private Material Flat(Color32 c)
    {
        // Cached by the requested colour, not the calibrated one, so RepaintOnBrightness can
        // recover the original colour from the key.
        if (_flatMats.TryGetValue(Key(c), out Material m) && m != null && !m.WasCollected) return m;
        return _flatMats[Key(c)] = OwnFlat(c);
    }

    // the sliders
    // -----------------------------------------------------
    private void RepaintOnBrightness()
    {
        float g = PuzzleGain;
        // Exits early when the clamped gain has not changed since the last repaint.
        if (g == _flatGain) return;
        _flatGain = g;
        foreach (var kv in _flatMats)
        {
            if (kv.Value == null || kv.Value.WasCollected) continue;
            // Rebuilds the requested colour from the key and recalibrates at the new gain.
            Paint(kv.Value, new Color32((byte)(kv.Key >> 16), (byte)(kv.Key >> 8), (byte)kv.Key, 255));
        }
        // Same emission formula FaceMat uses when it creates the material.
        if (_faceMat != null && !_faceMat.WasCollected) _faceMat.SetFloat("_EmisAmt", 2f * g - 1f);
        // Sets both look entries of every panel to -1.
        foreach (var p in _panels) p.look[0] = p.look[1] = -1;
    }

    private Material FaceMat()
    {
        if (_faceMat != null && !_faceMat.WasCollected) return _faceMat;
        byte[] b = Res("plate_face.png");
        if (b == null) { LoggerInstance.Warning("missing texture plate_face.png"); return null; }
        var tx = new Texture2D(2, 2, TextureFormat.RGBA32, true) { hideFlags = HideFlags.DontUnloadUnusedAsset };
        // LoadImage replaces the 2x2 placeholder with the decoded image size.
        ImageConversion.LoadImage(tx, b);
        // 256-entry table applied per channel: sRGB to linear, inverse tonemap, halved, capped at
        // 1, back to sRGB. Alpha is forced to 255.
        var times = new byte[256];
        for (int k = 0; k < 256; k++)
            times[k] = (byte)Mathf.RoundToInt(255f * ToSrgb(Mathf.Min(1f, 0.5f * Untonemap(ToLinear(k / 255f)))));
        var cs = tx.GetPixels32();
        for (int k = 0; k < cs.Length; k++)
        {
            var c = cs[k];
            cs[k] = new Color32(times[c.r], times[c.g], times[c.b], 255);
        }
        tx.SetPixels32(cs);
        // The texture was created with mipmaps, so Apply(true) rebuilds them from the remapped
        // pixels.
        tx.Apply(true);
        tx.wrapMode = TextureWrapMode.Clamp;
        tx.anisoLevel = 4;
        var m = new Material(_litSh) { hideFlags = HideFlags.DontUnloadUnusedAsset, renderQueue = WorldQueue };
        m.SetTexture("_BaseMap", tx);
        m.SetTexture("_Emis", tx);
        m.SetFloat("_EmisAmt", 2f * PuzzleGain - 1f);
        m.SetFloat("_Ambient", 1f);
        return _faceMat = m;
    }

    private Mesh FaceMesh(string name, float grow, float uvScale)
    {
        // The "face:" prefix keeps this entry apart from ResMesh's unmodified mesh of the same
        // resource. grow and uvScale are not in the key, so the first call's values stay cached.
        string key = "face:" + name;
        if (_meshes.TryGetValue(key, out Mesh m) && m != null && !m.WasCollected) return m;
        byte[] b = Res(name);
        if (b == null) { LoggerInstance.Warning("missing mesh " + name); return null; }
        ReadMesh(b, out Vector3[] V, out Vector3[] N, out Vector2[] U, out int[] I);
        for (int k = 0; k < V.Length; k++)
        {
            // Pushes each vertex out along its normal by grow and scales UVs uniformly.
            V[k] = V[k] + N[k] * grow;
            U[k] = new Vector2(U[k].x * uvScale, U[k].y * uvScale);
        }
        m = MakeMesh(key, V, N, U, I);
        _meshes[key] = m;
        return m;
    }

    private void DropPanelAssets(Panel pn)
    {
        // Destroys each panel's material arrays and every PipeCut mesh. Entries already null or
        // collected are skipped.
        foreach (var arr in new[] { pn.fillM, pn.overM, pn.softM })
            foreach (var m in arr)
                if (m != null && !m.WasCollected) UnityEngine.Object.Destroy(m);
        foreach (var cuts in new[] { pn.red, pn.band, pn.fill, pn.over, pn.soft, pn.ringA, pn.ringB })
            foreach (var pc in cuts)
                if (pc != null && pc.mesh != null && !pc.mesh.WasCollected) UnityEngine.Object.Destroy(pc.mesh);
    }

    private static void Unfreeze(Wrench w)
    {
        try
        {
            // Only wrenches with into set are made non-kinematic again. Exceptions are swallowed
            // so one broken wrench does not stop the loop.
            if (w.into != null && w.rb != null && !w.rb.WasCollected) w.rb.isKinematic = false;
        }
        catch { }
    }

    private void ClearPuzzle()
    {
        ShowAfterRadialMenu();
        foreach (var pn in _panels)
        {
            try
            {
                // Panels whose root is gone get their materials and meshes destroyed here.
                if (pn.root == null || pn.root.WasCollected) { DropPanelAssets(pn); continue; }
                // Solved panels still active in the hierarchy have their poolee instance ID kept
                // in _keepSolved.
                if (pn.solved && pn.poolee != null && !pn.poolee.WasCollected && pn.poolee.gameObject.activeInHierarchy)
                    _keepSolved.Add(pn.poolee.GetInstanceID());
            }
            catch { }
        }
        foreach (var w in _wrenches) Unfreeze(w);
        // Lists are cleared only after each panel and wrench has been visited above.
        _panels.Clear();
        _wrenches.Clear();
        StopStereoHum();
        _prevInh = false;
        _arWarned = false;
    }

    // BUILD
    // -----------------------------------------------------
    private bool EnsureLit()
    {
        // Load is attempted only while no shader is known. The shader is taken from the first
        // renderer under the mask prefab, inactive ones included.
        if (_litSh == null && Load() && _maskPrefab != null)
        {
            var r = _maskPrefab.GetComponentInChildren<Renderer>(true);
            if (r != null && r.sharedMaterial != null) _litSh = r.sharedMaterial.shader;
        }
        // Callers must check this result, since the material builders use _litSh directly.
        return _litSh != null;
    }

    private GameObject Show(Transform parent, string name, Mesh mesh, Material mat, Vector3 pos)
    {
        var g = new GameObject(name);
        // worldPositionStays=false, so pos is interpreted in the parent's space.
        g.transform.SetParent(parent, false);
        g.transform.localPosition = pos;
        g.AddComponent<MeshFilter>().sharedMesh = mesh;
        var mr = g.AddComponent<MeshRenderer>(); mr.sharedMaterial = mat; mr.shadowCastingMode = ShadowCastingMode.Off;
        return g;
    }

    private PipeCut Cut(Transform parent, string name, string res, Material mat, Vector3 pos, float grow)
    {
        var pc = new PipeCut { grow = grow };
        // On a missing resource it returns null and no GameObject is created.
        if (!Shape(pc, res)) return null;
        // Starts empty and gets its geometry from SetRange.
        pc.mesh = new Mesh { name = name, hideFlags = HideFlags.DontUnloadUnusedAsset };
        Show(parent, name, pc.mesh, mat, pos);
        return pc;
    }

    private bool Shape(PipeCut pc, string res)
    {
        byte[] b = Res(res);
        if (b == null) return false;
        ReadMesh(b, out Vector3[] V, out Vector3[] N, out Vector2[] U, out int[] I);
        for (int k = 0; k < V.Length; k++) V[k] = V[k] + N[k] * pc.grow;
        pc.V = V; pc.N = N; pc.U = U; pc.I = I; pc.len = 0f;
        // len is the largest x, starting from 0, and SetRange reads ranges as fractions of it.
        for (int k = 0; k < V.Length; k++) pc.len = Mathf.Max(pc.len, V[k].x);
        // -1 differs from any real range by more than Same's tolerance, so the next SetRange
        // always rebuilds.
        for (int k = 0; k < 4; k++) pc.range[k] = -1f;
        return true;
    }

    private void ShapeRows(Panel pn)
    {
        for (int i = 0; i < 2; i++)
        {
            // Random.Range with ints excludes the max: row 0 picks pipe2 to pipe4, row 1 picks
            // pipe3 or pipe4. Every cut in a row is reshaped from the same mesh, so they line up.
            string res = $"pipe{UnityEngine.Random.Range(i == 0 ? 2 : 3, 5)}.mesh";
            foreach (var pc in new[] { pn.red[i], pn.band[i], pn.fill[i], pn.over[i], pn.ringA[i], pn.ringB[i] })
                if (pc != null) Shape(pc, res);
            for (int j = 0; j < 3; j++)
                if (pn.soft[i * 3 + j] != null) Shape(pn.soft[i * 3 + j], res);
        }
    }

    /// <summary>
    /// One-plane polygon clip at x, interpolating position, normal and UV at each crossing. The
    /// result is written to res.
    /// </summary>
    private static void ClipX(List<Pt> poly, List<Pt> res, float x, bool keepGreater)
    {
        res.Clear();
        for (int k = 0; k < poly.Count; k++)
        {
            Pt a = poly[k], b = poly[(k + 1) % poly.Count];
            bool ia = keepGreater ? a.p.x >= x : a.p.x <= x;
            bool ib = keepGreater ? b.p.x >= x : b.p.x <= x;
            if (ia) res.Add(a);
            if (ia != ib)
            {
                // ia != ib means a and b lie on opposite sides of x, so their x values differ and
                // the divisor is never zero.
                float t = (x - a.p.x) / (b.p.x - a.p.x);
                res.Add(new Pt { p = Vector3.Lerp(a.p, b.p, t), n = Vector3.Lerp(a.n, b.n, t), u = Vector2.Lerp(a.u, b.u, t) });
            }
        }
    }

    private static void SetRange(PipeCut pc, float a0, float b0, float a1 = 0f, float b1 = 0f)
    {
        // The range values are fractions of len: two intervals, (a0,b0) and (a1,b1).
        if (pc == null) return;
        float[] r = pc.range;
        // Skips the rebuild when the new range is close to the current one.
        if (Same(pc, r[0], r[1], a0, b0) && Same(pc, r[2], r[3], a1, b1)) return;
        r[0] = a0; r[1] = b0; r[2] = a1; r[3] = b1;
        // Static scratch lists shared by every call, so calls must not overlap.
        var cv = _cutV; var cn = _cutN; var cu = _cutU; var ci = _cutI;
        cv.Clear(); cn.Clear(); cu.Clear(); ci.Clear();
        for (int rg = 0; rg < 2; rg++)
        {
            float lo = r[2 * rg] * pc.len, hi = r[2 * rg + 1] * pc.len;
            // Intervals shorter than 0.0005 units produce nothing.
            if (hi - lo < 0.0005f) continue;
            // Endpoints at 0 or 1 are pushed past the mesh so geometry at the very ends is never
            // clipped. Example: len 2 and range (0.25, 1) gives lo 0.5 and hi 3.
            if (r[2 * rg] <= 0f) lo = -1f;
            if (r[2 * rg + 1] >= 1f) hi = pc.len + 1f;
            for (int t = 0; t < pc.I.Length; t += 3)
            {
                int i0 = pc.I[t], i1 = pc.I[t + 1], i2 = pc.I[t + 2];
                float x0 = pc.V[i0].x, x1 = pc.V[i1].x, x2 = pc.V[i2].x;
                float mn = Mathf.Min(x0, Mathf.Min(x1, x2)), mx = Mathf.Max(x0, Mathf.Max(x1, x2));
                if (mx < lo || mn > hi) continue;
                int b0i = cv.Count;
                // Triangles fully inside are copied whole. Vertices are appended per triangle,
                // never shared.
                if (mn >= lo && mx <= hi)
                {
                    for (int k = 0; k < 3; k++)
                    {
                        int i = pc.I[t + k];
                        cv.Add(pc.V[i]); cn.Add(pc.N[i]); cu.Add(pc.U[i]);
                        ci.Add(b0i + k);
                    }
                    continue;
                }
                _polyA.Clear();
                for (int k = 0; k < 3; k++)
                {
                    int i = pc.I[t + k];
                    _polyA.Add(new Pt { p = pc.V[i], n = pc.N[i], u = pc.U[i] });
                }
                // Clips against lo and then hi. A triangle crossing both planes can become a
                // pentagon.
                ClipX(_polyA, _polyB, lo, true);
                if (_polyB.Count < 3) continue;
                ClipX(_polyB, _polyA, hi, false);
                if (_polyA.Count < 3) continue;
                foreach (var q in _polyA)
                {
                    cv.Add(q.p); cn.Add(q.n); cu.Add(q.u);
                }
                // Fan-triangulates the convex clipped polygon from its first vertex.
                for (int k = 1; k + 1 < _polyA.Count; k++)
                {
                    ci.Add(b0i); ci.Add(b0i + k); ci.Add(b0i + k + 1);
                }
            }
        }
        var V = new Il2CppStructArray<Vector3>(cv.Count); var N = new Il2CppStructArray<Vector3>(cv.Count); var U = new Il2CppStructArray<Vector2>(cv.Count);
        for (int k = 0; k < cv.Count; k++) { V[k] = cv[k]; N[k] = cn[k]; U[k] = cu[k]; }
        var I = new Il2CppStructArray<int>(ci.Count);
        for (int k = 0; k < ci.Count; k++) I[k] = ci[k];
        // Clear comes first so the old triangles never index past the new, possibly shorter,
        // vertex array.
        pc.mesh.Clear();
        pc.mesh.vertices = V; pc.mesh.normals = N; pc.mesh.uv = U; pc.mesh.triangles = I;
        pc.mesh.RecalculateBounds();
    }

    private static bool Same(PipeCut pc, float a, float b, float na, float nb)
    {
        // Both endpoints must be within 0.004, and the old and new intervals must agree on being
        // empty under the 0.0005 length rule.
        return Mathf.Abs(a - na) < 0.004f && Mathf.Abs(b - nb) < 0.004f &&
               (b - a) * pc.len < 0.0005f == (nb - na) * pc.len < 0.0005f;
    }

    // puzzle
    // -----------------------------------------------------
    private void AddWrench(Poolee p)
    {
        // The Rigidbody comes from the poolee itself, otherwise from its children. The grip search
        // includes inactive children.
        _wrenches.Add(new Wrench
        {
            poolee = p, root = p.transform,
            rb = p.GetComponent<Rigidbody>() ?? p.GetComponentInChildren<Rigidbody>(),
            grip = p.GetComponentInChildren<Grip>(true)
        });
        LoggerInstance.Msg("Faz Wrench spawned");
    }
}
