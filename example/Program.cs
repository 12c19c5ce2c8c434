// Plays the loader's and the game's part: the local player steers a raft with one piece for about
// 30 s of game time while the plugin runs, with the stat values given as Name=value
// (e.g. SailSpeedPct=0.3 ShipDamageTakenPct=-0.3; the others are 0).
using System;
using System.Globalization;
using PassiveTree;
using UnityEngine;
using ValheimVehicles.Controllers;
using ValheimanRaftBridge;
using static System.FormattableString;

Progress.Current = new Progress();
foreach (string arg in args)
{
    string[] pair = arg.Split('=', 2);
    Stat stat = Enum.Parse<Stat>(pair[0]);
    StatSet stats = stat == Stat.ShipDamageTakenPct ? TradeMechanics.S : Progress.Current.Stats;
    stats.Set(stat, float.Parse(pair[1], CultureInfo.InvariantCulture));
}

Player player = new GameObject().AddComponent<Player>();
player.m_playerID = 42;
Player.m_localPlayer = player;

GameObject raft = new GameObject();
VehicleMovementController movement = raft.AddComponent<VehicleMovementController>();
raft.AddComponent<VehiclePiecesController>().MovementController = movement;
movement.m_nview = raft.AddComponent<ZNetView>();
movement.m_nview.m_owned = true;
movement.m_speed = 4f;
movement.m_user = player.GetPlayerID();
WearNTear piece = new GameObject().AddComponent<WearNTear>();
piece.transform.parent = raft.transform;

// As the loader does: the plugin on a GameObject of its own, its config from BepInEx/config.
ValheimanRaftBridgePlugin plugin = new GameObject().AddComponent<ValheimanRaftBridgePlugin>();

// Ten frames a second; every 5 s the raft's values are printed.
for (int frame = 1; frame <= 300; frame++)
{
    Time.Step(0.1f);
    Steer(frame % 50 == 0);
}
Hit();

UnityEngine.Object.Destroy(plugin);
Console.WriteLine("Plugin destroyed.");
Steer(true);
Hit();

// What the raft mod asks each frame while someone steers.
void Steer(bool print)
{
    movement.UpdateShipWheelTurningSpeed();
    float sail = movement.GetSailForce(10f, 1f);
    float rudder = movement.GetRudderForcePerSpeed();
    bool wind = movement.IsWindControllActive();
    if (print)
    {
        Console.WriteLine(Invariant($"t = {Time.time,4:0.0} s: sail force {sail:0.00}, rudder force {rudder:0.00}, wheel turning speed {movement.m_rudderSpeed:0.00}, wind control {(wind ? "on" : "off")}"));
    }
}

void Hit()
{
    HitData hit = new HitData();
    hit.m_damage.m_blunt = 100f;
    float before = piece.m_health;
    piece.RPC_Damage(0L, hit);
    ZDO zdo = movement.m_nview.GetZDO();
    Console.WriteLine(Invariant($"A hit of 100 took {before - piece.m_health:0.00} off the piece; on the raft's ZDO: damage scale {zdo.GetFloat("ValheimanRaft_ShipDamageMult", 1f):0.00}, published by player {zdo.GetLong("ValheimanRaft_ShipDamageUser", 0L)}"));
}
