/*
 * Stands in for the game's host around each test: the constructor empties UserData and sends
 * console output into Log, Start builds and initialises the mod, Run advances Time and calls
 * OnUpdate then OnFixedUpdate, and Dispose undoes it all. Start has to come before Run, Shot or
 * Bot, since those go through Mod.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using ReinforcedBots;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

// Does the host's part for a test, as the example does: UserData in the current folder,
// the mod's log, spawning, frames, and a clean scene afterwards.
public abstract class Host : IDisposable
{
    public const string Crate = "zalbetor.reienforedbots.Spawnable.";
    protected readonly StringWriter Log = new StringWriter();
    private readonly TextWriter _console = Console.Out;
    private readonly List<GameObject> _spawned = new List<GameObject>();
    protected ReinforcedBotsMod Mod;

    protected Host()
    {
        // The folder is rebuilt so a test sees only the files it writes with UserFile; this shared
        // folder, Console.Out and Time's statics are why the tests don't run in parallel.
        if (Directory.Exists("UserData")) Directory.Delete("UserData", true);
        Directory.CreateDirectory("UserData/ReinforcedBots");
        Console.SetOut(Log);
    }

    protected void UserFile(string name, byte[] bytes) => File.WriteAllBytes(Path.Combine("UserData", name), bytes);

    protected void Start()
    {
        Mod = new ReinforcedBotsMod();
        Mod.OnInitializeMelon();
    }

    protected GameObject Spawn(string kind, Vector3 at, float yaw = 0f)
    {
        var root = AssetSpawner.Spawn(Crate + kind, at, Quaternion.Euler(0, yaw, 0));
        _spawned.Add(root);
        return root;
    }

    protected static Transform Part(GameObject root, string name) =>
        root.GetComponentsInChildren<Transform>(true).First(t => t.name == name);

    // frames of one physics step each
    protected void Run(float seconds)
    {
        // Each pass is one fixedDeltaTime step, and the loop stops once t reaches seconds, so
        // Run(0.02f) is a single step.
        for (float t = 0; t < seconds; t += Time.fixedDeltaTime)
        {
            Time.deltaTime = Time.fixedDeltaTime;
            Time.unscaledTime += Time.fixedDeltaTime;
            Mod.OnUpdate();
            Mod.OnFixedUpdate();
        }
    }

    protected void Shot(Vector3 at)
    {
        var gun = new GameObject("Gun").AddComponent<Gun>();
        gun.transform.position = at;
        // Firing raises the post-fire hook, which is how the mod learns of a shot at this
        // position.
        gun.Fire();
        UnityEngine.Object.Destroy(gun.gameObject);
    }

    // the robot the mod drives for a root
    protected T Bot<T>(GameObject root) where T : class, IBot =>
        ((Dictionary<int, IBot>)typeof(ReinforcedBotsMod).GetField("_bots", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
            .GetValue(Mod))[root.GetInstanceID()] as T;

    protected static LineRenderer[] Lines() => UnityEngine.Object.FindObjectsOfType<LineRenderer>();

    public void Dispose()
    {
        Console.SetOut(_console);
        // The scene is unloaded before the roots are destroyed, so the mod clears its state first;
        // Mod is null if Start never ran.
        Mod?.OnSceneWasUnloaded(0, "test");
        foreach (var root in _spawned) UnityEngine.Object.Destroy(root);
        Directory.Delete("UserData", true);
    }
}
