// The AR inhibitor (V13), its layouts from MxesEntity (M7), the mask lock (V14), the test toggle (V15) and
// the radial-menu hiding (V17), played through the host as the start does.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class InhibitorTests
    {
        /// <summary>
        /// Covers public and private, instance and static members, so the tests can read the mod's
        /// internals.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        /// <summary>
        /// Reads the mask mod's _panels list and takes its first entry, the panel spawned by the
        /// test.
        /// </summary>
        private static object Panel(Play p) => ((IList)typeof(VannyMask.Mod).GetField("_panels", Any).GetValue(p.Host.Mods[0]))[0];

        /// <summary>
        /// Reads a field of the given type by name using the broad flags above.
        /// </summary>
        private static T F<T>(object o, string name) => (T)o.GetType().GetField(name, Any).GetValue(o);

        private static void Frames(Play p, int n)
        {
            for (int i = 0; i < n; i++) p.Host.Frame();
        }

        /// <summary>
        /// True when any live AudioSource is sounding a clip whose name starts with the given text.
        /// </summary>
        private static bool Sounding(string clip) => UnityEngine.Object.FindObjectsOfType<AudioSource>().SelectMany(s => s.Sounding()).Any(s => s.clip.name.StartsWith(clip));

        private static GameObject Named(string name) => GameObject.Scene.FirstOrDefault(g => g.name == name);

        // Drives the dial from the levels, starting from a twist of `at`: A is kept near the top of its
        // band while B climbs, and B is fed through once it can reach its band before A leaves it.
        internal static void TwistUntilSolved(Play p, float at)
        {
            // lo, hi and lvl are the panel's live arrays, so their values change between frames
            // without being read again.
            var pn = Panel(p);
            float[] lo = F<float[]>(pn, "bandLo"), hi = F<float[]>(pn, "bandHi"), lvl = F<float[]>(pn, "lvl");
            float leak = F<float>(pn, "leak");
            for (int i = 0; i < 600 && !p.Log.Contains("AR inhibitor OFF"); i++)
            {
                // B's gap to just inside its band, over a drive of 0.12 per second, gives the time
                // to reach it; A leaks at half rate in band meanwhile, so with lo[1] = 0.5, lvl[1]
                // = 0.2 and leak = 0.06 that is 0.32 / 0.12 × 0.03 = 0.08, and B is fed when A has
                // at least 0.08 above lo[0] + 0.02.
                bool sprint = (lo[1] + 0.02f - lvl[1]) / 0.12f * leak * 0.5f <= lvl[0] - lo[0] - 0.02f;
                // A twist to 45 degrees feeds A and one to 95 feeds B: A is fed while it is below
                // hi[0] − 0.01 and B cannot yet get through.
                float to = lvl[0] < hi[0] - 0.01f && !sprint ? 45f : 95f;
                // Twists are relative, so the move is the difference from the current angle.
                p.Do($"twist {to - at}");
                at = to;
                // Up to six frames after each twist, stopping early once the panel reports OFF.
                for (int f = 0; f < 6 && !p.Log.Contains("AR inhibitor OFF"); f++) p.Host.Frame();
            }
        }

        [Fact]
        public void PanelActivatesAndTheWrenchSolvesItsConduitPuzzle()
        {
            using var p = new Play("spawn panel", "spawn wrench");
            // Up to 60 frames for the panel to spawn and activate.
            for (int i = 0; i < 60 && !p.Log.Contains("AR inhibitor ACTIVE"); i++) p.Host.Frame();
            p.Has("AR Inhibitor spawned", "Faz Wrench spawned", "AR Inhibitor ready: Two pipes - ");
            Assert.True(Sounding("block.wav") && Sounding("inh_activate.wav"));
            var panel = p.Host.Item("panel");
            foreach (var part in new[] { "VannyPlate", "VannyLid", "VannyInhHum", "VannyInhLight" }) Assert.NotNull(panel.Find(part));
            Assert.True(VannyMask.Mod.InhibitorActive);
            p.Do("wait 0.3");
            // The placement is logged between 0.3 s and 0.4 s after spawn.
            p.Lacks("AR Inhibitor placed");
            p.Do("wait 0.1");
            p.Has("AR Inhibitor placed at (0.00, 0.00, 1.50) (ground found) - static");
            p.Do("wait 0.7");
            // After the next 0.7 s the lid has risen to 0.331.
            Assert.Equal(0.331f, panel.Find("VannyLid").localPosition.y, 3);
            Assert.True(Sounding("beam_loop_m.wav"));

            p.Do("grab right wrench", "wait 0.02");
            Assert.True(Sounding("wrench_equip.wav"));
            p.Do("hand right wrench", "wait 0.02");
            p.Has("wrench inserted");
            // Once inserted, the wrench is no longer held by the right hand.
            Assert.Null(p.Host.HandOf("right").AttachedReceiver);
            // Regrabbing the seated wrench and waiting 0.6 s lets the twist turn the dial.
            p.Do("grab right wrench", "wait 0.6", "twist 45", "wait 0.02");
            Assert.True(Sounding("switch_turn"));

            TwistUntilSolved(p, 45f);
            p.Has("conduit puzzle SOLVED", "AR inhibitor OFF");
            Assert.True(Sounding("sfx_AR_mask_canUse"));
            Assert.False(VannyMask.Mod.InhibitorActive);
            p.Do("wait 1.1");
            // 1.1 s after solving, the lid is back down at 0.
            Assert.Equal(0f, panel.Find("VannyLid").localPosition.y, 3);

            // Moving the hand away pulls the wrench out; it then drops freely.
            p.Do("hand right 0 1.1 0.3", "wait 0.02");
            p.Has("wrench removed");
            Assert.False(p.Host.Item("wrench").GetComponent<Rigidbody>().isKinematic);
        }

        [Fact]
        public void EachActivationTakesOneOfMxesEntitysLayouts()
        {
            using var p = new Play("spawn panel", "wait 1");
            // The layout table is read straight from the rabbit mod, so the test follows whatever
            // it holds.
            var table = ((string Name, float Lo0, float Hi0, float Lo1, float Hi1, float Leak)[])typeof(MxesEntity.Mod).GetField("PuzzleLayouts", Any).GetValue(null);
            var seen = new HashSet<string>();
            var panel = p.Host.Item("panel").gameObject;
            for (int i = 0; i < 12; i++)
            {
                // Takes the latest ready line's layout name, matching the text between "ready: "
                // and ", segments".
                var line = Regex.Matches(p.Log, @"AR Inhibitor ready: ([^,]+), segments").Last();
                var layout = table.Single(l => l.Name == line.Groups[1].Value);
                var pn = Panel(p);
                // The panel's bands match the layout's: lower bounds for gauges 0 and 1, then
                // upper bounds.
                Assert.Equal(new[] { layout.Lo0, layout.Lo1, layout.Hi0, layout.Hi1 }, F<float[]>(pn, "bandLo").Concat(F<float[]>(pn, "bandHi")));
                // Leak comes from the layout; drive is 0.12 whatever the layout.
                Assert.Equal((layout.Leak, 0.12f), (F<float>(pn, "leak"), F<float>(pn, "drive")));
                seen.Add(layout.Name);
                // The pool takes the panel back and spawns it again.
                panel.SetActive(false);
                // A frame between deactivating and reactivating lets the pool reclaim the panel
                // and then spawn it afresh.
                p.Do("wait 0.05");
                panel.SetActive(true);
                p.Do("wait 0.05");
            }
            // The first spawn plus the 12 respawns gives 13 activations.
            Assert.Equal(13, p.Count("AR Inhibitor ready: Two pipes - "));
            // At least three different layouts among those read, so they are not all the same.
            Assert.True(seen.Count >= 3);
        }

        [Fact]
        public void TheWornMaskLocksWhileAPanelStandsUnsolved()
        {
            // The mask is worn before the panel, so the lock comes from the inhibitor and not from
            // phasing.
            using var p = new Play("spawn mask", "wait 1", "grab right mask", "wear", "wait 1.5", "spawn panel", "wait 1");
            p.Has("mask LOCKED (inhibitor=True phasing=False)");
            var mask = p.Host.Item("mask");
            var col = mask.Find("freddymaskColliderNormal").GetComponent<Collider>();
            // While locked the mask's take-off part is hidden and its normal collider disabled, so
            // the other hand cannot grab it.
            Assert.False(mask.Find("maskoff").gameObject.activeSelf || col.enabled);
            Assert.Equal("no mask to grab", p.Host.Run("grab left mask"));
            p.Do("remove");
            p.Has("the AR inhibitor is active: the mask cannot be removed (attempt 1)");
            Assert.True(Sounding("cannotUse2.wav"));
            p.Do("wait 0.5", "remove", "wait 0.1");
            p.Has("cannot be removed (attempt 2)");
            // After the second refusal the mask is still kinematic, on the face and shown, and the
            // blurb is up.
            Assert.True(mask.GetComponent<Rigidbody>().isKinematic && mask.Find("mask").gameObject.activeSelf && Named("VannyHelpiBlurb").activeSelf);

            var panel = p.Host.Item("panel").gameObject;
            // Deactivating the panel ends the inhibitor, which unlocks the mask and turns its
            // collider back on.
            panel.SetActive(false);
            p.Do("wait 0.1");
            p.Has("AR inhibitor OFF", "mask unlocked");
            Assert.True(col.enabled);
            Assert.Equal("the mask comes off", p.Host.Run("remove"));

            // A removed mask can't go back on while the inhibitor holds.
            p.Do("wait 1", "grab right mask");
            // Reactivating the panel while the mask is held brings the inhibitor back before the
            // mask reaches the face.
            panel.SetActive(true);
            p.Do("wait 0.2", "hand right face", "wait 0.1");
            p.Has("the AR inhibitor is active: the mask cannot be put on");
            // The put-on script is disabled, so holding the mask to the face does not wear it.
            Assert.False(mask.Find("if False").GetComponent<Example.PutOnScript>().enabled);
            Assert.Equal("the mask is held to the face, but its put-on script is off", p.Host.Run("wear"));
        }

        [Fact]
        public void TheTestToggleFollowsF9OrAAtTheFaceOnlyWithItsPreference()
        {
            // Without the InhibitorTest preference F9 is ignored.
            using var p = new Play("spawn mask", "wait 1", "grab right mask", "wear", "wait 1.5", "key F9", "wait 0.1");
            p.Lacks("inhibitor test toggle");
            Assert.False(VannyMask.Mod.InhibitorActive);
            p.Do("set InhibitorTest true", "key F9");
            p.Has("inhibitor test toggle ON", "AR inhibitor ACTIVE", "mask LOCKED (inhibitor=True");
            Assert.True(VannyMask.Mod.InhibitorActive);
            p.Do("key F9");
            p.Has("inhibitor test toggle OFF", "AR inhibitor OFF", "mask unlocked");
            Assert.False(VannyMask.Mod.InhibitorActive);
            // The A button with the left hand at the face toggles it too.
            p.Do("hand left face", "press left a");
            p.Has("inhibitor test toggle ON (A/X at face)");
            Assert.True(VannyMask.Mod.InhibitorActive);
            // A press away from the face toggles nothing; only the two face presses are counted.
            p.Do("hand left 0 1 0.5", "press left a", "hand left face", "press left a");
            Assert.Equal(2, p.Count("(A/X at face)"));
            p.Has("inhibitor test toggle OFF (A/X at face)");
            Assert.False(VannyMask.Mod.InhibitorActive);
        }

        [Fact]
        public void TheRadialMenuHidesThePanelUntilItCloses()
        {
            using var p = new Play("spawn panel", "wait 1");
            // Renderers enabled before the menu opens, the set the menu must hide and restore.
            var drawn = p.Host.Item("panel").GetComponentsInChildren<Renderer>().Where(r => r.enabled).ToList();
            p.Do("menu open", "wait 0.05");
            // The log counts the hidden renderers, matching the enabled set.
            p.Has($"radial menu open: inhibitor not drawn ({drawn.Count} renderers)");
            Assert.All(drawn, r => Assert.False(r.enabled));
            p.Do("menu close", "wait 0.05");
            Assert.All(drawn, r => Assert.True(r.enabled));
        }

        // Puts the held wrench tip `off` m beside the dial, its up tilted from the dial axis and its
        // forward rolled about it.
        private static void Pose(Play p, float tilt, float roll, float off)
        {
            var plate = p.Host.Item("panel").Find("VannyPlate");
            // Builds the hand rotation: up along the plate normal and forward along its up axis,
            // tilted about the plate's right axis and then rolled about its forward axis.
            var rot = Quaternion.AngleAxis(roll, plate.forward) * Quaternion.AngleAxis(tilt, plate.right) * Quaternion.LookRotation(plate.up, plate.forward);
            // The target tip point in plate space, shifted along the plate's right axis by `off`.
            var tip = plate.TransformPoint(new Vector3(0.21f, 0f, -0.028f)) + plate.right * off;
            // Moves the hand so that the tip, rotated offset from the grip, lands on that point.
            p.Host.HandOf("left").transform.SetPositionAndRotation(tip - rot * new Vector3(0f, 0.148f, 0.012f), rot);
            // Three frames let the fit check see the new pose.
            Frames(p, 3);
        }

        [Fact]
        public void TheWrenchFitsOnlyInItsPoseAndIsRefusedOnceWhileMasked()
        {
            using var p = new Play("spawn mask", "wait 1", "grab right mask", "wear", "spawn panel", "spawn wrench 0.3 1 1", "wait 1.5", "grab left wrench", "wait 0.1");
            // Too far to the side, too tilted, or too rolled: none of these fit.
            Pose(p, 0f, 0f, 0.12f);
            Pose(p, 50f, 0f, 0f);
            Pose(p, 0f, 60f, 0f);
            p.Lacks("not permitted", "wrench inserted");
            // A pose within limits counts as a fit, and the worn mask refuses it the first time
            // with a blurb.
            Pose(p, 40f, 50f, 0.1f);
            p.Has("conduit panel: not permitted in AR mode (first time)");
            Assert.True(Named("VannyHelpiBlurb").activeSelf);
            Frames(p, 30);
            p.Lacks("wrench inserted");
            // Moving well away, then trying a mirrored fit, inserts without a second refusal.
            Pose(p, 0f, 0f, 0.3f);
            Pose(p, -40f, -50f, -0.1f);
            p.Has("wrench inserted");
            Assert.Equal(1, p.Count("not permitted"));
        }

        [Fact]
        public void TheDialStepsThroughItsStopsWithHysteresisGainAndInvert()
        {
            // Gain 1 makes the dial angle equal the twist, so the stop edges below are exact.
            using var p = new Play("set DialTwistGain 1", "spawn panel", "spawn wrench", "wait 1.2", "grab right wrench", "wait 0.1",
                "hand right wrench", "wait 0.1", "grab right wrench", "wait 0.6");
            var pn = Panel(p);
            float at = 0f;
            void Twist(float to, int stop)
            {
                p.Do($"twist {to - at}");
                at = to;
                Frames(p, 1);
                // Reads the panel's current stop after each twist.
                Assert.True(stop == F<int>(pn, "stop"), $"twist {to}");
            }
            // Stops 0, 68, 111, 180: a neighbour is taken 4 degrees past the midpoint.
            Twist(37f, 0); Twist(39f, 1); Twist(31f, 1); Twist(29f, 0); Twist(39f, 1);
            // Midpoint between 68 and 111 is 89.5: 93 stays, 94 moves up; on the way down 86
            // stays, 85 drops.
            Twist(93f, 1); Twist(94f, 2); Twist(86f, 2); Twist(85f, 1); Twist(150f, 3); Twist(0f, 0);
            p.Do("set DialTwistGain 2");
            // At gain 2, a 25 degree twist reads as 50, past 38, so stop 1.
            Twist(25f, 1); Twist(0f, 0);
            p.Do("set DialTwistGain 10");
            Twist(30f, 1); Twist(0f, 0);
            p.Do("set DialTwistGain 1.3", "set InvertDial true");
            // Inverted at gain 1.3, +40 turns the dial the other way and stays at stop 0, while
            // −40 reads as 52 and moves to stop 1.
            Twist(40f, 0); Twist(-40f, 1);
        }

        [Fact]
        public void GaugesRiseWhenFedAndLeakHalfAsFastInsideTheirBand()
        {
            using var p = new Play("spawn panel", "wait 1");
            var pn = Panel(p);
            // Step takes the panel, the gauge being fed (−1 for none) and a time step in seconds.
            var step = typeof(VannyMask.Mod).GetMethod("Step", Any);
            float[] lvl = F<float[]>(pn, "lvl"), lo = F<float[]>(pn, "bandLo");
            float mid = (lo[1] + F<float[]>(pn, "bandHi")[1]) / 2f, leak = F<float>(pn, "leak");
            lvl[0] = lo[0] - 0.05f;
            lvl[1] = mid;
            // Unfed for one second: A below its band loses the full leak, B at its band midpoint
            // loses half.
            step.Invoke(null, new object[] { pn, -1, 1f });
            Assert.Equal(lo[0] - 0.05f - leak, lvl[0], 4);
            Assert.Equal(mid - leak / 2f, lvl[1], 4);
            lvl[0] = 0.95f;
            lvl[1] = 0.01f;
            // Feeding A at 0.95 clamps it to 1; unfed B at 0.01 clamps to 0.
            step.Invoke(null, new object[] { pn, 0, 1f });
            Assert.Equal(new[] { 1f, 0f }, lvl);
            step.Invoke(null, new object[] { pn, 1, 0.5f });
            // Feeding B for 0.5 s from 0 gives drive 0.12 × 0.5 = 0.06, with no leak taken from
            // it.
            Assert.Equal(0.06f, lvl[1], 4);
        }

        [Fact]
        public void TheLevelsMustHoldInTheirBandsWithTheWrenchInAndAPullOutLosesThem()
        {
            using var p = new Play("spawn panel", "spawn wrench", "wait 1.2");
            var pn = Panel(p);
            float[] lvl = F<float[]>(pn, "lvl"), lo = F<float[]>(pn, "bandLo"), hi = F<float[]>(pn, "bandHi");
            void InBand() { for (int r = 0; r < 2; r++) lvl[r] = (lo[r] + hi[r]) / 2f; }
            InBand();
            // Without the wrench inserted, in-band levels do not solve the puzzle.
            p.Do("wait 0.3");
            p.Lacks("SOLVED");
            lvl[0] = lvl[1] = 0f;
            // Zeroed levels, then a twist fed for 1 s, raises A past 0.1.
            p.Do("grab right wrench", "wait 0.1", "hand right wrench", "wait 0.1", "grab right wrench", "wait 0.6", "twist 45", "wait 1");
            Assert.True(lvl[0] > 0.1f);
            p.Do("hand right 0 1.1 0.3", "wait 0.02");
            p.Has("wrench removed");
            // Pulling the wrench out resets both gauges to 0.
            Assert.Equal(new[] { 0f, 0f }, lvl);

            p.Do("wait 1.1", "hand right wrench", "wait 0.02");
            Assert.Equal(2, p.Count("wrench inserted"));
            InBand();
            Frames(p, 4);
            // One frame out of band breaks the hold.
            lvl[0] = hi[0] + 0.05f;
            Frames(p, 1);
            InBand();
            Frames(p, 4);
            // Four frames after the break are not yet enough; seven are.
            p.Lacks("SOLVED");
            Frames(p, 3);
            p.Has("conduit puzzle SOLVED", "AR inhibitor OFF");
        }
    }
}
