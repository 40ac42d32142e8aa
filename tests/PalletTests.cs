// V16 (phaseable pallets) and M8 (their mass), through the host as the start drives them.
using System.Linq;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class PalletTests
    {
        private static Collider PalletCol(Play p, int i = 0) =>
            Object.FindObjectsOfType<Il2CppSLZ.Marrow.Pool.Poolee>().Where(x => x.name == "Pallet").ElementAt(i).GetComponentInChildren<BoxCollider>();

        private static Collider Body(Play p) => p.Host.Rig.GetComponentsInChildren<CapsuleCollider>().Single();

        private static Collider PropCol(Play p) => p.Host.Item("prop").GetComponentInChildren<Collider>();

        private static bool Ignoring(Collider a, Collider b) => Physics.IsIgnoringCollision(a, b);

        private static Transform Find(string name) => GameObject.Scene.FirstOrDefault(g => g.name == name)?.transform;

        private static Color Tint() => Find("VannyTint").GetComponent<Renderer>().sharedMaterial.GetColor("_Tint");

        // The masked player walks a held prop through a pallet on the ground, is refused the
        // take-off inside, walks out, then puts the head into a pallet at head height.
        [Fact]
        public void WalkingThroughAPalletWithTheMaskOnPhasesTheRigAndWhatItCarries()
        {
            using var p = new Play("spawn mask", "spawn prop", "spawn pallet 0 0 2", "wait 1", "grab right mask", "wear", "wait 2", "grab left prop", "move 0 0 2", "wait 0.05");
            Assert.Matches(@"sound phase_in[1-6]\.wav .* on VannyPhaseSfx", p.Host.Show());
            p.Do("wait 0.25");
            p.Has("phaseable pallet spawned (1 colliders)", "phasing through a pallet");
            var pallet = PalletCol(p);
            var mask = p.Host.Item("mask");
            Assert.All(p.Host.Rig.GetComponentsInChildren<Collider>(), c => Assert.True(Ignoring(c, pallet), c.name));
            Assert.True(Ignoring(PropCol(p), pallet));
            Assert.True(Ignoring(mask.Find("freddymaskColliderNormal").GetComponent<Collider>(), pallet));
            Assert.Contains("sound phase_loop.wav", p.Host.Show());
            Assert.True(Find("VannyPhaseLoop").GetComponent<AudioSource>().isPlaying);
            var fx = Find("VannyPhaseFx");
            Assert.True(fx.gameObject.activeInHierarchy);
            Assert.True(fx.Find("VannyLattice").gameObject.activeInHierarchy);
            var halos = fx.GetComponentsInChildren<Transform>(true).Where(t => t.name == "VannyHalo").ToList();
            Assert.Equal(80, halos.Count);
            Assert.All(halos, h => Assert.True(h.gameObject.activeInHierarchy));
            Assert.NotNull(fx.Find("panels"));
            var holo = pallet.transform.parent.Find("VannyAR");
            Assert.True(holo.gameObject.activeInHierarchy);
            Assert.Equal("VannyPalletGrid", holo.GetComponent<MeshFilter>().sharedMesh.name);
            Assert.False(pallet.GetComponent<Renderer>().enabled);

            var refused = p.Since(() => p.Do("remove", "wait 0.2"));
            Assert.Contains("phasing: the mask cannot be removed inside a pallet", refused);
            Assert.True(mask.GetComponent<Rigidbody>().isKinematic);

            p.Do("move 0 0 4", "wait 0.05");
            p.Has("left the pallet");
            Assert.Matches(@"sound phase_out[1-6]\.wav .* on VannyPhaseSfx", p.Host.Show());
            var shallow = Tint();
            p.Do("spawn pallet 0 1.5 6", "wait 1", "move 0 0 6", "wait 0.5");
            var deep = Tint();
            Assert.True(deep.g > shallow.g + 0.15f && deep.r > shallow.r + 0.15f, $"{shallow} -> {deep}");
            Assert.True(fx.Find("panels").gameObject.activeInHierarchy);

            p.Do("move 0 0 9", "wait 1", "remove", "wait 0.5");
            p.Has("mask off");
            Assert.False(Ignoring(Body(p), pallet));
            Assert.False(Ignoring(PropCol(p), pallet));
            Assert.False(Ignoring(Body(p), PalletCol(p, 1)));
        }

        [Fact]
        public void WithMxesEntityAPalletWeighsEightyKilosAndNeverLosesAngularDrag()
        {
            using var p = new Play("spawn pallet 0 0 3");
            var stiff = p.Host.Spawn("pallet", new Vector3(3f, 0f, 3f)).GetComponent<Rigidbody>();
            stiff.angularDrag = 5f;
            p.Do("wait 1");
            Assert.Equal(2, p.Count("Phaseable pallet mass set to 80 kg."));
            var rb = PalletCol(p).GetComponentInParent<Rigidbody>();
            Assert.Equal(80f, rb.mass);
            Assert.Equal(2f, rb.angularDrag);
            Assert.Equal((80f, 5f), (stiff.mass, stiff.angularDrag));
        }

        // The feet (centre 0.1 m up) count as inside within 0.06 m of the box on entering and
        // within 0.12 m once inside; the pallet's near face is at z = 1.4.
        [Theory]
        [InlineData(1.33, false, 1.33, false)]
        [InlineData(1.35, true, 1.30, false)]
        [InlineData(1.35, true, 1.27, true)]
        public void TheFeetCountAsInsideWithinTheMarginAndLetGoABeatLate(double stepIn, bool enters, double stepBack, bool leaves)
        {
            using var p = new Play("spawn mask", "spawn pallet 0 0 2", "wait 1", "grab right mask", "wear", "wait 2");
            p.Do($"move 0 0 {stepIn:R}", "wait 0.5", $"move 0 0 {stepBack:R}", "wait 0.5");
            Assert.Equal(enters, p.Log.Contains("phasing through a pallet"));
            Assert.Equal(leaves, p.Log.Contains("left the pallet"));
        }

        // A change within 0.25 s of the last one waits, then applies if it still holds; a blip
        // back in that short is never logged.
        [Fact]
        public void EnteringAndLeavingAreDebouncedByAQuarterSecond()
        {
            using var p = new Play("spawn mask", "spawn pallet 0 0 2", "wait 1", "grab right mask", "wear", "wait 2", "move 0 0 2", "wait 0.1", "move 0 0 4", "wait 0.1");
            Assert.Equal((1, 0), (p.Count("phasing through a pallet"), p.Count("left the pallet")));
            p.Do("wait 0.1");
            Assert.Equal(1, p.Count("left the pallet"));
            p.Do("move 0 0 2", "wait 0.1", "move 0 0 4", "wait 0.5");
            Assert.Equal((1, 1), (p.Count("phasing through a pallet"), p.Count("left the pallet")));
        }

        // Whether the mask comes off as the player steps in or the mod is switched off inside,
        // the rig keeps passing through until nothing overlaps, and a dropped prop still inside
        // the pallet stays ignored until it is carried out.
        [Theory]
        [InlineData("remove", "move 0 0 2", "wait 1")]
        [InlineData("move 0 0 2", "wait 0.5", "set Enabled false")]
        public void CollisionsComeBackOnlyOnceNothingOverlaps(params string[] maskOffInside)
        {
            using var p = new Play("spawn mask", "spawn prop", "spawn pallet 0 0 2", "wait 1", "grab right mask", "wear", "wait 2", "grab left prop", "hand left 0 0.1 1.8", "wait 0.3", "release left", "hand left -0.25 1.1 0.3", "wait 0.5");
            p.Do(maskOffInside);
            p.Do("wait 1");
            p.Has("mask off");
            var pallet = PalletCol(p);
            Assert.True(Ignoring(Body(p), pallet));
            Assert.True(Ignoring(PropCol(p), pallet));
            p.Do("move 0 0 4", "wait 0.2");
            Assert.False(Ignoring(Body(p), pallet));
            Assert.True(Ignoring(PropCol(p), pallet));
            p.Do("grab left prop", "hand left 0 1 5", "wait 0.2");
            Assert.False(Ignoring(PropCol(p), pallet));
        }
    }
}
