/*
 * Attaches a dial-and-gauge puzzle panel and a lidded machine to a pooled prop, then drives their
 * animation and sound each frame. AddPanel removes objects left by an earlier spawn, swaps the
 * prop's mesh collider for a capsule and box, builds the plate, calls BuildMachine and registers
 * the Panel in _panels. ResetPanel starts a round: it picks a random layout of target bands,
 * restores a solved state kept for that pooled instance, sets the lid and starts the hum. The
 * remaining helpers animate the lid along a Catmull-Rom curve, snap the dial to stops with
 * hysteresis, step the two gauge levels and fade looping sources by volume. Scheduled times use
 * Time.unscaledTime, and a negative time or lidT means nothing is pending.
 */
#nullable enable

using System;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;

namespace VannyMask;

public partial class Mod : MelonMod
{
    private void AddPanel(Poolee p)
    {
        // Without the lit shader or either named part, the method returns before _panels.Add, so
        // the prop gets no panel at all.
        if (!EnsureLit())
        {
            LoggerInstance.Warning("AR Inhibitor: no shader");
            return;
        }
        // Both parts are looked up by name under the pooled object: art supplies the mesh filter
        // and the material later reused for the plug and lid, and body carries the colliders and
        // the grip.
        Transform art = FindDeep(p.transform, "freddymaskart");
        Transform body = FindDeep(p.transform, "freddymaskColliderNormal");
        if (art == null || body == null)
        {
            LoggerInstance.Warning("AR Inhibitor: prefab parts missing");
            return;
        }
        var pn = new Panel
        {
            poolee = p,
            rb = p.GetComponent<Rigidbody>() ?? p.GetComponentInChildren<Rigidbody>(),
            artMf = art.GetComponent<MeshFilter>(),
        };

        // A pooled object may still carry what an earlier spawn added.
        for (int i = p.transform.childCount - 1; i >= 0; i--)
        {
            Transform child = p.transform.GetChild(i);
            string childName = child.name;
            // These names match the objects created directly on the poolee root here and in
            // BuildMachine; objects built under the plate go away with the old plate.
            if (childName == "VannyPlate" || childName == "VannyLid" || childName == "VannyInhHum" || childName == "VannyInhLight" || childName == "glow_base")
            {
                // Destroy takes effect only at the end of the frame, so the old copy is
                // deactivated first to keep it out of view in the meantime.
                child.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(child.gameObject);
            }
        }

        // The capsule stands along Y (direction 1) with its centre at half its 1.36 height, so its
        // base sits at the body origin; ApplyLid later resizes it through pn.cap.
        try
        {
            MeshCollider meshCol = body.GetComponent<MeshCollider>();
            if (meshCol != null)
                meshCol.enabled = false;
            CapsuleCollider cap = body.GetComponent<CapsuleCollider>();
            if (cap == null)
                cap = body.gameObject.AddComponent<CapsuleCollider>();
            cap.center = new Vector3(0f, 0.68f, 0f);
            cap.radius = 0.19f;
            cap.height = 1.36f;
            cap.direction = 1;
            pn.cap = cap;
            BoxCollider box = body.GetComponent<BoxCollider>();
            if (box == null)
                box = body.gameObject.AddComponent<BoxCollider>();
            box.center = new Vector3(0.72f, 0.36f, 0.02f);
            box.size = new Vector3(0.5f, 0.72f, 0.34f);
        }
        catch (Exception ex)
        {
            LoggerInstance.Warning("collider: " + ex.Message);
        }

        // TryCast converts the Il2Cpp Grip to a Behaviour so it can be disabled; any exception
        // here is dropped without a log.
        try
        {
            Grip grip = body.GetComponent<Grip>();
            Behaviour? gripBehaviour = grip != null ? grip.TryCast<Behaviour>() : null;
            if (gripBehaviour != null)
                gripBehaviour.enabled = false;
        }
        catch
        {
        }

        var plate = new GameObject("VannyPlate");
        // The plate is parented with worldPositionStays false, so PlateLocal is in the prop's
        // local space; pn.root is the anchor that PlayAny and SetStop use for the dial point.
        plate.transform.SetParent(p.transform, false);
        plate.transform.localPosition = PlateLocal;
        pn.root = plate.transform;

        Material? faceMat = FaceMat();
        if (faceMat != null)
        {
            foreach (string faceMesh in new[] { "plate.mesh", "plate_g1.mesh", "plate_g2.mesh", "plate_g3.mesh", "plate_g4.mesh" })
                Show(plate.transform, "face", FaceMesh(faceMesh, 0.0003f, 1f), faceMat, Vector3.zero);
        }

        // Flat materials are not stored on the panel, while the OwnFlat ones for the fill, over
        // and front layers are kept in its per-row arrays.
        Material emptyMat = Flat(ColEmpty);
        Material targetMat = Flat(ColTarget);
        Material seamMat = Flat(ColSeam);
        Material lampMat = Flat(ColLamp);
        string[] pipes = { "pipe2.mesh", "pipe3.mesh" };
        // Row 0 uses pipe2 at RowA and row 1 uses pipe3 at RowB. Each row stacks red, current,
        // current_over, segment, three front layers and two joints at the same spot, with the last
        // Cut argument set to 0, 0.00025 or 0.0005.
        for (int row = 0; row < 2; row++)
        {
            var at = new Vector3(PipeX0, row == 0 ? RowA : RowB, ZPipe);
            pn.fillM[row] = OwnFlat(ColCurrent);
            pn.overM[row] = OwnFlat(ColCurrentOver);
            pn.red[row] = Cut(plate.transform, "red" + row, pipes[row], emptyMat, at, 0f);
            pn.fill[row] = Cut(plate.transform, "current" + row, pipes[row], pn.fillM[row], at, 0f);
            pn.over[row] = Cut(plate.transform, "current_over" + row, pipes[row], pn.overM[row], at, 0f);
            pn.band[row] = Cut(plate.transform, "segment" + row, pipes[row], targetMat, at, 0f);
            for (int layer = 0; layer < 3; layer++)
            {
                // Index row * 3 + layer gives 0–2 for row 0 and 3–5 for row 1, so soft and softM
                // need six slots.
                Material softMat = pn.softM[row * 3 + layer] = OwnFlat(ColEmpty);
                pn.soft[row * 3 + layer] = Cut(plate.transform, "front" + row, pipes[row], softMat, at, 0.00025f);
            }
            pn.ringA[row] = Cut(plate.transform, "jointA" + row, pipes[row], seamMat, at, 0.0005f);
            pn.ringB[row] = Cut(plate.transform, "jointB" + row, pipes[row], seamMat, at, 0.0005f);
        }

        for (int i = 0; i < 2; i++)
        {
            // Lamp 0 reuses the plate_g2 mesh and lamp 1 the plate_g1 mesh. Each is pushed 0.001
            // towards −Z and starts hidden, and a missing mesh leaves its slot unset.
            Mesh? lampMesh = ResMesh(i == 0 ? "plate_g2.mesh" : "plate_g1.mesh");
            if (lampMesh == null)
                continue;
            GameObject lamp = Show(plate.transform, "lamp" + i, lampMesh, lampMat, new Vector3(0f, 0f, -0.001f));
            lamp.SetActive(false);
            pn.lamps[i] = lamp;
        }

        Material stubMat = Flat(ColStub);
        // The two broken pipe stubs sit symmetrically at y = ±0.078 on the pipes' x and z.
        Show(plate.transform, "broken_top", ResMesh("pipe_broken.mesh"), stubMat, new Vector3(PipeX0, 0.078f, ZPipe));
        Show(plate.transform, "broken_bottom", ResMesh("pipe_broken.mesh"), stubMat, new Vector3(PipeX0, -0.078f, ZPipe));
        pn.icon = Show(plate.transform, "wrench_icon", ResMesh("wrench_icon.mesh"), Flat(ColIcon), new Vector3(DialLocal.x, 0.103f, -0.0305f)).GetComponent<Renderer>();

        // A failure here is only logged, so pn.help can stay null.
        try
        {
            pn.help = InstructionBox(plate.transform);
        }
        catch (Exception ex)
        {
            LoggerInstance.Warning("instructions: " + ex.Message);
        }

        MeshRenderer artRenderer = art.GetComponent<MeshRenderer>();
        // The plug uses the face material when one exists, otherwise the prop art's material; with
        // neither, pn.plug stays unset.
        if (faceMat != null)
            pn.plug = Show(plate.transform, "plug", FaceMesh("plug.mesh", 0f, 2f), faceMat, PlugLocal);
        else if (artRenderer != null)
            pn.plug = Show(plate.transform, "plug", ResMesh("plug.mesh"), artRenderer.sharedMaterial, PlugLocal);

        try
        {
            // Wrapped so that a failure while building the machine still leaves the plate in place
            // and the panel registered.
            BuildMachine(pn, art, artRenderer);
        }
        catch (Exception ex)
        {
            LoggerInstance.Warning("inhibitor machine: " + ex.Message);
        }

        // The tube sources live on the plate and start silent and stopped; TubeSounds drives them
        // later.
        pn.tubeFill = TubeSource(plate, "tube_fill.wav");
        pn.tubeEmpty = TubeSource(plate, "tube_empty.wav");
        pn.tubeBoth = TubeSource(plate, "tube_balance.wav");
        // The ResClipOpt results are discarded here; these are the clip names that SetStop,
        // StereoHum and PlayAny use later.
        foreach (string clip in ClickClips)
            ResClipOpt(clip);
        ResClipOpt(StereoLoop);
        pn.conduit = TubeSource(plate, "conduit_loop.wav");
        // The conduit loops; SessionSounds starts it after BeginSession and fades it out after a
        // session ends.
        if (pn.conduit != null)
            pn.conduit.loop = true;
        foreach (string[] bank in new[] { InteractClips, HeadClips, TailClips })
        {
            foreach (string clip in bank)
                ResClipOpt(clip);
        }

        _panels.Add(pn);
        LoggerInstance.Msg("AR Inhibitor spawned");
    }

