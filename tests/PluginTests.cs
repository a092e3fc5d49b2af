// Tests of the plugin, run through Plugin as the host starts it.
// The plugin's patches and static fields are process-wide, so the host is started once and the
// tests, all in this one class, run one at a time.
using BepInEx;
using BepInEx.Bootstrap;
using BloodFx;
using BloodVFXTweaks;
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using Xunit;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

/// <summary>
/// Each test builds its own scene objects on top of a shared host. The static fields start in
/// textual order, so Manager and Gore exist before StartHost registers Gore, adds the tweaks plugin
/// with console output captured, and runs one round start. The constructor runs before each test,
/// destroys every other GameObject and moves the clock on. Helpers spawn objects on the x axis,
/// kill a player at the origin and read or write the gore config by key, and the facts and theories
/// check what the patches did.
/// </summary>
public class PluginTests
{
    static readonly GameObject Manager = new GameObject("Manager");
    static readonly GorePlugin Gore = Manager.AddComponent<GorePlugin>();
    /// <summary>
    /// StartHost uses Manager and Gore, so this line must stay below theirs.
    /// </summary>
    static readonly string LoadLog = StartHost();
    /// <summary>
    /// Mixes float, range, vector, color and texture properties, so the decal tests can tell which
    /// property types the plugin resets.
    /// </summary>
    static readonly Shader DecalShader = new Shader(("_Smoothness", ShaderPropertyType.Float),
        ("_Metallic", ShaderPropertyType.Float), ("_ScrollSpeed", ShaderPropertyType.Float),
        ("_WaveHeight", ShaderPropertyType.Range), ("_PanDir", ShaderPropertyType.Vector),
        ("_FlowTint", ShaderPropertyType.Color), ("_ScrollTex", ShaderPropertyType.Texture),
        ("_Opacity", ShaderPropertyType.Float));

    static string StartHost()
    {
        var console = Console.Out;
        var log = new StringWriter();
        // Only the plugin's load output is captured; the writer is put back before the round
        // start, so later output goes to the console.
        Console.SetOut(log);
        Chainloader.PluginInfos["com.y4ngz.bloodfx"] = new PluginInfo { Instance = Gore };
        Manager.AddComponent<Plugin>();
        Console.SetOut(console);
        Spawn<StartOfRound>("Round").Start();
        return log.ToString();
    }

    public PluginTests()
    {
        // Every GameObject gets a Transform in its constructor, so going through Transforms
        // reaches every active object; only Manager, which holds both plugins, survives.
        foreach (var t in Object.FindObjectsOfType<Transform>())
            if (t.gameObject != Manager) Object.Destroy(t.gameObject);
        // Adding rather than resetting keeps the clock moving forward, so a death from an earlier
        // test lies at least 100 s back. Level-load time is fixed at 100 s, well past the 3 s mark
        // the decal tests use.
        Time.time += 100f;
        Time.timeSinceLevelLoad = 100f;
    }

    /// <summary>
    /// Places the object x units along the x axis from the origin, where Kill's players stand.
    /// </summary>
    static T Spawn<T>(string name, float x = 0f) where T : Component, new()
    {
        var component = new GameObject(name).AddComponent<T>();
        component.transform.position = new UnityEngine.Vector3(x, 0f, 0f);
        return component;
    }

    // Kills a player at the origin and tells whether KillPlayer spawned a body.
    static bool Kill(CauseOfDeath cause, bool spawnBody = true, PlayerControllerB player = null)
    {
        player ??= Spawn<PlayerControllerB>("Player");
        // Only active bodies count, because FindObjectsOfType skips inactive GameObjects.
        int bodies = Object.FindObjectsOfType<DeadBodyInfo>().Length;
        player.KillPlayer(UnityEngine.Vector3.zero, spawnBody, cause);
        return Object.FindObjectsOfType<DeadBodyInfo>().Length > bodies;
    }

    static void GoreDeath()
    {
        // By the landmine rows of the distance theory, a landmine 1 unit away with a Blast cause
        // is a gore death.
        Spawn<Landmine>("Landmine", 1f);
        Kill(CauseOfDeath.Blast);
    }

    /// <summary>
    /// First throws InvalidOperationException when no entry has the key.
    /// </summary>
    static object Setting(string key) => Gore.Config.First(kvp => kvp.Key.Key == key).Value.BoxedValue;

    static void Set(string key, object value) => Gore.Config.First(kvp => kvp.Key.Key == key).Value.BoxedValue = value;

