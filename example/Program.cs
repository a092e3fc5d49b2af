// The example host: does BepInEx's and the game's part with the stand-ins in stubs/, then plays
// one short scripted round and prints what the plugin made of each step.
using BepInEx;
using BepInEx.Bootstrap;
using BloodFx;
using GameNetcodeStuff;
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

var manager = new GameObject("Manager");
var gore = manager.AddComponent<GorePlugin>();
Chainloader.PluginInfos["com.y4ngz.bloodfx"] = new PluginInfo { Instance = gore };
manager.AddComponent<BloodVFXTweaks.Plugin>();

// Enumerates the gore config as key = boxed value pairs, so each printout shows what the plugin
// last wrote into it.
string Settings() => string.Join(", ", gore.Config.Select(kvp => $"{kvp.Key.Key} = {kvp.Value.BoxedValue}"));
// Declares the properties that Material.HasProperty looks up; a material on this shader has
// exactly these four.
var shader = new Shader(("_Smoothness", ShaderPropertyType.Float), ("_ScrollSpeed", ShaderPropertyType.Float),
    ("_FlowDir", ShaderPropertyType.Vector), ("_WaveColor", ShaderPropertyType.Color));
// Gives each decal a size of 2 by 2 by 1, unlike the stub's default of 1 by 1 by 1, so a size the
// plugin sets shows in the printout.
DecalProjector Decal(string name)
{
    var decal = new GameObject(name).AddComponent<DecalProjector>();
    decal.material = new Material(shader) { name = name + "Mat" };
    decal.size = new Vector3(2f, 2f, 1f);
    return decal;
}

var prewarmed = Decal("BloodSplat");
var rock = Decal("Rock");
var round = new GameObject("Round").AddComponent<StartOfRound>();
round.spectateCamera = new GameObject("SpectateCamera").AddComponent<Camera>();
round.Start();
Console.WriteLine($"Round start: gore plugin config {Settings()}");
Console.WriteLine($"Round start: blood decal active {prewarmed.gameObject.activeSelf}, size {prewarmed.size}; rock decal active {rock.gameObject.activeSelf}");

var player = new GameObject("Player").AddComponent<PlayerControllerB>();
player.playersManager = round;
player.IsOwner = true;
var audio = new GameObject("Audio").AddComponent<AudioSource>();
var gibSound = new AudioClip { name = "GibBurst" };
// Passes spawnBody false and finds the new body as the set difference of active DeadBodyInfos, so
// a body shows up only if a patch turned that argument on.
DeadBodyInfo Kill(string what, CauseOfDeath cause)
{
    var before = UnityEngine.Object.FindObjectsOfType<DeadBodyInfo>();
    player.KillPlayer(Vector3.zero, false, cause);
    var body = UnityEngine.Object.FindObjectsOfType<DeadBodyInfo>().Except(before).FirstOrDefault();
    Console.WriteLine($"{what}: KillPlayer got spawnBody {body != null}; gore plugin config {Settings()}");
    return body;
}
void GibAndSound(string when)
{
    // Both records are cleared first, so the line reports this call alone.
    gore.Ran.Clear();
    audio.played.Clear();
    gore.SpawnGib();
    audio.PlayOneShot(gibSound, 1f);
    Console.WriteLine($"{when}: gib {(gore.Ran.Count > 0 ? "ran" : "skipped")}, gore clip {(audio.played.Count > 0 ? "played" : "muted")}");
}

// Both clocks start at 10 s; the later steps move only Time.time, so the decal step still sees 10
// s since level load.
Time.time = Time.timeSinceLevelLoad = 10f;
var mine = new GameObject("Landmine").AddComponent<Landmine>();
// The player dies at the origin, so the mine sits 5 units away.
mine.transform.position = new Vector3(5f, 0f, 0f);
Kill("Blast death 5 from a landmine", CauseOfDeath.Blast);
Time.time = 11f;
GibAndSound("1 s after it");
Time.time = 12f;
GibAndSound("2 s after it");
// Destroying the mine drops it from the scene list, so the gunshot death below has no hazard near
// it.
UnityEngine.Object.Destroy(mine.gameObject);

Time.time = 20f;
Kill("Gunshot death far from any Nutcracker", CauseOfDeath.Gunshots);
var head = new GameObject("SeveredHead").AddComponent<GrabbableObject>();
var headlamp = new GameObject("Headlamp").AddComponent<GrabbableObject>();
head.Start();
headlamp.Start();
Console.WriteLine($"Severed head destroyed {head == null}; headlamp grabbable {headlamp.grabbable}");

Time.time = 30f;
player.isSinking = true;
Kill("Sinking death", CauseOfDeath.Unknown);
var sunken = new GameObject("SunkenBody").AddComponent<DeadBodyInfo>();
sunken.playerScript = player;
sunken.Start();
Console.WriteLine($"Sunken body active {sunken.gameObject.activeSelf}");

// The camera is turned off first, so an enabled camera in the printout comes from the LateUpdate
// patch; the player is the owner and is dead from the kills above.
round.spectateCamera.enabled = false;
player.LateUpdate();
Console.WriteLine($"Dead owner's LateUpdate: spectate camera enabled {round.spectateCamera.enabled}");

var late = Decal("BloodDrip");
// Non-default fade, scroll and flow are set before OnEnable, so the printout shows which of them
// the OnEnable patch reset.
late.fadeFactor = 0.5f;
late.material.SetFloat("_ScrollSpeed", 2f);
late.material.SetVector("_FlowDir", new Vector4(1f, 0f, 0f, 0f));
late.OnEnable();
Console.WriteLine($"Blood decal at {Time.timeSinceLevelLoad} s: fade {late.fadeFactor}, size {late.size}, scroll {late.material.GetFloat("_ScrollSpeed")}, flow {late.material.GetVector("_FlowDir")}, smoothness {late.material.GetFloat("_Smoothness")}");
late.material.SetFloat("_ScrollSpeed", 3f);
new GameObject("RoundManager").AddComponent<RoundManager>().Update();
Console.WriteLine($"RoundManager.Update after the scroll speed changed: scroll {late.material.GetFloat("_ScrollSpeed")}");

// ReadAllText throws FileNotFoundException if nothing saved the config during the run.
Console.WriteLine($"Saved {gore.Config.ConfigFilePath}:");
Console.Write(File.ReadAllText(gore.Config.ConfigFilePath));
