/*
 * Uses Everest hooks to change how strawberries the player carries are collected and whether they
 * survive death, and to rescale followers and held items and give them coloured trails. The hooks
 * combine session flags set by map triggers with user settings that MasterSwitch gates, and fall
 * back to the game's own behaviour when neither applies. Keep-on-death runs as a chain: touching a
 * berry adds its ID to the level session's DoNotLoad set, dying either stores the carried berries
 * in Leader's static store or removes those IDs again, and the next player spawn puts the stored
 * berries on the new player's Leader. Load and Unload attach and detach the same seven handlers in
 * matching pairs.
 */
using System;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;
using YamlDotNet.Serialization;

namespace Celeste.Mod.FollowerAddons
{
    /// <summary>
    /// Everest module that owns every hook below; its static accessors are how the triggers and
    /// hooks reach the current settings and session.
    /// </summary>
    public class FollowerAddonsModule : EverestModule
    {
        /// <summary>
        /// Assigned in the constructor, so Settings and Session can only be read once Everest has
        /// built this module.
        /// </summary>
        public static FollowerAddonsModule Instance { get; private set; }

        public override Type SettingsType => typeof(FollowerAddonsModuleSettings);
        /// <summary>
        /// Casts the Everest-managed _Settings object to the type named by SettingsType; the two
        /// must stay in step or this cast fails.
        /// </summary>
        public static FollowerAddonsModuleSettings Settings => (FollowerAddonsModuleSettings)Instance._Settings;
        public override Type SessionType => typeof(FollowerAddonsModuleSession);
        /// <summary>
        /// Per-session state written by the map triggers and read by the hooks, cast the same way
        /// from _Session.
        /// </summary>
        public static FollowerAddonsModuleSession Session => (FollowerAddonsModuleSession)Instance._Session;

        public FollowerAddonsModule()
        {
            Instance = this;
        }
        /// <summary>
        /// Each On.* handler wraps the original method and gets it as orig, so every handler must
        /// call orig itself wherever vanilla behaviour should still happen.
        /// </summary>
        public override void Load()
        {
            On.Celeste.Strawberry.OnCollect += StopStrawberryCollect;
            On.Celeste.Level.RegisterAreaComplete += StrawberriesOverrideCollect;
            On.Celeste.Follower.Update += FollowerUpdateOverride;
            On.Celeste.Holdable.Update += HoldableUpdateOverride;
            On.Celeste.Strawberry.OnPlayer += AddBerryToSave;
            On.Celeste.Player.Die += RemoveDoNotLoad;
            Everest.Events.Player.OnSpawn += RestoreBerriesOnRespawn;
        }

        /// <summary>
        /// Removes exactly the delegates added in Load; a handler left out here would stay attached
        /// after the module unloads.
        /// </summary>
        public override void Unload()
        {
            On.Celeste.Strawberry.OnCollect -= StopStrawberryCollect;
            On.Celeste.Level.RegisterAreaComplete -= StrawberriesOverrideCollect;
            On.Celeste.Follower.Update -= FollowerUpdateOverride;
            On.Celeste.Holdable.Update -= HoldableUpdateOverride;
            On.Celeste.Strawberry.OnPlayer -= AddBerryToSave;
            On.Celeste.Player.Die -= RemoveDoNotLoad;
            Everest.Events.Player.OnSpawn -= RestoreBerriesOnRespawn;
        }

