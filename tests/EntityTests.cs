// MxesEntity's rabbit (jobs M2-M6, M9) through the host as the start drives it, and the rules they rest on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests;

public class EntityTests
{
    /// <summary>
    /// Log line written when the rabbit appears; the spawn tests wait for it and then check its
    /// suffix, such as the distance.
    /// </summary>
    const string Appeared = "M.X.E.S. appeared after 45 seconds in the mask world";
    /// <summary>
    /// Host commands that spawn the mask, grab it in the right hand and put it on; they start the
    /// AR timer.
    /// </summary>
    static readonly string[] Worn = { "spawn mask", "grab right mask", "wear" };

    /// <summary>
    /// Finds a scene object by the shared "M.X.E.S. " name prefix plus the given suffix, or null
    /// once it is destroyed.
    /// </summary>
    static GameObject M(string name) => GameObject.Scene.FirstOrDefault(g => g.name == "M.X.E.S. " + name);
    static GameObject Rabbit => M("(DLC Rabbit)");
    /// <summary>
    /// True when no object with the prefix remains, covering the rabbit, fragments, static canvas
    /// and scare screens together.
    /// </summary>
    static bool NoneLeft => !GameObject.Scene.Any(g => g.name.StartsWith("M.X.E.S."));
    /// <summary>
    /// Collects the clip names of sources that are sounding on the object and its children,
    /// inactive children included, so an empty array means silence.
    /// </summary>
    static string[] Sounds(GameObject go) => go.GetComponentsInChildren<AudioSource>(true).SelectMany(s => s.Sounding()).Select(s => s.clip.name).ToArray();
    /// <summary>
    /// Reads a field by reflection through Harmony's AccessTools, which also finds private fields.
    /// </summary>
    static object Get(object o, string field) => AccessTools.Field(o.GetType(), field).GetValue(o);
    /// <summary>
    /// Horizontal distance from the head to the rabbit: projecting onto the ground plane drops any
    /// height difference, so a head 30 m up still measures only across.
    /// </summary>
    static float Flat(Play play) => Vector3.ProjectOnPlane(Rabbit.transform.position - play.Host.Head.transform.position, Vector3.up).magnitude;

    // Runs frames until done() holds or the log has the text (at most a minute of game time).
    static void Until(Play play, Func<bool> done)
    {
        // 3600 frames bound the wait, and the assert after the loop fails the test if done() never
        // held.
        for (int i = 0; i < 3600 && !done(); i++) play.Host.Frame();
        Assert.True(done());
    }
    static void Until(Play play, string text) => Until(play, () => play.Log.Contains(text));

    // The mask worn and the rabbit just appeared, 13 m ahead of the player at the origin.
    static Play Spawned()
    {
        // Spawns are timed from the wear command, so the timer starts with this Play.
        var play = new Play(Worn);
        Until(play, Appeared);
        return play;
    }

    [Fact]
    public void M2_AfterFortyFiveSecondsOfArItAppearsThirteenMetresAhead()
    {
        using var play = new Play(Worn);
        // 45 s alone is not enough; the log must still lack the line, and it comes a few frames
        // later.
        play.Do("wait 45");
        play.Lacks(Appeared);
        Until(play, Appeared);
        play.Has(Appeared + "; distance=13.00m", "shader=Universal Render Pipeline/Lit (PBR Workflow), glow=UI/Default.");
        // The player stands at the origin, so 13 m flat matches the logged distance.
        Assert.Equal(13f, Flat(play), 2);
        Assert.Equal(0.1f, Rabbit.transform.position.y, 3);  // 1.5 m below the head
        Assert.Equal("M.X.E.S. LOD0", Rabbit.GetComponent<MeshFilter>().sharedMesh.name);
        Assert.True(M("emissive circuitry").GetComponent<MeshRenderer>() && M("blue glow").GetComponent<Light>());
        // Six electric connector lines of five points each; lines with other names are not
        // counted.
        Assert.Equal(6, Rabbit.GetComponentsInChildren<LineRenderer>().Count(l => l.name.StartsWith("M.X.E.S. electric connector") && l.positionCount == 5));
        // Right after appearing only the spawn sound plays; 0.2 s later it has given way to the
        // idle loop.
        Assert.Equal(new[] { "spawn.wav" }, Sounds(Rabbit));
        play.Do("wait 0.2");
        Assert.Equal(new[] { "idle.wav" }, Sounds(Rabbit));
    }

