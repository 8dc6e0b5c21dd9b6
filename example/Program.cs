// The host's part, as BepInEx and the game do it.
using System.Reflection;
using Plugin = PebblesBodyDisposalFix.PebblesBodyDisposalFix;

var plugin = new Plugin();
// OnEnable is non-public, so it is invoked by reflection, the way the loader reaches it.
typeof(Plugin).GetMethod("OnEnable", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);
Console.WriteLine("Plugin loaded");
var rainWorld = new RainWorld();
// This goes through On.RainWorld.OnModsInit, so any hook the plugin set in OnEnable runs here
// first.
rainWorld.OnModsInit();
Console.WriteLine("Mods initialised");
var room = new Room { game = new RainWorldGame() };
var player = new Player { room = room };
room.game.Players.Add(player);
var behavior = new OracleBehavior { oracle = new Oracle { room = room } };
Console.WriteLine("Game started, a player in the oracle's room");
// The player shares the oracle's room, so FindPlayer picks it.
behavior.FindPlayer();
Console.WriteLine($"Oracle follows {behavior.player?.ToString() ?? "nobody"}");
// Dead and with no room, the player drops out of both PlayersInRoom and AlivePlayers.
player.dead = true;
player.room = null;
behavior.FindPlayer();
Console.WriteLine($"Player dead, body gone: oracle follows {behavior.player?.ToString() ?? "nobody"}");
room.game.ShutDownProcess();
Console.WriteLine("Game shut down");
rainWorld.OnModsDisabled(new ModManager.Mod[0]);
Console.WriteLine("Mods disabled");
