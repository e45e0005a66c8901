// Stand-in for Celeste's own types that the mod and the start use: a room of entities, the player, followers and holdables,
// the session, the save's assists, dialog and the options menu. Each does its work on plain data; nothing is drawn.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Celeste.Mod;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste
{
    public record struct EntityID(string Level, int ID);

    public class EntityData
    {
        public string Name;
        public int ID;
        public Vector2 Position;
        public int Width, Height;
        public Dictionary<string, object> Values = new();

        public float Float(string key, float defaultValue = 0f) => Values.TryGetValue(key, out object value) ? Convert.ToSingle(value) : defaultValue;

        public bool Bool(string key, bool defaultValue = false) => Values.TryGetValue(key, out object value) ? Convert.ToBoolean(value) : defaultValue;
    }

    public class Session
    {
        public string Level = "a-00";
        public HashSet<EntityID> DoNotLoad = new();
        public HashSet<EntityID> Strawberries = new();
    }

    public class SaveData
    {
        public static SaveData Instance = new();
        public AssistData Assists = new();

        public class AssistData
        {
            public bool Invincible;
        }
    }

    public class Level : Scene
    {
        public Session Session;
        public List<EntityData> Room;

        // A new level starts new module sessions; a reload keeps them.
        public Level(Session session, List<EntityData> room)
        {
            Session = session;
            Room = room;
            Everest.NewSessions();
            Reload();
        }

        public Player Player => Entities.OfType<Player>().FirstOrDefault();

        // Loads the room but for DoNotLoad, keeps stored strawberries and spawns a player.
        public void Reload()
        {
            foreach (Entity entity in Entities.ToArray())
            {
                if (!Leader.storedBerries.Contains(entity)) Remove(entity);
            }
            foreach (EntityData data in Room)
            {
                if (data.Name != "player" && !Session.DoNotLoad.Contains(new EntityID(Session.Level, data.ID))) Add(Create(data));
            }
            Player player = new(Room.First(data => data.Name == "player").Position);
            Add(player);
            Everest.Events.Player.Spawn(player);
        }

        private Entity Create(EntityData data) => data.Name switch
        {
            "strawberry" or "goldenBerry" => new Strawberry(data, Vector2.Zero, new EntityID(Session.Level, data.ID)),
            "key" => new Key(data, Vector2.Zero),
            "theo_crystal" => new TheoCrystal(data, Vector2.Zero),
            "glider" => new Glider(data, Vector2.Zero),
            "goldenBerryCollectTrigger" => new GoldBerryCollectTrigger(data, Vector2.Zero),
            _ => Everest.CreateEntity(data, Vector2.Zero)
        };

        /// <summary>
        /// This only collects the player's carried strawberries. Celeste's RegisterAreaComplete
        /// also records the completion in the save.
        /// </summary>
        public void RegisterAreaComplete() => On.Celeste.Level.ChainRegisterAreaComplete(self => self.orig_RegisterAreaComplete())(this);

        private void orig_RegisterAreaComplete()
        {
            foreach (Follower follower in Player.Leader.Followers.ToArray())
            {
                if (follower.Entity is Strawberry strawberry) strawberry.OnCollect();
            }
        }
    }

    public class Player : Entity
    {
        public Leader Leader = new();
        public Holdable Holding;
        public bool OnGround;
        public bool Grab;

        public Player(Vector2 position) : base(position)
        {
            Height = 11;
            Add(Leader);
        }

        // Enters and leaves triggers, takes what it touches, holds a holdable while Grab is held.
        public override void Update()
        {
            base.Update();
            foreach (Entity entity in Scene.Entities.ToArray())
            {
                bool touching = CollideCheck(entity);
                if (entity is Trigger trigger && touching != trigger.Triggered)
                {
                    trigger.Triggered = touching;
                    if (touching) trigger.OnEnter(this);
                    else trigger.OnLeave(this);
                }
                else if (touching && entity is Strawberry strawberry && strawberry.Follower.Leader == null) strawberry.OnPlayer(this);
                else if (touching && entity is Key && entity.Get<Follower>() is { Leader: null } follower) Leader.GainFollower(follower);
                else if (touching && Grab && Holding == null && entity.Get<Holdable>() is Holdable holdable) holdable.Pickup(this);
            }
            if (!Grab) Holding?.Release();
        }

        public PlayerDeadBody Die(Vector2 direction, bool evenIfInvincible = false, bool registerDeathInStats = true) =>
            On.Celeste.Player.ChainDie((self, dir, invincible, stats) => self.orig_Die(dir, invincible, stats))(this, direction, evenIfInvincible, registerDeathInStats);

        private PlayerDeadBody orig_Die(Vector2 direction, bool evenIfInvincible, bool registerDeathInStats)
        {
            if (SaveData.Instance.Assists.Invincible && !evenIfInvincible) return null;
            foreach (Follower follower in Leader.Followers.ToArray())
            {
                Leader.LoseFollower(follower);
            }
            Holding?.Release();
            Level level = (Level)Scene;
            level.Remove(this);
            level.Reload();
            return new PlayerDeadBody(this);
        }
    }

    public class PlayerDeadBody(Player player) : Entity(player.Position);

    public class Strawberry : Entity
    {
        public EntityID ID;
        public bool Golden, Moon;
        public bool collected;
        public Follower Follower = new();

        public Strawberry(EntityData data, Vector2 offset, EntityID id) : base(data.Position + offset, new Sprite())
        {
            ID = id;
            Golden = data.Name == "goldenBerry";
            Moon = data.Bool("moon");
            Width = Height = 12;
            Add(Follower);
        }

        // Carried by a player on the ground, it is collected.
        public override void Update()
        {
            base.Update();
            // Here one grounded frame with a player leader collects the berry. Celeste first waits
            // a short time on safe ground.
            if (Follower.Leader?.Entity is Player player && player.OnGround) OnCollect();
        }

        public void OnPlayer(Player player) => On.Celeste.Strawberry.ChainOnPlayer((self, by) => self.orig_OnPlayer(by))(this, player);

        private void orig_OnPlayer(Player player) => player.Leader.GainFollower(Follower);

        public void OnCollect() => On.Celeste.Strawberry.ChainOnCollect(self => self.orig_OnCollect())(this);

        private void orig_OnCollect()
        {
            collected = true;
            Follower.Leader?.LoseFollower(Follower);
            Session session = ((Level)Scene).Session;
            session.Strawberries.Add(ID);
            session.DoNotLoad.Add(ID);
            RemoveSelf();
        }
    }

    public class Key(EntityData data, Vector2 offset) : Entity(data.Position + offset, new Follower(), new Sprite());

    public class TheoCrystal(EntityData data, Vector2 offset) : Entity(data.Position + offset, new Holdable(), new Sprite());

    public class Glider(EntityData data, Vector2 offset) : Entity(data.Position + offset, new Holdable(), new Sprite());

    public class Follower : Component
    {
        public Leader Leader;

        public T EntityAs<T>() where T : Entity => (T)Entity;

        public override void Update() => On.Celeste.Follower.ChainUpdate(self => self.orig_Update())(this);

        // It moves half its way a frame to its place in the leader's line, one behind another.
        private void orig_Update()
        {
            // Here a follower heads for a fixed slot 12 apart behind the leader. In Celeste the
            // leader moves its followers along its own past positions.
            if (Leader != null) Entity.Position = Vector2.Lerp(Entity.Position, Leader.Entity.Position + new Vector2(-12 * (Leader.Followers.IndexOf(this) + 1), -10), .5f);
        }
    }

    public class Leader : Component
    {
        public static List<Strawberry> storedBerries = new();
        public static List<Vector2> storedOffsets = new();
        public List<Follower> Followers = new();

        public void GainFollower(Follower follower)
        {
            Followers.Add(follower);
            follower.Leader = this;
        }

        public void LoseFollower(Follower follower)
        {
            Followers.Remove(follower);
            follower.Leader = null;
        }

        public static void StoreStrawberries(Leader leader)
        {
            foreach (Follower follower in leader.Followers.ToArray())
            {
                if (follower.Entity is Strawberry strawberry)
                {
                    storedBerries.Add(strawberry);
                    storedOffsets.Add(strawberry.Position - leader.Entity.Position);
                    leader.LoseFollower(follower);
                }
            }
        }

        public static void RestoreStrawberries(Leader leader)
        {
            for (int i = 0; i < storedBerries.Count; i++)
            {
                storedBerries[i].Position = leader.Entity.Position + storedOffsets[i];
                leader.GainFollower(storedBerries[i].Follower);
            }
            storedOffsets.Clear();
        }
    }

    public class Holdable : Component
    {
        public Player Holder;
        public bool IsHeld => Holder != null;

        public void Pickup(Player player)
        {
            Holder = player;
            player.Holding = this;
        }

        public void Release()
        {
            Holder.Holding = null;
            Holder = null;
        }

        public override void Update() => On.Celeste.Holdable.ChainUpdate(self => self.orig_Update())(this);

        // Held, it moves half its way a frame to above the player's head.
        private void orig_Update()
        {
            if (IsHeld) Entity.Position = Vector2.Lerp(Entity.Position, Holder.Position + new Vector2(0, -12), .5f);
        }
    }

    public class Trigger : Entity
    {
        public bool Triggered;

        public Trigger(EntityData data, Vector2 offset) : base(data.Position + offset)
        {
            Width = data.Width;
            Height = data.Height;
        }

        public virtual void OnEnter(Player player)
        {
        }

        public virtual void OnLeave(Player player)
        {
        }
    }

    public class GoldBerryCollectTrigger(EntityData data, Vector2 offset) : Trigger(data, offset);

    public static class TrailManager
    {
        public record Trail(Entity Entity, Vector2 Position, Color Color, float Duration);

        public static List<Trail> Trails = new();

        /// <summary>
        /// This only records the entity, its position, colour and duration. Celeste's TrailManager
        /// draws a fading copy of the entity.
        /// </summary>
        public static void Add(Entity entity, Color color, float duration) => Trails.Add(new Trail(entity, entity.Position, color, duration));
    }

    public static class Dialog
    {
        private static Dictionary<string, string> texts = new();

        // Reads a dialog file of "KEY= text" lines; # starts a comment.
        public static void Load(string path)
        {
            foreach (string line in File.ReadAllLines(path))
            {
                int equals = line.IndexOf('=');
                if (equals > 0 && !line.StartsWith('#')) texts[line[..equals].Trim()] = line[(equals + 1)..].Trim();
            }
        }

        public static string Clean(string key) => texts.TryGetValue(key, out string text) ? text : "{" + key + "}";
    }

    public class TextMenu
    {
        public List<Item> Items = new();

        public void Add(Item item) => Items.Add(item);

        public abstract class Item
        {
            public string Label;
            public string SubText;

            public virtual void LeftPressed()
            {
            }

            public virtual void RightPressed()
            {
            }
        }

        public class Option<T> : Item
        {
            public List<(string Label, T Value)> Values = new();
            public int Index;
            public Action<T> OnValueChange;

            public Option<T> Change(Action<T> action)
            {
                OnValueChange = action;
                return this;
            }

            public override void LeftPressed() => Select(Index - 1);

            public override void RightPressed() => Select(Index + 1);

            private void Select(int index)
            {
                if (index < 0 || index >= Values.Count) return;
                Index = index;
                OnValueChange?.Invoke(Values[index].Value);
            }

            public override string ToString() => Label + ": " + Values[Index].Label;
        }

        public class OnOff : Option<bool>
        {
            public OnOff(string label, bool on)
            {
                Label = label;
                Values.Add(("OFF", false));
                Values.Add(("ON", true));
                Index = on ? 1 : 0;
            }
        }

        public class Slider : Option<int>
        {
            public Slider(string label, Func<int, string> values, int min, int max, int value)
            {
                Label = label;
                for (int i = min; i <= max; i++)
                {
                    Values.Add((values(i), i));
                }
                Index = value - min;
            }
        }
    }

    public static class TextMenuExt
    {
        public class SubMenu : TextMenu.Item
        {
            public List<TextMenu.Item> Items = new();

            public SubMenu(string label, bool enterOnSelect)
            {
                Label = label;
            }

            public SubMenu Add(TextMenu.Item item)
            {
                Items.Add(item);
                return this;
            }

            public override string ToString() => Label;
        }
    }
}