    [Fact]
    public void M2_TakingTheMaskOffBeforeFortyFiveSecondsRestartsTheTimer()
    {
        using var play = new Play(Worn);
        // Taking the mask off at 30 s and putting it back 1 s later must reset the count rather
        // than pause it.
        play.Do("wait 30", "remove", "wait 1", "wear");
        float wornAgain = Time.unscaledTime;
        play.Do("wait 30");
        play.Lacks(Appeared);
        Until(play, Appeared);
        // The spawn is measured from the second wear: 45 s plus a small frame margin, not the 15 s
        // left on the first timer.
        Assert.InRange(Time.unscaledTime - wornAgain, 45f, 47f);
    }

    [Fact]
    public void M3_ItTeleportsTwoMetresEveryThreeSecondsAndAlertsWhenClose()
    {
        using var play = Spawned();
        float spawned = Time.unscaledTime;
        Until(play, () => M("departure fragments") != null);
        // The first teleport starts 3 s after the spawn, within a 0.05 s margin.
        Assert.InRange(Time.unscaledTime - spawned, 2.95f, 3.05f);
        Assert.Equal(24, M("departure fragments").GetComponentsInChildren<LineRenderer>().Length);
        Assert.Contains("teleport_out.wav", Sounds(Rabbit));
        // Mods[1] is the rabbit's mod; its clip index 2 is the alerted pose held while
        // teleporting.
        Assert.Equal(2, Get(play.Host.Mods[1], "_clipIndex"));  // the alerted pose
        var shown = new HashSet<bool>();
        // The renderer's enabled state is sampled every frame until arrival; both true and false
        // being seen proves it flickers.
        Until(play, () => { shown.Add(Rabbit.GetComponent<MeshRenderer>().enabled); return M("arrival fragments") != null; });
        Assert.Equal(2, shown.Count);  // it flickers in transit
        // One 2 m step toward the player: 13 − 2 = 11.
        Assert.Equal(11f, Flat(play), 2);
        Assert.Equal(38, M("arrival fragments").transform.childCount);
        Assert.Contains("teleport_in.wav", Sounds(Rabbit));
        // Both fragment groups are gone 0.5 s after arrival.
        play.Do("wait 0.5");
        Assert.True(M("arrival fragments") == null && M("departure fragments") == null);
        play.Do("wait 1.6");
        // Back to the idle pose (index 1) before the next 3 s teleport is due.
        Assert.Equal(1, Get(play.Host.Mods[1], "_clipIndex"));
        Assert.DoesNotContain("alert.wav", Sounds(Rabbit));
        // Stepping to z = 8.5 leaves 11 − 8.5 = 2.5 m flat, which triggers the alert sound.
        play.Do("move 0 0 8.5", "wait 0.02");
        Assert.Contains("alert.wav", Sounds(Rabbit));
    }

