/*
 * Drives the feedback shown and heard while the player's head or body passes through a pallet.
 * Collider bounds give an overlap test, and a point-in-box test in the pallet's own frame gives an
 * inside test. Entering or leaving plays debounced one-shots over a fading loop. A per-pallet grid
 * shell bulges away from the head. A lazily built lattice, halo and panel-deck rig is rewritten
 * every frame. EnsurePhaseMats must succeed before BuildPhaseFx runs, and PhaseEffects calls both
 * on demand. State such as _inPallet, _near, _deep, _beams and _panels42 carries over between
 * frames, so fades and flinches continue across calls.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;

namespace VannyMask
{
    public partial class Mod : MelonMod
    {
        // any pallet collider touching any active rig collider
        private bool Overlaps(Pallet pl)
        {
            // Every pallet collider is paired with every rig collider, comparing axis-aligned
            // world bounds, so this is a coarse box test rather than an exact shape test; the
            // first intersecting pair returns. Disabled or inactive rig colliders are skipped.
            foreach (Collider c in pl.cols)
                foreach (Collider e in _rigCols)
                    if (c != null && e != null && e.enabled && e.gameObject.activeInHierarchy
                        && c.bounds.Intersects(e.bounds))
                        return true;

            // Also reached when either collider list is empty.
            return false;
        }

        // ------------------------- in-pallet detection ---------------------------
        // The camera or any body collider centre inside the pallet box, widened by a margin.
        private static bool InBox(Transform t, Vector3 world, float m)
        {
            // InverseTransformPoint includes the pallet's rotation and scale, so one axis-aligned
            // comparison against PalletMin/PalletMax works at any orientation; the margin m is
            // therefore in local units.
            Vector3 l = t.InverseTransformPoint(world);
            // Comparisons are strict, so a point exactly on the widened face counts as outside; a
            // negative m shrinks the box.
            return l.x > PalletMin.x - m && l.x < PalletMax.x + m
                && l.y > PalletMin.y - m && l.y < PalletMax.y + m
                && l.z > PalletMin.z - m && l.z < PalletMax.z + m;
        }

        private bool BodyInside(Pallet pl, Transform cam, float margin)
        {
            // The camera is tested first, so a head already inside returns without walking the
            // body colliders.
            Transform tr = pl.poolee.transform;
            if (InBox(tr, cam.position, margin)) return true;

            foreach (Collider col in _bodyCols)
            {
                // Skips destroyed wrappers and disabled or inactive colliders. Only each
                // collider's bounds centre is tested, so a collider poking in with its centre
                // outside does not count.
                if (col == null || col.WasCollected || !col.enabled || !col.gameObject.activeInHierarchy)
                    continue;
                if (InBox(tr, col.bounds.center, margin)) return true;
            }
            return false;
        }

        // -------------------------------- sounds --------------------------------
        // Picks one of six clip variants, avoiding the last two played of its kind.
        private AudioClip PickPhase(string stem, int[] last)
        {
            // Draws from 1 to 6 (the int Range excludes 7) up to eight times; if every draw
            // repeats one of the last two, the eighth is used anyway. last needs at least two
            // slots.
            int v = 0;
            for (int i = 0; i < 8; i++)
            {
                v = UnityEngine.Random.Range(1, 7);
                if (v != last[0] && v != last[1]) break;
            }
            // Shift history so last[0] is newest: with last = {3,5} and a draw of 4, last becomes
            // {4,3} and the clip is e.g. phase_in4.wav.
            last[1] = last[0];
            last[0] = v;
            // ResClipOpt can give null; the caller checks before playing.
            return ResClipOpt(stem + v + ".wav");
        }

        // One-shot on entering or leaving, each on its own source, plus phase_loop.wav
        // fading in underneath while inside and fading out after.
        private void PhaseSounds(Transform cam, bool inside, float dt)
        {
            float vol = Mathf.Clamp01(_sfxVol.Value);

            // A change is accepted only 0.25 s of unscaled time after the last accepted one. Until
            // then _inPallet keeps its old value, so flicker at the box edge neither retriggers
            // sounds nor stops the fade direction. Unscaled time keeps the window fixed under time
            // scaling.
            if (inside != _inPallet
                && Time.unscaledTime >= _inChanged + 0.25f) // debounce
            {
                _inPallet = inside;
                _inChanged = Time.unscaledTime;
                LoggerInstance.Msg(inside
                    ? "phasing through a pallet"
                    : "left the pallet");

                // Enter and leave use separate sources because pitch is per source; repitching one
                // would also bend a sound still playing on it.
                AudioSource s = inside ? _phaseOne : _phaseOut;
                // Built lazily and rebuilt if the Unity object was destroyed; parented to the
                // camera with spatialBlend 0, so it plays as 2D.
                if (s == null || s.WasCollected)
                {
                    GameObject go = new GameObject("VannyPhaseSfx");
                    go.transform.SetParent(cam, false);
                    s = go.AddComponent<AudioSource>();
                    s.spatialBlend = 0f;
                    s.playOnAwake = false;
                    if (inside) _phaseOne = s;
                    else _phaseOut = s;
                }

                // Pitch ratio is 2^(cents/1200): +100 cents gives about 1.059 and −100 about
                // 0.944.
                s.pitch = Mathf.Pow(2f, UnityEngine.Random.Range(-100f, 100f) / 1200f); // +/-100 cents
                AudioClip c = inside
                    ? PickPhase("phase_in", _lastIn)
                    : PickPhase("phase_out", _lastOut);
                // One-shot volume is the setting times ArOnAt, clamped to 0..1.
                if (c != null)
                    s.PlayOneShot(c, Mathf.Clamp01(vol * ArOnAt));

                if (inside)
                {
                    AudioClip loop = ResClipOpt("phase_loop.wav");
                    // The loop source is made once, silent, and kept after leaving so it can fade
                    // out and be reused.
                    if (loop != null && (_phaseLoop == null || _phaseLoop.WasCollected))
                    {
                        GameObject go = new GameObject("VannyPhaseLoop");
                        go.transform.SetParent(cam, false);
                        _phaseLoop = go.AddComponent<AudioSource>();
                        _phaseLoop.loop = true;
                        _phaseLoop.spatialBlend = 0f;
                        _phaseLoop.playOnAwake = false;
                        _phaseLoop.volume = 0f;
                    }
                    // Restarts only when stopped. Re-entering mid fade-out keeps the running
                    // playback and fades up from its current volume.
                    if (loop != null && !_phaseLoop.isPlaying)
                    {
                        _phaseLoop.clip = loop;
                        _phaseLoop.volume = 0f;
                        _phaseLoop.Play();
                        // Time is set after Play, to a random point up to loop.length ×
                        // MaskGoneAt.
                        _phaseLoop.time = UnityEngine.Random.Range(0f, loop.length * MaskGoneAt); // random start point
                    }
                }
            }

            // Everything below runs on every call, not only on state changes, so the fade advances
            // each frame.
            if (_phaseLoop == null || _phaseLoop.WasCollected) return;
            float lv = vol * 0.45f;
            // Fade-in runs at lv per second, so it reaches full volume in 1 s. Fade-out takes
            // ArOnAt seconds. With a volume setting of 1, lv is 0.45; a setting of 0 fades at that
            // pace, as a step of 0 would leave the loop at its last volume.
            _phaseLoop.volume = Mathf.MoveTowards(
                _phaseLoop.volume,
                _inPallet ? lv : 0f,
                dt * (lv > 0f ? lv : 0.45f) / (_inPallet ? 1f : ArOnAt));
            // Stops only once fully silent; the source object stays for the next entry.
            if (!_inPallet && _phaseLoop.volume <= 0f && _phaseLoop.isPlaying)
                _phaseLoop.Stop();
        }

        // ----------------------------- materials --------------------------------

        // A wire shell material from its build parameters.
        private Material W(Color c, float cell, float width, float fill, float rim, float hot, int queue)
        {
            // Each call creates a separate material instance from _wireSh. The render queue orders
            // the overlays: grid 3021, halo 3022, panels 3025, rails 3026, with higher queues
            // drawn later.
            Material w = Mat(_wireSh);
            w.SetColor("_Color", c);
            w.SetFloat("_Cell", cell);
            w.SetFloat("_Width", width);
            w.SetFloat("_Fill", fill);
            w.SetFloat("_Rim", rim);
            w.SetFloat("_Hot", hot);
            w.renderQueue = queue;
            return w;
        }

        private bool EnsurePhaseMats()
        {
            // A live _mBeam stands for the whole set of five materials built below.
            if (_mBeam != null && !_mBeam.WasCollected) return true;
            // Builds nothing and returns false if either Load or EnsureLit fails; PhaseEffects
            // then skips the rest of that frame's update.
            if (!Load() || !EnsureLit()) return false;

            // Point filtering with clamping makes any UV pick one flat colour. The lattice UVs of
            // 0.25 and 0.75 land on the centres of texel 0 and texel 1.
            Texture2D beamTex = new Texture2D(2, 1, TextureFormat.RGBA32, false)
            {
                hideFlags = HideFlags.DontUnloadUnusedAsset,
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp // left = hot core, right = violet fade
            };
            // Texel 0 is the lighter pink, and texel 1 is the deeper magenta.
            beamTex.SetPixel(0, 0, new Color32(255, 150, 255, 255));
            beamTex.SetPixel(1, 0, new Color32(222, 25, 205, 255));
            beamTex.Apply();

            // Lit shader with emission turned off (black map, amount 0) and ambient at 1.
            _mBeam = Mat(_litSh);
            _mBeam.SetTexture("_BaseMap", beamTex);
            _mBeam.SetTexture("_Emis", Texture2D.blackTexture);
            _mBeam.SetFloat("_EmisAmt", 0f);
            _mBeam.SetFloat("_Ambient", 1f);

            _mHalo = W(new Color(0.75f, 0.05f, 0.72f), 1f, 0.018f, 0f, 0f, 0f, 3022);

            _mBoxGrid = W(new Color(1f, 0.3f, MaskGoneAt), FillRate, 0.045f, 0.06f, 0.3f, 0.2f, 3021);
            _mPanel = W(PanelCol, 0.03f, 0.07f, ArOnAt, 0.25f, ApproachTime, 3025);
            _mBar = W(PanelCol, 10f, 0f, 1.2f, 0.25f, 0f, 3026);
            return true;
        }

        // ------------------------------ visuals ---------------------------------

        // A flat plane as quads spanned by u and v, full detail on both sides.
        private static void Sheet(List<Vector3> V, List<Vector3> N, List<int> I,
            Vector3 origin, Vector3 u, Vector3 v, Vector3 n, int nu, int nv)
        {
            // If v×u points against n, the index order is swapped so the front face still faces
            // along n. Two copies are emitted: side 0 with normal n, side 1 with −n and the
            // opposite winding, so the sheet shows from both sides with culling on. Each call adds
            // 2(nu+1)(nv+1) vertices.
            bool swap = Vector3.Dot(Vector3.Cross(v, u), n) < 0f; // keep the winding outward-facing
            for (int side = 0; side < 2; side++)
            {
                // Indices are offset from the vertex count at the start of each copy, so several
                // sheets can share one list.
                int start = V.Count;
                for (int j = 0; j <= nv; j++)
                    for (int i = 0; i <= nu; i++)
                    {
                        V.Add(origin + u * ((float)i / nu) + v * ((float)j / nv));
                        N.Add(side == 0 ? n : -n);
                    }
                for (int j = 0; j < nv; j++)
                    for (int i = 0; i < nu; i++)
                    {
                        // a is grid corner (i,j), b its +u neighbour, c its +v neighbour and d the
                        // diagonal; a row holds nu+1 vertices.
                        int a = start + j * (nu + 1) + i, b = a + 1, c = a + nu + 1, d = c + 1;
                        // == binds tighter than ^, so this reads swap XOR (side is 1): the winding
                        // flips for the back copy and flips again when swap is set.
                        if (swap ^ side == 1) { I.Add(a); I.Add(d); I.Add(c); I.Add(a); I.Add(b); I.Add(d); }
                        else { I.Add(a); I.Add(c); I.Add(d); I.Add(a); I.Add(d); I.Add(b); }
                    }
            }
        }

        // A dynamic mesh with its rest positions and a reusable vertex buffer.
        private static WarpMesh ToWarp(string name, List<Vector3> V, List<Vector3> N, List<int> I)
        {
            // UVs are all zero. home is a separate copy of the rest positions that is never
            // written, so each warp starts from rest instead of piling up; cur is an Il2Cpp array
            // that can be handed to mesh.vertices every frame.
            Mesh mesh = MakeMesh(name, V.ToArray(), N.ToArray(), new Vector2[V.Count], I.ToArray());
            mesh.MarkDynamic();   // vertex wiggle every frame
            Il2CppStructArray<Vector3> cur = new Il2CppStructArray<Vector3>(V.Count);
            for (int i = 0; i < V.Count; i++) cur[i] = V[i];
            return new WarpMesh { mesh = mesh, home = V.ToArray(), cur = cur };
        }

        /// <summary>
        /// Uses sharedMesh and sharedMaterial, so many pieces (halos, panels) point at one mesh and
        /// material. Shadows are off both ways.
        /// </summary>
        private Renderer Piece(string name, Transform parent, Mesh mesh, Material mat)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            return r;
        }

        // Grid shell just outside the pallet box: 24x24 quads top and bottom, 24x4 on the sides.
        private void MakeHolo(Pallet pl)
        {
            List<Vector3> V = new List<Vector3>(), N = new List<Vector3>();
            List<int> I = new List<int>();
            // Grown 0.002 on every side. Vertex count: top and bottom 2×25×25 each, four sides
            // 2×25×5 each, 3500 in all.
            Vector3 o = PalletMin - Vector3.one * 0.002f;
            Vector3 size = PalletMax + Vector3.one * 0.002f - o;
            Vector3 sx = new Vector3(size.x, 0f, 0f), sy = new Vector3(0f, size.y, 0f), sz = new Vector3(0f, 0f, size.z);
            Sheet(V, N, I, o, sx, sz, Vector3.down, 24, 24);
            Sheet(V, N, I, o + sy, sx, sz, Vector3.up, 24, 24);
            Sheet(V, N, I, o, sx, sy, Vector3.back, 24, 4);
            Sheet(V, N, I, o + sz, sx, sy, Vector3.forward, 24, 4);
            Sheet(V, N, I, o, sz, sy, Vector3.left, 24, 4);
            Sheet(V, N, I, o + sx, sz, sy, Vector3.right, 24, 4);
            pl.box = ToWarp("VannyPalletGrid", V, N, I);
            // Parented to the pallet, so the shell follows it with no per-frame placement.
            pl.holo = Piece(OverlayName, pl.poolee.transform, pl.box.mesh, _mBoxGrid).gameObject;
        }

        // Bulges the pallet grid away from the head and ripples it while the head is near;
        // one last pass after leaving puts it back.
        private void WarpBox(Pallet pl, Transform cam, float boxDist)
        {
            // && binds before ||. The call returns when there is no shell, or when the head is
            // beyond 1 and the shell is not marked bent.
            if (pl.box == null || boxDist > 1f && !pl.bent) return;
            // The first call past distance 1 clears bent but still writes the vertices once; after
            // that the mesh is left as last written.
            pl.bent = boxDist <= 1f;
            // The head is taken into the pallet's local space, the frame the home positions are
            // stored in.
            System.Numerics.Vector3 head = Num(pl.poolee.transform.InverseTransformPoint(cam.position));

            float t = Time.unscaledTime;
            // w is 1 at distance 0 and falls linearly to 0 at boxDist = AmbFade.
            float w = Math.Clamp(1f - boxDist / AmbFade, 0f, 1f);
            Vector3[] home = pl.box.home;
            for (int i = 0; i < home.Length; i++)
            {
                System.Numerics.Vector3 p = new System.Numerics.Vector3(home[i].x, home[i].y, home[i].z);
                System.Numerics.Vector3 q = p - head;
                float len = q.Length();
                // Gaussian falloff by distance from the head: len 0 gives w, len 0.2 gives about
                // 0.82w, len 0.45 gives about 0.37w and len 1 gives about 0.007w.
                float fall = MathF.Exp(-len * len / 0.2f) * w;
                // A vertex right at the head has no direction, so it falls back to up rather than
                // dividing by near zero.
                System.Numerics.Vector3 u = len > 0.001f ? q / len : System.Numerics.Vector3.UnitY;
                // The push is FillRate plus a ±0.03 ripple; its phase len·22 − t·11 travels
                // outward at 0.5 units per second.
                p += u * (fall * (FillRate + 0.03f * MathF.Sin(len * 22f - t * 11f)));
                // A head-independent 0.006 shimmer on Y, applied to every vertex on each pass.
                p.Y += 0.006f * MathF.Sin(p.X * 9f + t * 2.3f) * MathF.Sin(p.Z * 8f + t * 1.7f);
                pl.box.cur[i] = V3(p);
            }
            // Bounds are recalculated because the vertices moved.
            pl.box.mesh.vertices = pl.box.cur;
            pl.box.mesh.RecalculateBounds();
        }

        // Everything through-the-wall: the beam lattice around each pallet, the floating
        // panel deck over the near one, and their materials. Built once, toggled per frame
        // with whether any mask is near and whether the head is inside.
        private void BuildPhaseFx()
        {
            // The flag keeps the root through unused-asset unloads. The lists are cleared so a
            // rebuild after destruction does not append to stale entries.
            _phaseRoot = new GameObject("VannyPhaseFx");
            _phaseRoot.hideFlags = HideFlags.DontUnloadUnusedAsset;
            _beams.Clear(); _halos.Clear(); _panels42.Clear(); _panelMeshes.Clear();

            // ---- beam lattice: a 4x5x4 grid of points, one short stick per axis at each ----
            for (int ai = 0; ai < 4; ai++)
                for (int la = 0; la < 5; la++)
                    for (int lo = 0; lo < 4; lo++)
                        for (int ax = 0; ax < 3; ax++)
                        {
                            // 4×5×4 points with three axes each gives 240 beams, LatCell apart,
                            // with the middle layer (la = 2) at y = 0.1.
                            System.Numerics.Vector3 m = new System.Numerics.Vector3(
                                -0.6f + ai * LatCell,
                                0.1f + (la - 2) * LatCell,
                                -0.6f + lo * LatCell);
                            // Half-vector 0.2 along one axis, so each rest beam is 0.4 long.
                            System.Numerics.Vector3 h = new System.Numerics.Vector3(ax == 0 ? 1f : 0f, ax == 1 ? 1f : 0f, ax == 2 ? 1f : 0f) * 0.2f;
                            // da/db start at rest, so s = 0 gives the rest pose; about three in
                            // four beams react to the head.
                            _beams.Add(new PhaseBeam { a = m - h, b = m + h, da = m - h, db = m + h, reacts = UnityEngine.Random.value < 0.75f });
                        }
            // Per-beam buffers sized once for the sort and for the endpoints (two per beam).
            _beamOrder = new int[_beams.Count];
            _beamDist = new float[_beams.Count];
            _ends = new System.Numerics.Vector3[_beams.Count * 2];

            int bc = _beams.Count;
            // Per beam: four faces × 4 vertices = 16 and four faces × 2 triangles × 3 = 24
            // indices, so 3840 vertices and 5760 indices for 240 beams.
            Vector2[] buv = new Vector2[bc * 16];
            int[] bidx = new int[bc * 24];
            for (int bi = 0; bi < bc; bi++)
                for (int q = 0; q < 4; q++) // four faces per beam
                {
                    int v = bi * 16 + q * 4, t = bi * 24 + q * 6;
                    // Odd faces sample texel 0 and even faces texel 1, so colours alternate around
                    // each beam.
                    Vector2 puv = new Vector2((q & 1) == 1 ? 0.25f : 0.75f, 0.5f);
                    buv[v] = buv[v + 1] = buv[v + 2] = buv[v + 3] = puv;
                    bidx[t] = v; bidx[t + 1] = v + 1; bidx[t + 2] = v + 2;
                    bidx[t + 3] = v; bidx[t + 4] = v + 2; bidx[t + 5] = v + 3;
                }
            Vector3[] bn = new Vector3[bc * 16];
            // Normals are never updated and all point up.
            Array.Fill(bn, Vector3.up);
            // Positions start at zero; PhaseEffects fills them each frame through _latV.
            _latMesh = MakeMesh("VannyLattice",
                new Vector3[bc * 16], bn, buv, bidx);
            _latMesh.MarkDynamic();
            _latV = new Il2CppStructArray<Vector3>(bc * 16);
            _latGo = Piece("VannyLattice", _phaseRoot.transform, _latMesh, _mBeam).gameObject;

            // ---- halos: one thin 1x0.84 plane shared by every halo ----
            List<Vector3> hv = new List<Vector3>(), hn = new List<Vector3>();
            List<int> hi = new List<int>();
            // Spans x −0.5..0.5 and y 0.08..0.92 with its pivot at the origin. Placed at a beam
            // end with y along the beam, it covers 8%–92% of the scaled length.
            Sheet(hv, hn, hi, new Vector3(-0.5f, 0.08f, 0f), Vector3.right, new Vector3(0f, 0.84f, 0f), Vector3.forward, 1, 1);
            // Only the mesh is kept; the warp buffers go unused.
            _haloMesh = ToWarp("VannyHalo", hv, hn, hi).mesh;

            for (int i = 0; i < HaloCount; i++)
                _halos.Add(Piece("VannyHalo", _phaseRoot.transform, _haloMesh, _mHalo).transform);

            // ---- panel deck: 4 unique 10x10 meshes, 32 parts cycle them ----
            _panelRoot = new GameObject("panels");
            _panelRoot.transform.SetParent(_phaseRoot.transform, false);
            // Each panel mesh is 11×11 vertices per side, 242 in all.
            for (int i = 0; i < 4; i++)
            {
                List<Vector3> pv = new List<Vector3>(), pn = new List<Vector3>();
                List<int> pi = new List<int>();
                Sheet(pv, pn, pi, new Vector3(-0.5f, -0.5f, 0f),
                    Vector3.right, Vector3.up, Vector3.forward, 10, 10);
                _panelMeshes.Add(ToWarp("VannyPanel" + i, pv, pn, pi));
            }
            for (int i = 0; i < 32; i++)
            {
                // Parts 0–23 are boards and parts 24–31 are rails; part i uses mesh i % 4.
                bool rail = i >= 24;
                Renderer r = Piece(rail ? "rail" : "panel", _panelRoot.transform,
                    _panelMeshes[i % 4].mesh, rail ? _mBar : _mPanel);

                // boards 0.3-1.0 wide by 0.2-0.8 tall, rails thin and long; each is pushed
                // outward until the camera clears its face by 0.5.
                Vector3 dir = UnityEngine.Random.onUnitSphere;
                // Scaling y by AmbFade before normalising changes how far the parts spread
                // vertically.
                dir.y *= AmbFade;
                dir.Normalize();

                r.transform.localScale = rail
                    ? new Vector3(UnityEngine.Random.Range(0.025f, 0.06f), UnityEngine.Random.Range(0.5f, HudIconDelay), 1f)
                    : new Vector3(UnityEngine.Random.Range(0.3f, 1f), UnityEngine.Random.Range(0.2f, 0.8f), 1f);
                // Base orientation is one of three: facing z, turned 90° about x, or turned 90°
                // about y. Up to ±25° of jitter is then applied per axis.
                Vector3 rz = new Vector3[] { Vector3.zero, new Vector3(90f, 0f, 0f), new Vector3(0f, 90f, 0f) }[UnityEngine.Random.Range(0, 3)];

                Quaternion rot = Quaternion.Euler(new Vector3(
                        UnityEngine.Random.Range(-25f, 25f), UnityEngine.Random.Range(-25f, 25f),
                        UnityEngine.Random.Range(-25f, 25f)))
                    * Quaternion.Euler(rz);
                Vector3 off = dir * UnityEngine.Random.Range(0.55f, 1.3f);
                // Up to eight tries, each pushing the part further out by ApproachTime; if it
                // still sits too close after eight, it is kept there.
                for (int tries = 0; tries < 8; tries++)
                {
                    // The anchor point, seen from the part's centre in the part's rotated frame.
                    // Clamping it to the rectangle with z at 0 gives the face's nearest point, so
                    // plane − cl is the clearance.
                    Vector3 plane = Quaternion.Inverse(rot) * -off; // relative offset in the part's own face frame
                    Vector3 cl = new Vector3(
                        Mathf.Clamp(plane.x, -r.transform.localScale.x * 0.5f, r.transform.localScale.x * 0.5f),
                        Mathf.Clamp(plane.y, -r.transform.localScale.y * 0.5f, r.transform.localScale.y * 0.5f),
                        0f);
                    if ((plane - cl).magnitude >= 0.5f) break;
                    off += off.normalized * ApproachTime;
                }

                // phase lies in 0..2π and desynchronises each part's drift and wobble.
                _panels42.Add(new PhasePanel { t = r.transform, off = off, rot = rot, phase = UnityEngine.Random.value * 6.28f });
            }
        }

        // a stateless 3-sin displacement field
        private static System.Numerics.Vector3 Warp(System.Numerics.Vector3 p, float t)
        {
            // Each component is a product of two sines, so it lies in −1..1; the same p and t
            // always give the same offset.
            System.Numerics.Vector3 o = new System.Numerics.Vector3(
                MathF.Sin(p.Y * 5f + t * 2.1f) * MathF.Sin(p.Z * 3.1f + t * 1.3f),
                MathF.Sin(p.Z * 4.3f + t * 1.7f) * MathF.Sin(p.X * 3.7f + t * HudIconDelay),
                MathF.Sin(p.X * 4.7f + t * 2.4f) * MathF.Sin(p.Y * 2.9f + t * 1.5f));
            return o;
        }

        /// <summary>
        /// Uniform in [−m, m].
        /// </summary>
        private static float Rnd(float m)
        {
            return UnityEngine.Random.Range(-m, m);
        }

        // Per-frame update of the through-the-wall effects: near fades the beams and
        // halos in, deep fades the panel deck in.
        private void PhaseEffects(Transform cam, Pallet pl, float boxDist, bool anyInside, bool headIn, float dt)
        {
            // _near fades at 3 per second, taking 1/3 s end to end. A pallet within 1.2 or any
            // body part inside counts as near.
            _near = Mathf.MoveTowards(_near, pl != null && (boxDist < 1.2f || anyInside) ? 1f : 0f, dt * 3f);
            // _deep rises in 1/6 s and falls in 0.4 s.
            _deep = Mathf.MoveTowards(_deep, headIn ? 1f : 0f, dt * (headIn ? 6f : 2.5f));
            // Nothing is built or updated while both are zero.
            if (_near <= 0f && _deep <= 0f) // fully faded: hide everything
            {
                if (_phaseRoot != null && !_phaseRoot.WasCollected && _phaseRoot.activeSelf)
                    _phaseRoot.SetActive(false);
                return;
            }
            // Materials come before the build because BuildPhaseFx hands _mBeam, _mHalo, _mPanel
            // and _mBar to its renderers.
            if (!EnsurePhaseMats()) return;
            if (_phaseRoot == null || _phaseRoot.WasCollected) BuildPhaseFx();
            if (!_phaseRoot.activeSelf) _phaseRoot.SetActive(true);

            // The root stays active, so a later pallet only needs its children re-enabled.
            if (pl == null)
            {
                // no pallet: lattice, halos and deck all hidden
                _latGo.SetActive(false);
                foreach (Transform h in _halos) h.gameObject.SetActive(false);
                _panelRoot.SetActive(false);
                return;
            }

            Transform tr = pl.poolee.transform;
            // The forward vector is flattened to the horizontal plane; looking straight up or down
            // gives a zero vector, so throat then sits directly below the head.
            Vector3 camWorld = cam.position, camFlat = Vector3.ProjectOnPlane(cam.forward, Vector3.up).normalized; // yaw only
            // Throat point: 0.55 ahead horizontally and ApproachTime below the camera.
            System.Numerics.Vector3 head = Num(camWorld), throat = Num(camWorld + camFlat * 0.55f - Vector3.up * ApproachTime);
            Vector3 o = tr.position;
            Quaternion q = tr.rotation;
            System.Numerics.Vector3 op = Num(o);
            // Same rotation as tr.rotation, in System.Numerics form. Beams use only the pallet's
            // position and rotation, not its scale.
            System.Numerics.Quaternion oq = new System.Numerics.Quaternion(q.x, q.y, q.z, q.w);
            float t = Time.unscaledTime;
            float amp = 0.035f + 0.025f * _deep; // lattice warp amplitude: 3.5cm near, 6cm phased
            float wide = 0.004f * _near; // beam half-width
            // Frame-rate independent exponential step: at dt = 1/60 ease is about 0.11, and about
            // 63% of the gap closes in 1/7 s.
            float ease = 1f - MathF.Exp(-7f * dt);

            if (!_latGo.activeSelf) _latGo.SetActive(true);
            int n = _beams.Count;

            for (int bi = 0; bi < n; bi++)
            {
                PhaseBeam b = _beams[bi];
                // Midpoint of the rest beam in world space, used for the proximity test.
                System.Numerics.Vector3 mid = op + System.Numerics.Vector3.Transform((b.a + b.b) * 0.5f, oq);

                // Beams near the head or throat flinch to a random nearby pose, then ease back.
                bool near = b.reacts && ((mid - throat).LengthSquared() < 0.36f
                    || (mid - head).LengthSquared() < 0.16f);
                // A new flinch pose is rolled only on entering near (away was false) and only once
                // s has relaxed below 0.2. Staying near keeps the same target.
                if (near && !b.away && b.s < 0.2f)
                {
                    // New centre within ±0.3 per axis of the rest middle, half-length 1–2.2 times
                    // the rest half, rotated by up to ±0.8 rad in yaw, pitch and roll.
                    System.Numerics.Vector3 c = (b.a + b.b) * 0.5f + new System.Numerics.Vector3(Rnd(0.3f), Rnd(0.3f), Rnd(0.3f));
                    System.Numerics.Vector3 hLen = System.Numerics.Vector3.Transform(
                        (b.b - b.a) * (0.5f * UnityEngine.Random.Range(1f, 2.2f)),
                        System.Numerics.Quaternion.CreateFromYawPitchRoll(Rnd(0.8f), Rnd(0.8f), Rnd(0.8f)));
                    b.da = c - hLen;
                    b.db = c + hLen;
                }
                b.away = near;
                // s eases toward 1 while near and back toward 0 after, at the shared ease rate.
                b.s += ((near ? 1f : 0f) - b.s) * ease;

                // The pose is blended in pallet space, then rotated and offset to world; Warp is
                // then sampled at the world-oriented offset from the pallet origin.
                System.Numerics.Vector3 A = op + System.Numerics.Vector3.Transform(System.Numerics.Vector3.Lerp(b.a, b.da, b.s), oq);
                System.Numerics.Vector3 B = op + System.Numerics.Vector3.Transform(System.Numerics.Vector3.Lerp(b.b, b.db, b.s), oq);
                A += Warp(A - op, t) * amp;
                B += Warp(B - op, t) * amp;

                // cross-section axes perpendicular to the beam
                System.Numerics.Vector3 d = System.Numerics.Vector3.Normalize(B - A);
                // The helper vector crossed with d is UnitX when |d.Y| exceeds ArOnAt, otherwise
                // UnitY; gx is scaled to length wide.
                System.Numerics.Vector3 gx = System.Numerics.Vector3.Normalize(System.Numerics.Vector3.Cross(
                    MathF.Abs(d.Y) > ArOnAt ? System.Numerics.Vector3.UnitX : System.Numerics.Vector3.UnitY, d)) * wide;
                // d and gx are perpendicular and d is unit, so gy also has length wide.
                System.Numerics.Vector3 gy = System.Numerics.Vector3.Cross(d, gx);

                // four faces around the beam
                for (int c = 0; c < 4; c++)
                {
                    // rot offsets the face out from the axis and fim spreads it sideways; the four
                    // faces form a square tube 2·wide across (0.008 at full _near).
                    System.Numerics.Vector3 rot = c == 0 ? gx : c == 1 ? gy : c == 2 ? -gx : -gy;
                    System.Numerics.Vector3 fim = c == 0 ? gy : c == 1 ? -gx : c == 2 ? -gy : gx;
                    int v = bi * 16 + c * 4;
                    _latV[v]     = V3(A + rot - fim);
                    _latV[v + 1] = V3(A + rot + fim);
                    _latV[v + 2] = V3(B + rot + fim);
                    _latV[v + 3] = V3(B + rot - fim);
                }
                _ends[bi * 2] = A;
                _ends[bi * 2 + 1] = B;
                _beamOrder[bi] = bi;
                _beamDist[bi] = ((A + B) * 0.5f - head).LengthSquared();
            }
            _latMesh.vertices = _latV;
            // Bounds are set by hand to an 8-unit cube on the pallet instead of being
            // recalculated.
            _latMesh.bounds = new Bounds(o, Vector3.one * 8f);

            // ---- nearest beams get the halos ----
            Array.Sort(_beamDist, _beamOrder);
            for (int hi = 0; hi < _halos.Count; hi++)
            {
                Transform t2 = _halos[hi];
                // Halos show only past the halfway point of the _near fade, one per nearest beam.
                bool on = hi < _beamOrder.Length && _near > 0.5f;
                if (t2.gameObject.activeSelf != on) t2.gameObject.SetActive(on); // SetActive only on state change
                if (!on) continue;
                int bi = _beamOrder[hi];
                System.Numerics.Vector3 A = _ends[bi * 2], B = _ends[bi * 2 + 1];
                System.Numerics.Vector3 axis = B - A;
                float len = axis.Length();
                axis /= MathF.Max(len, 0.001f);
                // Removing the along-axis part makes the halo face the head while its up stays on
                // the beam. If the head lies on the beam's line, a cross with X stands in.
                System.Numerics.Vector3 toHead = head - (A + B) * 0.5f;
                toHead -= axis * System.Numerics.Vector3.Dot(toHead, axis);
                if (toHead.LengthSquared() < 1e-6f)
                    toHead = System.Numerics.Vector3.Cross(axis, System.Numerics.Vector3.UnitX);
                t2.SetPositionAndRotation(V3(A),
                    Quaternion.LookRotation(V3(System.Numerics.Vector3.Normalize(toHead)), V3(axis)));
                // 0.036 wide; height follows the beam length but is capped at 1.
                t2.localScale = V3(new System.Numerics.Vector3(0.036f, MathF.Min(len, 1f), 1f));
            }

            // ---- panel deck: trails the camera, kept within reach ----
            bool deck = _deep > 0.01f;
            if (_panelRoot.activeSelf != deck)
            {
                _panelRoot.SetActive(deck);
                // The anchor snaps to the camera when the deck reappears, so it does not swing in
                // from an old spot.
                if (deck) _panelAnchor = camWorld;
            }
            if (!deck) return;
            // The anchor trails the camera at rate 1.2/s (about 2% of the gap per frame at 60 fps)
            // and never lags more than ApproachTime behind.
            _panelAnchor = camWorld + Vector3.ClampMagnitude(
                Vector3.Lerp(_panelAnchor, camWorld, 1f - Mathf.Exp(-1.2f * dt)) - camWorld, ApproachTime);
            // Color × float scales all four channels, alpha included, so the deck fades with
            // _deep.
            _mPanel.SetColor("_Color", PanelCol * _deep);
            _mBar.SetColor("_Color", PanelCol * _deep);

            // ripple the four shared panel meshes
            for (int pi = 0; pi < _panelMeshes.Count; pi++)
            {
                WarpMesh wm = _panelMeshes[pi];
                // Only z is rewritten from the rest x and y; the per-mesh phase terms pi·1.7 and
                // pi keep the four meshes out of step.
                for (int j = 0; j < wm.home.Length; j++)
                {
                    Vector3 hv = wm.home[j];
                    hv.z = 0.045f * Mathf.Sin(hv.x * 7f + t * 3f + pi * 1.7f)
                           * Mathf.Sin(hv.y * 5.5f + t * 2.2f + pi);
                    wm.cur[j] = hv;
                }
                wm.mesh.vertices = wm.cur;
                // A fixed 1×1×0.2 box covers the ±0.5 plane and the ±0.045 ripple.
                wm.mesh.bounds = new Bounds(Vector3.zero, new Vector3(1f, 1f, 0.2f));
            }
            foreach (PhasePanel pp in _panels42)
            {
                // Each part wanders up to ±0.07 per axis.
                Vector3 drift = new Vector3(Mathf.Sin(t * ArOnAt + pp.phase), Mathf.Sin(t * 0.7f + pp.phase * 2f),
                    Mathf.Cos(t * 0.8f + pp.phase)) * 0.07f;
                // Offset and rotation both go through the pallet rotation q, so the layout turns
                // with the pallet while staying anchored near the camera; each part also wobbles
                // up to ±8° about x and y.
                pp.t.SetPositionAndRotation(_panelAnchor + q * pp.off + drift,
                    q * pp.rot * Quaternion.Euler(Mathf.Sin(t * 1.3f + pp.phase) * 8f,
                        Mathf.Sin(t * HudIconDelay + pp.phase) * 8f, 0f));
            }
        }
    }
}
