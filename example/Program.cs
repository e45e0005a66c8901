// The start: a mod has none of its own, so this plays Everest's and the player's part on the stand-in host in stubs/.
// It loads the mod as Everest does, builds its options menu, then walks the player through one room and prints what it sees.
using System;
using System.Collections.Generic;
using System.Linq;
using Celeste;
using Celeste.Mod;
using Microsoft.Xna.Framework;
using Monocle;

string modDirectory = args.Length > 0 ? args[0] : "src";
EverestModule module = Everest.LoadMod(modDirectory);
dynamic settings = module._Settings;
Console.WriteLine($"Everest loaded {module.GetType().FullName} from {modDirectory}/everest.yaml (settings {module.SettingsType.Name}, session {module.SessionType.Name})");

TextMenu menu = new();
module.CreateModMenuSection(menu, false);
Console.WriteLine("Mod options:");
PrintMenu(menu.Items, "  ");
TextMenu.Item followerScale = Find(menu, "Cosmetic Options", "Follower Scale");
// Follower Scale sits inside the Cosmetic Options submenu, so Find first takes that submenu by
// label and then its entry; it throws if either label is absent or the first match is not a
// submenu. The line after reads the new value back through the dynamic settings object.
followerScale.RightPressed();
Console.WriteLine($"Right on {followerScale}: CosmeticOptions.FollowerScale = {settings.CosmeticOptions.FollowerScale}");

// Each call to Data takes the next ID in list order, so the player gets 0, the first strawberry 1,
// the key 2, the golden berry 3, the Theo crystal 6, the glider 8 and the moon strawberry 10;
// these are the numbers Print shows.
int ids = 0;
// Every entity sits at y 0 and is 16 high, so only x and width decide overlaps; width defaults to
// 0. The key/value pairs become the entity's Values dictionary, and a repeated key throws.
EntityData Data(string name, float x, int width = 0, params (string Key, object Value)[] values) => new()
{
    Name = name, ID = ids++, Position = new Vector2(x, 0), Width = width, Height = 16, Values = values.ToDictionary(v => v.Key, v => v.Value)
};
List<EntityData> room = new()
{
    Data("player", 0),
    Data("strawberry", 24),
    Data("key", 48),
    Data("goldenBerry", 72),
    Data("goldenBerryCollectTrigger", 96, 64),
    Data("FollowerAddons/FollowerSizeTrigger", 176, 32, ("sizeMult", 4f), ("resetOnLeave", true)),
    Data("theo_crystal", 224),
    Data("FollowerAddons/HoldableSizeTrigger", 248, 64, ("sizeMult", 3f)),
    Data("glider", 296),
    Data("FollowerAddons/StrawberryBlockfieldTrigger", 336, 48, ("triggerOn", true), ("keepOnDeath", true)),
    Data("strawberry", 352, 0, ("moon", true)),
    Data("FollowerAddons/FollowerTrailTrigger", 400, 32, ("triggerOn", true)),
    Data("FollowerAddons/HoldableTrailTrigger", 448, 32, ("triggerOn", true)),
};
Level level = new(new Session(), room);
// Passing 0 counts trails from the start of the list, because nothing has run yet.
Print("room loaded", 0);

