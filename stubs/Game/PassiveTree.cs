// Stand-in for the passive-tree mod's stat store that the plugin reads by reflection, not the mod:
// only the probed members and the state behind them.
using System.Collections.Generic;

namespace PassiveTree
{
    public enum Stat
    {
        SailSpeedPct,
        SailControlPct,
        SmallTailwindChance,
        ShipDamageTakenPct,
    }

    public class StatSet
    {
        private readonly Dictionary<Stat, float> _values = new Dictionary<Stat, float>();

        // 0 where unset.
        public float Get(Stat stat)
        {
            float value;
            return _values.TryGetValue(stat, out value) ? value : 0f;
        }

        public void Set(Stat stat, float value) { _values[stat] = value; }
    }

    public class Progress
    {
        // Null until progress exists.
        public static Progress Current;

        public StatSet Stats = new StatSet();
    }

    public static class TradeMechanics
    {
        public static StatSet S = new StatSet();
    }
}
