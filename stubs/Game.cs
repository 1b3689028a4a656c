// Stand-in for the game, which can't be had here: only the members that the plugin calls, doing the
// work that the plugin relies on. The methods that the plugin patches are kept out of inlining so
// that the patches always run.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Dungeonator;
using UnityEngine;

public class AIActor : MonoBehaviour
{
    public string EnemyGuid;
    public string ActorName;
    public bool IsHarmlessEnemy;
    public RoomHandler ParentRoom;

    public HealthHaver healthHaver { get { return GetComponent<HealthHaver>(); } }
    public BehaviorSpeculator behaviorSpeculator { get { return GetComponent<BehaviorSpeculator>(); } }

    public string GetActorName() { return ActorName; }

    // The game's own start-up of an enemy is not part of this stand-in; the engine calls this once.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() { }

    // Makes a new enemy from the prefab at the position and registers it in the room. There are no
    // walls here, so correctForWalls changes nothing.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static AIActor Spawn(AIActor prefab, Vector2 position, RoomHandler room, bool correctForWalls)
    {
        AIActor actor = Instantiate(prefab);
        actor.transform.position = position;
        room.RegisterEnemy(actor);
        return actor;
    }
}

public enum CoreDamageTypes { None }

public enum DamageCategory { Normal, Unstoppable }

public class HealthHaver : MonoBehaviour
{
    public bool IsBoss, IsSubboss, IsVulnerable = true;
    public float MaxHealth = 10f;
    float damageTaken;

    public bool IsDead { get { return damageTaken >= MaxHealth; } }

    public float GetMaxHealth() { return MaxHealth; }
    public float GetCurrentHealth() { return MaxHealth - damageTaken; }

    // Only unstoppable damage goes through while the enemy is not vulnerable. Health stops at zero,
    // where the enemy is dead.
    public void ApplyDamage(float damage, Vector2 direction, string sourceName, CoreDamageTypes damageTypes,
        DamageCategory damageCategory, bool ignoreInvulnerabilityFrames)
    {
        if (!IsVulnerable && damageCategory != DamageCategory.Unstoppable) return;
        damageTaken = Math.Min(MaxHealth, damageTaken + damage);
    }
}

public class BehaviorSpeculator : MonoBehaviour
{
    public List<object> MovementBehaviors = new List<object>();
    public List<object> AttackBehaviors = new List<object>();
}

public class CompanionController : MonoBehaviour { }

public class TalkDoerLite : MonoBehaviour { }

public class EnemyDatabaseEntry
{
    public string myGuid;
    public bool isInBossTab;
    public AIActor prefab;
}

public class EnemyDatabase
{
    public static EnemyDatabase Instance;
    public List<EnemyDatabaseEntry> Entries = new List<EnemyDatabaseEntry>();

    // The prefab listed under the GUID, or null for an unknown one.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static AIActor GetOrLoadByGuid(string guid)
    {
        if (Instance == null) return null;
        var entry = Instance.Entries.FirstOrDefault(e => e.myGuid == guid);
        return entry != null ? entry.prefab : null;
    }
}

public enum TilesetId { CASTLEGEON, GUNGEON, MINEGEON, CATACOMBGEON, FORGEGEON, HELLGEON, OTHERGEON }

public class TileIndices
{
    public TilesetId tilesetId;
}

public class Dungeon
{
    public TileIndices tileIndices = new TileIndices();
}

public class PlayerController
{
    public RoomHandler CurrentRoom;
}

public class GameManager
{
    public static GameManager Instance;
    public PlayerController PrimaryPlayer;
    public Dungeon Dungeon;
}

namespace Dungeonator
{
    public class RoomHandler
    {
        public enum ActiveEnemyType { All }

        readonly List<AIActor> enemies = new List<AIActor>();

        public void RegisterEnemy(AIActor enemy)
        {
            enemies.Add(enemy);
            enemy.ParentRoom = this;
        }

        public void DeregisterEnemy(AIActor enemy, bool suppressClearChecks) { enemies.Remove(enemy); }

        // The registered enemies that are still alive.
        public List<AIActor> GetActiveEnemies(ActiveEnemyType type)
        {
            return enemies.Where(e => e.healthHaver == null || !e.healthHaver.IsDead).ToList();
        }
    }
}