    private GameObject? InstructionBox(Transform plate)
    {
        // The material is shared by all panels and rebuilt only when missing or when WasCollected
        // reports the Il2Cpp object gone. A missing PNG returns null, so the next call tries
        // again.
        if (_helpMat == null || _helpMat.WasCollected)
        {
            byte[]? png = Res("instr_puzzle.png");
            if (png == null)
                return null;
            // The 2×2 texture is a placeholder that LoadImage resizes to the PNG, with mipmaps
            // enabled.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true)
            {
                hideFlags = HideFlags.DontUnloadUnusedAsset,
            };
            ImageConversion.LoadImage(tex, png);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.anisoLevel = 4;
            _helpMat = new Material(_litSh)
            {
                hideFlags = HideFlags.DontUnloadUnusedAsset,
                renderQueue = WorldQueue,
            };
            _helpMat.SetTexture("_BaseMap", tex);
            _helpMat.SetTexture("_Emis", tex);
            // Emission is zeroed and ambient set to 1, so the image is shown unlit at full
            // strength.
            _helpMat.SetFloat("_EmisAmt", 0f);
            _helpMat.SetFloat("_Ambient", 1f);
        }

        GameObject box = GameObject.CreatePrimitive(PrimitiveType.Quad);
        box.name = "instructions";
        // The primitive quad's collider is removed, so the instructions never block touches or
        // physics.
        Collider col = box.GetComponent<Collider>();
        if (col != null)
            UnityEngine.Object.Destroy(col);
        Renderer r = box.GetComponent<Renderer>();
        r.sharedMaterial = _helpMat;
        r.shadowCastingMode = ShadowCastingMode.Off;
        r.receiveShadows = false;
        box.transform.SetParent(plate, false);
        // The quad sits 0.21 above the plate centre and 0.03 towards −Z, scaled to a 0.45 × 0.05
        // strip, and stays hidden until something activates pn.help.
        box.transform.localPosition = new Vector3(0f, 0.21f, -0.03f);
        box.transform.localScale = new Vector3(0.45f, 0.05f, 1f);
        box.SetActive(false);
        return box;
    }

