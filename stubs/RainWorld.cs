// Stand-in for the game and its HookGen On/IL hooks: only what the plugin and example use.
using MonoMod.Cil;

public class RainWorld
{
    public void OnModsInit() => (On.RainWorld.OnModsInit ?? ((orig, self) => orig(self)))(self => { }, this);

    public void OnModsDisabled(ModManager.Mod[] mods) =>
        (On.RainWorld.OnModsDisabled ?? ((orig, self, m) => orig(self, m)))((self, m) => { }, this, mods);
}

public static class ModManager { public class Mod { } }

public class RainWorldGame
{
    public List<Player> Players = new();
    public GameSession session;
    public bool processActive = true;

    public RainWorldGame() => session = new GameSession(this);

    public List<Player> AlivePlayers => Players.FindAll(p => !p.dead);

    public void ShutDownProcess() =>
        (On.RainWorldGame.ShutDownProcess ?? ((orig, self) => orig(self)))(self => self.processActive = false, this);
}

public class GameSession
{
    public RainWorldGame game;

    public GameSession(RainWorldGame game) =>
        (On.GameSession.ctor ?? ((orig, self, g) => orig(self, g)))((self, g) => self.game = g, this, game);
}

public class Room { public RainWorldGame game; }
public class Oracle { public Room room; }
public class Creature { public Room room; public bool dead; public bool inShortcut { get; set; } }
public class Player : Creature { }

public class OracleBehavior
{
    public Oracle oracle;
    public Player player;

    public List<Player> PlayersInRoom => oracle.room.game.Players.FindAll(p => p.room == oracle.room);

    public void FindPlayer()
    {
        List<Player> players = PlayersInRoom;
        Room room = oracle.room;
        player = players.Count > 0 ? players[0] : null;
        for (int i = 1; player != null && player.inShortcut && i < PlayersInRoom.Count; i++)
            player = players[i];
        if (player == null)
            player = room.game.AlivePlayers[0];
        if (player.room != room)
            player = null;
    }
}

namespace RWCustom { public static class Custom { } }

namespace On
{
    public static class RainWorld
    {
        public delegate void orig_OnModsInit(global::RainWorld self);
        public delegate void orig_OnModsDisabled(global::RainWorld self, ModManager.Mod[] mods);
        /// <summary>
        /// These On hooks are plain fields, so setting one replaces the last, while HookGen's On
        /// hooks are events that chain every subscriber.
        /// </summary>
        public static Action<orig_OnModsInit, global::RainWorld> OnModsInit;
        public static Action<orig_OnModsDisabled, global::RainWorld, ModManager.Mod[]> OnModsDisabled;
    }

    public static class RainWorldGame
    {
        public delegate void orig_ShutDownProcess(global::RainWorldGame self);
        public static Action<orig_ShutDownProcess, global::RainWorldGame> ShutDownProcess;
    }

    public static class GameSession
    {
        public delegate void orig_ctor(global::GameSession self, global::RainWorldGame game);
        public static Action<orig_ctor, global::GameSession, global::RainWorldGame> ctor;
    }
}

namespace IL
{
    public static class OracleBehavior
    {
        public static event ILContext.Manipulator FindPlayer
        {
            add => ILContext.Patch(typeof(global::OracleBehavior).GetMethod("FindPlayer"), value);
            // Removing throws here, while HookGen's IL events undo the patch when a handler is
            // removed.
            remove => throw new NotSupportedException();
        }
    }
}
