/*
 * Map trigger that forces a chosen scale on held objects by setting the session override that
 * HoldableUpdateOverride checks ahead of the HoldableScale setting.
 */
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;



namespace Celeste.Mod.FollowerAddons.Entities
{
    [CustomEntity("FollowerAddons/HoldableSizeTrigger")]
    public class HoldableSizeTrigger : Trigger
    {
        private float sizeMult;
        private bool resetOnLeave;

        public HoldableSizeTrigger(EntityData data, Vector2 offset) : base(data, offset)
        {
            // A missing sizeMult reads as 0, shrinking held objects toward nothing.
            sizeMult = data.Float("sizeMult", 0f);
            resetOnLeave = data.Bool("resetOnLeave", false);
        }

        public override void OnEnter(Player player)
        {
            base.OnEnter(player);
            FollowerAddonsModule.Session.TriggerTriggerHoldableSizeOverride = true;
            FollowerAddonsModule.Session.TriggeredHoldableSizeOverride = sizeMult;
        }

        public override void OnLeave(Player player)
        {
            base.OnLeave(player);
            // Only the enable flag is cleared; without resetOnLeave the override stays for the
            // rest of the session.
            if (resetOnLeave)
            {
                FollowerAddonsModule.Session.TriggerTriggerHoldableSizeOverride = false;
            }
        }
    }
}
