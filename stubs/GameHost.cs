// Stand-in for the host's side, shared by the example and the tests: what the mod loader and the game
// do around the plugin. It loads the plugin, fills the enemy database, sets up a floor with a room and
// the player in it, and fills the room by GUID. Engine.RunFrame plays the frames.
using System.Collections.Generic;
using BepInEx;
using Dungeonator;
using UnityEngine;

public static class GameHost
{
    // The mod loader puts the plugin on a new game object, and its Awake runs.
    public static T LoadPlugin<T>() where T : BaseUnityPlugin, new()
    {
        return new GameObject(typeof(T).Name).AddComponent<T>();
    }

    // A new run on the floor: an empty enemy database, one room and the player in it.
    public static RoomHandler NewRun(TilesetId floor)
    {
        EnemyDatabase.Instance = new EnemyDatabase();
        var room = new RoomHandler();
        GameManager.Instance = new GameManager
        {
            Dungeon = new Dungeon(),
            PrimaryPlayer = new PlayerController { CurrentRoom = room }
        };
        GameManager.Instance.Dungeon.tileIndices.tilesetId = floor;
        return room;
    }

    // An enemy prefab with health, AI and a renderer, listed in the database under its GUID.
    public static AIActor AddEnemy(string guid, string name, float maxHealth = 20f, bool isInBossTab = false)
    {
        var enemy = new GameObject(name, false).AddComponent<AIActor>();
        enemy.EnemyGuid = guid;
        enemy.ActorName = name;
        enemy.gameObject.AddComponent<HealthHaver>().MaxHealth = maxHealth;
        enemy.gameObject.AddComponent<BehaviorSpeculator>();
        enemy.gameObject.AddComponent<Renderer>();
        EnemyDatabase.Instance.Entries.Add(
            new EnemyDatabaseEntry { myGuid = guid, isInBossTab = isInBossTab, prefab = enemy });
        return enemy;
    }

    // Fills the room as the game does: each natural enemy is looked up by its GUID, made from the
    // prefab that comes back and registered in the room. It starts in the next frame.
    public static List<AIActor> FillRoom(RoomHandler room, params string[] guids)
    {
        var made = new List<AIActor>();
        foreach (var guid in guids)
        {
            AIActor prefab = EnemyDatabase.GetOrLoadByGuid(guid);
            if (prefab == null) continue;
            AIActor enemy = Object.Instantiate(prefab);
            room.RegisterEnemy(enemy);
            made.Add(enemy);
        }
        return made;
    }
}