    static DeadBodyInfo StartBody(PlayerControllerB player)
    {
        var body = Spawn<DeadBodyInfo>("Body");
        body.playerScript = player;
        body.Start();
        return body;
    }

    static PlayerControllerB Spectator(bool owner, bool dead)
    {
        var player = Spawn<PlayerControllerB>("Player");
        player.playersManager = Spawn<StartOfRound>("Round");
        player.playersManager.spectateCamera = Spawn<Camera>("SpectateCamera");
        // The camera is off before LateUpdate, so an enabled camera afterwards was turned on by
        // the patch.
        player.playersManager.spectateCamera.enabled = false;
        (player.IsOwner, player.isPlayerDead) = (owner, dead);
        player.LateUpdate();
        return player;
    }

    // Every property of the decal's material holds 5 as a float and (1,1,1,1) as a vector.
    static DecalProjector Decal(string name, string material = "Mat", float depth = 1f)
    {
        var decal = Spawn<DecalProjector>(name);
        // The half offset lets a test see it put back to zero.
        decal.material = new Material(DecalShader) { name = material, mainTextureOffset = new Vector2(0.5f, 0.5f) };
        for (int i = 0; i < DecalShader.GetPropertyCount(); i++)
        {
            decal.material.SetFloat(DecalShader.GetPropertyName(i), 5f);
            decal.material.SetVector(DecalShader.GetPropertyName(i), new Vector4(1f, 1f, 1f, 1f));
        }
        decal.size = new UnityEngine.Vector3(2f, 2f, depth);
        decal.fadeFactor = 0.5f;
        return decal;
    }

    [Fact]
    public void LoadAppliesEveryPatchAndLogs()
    {
        Assert.Contains("BloodVFX Tweaks 2.8.1 загружен!", LoadLog);
        // Patches are filtered by the plugin's Harmony id and sorted ordinally, so the nine names
        // must match exactly; the gib hooks carry a separate id and stay out.
        var patched = Harmony.GetAllPatchedMethods()
            .Where(m => Harmony.GetPatchInfo(m).Owners.Contains("com.bradano.bloodvfxtweaks"))
            .Select(m => m.DeclaringType.Name + "." + m.Name).OrderBy(n => n, StringComparer.Ordinal);
        Assert.Equal(new[] { "AudioSource.Play", "AudioSource.PlayOneShot", "DeadBodyInfo.Start",
            "DecalProjector.OnEnable", "GrabbableObject.Start", "PlayerControllerB.KillPlayer",
            "PlayerControllerB.LateUpdate", "RoundManager.Update", "StartOfRound.Start" }, patched);
    }

    [Fact]
    public void RoundStartSavesBaselineAndHooksGibMethods()
    {
        // The values differ from the baseline, and the file is deleted, so the asserted lines can
        // only come from this round start's save. Traced through the stub's Save, the file holds
        // one [Gibs] header, then the six keys in their Awake bind order with floats and bools in
        // invariant form (0, 12, True), then the blank line Save appends.
        Set("Gib Death Causes", "All");
        Set("Gib Partial Chance", 0.5f);
        foreach (var key in new[] { "Gib Full Velocity", "Gib Partial Velocity", "Gib Impact Velocity" }) Set(key, 30f);
        Set("Gib Source Off", false);
        File.Delete(Gore.Config.ConfigFilePath);
        Spawn<StartOfRound>("Round").Start();
        Assert.Equal(new[] { "[Gibs]", "Gib Death Causes = None", "Gib Partial Chance = 0", "Gib Full Velocity = 12",
            "Gib Partial Velocity = 12", "Gib Impact Velocity = 12", "Gib Source Off = True", "" },
            File.ReadAllLines(Gore.Config.ConfigFilePath));
        foreach (var name in new[] { "SpawnGib", "TriggerGib", "BurstBody", "TearLimb" })
            Assert.Contains("com.bradano.bloodvfxtweaks.hooks", Harmony.GetPatchInfo(AccessTools.Method(typeof(GorePlugin), name)).Owners);
    }

    [Fact]
    public void RoundStartWithoutGorePluginLeavesItsConfig()
    {
        Set("Gib Full Velocity", 30f);
        // The finally puts Gore back even if Start throws, since later tests need it in the table.
        Chainloader.PluginInfos.Remove("com.y4ngz.bloodfx");
        try { Spawn<StartOfRound>("Round").Start(); }
        finally { Chainloader.PluginInfos["com.y4ngz.bloodfx"] = new PluginInfo { Instance = Gore }; }
        Assert.Equal(30f, Setting("Gib Full Velocity"));
    }

