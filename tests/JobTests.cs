/*
 * Xunit checks of each perk hook, each on a Rig built from cfg text and stat values and undone by
 * Dispose. Run(seconds) moves play on before the patched VehicleMovementController and WearNTear
 * methods are called and compared with their base. Base sail force is 10, Rig.Me steers locally
 * and Rig.Other is a second helmsman whose raft must stay plain.
 */
using System.Reflection;
using HarmonyLib;
using PassiveTree;
using UnityEngine;
using ValheimVehicles.Controllers;
using Xunit;

namespace ValheimanRaftBridge.Tests
{
    public class JobTests
    {
        [Fact]
        public void LoadHooksEveryPerkAndDestroyUnhooks()
        {
            Rig rig = new Rig("", (Stat.SailSpeedPct, 0.3f));
            MethodBase[] hooked =
            {
                typeof(VehicleMovementController).GetMethod("GetSailForce"),
                typeof(VehicleMovementController).GetMethod("GetRudderForcePerSpeed"),
                typeof(VehicleMovementController).GetMethod("UpdateShipWheelTurningSpeed"),
                typeof(VehicleMovementController).GetMethod("IsWindControllActive"),
                typeof(WearNTear).GetMethod("RPC_Damage"),
            };
            foreach (MethodBase method in hooked)
            {
                // Every hooked method must list the plugin GUID among its owners, so a patch made
                // under another Harmony id fails here.
                Assert.Contains(ValheimanRaftBridgePlugin.PluginGuid, Harmony.GetPatchInfo(method).Owners);
            }
            rig.Run(1f);
            // A base of 10 times 1 + 0.3 gives 13, compared to three decimal places.
            Assert.Equal(13f, rig.Sail(), 3);

            rig.Dispose();
            // Once disposed, no method keeps a patch under the GUID and the sail force is the
            // plain 10 again.
            Assert.False(Harmony.HasAnyPatches(ValheimanRaftBridgePlugin.PluginGuid));
            Assert.Equal(10f, rig.Sail());
        }

        [Fact]
        public void ShipSpeedScalesTheSailOfTheRaftTheLocalPlayerSteers()
        {
            using (Rig rig = new Rig("", (Stat.SailSpeedPct, 0.3f)))
            {
                VehicleMovementController others = Rig.NewRaft(Rig.Other, out _);
                rig.Run(1f);
                Assert.Equal(13f, rig.Sail(), 3);
                Assert.Equal(10f, others.GetSailForce(10f, 1f));
            }
        }

        [Fact]
        public void ShipSpeedBoostsTheRudderFromAtLeastOne()
        {
            using (Rig rig = new Rig("", (Stat.SailSpeedPct, 0.3f)))
            {
                rig.Run(1f);
                // At speed 4 the unboosted force is 2, as the cfg test expects, so 2 * 1.3 = 2.6;
                // at speed 0 it is first raised to 1, giving 1.3.
                rig.Movement.m_speed = 4f;
                Assert.Equal(2.6f, rig.Movement.GetRudderForcePerSpeed(), 3);
                rig.Movement.m_speed = 0f;
                Assert.Equal(1.3f, rig.Movement.GetRudderForcePerSpeed(), 3);
            }
        }

        [Fact]
        public void ShipHandlingSpeedsUpTheWheelUpToSixtyPercent()
        {
            using (Rig rig = new Rig("", (Stat.SailControlPct, 0.8f)))
            {
                rig.Movement.m_baseRudderSpeed = 2f;
                rig.Run(1f);
                rig.Movement.UpdateShipWheelTurningSpeed();
                // A stat of 0.8 is held to 60 percent, so base 2 becomes 2 * 1.6 = 3.2, not 3.6.
                Assert.Equal(3.2f, rig.Movement.m_rudderSpeed, 3);
            }
        }

        [Fact]
        public void MinorTailwindComesOneRollIntervalAfterSteeringStartsAndEndsWithAnotherHelmsman()
        {
            using (Rig rig = new Rig("", (Stat.SmallTailwindChance, 1f)))
            {
                rig.Run(10f);
                // With a chance of 1 the wind is still off at 10 seconds yet on by 11.5, so one
                // roll interval falls between them.
                Assert.False(rig.Movement.IsWindControllActive());
                rig.Run(1.5f);
                Assert.True(rig.Movement.IsWindControllActive());
                // Giving the wheel to another user ends the tailwind at once, with no further Run.
                rig.Movement.m_user = Rig.Other;
                Assert.False(rig.Movement.IsWindControllActive());
            }
        }

        [Fact]
        public void ShipDamageTakenScalesHitsAndIsPublishedForOtherHelmsmen()
        {
            using (Rig rig = new Rig("", (Stat.ShipDamageTakenPct, -0.3f)))
            {
                rig.Run(1f);
                // A stat of -0.3 turns a hit of 100 into 70 and writes the scale 0.7 and the
                // helmsman Rig.Me to the raft's ZDO.
                Assert.Equal(70f, Rig.Hit(rig.Piece), 3);
                Assert.Equal(0.7f, rig.Zdo.GetFloat(Rig.DamageKey, 1f), 3);
                Assert.Equal(Rig.Me, rig.Zdo.GetLong(Rig.DamageUserKey, 0L));

                VehicleMovementController others = Rig.NewRaft(Rig.Other, out WearNTear piece);
                ZDO zdo = others.m_nview.GetZDO();
                zdo.Set(Rig.DamageKey, 0.5f);
                zdo.Set(Rig.DamageUserKey, Rig.Other);
                Assert.Equal(50f, Rig.Hit(piece), 3);
                // The published scale applies only while DamageUserKey names the raft's current
                // helmsman; any other id, such as 8, leaves hits at 100.
                zdo.Set(Rig.DamageUserKey, 8L);
                Assert.Equal(100f, Rig.Hit(piece));
            }
        }

        [Fact]
        public void PerksTurnedOffInTheCfgStayAtBaseAndTheCapHolds()
        {
            // With no [Section] header, the stub ConfigFile files every key under the empty
            // section name.
            string cfg = "# settings\nShip Speed Cap Percent = 20\nShip Speed Boosts Rudder = false\n"
                + "Ship Handling = false\nMinor Tailwind = false\nShip Damage Taken = false\n";
            using (Rig rig = new Rig(cfg, (Stat.SailSpeedPct, 0.3f), (Stat.SailControlPct, 0.4f),
                (Stat.SmallTailwindChance, 1f), (Stat.ShipDamageTakenPct, -0.3f)))
            {
                rig.Movement.m_speed = 4f;
                rig.Run(11.5f);
                rig.Movement.UpdateShipWheelTurningSpeed();
                // The 20 percent cap gives 10 * 1.2 = 12 instead of 13; the other perks stay at
                // base: rudder 2, rudder speed 1, no tailwind, whole hits, nothing published.
                Assert.Equal(12f, rig.Sail(), 3);
                Assert.Equal(2f, rig.Movement.GetRudderForcePerSpeed());
                Assert.Equal(1f, rig.Movement.m_rudderSpeed);
                Assert.False(rig.Movement.IsWindControllActive());
                Assert.Equal(100f, Rig.Hit(rig.Piece));
                Assert.Equal(0L, rig.Zdo.GetLong(Rig.DamageUserKey, 0L));
            }
        }
    }
}
