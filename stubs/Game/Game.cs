// Stand-in for the game's own types that the plugin reaches by reflection (player, network data,
// hits and building pieces), not the game: only the probed members and the state behind them.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    public long m_playerID;

    public long GetPlayerID() { return m_playerID; }
}

// An object's shared network data; a key never set reads the default passed in.
public class ZDO
{
    private readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
    private readonly Dictionary<string, long> _longs = new Dictionary<string, long>();

    public float GetFloat(string name, float defaultValue)
    {
        float value;
        return _floats.TryGetValue(name, out value) ? value : defaultValue;
    }

    public long GetLong(string name, long defaultValue)
    {
        long value;
        return _longs.TryGetValue(name, out value) ? value : defaultValue;
    }

    public void Set(string name, float value) { _floats[name] = value; }
    public void Set(string name, long value) { _longs[name] = value; }
}

public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo = new ZDO();
    // Whether this machine owns m_zdo.
    public bool m_owned;

    public ZDO GetZDO() { return m_zdo; }
    public bool IsOwner() { return m_owned; }
}

public struct DamageTypes
{
    public float m_blunt;
    public float m_slash;
    public float m_pierce;
    public float m_fire;

    public void Modify(float multiplier)
    {
        m_blunt *= multiplier;
        m_slash *= multiplier;
        m_pierce *= multiplier;
        m_fire *= multiplier;
    }

    public float GetTotalDamage() { return m_blunt + m_slash + m_pierce + m_fire; }
}

public class HitData
{
    public DamageTypes m_damage;
}

public class WearNTear : MonoBehaviour
{
    public float m_health = 1000f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        m_health -= hit.m_damage.GetTotalDamage();
    }
}