    private void BuildMachine(Panel pn, Transform art, MeshRenderer? artRenderer)
    {
        // Everything here hangs off the prop root, not the plate. The art mesh is replaced by
        // cart_base, which ResetPanel applies again on every reset.
        Transform root = pn.poolee.transform;
        Mesh? cartBase = ResMesh("cart_base.mesh");
        if (cartBase != null && pn.artMf != null)
            pn.artMf.sharedMesh = cartBase;

        // Named VannyLid so that AddPanel's cleanup finds it on the next spawn; AnimateMachine
        // moves this transform up and down.
        var lidRoot = new GameObject("VannyLid");
        lidRoot.transform.SetParent(root, false);
        pn.lid = lidRoot.transform;
        if (artRenderer != null)
        {
            GameObject lid = Show(pn.lid, "lid", ResMesh("lid.mesh"), artRenderer.sharedMaterial, Vector3.zero);
            // The lid copies the art's layer and shadow mode so it renders like the rest of the
            // prop.
            lid.layer = art.gameObject.layer;
            lid.GetComponent<MeshRenderer>().shadowCastingMode = artRenderer.shadowCastingMode;
        }

        Material? glow = InhGlow();
        if (glow != null)
        {
            // glow_base stays on the root while glow_lid rides on the lid; both are skipped when
            // InhGlow returns null.
            Show(root, "glow_base", ResMesh("glow_base.mesh"), glow, Vector3.zero);
            Show(pn.lid, "glow_lid", ResMesh("glow_lid.mesh"), glow, Vector3.zero);
        }

        Material core = SolidMat(new Color32(60, 215, 255, 255), 2.6f, 1f);
        core.renderQueue = WorldQueue;
        Show(pn.lid, "core", ResMesh("core.mesh"), core, new Vector3(0f, 0.45900002f, 0f));

        var humObj = new GameObject("VannyInhHum");
        humObj.transform.SetParent(root, false);
        humObj.transform.localPosition = new Vector3(0f, 0.895f, 0f);
        // The hum source sits at the same local point that MachinePos returns. Loop starts it at
        // once, or returns null when the clip is missing.
        pn.hum = Loop(humObj, "beam_loop_m.wav", 0.8f);

        try
        {
            var lightObj = new GameObject("VannyInhLight");
            lightObj.transform.SetParent(root, false);
            lightObj.transform.localPosition = new Vector3(0f, 0.876f, 0f);
            // The light starts off at zero intensity; ApplyLid enables it only when lightLvl times
            // the light setting exceeds 0.001.
            Light light = lightObj.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color32(150, 246, 255, 255);
            light.range = 4.07f;
            light.shadows = LightShadows.None;
            light.intensity = 0f;
            light.enabled = false;
            pn.light = light;
        }
        catch (Exception ex)
        {
            LoggerInstance.Warning("inhibitor light: " + ex.Message);
        }
    }