    [Fact]
    public void RoundStartHidesPrewarmedBloodDecals()
    {
        var puddle = Decal("Decal", "PuddleMat");
        var drip = Decal("Drip");
        Spawn<StartOfRound>("Round").Start();
        // The puddle, named Decal with PuddleMat, ends inactive with fade 0 and size zero; Drip,
        // with the plain Mat, stays active and keeps its 0.5 fade.
        Assert.Equal((false, 0f, UnityEngine.Vector3.zero), (puddle.gameObject.activeSelf, puddle.fadeFactor, puddle.size));
        Assert.Equal((true, 0.5f), (drip.gameObject.activeSelf, drip.fadeFactor));
    }

    [Fact]
    public void DeathDecidesGoreAndRewritesGorePluginConfig()
    {
        // A Blast death with a landmine at 11 units leaves no body, and the gore config gets a
        // cause list with Source Off false. The Unknown death that follows spawns a body although
        // spawnBody was false, and the config goes back to None and True.
        Spawn<Landmine>("Landmine", 11f);
        Assert.False(Kill(CauseOfDeath.Blast, spawnBody: false));
        Assert.Equal("Blast,Gunshots,Bludgeoning,Kicking", Setting("Gib Death Causes"));
        Assert.Equal(false, Setting("Gib Source Off"));
        Assert.True(Kill(CauseOfDeath.Unknown, spawnBody: false));
        Assert.Equal("None", Setting("Gib Death Causes"));
        Assert.Equal(true, Setting("Gib Source Off"));
    }

    /// <summary>
    /// Each pair of rows brackets a reach: landmine between 11.9 and 12.1, jetpack between 9.9 and
    /// 10.1, radmech between 39.9 and 40.1, and nutcracker between 17.9 and 18.1 for any of its
    /// three causes. A dead nutcracker, or a hazard whose cause does not match, gives no gore.
    /// </summary>
    [Theory]
    [InlineData("landmine", 11.9f, CauseOfDeath.Blast, true)]
    [InlineData("landmine", 12.1f, CauseOfDeath.Blast, false)]
    [InlineData("jetpack", 9.9f, CauseOfDeath.Blast, true)]
    [InlineData("jetpack", 10.1f, CauseOfDeath.Blast, false)]
    [InlineData("radmech", 39.9f, CauseOfDeath.Blast, true)]
    [InlineData("radmech", 40.1f, CauseOfDeath.Blast, false)]
    [InlineData("nutcracker", 17.9f, CauseOfDeath.Gunshots, true)]
    [InlineData("nutcracker", 17.9f, CauseOfDeath.Bludgeoning, true)]
    [InlineData("nutcracker", 17.9f, CauseOfDeath.Kicking, true)]
    [InlineData("nutcracker", 18.1f, CauseOfDeath.Gunshots, false)]
    [InlineData("dead nutcracker", 1f, CauseOfDeath.Gunshots, false)]
    [InlineData("landmine", 1f, CauseOfDeath.Gunshots, false)]
    [InlineData("landmine", 1f, CauseOfDeath.Unknown, false)]
    public void GoreNeedsTheCausesHazardNearby(string hazard, float distance, CauseOfDeath cause, bool gore)
    {
        var go = new GameObject(hazard);
        go.transform.position = new UnityEngine.Vector3(distance, 0f, 0f);
        if (hazard == "landmine") go.AddComponent<Landmine>();
        else if (hazard == "jetpack") go.AddComponent<JetpackItem>();
        else if (hazard == "radmech") go.AddComponent<RadMechAI>();
        else go.AddComponent<NutcrackerEnemyAI>().isEnemyDead = hazard == "dead nutcracker";
        // Gore shows as no body; a non-gore death here gets a body although spawnBody is false.
        Assert.Equal(gore, !Kill(cause, spawnBody: false));
    }

