/*
 * Map trigger that sets both berry leniency flags for the session: whether collection is held back
 * until level completion and whether carried berries survive death. StopStrawberryCollect,
 * AddBerryToSave, RemoveDoNotLoad and RestoreBerriesOnRespawn read these flags, which apply even
 * with MasterSwitch off.
 */
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;



namespace Celeste.Mod.FollowerAddons.Entities
{
    [CustomEntity("FollowerAddons/StrawberryBlockfieldTrigger")]
    public class StrawberryBlockfieldTrigger : Trigger
    {
        private bool keepOnDeath;
        private bool triggerOn;
        private bool resetOnLeave;

        public StrawberryBlockfieldTrigger(EntityData data, Vector2 offset) : base(data, offset)
        {
            keepOnDeath = data.Bool("keepOnDeath", false);
            triggerOn = data.Bool("triggerOn", false);
            resetOnLeave = data.Bool("resetOnLeave", false);
        }

        public override void OnEnter(Player player)
        {
            base.OnEnter(player);

            // Entering always overwrites both flags, so a trigger with both options false clears
            // leniency that an earlier trigger turned on.
            if (triggerOn)
            {
                FollowerAddonsModule.Session.TriggeredStopCollect = true;
            }
            else
            {
                FollowerAddonsModule.Session.TriggeredStopCollect = false;
            }

            if (keepOnDeath)
            {
                FollowerAddonsModule.Session.TriggeredKeepOnDeath = true;
            }
            else
            {
                FollowerAddonsModule.Session.TriggeredKeepOnDeath = false;
            }
        }
        public override void OnLeave(Player player)
        {
            base.OnLeave(player);
            if (resetOnLeave)
            {
                // The stop-collect flag is set to the opposite of triggerOn, so triggerOn false
                // with resetOnLeave turns collection blocking on when leaving.
                if (triggerOn)
                {
                    FollowerAddonsModule.Session.TriggeredStopCollect = false;
                }
                else
                {
                    FollowerAddonsModule.Session.TriggeredStopCollect = true;
                }

                // Keep-on-death is cleared only if this trigger turned it on; otherwise leaving
                // does not touch it.
                if (keepOnDeath)
                {
                    FollowerAddonsModule.Session.TriggeredKeepOnDeath = false;
                }
            }
        }
    }
}