    private Material? InhGlow()
    {
        // The glow material is cached across panels. When either texture is missing, the method
        // returns null without caching, so each later call retries.
        if (_inhGlowMat != null && !_inhGlowMat.WasCollected)
            return _inhGlowMat;
        Texture2D? baseTex = ResTex("inh_base.png");
        Texture2D? glowTex = ResTex("inh_glow.png");
        if (baseTex == null || glowTex == null)
            return null;
        var mat = new Material(_litSh)
        {
            hideFlags = HideFlags.DontUnloadUnusedAsset,
            renderQueue = WorldQueue,
        };
        mat.SetTexture("_BaseMap", baseTex);
        mat.SetTexture("_Emis", glowTex);
        mat.SetFloat("_EmisAmt", 2f);
        mat.SetFloat("_Ambient", PhaseLockHold);
        return _inhGlowMat = mat;
    }

    private Vector3 MachinePos(Panel pn)
    {
        // Maps the hum point (0, 0.895, 0) in the prop's space to world space for positioned
        // sounds.
        return pn.poolee.transform.TransformPoint(new Vector3(0f, 0.895f, 0f));
    }

    private static void SetLid(Panel pn, bool up)
    {
        // Starts a transition from the current lid height and light level; lidT = 0 arms
        // AnimateMachine, which counts it to 1 and then sets it to −1.
        pn.lidUp = up;
        pn.lidFrom = pn.lidY;
        pn.lightFrom = pn.lightLvl;
        pn.lidT = 0f;
    }

    // Catmull-Rom through evenly spaced keys, k in [0, 1].
    private static float Curve(float[] v, float k)
    {
        // v needs at least two keys. Example with five keys and k = 0.6: pos = 2.4, i = 2, t =
        // 0.4, so the curve runs between v[2] and v[3].
        float pos = Mathf.Clamp01(k) * (v.Length - 1);
        // At k = 1, pos = 4 is clamped to i = 3 with t = 1, and the formula then returns exactly
        // v[4].
        int i = Mathf.Min((int)pos, v.Length - 2);
        float t = pos - i;
        float p1 = v[i];
        float p2 = v[i + 1];
        // At either end the missing neighbour is mirrored (2·p1 − p2 or 2·p2 − p1), which keeps
        // the end segments from bending.
        float p0 = i > 0 ? v[i - 1] : 2f * p1 - p2;
        float p3 = i + 2 < v.Length ? v[i + 2] : 2f * p2 - p1;
        return 0.5f * (2f * p1 + (p2 - p0) * t + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t * t + (3f * p1 - p0 - 3f * p2 + p3) * t * t * t);
    }

