/*
 * Map trigger that turns held-object trails on or off by writing the session flag that
 * HoldableUpdateOverride checks before the CreateHoldableTrails setting.
 */
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;



namespace Celeste.Mod.FollowerAddons.Entities
{
    [CustomEntity("FollowerAddons/HoldableTrailTrigger")]
    public class HoldableTrailTrigger : Trigger
    {
        private bool triggerOn;
        private bool resetOnLeave;

        public HoldableTrailTrigger(EntityData data, Vector2 offset) : base(data, offset)
        {
            triggerOn = data.Bool("triggerOn", false);
            resetOnLeave = data.Bool("resetOnLeave", false);
        }

        public override void OnEnter(Player player)
        {
            base.OnEnter(player);
            // Setting the flag false leaves trails to the CreateHoldableTrails setting rather than
            // hiding them.
            if (triggerOn)
            {
                FollowerAddonsModule.Session.TriggeredHoldableTrails = true;
            }
            else
            {
                FollowerAddonsModule.Session.TriggeredHoldableTrails = false;
            }
        }
        public override void OnLeave(Player player)
        {
            // On leaving, the flag becomes the opposite of triggerOn, not its earlier value.
            if (resetOnLeave)
            {
                if (triggerOn)
                {
                    FollowerAddonsModule.Session.TriggeredHoldableTrails = false;
                }
                else
                {
                    FollowerAddonsModule.Session.TriggeredHoldableTrails = true;
                }
            }
            base.OnLeave(player);
        }
    }
}