        /// <summary>
        /// Decides whether a berry's collection runs, using the session flag first, then the
        /// settings, and otherwise plain vanilla collection.
        /// </summary>
        public static void StopStrawberryCollect(On.Celeste.Strawberry.orig_OnCollect orig, Strawberry self)
        {
            // While a trigger has set this flag, berries collect only during level completion,
            // when StrawberriesOverrideCollect is raised, and this holds even with MasterSwitch
            // off.
            if (Session.TriggeredStopCollect)
            {
                if (Settings.StrawberriesOverrideCollect)
                {
                    orig(self);
                }
                // else do nothing :]
            }
            else if (Settings.MasterSwitch)
            {
                // Trace: StopCollect on and no override gives !(true && true) = false, so the
                // berry collects only while touching a GoldBerryCollectTrigger; at level
                // completion the override makes it !(true && false) = true and it collects.
                if (!(Settings.LeniencyOptions.StopCollect && !Settings.StrawberriesOverrideCollect) || self.CollideCheck<GoldBerryCollectTrigger>())
                {
                    if (!Session.TriggeredStopCollect || Settings.StrawberriesOverrideCollect)
                    {
                        orig(self);
                    }
                }
            }
            else
            {
                // With MasterSwitch off and no trigger flag, collection is left to the game.
                orig(self);
            }
        }

        /// <summary>
        /// Raises the override flag only for the duration of area completion, so
        /// StopStrawberryCollect lets carried berries collect at the end of a chapter; the flag is
        /// YamlIgnore and so is never written to the settings file.
        /// </summary>
        public static void StrawberriesOverrideCollect(On.Celeste.Level.orig_RegisterAreaComplete orig, Level self)
        {
            Settings.StrawberriesOverrideCollect = true;
            orig(self);
            Settings.StrawberriesOverrideCollect = false;
        }

        /// <summary>
        /// Scales a follower's Sprite toward a target size before the vanilla update, then may add
        /// a coloured trail image behind it.
        /// </summary>
        public static void FollowerUpdateOverride(On.Celeste.Follower.orig_Update orig, Follower self)
        {
            Sprite Sprite = self.Entity.Get<Sprite>();
            // A size trigger's session override takes precedence over the FollowerScale setting;
            // either one scales the sprite only while the follower has a leader.
            if (Session.TriggerTriggerFollowerSizeOverride)
            {
                if (self.Leader != null)
                {
                    // Approach moves each axis at most 1 per update, so going from scale 1 to 4
                    // takes three frames (2, 3, 4) while a target of 0.5 is reached in one.
                    Sprite.Scale = Calc.Approach(Sprite.Scale, Vector2.One * Session.TriggeredFollowerSizeOverride, 1f);
                    // The depth is raised only while the sprite is away from normal size; the
                    // shown code never sets it back.
                    if (!(Sprite.Scale == Vector2.One)) if (Settings.CosmeticOptions.IncreaseDepth) self.Entity.Depth = 10100;
                }
            }
            else if (Settings.MasterSwitch)
            {
                if (self.Leader != null)
                {
                    Sprite.Scale = Calc.Approach(Sprite.Scale, Vector2.One * Settings.CosmeticOptions.FollowerScale, 1f);
                    if (!(Sprite.Scale == Vector2.One)) if (Settings.CosmeticOptions.IncreaseDepth) self.Entity.Depth = 10100;
                }
            }
            else
            {
                // With no trigger and MasterSwitch off, followers drift back to normal size
                // whether or not they are led, undoing earlier scaling.
                Sprite.Scale = Calc.Approach(Sprite.Scale, Vector2.One, 1f);
            }
            // Vanilla update runs after scaling and before the trail, so the trail is drawn from
            // the follower's updated position.
            orig(self);
            Color color = Color.White;
            // The trail colour depends on the follower's type; a false session flag does not
            // suppress trails but falls through to the CreateFollowerTrails setting.
            if (Session.TriggeredFollowerTrails)
            {
                if (self.Entity is Strawberry)
                {
                    if (self.EntityAs<Strawberry>().Golden)
                    {
                        color = Color.Goldenrod;
                    }
                    else if (self.EntityAs<Strawberry>().Moon)
                    {
                        color = Color.Green;
                    }
                    else
                    {
                        color = Color.IndianRed;
                    }
                }
                else if (self.Entity is Key)
                {
                    color = Color.DarkGoldenrod;
                }
                else
                {
                    // Followers that are neither berries nor keys get a freshly drawn random
                    // colour each time, so their trail images change colour.
                    var rand = new Random();
                    color.R = (byte)Calc.Range(rand, 0, 255);
                    color.G = (byte)Calc.Range(rand, 0, 255);
                    color.B = (byte)Calc.Range(rand, 0, 255);
                }
                // OnInterval(.1f) holds about once per 0.1 s of scene time, giving roughly ten
                // trail images a second, and only while the follower is being led.
                if (self.Scene.OnInterval(.1f) && self.Leader != null)
                {
                    TrailManager.Add(self.Entity, color, 1f);
                }
            }
            else if (Settings.MasterSwitch && Settings.CosmeticOptions.CreateFollowerTrails)
            {
                if (self.Entity is Strawberry)
                {
                    if (self.EntityAs<Strawberry>().Golden)
                    {
                        color = Color.Goldenrod;
                    }
                    else if (self.EntityAs<Strawberry>().Moon)
                    {
                        color = Color.Green;
                    }
                    else
                    {
                        color = Color.IndianRed;
                    }
                }
                else if (self.Entity is Key)
                {
                    color = Color.DarkGoldenrod;
                }
                else
                {
                    var rand = new Random();
                    color.R = (byte)Calc.Range(rand, 0, 255);
                    color.G = (byte)Calc.Range(rand, 0, 255);
                    color.B = (byte)Calc.Range(rand, 0, 255);
                }
                if (self.Scene.OnInterval(.1f) && self.Leader != null)
                {
                    TrailManager.Add(self.Entity, color, 1f);
                }
            }
        }