    private void ApplyLid(Panel pn)
    {
        if (pn.lid != null)
            pn.lid.localPosition = new Vector3(0f, pn.lidY, 0f);
        if (pn.cap != null)
        {
            // Lerp clamps its factor, so the capsule runs from 1.03 (lid down) to 1.36 (lid fully
            // up); at half travel it is 1.195 tall, centred at 0.5975, so its base never moves.
            float height = Mathf.Lerp(1.03f, 1.36f, pn.lidY / LidTravel);
            pn.cap.height = height;
            pn.cap.center = new Vector3(0f, height * 0.5f, 0f);
        }
        if (pn.light != null)
        {
            float intensity = pn.lightLvl * Mathf.Max(0f, _inhLight.Value);
            pn.light.intensity = intensity;
            bool on = intensity > 0.001f;
            // The light's enabled flag is written only when it changes.
            if (pn.light.enabled != on)
                pn.light.enabled = on;
        }
    }

    private void AnimateMachine(Panel pn, float dt)
    {
        // Once solved, the hum fades at max(0.05, sfx × 0.8) per second, so a hum at 0.8 with sfx
        // 1 takes about one second to stop.
        if (pn.solved && pn.hum != null && pn.hum.isPlaying)
        {
            pn.hum.volume = Mathf.MoveTowards(pn.hum.volume, 0f, Mathf.Max(0.05f, Mathf.Clamp01(_sfxVol.Value * 0.8f)) * dt);
            if (pn.hum.volume <= 0.001f)
                pn.hum.Stop();
        }
        // A negative lidT means no lid transition is running.
        if (pn.lidT < 0f)
            return;
        pn.lidT += dt;
        // Curve clamps lidT to [0, 1]; the run where lidT reaches 1 lands exactly on the target
        // before lidT is reset to −1.
        pn.lidY = Mathf.Lerp(pn.lidFrom, pn.lidUp ? LidTravel : 0f, Curve(pn.lidUp ? LidRise : LidFall, pn.lidT));
        // Rising, the light holds until 0.2 s and then reaches 1 at 1.0 s; falling, it reaches 0
        // after 0.8 s. Lerp clamps the negative factor during the first 0.2 s.
        pn.lightLvl = pn.lidUp
            ? Mathf.Lerp(pn.lightFrom, 1f, (pn.lidT - 0.2f) / 0.8f)
            : Mathf.Lerp(pn.lightFrom, 0f, pn.lidT / 0.8f);
        ApplyLid(pn);
        if (pn.lidT >= 1f)
            pn.lidT = -1f;
    }

    private void StereoHum(bool on, bool mayFade, float dt)
    {
        // The camera-attached loop plays at a fifth of the effect volume.
        float vol = Mathf.Clamp01(_sfxVol.Value * 0.2f);
        if (on)
        {
            // Created lazily under the camera as a 2D source; if there is no camera or no clip, it
            // returns silently and retries on the next call.
            if (_inhSt == null || _inhSt.WasCollected)
            {
                Transform? cam = Cam();
                if (cam == null)
                    return;
                AudioClip? clip = ResClipOpt(StereoLoop);
                if (clip == null)
                    return;
                var holder = new GameObject("VannyInhibitorLoop");
                holder.transform.SetParent(cam, false);
                _inhSt = holder.AddComponent<AudioSource>();
                _inhSt.playOnAwake = false;
                _inhSt.clip = clip;
                _inhSt.loop = true;
                _inhSt.spatialBlend = 0f;
            }
            _inhSt.volume = vol;
            if (!_inhSt.isPlaying)
                _inhSt.Play();
        }
        else if (_inhSt != null && !_inhSt.WasCollected && _inhSt.isPlaying)
        {
            // With mayFade, the volume falls at vol / 3 per second, about three seconds from full;
            // otherwise it stops at once.
            if (mayFade)
                _inhSt.volume = Mathf.MoveTowards(_inhSt.volume, 0f, Mathf.Max(0.01f, vol) * dt / 3f);
            if (!mayFade || _inhSt.volume <= 0.001f)
                _inhSt.Stop();
        }
    }

    private void StopStereoHum()
    {
        if (_inhSt != null && !_inhSt.WasCollected && _inhSt.isPlaying)
            _inhSt.Stop();
    }

