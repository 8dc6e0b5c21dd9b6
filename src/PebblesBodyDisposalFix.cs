/*
 * A BepInEx plugin for Rain World that rewrites the IL of OracleBehavior.FindPlayer. When the game
 * has no living players, the rewritten method jumps from the middle of its player search to the
 * instruction after its store of null into the player field. OnEnable stores the logger and hooks
 * mod initialisation. That hook registers the IL patch and the session and shutdown hooks once,
 * guarded by IsInit. The shutdown and GameSession constructor hooks call ClearMemory after the
 * game's own code runs.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using RWCustom;
using MonoMod.Cil;
using Mono.Cecil.Cil;

namespace PebblesBodyDisposalFix
{
    [BepInPlugin("NORRETIX.PebblesBodyDisposalFix", "Pebbles Body Disposal Fix", "1.0.1")]
    public class PebblesBodyDisposalFix : BaseUnityPlugin
    {
        public Player player;
        public static BepInEx.Logging.ManualLogSource Logger { get; private set; }
        /// <summary>
        /// Throws until the constructor has run and assigned _instance, so any read before the
        /// plugin is constructed fails loudly instead of returning null.
        /// </summary>
        public static PebblesBodyDisposalFix Instance
        {
            get
            {
                if (_instance == null)
                {
                    throw new Exception("Instance of PebblesBodyDisposalFix is not created yet!");
                }
                return _instance;
            }
        }

        public PebblesBodyDisposalFix()
        {
            try {
                _instance = this;
            } catch (Exception e) {
                Logger.LogError(e);
                throw;
            }
        }

        /// <summary>
        /// Logger must be assigned here because every hook handler logs through it.
        /// </summary>
        private void OnEnable() {
            Logger = base.Logger;
            On.RainWorld.OnModsInit += RainWorldOnOnModsInit;
        }

        #region Setup

        private static PebblesBodyDisposalFix _instance;

        private bool IsInit;

        /// <summary>
        /// Runs the game's own OnModsInit first. IsInit stops the hooks from being added a second
        /// time if OnModsInit fires again.
        /// </summary>
        private void RainWorldOnOnModsInit(On.RainWorld.orig_OnModsInit orig, RainWorld self) {
            orig(self);
            try {
                if (IsInit) return;
                On.RainWorldGame.ShutDownProcess += RainWorldGame_ShutDownProcess;
                On.GameSession.ctor += GameSession_ctor;
                On.RainWorld.OnModsDisabled += RainWorld_OnModsDisabled;

                // Pebbles crash fix
                IL.OracleBehavior.FindPlayer += OracleBehavior_FindPlayer;

                IsInit = true;
            } catch (Exception e) {
                Logger.LogError(e);
                throw;
            }
        }

        #endregion


        #region Stockholm Syndrome (Pebbles Grudge)

        /// <summary>
        /// Two cursors are used. c2 locates the store of null into player and marks a label just
        /// after it. c locates the spot after the comparison of local 2 against PlayersInRoom.Count
        /// that follows the inShortcut check. Either GotoNext throws if its instruction pattern is
        /// not present in the method.
        /// </summary>
        private void OracleBehavior_FindPlayer(ILContext il)
        {
            ILCursor c = new ILCursor(il);
            ILCursor c2 = new ILCursor(il);

            //  Find the statement responsible for resetting this.player to null.   (this.player = null;)
            c2.GotoNext(MoveType.After,
                x => x.MatchLdarg(0),
                x => x.MatchLdnull(),
                x => x.MatchStfld(typeof(OracleBehavior).GetField("player"))
                );

            //  Set ILLabel to the end.  (return;)
            ILLabel target = c2.DefineLabel();
            // Because MoveType.After left c2 past the stfld, the label marks the instruction that
            // follows this.player = null.
            c2.MarkLabel(target);

            //  Jump instruction if HasAlivePlayers(this) returns false.
            c.GotoNext(MoveType.After,
                x => x.MatchLdarg(0),
                x => x.MatchLdfld(typeof(OracleBehavior).GetField("player")),
                x => x.MatchCallvirt(typeof(Creature).GetMethod("get_inShortcut")),
                x => x.MatchBrfalse(out var _),
                x => x.MatchLdloc(2),
                x => x.MatchLdarg(0),
                x => x.MatchCall(typeof(OracleBehavior).GetMethod("get_PlayersInRoom")),
                x => x.MatchCallvirt(typeof(System.Collections.Generic.List<Player>).GetMethod("get_Count")),
                x => x.MatchBlt(out var _)
                );
            // Places the inserted code after any labels at this spot, so branches that target this
            // position also run the check.
            c.MoveAfterLabels();

            //  Call HasAlivePlayers(this) to find out if it should jump out of the method or continue.
            c.Emit(OpCodes.Ldarg_0);
            c.EmitDelegate<Func<OracleBehavior, bool>>(HasAlivePlayers);
            // If HasAlivePlayers returns false, execution branches to target and skips every
            // instruction between here and the label.
            c.Emit(OpCodes.Brfalse, target);
        }

        #endregion

        private void RainWorld_OnModsDisabled(On.RainWorld.orig_OnModsDisabled orig, RainWorld self, ModManager.Mod[] newlyDisabledMods) {
            orig(self, newlyDisabledMods);
        }


        private void RainWorldGame_ShutDownProcess(On.RainWorldGame.orig_ShutDownProcess orig, RainWorldGame self)
        {
            orig(self);
            ClearMemory();
        }
        

        private void GameSession_ctor(On.GameSession.orig_ctor orig, GameSession self, RainWorldGame game)
        {
            orig(self, game);
            ClearMemory();
        }
        

        private void ClearMemory()
        {
            //If you have any collections (lists, dictionaries, etc.)
            //Clear them here to prevent a memory leak
        }

        /// <summary>
        /// Returns true only when AlivePlayers is non-null and holds at least one entry. For
        /// example, an empty list gives 0 &gt; 0, which is false, so the emitted Brfalse jumps to
        /// the label.
        /// </summary>
        internal static bool HasAlivePlayers(OracleBehavior behavior)
        {
            //  Here, we don't really care about saving data since Pebbles only regains consciousness after a rain cycle.

            if(behavior.oracle.room.game.AlivePlayers != null && behavior.oracle.room.game.AlivePlayers.Count > 0)
            {
                return true;
            }

            return false;
        }
    }
}
