/*
 * Tests the RandomEnemies plugin inside a simulated game host. They cover enemy GUID look-ups that
 * may come back as another eligible enemy, the filter that says why an enemy is not eligible,
 * extra enemies added around a started enemy according to the floor, removal of enemies holding
 * banned terms, two debug keys, and a one-time pool dump. Every test class derives from HostTest,
 * whose constructor rebuilds the scene, the captured log, the plugin's patches and its static
 * counters. Results are checked by counting log lines with Logged and by reading the room's active
 * enemies after Engine.RunFrame steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using Dungeonator;
using RandomEnemies;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test is a new game: an empty scene, the plugin loaded by the mod loader, and a new run.
public abstract class HostTest
{
    /// <summary>
    /// The room of the new run; FillRoom and AIActor.Spawn place enemies in it and Active reads
    /// them back.
    /// </summary>
    protected readonly RoomHandler room;

    protected HostTest()
    {
        // The scene and log are emptied before the plugin loads, so the 'Patched:' and 'Awake
        // finished' lines counted in StartTests come from this test's load alone.
        Engine.Clear();
        ManualLogSource.Lines.Clear();
        // The game loads the plugin once a process, so the previous test's patches are taken off first.
        new HarmonyLib.Harmony("tests").UnpatchAll("you.etg.randomenemies");
        GameHost.LoadPlugin<RandomEnemiesPlugin>();
        room = GameHost.NewRun(TilesetId.GUNGEON);
        // The plugin's caches and log counters live as long as the game, so a new game starts them anew.
        GuidLookupPatch.ResetList();
        // Reflection writes zero into private static counters the patches keep; without this,
        // messages already logged by an earlier test could be missing, and results would depend on
        // test order.
        typeof(GuidLookupPatch).GetField("skipLogged", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0);
        typeof(MultiplierPatch).GetField("logged", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0);
    }

    /// <summary>
    /// Re-read on each access, so it shows the room after the latest frame.
    /// </summary>
    protected List<AIActor> Active { get { return room.GetActiveEnemies(RoomHandler.ActiveEnemyType.All); } }

    /// <summary>
    /// Matches the text anywhere in a line, so a longer line holding it counts too.
    /// </summary>
    protected static int Logged(string text) { return ManualLogSource.Lines.Count(l => l.Contains(text)); }

    /// <summary>
    /// The enemy is named giant and has 500 health; isInBossTab goes unchanged to AddEnemy.
    /// </summary>
    protected static AIActor Boss(string guid, bool isInBossTab = false)
    {
        var boss = GameHost.AddEnemy(guid, "giant", 500f, isInBossTab);
        boss.healthHaver.IsBoss = true;
        return boss;
    }

    // The GUIDs that a number of look-ups of the GUID give back.
    protected static HashSet<string> Lookups(string guid, int times = 40)
    {
        var seen = new HashSet<string>();
        // The swap is random, so many calls are needed to see every target; if two targets were
        // each picked half the time, one would be missing after 40 calls with odds of 2 in 2^40.
        for (int i = 0; i < times; i++) seen.Add(EnemyDatabase.GetOrLoadByGuid(guid).EnemyGuid);
        return seen;
    }
}

public class StartTests : HostTest
{
    [Fact]
    public void AwakeBindsTheSettingsWithTheirDefaultsAndPatchesTheGame()
    {
        Assert.False(RandomEnemiesPlugin.IncludeBosses.Value);
        Assert.Equal("", RandomEnemiesPlugin.ExtraBlacklist.Value);
        Assert.True(RandomEnemiesPlugin.EnableMultiplier.Value);
        var multipliers = new[] { RandomEnemiesPlugin.MultKeep, RandomEnemiesPlugin.MultProper, RandomEnemiesPlugin.MultMines,
            RandomEnemiesPlugin.MultHollow, RandomEnemiesPlugin.MultForge, RandomEnemiesPlugin.MultHell };
        // Order is Keep, Proper, Mines, Hollow, Forge, Hell; the value is the total count
        // including the source, so Mines at 3 means one enemy plus 2 extras.
        Assert.Equal(new[] { 1, 2, 3, 4, 5, 10 }, multipliers.Select(m => m.Value));
        Assert.True(RandomEnemiesPlugin.DebugLogging.Value);
        Assert.False(RandomEnemiesPlugin.DumpPool.Value);
        // Each patched method must be logged exactly once for this load.
        foreach (var method in new[] { "AIActor.Start", "AIActor.Spawn", "EnemyDatabase.GetOrLoadByGuid" })
            Assert.Equal(1, Logged("Patched: " + method));
        Assert.Equal(1, Logged("Awake finished"));
    }
}

public class SwapTests : HostTest
{
    // A shop's own look-ups, kept out of inlining so that its frame stays on the stack.
    static class ShopCounter
    {
        /// <summary>
        /// NoInlining keeps Stock as its own frame on the stack; if it were folded into its caller,
        /// the look-up would no longer come from the shop and could be swapped.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AIActor Stock(string guid) { return EnemyDatabase.GetOrLoadByGuid(guid); }
    }

    [Fact]
    public void LookupOfAFairEnemyGivesARandomFairEnemy()
    {
        GameHost.AddEnemy("a", "grunt");
        Boss("b");
        GameHost.AddEnemy("c", "archer");
        // Boss b is not eligible, so look-ups of a return only a and c.
        Assert.Equal(new[] { "a", "c" }, Lookups("a").OrderBy(g => g));
        Assert.Contains(ManualLogSource.Lines, l => l.Contains("Lookup #") && l.Contains(": grunt -> "));

        // Turning DebugLogging off silences the Lookup line for the next look-up.
        RandomEnemiesPlugin.DebugLogging.Value = false;
        ManualLogSource.Lines.Clear();
        EnemyDatabase.GetOrLoadByGuid("a");
        Assert.Equal(0, Logged("Lookup #"));
    }

    [Fact]
    public void ExcludedSourcesAndFriendlyCallersKeepTheOriginal()
    {
        GameHost.AddEnemy("a", "grunt");
        GameHost.AddEnemy("c", "archer");
        Boss("b");
        // A boss source is never swapped. The skip line appears 40 times although 50 look-ups ran,
        // so it stops after 40; this is why the base constructor resets its counter.
        Assert.Equal(new[] { "b" }, Lookups("b", 50));
        Assert.Equal(40, Logged("Skip: giant -> source excluded: boss"));

        // Although a is eligible, look-ups made through ShopCounter.Stock keep a and write no
        // Lookup line.
        for (int i = 0; i < 20; i++) Assert.Equal("a", ShopCounter.Stock("a").EnemyGuid);
        Assert.Equal(0, Logged("Lookup #"));
    }
}

public class FilterTests : HostTest
{
    /// <summary>
    /// GetReason returns null for an eligible enemy and a short reason otherwise; the GUID argument
    /// is null here, so only the actor decides.
    /// </summary>
    static string Reason(AIActor actor) { return EnemyFilter.GetReason(null, actor); }

    static string Reason(string name, Action<AIActor> change)
    {
        // A fresh GUID per call keeps the enemy of one assertion apart from the next.
        var actor = GameHost.AddEnemy(Guid.NewGuid().ToString(), name);
        change(actor);
        return Reason(actor);
    }

    /// <summary>
    /// Empty classes are enough, since only the type name is checked and then shown in the reason.
    /// </summary>
    class ShieldPlayerBehavior { }
    class FollowCompanionBehavior { }

    [Fact]
    public void BossesCompanionsNpcsAndHarmlessEnemiesAreNotFairGame()
    {
        Assert.Null(Reason("grunt", a => { }));
        Assert.Equal("boss", Reason(Boss("b")));
        Assert.Equal("mini-boss", Reason("guard", a => a.healthHaver.IsSubboss = true));
        Assert.Equal("companion", Reason("hound", a => a.gameObject.AddComponent<CompanionController>()));
        Assert.Equal("npc", Reason("keeper", a => a.gameObject.AddComponent<TalkDoerLite>()));
        Assert.Equal("harmless", Reason("moth", a => a.IsHarmlessEnemy = true));

        // IncludeBosses admits bosses but still not mini-bosses.
        RandomEnemiesPlugin.IncludeBosses.Value = true;
        Assert.Null(Reason(Boss("b2")));
        Assert.Equal("mini-boss", Reason("guard", a => a.healthHaver.IsSubboss = true));
    }

    [Fact]
    public void EnemiesWithoutAiWithDummyHealthOrFriendlyBehavioursAreNotFairGame()
    {
        // A bare AIActor on a new object has none of the parts the filter needs, so it gets 'no
        // AI'.
        Assert.Equal("no AI", Reason(new GameObject("shell").AddComponent<AIActor>()));
        // 10000 max health counts as dummy health while 9999 passes, so the cutoff lies at 10000.
        Assert.Equal("dummy health", Reason("golem", a => a.healthHaver.MaxHealth = 10000f));
        Assert.Null(Reason("golem", a => a.healthHaver.MaxHealth = 9999f));
        Assert.Equal("friendly behavior: ShieldPlayerBehavior",
            Reason("guard", a => a.behaviorSpeculator.MovementBehaviors.Add(new ShieldPlayerBehavior())));
        Assert.Equal("friendly behavior: FollowCompanionBehavior",
            Reason("guard", a => a.behaviorSpeculator.AttackBehaviors.Add(new FollowCompanionBehavior())));
    }

    [Fact]
    public void BuiltInNamesAndTheExtraBlacklistExclude()
    {
        // Summoned_Imp is excluded while the extra blacklist is still empty.
        Assert.Equal("config blacklist", Reason("Summoned_Imp", a => { }));
        // Entries are split on commas, trimmed and stripped of empties, and case is ignored: ARCH
        // matches inside marcher. A GUID entry must match the whole GUID, so guid-7 is excluded
        // but guid-77 is not.
        RandomEnemiesPlugin.ExtraBlacklist.Value = " ,, ARCH , Guid-7,";
        Assert.Equal("config blacklist", Reason("marcher", a => { }));
        Assert.Null(Reason("grunt", a => { }));
        Assert.Equal("config blacklist", EnemyFilter.GetReason("guid-7", GameHost.AddEnemy("guid-7", "grunt")));
        Assert.Null(EnemyFilter.GetReason("guid-77", GameHost.AddEnemy("guid-77", "grunt")));
    }

    [Fact]
    public void ChangingTheSettingsWhileTheGameRunsHoldsAtTheNextLookup()
    {
        GameHost.AddEnemy("a", "grunt");
        GameHost.AddEnemy("c", "archer");
        Boss("b", true);
        // Settings are read at each look-up, so changes hold at once without a new game.
        RandomEnemiesPlugin.ExtraBlacklist.Value = "archer";
        Assert.Equal(new[] { "a" }, Lookups("a"));

        RandomEnemiesPlugin.ExtraBlacklist.Value = "";
        Assert.Equal(new[] { "a", "c" }, Lookups("a").OrderBy(g => g));
        RandomEnemiesPlugin.IncludeBosses.Value = true;
        // 80 calls because with three targets a miss is likelier than with two.
        Assert.Equal(new[] { "a", "b", "c" }, Lookups("a", 80).OrderBy(g => g));
    }
}

public class MultiplierTests : HostTest
{
    /// <summary>
    /// Two frames let Start run and any extras appear; every enemy is then deregistered so the next
    /// call starts from an empty room.
    /// </summary>
    int EnemiesAfterStart(string guid)
    {
        GameHost.FillRoom(room, guid);
        Engine.RunFrame();
        Engine.RunFrame();
        int count = Active.Count;
        foreach (var enemy in Active) room.DeregisterEnemy(enemy, true);
        return count;
    }

    [Fact]
    public void ANaturalEnemyBringsTheFloorsExtrasNearItAndExtrasDoNotMultiply()
    {
        // MINEGEON uses the Mines multiplier of 3: the source plus 2 extras.
        GameManager.Instance.Dungeon.tileIndices.tilesetId = TilesetId.MINEGEON;
        GameHost.AddEnemy("a", "grunt");
        var source = GameHost.FillRoom(room, "a")[0];
        Engine.RunFrame();
        Assert.Equal(3, Active.Count);
        var extras = Active.Where(e => e != source).ToList();
        Assert.All(extras, e => Assert.NotNull(e.GetComponent<ExtraMarker>()));
        // Extras carry ExtraMarker and lie within 2 units of the origin on each axis.
        Assert.All(extras, e => Assert.True(Math.Abs(e.transform.position.x) <= 2f && Math.Abs(e.transform.position.y) <= 2f));
        Assert.Equal(1, Logged("Multiplier: grunt(Clone) got 2 extra enemies"));

        // A further frame leaves 3, because marked extras bring no extras of their own.
        Engine.RunFrame();
        Assert.Equal(3, Active.Count);
    }

    [Fact]
    public void NoExtrasWhenDisabledOnAFloorWithoutASettingAtOneOrForAnExcludedSource()
    {
        GameHost.AddEnemy("a", "grunt");
        Boss("b");
        // The default GUNGEON floor gives 2, while boss b, an excluded source, stays alone.
        Assert.Equal(2, EnemiesAfterStart("a"));
        Assert.Equal(1, EnemiesAfterStart("b"));

        // CASTLEGEON (Keep, 1) gives no extras; OTHERGEON has no setting, falls back to x1 and
        // logs that.
        GameManager.Instance.Dungeon.tileIndices.tilesetId = TilesetId.CASTLEGEON;
        Assert.Equal(1, EnemiesAfterStart("a"));
        GameManager.Instance.Dungeon.tileIndices.tilesetId = TilesetId.OTHERGEON;
        Assert.Equal(1, EnemiesAfterStart("a"));
        Assert.Equal(1, Logged("Floor 'OTHERGEON' has no multiplier (x1)"));

        // HELLGEON would give 10, but the disabled multiplier leaves 1.
        GameManager.Instance.Dungeon.tileIndices.tilesetId = TilesetId.HELLGEON;
        RandomEnemiesPlugin.EnableMultiplier.Value = false;
        Assert.Equal(1, EnemiesAfterStart("a"));
    }

    [Fact]
    public void MoreThanTwoHundredEligibleEnemiesAreAllKilled()
    {
        GameManager.Instance.Dungeon.tileIndices.tilesetId = TilesetId.CASTLEGEON;
        GameHost.AddEnemy("a", "grunt");
        Boss("b");
        // 201 enemies on a x1 floor add no extras.
        GameHost.FillRoom(room, Enumerable.Repeat("a", 200).Append("b").ToArray());
        Engine.RunFrame();
        Assert.Equal(201, Active.Count);

        // One more eligible enemy takes the count of eligible enemies past 200, and every one of
        // them is removed, this one too even though it is invulnerable; only the boss is left.
        var last = GameHost.FillRoom(room, "a")[0];
        last.healthHaver.IsVulnerable = false;
        Engine.RunFrame();
        Assert.Equal(new[] { "b" }, Active.Select(e => e.EnemyGuid));
    }
}

public class HardBanTests : HostTest
{
    [Fact]
    public void AnEnemyHoldingABannedTermIsRemovedWhenItStarts()
    {
        // The banned term is matched in the object name here, in ActorName for the next enemy and
        // in the GUID for the one after; all three are gone after one frame.
        var byName = AIActor.Spawn(GameHost.AddEnemy("a", "Target_Dummy"), Vector2.zero, room, true);
        var byActorName = AIActor.Spawn(GameHost.AddEnemy("b", "bot"), Vector2.zero, room, true);
        // ActorName is set after Spawn but before the frame, so the check at Start sees it.
        byActorName.ActorName = "Rally Bot";
        var byGuid = AIActor.Spawn(GameHost.AddEnemy("test-3", "bot"), Vector2.zero, room, true);
        var warlord = AIActor.Spawn(GameHost.AddEnemy("d", "warlord"), Vector2.zero, room, true);
        Engine.RunFrame();
        Assert.Equal(new[] { warlord }, Active);
        Assert.All(new[] { byName, byActorName, byGuid }, e => Assert.False(Engine.InScene(e.gameObject)));
        Assert.Equal(1, Logged("Saw enemy: name='warlord(Clone)' guid=d"));
    }
}

public class DebugKeyTests : HostTest
{
    [Fact]
    public void F8ListsTheRoomAndF9RemovesHiddenOrInvulnerableEnemiesButNoBoss()
    {
        var grunt = GameHost.AddEnemy("a", "grunt");
        var enemies = new[] { grunt, grunt, grunt, Boss("b") }
            .Select(p => AIActor.Spawn(p, Vector2.zero, room, true)).ToArray();
        Engine.RunFrame();
        // Grunt 0 is hidden, grunt 1 is invulnerable and the boss is hidden.
        enemies[0].GetComponent<Renderer>().enabled = false;
        enemies[1].healthHaver.IsVulnerable = false;
        enemies[3].GetComponent<Renderer>().enabled = false;

        // F8 logs a header with the count and one line per enemy, and removes nothing.
        Engine.RunFrame(KeyCode.F8);
        Assert.Equal(1, Logged("--- Enemies in room: 4 ---"));
        // Only grunt 0 fits this line: hidden but vulnerable, at its default 20 health.
        Assert.Equal(1, Logged("name='grunt(Clone)' guid=a hp=20 visible=False vulnerable=True"));
        Assert.Equal(1, Logged("name='giant(Clone)' guid=b hp=500 visible=False vulnerable=True"));
        Assert.Equal(4, Active.Count);

        // F9 removes hidden grunt 0 and invulnerable grunt 1, and keeps visible grunt 2 and the
        // hidden boss.
        Engine.RunFrame(KeyCode.F9);
        Assert.Equal(new[] { enemies[2], enemies[3] }, Active);
        Assert.False(Engine.InScene(enemies[0].gameObject));

        // Without a current room F8 logs that instead of a list.
        GameManager.Instance.PrimaryPlayer.CurrentRoom = null;
        Engine.RunFrame(KeyCode.F8);
        Assert.Equal(1, Logged("No current room"));
    }
}

public class PoolDumpTests : HostTest
{
    [Fact]
    public void TheFirstPoolBuildLogsTheExcludedAndTheAllowed()
    {
        RandomEnemiesPlugin.DumpPool.Value = true;
        GameHost.AddEnemy("a", "grunt");
        Boss("b");
        // Two look-ups but a single dump: the pool is logged only when first built.
        EnemyDatabase.GetOrLoadByGuid("a");
        EnemyDatabase.GetOrLoadByGuid("a");
        Assert.Equal(1, Logged("Excluded: giant (b) -> boss"));
        Assert.Equal(1, Logged("Allowed (1): grunt"));
    }
}
