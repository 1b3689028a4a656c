using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Dungeonator;
using HarmonyLib;
using UnityEngine;

namespace RandomEnemies
{
    [BepInPlugin("you.etg.randomenemies", "Random Enemies", "1.3.0")]
    [BepInDependency("etgmodding.etg.mtgapi")]
    public class RandomEnemiesPlugin : BaseUnityPlugin
    {
        // Config options.
        public static ConfigEntry<bool> IncludeBosses;
        public static ConfigEntry<bool> DebugLogging;
        public static ConfigEntry<bool> DumpPool;
        public static ConfigEntry<string> ExtraBlacklist;
        public static ConfigEntry<bool> EnableMultiplier;
        public static ConfigEntry<int> MultKeep, MultProper, MultMines, MultHollow, MultForge, MultHell;

        public static ManualLogSource Log;

        void Awake()
        {
            Log = Logger;
            Log.LogInfo("[RE] Awake called, plugin is loading");

            IncludeBosses = Config.Bind("General", "IncludeBosses", false,
                "If true, real bosses can appear as random replacements (mini-bosses never do).");
            ExtraBlacklist = Config.Bind("Filter", "ExtraBlacklist", "",
                "Comma-separated enemy names or GUIDs that are never randomised or used as replacements.");
            EnableMultiplier = Config.Bind("Multiplier", "Enable", true,
                "Spawn extra random enemies depending on the floor.");
            MultKeep = Config.Bind("Multiplier", "KeepOfTheLeadLord", 1, "Total enemies per enemy (1 = no extras).");
            MultProper = Config.Bind("Multiplier", "GungeonProper", 2, "Total enemies per enemy.");
            MultMines = Config.Bind("Multiplier", "BlackPowderMine", 3, "Total enemies per enemy.");
            MultHollow = Config.Bind("Multiplier", "Hollow", 4, "Total enemies per enemy.");
            MultForge = Config.Bind("Multiplier", "Forge", 5, "Total enemies per enemy.");
            MultHell = Config.Bind("Multiplier", "BulletHell", 10, "Total enemies per enemy.");
            DebugLogging = Config.Bind("Debug", "DebugLogging", true,
                "Log every swap and the first skipped lookups. Turn off when everything works.");
            DumpPool = Config.Bind("Debug", "DumpPool", false,
                "On first spawn, log every excluded enemy with the reason (causes a short freeze once).");
            // Both settings feed cached verdicts and the candidate pool, so a change has to drop
            // both or the old rules stay in force.
            IncludeBosses.SettingChanged += (s, e) => GuidLookupPatch.ResetList();
            ExtraBlacklist.SettingChanged += (s, e) => GuidLookupPatch.ResetList();

            try
            {
                var harmony = new Harmony("you.etg.randomenemies");
                // PatchAll only applies classes marked [HarmonyPatch]. MultiplierPatch has no
                // attribute, so it is patched by hand below.
                harmony.PatchAll();
                // The multiplier postfix is applied by hand.
                try
                {
                    var start = AccessTools.Method(typeof(AIActor), "Start");
                    if (start == null)
                        Log.LogError("[RE] AIActor.Start not found, multiplier disabled");
                    else
                        harmony.Patch(start,
                            postfix: new HarmonyMethod(typeof(MultiplierPatch), nameof(MultiplierPatch.Postfix)));
                }
                catch (Exception ex) { Log.LogError("[RE] Multiplier patch FAILED: " + ex); }

                // This counts patched methods, not patches. AIActor.Start carries both the ban and
                // multiplier postfixes but is counted once.
                int patched = 0;
                foreach (var m in harmony.GetPatchedMethods())
                {
                    patched++;
                    Log.LogInfo("[RE] Patched: " + m.DeclaringType.Name + "." + m.Name);
                }
                if (patched == 0) Log.LogError("[RE] NOTHING was patched!");
            }
            catch (Exception e) { Log.LogError("[RE] Patching FAILED: " + e); }
            Log.LogInfo("[RE] Awake finished. IncludeBosses=" + IncludeBosses.Value);
        }

