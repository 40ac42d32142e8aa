using System.Linq;
using MelonLoader;
using Xunit;

namespace Tests
{
    public class StartTests
    {
        [Fact]
        public void BothModsLoadAsTheLoaderDoesAndMxesEntityPatchesVannyMask()
        {
            using var play = new Play();
            Assert.Equal(new[] { "VannyMask", "MxesEntity" }, play.Host.Mods.Select(m => m.Info.Name));
            play.Has("[VannyMask] Vanny Mask ready: spawn the Vanny Mask", "[MxesEntity] M.X.E.S. ready; mask-world spawn delay: 45 seconds.");
            Assert.Equal(34, MelonPreferences.GetCategory("VannyMask").Entries.Count);
            // Its postfix on VannyMask's OnUpdate resets the entity each frame the AR view is off: a
            // spawn timer that had started is cleared.
            var field = typeof(MxesEntity.Mod).GetField("_wearStart", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            var mxes = play.Host.Mods[1];
            field.SetValue(mxes, 5f);
            play.Do("wait 0.1");
            Assert.Equal(-1f, (float)field.GetValue(mxes));
        }
    }
}