    /// <summary>
    /// A 3D loop that starts immediately at gain × sfx volume, or returns null if the clip is
    /// missing.
    /// </summary>
    private AudioSource? Loop(GameObject on, string clip, float gain)
    {
        AudioClip? audio = ResClipOpt(clip);
        if (audio == null)
            return null;
        AudioSource src = on.AddComponent<AudioSource>();
        src.clip = audio;
        src.loop = true;
        src.spatialBlend = 1f;
        src.minDistance = 0.8f;
        src.maxDistance = 12f;
        src.volume = Mathf.Clamp01(_sfxVol.Value * gain);
        src.Play();
        return src;
    }

    private string PickLayout(Panel pn)
    {
        // Range's int upper bound is exclusive, so any layout can be chosen; both levels start
        // empty.
        Layout layout = Layouts[UnityEngine.Random.Range(0, Layouts.Length)];
        pn.bandLo[0] = layout.lo0;
        pn.bandHi[0] = layout.hi0;
        pn.bandLo[1] = layout.lo1;
        pn.bandHi[1] = layout.hi1;
        pn.drive = FillRate;
        pn.leak = layout.leak;
        pn.lvl[0] = pn.lvl[1] = 0f;
        return layout.name;
    }

    private AudioSource? TubeSource(GameObject on, string clip)
    {
        AudioClip? audio = ResClipOpt(clip);
        if (audio == null)
            return null;
        AudioSource src = on.AddComponent<AudioSource>();
        src.playOnAwake = false;
        src.loop = false;
        src.clip = audio;
        src.volume = 0f;
        src.spatialBlend = 1f;
        src.minDistance = 0.8f;
        src.maxDistance = 12f;
        return src;
    }

    /// <summary>
    /// Starting always begins at full volume. While wanted or kept, a playing source moves towards
    /// full at 8 per second; otherwise it fades out over 0.3 s from full (rate max(0.05, vol) /
    /// 0.3) and then stops.
    /// </summary>
    private void TubeSound(AudioSource? s, bool want, bool keep, float dt)
    {
        if (s == null)
            return;
        float vol = Mathf.Clamp01(_sfxVol.Value);
        if (want && !s.isPlaying)
        {
            s.volume = vol;
            s.Play();
            return;
        }
        if (!s.isPlaying)
            return;
        if (want || keep)
        {
            s.volume = Mathf.MoveTowards(s.volume, vol, dt * 8f);
            return;
        }
        s.volume = Mathf.MoveTowards(s.volume, 0f, Mathf.Max(0.05f, vol) * dt / 0.3f);
        if (s.volume <= 0.001f)
            s.Stop();
    }

    private void TubeSounds(Panel pn, bool rising, bool falling, float dt)
    {
        // When both rise and fall, tubeBoth plays and tubeEmpty is held by keep instead of fading,
        // while tubeFill fades out.
        bool both = rising && falling;
        TubeSound(pn.tubeFill, rising && !falling, false, dt);
        TubeSound(pn.tubeEmpty, falling && !rising, both, dt);
        TubeSound(pn.tubeBoth, both, false, dt);
    }

    private static void StopTubeSounds(Panel pn)
    {
        // A hard stop with the volume zeroed, so the next TubeSound start begins cleanly at full
        // volume.
        foreach (AudioSource? src in new[] { pn.tubeFill, pn.tubeEmpty, pn.tubeBoth })
        {
            if (src != null)
            {
                src.Stop();
                src.volume = 0f;
            }
        }
    }

    private void PlayAny(string[] clips, Panel pn)
    {
        // Needs pn.root, which AddPanel sets; the clip is picked uniformly from the bank.
        Play3D(clips[UnityEngine.Random.Range(0, clips.Length)], pn.root.TransformPoint(DialLocal), 1f);
    }

    private void BeginSession(Panel pn)
    {
        // The head clip follows 0.75 s later and the conduit loop 1.2 s later; the conduit is
        // stopped so SessionSounds restarts it from silence.
        pn.session = true;
        pn.headAt = Time.unscaledTime + 0.75f;
        pn.loopAt = Time.unscaledTime + 1.2f;
        pn.tailAt = -1f;
        if (pn.conduit != null)
            pn.conduit.Stop();
        PlayAny(InteractClips, pn);
    }

