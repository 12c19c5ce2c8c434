// Stand-in for the raft mod's controllers that the plugin reaches by reflection and hooks, not the
// mod: only the probed members, with plain formulas and the state behind them.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ValheimVehicles.Controllers
{
    public class VehicleMovementController : MonoBehaviour
    {
        public ZNetView m_nview;
        // The id of the player at the wheel; 0 when nobody steers.
        public long m_user;
        public float m_baseRudderSpeed = 1f;
        public float m_rudderSpeed;
        public float m_speed;
        // The raft's own wind control.
        public bool m_windControl;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetSailForce(float sailArea, float windStrength)
        {
            return sailArea * windStrength;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetRudderForcePerSpeed()
        {
            return m_speed * 0.5f;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateShipWheelTurningSpeed()
        {
            m_rudderSpeed = m_baseRudderSpeed;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsWindControllActive()
        {
            return m_windControl;
        }

        public long GetUser() { return m_user; }
    }

    // Pieces hang under this controller's transform.
    public class VehiclePiecesController : MonoBehaviour
    {
        public VehicleMovementController MovementController;
    }
}
