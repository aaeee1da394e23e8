// Does the host's part, as MelonLoader and the game would: loads the mod, spawns one robot of
// each kind, runs ten seconds of frames with a gunshot, a trip to the pool and a death, then unloads.
using System;
using System.Collections.Generic;
using System.Reflection;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using MelonLoader;
using UnityEngine;

// Finds the mod's type through the assembly's MelonInfo attribute and creates it by reflection.
// After that, the mod only runs when this loop calls it back. Robots are kept by label so that the
// scripted events, and the final printout of the first rigidbody and joint under each robot, can
// reach them.
var info = Assembly.Load("ReinforcedBots").GetCustomAttribute<MelonInfoAttribute>();
Console.WriteLine($"loading {info.Name} {info.Version} by {info.Author}");
// This needs a public parameterless constructor on the attribute's type, and the cast throws if
// that type is not a MelonMod.
var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
mod.OnInitializeMelon();

const string Crate = "zalbetor.reienforedbots.Spawnable.";
var robots = new Dictionary<string, GameObject>();
string[] kinds = { "Atlas", "AdvancedAtlas", "G1", "Spot", "Izhevsk", "BullCrab", "HeavyDrone" };
for (int i = 0; i < kinds.Length; i++)
    robots[kinds[i]] = AssetSpawner.Spawn(Crate + kinds[i], new Vector3(i * 6f, 0, 0), Quaternion.identity);
robots["Smart 1"] = AssetSpawner.Spawn(Crate + "SmartAdvancedAtlas", new Vector3(0, 0, 20), Quaternion.identity);
robots["Smart 2"] = AssetSpawner.Spawn(Crate + "SmartAdvancedAtlas", new Vector3(4, 0, 20), Quaternion.Euler(0, 90, 0));
var gun = new GameObject("Gun").AddComponent<Gun>();
gun.transform.position = new Vector3(2, 1.2f, 25);

// 90 frames a second, a physics step every 0.02 s
float frame = 1f / 90f, sinceStep = 0f;
// 900 frames of 1/90 s make 10 s, so the events below fall at 1, 3, 4, 5 and 6 s.
for (int f = 1; f <= 900; f++)
{
    Time.deltaTime = frame;
    Time.unscaledTime += frame;
    if (f == 270) gun.Fire();
    if (f == 360) robots["Izhevsk"].SetActive(false);
    if (f == 450)
    {
        // back from the pool somewhere else
        robots["Izhevsk"].transform.SetPositionAndRotation(new Vector3(40, 0, 10), Quaternion.Euler(0, 180, 0));
        robots["Izhevsk"].SetActive(true);
    }
    if (f == 540) UnityEngine.Object.Destroy(robots["BullCrab"]);
    if (f == 90) Console.WriteLine($"HeavyDrone after 1 s: body velocity {robots["HeavyDrone"].GetComponentsInChildren<Rigidbody>(true)[0].velocity}");
    mod.OnUpdate();
    // Fixed steps follow accumulated time, not frames. Nine frames make 0.1 s and so five steps of
    // 0.02 s: some frames run no step and others run one.
    for (sinceStep += frame; sinceStep >= Time.fixedDeltaTime; sinceStep -= Time.fixedDeltaTime) mod.OnFixedUpdate();
}

foreach (var kv in robots)
{
    // Objects destroyed through the stub compare equal to null, which is how BullCrab is reported
    // here.
    if (kv.Value == null) { Console.WriteLine($"{kv.Key}: destroyed"); continue; }
    var body = kv.Value.GetComponentsInChildren<Rigidbody>(true)[0];
    var joint = kv.Value.GetComponentsInChildren<ConfigurableJoint>(true)[0];
    Console.WriteLine(kv.Key == "HeavyDrone" ? $"{kv.Key} at {body.position}: body velocity {body.velocity}"
        : $"{kv.Key} at {body.position}: {joint.name} target {joint.targetRotation}, drive force {joint.slerpDrive.maximumForce:F0}");
}
foreach (var line in UnityEngine.Object.FindObjectsOfType<LineRenderer>())
    Console.WriteLine($"plan line {line.GetPosition(0)} -> {line.GetPosition(1)}");
mod.OnSceneWasUnloaded(0, "example");
Console.WriteLine($"scene unloaded: {UnityEngine.Object.FindObjectsOfType<LineRenderer>().Length} plan lines left");