        /// <summary>
        /// Mirrors FollowerUpdateOverride for carried objects, with IsHeld in place of having a
        /// leader and its own settings, session flags and colours.
        /// </summary>
        public static void HoldableUpdateOverride(On.Celeste.Holdable.orig_Update orig, Holdable self)
        {
            Sprite Sprite = self.Entity.Get<Sprite>();
            // The holdable size trigger overrides HoldableScale, and scaling only happens while
            // the object is held.
            if (Session.TriggerTriggerHoldableSizeOverride)
            {
                if (self.IsHeld)
                {
                    Sprite.Scale = Calc.Approach(Sprite.Scale, Vector2.One * Session.TriggeredHoldableSizeOverride, 1f);
                    if (!(Sprite.Scale == Vector2.One)) if (Settings.CosmeticOptions.IncreaseDepth) self.Entity.Depth = 10100;
                }
            }
            else if (Settings.MasterSwitch)
            {
                if (self.IsHeld)
                {
                    Sprite.Scale = Calc.Approach(Sprite.Scale, Vector2.One * Settings.CosmeticOptions.HoldableScale, 1f);
                    if (!(Sprite.Scale == Vector2.One)) if (Settings.CosmeticOptions.IncreaseDepth) self.Entity.Depth = 10100;
                }
            }
            else
            {
                // With no trigger and MasterSwitch off, the object returns toward normal size even
                // when it is not held.
                Sprite.Scale = Calc.Approach(Sprite.Scale, Vector2.One, 1f);
            }
            orig(self);
            Color color = Color.White;
            // Theo crystals and gliders get fixed colours and any other holdable a random one; a
            // trail is added only while the object is held.
            if (Session.TriggeredHoldableTrails)
            {
                if (self.Entity is TheoCrystal)
                {
                    color = Color.ForestGreen;
                }
                else if (self.Entity is Glider)
                {
                    color = Color.DeepSkyBlue;
                }
                else
                {
                    var rand = new Random();
                    color.R = (byte)Calc.Range(rand, 0, 255);
                    color.G = (byte)Calc.Range(rand, 0, 255);
                    color.B = (byte)Calc.Range(rand, 0, 255);
                }
                if (self.Scene.OnInterval(.1f) && self.IsHeld)
                {
                    TrailManager.Add(self.Entity, color, 1f);
                }
            }
            else if (Settings.MasterSwitch && Settings.CosmeticOptions.CreateHoldableTrails)
            {
                if (self.Entity is TheoCrystal)
                {
                    color = Color.ForestGreen;
                }
                else if (self.Entity is Glider)
                {
                    color = Color.DeepSkyBlue;
                }
                else
                {
                    var rand = new Random();
                    color.R = (byte)Calc.Range(rand, 0, 255);
                    color.G = (byte)Calc.Range(rand, 0, 255);
                    color.B = (byte)Calc.Range(rand, 0, 255);
                }
                if (self.Scene.OnInterval(.1f) && self.IsHeld)
                {
                    TrailManager.Add(self.Entity, color, 1f);
                }
            }
        }