    private static void EndSession(Panel pn)
    {
        // A second call does nothing. The tail plays 0.77 s later, and the conduit is left for
        // SessionSounds to fade over 0.3 s.
        if (!pn.session)
            return;
        pn.session = false;
        pn.headAt = pn.loopAt = -1f;
        pn.tailAt = Time.unscaledTime + 0.77f;
    }

    private static void StopSession(Panel pn)
    {
        // Unlike EndSession, this cancels the pending tail too and cuts the conduit at once.
        pn.session = false;
        pn.headAt = pn.loopAt = pn.tailAt = -1f;
        if (pn.conduit != null)
            pn.conduit.Stop();
    }

    private void SessionSounds(Panel pn, bool plugged, float dt)
    {
        // Unplugging mid-session goes through StopSession, so no tail clip plays.
        if (pn.session && !plugged)
            StopSession(pn);
        float now = Time.unscaledTime;
        if (pn.headAt >= 0f && now >= pn.headAt)
        {
            pn.headAt = -1f;
            PlayAny(HeadClips, pn);
        }
        if (pn.tailAt >= 0f && now >= pn.tailAt)
        {
            pn.tailAt = -1f;
            PlayAny(TailClips, pn);
        }
        AudioSource? conduit = pn.conduit;
        if (conduit == null)
            return;
        if (pn.loopAt >= 0f && now >= pn.loopAt)
        {
            pn.loopAt = -1f;
            conduit.volume = 0f;
            conduit.Play();
        }
        if (!conduit.isPlaying)
            return;
        float vol = Mathf.Clamp01(_sfxVol.Value);
        // The conduit fades in over 0.1 s during a session and fades out over 0.3 s after it.
        conduit.volume = Mathf.MoveTowards(conduit.volume, pn.session ? vol : 0f, Mathf.Max(0.05f, vol) * dt / (pn.session ? 0.1f : 0.3f));
        if (!pn.session && conduit.volume <= 0.001f)
            conduit.Stop();
    }

    // The gauge row a dial stop feeds, or -1 for none.
    private static int Row(int stop)
    {
        // Stop 0 and any stop above 2 feed no row.
        switch (stop)
        {
            case 1:
                return 0;
            case 2:
                return 1;
            default:
                return -1;
        }
    }

    // Moves to a neighbouring stop only once the angle is 4 degrees past the midpoint.
    private static int SnapStop(int stop, float angle)
    {
        // If two neighbouring stops were 0 and 60, moving up would need more than 34 and moving
        // back down less than 26, so angles in between keep the current stop. The loops can cross
        // several stops in one call.
        while (stop < Stops.Length - 1 && angle > (Stops[stop] + Stops[stop + 1]) * 0.5f + 4f)
            stop++;
        while (stop > 0 && angle < (Stops[stop - 1] + Stops[stop]) * 0.5f - 4f)
            stop--;
        return stop;
    }

    private void SetStop(Panel pn, int stop)
    {
        // Clicks happen only on a real change of stop.
        if (stop == pn.stop)
            return;
        pn.stop = stop;
        // Never the same click twice in a row.
        int pick = UnityEngine.Random.Range(0, _lastClick < 0 ? ClickClips.Length : ClickClips.Length - 1);
        // With four clips and _lastClick = 2, the range gives 0–2 and 2 becomes 3, so 0, 1 or 3
        // can play. _lastClick is a single field, so the rule spans all panels.
        if (_lastClick >= 0 && pick >= _lastClick)
            pick++;
        _lastClick = pick;
        Play3D(ClickClips[pick], pn.root.TransformPoint(DialLocal), 1f);
    }

    private static void BeginStepBack(Panel pn)
    {
        // The dial walks back one stop every 0.1 s, clicking on each step, until it reaches stop
        // 0.
        pn.stepBack = pn.stop > 0;
        pn.nextStepAt = Time.unscaledTime + 0.1f;
    }

    private void AnimateDial(Panel pn, float dt)
    {
        if (pn.stepBack && Time.unscaledTime >= pn.nextStepAt)
        {
            // Adding to nextStepAt instead of resetting from the current time keeps the steps 0.1
            // s apart even after a late frame.
            pn.nextStepAt += 0.1f;
            if (pn.stop > 0)
                SetStop(pn, pn.stop - 1);
            pn.stepBack = pn.stop > 0;
        }
        if (pn.swingT >= 0f)
        {
            pn.swingT += dt;
            float t = Mathf.Clamp01(pn.swingT / LatCell);
            // Smoothstep t²(3 − 2t) eases the swing from swingFrom to 0 over LatCell seconds.
            pn.dial = Mathf.Lerp(pn.swingFrom, 0f, t * t * (3f - 2f * t));
            if (t >= 1f)
                pn.swingT = -1f;
        }
        else
        {
            // Otherwise the dial eases towards its stop's angle, closing a 10·dt share of the gap
            // each frame.
            pn.dial = Mathf.Lerp(pn.dial, Stops[pn.stop], Mathf.Clamp01(10f * dt));
        }
    }