Step("fly to strawberry 1", 24, false, false, 1);
Step("land: Stop Collect keeps it", 24, true, false, 6);
Step("take the key", 48, true, false, 6);
Step("take the golden strawberry in the air", 72, false, false, 6);
Step("land in the gold berry collect trigger", 128, true, false, 6);
Step("enter FollowerSizeTrigger (sizeMult 4)", 184, true, false, 6);
Step("leave it (resetOnLeave): back to Follower Scale", 216, true, false, 6);
Step("grab the Theo crystal", 224, true, true, 6);
Step("carry it into HoldableSizeTrigger (sizeMult 3)", 264, true, true, 6);
Step("drop it", 264, true, false, 1);
Step("grab the glider", 296, true, true, 6);
Step("fly into StrawberryBlockfieldTrigger (triggerOn, keepOnDeath), take the moon strawberry", 352, false, true, 6);
Step("land: the trigger keeps it", 352, true, true, 6);
// The trail count is taken before the death so the printout after it lists only trails added by
// dying and respawning.
int trails = TrailManager.Trails.Count;
level.Player.Die(Vector2.Zero);
Print("die and respawn", trails);
TextMenu.Item masterSwitch = menu.Items.First(item => item.Label == "Master Switch");
masterSwitch.LeftPressed();
Console.WriteLine($"Left on {masterSwitch}: MasterSwitch = {settings.MasterSwitch}");
Step("grab the Theo crystal with Master Switch off", 224, true, true, 6);
Step("enter FollowerTrailTrigger (triggerOn)", 408, true, true, 6);
Step("enter HoldableTrailTrigger (triggerOn)", 456, true, true, 6);
// The count is taken again so that completing the area reports only the trails it adds.
trails = TrailManager.Trails.Count;
level.RegisterAreaComplete();
Print("complete the area", trails);

// Each step moves the player to x with the given ground and grab flags. It then runs that many
// level frames and prints the state. Because the count is taken before the frames, the printout
// shows only trails added during this step.
void Step(string title, float x, bool onGround, bool grab, int frames)
{
    Player player = level.Player;
    player.Position = new Vector2(x, 0);
    player.OnGround = onGround;
    player.Grab = grab;
    int trails = TrailManager.Trails.Count;
    for (int i = 0; i < frames; i++)
    {
        level.Update();
    }
    Print($"{title} ({frames} frames)", trails);
}

void Print(string title, int trails)
{
    Console.WriteLine("== " + title);
    Player player = level.Player;
    // Followers come first, then whatever the player holds. OfType<Entity> drops the null when
    // nothing is held.
    foreach (Entity entity in player.Leader.Followers.Select(follower => follower.Entity).Append(player.Holding?.Entity).OfType<Entity>())
    {
        // A berry flagged both golden and moon is named golden, because that test comes first.
        string kind = entity is Strawberry berry ? $"{(berry.Golden ? "golden " : berry.Moon ? "moon " : "")}strawberry {berry.ID.ID}" : entity.GetType().Name;
        // Skip(trails) leaves out the entries that were already in the list when the caller took
        // its count.
        var colours = TrailManager.Trails.Skip(trails).Where(trail => trail.Entity == entity).Select(trail => ColourName(trail.Color)).Distinct();
        // An entity counts as held if it has a Holdable component. Only the X part of the sprite
        // scale is printed.
        Console.WriteLine($"  {(entity.Get<Holdable>() != null ? "held" : "following")} {kind} at {entity.Position}: scale {entity.Get<Sprite>().Scale.X}, depth {entity.Depth}, trails [{string.Join(", ", colours)}]");
    }
    Console.WriteLine($"  collected [{string.Join(", ", level.Session.Strawberries.Select(id => id.ID))}], DoNotLoad [{string.Join(", ", level.Session.DoNotLoad.Select(id => id.ID))}], strawberries in the room [{string.Join(", ", level.Entities.OfType<Strawberry>().Select(berry => berry.ID.ID))}]");
}

// Finds, by reflection, the first named Color property equal to the colour, so a colour equal to
// Color.Red prints as Red. Any other colour falls back to its ToString form.
string ColourName(Color colour) => typeof(Color).GetProperties()
    .FirstOrDefault(property => property.PropertyType == typeof(Color) && (Color)property.GetValue(null) == colour)?.Name ?? colour.ToString();

static TextMenu.Item Find(TextMenu menu, string subMenu, string label) =>
    ((TextMenuExt.SubMenu)menu.Items.First(item => item.Label == subMenu)).Items.First(item => item.Label == label);

// Submenus are printed recursively, two spaces deeper, with any subtext in parentheses after the
// item.
static void PrintMenu(List<TextMenu.Item> items, string indent)
{
    foreach (TextMenu.Item item in items)
    {
        Console.WriteLine(indent + item + (item.SubText != null ? $" ({item.SubText})" : ""));
        if (item is TextMenuExt.SubMenu subMenu) PrintMenu(subMenu.Items, indent + "  ");
    }
}
