// Plays one room the way the mod loader and the game would, with the stand-ins of stubs/, and prints
// the plugin's log to the console.
using RandomEnemies;
using UnityEngine;

GameHost.LoadPlugin<RandomEnemiesPlugin>();

// The Black Powder Mine brings three enemies per enemy.
var room = GameHost.NewRun(TilesetId.MINEGEON);
GameHost.AddEnemy("e1", "grunt");
GameHost.AddEnemy("e2", "archer");
GameHost.AddEnemy("e3", "brute", 40f);
GameHost.AddEnemy("b1", "giant_boss", 500f, true).healthHaver.IsBoss = true;
GameHost.AddEnemy("m1", "mini_boss", 200f).healthHaver.IsSubboss = true;
GameHost.AddEnemy("c1", "pet_hound").gameObject.AddComponent<CompanionController>();
GameHost.AddEnemy("n1", "shopkeeper").gameObject.AddComponent<TalkDoerLite>();
GameHost.AddEnemy("h1", "butterfly").IsHarmlessEnemy = true;
GameHost.AddEnemy("t1", "target_dummy");

GameHost.FillRoom(room, "e1", "e2", "e3", "b1", "m1", "c1", "n1", "h1", "t1");
// The natural enemies start, then the extras that they brought.
Engine.RunFrame();
Engine.RunFrame();
Engine.RunFrame(KeyCode.F8);

// The game hides an enemy by turning its renderer off; F9 removes it.
room.GetActiveEnemies(Dungeonator.RoomHandler.ActiveEnemyType.All)[0].GetComponent<Renderer>().enabled = false;
Engine.RunFrame(KeyCode.F9);
