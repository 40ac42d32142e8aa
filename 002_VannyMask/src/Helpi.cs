using System;
using MelonLoader;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace VannyMask;

/// <summary>
/// Meet Helpi — a welcome dialog. A panel fades in, the Helpi logo pops in beside it,
/// and the welcome line types itself character by character with a muffled talking
/// sound (random mumble clips, pitched and levelled a little differently each time).
/// It can be dismissed right away, or it fades out on its own a few seconds after
/// the line is done.
///
/// The content sits a little over a metre in front of the camera, just below eye level.
/// </summary>
internal class Helpi
{
    public Shader Ui;
    public Texture2D PanelTex, HelpiTex, WelcomeTex;
    public AudioClip[] Clips;
    public bool Active { get; private set; }
    public float Volume = 0.9f;
    public float Distance = 1.15f;
    public Func<bool> ContinuePressed;
    public MelonLogger.Instance Log;

    private const int CharCount = 17;
    private const float Intro = 0.55f;       // panel fade + pop
    private const float TypeStart = 0.75f;
    private const float TypeSpeed = 13f;     // characters per second
    private const float HoldAfterText = 5f;  // fade by itself this long after the line is done
    private const float Outro = 0.4f;

    private GameObject _root;
    private Transform _panel, _helpi, _text;
    private Material _mPanel, _mHelpi, _mText;
    private float _t, _outT, _nextMumble, _end;
    private bool _out;
    private int _lastChars, _srcIdx, _lastClip = -1;
    private AudioSource[] _srcs;

    private static float EaseOutBack(float x) { x = Mathf.Clamp01(x) - 1f; const float s = 1.70158f; return 1f + (s + 1f) * x * x * x + s * x * x; }
    private static float EaseOut(float x) { x = 1f - Mathf.Clamp01(x); return 1f - x * x * x; }

    private Material Mat(Texture2D tex, int queue)
    {
        var mat = new Material(Ui);
        mat.hideFlags = HideFlags.HideAndDontSave;
        mat.SetTexture("_MainTex", tex);
        mat.SetColor("_Color", new Color(1f, 1f, 1f, 0f));
        mat.renderQueue = queue;
        return mat;
    }

