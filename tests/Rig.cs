using System;
using System.IO;
using BepInEx;
using PassiveTree;
using UnityEngine;
using ValheimVehicles.Controllers;
using ValheimanRaftBridge;
using Xunit;

// The plugin instance and Harmony's patches are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValheimanRaftBridge.Tests
{
    // Plays the loader's and the game's part: the local player steers a raft with one piece, the
    // stats stand where the passive-tree mod keeps them, and the plugin is added to a GameObject
    // with its cfg in a folder of the test's own.
    internal sealed class Rig : IDisposable
    {
        public const long Me = 42;
        public const long Other = 7;
        public const string DamageKey = "ValheimanRaft_ShipDamageMult";
        public const string DamageUserKey = "ValheimanRaft_ShipDamageUser";

        public readonly Player Player;
        public readonly VehicleMovementController Movement;
        public readonly WearNTear Piece;
        public readonly ValheimanRaftBridgePlugin Plugin;

        public Rig(string cfg, params (Stat stat, float value)[] stats)
        {
            Paths.ConfigPath = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(Paths.ConfigPath, ValheimanRaftBridgePlugin.PluginGuid + ".cfg"), "[1 - Perks]\n" + cfg);
            Progress.Current = new Progress();
            TradeMechanics.S = new StatSet();
            foreach ((Stat stat, float value) in stats)
            {
                (stat == Stat.ShipDamageTakenPct ? TradeMechanics.S : Progress.Current.Stats).Set(stat, value);
            }
            Player = new GameObject().AddComponent<Player>();
            Player.m_playerID = Me;
            Player.m_localPlayer = Player;
            Movement = NewRaft(Me, out Piece);
            Plugin = new GameObject().AddComponent<ValheimanRaftBridgePlugin>();
        }

        public static VehicleMovementController NewRaft(long user, out WearNTear piece)
        {
            GameObject raft = new GameObject();
            VehicleMovementController movement = raft.AddComponent<VehicleMovementController>();
            raft.AddComponent<VehiclePiecesController>().MovementController = movement;
            movement.m_nview = raft.AddComponent<ZNetView>();
            movement.m_nview.m_owned = true;
            movement.m_user = user;
            piece = new GameObject().AddComponent<WearNTear>();
            piece.transform.parent = raft.transform;
            return movement;
        }

        // Frames of 0.1 s; while steering, the raft asks for its sail force each frame.
        public void Run(float seconds, bool steer = true)
        {
            for (float t = 0; t < seconds; t += 0.1f)
            {
                Time.Step(0.1f);
                if (steer)
                {
                    Sail();
                }
            }
        }

        public float Sail() { return Movement.GetSailForce(10f, 1f); }

        public ZDO Zdo { get { return Movement.m_nview.GetZDO(); } }

        // The damage a hit of 100 takes off the piece.
        public static float Hit(WearNTear piece)
        {
            HitData hit = new HitData();
            hit.m_damage.m_blunt = 100f;
            float before = piece.m_health;
            piece.RPC_Damage(0L, hit);
            return before - piece.m_health;
        }

        public void Dispose()
        {
            UnityEngine.Object.Destroy(Plugin.gameObject);
        }
    }
}
