using System;
using System.Linq;
using System.Reflection;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.FollowerAddons;
using Microsoft.Xna.Framework;
using Monocle;
using Xunit;

// Each test loads the mod through the stand-in's Everest, as the start does, and plays one room.
public class FollowerAddonsTests : IDisposable
{
    /// <summary>
    /// Kept so that Dispose, and the first test, can unregister the module the constructor loaded.
    /// </summary>
    private readonly EverestModule module;
    private Level level;

    /// <summary>
    /// Counts up across Data calls, so every entity in a room gets its own ID and its own EntityID
    /// in the session's sets.
    /// </summary>
    private int ids;

    private static FollowerAddonsModuleSettings Settings => FollowerAddonsModule.Settings;

    private static FollowerAddonsModuleSession Session => FollowerAddonsModule.Session;

    public FollowerAddonsTests()
    {
        // TrailManager's trails, Leader's stored berries and offsets, and SaveData.Instance are
        // static. Without this reset, trails, kept berries or the invincible assist from one test
        // would reach the next.
        TrailManager.Trails.Clear();
        Leader.storedBerries.Clear();
        Leader.storedOffsets.Clear();
        SaveData.Instance = new SaveData();
        module = Everest.LoadMod(AppContext.BaseDirectory + "../../../../src");
    }

    /// <summary>
    /// Unregistering clears the mod's hooks, so the next test's fresh module is not chained behind
    /// them.
    /// </summary>
    public void Dispose() => Everest.Unregister(module);

    /// <summary>
    /// Every entity sits at y = 0 with a 16 by 16 box; the given pairs become the Values read by
    /// Float and Bool.
    /// </summary>
    private EntityData Data(string name, float x, params (string Key, object Value)[] values) => new()
    {
        Name = name, ID = ids++, Position = new Vector2(x, 0), Width = 16, Height = 16, Values = values.ToDictionary(v => v.Key, v => v.Value)
    };

    /// <summary>
    /// The player spawns at x = -100, away from the room's entities, until Move places it.
    /// </summary>
    private void Load(params EntityData[] room) => level = new Level(new Session(), room.Prepend(Data("player", -100)).ToList());

    private Player Player => level.Player;

    /// <summary>
    /// The position is set once before the frames, so followers and held items close in on it frame
    /// by frame. The onGround and grab flags hold for every frame.
    /// </summary>
    private void Move(float x, bool onGround = true, bool grab = false, int frames = 1)
    {
        Player.Position = new Vector2(x, 0);
        Player.OnGround = onGround;
        Player.Grab = grab;
        for (int i = 0; i < frames; i++)
        {
            level.Update();
        }
    }

    private Strawberry[] Berries => level.Entities.OfType<Strawberry>().ToArray();

    private Entity[] Carried => Player.Leader.Followers.Select(follower => follower.Entity).ToArray();

    [Fact]
    public void LoadHooksTheGameAndUnloadRemovesEveryHook()
    {
        var hooks = typeof(Everest).Assembly.GetTypes().Where(type => type.Namespace == "On.Celeste").Append(typeof(Everest.Events.Player))
            .SelectMany(type => type.GetFields(BindingFlags.NonPublic | BindingFlags.Static)).ToArray();
        Assert.Equal(7, hooks.Count(field => field.GetValue(null) != null));
        Load(Data("strawberry", 0));
        // On frame one the berry updates without a leader, then the player touches it and gains
        // it. On frame two the stub would collect it on the ground, so a single carried berry
        // shows collection stopped.
        Move(0, frames: 2);
        Assert.Single(Carried);
        Everest.Unregister(module);
        Assert.All(hooks, field => Assert.Null(field.GetValue(null)));
        // With the hooks gone, one grounded frame collects the berry.
        Move(0);
        Assert.Empty(Carried);
    }