        // F8 = print enemies in the current room
        // F9 = also force-remove non-boss ones that are no longer visible or vulnerable
        void Update()
        {
            if (!(Input.GetKeyDown(KeyCode.F8) || Input.GetKeyDown(KeyCode.F9))) return;
            try
            {
                var player = GameManager.Instance.PrimaryPlayer;
                var room = player != null ? player.CurrentRoom : null;
                if (room == null) { Log.LogInfo("[RE] No current room"); return; }
                var enemies = room.GetActiveEnemies(RoomHandler.ActiveEnemyType.All);
                if (enemies == null) return;
                bool remove = Input.GetKeyDown(KeyCode.F9);
                Log.LogInfo("[RE] --- Enemies in room: " + enemies.Count + " ---");
                // The list is copied first because DeregisterEnemy changes the room's enemy list
                // while it is being iterated.
                foreach (var enemy in enemies.ToArray())
                {
                    if (enemy == null) continue;
                    var rend = enemy.GetComponentInChildren<Renderer>();
                    bool visible = rend != null && rend.enabled;
                    // An hp of -1 means no health component. Such an enemy also counts as
                    // vulnerable below.
                    float hp = enemy.healthHaver != null ? enemy.healthHaver.GetCurrentHealth() : -1f;
                    bool vulnerable = enemy.healthHaver == null || enemy.healthHaver.IsVulnerable;
                    Log.LogInfo("[RE] name='" + enemy.name + "' guid=" + enemy.EnemyGuid
                        + " hp=" + hp + " visible=" + visible + " vulnerable=" + vulnerable);
                    // Only F9 removes enemies, and only when hidden or invulnerable. Bosses are
                    // never removed this way.
                    if (remove && (!visible || !vulnerable)
                        && (enemy.healthHaver == null || !enemy.healthHaver.IsBoss))
                    {
                        Log.LogWarning("[RE] Force-removing " + enemy.name);
                        room.DeregisterEnemy(enemy, true);
                        UnityEngine.Object.Destroy(enemy.gameObject);
                    }
                }
            }
            catch (Exception e) { Log.LogError("[RE] Debug key exception: " + e); }
        }
    }

    // Marker for enemies created through AIActor.Spawn; the multiplier skips them.
    public class ExtraMarker : MonoBehaviour { }

    // Decides what counts as a normal, fair-game enemy and caches the result.
    // The game looks up enemies in many situations, so this keeps the per-lookup cost tiny.
    public static class EnemyFilter
    {
        // ---- hard, always-on blacklist (matched against the object name, case-insensitive) ----
        static readonly string[] BlacklistedNames = new string[] {
            "lordofthejammed", "lord_of_the_jammed", "jammedlord", "lord of the jammed", "jammed_lord",
            "dummy", "test", "lord_of_the_jammed",
            "gatling_gull_ally", "metal_cube_guy", "portable_turret", "dr_wolf", "knife_advanced",
            "gatlinggullally", "metalcubeguy", "portableturret", "drwolf", "knifeadvanced", "knife_advanced",
            "dr",
            "killithid",
            "grip_master", "gripmaster",
            "gatlinggullally", "gatlinggull_ally",
            "fakery",
            "BulletML_Mule_For_Dave", "BulletMLMuleForDave", "bulletmlmulefordave",
            "summon",
            "GatlingGull_Summon", "gatlinggull_summon"
        };
        // Exact GUIDs to exclude from the random pool.
        static readonly string[] BlacklistedGuids = new string[] { };

        // ---- per-prefab verdict cache ----
        static readonly Dictionary<string, string> verdicts = new Dictionary<string, string>();

        public static void ResetCache() { verdicts.Clear(); }