    [Fact]
    public void M4_ViewportStaticAppearsWithinEightMetresAndStrengthens()
    {
        using var play = Spawned();
        // At z = 6 the rabbit, still at 13, is 7 m away, inside the 8 m static range.
        play.Do("move 0 0 6", "wait 0.02");
        play.Has("M.X.E.S. proximity static attached to Camera (head).");
        var canvas = M("proximity interference");
        Assert.Equal(play.Host.Head.transform, canvas.transform.parent);
        var noise = canvas.GetComponentsInChildren<RawImage>().Single(i => i.name == "animated AR static");
        Assert.StartsWith("static_0", noise.texture.name);
        var close = canvas.GetComponents<AudioSource>().Single(s => s.clip.name == "static_close.wav");
        // The expected alphas fit 0.42 × (8 − d) / 6.5: d = 7 gives 0.42 × 1 / 6.5 ≈ 0.065.
        Assert.Equal(0.42f * 1f / 6.5f, noise.color.a, 3);
        float weak = close.volume;
        play.Do("move 0 0 9.5", "wait 0.02");
        // At z = 9.5, d = 3.5, so 8 − 3.5 = 4.5 and the alpha rises to about 0.291; the
        // close-static volume rises with it.
        Assert.Equal(0.42f * 4.5f / 6.5f, noise.color.a, 3);
        Assert.True(close.volume > weak);
        Assert.Equal(new[] { "static_far.wav", "static_close.wav" }, Sounds(canvas));
        // Back at the origin the rabbit is 13 m away, beyond 8 m, so the canvas is deactivated and
        // all its sources stop.
        play.Do("move 0 0 0", "wait 0.02");
        Assert.False(canvas.activeSelf);
        Assert.Empty(Sounds(canvas));
    }

    [Fact]
    public void M5_WithinCatchDistanceTheScareDropsTheMaskAndKills()
    {
        using var play = Spawned();
        // At z = 12 the rabbit is 1 m away, close enough to catch the player on the next frame.
        play.Do("move 0 0 12", "wait 0.02");
        float caught = Time.unscaledTime;
        play.Has("M.X.E.S. scare target: Camera (head)", "M.X.E.S. caught the player; displaying RUIN scare on 2 camera(s), shader=Universal Render Pipeline/Unlit",
            "M.X.E.S. scare IMGUI active at 1920x1080.");
        var screen = M("jumpscare screen");
        Assert.Equal("scare_00.jpg", M("VR jumpscare canvas").GetComponentInChildren<RawImage>().texture.name);
        Assert.Equal(new[] { "scare.wav" }, Sounds(screen));
        // Once the scare starts, the rabbit's own sounds and the proximity static are removed.
        Assert.Empty(Sounds(Rabbit));
        Assert.Null(M("proximity interference"));
        // The IMGUI fallback draws the first scare image in this very frame, scaled to fit.
        Assert.Equal(("scare_00.jpg", Time.frameCount, ScaleMode.ScaleToFit), (GUI.LastDrawn.name, GUI.LastDrawnFrame, GUI.LastDrawnScaleMode));
        play.Do("wait 1");
        // A second later the drawn image has moved on through the sequence to scare_12.
        Assert.Equal("scare_12.jpg", GUI.LastDrawn.name);
        play.Host.Head.name = "Headset";  // a headset shows the screens, so IMGUI draws nothing
        play.Do("wait 0.02");
        // With the head renamed, no IMGUI draw happens in the new frame; the old name is restored
        // before the kill check.
        Assert.NotEqual(Time.frameCount, GUI.LastDrawnFrame);
        play.Host.Head.name = "Camera (head)";
        Assert.False(play.Host.Health.killed);
        Until(play, () => play.Host.Health.killed);
        // The kill lands 1.92–1.97 s after the catch, and not at once.
        Assert.InRange(Time.unscaledTime - caught, 1.92f, 1.97f);
        play.Has("M.X.E.S. removed the local player's mask after the jumpscare.", "[VannyMask] mask off");
        Assert.Contains("player killed", play.Host.Show());
        // The mask's rigidbody is no longer kinematic, so it drops off the face rather than
        // staying attached.
        Assert.False(play.Host.Item("mask").GetComponent<Rigidbody>().isKinematic);
        play.Do("wait 0.02");
        // One frame after the kill every M.X.E.S. object is gone.
        Assert.True(NoneLeft);
    }