    [Fact]
    public void MenuIsBuiltFromTheSettingsAndChangesThem()
    {
        TextMenu menu = new();
        module.CreateModMenuSection(menu, false);
        var items = menu.Items.SelectMany(item => item is TextMenuExt.SubMenu subMenu ? subMenu.Items.Prepend(item) : new[] { item }).ToList();
        // Each SubMenu header comes before its items. So index 0 is Master Switch, 3 is Keep On
        // Death and 8 is Holdable Scale.
        Assert.Equal("Master Switch: ON, Leniency Options, Stop Collect: ON, Keep On Death: OFF, Cosmetic Options, Create Follower Trails: ON, "
            + "Follower Scale: 1x, Create Holdable Trails: ON, Holdable Scale: 1x, Increase Depth: ON, Experimental Options", string.Join(", ", items));
        Assert.StartsWith("Turns every option", items[0].SubText);
        // Left on an OnOff at index 1 gives OFF. Right on Keep On Death gives ON, and right on the
        // 1x scale slider gives the next value, 2.
        items[0].LeftPressed();
        items[3].RightPressed();
        items[8].RightPressed();
        Assert.False(Settings.MasterSwitch);
        Assert.True(Settings.LeniencyOptions.KeepOnDeath);
        Assert.Equal(2, Settings.CosmeticOptions.HoldableScale);
    }

    [Fact]
    public void CarriedStrawberryIsNotCollectedOnLandingButTheGoldBerryCollectTriggerCollectsIt()
    {
        Load(Data("strawberry", 0), Data("goldenBerryCollectTrigger", 200));
        Move(0, frames: 3);
        Assert.Single(Carried);
        Move(216, frames: 4);
        Assert.Empty(Carried);
        Assert.Single(level.Session.Strawberries);
    }