        // Returns null when the enemy is a normal, fair-game replacement candidate,
        // otherwise a short reason why it is excluded.
        public static string GetReason(string guid, AIActor a)
        {
            string cached;
            // A null GUID bypasses the cache both ways, so callers passing null (the multiplier
            // and the room cap) recompute the full check, reflection included, on every call.
            if (guid != null && verdicts.TryGetValue(guid, out cached)) return cached;
            string reason = Compute(guid, a);
            // Verdicts depend on IncludeBosses and ExtraBlacklist, so the cache is only valid
            // until ResetList is called on a change to either.
            if (guid != null) verdicts[guid] = reason;
            return reason;
        }

        static string Compute(string guid, AIActor a)
        {
            if (a == null) return "null prefab";
            HealthHaver hh = a.healthHaver;

            // Bosses: mini-bosses never, big bosses only when enabled in the config menu.
            if (hh != null && hh.IsSubboss) return "mini-boss";
            if (hh != null && hh.IsBoss && !RandomEnemiesPlugin.IncludeBosses.Value) return "boss";

            // Companions, NPCs and pacifists.
            if (a.GetComponentInChildren<CompanionController>(true) != null) return "companion";
            if (a.GetComponentInChildren<TalkDoerLite>(true) != null) return "npc";
            if (a.IsHarmlessEnemy) return "harmless";

            // Structural checks.
            if (a.behaviorSpeculator == null) return "no AI";
            // Abnormally high max health.
            if (hh != null && hh.GetMaxHealth() >= 10000f) return "dummy health";
            string friendlyBehavior = FriendlyBehavior(a.behaviorSpeculator);
            if (friendlyBehavior != null) return "friendly behavior: " + friendlyBehavior;

            // Name check last.
            if (IsBlacklisted(guid, a)) return "config blacklist";

            return null;
        }

        // Looks through the behaviour lists for player-shielding or companion behaviours.
        static string FriendlyBehavior(BehaviorSpeculator bs)
        {
            // Every public instance field that holds a collection is scanned, so new behaviour
            // lists are picked up without naming them. Strings are skipped because they enumerate
            // as characters.
            foreach (var field in typeof(BehaviorSpeculator).GetFields(
                         BindingFlags.Public | BindingFlags.Instance))
            {
                // Skip strings and anything that is not a list.
                if (field.FieldType == typeof(string)
                    || !typeof(System.Collections.IEnumerable).IsAssignableFrom(field.FieldType)) continue;
                var list = field.GetValue(bs) as System.Collections.IEnumerable;
                if (list == null) continue;
                foreach (var item in list)
                {
                    if (item == null) continue;
                    string type = item.GetType().Name;
                    // Matching is by type name: any behaviour whose type starts with
                    // "ShieldPlayer" or contains "Companion" excludes the actor.
                    if (type.StartsWith("ShieldPlayer") || type.Contains("Companion"))
                        return type;
                }
            }
            return null;
        }

