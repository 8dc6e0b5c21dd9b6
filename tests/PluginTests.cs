/*
 * Checks the plugin against the stubbed game: the static constructor enables it and runs
 * OnModsInit once for every fact, which then check the hook's owner, single patching of
 * FindPlayer, the game's own session work, and an oracle that lets go of a dead player.
 */
using System.Reflection;
using HarmonyLib;
using Xunit;
using Plugin = PebblesBodyDisposalFix.PebblesBodyDisposalFix;

public class PluginTests
{
    /// <summary>
    /// Static, so every fact shares the one plugin that the static constructor enabled.
    /// </summary>
    static readonly Plugin plugin = new();

    // Loaded once, as the example does: the hooks are process-wide.
    static PluginTests()
    {
        typeof(Plugin).GetMethod("OnEnable", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);
        new RainWorld().OnModsInit();
    }

    [Fact]
    public void GameLoadsThePlugin()
    {
        Assert.Same(plugin, Plugin.Instance);
        Assert.Same(plugin, On.RainWorld.OnModsInit.Target);
    }

    [Fact]
    public void ModsInitTwiceAddsTheHooksOnce()
    {
        new RainWorld().OnModsInit();
        // Each add to the IL hook patches through Harmony again, so one transpiler shows the hook
        // was added once.
        Assert.Single(Harmony.GetPatchInfo(typeof(OracleBehavior).GetMethod("FindPlayer")).Transpilers);
    }

    [Fact]
    public void SessionStartAndShutdownDoTheGamesWork()
    {
        var game = new RainWorldGame();
        Assert.Same(game, game.session.game);
        game.ShutDownProcess();
        Assert.False(game.processActive);
    }

    [Fact]
    public void OracleFollowsTheLivingPlayerThenNobody()
    {
        var room = new Room { game = new RainWorldGame() };
        var player = new Player { room = room };
        room.game.Players.Add(player);
        var behavior = new OracleBehavior { oracle = new Oracle { room = room } };
        behavior.FindPlayer();
        Assert.Same(player, behavior.player);
        // Now FindPlayer finds no one in the room and no one alive.
        player.dead = true;
        player.room = null;
        behavior.FindPlayer();
        Assert.Null(behavior.player);
    }
}
