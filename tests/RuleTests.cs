/*
 * Xunit checks of edge rules: values go back to base when the helm is left or the player is
 * destroyed, damage scaling has a floor, an unowned ZDO is not written, and the rudder boost
 * depends on Ship Speed.
 */
using PassiveTree;
using Xunit;

namespace ValheimanRaftBridge.Tests
{
    public class RuleTests
    {
        [Fact]
        public void ValuesGoNeutralWhenTheHelmIsLeftOrTheLocalPlayerIsGone()
        {
            using (Rig rig = new Rig("", (Stat.SailSpeedPct, 0.3f), (Stat.SmallTailwindChance, 1f)))
            {
                rig.Run(11.5f);
                Assert.True(rig.Movement.IsWindControllActive());
                // Two seconds without steering turn the tailwind off again.
                rig.Run(2f, steer: false);
                Assert.False(rig.Movement.IsWindControllActive());

                UnityEngine.Object.Destroy(rig.Player);
                rig.Run(1f);
                Assert.Equal(10f, rig.Sail());
            }
        }

        [Fact]
        public void DamageScaleHasAFloorAndZeroLeavesHitsWhole()
        {
            using (Rig rig = new Rig("", (Stat.ShipDamageTakenPct, -1.2f)))
            {
                rig.Run(1f);
                // The hit of 100 drops only to 5, so the scale is held at 0.05 instead of going
                // negative.
                Assert.Equal(5f, Rig.Hit(rig.Piece), 3);
                TradeMechanics.S.Set(Stat.ShipDamageTakenPct, 0f);
                rig.Run(1f);
                Assert.Equal(100f, Rig.Hit(rig.Piece));
            }
        }

        [Fact]
        public void NothingIsPublishedOnAZdoThisMachineDoesNotOwn()
        {
            using (Rig rig = new Rig("", (Stat.ShipDamageTakenPct, -0.3f)))
            {
                rig.Movement.m_nview.m_owned = false;
                rig.Run(1f);
                // With ownership cleared, Run publishes no helmsman id and the default 0 remains.
                Assert.Equal(0L, rig.Zdo.GetLong(Rig.DamageUserKey, 0L));
            }
        }

        [Fact]
        public void RudderBoostNeedsShipSpeedOn()
        {
            using (Rig rig = new Rig("Ship Speed = false\n", (Stat.SailSpeedPct, 0.3f)))
            {
                rig.Run(1f);
                // With Ship Speed off the force stays 0 instead of being raised to 1.3.
                Assert.Equal(0f, rig.Movement.GetRudderForcePerSpeed());
            }
        }
    }
}
