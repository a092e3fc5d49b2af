/*
 * Decides at each player death whether gore is allowed, rewrites the dependency plugin's gib
 * settings to match, and gates its gib code, gore sounds and severed-head pickups on that
 * decision. The KillPlayer prefix stores the decision and a timestamp in static fields, and the
 * other patches compare Time.time against that timestamp within a short window. StartOfRound.Start
 * sets the baseline config and hooks the plugin's gib methods, but only when the soft-dependency
 * plugin is loaded. Blood decals that appear at level start are hidden, and later ones are frozen
 * in place and re-frozen after every RoundManager.Update. Sinking deaths lose their body, and a
 * dead owner's spectate camera is kept enabled.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using Unity.Netcode;
using UnityEngine.Rendering.HighDefinition;

namespace BloodVFXTweaks;

[BepInPlugin("com.bradano.bloodvfxtweaks", "BloodVFX Tweaks", "2.8.1")]
[BepInDependency("com.y4ngz.bloodfx", BepInDependency.DependencyFlags.SoftDependency)]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Read together with LastDeathTime by every gate. The start value of -10 keeps all windows
    /// closed before the first death, because Time.time - (-10) is at least 10, which exceeds both
    /// 1.5 and 2.0.
    /// </summary>
    public static bool LastDeathAllowsGore = false;
    public static float LastDeathTime = -10.0f;
    /// <summary>
    /// Describes the most recent death only and stays set until the next KillPlayer overwrites it.
    /// </summary>
    public static bool WasSinking = false;
    /// <summary>
    /// Stays null until ApplyConfigOnce finds the plugin, and SetBloodFxGoreAllowed does nothing
    /// while it is null.
    /// </summary>
    public static ConfigFile BloodFxConfig = null;
    /// <summary>
    /// Being a set, a material re-enabled many times is tracked once. Nothing here removes entries,
    /// and destroyed materials are skipped by the Unity null check in KeepBloodStatic.
    /// </summary>
    public static readonly HashSet<UnityEngine.Material> TrackedBloodMaterials = new HashSet<UnityEngine.Material>();

    /// <summary>
    /// Matched as substrings of lowercased shader property names, so "_ScrollSpeed" becomes
    /// "_scrollspeed", matches "scroll" and is zeroed.
    /// </summary>
    private static readonly string[] AnimKeywords = new[]
    { "speed", "scroll", "pan", "flow", "wave", "ripple", "wobble", "turbulence",
      "distort", "warp", "displace", "sway", "pulse", "shimmer", "anim", "freq", "rate", "time" };

    void Awake()
    {
        var harmony = new Harmony("com.bradano.bloodvfxtweaks");
        // Applies only the attribute patches declared on this class. The hooks on the plugin's
        // methods use their own Harmony id further down.
        harmony.PatchAll(typeof(Plugin));

        // AudioSource is found by name and patched by hand. Only the (AudioClip, float)
        // PlayOneShot overload and the parameterless Play are targeted.
        var audioSourceType = AccessTools.TypeByName("UnityEngine.AudioSource");
        var audioClipType = AccessTools.TypeByName("UnityEngine.AudioClip");
        if (audioSourceType != null && audioClipType != null)
        {
            var playOneShot = AccessTools.Method(audioSourceType, "PlayOneShot", new[] { audioClipType, typeof(float) });
            if (playOneShot != null)
                harmony.Patch(playOneShot, prefix: new HarmonyMethod(typeof(Plugin), nameof(MuteGoreSoundOneShot)));

            var playMethod = AccessTools.Method(audioSourceType, "Play", Type.EmptyTypes);
            if (playMethod != null)
                harmony.Patch(playMethod, prefix: new HarmonyMethod(typeof(Plugin), nameof(MuteGoreSoundPlay)));
        }

        Logger.LogInfo("BloodVFX Tweaks 2.8.1 загружен!");
    }

    /// <summary>
    /// Runs on every death before the original KillPlayer, so the plugin reacts to this death with
    /// the new values. With allow true, the causes list gets the four allowed names and "Gib Source
    /// Off" becomes false. With allow false, the causes become "None" and source-off becomes true.
    /// Partial chance is zero in both cases, and the velocity keys are left as ApplyConfigOnce set
    /// them.
    /// </summary>
    public static void SetBloodFxGoreAllowed(bool allow)
    {
        if (BloodFxConfig == null) return;
        foreach (var kvp in BloodFxConfig)
        {
            string key = kvp.Key.Key;
            var entry = kvp.Value;

            if (key == "Gib Death Causes" && entry.SettingType == typeof(string))
                entry.BoxedValue = allow ? "Blast,Gunshots,Bludgeoning,Kicking" : "None";
            else if (key == "Gib Partial Chance" && entry.SettingType == typeof(float))
                entry.BoxedValue = 0f;
            else if (key == "Gib Source Off" && entry.SettingType == typeof(bool))
                entry.BoxedValue = !allow;
        }
    }

    [HarmonyPatch(typeof(StartOfRound), "Start")]
    [HarmonyPostfix]
    static void ApplyConfigOnce()
    {
        // Runs before the plugin check, so prewarmed decals are hidden even when the plugin is
        // absent.
        HidePrewarmedPoolDecals();

        if (!Chainloader.PluginInfos.TryGetValue("com.y4ngz.bloodfx", out var bloodfxInfo) ||
            bloodfxInfo.Instance?.Config == null)
            return;

        BloodFxConfig = bloodfxInfo.Instance.Config;

        // Baseline: no gib causes, no partial gibs, all three velocity thresholds at 12, gib
        // source off. It is written to disk with Save.
        foreach (var kvp in BloodFxConfig)
        {
            string key = kvp.Key.Key;
            var entry = kvp.Value;

            if (key == "Gib Death Causes" && entry.SettingType == typeof(string))
                entry.BoxedValue = "None";
            else if (key == "Gib Partial Chance" && entry.SettingType == typeof(float))
                entry.BoxedValue = 0f;
            else if (key == "Gib Full Velocity" || key == "Gib Partial Velocity" || key == "Gib Impact Velocity")
            {
                if (entry.SettingType == typeof(float)) entry.BoxedValue = 12.0f;
            }
            else if (key == "Gib Source Off" && entry.SettingType == typeof(bool))
                entry.BoxedValue = true;
        }
        BloodFxConfig.Save();

        Assembly bloodfxAsm = bloodfxInfo.Instance.GetType().Assembly;
        var hookHarmony = new Harmony("com.bradano.bloodvfxtweaks.hooks");

        // Scans every declared method of every type in the plugin assembly and matches lowercased
        // names by substring. Because OnlyOnAllowedGore returns bool, Harmony skips the original
        // method whenever it returns false.
        foreach (var type in bloodfxAsm.GetTypes())
            foreach (var method in type.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance |
                                                    BindingFlags.NonPublic | BindingFlags.Public |
                                                    BindingFlags.Static))
            {
                string mName = method.Name.ToLower();
                if (
                    mName.Contains("spawngib") || mName.Contains("triggergib") ||
                    mName.Contains("burstbody") || mName.Contains("tearlimb"))
                {
                    hookHarmony.Patch(method, prefix: new HarmonyMethod(typeof(Plugin), nameof(OnlyOnAllowedGore)));
                }
            }
    }

    static void HidePrewarmedPoolDecals()
    {
        // Matches on the object name plus the material name. It zeroes fade and size and
        // deactivates the decal, so it neither draws nor re-enables later.
        foreach (var d in UnityEngine.Object.FindObjectsOfType<DecalProjector>())
        {
            if (d == null) continue;
            string nm = (d.gameObject.name + " " +
                         (d.material != null ? d.material.name : "")).ToLower();
            if (nm.Contains("blood") || nm.Contains("splat") ||
                nm.Contains("puddle") || nm.Contains("stain"))
            {
                d.fadeFactor = 0f;
                d.size = UnityEngine.Vector3.zero;
                d.gameObject.SetActive(false);
            }
        }
    }

    // Исключения
    static bool IsAllowedGoreDeath(UnityEngine.Vector3 pos, CauseOfDeath cause)
    {
        // Only the presence of a hazard nearby is checked, not which one caused the death. A blast
        // death 11 units from a landmine qualifies. At 13 units it qualifies only if a jetpack is
        // within 10 or a RadMech is within 40.
        if (cause == CauseOfDeath.Blast)
        {
            foreach (var mine in UnityEngine.Object.FindObjectsOfType<Landmine>())
                if (mine != null && UnityEngine.Vector3.Distance(mine.transform.position, pos) < 12.0f) return true;
            foreach (var jetpack in UnityEngine.Object.FindObjectsOfType<JetpackItem>())
                if (jetpack != null && UnityEngine.Vector3.Distance(jetpack.transform.position, pos) < 10.0f) return true;
            foreach (var rad in UnityEngine.Object.FindObjectsOfType<RadMechAI>())
                if (rad != null && UnityEngine.Vector3.Distance(rad.transform.position, pos) < 40.0f) return true;
        }

        // A dead Nutcracker does not count. Any cause not listed here falls through to false.
        if (cause == CauseOfDeath.Gunshots || cause == CauseOfDeath.Bludgeoning ||
            cause == CauseOfDeath.Kicking)
        {
            foreach (var nut in UnityEngine.Object.FindObjectsOfType<NutcrackerEnemyAI>())
                if (nut != null && !nut.isEnemyDead &&
                    UnityEngine.Vector3.Distance(nut.transform.position, pos) < 18.0f) return true;
        }

        return false;
    }

    /// <summary>
    /// Priority.First (800) is above Harmony's default of Priority.Normal (400), so this prefix runs
    /// before default-priority prefixes on KillPlayer. spawnBody is taken by ref so the original
    /// receives the changed value.
    /// </summary>
    [HarmonyPatch(typeof(PlayerControllerB), "KillPlayer")]
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    static void SaveDeathInfo(PlayerControllerB __instance, CauseOfDeath causeOfDeath, ref bool spawnBody)
    {
        // A null player is treated as dying at the origin.
        UnityEngine.Vector3 pos = __instance != null ? __instance.transform.position : UnityEngine.Vector3.zero;
        LastDeathAllowsGore = IsAllowedGoreDeath(pos, causeOfDeath);
        LastDeathTime = UnityEngine.Time.time;

        SetBloodFxGoreAllowed(LastDeathAllowsGore);

        // Any one of three conditions counts as sinking: the sinking flag, a sinking value above
        // 0.15, or being underwater.
        WasSinking = __instance != null && (__instance.isSinking || __instance.sinkingValue > 0.15f || __instance.isUnderwater);

        // Sinking, drowning and suffocation deaths get no body. A non-gore death is forced to
        // spawn a body, and a gore-allowed death keeps the caller's value.
        if (WasSinking || causeOfDeath == CauseOfDeath.Drowning || causeOfDeath == CauseOfDeath.Suffocation)
        {
            spawnBody = false;
        }
        else if (!LastDeathAllowsGore)
        {
            spawnBody = true; // Спавним тело вместо гибла.
        }
    }

    /// <summary>
    /// For a gore-allowed death at t=100, a call at 101.2 returns true and a call at 101.6 returns
    /// false, which skips the patched gib method.
    /// </summary>
    public static bool OnlyOnAllowedGore() => UnityEngine.Time.time - LastDeathTime < 1.5f && LastDeathAllowsGore;

    static bool IsBloodGoreClip(UnityEngine.Object clip)
    {
        if (clip == null) return false;
        // Matches only at the start of a word, so a clip named "BodyCrunch" counts as gore and
        // "Drip" or "Trip" does not.
        return System.Text.RegularExpressions.Regex.IsMatch(clip.name,
            @"(?:(?<![A-Za-z])|(?<=[a-z])(?=[A-Z]))(?i:gib|gore|flesh|burst|crunch|rip|tear)");
    }

    /// <summary>
    /// The clip parameter binds to the AudioClip argument by name. Returning false skips playback,
    /// so gore clips play only within the allowed-gore window, and other clips always play.
    /// </summary>
    public static bool MuteGoreSoundOneShot(UnityEngine.Object clip)
    {
        if (IsBloodGoreClip(clip))
            return UnityEngine.Time.time - LastDeathTime < 1.5f && LastDeathAllowsGore;
        return true;
    }

    public static bool MuteGoreSoundPlay(object __instance)
    {
        if (__instance == null) return true;
        // Reads the source's clip property by reflection, then applies the same window rule as
        // PlayOneShot.
        var clipProp = __instance.GetType().GetProperty("clip");
        if (clipProp != null)
        {
            var clip = clipProp.GetValue(__instance) as UnityEngine.Object;
            if (IsBloodGoreClip(clip))
                return UnityEngine.Time.time - LastDeathTime < 1.5f && LastDeathAllowsGore;
        }
        return true;
    }

    // ТОЛЬКО удаляем утонувшее тело — ничего больше не трогаем
    [HarmonyPatch(typeof(DeadBodyInfo), "Start")]
    [HarmonyPostfix]
    static void RemoveSunkenBody(DeadBodyInfo __instance)
    {
        if (__instance == null) return;

        // WasSinking belongs to the latest death, and the body's player must also be dead. The
        // body is deactivated, not destroyed.
        if (WasSinking && __instance.playerScript != null && __instance.playerScript.isPlayerDead)
        {
            __instance.gameObject.SetActive(false);
        }
    }

    // Отрубленные головы — не поднимаются
    [HarmonyPatch(typeof(GrabbableObject), "Start")]
    [HarmonyPostfix]
    static void NoHeadGrab(GrabbableObject __instance)
    {
        if (__instance == null) return;
        string nm = __instance.gameObject.name.ToLower();
        // Headlamps and bobbleheads are excluded first, because their names contain "head".
        if (nm.Contains("headlamp") || nm.Contains("bobblehead")) return;

        if (nm.Contains("head") && (nm.Contains("gib") || nm.Contains("severed") || nm.Contains("blood")))
        {
            // A head spawned within 2 seconds of a non-gore death is destroyed. Any other matching
            // head stays in the world but cannot be grabbed by players or enemies.
            if (UnityEngine.Time.time - LastDeathTime < 2.0f && !LastDeathAllowsGore)
            {
                UnityEngine.Object.Destroy(__instance.gameObject);
            }
            else
            {
                __instance.grabbable = false;
                __instance.grabbableToEnemies = false;
            }
        }
    }

    // Фикс камеры
    [HarmonyPatch(typeof(PlayerControllerB), "LateUpdate")]
    [HarmonyPostfix]
    static void FixCam(PlayerControllerB __instance)
    {
        // Each client handles only the player it owns, and the camera is re-enabled on every
        // LateUpdate while that player is dead.
        if (!__instance.IsOwner) return;
        if (__instance.isPlayerDead && __instance.playersManager != null && __instance.playersManager.spectateCamera != null)
        {
            if (!__instance.playersManager.spectateCamera.enabled)
                __instance.playersManager.spectateCamera.enabled = true;
        }
    }

    public static void FreezeBloodMaterial(UnityEngine.Material mat)
    {
        // Before the property sweep, this sets fixed smoothness and metallic values and clears the
        // main texture offset.
        if (mat == null || mat.shader == null) return;

        if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", 0.3f);
        if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", 0.0f);
        mat.mainTextureOffset = UnityEngine.Vector2.zero;

        var shader = mat.shader;
        int count = shader.GetPropertyCount();
        for (int i = 0; i < count; i++)
        {
            string pName = shader.GetPropertyName(i);
            string lower = pName.ToLower();
            bool isAnim = false;
            for (int k = 0; k < AnimKeywords.Length; k++)
                if (lower.Contains(AnimKeywords[k])) { isAnim = true; break; }
            if (!isAnim) continue;

            // Float and Range properties become 0 and Vector properties become zero. Colors and
            // textures are left alone, even when their names match.
            var pType = shader.GetPropertyType(i);
            if (pType == UnityEngine.Rendering.ShaderPropertyType.Float ||
                pType == UnityEngine.Rendering.ShaderPropertyType.Range)
                mat.SetFloat(pName, 0.0f);
            else if (pType == UnityEngine.Rendering.ShaderPropertyType.Vector)
                mat.SetVector(pName, UnityEngine.Vector4.zero);
        }
    }

    [HarmonyPatch(typeof(DecalProjector), "OnEnable")]
    [HarmonyPostfix]
    static void TuneDecalOnSpawn(DecalProjector __instance)
    {
        if (__instance == null) return;
        string goName = __instance.gameObject.name.ToLower();
        string matName = __instance.material != null ? __instance.material.name.ToLower() : "";
        string key = goName + " " + matName;

        // This keyword list is broader than the one used for prewarmed decals: drips, wounds and
        // footprints count as blood too.
        bool isBlood = key.Contains("blood") || key.Contains("splat") || key.Contains("puddle") || key.Contains("stain") || key.Contains("drip") || key.Contains("wound") || key.Contains("footprint") || key.Contains("boot") || key.Contains("step");
        if (!isBlood) return;

        // Decals enabled in the first 3 seconds after level load are treated as pool prewarm and
        // hidden.
        if (UnityEngine.Time.timeSinceLevelLoad < 3.0f)
        {
            __instance.fadeFactor = 0f;
            __instance.size = UnityEngine.Vector3.zero;
            __instance.gameObject.SetActive(false);
        }
        else
        {
            __instance.fadeFactor = 1f;

            if (__instance.material != null)
            {
                TrackedBloodMaterials.Add(__instance.material);
                FreezeBloodMaterial(__instance.material);
            }

            // Caps projection depth at 0.25, so a size of (2,2,1) becomes (2,2,0.25), while
            // (1,1,0.1) is left unchanged.
            UnityEngine.Vector3 sz = __instance.size;
            if (sz.z > 0.25f)
                __instance.size = new UnityEngine.Vector3(sz.x, sz.y, 0.25f);
        }
    }

    [HarmonyPatch(typeof(RoundManager), "Update")]
    [HarmonyPostfix]
    static void KeepBloodStatic()
    {
        // Runs after every RoundManager.Update, so any animated value changed elsewhere is reset
        // on each frame.
        foreach (var mat in TrackedBloodMaterials)
            if (mat != null) FreezeBloodMaterial(mat);
    }
}
