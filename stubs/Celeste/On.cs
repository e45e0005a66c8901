// Stand-in for MonoMod's generated On.Celeste.* hooks: for each hooked method M, the delegates orig_M and hook_M and a
// static event M. The stand-in's method runs its body wrapped in the subscribed hooks, each given the next as orig.
using System;
using Microsoft.Xna.Framework;
using Game = Celeste;

namespace On.Celeste
{
    internal static class Hooks
    {
        // The last hook subscribed runs first; with none, the body runs alone.
        internal static TOrig Chain<THook, TOrig>(THook hooks, TOrig body, Func<THook, TOrig, TOrig> wrap) where THook : Delegate
        {
            foreach (THook hook in hooks?.GetInvocationList() ?? Array.Empty<Delegate>())
            {
                body = wrap(hook, body);
            }
            return body;
        }
    }

    public static class Strawberry
    {
        public delegate void orig_OnCollect(Game.Strawberry self);
        public delegate void hook_OnCollect(orig_OnCollect orig, Game.Strawberry self);
        /// <summary>
        /// Each event here is a plain static field, read at every call. MonoMod's generated On
        /// events instead apply a detour to the game's method when a hook is added and undo it when
        /// the hook is removed.
        /// </summary>
        public static event hook_OnCollect OnCollect;

        public delegate void orig_OnPlayer(Game.Strawberry self, Game.Player player);
        public delegate void hook_OnPlayer(orig_OnPlayer orig, Game.Strawberry self, Game.Player player);
        public static event hook_OnPlayer OnPlayer;

        internal static orig_OnCollect ChainOnCollect(orig_OnCollect body) => Hooks.Chain(OnCollect, body, (hook, next) => self => hook(next, self));

        internal static orig_OnPlayer ChainOnPlayer(orig_OnPlayer body) => Hooks.Chain(OnPlayer, body, (hook, next) => (self, player) => hook(next, self, player));
    }

    public static class Level
    {
        public delegate void orig_RegisterAreaComplete(Game.Level self);
        public delegate void hook_RegisterAreaComplete(orig_RegisterAreaComplete orig, Game.Level self);
        public static event hook_RegisterAreaComplete RegisterAreaComplete;

        internal static orig_RegisterAreaComplete ChainRegisterAreaComplete(orig_RegisterAreaComplete body) =>
            Hooks.Chain(RegisterAreaComplete, body, (hook, next) => self => hook(next, self));
    }

    public static class Follower
    {
        public delegate void orig_Update(Game.Follower self);
        public delegate void hook_Update(orig_Update orig, Game.Follower self);
        public static event hook_Update Update;

        internal static orig_Update ChainUpdate(orig_Update body) => Hooks.Chain(Update, body, (hook, next) => self => hook(next, self));
    }

    public static class Holdable
    {
        public delegate void orig_Update(Game.Holdable self);
        public delegate void hook_Update(orig_Update orig, Game.Holdable self);
        public static event hook_Update Update;

        internal static orig_Update ChainUpdate(orig_Update body) => Hooks.Chain(Update, body, (hook, next) => self => hook(next, self));
    }

    public static class Player
    {
        public delegate Game.PlayerDeadBody orig_Die(Game.Player self, Vector2 direction, bool evenIfInvincible, bool registerDeathInStats);
        public delegate Game.PlayerDeadBody hook_Die(orig_Die orig, Game.Player self, Vector2 direction, bool evenIfInvincible, bool registerDeathInStats);
        public static event hook_Die Die;

        internal static orig_Die ChainDie(orig_Die body) =>
            Hooks.Chain(Die, body, (hook, next) => (self, direction, invincible, stats) => hook(next, self, direction, invincible, stats));
    }
}
