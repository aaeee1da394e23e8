/*
 * Attaches learned controllers to spawned robots. At start it reads preferences, passes gunshots
 * to Squads and loads one brain per robot kind, each checked against the sizes of the bot class
 * that will drive it. Every frame it updates Squads and, at most twice a second, scans pooled
 * objects for known barcodes, wrapping each new one in an AtlasBot, IzhBot or DroneBot. Every
 * physics step it ticks the active bots, re-stands any just leaving the pool, keeps smart ones in
 * Squads only while active, and drops bots that died or threw. A scene unload forgets them all.
 */
using System;
using System.Collections.Generic;
using MelonLoader;
using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;

[assembly: MelonInfo(typeof(ReinforcedBots.ReinforcedBotsMod), "ReinforcedBots", "1.0.0", "zalbetor")]
[assembly: MelonGame("Stress Level Zero", "BONELAB")]

namespace ReinforcedBots
{
    // Gives spawned robots a trained brain: finds them as they spawn and
    // drives each one every physics step.
    public class ReinforcedBotsMod : MelonMod
    {
        /// <summary>
        /// Crate barcodes that Scan matches exactly against each Poolee's spawnable crate.
        /// </summary>
        public const string AtlasBarcode = "zalbetor.reienforedbots.Spawnable.Atlas";
        public const string BullBarcode = "zalbetor.reienforedbots.Spawnable.BullCrab";
        public const string DroneBarcode = "zalbetor.reienforedbots.Spawnable.HeavyDrone";
        public const string AdvBarcode = "zalbetor.reienforedbots.Spawnable.AdvancedAtlas";
        public const string SmartBarcode = "zalbetor.reienforedbots.Spawnable.SmartAdvancedAtlas";
        public const string SpotBarcode = "zalbetor.reienforedbots.Spawnable.Spot";
        public const string IzhBarcode = "zalbetor.reienforedbots.Spawnable.Izhevsk";
        public const string G1Barcode = "zalbetor.reienforedbots.Spawnable.G1";

        /// <summary>
        /// All tracking is keyed by the root GameObject's instance ID.
        /// </summary>
        private readonly Dictionary<int, IBot> _bots = new Dictionary<int, IBot>();
        /// <summary>
        /// IDs whose setup threw; they are skipped until the scene unloads.
        /// </summary>
        private readonly HashSet<int> _failed = new HashSet<int>();
        /// <summary>
        /// Active state from the previous physics step, used to notice when a robot leaves or
        /// enters the pool.
        /// </summary>
        private readonly Dictionary<int, bool> _wasActive = new Dictionary<int, bool>();
        /// <summary>
        /// Smart Advanced Atlas IDs, the only bots registered with Squads.
        /// </summary>
        private readonly HashSet<int> _smart = new HashSet<int>();
        /// <summary>
        /// A null brain turns off every robot kind that uses it.
        /// </summary>
        private Brain _atlasBrain, _bullBrain, _droneBrain, _advBrain, _spotBrain, _izhBrain, _g1Brain;
        private float _nextScan;
        private MelonPreferences_Entry<float> _atlasSpeed;
        private MelonPreferences_Entry<bool> _showPlans;

        public override void OnInitializeMelon()
        {
            var cat = MelonPreferences.CreateCategory("ReinforcedBots");
            _atlasSpeed = cat.CreateEntry("AtlasSpeed", 1.5f, "Atlas walking speed (m/s); 0 = stand in place");
            _showPlans = cat.CreateEntry("ShowPlans", true, "Smart Advanced Atlas: draw each robot's planned route as a line");
            Squads.ShowPlans = _showPlans.Value;
            // every shot fired is reported to the squads by the gun's position
            Hooking.OnPostFireGun += gun =>
            {
                try { if (gun != null) Squads.Gunshot(gun.transform.position); }
                catch { }
            };
            _atlasBrain = LoadBrain("atlas_brain.bin", AtlasBot.Observations, AtlasBot.Actions);
            // BullCrab, Spot and Izhevsk all run IzhBot, so their brains are checked against its
            // sizes; G1 uses AtlasBot's motion observation count.
            _bullBrain = LoadBrain("bull_brain.bin", IzhBot.Observations, IzhBot.Actions);
            _droneBrain = LoadBrain("drone_brain.bin", DroneBot.Observations, DroneBot.Actions);
            _g1Brain = LoadBrain("g1_brain.bin", AtlasBot.MotionObservations, AtlasBot.Actions);
            _izhBrain = LoadBrain("izh_brain.bin", IzhBot.Observations, IzhBot.Actions);
            _spotBrain = LoadBrain("spot_brain.bin", IzhBot.Observations, IzhBot.Actions);
            _advBrain = LoadBrain("advatlas_brain.bin", AtlasBot.Observations, AtlasBot.Actions);
        }

