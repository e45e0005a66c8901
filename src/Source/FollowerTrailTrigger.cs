/*
 * Map trigger that turns follower trails on or off by writing the session flag that
 * FollowerUpdateOverride checks before the CreateFollowerTrails setting.
 */
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;



namespace Celeste.Mod.FollowerAddons.Entities
{
    [CustomEntity("FollowerAddons/FollowerTrailTrigger")]
    public class FollowerTrailTrigger : Trigger
    {
        private bool triggerOn;
        private bool resetOnLeave;

        public FollowerTrailTrigger(EntityData data, Vector2 offset) : base(data, offset)
        {
            triggerOn = data.Bool("triggerOn", false);
            resetOnLeave = data.Bool("resetOnLeave", false);
        }

        public override void OnEnter(Player player)
        {
            base.OnEnter(player);
            // The flag is set to triggerOn; false does not hide trails the settings enable, it
            // only hands control back to them.
            if (triggerOn)
            {
                FollowerAddonsModule.Session.TriggeredFollowerTrails = true;
            }
            else
            {
                FollowerAddonsModule.Session.TriggeredFollowerTrails = false;
            }
        }
        public override void OnLeave(Player player)
        {
            // On leaving, the flag is set to the opposite of triggerOn, not back to its earlier
            // value: triggerOn false with resetOnLeave turns trails on.
            if (resetOnLeave)
            {
                if (triggerOn)
                {
                    FollowerAddonsModule.Session.TriggeredFollowerTrails = false;
                }
                else
                {
                    FollowerAddonsModule.Session.TriggeredFollowerTrails = true;
                }
            }
            base.OnLeave(player);
        }
    }
}