    [Fact]
    public void M6_AFarPlayerMakesItRearmASolvedInhibitor()
    {
        // Places the inhibitor panel and seats the wrench in it, then grabs it again and twists to
        // 45 degrees so the puzzle can be driven.
        using var play = new Play("spawn panel", "spawn wrench", "wait 1", "grab right wrench", "hand right wrench", "wait 0.02",
            "grab right wrench", "wait 0.6", "twist 45", "wait 0.02");
        InhibitorTests.TwistUntilSolved(play, 45f);
        // Pulls the hand away and releases the wrench, leaving the panel solved before the mask
        // goes on.
        play.Do("hand right 0 1.1 0.3", "wait 0.1", "release right");
        play.Do(Worn);
        // Mods[0] is the mask mod; its single panel entry carries the solved flag the rabbit looks
        // for.
        var panel = ((IEnumerable)Get(play.Host.Mods[0], "_panels")).Cast<object>().Single();
        Assert.Equal(true, Get(panel, "solved"));
        Until(play, Appeared);
        var log = play.Since(() =>
        {
            // Stepping 8 m back puts the player 21 m from the rabbit, which counts as losing them,
            // so it teleports to within 1.6 m of the panel.
            play.Do("move 0 0 -8", "wait 0.02");
            Assert.Equal(1.6f, Vector3.Distance(Rabbit.transform.position, play.Host.Item("panel").position), 3);
            // Skipping the first sounding clip, which the test does not pin, leaves the out and in
            // teleport sounds.
            Assert.Equal(new[] { "teleport_out.wav", "teleport_in.wav" }, Sounds(Rabbit).Skip(1));
            Until(play, "M.X.E.S. reset the nearby inhibitor puzzle");
            Assert.Contains("inhibitor_activate.wav", Sounds(Rabbit));
            Until(play, "returned to the player");
        });
        var at = new[] { "M.X.E.S. lost the player and began reactivating a solved inhibitor.", "[VannyMask] AR Inhibitor ready: ",
            "M.X.E.S. reset the nearby inhibitor puzzle at (0.00, 0.00, 1.50).", "[VannyMask] AR inhibitor ACTIVE",
            "M.X.E.S. finished activating the inhibitor and returned to the player." }.Select(l => log.IndexOf(l)).ToArray();
        // Every line must be found and in order: any missing line is an index of −1 that Where
        // drops, so the lists then differ in length and the assert fails.
        Assert.Equal(at.Where(i => i >= 0).OrderBy(i => i), at);
        // Rearming clears the panel's solved flag and makes the inhibitor active again.
        Assert.Equal(false, Get(panel, "solved"));
        Assert.True(VannyMask.Mod.InhibitorActive);
        // After returning, the rabbit is back within 1.8 to 6.5 m of the player, flat.
        Assert.InRange(Flat(play), 1.8f, 6.5f);
    }