        /// <summary>
        /// Logs and returns null on any load failure or size mismatch, which turns that robot kind
        /// off in Scan.
        /// </summary>
        private Brain LoadBrain(string name, int inputs, int outputs)
        {
            try
            {
                Brain b;
                // a brain dropped in the user data folder overrides the one built in, so
                // new training is a file copy rather than a rebuild
                var loose = System.IO.Path.Combine(MelonLoader.Utils.MelonEnvironment.UserDataDirectory, "ReinforcedBots", name);
                if (System.IO.File.Exists(loose))
                {
                    using (var s = System.IO.File.OpenRead(loose)) b = Brain.Load(s);
                    LoggerInstance.Msg(name + " loaded from " + loose);
                }
                else
                {
                    // With no loose file, the last embedded resource whose name ends with the file
                    // name is used. With none, res stays null, the stream call throws, and the
                    // catch below returns null.
                    var asm = System.Reflection.Assembly.GetExecutingAssembly();
                    string res = null;
                    foreach (var r in asm.GetManifestResourceNames())
                        if (r.EndsWith(name)) res = r;
                    using (var s = asm.GetManifestResourceStream(res)) b = Brain.Load(s);
                    LoggerInstance.Msg(name + " loaded (built in)");
                }
                if (b.Inputs != inputs || b.Outputs != outputs)
                {
                    LoggerInstance.Error($"{name} takes {b.Inputs} numbers and gives {b.Outputs}; that robot needs {inputs} and {outputs}. Not using it.");
                    return null;
                }
                return b;
            }
            catch (Exception e)
            {
                LoggerInstance.Error("Couldn't load " + name + ": " + e);
                return null;
            }
        }

        public override void OnUpdate()
        {
            // keep the squad steering current between ticks
            try { Squads.Update(Time.deltaTime); }
            catch (Exception e) { LoggerInstance.Warning("squads: " + e.Message); }
            // Scanning stops while no brain loaded. Otherwise it runs every 0.5 s of unscaled
            // time, so pausing or slow motion does not change the rate.
            if ((_atlasBrain == null && _bullBrain == null && _droneBrain == null && _advBrain == null && _spotBrain == null && _izhBrain == null && _g1Brain == null) || Time.unscaledTime < _nextScan) return;
            _nextScan = Time.unscaledTime + 0.5f;
            try { Scan(); }
            catch (Exception e) { LoggerInstance.Warning("scan failed: " + e.Message); }
        }