    // The fed row rises; the others leak, at half rate while inside their band.
    private static void Step(Panel pn, int row, float dt)
    {
        // With leak 0.1, an unfed row inside its band drops 0.05 per second and outside it 0.1.
        // Row −1 leaks both rows, and every level is clamped to [0, 1].
        for (int i = 0; i < 2; i++)
        {
            float level = pn.lvl[i];
            float rate = i == row
                ? pn.drive
                : level >= pn.bandLo[i] && level <= pn.bandHi[i] ? -0.5f * pn.leak : -pn.leak;
            pn.lvl[i] = Mathf.Clamp01(level + rate * dt);
        }
    }

    private void ResetPanel(Panel pn)
    {
        // Wrenches are released and the session stopped before a new layout is chosen.
        pn.solved = false;
        pn.inBandT = 0f;
        pn.stop = 0;
        pn.dial = 0f;
        pn.stepBack = false;
        pn.swingT = -1f;
        pn.look[0] = pn.look[1] = -1;
        for (int i = 0; i < 2; i++)
        {
            pn.glow[i] = 0f;
            pn.glowShown[i] = -1f;
        }
        foreach (Wrench w in _wrenches)
        {
            if (w.into == pn)
                Release(w);
        }
        StopSession(pn);

        string layoutName = PickLayout(pn);
        // Remove both tests and consumes the kept flag, so a solved state survives only one reset.
        // The levels sit at band midpoints, for example 0.5 for a band from 0.4 to 0.6.
        bool keptSolved = pn.poolee != null && _keepSolved.Remove(pn.poolee.GetInstanceID());
        if (keptSolved)
        {
            pn.solved = true;
            for (int i = 0; i < 2; i++)
                pn.lvl[i] = 0.5f * (pn.bandLo[i] + pn.bandHi[i]);
        }

        // Each stage is wrapped separately so that one failure does not stop the rest of the
        // reset.
        try
        {
            ShapeRows(pn);
        }
        catch (Exception ex)
        {
            LoggerInstance.Warning("pipes: " + ex.Message);
        }

        try
        {
            Mesh? cartBase = ResMesh("cart_base.mesh");
            if (cartBase != null && pn.artMf != null)
                pn.artMf.sharedMesh = cartBase;
            pn.lidY = 0f;
            pn.lightLvl = 0f;
            // Lid and light restart from 0. A kept solve gets lidT = −1, leaving the lid down and
            // the light off; otherwise the lid starts rising.
            SetLid(pn, !keptSolved);
            if (keptSolved)
                pn.lidT = -1f;
            ApplyLid(pn);
        }
        catch (Exception ex)
        {
            LoggerInstance.Warning("reset: " + ex.Message);
        }

        try
        {
            StopTubeSounds(pn);
            if (keptSolved)
            {
                if (pn.hum != null)
                    pn.hum.Stop();
            }
            else
            {
                if (pn.hum != null)
                {
                    pn.hum.volume = Mathf.Clamp01(_sfxVol.Value * 0.8f);
                    if (!pn.hum.isPlaying)
                        pn.hum.Play();
                }
                Play3D("inh_activate.wav", MachinePos(pn), 1f);
            }
        }
        catch
        {
        }

        try
        {
            // The prop is frozen in place with gravity off for the round.
            if (pn.rb != null)
            {
                pn.rb.isKinematic = true;
                pn.rb.useGravity = false;
            }
        }
        catch
        {
        }

        pn.placed = false;
        // placed is cleared, and placeAt schedules the next placement step PhaseLockHold seconds
        // from now.
        pn.placeAt = Time.unscaledTime + PhaseLockHold;
        pn.wasActive = true;
        LoggerInstance.Msg($"AR Inhibitor {(keptSolved ? "still solved" : "ready")}: {layoutName}, segments A[{pn.bandLo[0]:F2},{pn.bandHi[0]:F2}] B[{pn.bandLo[1]:F2},{pn.bandHi[1]:F2}]");
    }
}