        // Name check, kept last because it is a guess. See BlacklistedNames above
        static bool IsBlacklisted(string guid, AIActor a)
        {
            // GUID check against the fixed list.
            if (guid != null)
            {
                foreach (var bad in BlacklistedGuids)
                    if (guid.Equals(bad, StringComparison.OrdinalIgnoreCase)) return true;
            }

            // Name check against the object name.
            if (a != null)
            {
                string name = a.name;
                foreach (var bad in BlacklistedNames)
                    if (name.IndexOf(bad, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }

            // User blacklist from the config menu, same matching rules.
            string extra = RandomEnemiesPlugin.ExtraBlacklist.Value;
            if (string.IsNullOrEmpty(extra)) return false;
            foreach (var part in extra.Split(','))
            {
                string term = part.Trim();
                // Empty terms come from doubled or trailing commas and would match every name by
                // substring, so they are skipped.
                if (term.Length == 0) continue;
                // User terms match a GUID exactly (ignoring case) but match a name anywhere inside
                // it.
                if (guid != null && guid.Equals(term, StringComparison.OrdinalIgnoreCase)) return true;
                if (a != null && a.name.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        [HarmonyPatch]
        public static class HardBanPatch
        {
            static MethodBase TargetMethod()
            {
                return AccessTools.Method(typeof(AIActor), "Start");
            }

            static readonly string[] Banned = new[]
            {
        "lordofthejammed", "lord_of_the_jammed", "jammedlord", "lord of the jammed", "jammed_lord",
        "dummy","test", "lord_of_the_jammed", "gatling_gull_ally", "metal_cube_guy",
                    "portable_turret", "dr_wolf", "gatlinggullally",
                    "metalcubeguy", "portableturret", "drwolf",
                    "killithid", "grip_master", "gripmaster",
                    "fakery", "ally", "BulletML_Mule_For_Dave", "BulletMLMuleForDave", "bulletmlmulefordave"
    };

            static bool IsBanned(AIActor a)
            {
                // Check every place the name might live. The real prefab name is what
                // the scene shows; the actor name and GUID are fallbacks.
                var candidates = new List<string>();
                candidates.Add(a.name);
                // These getters run inside try blocks, so a throwing getter only drops that
                // candidate. A null result is skipped in the loop below.
                try { candidates.Add(a.GetActorName()); } catch { }
                try { candidates.Add(a.EnemyGuid); } catch { }

                foreach (var c in candidates)
                {
                    if (string.IsNullOrEmpty(c)) continue;
                    string n = c.ToLowerInvariant();
                    // This list includes "ally", so any actor whose name, actor name or GUID
                    // contains those letters is removed on Start.
                    foreach (var b in Banned)
                        if (n.Contains(b.ToLowerInvariant())) return true;
                }
                return false;
            }

            static void Postfix(AIActor __instance)
            {
                try
                {
                    if (__instance == null) return;
                    string name = __instance.name.ToLowerInvariant();
                    // Log every enemy that contains "lord" or "jam" so we can see
                    // the exact name the game gives it.
                    if (name.Contains("lord") || name.Contains("jam"))
                        RandomEnemiesPlugin.Log.LogInfo("[RE] Saw enemy: name='"
                            + __instance.name + "' guid=" + __instance.EnemyGuid);
                    if (!IsBanned(__instance)) return;

                    RandomEnemiesPlugin.Log.LogWarning("[RE] Removing banned enemy: " + __instance.name);
                    var room = __instance.ParentRoom;
                    // The enemy is deregistered before Destroy because destruction is deferred to
                    // the end of the frame. Until then the room would still count it as active.
                    if (room != null) room.DeregisterEnemy(__instance, true);
                    UnityEngine.Object.Destroy(__instance.gameObject);
                }
                catch (Exception e)
                {
                    RandomEnemiesPlugin.Log.LogError("[RE] HardBan exception: " + e);
                }
            }
        }
    }

    // Marks every enemy created through AIActor.Spawn so the multiplier leaves it alone.
    [HarmonyPatch]
    public static class NoMultiplyPatch
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            var found = new List<MethodBase>();
            foreach (var m in typeof(AIActor).GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance
                         | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (m.Name != "Spawn") continue;
                var ps = m.GetParameters();
                // Only Spawn overloads whose first parameter is an AIActor are patched, and every
                // one of them found this way is.
                if (ps.Length > 0 && ps[0].ParameterType == typeof(AIActor)) found.Add(m);
            }
            return found;
        }

        // Runs after every AIActor.Spawn overload, marking the instance as ours.
        static void Postfix(AIActor __result)
        {
            // Only successful spawns are marked, and the check keeps one marker per object when
            // spawns nest.
            if (__result != null && __result.GetComponent<ExtraMarker>() == null)
                __result.gameObject.AddComponent<ExtraMarker>();
        }
    }

    // Replaces the result of EnemyDatabase.GetOrLoadByGuid(string) with a random enemy.
    [HarmonyPatch(typeof(EnemyDatabase), "GetOrLoadByGuid", new Type[] { typeof(string) })]
    public static class GuidLookupPatch
    {
        static List<string> allGuids;
        static bool busy;
        static int count = 0;
        static int skipLogged = 0;

        // Forces the candidate pool and the filter cache to be rebuilt.
        public static void ResetList() { allGuids = null; EnemyFilter.ResetCache(); }

        // Logs only the first few skipped lookups with their reason to prove the patch
        // runs, then stays silent (per-room lookups would spam the log).
        static void LogSkip(string msg)
        {
            // The counter is never reset, so only the first 40 skip messages of the session are
            // logged, whatever their cause.
            if (skipLogged++ < 40)
                RandomEnemiesPlugin.Log.LogInfo("[RE] Skip: " + msg);
        }

        // True if one of the first few caller frames is friendly code (companions,
        // shops, NPCs): those spawn/look up enemies as a part of their behaviour
        // and must not get random replacements.
        static bool FromFriendlyCode()
        {
            var frames = new StackTrace(false).GetFrames();
            if (frames == null) return false;
            // Only the 12 innermost frames are checked, which include this method and the patch
            // plumbing, so a friendly caller further out is not detected.
            int last = Math.Min(frames.Length, 12);
            for (int i = 0; i < last; i++)
            {
                var m = frames[i].GetMethod();
                if (m == null || m.DeclaringType == null) continue;
                string type = m.DeclaringType.Name;
                if (type.Contains("Companion") || type.Contains("TalkDoer") || type.Contains("Shop"))
                {
                    LogSkip("lookup from friendly code: " + type + "." + m.Name);
                    return true;
                }
            }
            return false;
        }

        static void BuildPool()
        {
            // The list is created before the database check, so if the database is missing the
            // pool stays empty, not null, and is not rebuilt until ResetList runs.
            allGuids = new List<string>();
            bool includeBosses = RandomEnemiesPlugin.IncludeBosses.Value;
            bool dump = RandomEnemiesPlugin.DumpPool.Value;
            var allowed = new List<string>();
            if (EnemyDatabase.Instance == null)
            {
                RandomEnemiesPlugin.Log.LogError("[RE] EnemyDatabase.Instance is NULL");
                return;
            }
            foreach (var e in EnemyDatabase.Instance.Entries)
            {
                if (e == null || string.IsNullOrEmpty(e.myGuid)) continue;
                // Boss-tab entries are dropped here only when bosses are off. Entries that stay
                // are still checked by the filter at pick time.
                if (!includeBosses && e.isInBossTab) continue;

                // Loads the prefab to inspect it. Only happens once per enemy type
                // at pool build time, not per lookup.
                if (dump)
                {
                    AIActor probe = EnemyDatabase.GetOrLoadByGuid(e.myGuid);
                    string reason = EnemyFilter.GetReason(e.myGuid, probe);
                    if (reason != null)
                        RandomEnemiesPlugin.Log.LogInfo("[RE] Excluded: "
                            + (probe != null ? probe.name : "null") + " (" + e.myGuid + ") -> " + reason);
                    else
                        allowed.Add(probe.name);
                }

                allGuids.Add(e.myGuid);
            }
            RandomEnemiesPlugin.Log.LogInfo("[RE] Candidate guids: " + allGuids.Count);
            if (dump)
                RandomEnemiesPlugin.Log.LogInfo("[RE] Allowed (" + allowed.Count + "): "
                    + string.Join(", ", allowed.ToArray()));
        }

        // Returns a valid random prefab and the GUID it was loaded from,
        // or null when nothing passed the filter.
        public static AIActor PickRandomPrefab(out string pickedGuid)
        {
            pickedGuid = null;
            if (allGuids == null) BuildPool();
            if (allGuids == null || allGuids.Count == 0) return null;
            // The pool is not pre-filtered, so a pick can land on an excluded GUID. After 30
            // rejected tries this gives up with null, even if valid enemies exist.
            for (int attempt = 0; attempt < 30; attempt++)
            {
                // The upper bound of the int overload is exclusive, so the index always stays
                // inside the list.
                string guid = allGuids[UnityEngine.Random.Range(0, allGuids.Count)];
                AIActor random = EnemyDatabase.GetOrLoadByGuid(guid);
                if (random == null) continue;
                if (EnemyFilter.GetReason(guid, random) != null) continue;
                pickedGuid = guid;
                return random;
            }
            return null;
        }

        // Picks with the busy flag set, so the lookups made while picking
        // are not swapped themselves.
        public static AIActor PickRandomPrefabSafe()
        {
            // The previous value is restored rather than cleared, so calling this from inside a
            // guarded section leaves that section still guarded when it returns.
            bool wasBusy = busy;
            busy = true;
            try { return PickRandomPrefab(out _); }
            finally { busy = wasBusy; }
        }

        // The busy flag stops recursion: PickRandomPrefab and BuildPool call GetOrLoadByGuid
        // themselves, which lands back in this postfix, so without it every replacement lookup
        // would be replaced again.
        static void Postfix(string guid, ref AIActor __result)
        {
            if (busy) return;
            busy = true;
            try
            {
                // Check the original enemy first: excluded enemies keep their original.
                string reason = EnemyFilter.GetReason(guid, __result);
                if (reason != null)
                {
                    LogSkip((__result != null ? __result.name : "null") + " -> source excluded: " + reason);
                    return;
                }
                // Lookups from companions, shops and NPCs are left alone.
                if (FromFriendlyCode()) return;
                AIActor random = PickRandomPrefab(out _);
                if (random == null)
                {
                    LogSkip("no valid replacement found");
                    return;
                }
                count++;
                if (RandomEnemiesPlugin.DebugLogging.Value)
                    RandomEnemiesPlugin.Log.LogInfo("[RE] Lookup #" + count + ": "
                        + (__result != null ? __result.name : "null") + " -> " + random.name);
                __result = random;
            }
            catch (Exception e) { RandomEnemiesPlugin.Log.LogError("[RE] GuidLookup exception: " + e); }
            finally { busy = false; }
        }
    }

    // Spawns extra random enemies alongside every naturally spawned one, depending on
    // the current floor.
    public static class MultiplierPatch
    {
        // Room-wide safety cap: above this the game is considered broken
        // and every non-protected enemy in the room is killed.
        const int MaxEnemiesInRoom = 200;
        static bool spawning;
        static int logged;

        static int GetMultiplier()
        {
            try
            {
                var tileset = GameManager.Instance.Dungeon.tileIndices.tilesetId;
                switch (tileset.ToString())
                {
                    case "CASTLEGEON": return RandomEnemiesPlugin.MultKeep.Value;// Keep of the Lead Lord
                    case "GUNGEON": return RandomEnemiesPlugin.MultProper.Value; // Gungeon Proper
                    case "MINEGEON": return RandomEnemiesPlugin.MultMines.Value;  // Black Powder Mine
                    case "CATACOMBGEON": return RandomEnemiesPlugin.MultHollow.Value; // The Hollow
                    case "FORGEGEON": return RandomEnemiesPlugin.MultForge.Value; // The Forge
                    case "HELLGEON": return RandomEnemiesPlugin.MultHell.Value; // Bullet Hell
                }
                // One counter is shared by both messages, so together they log at most three times
                // per session. Unknown floors fall through to a multiplier of 1.
                if (logged++ < 3)
                    RandomEnemiesPlugin.Log.LogInfo("[RE] Floor '" + tileset.ToString()
                        + "' has no multiplier (x1)");
            }
            catch (Exception e)
            {
                if (logged++ < 3)
                    RandomEnemiesPlugin.Log.LogWarning("[RE] Could not detect floor: " + e.Message);
            }
            return 1;
        }

        // Kills all eligible enemies in the room when the cap is exceeded.
        // Skips enemies the filter excludes.
        static bool PurgeIfTooMany(RoomHandler room)
        {
            var enemies = room.GetActiveEnemies(RoomHandler.ActiveEnemyType.All);
            if (enemies == null) return false;
            var victims = new List<AIActor>();
            foreach (var en in enemies)
            {
                if (en == null || en.healthHaver == null) continue;
                if (EnemyFilter.GetReason(null, en) != null) continue;
                victims.Add(en);
            }
            // Only enemies that pass the filter are counted and killed, so bosses, mini-bosses and
            // companions neither trigger the cap nor die to it. For example, 201 eligible enemies
            // trigger it and 200 do not.
            if (victims.Count <= MaxEnemiesInRoom) return false;
            RandomEnemiesPlugin.Log.LogWarning("[RE] Room has " + victims.Count
                + " enemies (limit " + MaxEnemiesInRoom + ") - killing them all");
            foreach (var v in victims)
            {
                try
                {
                    // Unstoppable damage is used so the kill goes through even when normal damage
                    // would not.
                    v.healthHaver.ApplyDamage(100000f, Vector2.zero, "RandomEnemies",
                        CoreDamageTypes.None, DamageCategory.Unstoppable, true);
                }
                catch (Exception e)
                {
                    RandomEnemiesPlugin.Log.LogError("[RE] Failed to kill "
                        + v.name + ": " + e.Message);
                }
            }
            return true;
        }

        public static void Postfix(AIActor __instance)
        {
            // Extras are spawned through AIActor.Spawn and carry ExtraMarker, so their own Start
            // does not multiply again. The spawning flag also blocks re-entry while the loop below
            // is running.
            if (spawning || __instance == null) return;
            if (!RandomEnemiesPlugin.EnableMultiplier.Value) return;
            if (__instance.GetComponent<ExtraMarker>() != null) return;
            spawning = true;
            try
            {
                // Excluded enemies get no extras.
                if (EnemyFilter.GetReason(null, __instance) != null) return;
                var room = __instance.ParentRoom;
                if (room == null) return;
                // A room already over the cap is purged and gets no extras.
                if (PurgeIfTooMany(room)) return;
                // The config value is the total per enemy, so Hollow's default 4 gives 3 extras. A
                // value of 1, 0 or less gives none.
                int extra = GetMultiplier() - 1;
                if (extra <= 0) return;
                Vector2 pos = __instance.transform.position;
                int extras = 0;
                // Each extra is a random prefab spawned near the source enemy.
                for (int i = 0; i < extra; i++)
                {
                    // Guarded pick, so the lookups inside are not swapped again.
                    AIActor prefab = GuidLookupPatch.PickRandomPrefabSafe();
                    // A null pick means 30 tries failed, so later tries for the same source are
                    // skipped as well.
                    if (prefab == null) break;
                    // Extras land at a random point within 2 units of the source enemy.
                    Vector2 spawn = pos + UnityEngine.Random.insideUnitCircle * 2f;
                    AIActor spawned = AIActor.Spawn(prefab, spawn, room, true);
                    if (spawned != null) extras++;
                }
                if (RandomEnemiesPlugin.DebugLogging.Value && extras > 0)
                    RandomEnemiesPlugin.Log.LogInfo("[RE] Multiplier: " + __instance.name
                        + " got " + extras + " extra enem" + (extras == 1 ? "y" : "ies"));
                // The extras might push the room over the cap on their own
                PurgeIfTooMany(room);
            }
            catch (Exception e)
            {
                RandomEnemiesPlugin.Log.LogError("[RE] Multiplier exception: " + e);
            }
            finally { spawning = false; }
        }
    }
}