    [Theory]
    [InlineData("remove", 8f, false)]
    [InlineData("scene", 12f, true)]
    [InlineData("quit", 12f, true)]
    public void M9_MaskOffSceneOrQuitDestroyTheRabbitAndItsScreens(string command, float z, bool releases)
    {
        using var play = Spawned();
        play.Do($"move 0 0 {z}", "wait 0.02");  // 5 m: the static is up; 1 m: the scare runs
        Assert.NotNull(M(z < 10f ? "proximity interference" : "jumpscare screen"));
        var mesh = Rabbit.GetComponent<MeshFilter>().sharedMesh;
        var wire = Rabbit.GetComponentInChildren<LineRenderer>().sharedMaterial;
        play.Do(command);
        // Removing the mask only ends the AR view after its take-off transition, so the test waits
        // for the rabbit to be destroyed.
        if (command == "remove") Until(play, () => Rabbit == null);  // when the take-off transition ends the AR view
        // Runs Unity's end-of-frame step so that destroyed objects actually count as null.
        UnityEngine.Object.EndOfFrame();
        Assert.True(NoneLeft && wire == null);
        // The shared mesh is released only by a scene change or quit; after a mask removal it is
        // kept for the next spawn.
        Assert.Equal(releases, mesh == null);
        Assert.False(play.Host.Health.killed);
        // Looks at the Harmony patches on the mask mod's OnUpdate: they stay after remove and
        // scene, and only quit unpatches them.
        var patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(VannyMask.Mod), "OnUpdate"));
        Assert.Equal(command != "quit", patches != null && patches.Owners.Contains("welroria.vannymask.mxes"));
    }

    [Fact]
    public void DistancesIgnoreHeight()
    {
        using var play = Spawned();
        // Thirty metres of height would put the rabbit out of range in 3D, so the static appearing
        // shows the range is flat.
        play.Do("move 0 30 6", "wait 0.02");  // 7 m across, 30 m up
        play.Has("M.X.E.S. proximity static attached");
        Until(play, () => M("arrival fragments") != null);
        // The teleport still lands 2 m closer in the plane, at z = 11, and keeps its 0.1 m height
        // instead of following the head up.
        Assert.True(Vector3.Distance(new Vector3(0f, 0.1f, 11f), Rabbit.transform.position) < 1e-4f);
        play.Do("move 0 30 10", "wait 0.02");
        // At z = 10 the rabbit is 1 m away in the plane, and the catch fires despite the 30 m
        // height.
        play.Has("M.X.E.S. caught the player");
    }

    /// <summary>
    /// Builds a 3 m tall box centred at 1.5 m height, with width w along x and depth d along z, for
    /// the raycasts to hit.
    /// </summary>
    static void Wall(float x, float z, float w, float d)
    {
        var wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
        wall.transform.position = new Vector3(x, 1.5f, z);
        wall.transform.localScale = new Vector3(w, 3f, d);
    }

    [Fact]
    public void SpawnAndTeleportRaycastsStopShortOfWalls()
    {
        using var play = new Play(Worn);
        // A room whose inner faces are 6 m ahead and 3 m to the sides and back: straight ahead is freest.
        Wall(0f, 6.1f, 8f, 0.2f); Wall(0f, -3.1f, 8f, 0.2f); Wall(3.1f, 1.5f, 0.2f, 10f); Wall(-3.1f, 1.5f, 0.2f, 10f);
        Until(play, Appeared);
        // The spawn stops 0.5 m short of the 6 m face.
        play.Has(Appeared + "; distance=5.50m");
        Assert.Equal(5.5f, Rabbit.transform.position.z, 3);
        Wall(0f, 4.5f, 2f, 0.2f);  // a screen 0.9 m in front of it: one step of 0.5 m, then none
        // Two teleports in a row must both end at z = 5, showing that the second one does not move
        // it.
        for (int i = 0; i < 2; i++)
        {
            Until(play, () => M("arrival fragments") != null);
            Assert.Equal(5f, Rabbit.transform.position.z, 3);
            play.Do("wait 0.5");
        }
    }

    // Bytes for the loaders, served by a Harmony prefix on MxesEntity's Resource.
    static readonly Dictionary<string, byte[]> Fake = new Dictionary<string, byte[]>();
    /// <summary>
    /// Harmony prefix: on a hit, __result gets the fake bytes and returning false skips the
    /// original Resource; on a miss, true lets the original run.
    /// </summary>
    static bool FakeResource(string name, ref byte[] __result) => !Fake.TryGetValue(name, out __result);

    static object Load(string loader, string name, params (string, byte[])[] files)
    {
        // The file names are registered before patching, so the loader finds them through the
        // prefix.
        foreach (var (file, bytes) in files) Fake[file] = bytes;
        var harmony = new Harmony("tests.entity.resources");
        harmony.Patch(AccessTools.Method(typeof(MxesEntity.Mod), "Resource"), prefix: new HarmonyMethod(typeof(EntityTests), nameof(FakeResource)));
        // Loaders are static and take just the name; an exception from inside comes back wrapped
        // by reflection and is unwrapped, so the test can assert on it.
        try { return AccessTools.Method(typeof(MxesEntity.Mod), loader).Invoke(null, new object[] { name }); }
        catch (TargetInvocationException e) { return e.InnerException; }
        finally { harmony.UnpatchSelf(); Fake.Clear(); }
    }

    /// <summary>
    /// Serialises whatever the writer emits into a byte array.
    /// </summary>
    static byte[] Bytes(Action<BinaryWriter> write) { var ms = new MemoryStream(); write(new BinaryWriter(ms)); return ms.ToArray(); }

    static byte[] Wav(ushort tag, ushort bits, bool data = true, string head = "RIFF") => Bytes(w =>
    {
        // A JUNK chunk of odd size 3 is followed by 4 bytes, the 3 data bytes plus one pad byte,
        // so the reader must round odd sizes up when skipping.
        w.Write(head.ToCharArray()); w.Write(0); w.Write("WAVEJUNK".ToCharArray()); w.Write(3); w.Write(new byte[4]);  // odd size, padded
        // The fmt chunk gives 2 channels at 8000 Hz with 4-byte frames; tag and bits come from the
        // caller so the format checks can be hit.
        w.Write("fmt ".ToCharArray()); w.Write(16); w.Write(tag); w.Write((ushort)2); w.Write(8000); w.Write(32000); w.Write((ushort)4); w.Write(bits);
        // 12 data bytes hold six 16-bit values, which at 4 bytes per frame is 3 samples.
        if (data) { w.Write("data".ToCharArray()); w.Write(12); foreach (short v in new short[] { 16384, -16384, 0, 0, 0, 0 }) w.Write(v); }
    });

    static object Audio(byte[] wav) => Load("LoadAudio", "a.wav", ("a.wav", wav));

    [Fact]
    public void LoadAudioReadsPaddedChunksAndRejectsMalformedWavs()
    {
        var clip = Assert.IsType<AudioClip>(Audio(Wav(1, 16)));
        // 16384 / 32768 gives 0.5 as the first sample; 12 bytes / 4 gives 3 samples per channel.
        Assert.Equal((3, 2, 8000, 0.5f), (clip.samples, clip.channels, clip.frequency, clip.data[0]));
        // A wrong RIFF header and a missing data chunk both fail with just the file name; the
        // wrong format tag and the 8-bit sample size each have their own message.
        Assert.Equal(new[] { "a.wav", "Expected PCM WAV: a.wav", "Expected 16-bit WAV: a.wav", "a.wav" },
            new[] { Wav(1, 16, head: "RIFX"), Wav(3, 32), Wav(1, 8), Wav(1, 16, data: false) }.Select(b => Assert.IsType<InvalidDataException>(Audio(b)).Message));
    }

    // A clip of one vertex: poses with its frame count and coordinate count, connectors with their frame count and index.
    static object Clip(int frames, int shorts, int arms, int index) => Load("LoadPoseClip", "c",
        ("c.poses", Bytes(w => { w.Write(frames); w.Write(1); w.Write(10f); w.Write(new byte[shorts * 2]); })),
        ("c.connectors", Bytes(w => { w.Write(arms); w.Write(6); for (int i = 0; i < arms * 12; i++) w.Write(index); })));

    [Fact]
    public void PoseClipLoaderRejectsBadHeadersShortDataAndBadConnectors()
    {
        // 2 frames × 1 vertex × 3 coordinates = 6 shorts, with a matching connector frame count
        // and index 0, load as a PoseClip.
        Assert.Equal("PoseClip", Clip(2, 6, 2, 0).GetType().Name);
        // One coordinate too few runs off the end of the stream rather than failing a format
        // check.
        Assert.IsType<EndOfStreamException>(Clip(2, 5, 2, 0));
        Assert.Equal(new[] { "Bad rabbit pose clip: c", "Bad rabbit connector clip: c", "Bad rabbit connector index" },
            new[] { Clip(1, 3, 1, 0), Clip(2, 6, 3, 0), Clip(2, 6, 2, 1) }.Select(e => Assert.IsType<InvalidDataException>(e).Message));
    }
}