        /// <summary>
        /// On touching a berry, marks its ID in the level session's DoNotLoad set so the berry is
        /// not spawned again when the room reloads.
        /// </summary>
        public static void AddBerryToSave(On.Celeste.Strawberry.orig_OnPlayer orig, Strawberry self, Player player)
        {
            if (Settings.MasterSwitch)
            {
                // The setting counts only with MasterSwitch on; the trigger flag is enough in
                // either branch.
                if (Settings.LeniencyOptions.KeepOnDeath || Session.TriggeredKeepOnDeath)
                {
                    Session session = ((Level)self.Scene).Session;
                    session.DoNotLoad.Add(self.ID);
                }
            }
            else if (Session.TriggeredKeepOnDeath)
            {
                Session session = ((Level)self.Scene).Session;
                session.DoNotLoad.Add(self.ID);
            }
            // Vanilla OnPlayer runs after the ID is recorded, so the berry then starts following
            // as usual.
            orig(self, player);
        }

        /// <summary>
        /// Before the player dies, either stores the carried berries for the next spawn or undoes
        /// the DoNotLoad marks so they return to their places.
        /// </summary>
        public static PlayerDeadBody RemoveDoNotLoad(On.Celeste.Player.orig_Die orig, Player self, Vector2 direction, bool evenIfInvincible, bool registerDeathInStats)
        {
            // Under the Invincible assist all berry bookkeeping is skipped and only the vanilla
            // death runs.
            if (!SaveData.Instance.Assists.Invincible)
            {
                if ((Settings.LeniencyOptions.KeepOnDeath && Settings.MasterSwitch) || Session.TriggeredKeepOnDeath)
                {
                    // If any carried berry is golden nothing is stored, so a death with a golden
                    // loses the carried berries as in vanilla.
                    bool hasGoldens = false;
                    foreach (Follower follower in self.Leader.Followers)
                    {
                        if (follower.Entity is Strawberry)
                        {
                            if (follower.EntityAs<Strawberry>().Golden)
                            {
                                hasGoldens = true;
                            }
                        }
                    }
                    // StoreStrawberries fills Leader's static storedBerries and storedOffsets,
                    // which RestoreBerriesOnRespawn reads on the next spawn.
                    if (!hasGoldens) Leader.StoreStrawberries(self.Leader);
                }
                else
                {
                    // Without keep-on-death, each carried, uncollected berry has its DoNotLoad
                    // mark from AddBerryToSave removed, so it reappears where it was found;
                    // collected berries keep theirs.
                    if (self.Leader.Followers != null) foreach (Follower follower in self.Leader.Followers)
                    {
                        if (follower.Entity is Strawberry && !follower.EntityAs<Strawberry>().collected)
                        {
                            Session session = ((Level)self.Scene).Session;
                            session.DoNotLoad.Remove(follower.EntityAs<Strawberry>().ID);
                        }
                    }
                }
            }
            // Vanilla death runs last, so the berries are still on the Leader while the loop above
            // reads them.
            return orig(self, direction, evenIfInvincible, registerDeathInStats);
        }