    [Theory]
    [InlineData(false, true)]
    [InlineData(true, false)]
    public void WithStopCollectOrMasterSwitchOffStrawberriesCollectOnLanding(bool masterSwitch, bool stopCollect)
    {
        Settings.MasterSwitch = masterSwitch;
        Settings.LeniencyOptions.StopCollect = stopCollect;
        // Without the stop, frame two collects the berry, and RemoveSelf takes it out of the
        // level.
        Load(Data("strawberry", 0));
        Move(0, frames: 2);
        Assert.Empty(Berries);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void CompletingTheAreaCollectsEveryCarriedStrawberry(bool stoppedByTrigger)
    {
        Load(Data("strawberry", 0), Data("strawberry", 20));
        Session.TriggeredStopCollect = stoppedByTrigger;
        // Move(0) takes the first berry, and the next Move's first frame touches the one at 20.
        // Both are then carried on the ground, uncollected, until the area completes.
        Move(0);
        Move(20, frames: 2);
        level.RegisterAreaComplete();
        Assert.Equal(2, level.Session.Strawberries.Count);
        Assert.Empty(Berries);
    }

    [Fact]
    public void BlockfieldTriggerStopsCollectionWhateverTheSettings()
    {
        Settings.MasterSwitch = false;
        // The trigger and the berry share x = 0, so the berry is taken inside the trigger. Moving
        // to 100 then leaves a trigger that has no resetOnLeave.
        Load(Data("FollowerAddons/StrawberryBlockfieldTrigger", 0, ("triggerOn", true), ("keepOnDeath", true)), Data("strawberry", 0));
        Move(0, frames: 3);
        Move(100, frames: 2);
        Assert.Single(Carried);
        Assert.True(Session.TriggeredKeepOnDeath);
    }

    [Theory]
    [InlineData("StrawberryBlockfieldTrigger", "TriggeredStopCollect", true)]
    [InlineData("StrawberryBlockfieldTrigger", "TriggeredStopCollect", false)]
    [InlineData("StrawberryBlockfieldTrigger", "TriggeredKeepOnDeath", true)]
    [InlineData("FollowerTrailTrigger", "TriggeredFollowerTrails", true)]
    [InlineData("FollowerTrailTrigger", "TriggeredFollowerTrails", false)]
    [InlineData("HoldableTrailTrigger", "TriggeredHoldableTrails", true)]
    [InlineData("HoldableTrailTrigger", "TriggeredHoldableTrails", false)]
    [InlineData("FollowerSizeTrigger", "TriggerTriggerFollowerSizeOverride", true)]
    [InlineData("HoldableSizeTrigger", "TriggerTriggerHoldableSizeOverride", true)]
    public void LeavingATriggerWithResetOnLeaveReversesIt(string trigger, string flag, bool triggerOn)
    {
        Load(Data("FollowerAddons/" + trigger, 0, ("triggerOn", triggerOn), ("keepOnDeath", true), ("resetOnLeave", true)));
        // Flag names are read by reflection, so they must match the session's public fields
        // exactly.
        var field = typeof(FollowerAddonsModuleSession).GetField(flag);
        Move(0);
        Assert.Equal(triggerOn, field.GetValue(Session));
        Move(100);
        Assert.Equal(!triggerOn, field.GetValue(Session));
    }

    [Fact]
    public void KeptStrawberriesFollowTheRespawnedPlayerAndDoNotReload()
    {
        Settings.LeniencyOptions.KeepOnDeath = true;
        Load(Data("strawberry", 0), Data("key", 20));
        // onGround false keeps the stub's landing collection out of the test. The second Move
        // gains the key, which is no strawberry, so it is not stored.
        Move(0, false);
        Move(20, false);
        Assert.NotNull(Player.Die(Vector2.Zero));
        Strawberry berry = Assert.IsType<Strawberry>(Assert.Single(Carried));
        Assert.Equal(Player.Position + new Vector2(0, -10), berry.Position);
        // A single strawberry in the level means the room's strawberry data spawned no second copy
        // on reload.
        Assert.Equal(new[] { berry }, Berries);
    }

    [Fact]
    public void BlockfieldTriggersKeepOnDeathPutsAPickedUpBerryIntoDoNotLoadWithMasterSwitchOn()
    {
        Load(Data("FollowerAddons/StrawberryBlockfieldTrigger", 0, ("keepOnDeath", true)), Data("strawberry", 0));
        Move(0, false, frames: 2);
        Player.Die(Vector2.Zero);
        Assert.Single(Berries);
    }

    [Fact]
    public void WithoutKeepOnDeathADeathLetsCarriedStrawberriesReloadAtTheirSpots()
    {
        Settings.LeniencyOptions.KeepOnDeath = true;
        Load(Data("strawberry", 0));
        Move(0, false);
        // Turning the option off after the pickup sends the death down the stub's plain path:
        // followers lost and the room reloaded.
        Settings.LeniencyOptions.KeepOnDeath = false;
        Player.Die(Vector2.Zero);
        Assert.Empty(level.Session.DoNotLoad);
        // The old berry was not stored, so Reload removed it; the one at (0, 0) is made anew from
        // the room data.
        Assert.Equal(Vector2.Zero, Assert.Single(Berries).Position);
        Assert.Empty(Carried);
    }

    [Theory]
    [InlineData("strawberry", true)]
    [InlineData("goldenBerry", false)]
    public void NothingIsStoredUnderTheInvincibleAssistOrWhileAGoldenIsCarried(string second, bool invincible)
    {
        Settings.LeniencyOptions.KeepOnDeath = true;
        SaveData.Instance.Assists.Invincible = invincible;
        Load(Data("strawberry", 0), Data(second, 20));
        Move(0, false);
        Move(20, false);
        Player.Die(Vector2.Zero);
        // With the assist, the stub's orig_Die returns before losing followers, so both stay
        // carried. With a golden carried, nothing is stored and the death drops both.
        Assert.Equal(invincible ? 2 : 0, Carried.Length);
    }

    [Fact]
    public void FollowersScaleTowardTheSettingOrTheTriggerByAtMostOneAFrame()
    {
        Settings.CosmeticOptions.FollowerScale = 3;
        Load(Data("key", 0), Data("FollowerAddons/FollowerSizeTrigger", 100, ("sizeMult", 2f)));
        // On frame one the key updates before the player gains it. On frame two it moves halfway
        // from (0, 0) toward (-12, -10), giving (-6, -5).
        Move(0, frames: 2);
        Assert.Equal(new Vector2(-6, -5), Carried[0].Position);
        Sprite sprite = Carried[0].Get<Sprite>();
        Assert.Equal(1 + 1 / MathF.Sqrt(2), sprite.Scale.X, 3);
        Move(0, frames: 3);
        Assert.Equal(new Vector2(3), sprite.Scale);
        Assert.Equal(10100, Carried[0].Depth);
        // With the master switch off the scale returns to 1, and inside the size trigger it
        // reaches the trigger's 2.
        Settings.MasterSwitch = false;
        Move(0, frames: 3);
        Assert.Equal(Vector2.One, sprite.Scale);
        Move(100, frames: 3);
        Assert.Equal(new Vector2(2), sprite.Scale);
    }

    [Fact]
    public void FollowersLeaveTrailsInTheirColourEveryTenthOfASecond()
    {
        Load(Data("strawberry", 0), Data("goldenBerry", 1), Data("strawberry", 2, ("moon", true)), Data("key", 3), Data("strawberry", 50));
        // The berry at 50 is never touched. The other four are gained in one frame in the level's
        // entity order, which sets the order of the expected colours.
        Move(0, frames: 13);
        Assert.Equal(new[] { Color.IndianRed, Color.Goldenrod, Color.Green, Color.DarkGoldenrod }, Carried.Select(entity => TrailManager.Trails.First(trail => trail.Entity == entity).Color));
        Assert.Equal(8, TrailManager.Trails.Count);
    }

    [Theory]
    [InlineData(false, true)]
    [InlineData(true, false)]
    public void WithMasterSwitchOrCreateTrailsOffOnlyTheTrailTriggersMakeTrails(bool masterSwitch, bool createTrails)
    {
        Settings.MasterSwitch = masterSwitch;
        Settings.CosmeticOptions.CreateFollowerTrails = Settings.CosmeticOptions.CreateHoldableTrails = createTrails;
        Load(Data("strawberry", 0), Data("theo_crystal", 0), Data("FollowerAddons/FollowerTrailTrigger", 100, ("triggerOn", true)),
            Data("FollowerAddons/HoldableTrailTrigger", 100, ("triggerOn", true)));
        // onGround false keeps the berry from being collected. In the same frame the player takes
        // the berry and picks up the crystal.
        Move(0, false, true, 7);
        Assert.Empty(TrailManager.Trails);
        // Inside both trail triggers, the carried berry gives IndianRed trails and the held
        // crystal gives ForestGreen ones.
        Move(100, false, true, 7);
        Assert.Equal(new[] { Color.IndianRed, Color.ForestGreen }, TrailManager.Trails.Select(trail => trail.Color).Distinct());
    }

    [Fact]
    public void HeldHoldablesScaleTowardTheTriggerOrTheSetting()
    {
        Settings.CosmeticOptions.HoldableScale = 2;
        Load(Data("glider", 100), Data("FollowerAddons/HoldableSizeTrigger", 100, ("sizeMult", 4f), ("resetOnLeave", true)), Data("theo_crystal", 50));
        // The glider and the size trigger share x = 100, so the glider is held inside the trigger.
        Move(100, grab: true, frames: 6);
        Entity glider = Player.Holding.Entity;
        Assert.Equal(new Vector2(4), glider.Get<Sprite>().Scale);
        Assert.Equal(10100, glider.Depth);
        // Leaving a trigger that resets on leave sends the scale back to the setting's 2. The
        // crystal at 50 is never held and keeps scale 1.
        Move(0, grab: true, frames: 4);
        Assert.Equal(new Vector2(2), glider.Get<Sprite>().Scale);
        Assert.Equal(Vector2.One, level.Entities.OfType<TheoCrystal>().Single().Get<Sprite>().Scale);
    }

    [Fact]
    public void HeldHoldablesLeaveTrailsInTheirColour()
    {
        Load(Data("theo_crystal", 0), Data("glider", 50));
        // Frame one picks the crystal up; after that it moves halfway to 12 above the player each
        // frame, giving (0, -6) on frame two and (0, -9) on frame three.
        Move(0, grab: true, frames: 3);
        Assert.Equal(new Vector2(0, -9), Player.Holding.Entity.Position);
        Move(0, grab: true, frames: 4);
        // A frame without grab releases the crystal, so the glider can be picked up next.
        Move(0);
        Move(50, grab: true, frames: 7);
        Assert.Equal(new[] { Color.ForestGreen, Color.DeepSkyBlue }, TrailManager.Trails.Select(trail => trail.Color));
    }
}