    private Transform Quad(string name, Material m, float w, float h)
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
        go.name = name;
        var col = go.GetComponent<Collider>();
        if (col != null) UnityEngine.Object.Destroy(col);   // no physics
        var r = go.GetComponent<Renderer>();
        r.sharedMaterial = m;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;
        go.transform.SetParent(_root.transform, false);
        go.transform.localScale = new Vector3(w, h, 1f);
        return go.transform;
    }

    /// <summary>Start the whole sequence in front of the camera.</summary>
    public void Start(Transform cam)
    {
        if (Active || Ui == null) return;
        _root = new GameObject("VannyHelpi");
        _root.hideFlags = HideFlags.HideAndDontSave;

        // Rising queues draw panel, then Helpi, then text. Matching z offsets keep the same
        // layering.
        _mPanel = Mat(PanelTex, 4010);
        _mHelpi = Mat(HelpiTex, 4012);
        _mText = Mat(WelcomeTex, 4014);
        _mText.SetFloat("_Reveal", 0f);
        _mText.SetFloat("_Soft", 0.012f);
        _mHelpi.SetFloat("_Scan", 0.15f);
        _mPanel.SetFloat("_Scan", 0.1f);
        _panel = Quad("Panel", _mPanel, 0.6f, 0.29f);
        _panel.localPosition = new Vector3(-0.07f, 0f, 0.002f);
        _helpi = Quad("Helpi", _mHelpi, 0.27f, 0.4f);
        _helpi.localPosition = new Vector3(0.30f, -0.02f, 0.001f);
        _text = Quad("Text", _mText, 0.36f, 0.0675f);
        _text.localPosition = new Vector3(-0.052f, 0.004f, 0f);

        // a few non-spatial mumble sources, used round-robin
        _srcs = new AudioSource[3];
        for (int i = 0; i < _srcs.Length; i++)
        {
            _srcs[i] = _root.AddComponent<AudioSource>();
            _srcs[i].spatialBlend = 0f;
            _srcs[i].playOnAwake = false;
            _srcs[i].volume = 1f;
        }

        _root.transform.position = Target(cam);
        _root.transform.rotation = Face(cam);
        _t = 0f; _outT = 0f; _out = false; _lastChars = 0; _nextMumble = TypeStart; _end = 0f;
        Active = true;
        Log?.Msg("Helpi: welcome dialog");
    }

    private Vector3 Target(Transform cam)
    {
        Vector3 f = cam.forward, flat = new Vector3(f.x, 0f, f.z);
        // Looking straight up or down leaves no horizontal direction, so the raw forward is used.
        flat = flat.sqrMagnitude < 1e-4f ? cam.forward : flat.normalized;
        // Leans partly toward the gaze, so the panel follows head pitch only partly.
        Vector3 dir = Vector3.Slerp(flat, f, 0.45f).normalized;
        return cam.position + dir * Distance + Vector3.up * -0.02f;
    }

    private Quaternion Face(Transform cam)
    {
        var to = _root.transform.position - cam.position;
        // Points forward away from the camera, so the quad's visible side faces the player.
        return to.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(to.normalized, Vector3.up) : cam.rotation;
    }

    /// <summary>Skip ahead and start fading out.</summary>
    public void Dismiss() { if (Active && !_out) { _out = true; _outT = 0f; } }

    private void NextClip()
    {
        if (Clips == null || Clips.Length == 0 || _srcs == null) return;
        int i;
        do { i = UnityEngine.Random.Range(0, Clips.Length); }
        while (Clips.Length > 1 && i == _lastClip);   // no back-to-back repeats
        _lastClip = i;
        var clip = Clips[i];
        // A null clip leaves _nextMumble unchanged, so another clip is tried next frame.
        if (clip == null) return;
        // This gives 150 to 950 cents, a pitch of about 1.09 to 1.73.
        float cents = 300f + UnityEngine.Random.Range(-150f, 650f);
        float pitch = Mathf.Pow(2f, cents / 1200f);
        // This is −3 to +2 dB around Volume. At 0.9 that is about 0.64 to 1.13, clamped to 1.
        float gain = Mathf.Clamp01(Volume * Mathf.Pow(10f, UnityEngine.Random.Range(-3f, 2f) / 20f));
        var src = _srcs[_srcIdx++ % _srcs.Length];
        src.Stop();
        src.clip = clip;
        src.pitch = pitch;
        src.volume = gain;
        src.Play();
        // A higher pitch plays the clip faster, so its real length is length/pitch. The next
        // mumble starts at 92% of that and overlaps the tail, which is why sources rotate.
        _nextMumble = _t + clip.length / pitch * 0.92f;
    }

    private static void SetA(Material m, float a)
    {
        var c = m.GetColor("_Color"); c.a = Mathf.Clamp01(a); m.SetColor("_Color", c);
    }

    /// <summary>Called every frame while the intro is active.</summary>
    public void Update(Transform cam, float dt)
    {
        if (!Active) return;
        // Ends the sequence if the root's native object or the camera is gone.
        if (_root == null || _root.WasCollected || cam == null) { Stop(); return; }
        _t += dt;

        // stay put, facing us — a slight smooth drift so moving around it feels alive
        var want = Target(cam);
        // 1 − e^(−k·dt) makes the smoothing the same at any frame rate.
        _root.transform.position = Vector3.Lerp(_root.transform.position, want, 1f - Mathf.Exp(-5f * dt));
        _root.transform.rotation = Quaternion.Slerp(_root.transform.rotation, Face(cam), 1f - Mathf.Exp(-9f * dt));

        float a = 1f, outP = 0f;
        if (_out)
        {
            _outT += dt;
            outP = Mathf.Clamp01(_outT / Outro);
            a = 1f - outP;
            // Returns after Stop so nothing touches the destroyed quads.
            if (_outT >= Outro) { Stop(); return; }
        }
        float inP = Mathf.Clamp01(_t / Intro);

        // panel fades in and pops (overshoot back), shrinks a touch on the way out
        float pop = Mathf.LerpUnclamped(Intro, 1f, EaseOutBack(inP)) * (1f - 0.25f * outP);
        _panel.localScale = new Vector3(0.6f * pop, 0.29f * pop, 1f);
        SetA(_mPanel, Mathf.Min(1f, inP * 2f) * a);

        // helpi slides in from the panel's edge and gently bobs once it's settled
        float pop2 = EaseOut(Mathf.Clamp01((_t - 0.1f) / 0.5f));
        float bob = Mathf.Sin(_t * 2.2f) * 0.006f;
        _helpi.localPosition = new Vector3(Mathf.Lerp(0.55f, 0.30f, pop2) + outP * 0.35f, -0.02f + bob, 0.001f);
        SetA(_mHelpi, pop2 * a);

        // the text material carries its own soft type-in
        int chars = 0;
        // The +1 shows the first character at TypeStart itself. All 17 are out at 0.75 + 16/13 ≈
        // 1.98 s.
        if (_t >= TypeStart) chars = Mathf.Min(CharCount, Mathf.FloorToInt((_t - TypeStart) * TypeSpeed) + 1);
        // The reveal maps chars to 0.05 + 0.9·chars/17, so 1 char gives about 0.10 and 16 gives
        // about 0.90. The full line jumps to 1.01, past 1, and 0 stays hidden.
        _mText.SetFloat("_Reveal", chars <= 0 ? 0f : chars >= CharCount ? 1.01f : 0.05f + (0.9f * chars) / CharCount);
        SetA(_mText, (chars > 0 ? 1f : 0f) * a);

        if (chars > 0 && chars < CharCount && _t >= _nextMumble && !_out) NextClip();
        // 0 means "not finished yet". _t is already above TypeStart here, so a real end time is
        // never 0.
        if (chars >= CharCount && _end <= 0f) _end = _t;
        _lastChars = chars;

        if (ContinuePressed != null && ContinuePressed()) Dismiss();
        if (!_out && _end > 0f && _t - _end >= HoldAfterText) Dismiss();
    }

    public void Stop()
    {
        Active = false;
        if (_root != null && !_root.WasCollected) UnityEngine.Object.Destroy(_root);
        foreach (var m in new[] { _mPanel, _mHelpi, _mText }) if (m != null) UnityEngine.Object.Destroy(m);
        _root = null;
    }
}
