/*
 * Map trigger that forces a chosen scale on led followers by setting the session override that
 * FollowerUpdateOverride checks ahead of the FollowerScale setting.
 */
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.FollowerAddons.Entities
{
    [CustomEntity("FollowerAddons/FollowerSizeTrigger")]
    public class FollowerSizeTrigger : Trigger
    {
        private float sizeMult;
        private bool resetOnLeave;

        public FollowerSizeTrigger(EntityData data, Vector2 offset) : base(data, offset)
        {
            // A missing sizeMult reads as 0, which shrinks followers toward nothing rather than
            // leaving them unchanged.
            sizeMult = data.Float("sizeMult", 0f);
            resetOnLeave = data.Bool("resetOnLeave", false);
        }

        public override void OnEnter(Player player)
        {
            base.OnEnter(player);
            FollowerAddonsModule.Session.TriggerTriggerFollowerSizeOverride = true;
            FollowerAddonsModule.Session.TriggeredFollowerSizeOverride = sizeMult;
        }

        public override void OnLeave(Player player)
        {
            // Only the enable flag is cleared on leaving; without resetOnLeave the override lasts
            // for the rest of the session, across rooms.
            base.OnLeave(player);
            if (resetOnLeave)
            {
                FollowerAddonsModule.Session.TriggerTriggerFollowerSizeOverride = false;
            }
        }
    }
}
