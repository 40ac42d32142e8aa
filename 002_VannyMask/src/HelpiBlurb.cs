/*
 * Puts a textured banner in front of a camera for a given number of seconds and animates it: alpha
 * and width ease in, a bar under it shrinks, and alpha eases out at the end. Show builds the root
 * and its three layered quads when none exists or the old one was destroyed, binds the caller's
 * textures and restarts the clock. Update must then be fed the frame time, and both hand off to
 * Apply, which turns elapsed time into colour, scale and bar length. Materials and the fill
 * transform persist across Shows, and Stop just hides the root.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace VannyMask
{
    // A banner in front of the camera that fades in and out, with a bar
    // that shortens over the time the banner is up.
    internal class HelpiBlurb
    {
        /// <summary>
        /// Sizes are in layout units with y running down from the top edge; Unit turns them into
        /// metres, so the 160-unit height comes out at 0.1024 m.
        /// </summary>
        private const float W = 625f, H = 160f;
        /// <summary>
        /// The bar spans units 157 to 479 across and 122 to 126 down, inside the 625 by 160 box.
        /// </summary>
        private const float BarX = 157f, BarY = 122f, BarW = 322f, BarH = 4f;
        private const float Unit = 0.00064f; // the banner quad is 0.4m wide
        private const float FadeIn = 0.2f, FadeOut = 0.3f;
        private GameObject _root;
        private UnityEngine.Material _mBox, _mBarBg, _mBar;
        private Transform _fill;
        private float _t, _seconds;

        /// <summary>
        /// The root can be destroyed along with a scene while this object still holds it, so
        /// WasCollected is checked besides null.
        /// </summary>
        public bool Active => _root != null && !_root.WasCollected && _root.activeSelf;

        private static UnityEngine.Material Mat(Shader ui, int queue)
        {
            var m = new UnityEngine.Material(ui);
            m.hideFlags = HideFlags.DontUnloadUnusedAsset;
            m.SetFloat("_Reveal", 1000f);
            // Queues 4016 to 4018 lie in Unity's overlay range and draw the box, then the bar
            // background, then the bar.
            m.renderQueue = queue;
            return m;
        }

        private Transform Quad(string name, UnityEngine.Material m, float x, float y, float w, float h, float z)
        {
            var q = GameObject.CreatePrimitive(PrimitiveType.Quad);
            q.name = name;
            var col = q.GetComponent<Collider>();
            // Drops the primitive's default collider so the banner takes no part in physics;
            // Destroy takes effect at the end of the frame.
            if (col != null) UnityEngine.Object.Destroy(col);
            var r = q.GetComponent<Renderer>();
            r.sharedMaterial = m;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            q.transform.SetParent(_root.transform, false);
            Fit(q.transform, x, y, w, h, z);
            return q.transform;
        }

        private static void Fit(Transform q, float x, float y, float w, float h, float z)
        {
            // Converts a top-left layout rect into a centre relative to the box centre, flipping
            // y. For the bar: x = (157 + 161 - 312.5) × 0.00064 ≈ 0.0035 m and y = (80 - 122 - 2)
            // × 0.00064 ≈ -0.028 m.
            q.localPosition = new Vector3((x + w * 0.5f - W * 0.5f) * Unit,
                                          (H * 0.5f - y - h * 0.5f) * Unit, z);
            q.localScale = new Vector3(w * Unit, h * Unit, 1f);
        }

        public void Show(Transform cam, Shader ui, Texture2D message,
                         Texture2D barBack, Texture2D bar, float seconds)
        {
            // A missing camera, shader or texture makes Show do nothing, leaving any banner
            // already up untouched.
            if (cam == null || ui == null || message == null || barBack == null || bar == null)
                return;
            if (_root == null || _root.WasCollected)
            {
                _root = new GameObject("VannyHelpiBlurb");
                _root.hideFlags = HideFlags.DontUnloadUnusedAsset;
                // A banner destroyed with its scene leaves its materials behind; they go before new
                // ones are made.
                if (_mBox != null) { UnityEngine.Object.Destroy(_mBox); UnityEngine.Object.Destroy(_mBarBg); UnityEngine.Object.Destroy(_mBar); }
                _mBox = Mat(ui, 4016);
                _mBarBg = Mat(ui, 4017);
                _mBar = Mat(ui, 4018);
                Quad("box", _mBox, 0, 0, W, H, 0f);
                // The negative z offsets put the bar background, then the bar, slightly nearer the
                // camera than the box.
                Quad("barBack", _mBarBg, BarX, BarY, BarW, BarH, -0.0002f);
                _fill = Quad("bar", _mBar, BarX, BarY, BarW, BarH, -0.0004f);
            }
            // Clamp keeps sampling at a texture's edge from blending in texels from the opposite
            // edge.
            message.wrapMode = barBack.wrapMode = bar.wrapMode = TextureWrapMode.Clamp;
            _mBox.SetTexture("_MainTex", message);
            _mBarBg.SetTexture("_MainTex", barBack);
            _mBar.SetTexture("_MainTex", bar);
            _root.transform.SetParent(cam, false);
            _root.transform.localPosition = Place;
            // Facing along the camera-to-banner direction turns the banner squarely toward the
            // camera even though Place is off-centre.
            _root.transform.localRotation = Quaternion.LookRotation(Place.normalized, Vector3.up);
            _root.SetActive(true);
            // Restarting at zero means a Show during an active banner replays the fade-in.
            _t = 0f;
            _seconds = seconds;
            // Applying now gives the first frame alpha 0 and 0.6 width before any Update runs.
            Apply();
        }

        /// <summary>
        /// Camera-local offset: left, down and 0.8 m forward.
        /// </summary>
        private static readonly Vector3 Place = new Vector3(-0.185f, -0.098f, 0.80f);

        public void Update(float dt)
        {
            if (!Active) return;
            _t += dt;
            // With seconds of zero or less the banner hides on the first Update.
            if (_t >= _seconds)
            {
                _root.SetActive(false);
                return;
            }
            Apply();
        }

        private void Apply()
        {
            // Alpha is the lower of the two ramps. With 3 seconds, t = 0.1 gives min(0.5, 1) =
            // 0.5, and t = 2.85 gives min(1, 0.5) = 0.5.
            float a = Mathf.Min(Mathf.Clamp01(_t / FadeIn), Mathf.Clamp01((_seconds - _t) / FadeOut));
            var col = new Color(1f, 1f, 1f, a);
            _mBox.SetColor("_Color", col);
            _mBarBg.SetColor("_Color", col);
            _mBar.SetColor("_Color", col);
            float grow = Mathf.Clamp01(_t / FadeIn);
            // Ease-out: at t = 0.1, grow is 0.5, becomes 0.75, so x scale is lerp(0.6, 1, 0.75) =
            // 0.9.
            grow = 1f - (1f - grow) * (1f - grow);
            _root.transform.localScale = new Vector3(Mathf.Lerp(0.6f, 1f, grow), 1f, 1f);
            float r = Mathf.Clamp01(1f - _t / _seconds);
            // Fit keeps the bar's left edge at BarX, so it shrinks from the right; at 1.5 of 3 s
            // it is 161 units wide. The 0.5 floor keeps the scale above zero.
            Fit(_fill, BarX, BarY, Mathf.Max(0.5f, BarW * r), BarH, -0.0004f);
        }

        public void Stop()
        {
            // Hides without touching the timer; a later Show restarts it.
            if (_root != null && !_root.WasCollected) _root.SetActive(false);
        }
    }
}
