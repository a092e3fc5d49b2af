/*
 * Stand-in for the gore plugin com.y4ngz.bloodfx, in an assembly of its own because the plugin
 * scans the whole assembly for gib methods. It binds its six config keys with defaults of its own
 * and records each gib method that ran, so a skipped call shows.
 */
using BepInEx;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace BloodFx;

[BepInPlugin("com.y4ngz.bloodfx", "Gore plugin stand-in", "1.0.0")]
public class GorePlugin : BaseUnityPlugin
{
    public readonly List<string> Ran = new List<string>();

    void Awake()
    {
        Config.Bind("Gibs", "Gib Death Causes", "Blast,Gunshots,Mauling,Crushing");
        Config.Bind("Gibs", "Gib Partial Chance", 0.5f);
        Config.Bind("Gibs", "Gib Full Velocity", 30f);
        Config.Bind("Gibs", "Gib Partial Velocity", 20f);
        Config.Bind("Gibs", "Gib Impact Velocity", 25f);
        Config.Bind("Gibs", "Gib Source Off", false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnGib() => Ran.Add(nameof(SpawnGib));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TriggerGib() => Ran.Add(nameof(TriggerGib));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BurstBody() => Ran.Add(nameof(BurstBody));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TearLimb() => Ran.Add(nameof(TearLimb));
}
