// The mask and its AR view (jobs V1-V9, V18, V19), played through the example host as the start does.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using MelonLoader;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Each test starts a fresh Play, so its mods, scene and log begin empty, and drives the mask
    /// only through host commands, checking the log, the scene objects and the mod's state.
    /// </summary>
    public class MaskTests
    {
        /// <summary>
        /// The barcode the test host gives a spawned mask by default. It starts with the default
        /// MaskBarcodePrefix, and the V1 log lines embed it.
        /// </summary>
        private const string Code = "welroria.VannyMaskAR.Spawnable.FreddyMaskNoSpringlocks";
        /// <summary>
        /// The extra commands run after the base sequence. The three seconds after "wear" let the
        /// put-on transition finish: in V2 the AR flag is set under a second after "mask on", and
        /// the view and transition objects are gone within about 2.1 seconds.
        /// </summary>
        private static Play Worn(params string[] more) => new Play(new[] { "spawn mask", "wait 1", "grab right mask", "wear", "wait 3" }.Concat(more).ToArray());
        /// <summary>
        /// LastOrDefault picks the most recently created object with that name. A missing object
        /// gives null, and On then reports false through the ?. and == true.
        /// </summary>
        private static GameObject Go(string name) => GameObject.Scene.LastOrDefault(g => g.name == name);
        private static bool On(string name) => Go(name)?.activeInHierarchy == true;
        /// <summary>
        /// Reads the private _arOn field of the first loaded mod, which StartTests shows is
        /// VannyMask.
        /// </summary>
        private static bool Ar(Play p) => (bool)typeof(VannyMask.Mod).GetField("_arOn", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(p.Host.Mods[0]);
        /// <summary>
        /// Passing true includes inactive children, so an overlay that is switched off still
        /// counts.
        /// </summary>
        private static List<Transform> Overlays(GameObject root) => root.GetComponentsInChildren<Transform>(true).Where(t => t.name == "VannyAR").ToList();
        private static Material Mat(Component c) => c.GetComponent<Renderer>().sharedMaterial;
        private static AudioSource Amb() => Go("VannyArAmbience").GetComponent<AudioSource>();
        /// <summary>
        /// Positions match when they are under 2 mm apart.
        /// </summary>
        private static void Near(Vector3 want, Vector3 got) => Assert.True(Vector3.Distance(want, got) < 2e-3f, $"{got} != {want}");

        [Fact]
        public void V1_SpawnedMaskIsRecognisedGlowsAndGetsForcePull()
        {
            // The one-second wait lets the mod's scan find and set up the mask before the log is
            // checked.
            using var p = new Play("spawn mask", "wait 1");
            p.Has($"mask candidate: 'Vanny Mask' code={Code} verts=24 ours=True", "LED glow material applied",
                "force-grab (mask): host fpGrips=1 farHover=True", "force-grab: ForcePullGrip added to the mask grip",
                $"Vanny mask spawned ({Code}): rb=True art=True collider=True. ");
            var mask = p.Host.Item("mask");
            var grip = mask.GetComponentInChildren<Grip>();
            var fp = grip.GetComponent<ForcePullGrip>();
            // The pull grip must point back at its grip, pull at 250, be registered with the
            // host's force-pull grips, and the grip must allow force pull from any distance.
            Assert.True(fp._grip == grip && fp.maxForce == 250f && mask.GetComponent<InteractableHost>()._fpGrips.Contains(fp)
                && grip.gripOptions.HasFlag(InteractionOptions.ForcePull) && float.IsPositiveInfinity(grip.gripDistance));
            // 2.2 is the emission amount that the LED glow material puts on the art.
            Assert.Equal(2.2f, Mat(mask.Find("freddymaskart")).GetFloat("_EmisAmt"));
        }

        /// <summary>
        /// Row one: a foreign barcode under the default prefix is refused. Row two: setting the
        /// prefix to "other." takes the same barcode. Row three: the mask's own barcode is still
        /// taken after the prefix changes.
        /// </summary>
        [Theory]
        [InlineData("other.barcode", null, false)]
        [InlineData("other.barcode", "other.", true)]
        [InlineData(Code, "other.", true)]
        public void V1_OnlyTheMaskBarcodeOrThePrefixIsTaken(string code, string prefix, bool taken)
        {
            using var p = new Play(prefix != null ? "set MaskBarcodePrefix " + prefix : "");
            var mask = p.Host.Spawn("mask", new Vector3(0f, 1f, 1.5f), code);
            p.Do("wait 1");
            // The candidate line is logged whether or not the object is taken. Only its ours=
            // flag, the spawn line and the added pull grip differ.
            p.Has($"code={code} verts=24 ours={taken}");
            Assert.Equal(taken, p.Log.Contains("Vanny mask spawned"));
            Assert.Equal(taken, mask.GetComponentInChildren<ForcePullGrip>() != null);
        }

        [Fact]
        public void V2_WearingRunsThePutOnTransitionAndPinsTheMaskToTheFace()
        {
            using var p = new Play("spawn mask", "wait 1", "grab right mask", "wear");
            // Runs at most 60 frames until the AR line appears, so the waits below are timed from
            // the start of the transition.
            for (int i = 0; i < 60 && !p.Log.Contains("mask on: AR view"); i++) p.Host.Frame();
            p.Has("Vanny mask worn (donor equipped it)", "mask on: AR view");
            Assert.Contains("sound sfx_AR_mask_on_", p.Host.Show());
            // At 0.3 s the view and transition objects are up. The AR flag is still off at 0.85 s
            // and on by 0.95 s.
            p.Do("wait 0.3");
            Assert.True(On("VannyMaskView") && On("VannyTransition"));
            Assert.Contains("sound fly_AR_mask_on ", p.Host.Show());
            p.Do("wait 0.55");
            Assert.False(Ar(p));
            p.Do("wait 0.1");
            Assert.True(Ar(p));
            // By 2.05 s both transition objects are gone. Turning 90 degrees first checks that the
            // mask follows the head, not the old pose.
            p.Do("wait 1.1", "turn 90", "wait 0.1");
            Assert.False(On("VannyMaskView") || On("VannyTransition"));
            var cam = p.Host.Head.transform;
            var mask = p.Host.Item("mask");
            // The 180-degree yaw turns (0, -0.017, -0.098) into (0, -0.017, 0.098). Subtracting it
            // and adding 0.015 forward puts the mask 0.083 m behind the camera and 0.017 m above
            // it, in head space.
            Near(cam.position + cam.forward * 0.015f - cam.rotation * Quaternion.Euler(0f, 180f, 0f) * new Vector3(0f, -0.017f, -0.098f), mask.position);
            var art = mask.Find("freddymaskart");
            // While worn, the art renderer is hidden and the art is rescaled.
            Assert.False(art.GetComponent<Renderer>().enabled);
            Assert.Equal(39.549f, art.localScale.x, 3);
        }

        [Fact]
        public void V2_WornWhenKinematicAtTheHeadForWornDelayThenWithinWornMaxDistance()
        {
            using var p = new Play("spawn mask", "wait 1");
            p.Host.Item("mask").GetComponent<Rigidbody>().isKinematic = true;   // kinematic but 1.5 m away
            // With WornDelay at 1, the mask is not worn 0.9 s after "wear" and is worn by 1.1 s.
            p.Do("wait 1", "set WornDelay 1", "grab right mask", "wear", "wait 0.9");
            p.Lacks("Vanny mask worn");
            p.Do("wait 0.2");
            p.Has("Vanny mask worn");
            p.Host.Item("mask").position += new Vector3(0f, 0f, 0.6f);   // 0.6 m off the face for a frame: within 0.8
            p.Do("wait 0.1");
            p.Lacks("Vanny mask taken off");
            // The same 0.6 m shift now goes past the 0.5 m limit, so it counts as taking the mask
            // off.
            p.Do("set WornMaxDistance 0.5");
            p.Host.Item("mask").position += new Vector3(0f, 0f, 0.6f);
            p.Do("wait 0.1");
            p.Has("Vanny mask taken off");
        }

        [Fact]
        public void V3_TakingOffRunsTheOffTransitionAndRestoresCollisions()
        {
            using var p = Worn();
            var body = p.Host.Rig.GetComponentInChildren<CapsuleCollider>();
            var maskCol = p.Host.Item("mask").GetComponentInChildren<BoxCollider>();
            // While the mask is worn, the body capsule and the mask's box collider ignore each
            // other.
            Assert.True(Physics.IsIgnoringCollision(body, maskCol));
            p.Do("remove", "wait 0.5");
            p.Has("Vanny mask taken off", "mask off", "mask collisions restored");
            Assert.False(Physics.IsIgnoringCollision(body, maskCol));
            Assert.Contains("sound sfx_AR_mask_off_", p.Host.Show());
            // The off transition leaves the AR view on for at least 0.5 s and ends it by 1.05 s.
            Assert.True(Ar(p));
            p.Do("wait 0.55");
            Assert.False(Ar(p));
            Assert.Contains("sound fly_AR_mask_off ", p.Host.Show());
        }

        [Fact]
        public void V3_TriggerAtTheFaceTakesTheMaskOffAndSnatchesIt()
        {
            // A trigger press with the hand away from the face must not count as the take-off
            // gesture.
            using var p = Worn("hand right 0.5 1.6 0.5", "press right trigger", "wait 0.3");
            p.Lacks("take-off gesture");
            p.Do("hand right face", "press right trigger", "wait 0.3");
            p.Has("take-off gesture (trigger at face)", "Vanny mask taken off", "snatch (take-off) -> Hand (right)");
            // The snatch attaches the mask's grip straight to the right hand.
            Assert.Same(p.Host.Item("mask").GetComponentInChildren<Grip>(), p.Host.HandOf("right").AttachedReceiver);
        }

        [Fact]
        public void V3_AWornMaskGoneAfterASceneEndsTheViewOnlyAfterTheOrphanGrace()
        {
            // After a scene event, the mask still on the head is found again by the rescan.
            using var p = Worn("scene", "wait 0.5");
            p.Has("Vanny mask found again on your head (re-scan)");
            p.Do("scene");
            // Destroyed at once, so the view ends only when the orphan grace runs out, between 1.9
            // s and 2.1 s.
            p.Host.Item("mask").gameObject.DestroyNow();
            p.Do("wait 1.9");
            p.Lacks("worn mask is gone");
            Assert.True(Ar(p));
            p.Do("wait 0.2");
            p.Has("worn mask is gone");
            Assert.False(Ar(p));
        }

        /// <summary>
        /// "#00FF80" parses to (0, 255, 128)/255. The five-digit and non-hex rows fall back to the
        /// default 8C1FFF, which is (140, 31, 255)/255.
        /// </summary>
        [Theory]
        [InlineData("#00FF80", 0f, 1f, 128 / 255f)]
        [InlineData("12345", 140 / 255f, 31 / 255f, 1f)]
        [InlineData("GGGGGG", 140 / 255f, 31 / 255f, 1f)]
        public void V4_TintSphereTakesItsPrefsAndFallsBackOnABadHex(string hex, float r, float g, float b)
        {
            using var p = Worn("set TintColor " + hex, "set TintAmount 1.5", "set ArScanlineStrength 0.5", "wait 0.1");
            var tint = Go("VannyTint");
            // The tint sphere is parented to the head.
            Assert.True(tint.activeSelf && tint.transform.parent == p.Host.Head.transform);
            var m = Mat(tint.transform);
            var c = m.GetColor("_Tint");
            Near(new Vector3(r, g, b), new Vector3(c.r, c.g, c.b));
            // TintAmount is set to 1.5 but reaches the shader as 1, so the amount is capped at 1.
            Assert.True(m.shader.name == "VannyTint" && m.GetFloat("_Amount") == 1f && m.GetFloat("_Scan") == 0.5f);
            p.Do("set EffectTint false", "wait 0.1");
            Assert.False(tint.activeSelf);
            // The tint is also hidden 1.5 s after the mask comes off.
            p.Do("set EffectTint true", "wait 0.1", "remove", "wait 1.5");
            Assert.False(tint.activeSelf);
        }

        [Fact]
        public void V5_NearLoosePropsGetTheWireGridOthersDoNot()
        {
            using var p = Worn("set GridColor 00FF00");
            // Spawns a prop 1 m up and scales its "mesh" child, which sets the size the grid check
            // sees.
            GameObject Prop(float x, float z, Vector3 size) { var o = p.Host.Spawn("prop", new Vector3(x, 1f, z)); o.transform.Find("mesh").localScale = size; return o; }
            // Each of the other four props differs from this one in a single respect. "far" sits
            // at 60 m, past the default Range of 40. "flat" is a 1 × 0.01 × 1 slab, "big" is a 20
            // m cube, and "still" has a kinematic body.
            var near = Prop(0f, 1.5f, Vector3.one * 0.3f);
            var far = Prop(0f, 60f, Vector3.one * 0.3f);
            var flat = Prop(1f, 1.5f, new Vector3(1f, 0.01f, 1f));
            var big = Prop(-2f, 1.5f, Vector3.one * 20f);
            var still = Prop(2f, 1.5f, Vector3.one * 0.3f);
            still.GetComponent<Rigidbody>().isKinematic = true;
            p.Do("wait 1");
            var wire = Mat(Assert.Single(Overlays(near)));
            Assert.True(wire.shader.name == "VannyWire" && wire.GetColor("_Color") == new Color(0f, 1f, 0f, 1f));
            // A cube scaled to 0.3 logs half-extents of 0.15 on each axis.
            p.Has("grid on prop/mesh ext=(0.15, 0.15, 0.15)");
            Assert.All(new[] { far, flat, big, still }, o => Assert.Empty(Overlays(o)));
            // WireStaticWorld adds the kinematic prop only. The far, flat and big props still get
            // nothing.
            p.Do("set WireStaticWorld true", "wait 1");
            Assert.Single(Overlays(still));
            Assert.All(new[] { far, flat, big }, o => Assert.Empty(Overlays(o)));
            p.Do("remove", "wait 1.5");
            Assert.Empty(Overlays(near));
        }

        [Fact]
        public void V5_MaxOverlaysCapsTheGridStaticMeshesToo()
        {
            using var p = Worn("set MaxOverlays 2", "spawn prop 0 1 1.5", "spawn prop 1 1 1.5", "spawn prop 2 1 1.5", "wait 1");
            // Counts every overlay in the scene, not per prop.
            int Count() => GameObject.Scene.Count(g => g.name == "VannyAR");
            // Three loose props under a cap of 2 give exactly 2 overlays. With a cap of 3 and
            // static meshes allowed, the total is 3, so the cap covers static meshes as well.
            Assert.Equal(2, Count());
            p.Do("set MaxOverlays 3", "set WireStaticWorld true", "wait 1");
            Assert.Equal(3, Count());
        }

        [Fact]
        public void V6_NpcsAndBotsGetHoloOutlinesButNotThePlayersOwnRig()
        {
            using var p = Worn("set OutlineColor 0000FF", "spawn npc 1 0 2", "spawn bot -1 0 2");
            // A lit cube under the player's own rig is the one renderer that must get no outline.
            var own = GameObject.CreatePrimitive(PrimitiveType.Cube);
            own.transform.SetParent(p.Host.Rig.transform, false);
            own.GetComponent<Renderer>().sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            p.Do("wait 1");
            p.Has("grid on [holo] npc/body", "grid on [holo] bot/body");
            foreach (var kind in new[] { "npc", "bot" })
            {
                var holo = Mat(Assert.Single(Overlays(Go(kind))));
                // Outlines use the holo shader, with the rim colour taken from OutlineColor.
                Assert.True(holo.shader.name == "VannyHolo" && holo.GetColor("_Rim") == new Color(0f, 0f, 1f, 1f));
            }
            Assert.Empty(Overlays(p.Host.Rig.gameObject));
        }

        [Fact]
        public void V7_TwentyEightSquaresFloatWhileTheArViewIsOn()
        {
            using var p = Worn("wait 0.1");
            var root = Go("VannyArSquares");
            Assert.True(root.activeSelf);
            // Counts the squares including inactive ones, so the total of 28 does not depend on
            // animation.
            Assert.Equal(28, root.GetComponentsInChildren<Transform>(true).Count(t => t.name == "square"));
            p.Do("set ArSquares false", "wait 0.1");
            Assert.False(root.activeSelf);
            p.Do("set ArSquares true", "wait 0.1", "remove", "wait 1.5");
            Assert.False(root.activeSelf);
        }

        /// <summary>
        /// Counts off-to-on changes of the tear object over 1200 frames, so a tear that stays
        /// visible for several frames counts once.
        /// </summary>
        private static int Tears(Play p)
        {
            int shown = 0;
            for (int i = 0; i < 1200; i++)   // 20 s
            {
                bool was = On("VannyArTear");
                p.Host.Frame();
                if (!was && On("VannyArTear")) shown++;
            }
            return shown;
        }

        [Fact]
        public void V8_TearsFlashNowAndThenOnlyWhileArTearsIsOn()
        {
            using var p = Worn();
            // With the seed that Play fixes, 20 s of AR view shows between one and four tears.
            Assert.InRange(Tears(p), 1, 4);
            Assert.Equal(new Vector3(5f, 0.05f, 1f), Go("tear").transform.localScale);
            p.Do("set ArTears false");
            Assert.Equal(0, Tears(p));
        }

        [Fact]
        public void V9_AmbienceLoopsWhileWornAndFadesOutAfter()
        {
            using var p = Worn("set SoundVolume 0.5", "set ArAmbienceVolume 0.6", "wait 1");
            var amb = Amb();
            Assert.True(amb.isPlaying && amb.loop && amb.clip.name == "VannyArAmbience");
            // The volume is SoundVolume × ArAmbienceVolume: 0.5 × 0.6 = 0.3.
            Assert.Equal(0.3f, amb.volume, 3);
            p.Do("remove", "wait 0.3");
            // 0.3 s after removal the volume is partway down the fade. By 0.8 s the source has
            // stopped.
            Assert.InRange(amb.volume, 0.01f, 0.29f);
            p.Do("wait 0.5");
            Assert.False(amb.isPlaying);
        }

        [Fact]
        public void V18_StartUpDeclaresThePrefsAndTheMasterSwitchTearsDown()
        {
            using var p = Worn();
            p.Has("[VannyMask] Vanny Mask ready: spawn the Vanny Mask (spawn menu), pick it up with the trigger and bring it to your face; ");
            Assert.Equal("Enabled=True PutOnMaskScale=0.9 TintColor=8C1FFF TintAmount=1 ArScanlineStrength=0.25 ArSquares=True ArTears=True "
                + "ArAmbienceVolume=0.45 GridColor=FF40FF OutlineColor=FF4DF2 GridCell=0.12 GridWidth=0.07 WireStaticWorld=False Range=40 "
                + "ScanInterval=0.8 MaxOverlays=700 HelpiWelcome=True HelpiEveryTime=False HelpiVolume=0.9 SoundVolume=0.8 MaxObjectRadius=6 "
                + "EffectTint=True EffectGrid=True EffectOutline=True InhibitorTest=False InvertDial=False DialTwistGain=1.3 PuzzleBrightness=1 "
                + "InhibitorLightIntensity=1.5 MaskBarcodePrefix=welroria.VannyMaskAR.Spawnable. WornDelay=0.2 WornMaxDistance=0.8 "
                + "WearOffsetForward=0.015 WearOffsetUp=0",
                string.Join(" ", MelonPreferences.GetCategory("VannyMask").Entries.Select(e => e.Identifier + "=" + System.FormattableString.Invariant($"{e.BoxedDefaultValue}"))));
            var art = p.Host.Item("mask").Find("freddymaskart").GetComponent<Renderer>();
            Assert.False(art.enabled);
            // Turning the master switch off ends the view, the tint, the squares and the ambience,
            // and shows the mask art again.
            p.Do("set Enabled false", "wait 0.1");
            p.Has("mask off");
            Assert.False(Ar(p) || On("VannyTint") || On("VannyArSquares") || Amb().isPlaying);
            Assert.True(art.enabled);
        }

        [Fact]
        public void V19_ALevelChangeEndsTheViewAndASceneRescans()
        {
            using var p = Worn("spawn prop", "wait 1");
            var prop = Go("prop");
            var first = Assert.Single(Overlays(prop));
            // The scene event triggers a second candidate scan and replaces the prop's overlay
            // with a new object.
            p.Do("scene", "wait 0.1");
            Assert.Equal(2, p.Count("mask candidate:"));
            Assert.NotSame(first, Assert.Single(Overlays(prop)));
            // A level change ends the view within 1.1 s, stops the ambience and removes the
            // overlays.
            p.Do("level OTHER", "wait 1.1");
            p.Has("mask off", "new level: OTHER");
            Assert.False(Ar(p) || Amb().isPlaying);
            Assert.Empty(Overlays(prop));
        }
    }
}
