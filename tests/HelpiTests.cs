// V10-V12: the Helpi welcome dialog, the refusal blurb and the HUD icon, played through the host as the start does.
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class HelpiTests
    {
        /// <summary>
        /// Log line written when the welcome dialog opens; the timing tests wait for it.
        /// </summary>
        private const string Welcome = "[VannyMask] Helpi: welcome dialog";
        private static readonly string[] PutOn = { "spawn mask", "wait 1", "grab right mask", "wear" };

        private static GameObject Find(string name) => GameObject.Scene.FirstOrDefault(g => g.name == name);

        private static Transform Part(GameObject root, string name) => root.GetComponentsInChildren<Transform>(true).First(t => t.name == name);

        /// <summary>
        /// Reads the named part's material; the order and fade checks read render queue, colour and
        /// _Reveal from it.
        /// </summary>
        private static Material Mat(GameObject root, string name) => Part(root, name).GetComponent<Renderer>().sharedMaterial;

        /// <summary>
        /// The part's opacity, read from the _Color alpha that the fades change.
        /// </summary>
        private static float Alpha(GameObject root, string name) => Mat(root, name).GetColor("_Color").a;

        /// <summary>
        /// Names of the root's direct children in transform order, used to pin the dialog and blurb
        /// layouts.
        /// </summary>
        private static string[] Children(GameObject root) => Enumerable.Range(0, root.transform.childCount).Select(i => root.transform.GetChild(i).name).ToArray();

        // Runs frames until the text is logged anew and gives the time it came.
        private static float Until(Play p, string text)
        {
            // Searching only from the current log length makes an earlier occurrence of the text
            // not count.
            int from = p.Log.Length;
            for (int i = 0; p.Log.IndexOf(text, from) < 0; i++)
            {
                // 600 frames are taken as 10 s in the failure message, which prints the log.
                Assert.True(i < 600, $"no '{text}' in 10 s:\n{p.Log}");
                p.Host.Frame();
            }
            // The time of the frame in which the text first appeared.
            return Time.unscaledTime;
        }

        [Fact]
        public void WelcomeDialogComes199sAfterPutOnTypesItsLineWithMumblesAndFadesFiveSecondsLater()
        {
            using var p = new Play(PutOn);
            float on = Until(p, "mask on: AR view");
            // Due 1.99 s after the AR view comes on, with two frame steps of slack.
            Assert.InRange(Until(p, Welcome) - on, 1.99f, 1.99f + 2 * Host.Step);
            var root = Find("VannyHelpi");
            var cam = p.Host.Head.transform;
            Assert.Equal(HideFlags.HideAndDontSave, root.hideFlags);
            Assert.Equal(new[] { "Panel", "Helpi", "Text" }, Children(root));
            // The queues rise from panel to Helpi to text, so each one draws over the one before.
            Assert.Equal(new[] { 4010, 4012, 4014 }, Children(root).Select(n => Mat(root, n).renderQueue));
            // Placed 1.15 m ahead of the head and 0.02 m below it, within 1 cm.
            Assert.True(Vector3.Distance(root.transform.position, cam.position + cam.forward * 1.15f + Vector3.down * 0.02f) < 0.01f);
            p.Do("wait 1");
            // One second in, the typing reveal is partway through.
            Assert.InRange(Mat(root, "Text").GetFloat("_Reveal"), 0.1f, 0.9f);
            var srcs = root.GetComponents<AudioSource>();
            Assert.Equal(3, srcs.Length);
            // Of the three sources, one is playing a vocalization clip fully 2D, with spatial
            // blend 0.
            Assert.Contains(srcs, s => s.isPlaying && s.spatialBlend == 0f && s.clip.name.StartsWith("vo_helpie_vocalization_"));
            // The line is out at about 1.98 s; the fade starts 5 s later and lasts 0.4 s.
            p.Do("wait 1.5");
            // 2.5 s in, the line is out; the reveal rests at 1.01, past 1.
            Assert.Equal(1.01f, Mat(root, "Text").GetFloat("_Reveal"));
            p.Do("wait 4.4");
            // At 6.9 s the fade, due about 6.98 s, has not started, so the panel is still opaque.
            Assert.Equal(1f, Alpha(root, "Panel"));
            p.Do("wait 0.3");
            // At 7.2 s it is mid-fade; at 7.5 s, past the 0.4 s fade, the root has been destroyed
            // and collected.
            Assert.InRange(Alpha(root, "Panel"), 0.05f, 0.95f);
            p.Do("wait 0.3");
            Assert.True(root.WasCollected);
            Assert.Null(Find("VannyHelpi"));
            // The dialog opened once for the one put-on.
            Assert.Equal(1, p.Count(Welcome));
        }

        // The trigger is Helpi's continue press; taking the mask off dismisses it too. Both fade out over 0.4 s.
        [Theory]
        [InlineData("press right trigger", true)]
        [InlineData("remove", false)]
        public void TriggerPressOrMaskOffFadesTheDialogOutAtOnce(string act, bool stillWorn)
        {
            using var p = new Play(PutOn);
            Until(p, Welcome);
            p.Do("wait 1");
            var root = Find("VannyHelpi");
            // 0.2 s into the 0.4 s fade both panel and text are near half alpha, and 0.45 s after
            // the act the dialog is gone.
            p.Do(act, "wait 0.2");
            Assert.InRange(Alpha(root, "Panel"), 0.3f, 0.7f);
            Assert.InRange(Alpha(root, "Text"), 0.3f, 0.7f);
            p.Do("wait 0.25");
            Assert.True(root.WasCollected);
            Assert.Null(Find("VannyHelpi"));
            // Only the trigger case leaves the mask worn, and so kinematic; removal drops it.
            Assert.Equal(stillWorn, p.Host.Item("mask").GetComponent<Rigidbody>().isKinematic);
        }

        // Two put-ons; the dialog is due 1.99 s after each one that still has the mask on then.
        [Theory]
        [InlineData(1, null, "wait 3", "wait 0.1")]                  // once per level
        [InlineData(2, null, "wait 3", "set HelpiEveryTime true")]
        [InlineData(0, "set HelpiWelcome false", "wait 3", "set HelpiEveryTime true")]
        [InlineData(2, null, "wait 3", "level Level.Other")]       // a new level shows it again
        [InlineData(1, null, "wait 3", "scene")]                   // a scene init does not
        [InlineData(0, null, "wait 1", "wait 0.1")]                  // off before it was due: used up all the same
        public void DialogShowsOncePerLevelUnlessEveryTimeAndNeverWhenOff(int shown, string before, string firstWear, string between)
        {
            using var p = new Play();
            if (before != null) p.Do(before);
            // Play.Do returns the Play, so the put-on and the rest chain; the second wear comes
            // after `between` and a 1.1 s wait, and the final 3 s passes its 1.99 s due point.
            p.Do(PutOn).Do(firstWear, "remove", "wait 1", between, "wait 1.1", "wear", "wait 3");
            // Both put-ons must have opened the AR view, or the count of dialogs would not mean
            // anything.
            Assert.Equal(2, p.Count("mask on: AR view"));
            // In the last case the mask came off 1 s after the first put-on, before the dialog was
            // due, yet the second put-on shows none.
            Assert.Equal(shown, p.Count(Welcome));
        }

        /// <summary>
        /// Wears the mask past the dialog, enables the test toggle preference and presses F9 to
        /// turn the inhibitor on, so removal is refused.
        /// </summary>
        private static Play Locked() => new Play(PutOn).Do("wait 2", "set InhibitorTest true", "key F9", "wait 0.2");

        [Fact]
        public void RefusedRemovalShowsTheInhibitorBlurbWithAShrinkingBarForFourSeconds()
        {
            using var p = Locked();
            p.Do("remove");
            p.Has("[VannyMask] the AR inhibitor is active: the mask cannot be removed (attempt 1)");
            var root = Find("VannyHelpiBlurb");
            Assert.Same(p.Host.Head.transform, root.transform.parent);
            Assert.Equal(new[] { "box", "barBack", "bar" }, Children(root));
            // The blurb's queues, 4016 to 4018, all sit above the dialog's 4010 to 4014.
            Assert.Equal(new[] { 4016, 4017, 4018 }, Children(root).Select(n => Mat(root, n).renderQueue));
            Assert.Equal(125, Mat(root, "box").GetTexture("_MainTex").width);   // blurb_inhibitor.png
            var bar = Part(root, "bar");
            // The bar's full width: 322 units at 0.00064 each.
            const float full = 322f * 0.00064f;
            Assert.Equal(full, bar.localScale.x, 4);
            p.Do("wait 2");
            // Two seconds in the bar is half width, so it shrinks linearly over the 4 s.
            Assert.Equal(full / 2f, bar.localScale.x, 3);
            Assert.Equal(1f, Alpha(root, "box"));
            Assert.Equal(1f, root.transform.localScale.x);
            p.Do("wait 1.9");
            Assert.True(root.activeSelf);
            // At 3.9 s the box is fading but still active; by 4.05 s it is inactive.
            Assert.InRange(Alpha(root, "box"), 0.1f, 0.6f);
            p.Do("wait 0.15");
            Assert.False(root.activeSelf);
            // The refused removal leaves the mask worn, so its rigidbody stays kinematic.
            Assert.True(p.Host.Item("mask").GetComponent<Rigidbody>().isKinematic);
        }

        [Fact]
        public void InhibitorBlurbShowsAtMostOnceInTenSeconds()
        {
            using var p = Locked();
            p.Do("remove");
            var root = Find("VannyHelpiBlurb");
            // The second attempt at 2 s logs but does not restart the blurb, so at 4.05 s it has
            // gone as first timed.
            p.Do("wait 2", "remove", "wait 2.05");
            p.Has("(attempt 2)");
            Assert.False(root.activeSelf);   // not restarted: gone 4 s after the first
            // The attempt at 9.05 s is still within 10 s of the first blurb and shows nothing.
            p.Do("wait 5", "remove");
            p.Has("(attempt 3)");
            Assert.False(root.activeSelf);
            // The attempt at 10.05 s is past the 10 s gap and shows it again.
            p.Do("wait 1", "remove");
            p.Has("(attempt 4)");
            Assert.True(root.activeSelf);
        }

        [Fact]
        public void HudIconShowsAfterWornForASecondAnimatesWhileBlockedAndFadesAfterRemoval()
        {
            using var p = new Play(PutOn);
            // Waits frame by frame until the icon exists and is active.
            float on = Until(p, "mask on: AR view");
            while (Find("VannyHudIcon")?.activeSelf != true) p.Host.Frame();
            // It comes 1.1 s after the AR view, with two frame steps of slack.
            Assert.InRange(Time.unscaledTime - on, 1.1f, 1.1f + 2 * Host.Step);
            var hud = Find("VannyHudIcon");
            Assert.Same(p.Host.Head.transform, hud.transform.parent);
            Assert.Equal(new Vector3(-0.2f, -0.15f, 0.55f), hud.transform.localPosition);
            Assert.Equal(Vector3.one * 0.12f, hud.transform.localScale);
            GameObject normal = Part(hud, "normal").gameObject, blocked = Part(hud, "blocked").gameObject;
            Assert.True(normal.activeSelf);
            Assert.False(blocked.activeSelf);
            // Alphas of layers 0 to 3 in the normal variant.
            Assert.Equal(new[] { 0.3f, 1f, 0.7f, 1f }, Enumerable.Range(0, 4).Select(i => Alpha(normal, "layer" + i)));

            // Turning on the inhibitor swaps to the blocked variant in the same step.
            p.Do("set InhibitorTest true", "key F9");
            Assert.True(blocked.activeSelf);
            Assert.False(normal.activeSelf);
            var outline = Part(blocked, "layer5").GetComponent<MeshFilter>().sharedMesh;
            Assert.Equal("VannyShearQuad", outline.name);
            // Samples 48 frames of layer 0's alpha and of outline vertex 3's x as the shear
            // animates.
            var loop = Enumerable.Range(0, 48).Select(_ => { p.Host.Frame(); return (a: Alpha(blocked, "layer0"), x: outline.vertices[3].x); }).ToList();
            // Over these frames layer 0 reaches both full and zero alpha, so it blinks.
            Assert.Equal(1f, loop.Max(f => f.a));
            Assert.Equal(0f, loop.Min(f => f.a));
            // The top corner shifts by tan(shear)/2, up to tan(10.7 degrees)/2 = 0.0945 at the end of the loop.
            Assert.InRange(loop.Min(f => f.x), 0.405f, 0.42f);

            // The inhibitor is turned off before removal, as a locked mask would refuse to come
            // off.
            p.Do("key F9", "wait 0.1", "remove", "wait 1.4");
            // 1.4 s after removal the icon is still fully shown in its normal variant.
            Assert.True(normal.activeSelf && hud.activeSelf);
            Assert.Equal(1f, Alpha(normal, "layer1"));
            p.Do("wait 0.35");
            // By 1.75 s it is fading, and by 2.1 s it is hidden.
            Assert.InRange(Alpha(normal, "layer1"), 0.2f, 0.8f);
            p.Do("wait 0.35");
            Assert.False(hud.activeSelf);
        }

        [Fact]
        public void InhibitorAloneShowsTheBlockedIconFromItsFirstFrameAndOffHidesIt()
        {
            // Without any mask, enabling the toggle preference and pressing F9 turns on the
            // inhibitor, and the icon shows blocked.
            using var p = new Play("set InhibitorTest true", "key F9", "wait 0.05");
            var hud = Find("VannyHudIcon");
            GameObject blocked = Part(hud, "blocked").gameObject;
            Assert.True(hud.activeSelf && blocked.activeSelf);
            Assert.False(Part(hud, "normal").gameObject.activeSelf);
            Assert.Equal(1f, Alpha(blocked, "layer0"));
            p.Do("wait 0.35");
            // After 0.35 s layer 0 has dropped to zero while layer 2 is full.
            Assert.Equal(0f, Alpha(blocked, "layer0"));
            Assert.Equal(1f, Alpha(blocked, "layer2"));
            // F9 again ends the blocked period, and the icon hides.
            p.Do("key F9");
            Assert.False(hud.activeSelf);
            p.Do("key F9");   // a new blocked period starts its loop over
            Assert.Equal(1f, Alpha(blocked, "layer0"));
            // The restart shows layer 0 full and layer 2 near zero, the loop's first frame.
            Assert.InRange(Alpha(blocked, "layer2"), 0f, 0.02f);
        }
    }
}