        private void Scan()
        {
            var pools = UnityEngine.Object.FindObjectsOfType<Poolee>();
            foreach (var pool in pools)
            {
                if (pool == null) continue;
                var root = pool.gameObject;
                int id = root.GetInstanceID();
                // Each root is set up once; known and failed IDs are passed over.
                if (_bots.ContainsKey(id) || _failed.Contains(id)) continue;
                var crate = pool.SpawnableCrate;
                if (crate == null || crate.Barcode == null) continue;
                string barcode = crate.Barcode._id;
                bool isAtlas = barcode == AtlasBarcode && _atlasBrain != null;
                bool isBull = barcode == BullBarcode && _bullBrain != null;
                bool isDrone = barcode == DroneBarcode && _droneBrain != null;
                bool isAdv = barcode == AdvBarcode && _advBrain != null;
                // The smart variant shares the Advanced Atlas brain.
                bool isSmart = barcode == SmartBarcode && _advBrain != null;
                bool isSpot = barcode == SpotBarcode && _spotBrain != null;
                bool isIzh = barcode == IzhBarcode && _izhBrain != null;
                bool isG1 = barcode == G1Barcode && _g1Brain != null;
                if (!isAtlas && !isBull && !isDrone && !isAdv && !isSmart && !isSpot && !isIzh && !isG1) continue;
                try
                {
                    // Checked in this order. The smart variant gets speed 0 and joins Squads at
                    // once; G1 has a fixed 1.1 in place of the preference.
                    if (isSmart) { var sb = new AtlasBot(root, _advBrain, 0, true); _bots[id] = sb; _smart.Add(id); Squads.Add(sb); }
                    else if (isSpot) _bots[id] = new IzhBot(root, _spotBrain);
                    else if (isIzh) _bots[id] = new IzhBot(root, _izhBrain);
                    else if (isG1) _bots[id] = new AtlasBot(root, _g1Brain, 1.1f, true, true);
                    else _bots[id] = isAtlas
                        ? new AtlasBot(root, _atlasBrain, _atlasSpeed.Value)
                        : isAdv ? new AtlasBot(root, _advBrain, _atlasSpeed.Value, true)
                        : isBull ? new IzhBot(root, _bullBrain)
                        : new DroneBot(root, _droneBrain);
                    // Starting as active means a robot found already out in the world is not
                    // re-stood. One found in the pool turns inactive on the next step and is stood
                    // when it reappears.
                    _wasActive[id] = true;
                    LoggerInstance.Msg((isG1 ? "G1" : isIzh ? "Izhevsk walker" : isSpot ? "Spot" : isSmart ? "Smart Advanced Atlas" : isAtlas ? "Atlas" : isAdv ? "Advanced Atlas" : isBull ? "BullCrab" : "Heavy Drone") + " spawned: brain attached");
                }
                catch (Exception e)
                {
                    // Not retried, so a broken prefab logs its error once per scene.
                    _failed.Add(id);
                    LoggerInstance.Error("Couldn't set up a spawned robot: " + e);
                }
            }
        }

        public override void OnFixedUpdate()
        {
            if (_bots.Count == 0) return;
            float dt = Time.fixedDeltaTime;
            // Removals are gathered and applied after the loop, because a Dictionary cannot change
            // while it is enumerated.
            List<int> dead = null;
            foreach (var kv in _bots)
            {
                var bot = kv.Value;
                try
                {
                    bool alive;
                    // Any exception from the liveness check counts as dead.
                    try { alive = bot.Alive; } catch { alive = false; }
                    if (!alive) { (dead ?? (dead = new List<int>())).Add(kv.Key); continue; }
                    bool active = bot.Root.activeInHierarchy;
                    // Leaving the pool means a fresh spawn, so the robot is stood at its current
                    // position and yaw.
                    if (active && !_wasActive[kv.Key])
                    {
                        // just came out of the pool: drop back into a stance facing which
                        // way it was pointed, then let the brain take it from there
                        var tr = bot.Root.transform;
                        bot.Stand(tr.position, tr.rotation.eulerAngles.y);
                        if (_smart.Contains(kv.Key)) Squads.Add((AtlasBot)bot);
                    }
                    // A smart robot returning to the pool leaves Squads until it is active again.
                    if (!active && _wasActive[kv.Key] && _smart.Contains(kv.Key)) Squads.Remove(bot);
                    _wasActive[kv.Key] = active;
                    if (!active) continue;
                    // Pooled robots are not ticked.
                    bot.FixedTick(dt);
                }
                catch (Exception e)
                {
                    LoggerInstance.Error("A robot stopped: " + e);
                    (dead ?? (dead = new List<int>())).Add(kv.Key);
                }
            }
            // Removes each dead robot from every table, and from Squads if it was smart.
            if (dead != null) foreach (var k in dead) { if (_smart.Remove(k)) Squads.Remove(_bots[k]); _bots.Remove(k); _wasActive.Remove(k); }
        }

        public override void OnSceneWasUnloaded(int buildIndex, string sceneName)
        {
            // Instance IDs from the old scene no longer apply, so even failed IDs are forgotten
            // and Squads is emptied with them.
            _bots.Clear(); _wasActive.Clear(); _failed.Clear(); _smart.Clear(); Squads.Clear();
        }
    }
}