    /// <summary>
    /// A sinkingValue of 0.16 already denies the body while 0.15 does not; sinking, being
    /// underwater, or a Drowning or Suffocation cause each gives no body even with spawnBody true.
    /// </summary>
    [Theory]
    [InlineData(true, 0f, false, CauseOfDeath.Unknown, false)]
    [InlineData(false, 0.16f, false, CauseOfDeath.Unknown, false)]
    [InlineData(false, 0.15f, false, CauseOfDeath.Unknown, true)]
    [InlineData(false, 0f, true, CauseOfDeath.Unknown, false)]
    [InlineData(false, 0f, false, CauseOfDeath.Drowning, false)]
    [InlineData(false, 0f, false, CauseOfDeath.Suffocation, false)]
    public void SinkingDrowningAndSuffocationGetNoBody(bool isSinking, float sinkingValue, bool isUnderwater, CauseOfDeath cause, bool body)
    {
        var player = Spawn<PlayerControllerB>("Player");
        (player.isSinking, player.sinkingValue, player.isUnderwater) = (isSinking, sinkingValue, isUnderwater);
        Assert.Equal(body, Kill(cause, true, player));
    }

    [Fact]
    public void GibMethodsRunOnlyWithinWindowAfterGoreDeath()
    {
        GoreDeath();
        Gore.Ran.Clear();
        // 1.2 s after the gore death all four gib methods run; at 1.6 s SpawnGib is skipped, and
        // after the non-gore death TearLimb is skipped too.
        Time.time += 1.2f;
        Gore.SpawnGib();
        Gore.TriggerGib();
        Gore.BurstBody();
        Gore.TearLimb();
        Time.time += 0.4f;
        Gore.SpawnGib();
        Kill(CauseOfDeath.Unknown);
        Gore.TearLimb();
        Assert.Equal(new[] { "SpawnGib", "TriggerGib", "BurstBody", "TearLimb" }, Gore.Ran);
    }

    [Fact]
    public void GoreSoundsPlayOnlyWithinWindowAfterGoreDeath()
    {
        var audio = Spawn<AudioSource>("Audio");
        var crunch = new AudioClip { name = "BodyCrunch" };
        var step = new AudioClip { name = "Footstep" };
        audio.clip = crunch;
        // Trace of the expected list: before the gore death the BodyCrunch one-shot is muted and
        // Footstep plays. 1 s after it, both the one-shot and Play of the crunch clip play, and at
        // 2 s Play is muted. After the Unknown death the crunch is muted again and Footstep plays.
        audio.PlayOneShot(crunch, 1f);
        audio.PlayOneShot(step, 1f);
        GoreDeath();
        Time.time += 1f;
        audio.PlayOneShot(crunch, 1f);
        audio.Play();
        Time.time += 1f;
        audio.Play();
        Kill(CauseOfDeath.Unknown);
        audio.PlayOneShot(crunch, 1f);
        audio.PlayOneShot(step, 1f);
        Assert.Equal(new[] { step, crunch, crunch, step }, audio.played);
    }

    [Fact]
    public void SunkenBodyIsDeactivated()
    {
        var player = Spawn<PlayerControllerB>("Player");
        player.isSinking = true;
        Kill(CauseOfDeath.Unknown, true, player);
        Assert.False(StartBody(player).gameObject.activeSelf);
    }

    [Fact]
    public void BodyStaysForLivingPlayerOrAfterOtherDeath()
    {
        var sinking = Spawn<PlayerControllerB>("Sinking");
        sinking.isSinking = true;
        Kill(CauseOfDeath.Unknown, true, sinking);
        // A body for a living player, and one for a player who did not die sinking, both stay
        // active even after another player died sinking.
        var living = StartBody(Spawn<PlayerControllerB>("Living"));
        var dead = Spawn<PlayerControllerB>("Dead");
        Kill(CauseOfDeath.Unknown, true, dead);
        Assert.True(living.gameObject.activeSelf && StartBody(dead).gameObject.activeSelf);
    }

    [Fact]
    public void SeveredHeadIsDestroyedSoonAfterNonGoreDeath()
    {
        Kill(CauseOfDeath.Unknown);
        // 1.9 s after a non-gore death, Start destroys a head named SeveredHead(Clone), and the
        // stub's == makes it equal null.
        Time.time += 1.9f;
        var head = Spawn<GrabbableObject>("SeveredHead(Clone)");
        head.Start();
        Assert.True(head == null);
    }