        /// <summary>
        /// Runs on every player spawn and gives any berries stored at death back to the new
        /// player's Leader.
        /// </summary>
        public static void RestoreBerriesOnRespawn(Player player)
        {
            if (Settings.MasterSwitch || Session.TriggeredKeepOnDeath)
            {
                // storedBerries is null until something has stored berries, so a spawn before that
                // does nothing.
                if ((Settings.LeniencyOptions.KeepOnDeath || Session.TriggeredKeepOnDeath) && Leader.storedBerries != null)
                {
                    for (int i = 0; i < Leader.storedOffsets.Count; i++)
                    {
                        // Each stored offset is reset to (0, -10), placing every restored berry 10
                        // pixels above the leader since negative y points up.
                        Leader.storedOffsets[i] = new(0, -10);
                    }
                    // Warns from 20 restored berries upward, so 19 is silent and 20 logs.
                    if (Leader.storedBerries.Count >= 20)
                    {
                        Logger.Warn("FollowerAddons", "Restored " + Leader.storedBerries.Count.ToString() + " strawberries. Collecting large amounts of strawberries at once may cause performance issues!");
                    }
                    Leader.RestoreStrawberries(player.Leader);
                    // Emptying the store stops a later spawn from restoring the same berries a
                    // second time.
                    Leader.storedBerries.Clear();
                }
            }
        }
    }

    /// <summary>
    /// User settings saved by Everest; MasterSwitch gates every option here but not the session
    /// flags that triggers set.
    /// </summary>
    public class FollowerAddonsModuleSettings : EverestModuleSettings
    {
        [SettingName("MODSETTING_MASTERSWITCH"), SettingSubText("MODSETTING_MASTERSWITCH_CONTEXT")]
        public bool MasterSwitch { get; set; } = true;

        /// <summary>
        /// The Create...Entry methods below build each menu item by hand and copy every change back
        /// into the property with the same name.
        /// </summary>
        [SettingSubMenu]
        public class LeniencyOptionsMenu
        {
            public bool StopCollect { get; set; } = true;

            public bool KeepOnDeath { get; set; } = false;

            public void CreateStopCollectEntry(TextMenuExt.SubMenu subMenu, bool inGame)
            {
                subMenu.Add(StopCollectEntry = new TextMenu.OnOff(Dialog.Clean("MODSETTING_STOPCOLLECT"), StopCollect));
                StopCollectEntry.Change(stopCollect => StopCollect = stopCollect);
            }
            public void CreateKeepOnDeathEntry(TextMenuExt.SubMenu subMenu, bool inGame)
            {
                subMenu.Add(KeepOnDeathEntry = new TextMenu.OnOff(Dialog.Clean("MODSETTING_KEEPONDEATH"), KeepOnDeath));
                KeepOnDeathEntry.Change(keepOnDeath => KeepOnDeath = keepOnDeath);
            }

            private TextMenu.OnOff StopCollectEntry;
            private TextMenu.OnOff KeepOnDeathEntry;
        }
        public LeniencyOptionsMenu LeniencyOptions { get; set; } = new();

        /// <summary>
        /// Runtime-only flag raised by StrawberriesOverrideCollect during area completion;
        /// YamlIgnore keeps it out of the saved settings.
        /// </summary>
        [YamlIgnore]
        public bool StrawberriesOverrideCollect = false;


        [SettingSubMenu]
        public class CosmeticOptionsMenu
        {
            public bool CreateFollowerTrails { get; set; } = true;

            /// <summary>
            /// Whole-number multiplier from a 0–100 slider; 1 is normal size and 0 shrinks
            /// followers toward nothing.
            /// </summary>
            public int FollowerScale { get; set; } = 1;

            public bool CreateHoldableTrails { get; set; } = true;

            public int HoldableScale { get; set; } = 1;

            public bool IncreaseDepth { get; set; } = true;