    [Fact]
    public void OtherHeadsAreUngrabbableAndHeadlampsUntouched()
    {
        Kill(CauseOfDeath.Unknown);
        // A head started 2.1 s after a non-gore death, and one started right after a gore death,
        // are both kept but lose both grabbable flags; the lamp, bobblehead and headset stay
        // grabbable.
        Time.time += 2.1f;
        var late = Spawn<GrabbableObject>("HeadGib");
        late.Start();
        GoreDeath();
        var gore = Spawn<GrabbableObject>("BloodyHead");
        var lamp = Spawn<GrabbableObject>("SeveredHeadlamp");
        var bobble = Spawn<GrabbableObject>("BloodBobblehead");
        var headset = Spawn<GrabbableObject>("Headset");
        foreach (var item in new[] { gore, lamp, bobble, headset }) item.Start();
        Assert.True(late != null && gore != null);
        Assert.False(late.grabbable || late.grabbableToEnemies || gore.grabbable || gore.grabbableToEnemies);
        Assert.True(lamp.grabbable && bobble.grabbable && headset.grabbable);
    }

    /// <summary>
    /// The camera comes on only for a dead owner; a dead non-owner and a living owner leave it off.
    /// </summary>
    [Fact]
    public void DeadOwnersLateUpdateEnablesSpectateCamera() =>
        Assert.True(Spectator(owner: true, dead: true).playersManager.spectateCamera.enabled);

    [Fact]
    public void SpectateCameraStaysOffForOthersAndTheLiving() =>
        Assert.False(Spectator(owner: false, dead: true).playersManager.spectateCamera.enabled ||
                     Spectator(owner: true, dead: false).playersManager.spectateCamera.enabled);

    [Fact]
    public void EarlyBloodDecalIsHiddenAndLaterOneFrozen()
    {
        // Just before 3 s since level load a blood decal is hidden: inactive, fade 0 and size
        // zero. Just after it, the decal is frozen: fade 1, depth 1 cut to 0.25, texture offset
        // zero, Smoothness 0.3, Metallic, ScrollSpeed and the Range WaveHeight at 0, and PanDir
        // zero, while Opacity keeps its 5.
        Time.timeSinceLevelLoad = 2.9f;
        var early = Decal("BloodPool");
        early.OnEnable();
        Time.timeSinceLevelLoad = 3.1f;
        var wound = Decal("Decal", "WoundMat");
        wound.OnEnable();
        var mat = wound.material;
        Assert.Equal((false, 0f, UnityEngine.Vector3.zero), (early.gameObject.activeSelf, early.fadeFactor, early.size));
        Assert.Equal((1f, new UnityEngine.Vector3(2f, 2f, 0.25f), Vector2.zero), (wound.fadeFactor, wound.size, mat.mainTextureOffset));
        Assert.Equal(new[] { 0.3f, 0f, 0f, 0f, 5f }, new[] { "_Smoothness", "_Metallic", "_ScrollSpeed", "_WaveHeight", "_Opacity" }.Select(mat.GetFloat));
        Assert.Equal(Vector4.zero, mat.GetVector("_PanDir"));
    }

    [Fact]
    public void DecalRulesLeaveColorsTexturesShallowDepthAndOtherDecals()
    {
        // Depth 0.1 stays, where a depth of 1 went to 0.25 in the test above. Color and texture
        // properties keep their 5 and (1,1,1,1), and the Rock decal keeps fade 0.5 and scroll 5.
        var shallow = Decal("Footprint", depth: 0.1f);
        var rock = Decal("Rock");
        shallow.OnEnable();
        rock.OnEnable();
        Assert.Equal(new UnityEngine.Vector3(2f, 2f, 0.1f), shallow.size);
        foreach (var name in new[] { "_FlowTint", "_ScrollTex" })
            Assert.Equal((5f, new Vector4(1f, 1f, 1f, 1f)), (shallow.material.GetFloat(name), shallow.material.GetVector(name)));
        Assert.Equal((0.5f, 5f), (rock.fadeFactor, rock.material.GetFloat("_ScrollSpeed")));
    }

    [Fact]
    public void RoundManagerUpdateRefreezesTrackedMaterialsAndSkipsDestroyed()
    {
        var kept = Decal("BloodSplat");
        var gone = Decal("BloodSplat");
        kept.OnEnable();
        gone.OnEnable();
        kept.material.SetFloat("_ScrollSpeed", 2f);
        gone.material.SetFloat("_ScrollSpeed", 2f);
        // The destroyed material compares equal to null; the round manager's Update leaves it at 2
        // and puts the kept one back to 0, while the stub still answers GetFloat on the destroyed
        // one.
        Object.Destroy(gone.material);
        Spawn<RoundManager>("RoundManager").Update();
        Assert.Equal((0f, 2f), (kept.material.GetFloat("_ScrollSpeed"), gone.material.GetFloat("_ScrollSpeed")));
    }
}