            /// <summary>
            /// The doubled "Create" comes from the property name CreateFollowerTrails; the method
            /// name is Create plus that name plus Entry.
            /// </summary>
            public void CreateCreateFollowerTrailsEntry(TextMenuExt.SubMenu subMenu, bool inGame)
            {
                subMenu.Add(CreateFollowerTrailsEntry = new TextMenu.OnOff(Dialog.Clean("MODSETTING_CREATEFOLLOWERTRAILS"), CreateFollowerTrails));
                CreateFollowerTrailsEntry.Change(createTrail => CreateFollowerTrails = createTrail);
            }
            public void CreateFollowerScaleEntry(TextMenuExt.SubMenu subMenu, bool inGame)
            {
                // The slider shows each step as a multiplier, such as "3x" for 3.
                subMenu.Add(FollowerScaleEntry = new TextMenu.Slider(Dialog.Clean("MODSETTING_FOLLOWERSCALE"), i => $"{i}x", 0, 100, FollowerScale));
                FollowerScaleEntry.Change(scale => FollowerScale = scale);
            }
            public void CreateCreateHoldableTrailsEntry(TextMenuExt.SubMenu subMenu, bool inGame)
            {
                subMenu.Add(CreateHoldableTrailsEntry = new TextMenu.OnOff(Dialog.Clean("MODSETTING_CREATEHOLDABLETRAILS"), CreateHoldableTrails));
                CreateHoldableTrailsEntry.Change(createTrail => CreateHoldableTrails = createTrail);
            }
            public void CreateHoldableScaleEntry(TextMenuExt.SubMenu subMenu, bool inGame)
            {
                subMenu.Add(HoldableScaleEntry = new TextMenu.Slider(Dialog.Clean("MODSETTING_HOLDABLESCALE"), i => $"{i}x", 0, 100, HoldableScale));
                HoldableScaleEntry.Change(scale => HoldableScale = scale);
            }
            public void CreateIncreaseDepthEntry(TextMenuExt.SubMenu subMenu, bool inGame)
            {
                subMenu.Add(IncreaseDepthEntry = new TextMenu.OnOff(Dialog.Clean("MODSETTING_INCREASEDEPTH"), IncreaseDepth));
                IncreaseDepthEntry.Change(increase => IncreaseDepth = increase);
            }
            /// <summary>
            /// Kept so each Change callback can be attached to the item that was just created.
            /// </summary>
            private TextMenu.OnOff CreateFollowerTrailsEntry;
            private TextMenu.Slider FollowerScaleEntry;
            private TextMenu.OnOff CreateHoldableTrailsEntry;
            private TextMenu.Slider HoldableScaleEntry;
            private TextMenu.OnOff IncreaseDepthEntry;
        }
        public CosmeticOptionsMenu CosmeticOptions { get; set; } = new();

        [SettingSubMenu]
        public class ExperimentalOptionsMenu
        {
        }
        public ExperimentalOptionsMenu ExperimentalOptions { get; set; } = new();
    }

    /// <summary>
    /// Per-session state that only the map triggers write; the hooks read it ahead of the settings.
    /// </summary>
    public class FollowerAddonsModuleSession : EverestModuleSession
    {
        public bool TriggeredStopCollect;

        public bool TriggeredKeepOnDeath;

        /// <summary>
        /// Enables the follower size override; while true, TriggeredFollowerSizeOverride is the
        /// target scale.
        /// </summary>
        public bool TriggerTriggerFollowerSizeOverride;

        /// <summary>
        /// Float scale from the trigger, so fractional sizes are possible here but not through the
        /// whole-number settings slider.
        /// </summary>
        public float TriggeredFollowerSizeOverride;

        public bool TriggeredFollowerTrails;

        /// <summary>
        /// Holdable counterpart of the follower override pair above.
        /// </summary>
        public bool TriggerTriggerHoldableSizeOverride;

        public float TriggeredHoldableSizeOverride;

        public bool TriggeredHoldableTrails;
    }
}
