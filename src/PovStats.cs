/*
 * Looks up the passive-tree types Progress, StatSet and Stat by reflection once in TryResolve,
 * caching getters, the StatSet.Get(Stat) method and four Stat enum values. It then exposes each
 * stat as a float property that reads live on every access. Three stats go through the static
 * Progress.Current and its Stats set, while ship damage taken goes through the static
 * TradeMechanics.S set. When a resolved piece is null, its property reads 0.
 */
using System;
using System.Reflection;
using BepInEx.Logging;

namespace ValheimanRaftBridge
{
    // Reads Path of Valheiman's own stat values by reflection:
    //   Ship Speed       -> Stat.SailSpeedPct
    //   Ship Handling    -> Stat.SailControlPct
    //   Minor Tailwind   -> Stat.SmallTailwindChance
    //   Damage Taken     -> Stat.ShipDamageTakenPct (from TradeMechanics.S)
    internal sealed class PovStats
    {
        /// <summary>
        /// Progress.Current and TradeMechanics.S are invoked with a null target, so they are
        /// static. _progressStats takes the Progress instance that Current returns.
        /// </summary>
        private Func<object, object> _progressCurrent;
        private Func<object, object> _progressStats;
        private Func<object, object> _tradeStats;
        /// <summary>
        /// StatSet.Get with one Stat argument. TryResolve accepts it only when it returns float,
        /// which is what the cast in Read relies on.
        /// </summary>
        private MethodInfo _statGet;
        /// <summary>
        /// Boxed Stat enum values, or null when the installed enum lacks that name. A null id makes
        /// its property read 0.
        /// </summary>
        private object _sailSpeed;
        private object _sailControl;
        private object _tailwindChance;
        private object _shipDamageTaken;

        public bool Ready { get; private set; }

        public bool TryResolve(ManualLogSource log)
        {
            Type progressType = Reflect.FindType("PassiveTree.Progress");
            Type statSetType = Reflect.FindType("PassiveTree.StatSet");
            Type statType = Reflect.FindType("PassiveTree.Stat");
            // Stat must be an enum because EnumValue parses the ids from its member names.
            if (progressType == null || statSetType == null || statType == null || statType.IsEnum == false)
            {
                log.LogWarning("Path of Valheiman not found; sailing bonuses will not apply to rafts.");
                return false;
            }

            _progressCurrent = Reflect.Getter(progressType, "Current");
            _progressStats = Reflect.Getter(progressType, "Stats");
            _statGet = Reflect.Method(statSetType, "Get", statType);

            Type tradeType = Reflect.FindType("PassiveTree.TradeMechanics");
            // TradeMechanics is optional. Without it only ship damage taken reads 0, and the other
            // stats still resolve.
            _tradeStats = tradeType != null ? Reflect.Getter(tradeType, "S") : null;

            _sailSpeed = EnumValue(statType, "SailSpeedPct");
            _sailControl = EnumValue(statType, "SailControlPct");
            _tailwindChance = EnumValue(statType, "SmallTailwindChance");
            _shipDamageTaken = EnumValue(statType, "ShipDamageTakenPct");
            // Missing enum values and a missing trade getter are tolerated here. Only the Progress
            // path and a float-returning Get are required for Ready.
            if (_progressCurrent == null || _progressStats == null || _statGet == null || _statGet.ReturnType != typeof(float))
            {
                log.LogWarning("This Path of Valheiman version stores its stats differently than expected; bridge disabled.");
                return false;
            }

            Ready = true;
            // Damage taken is reported as found only when both its enum value and the
            // TradeMechanics getter exist.
            log.LogInfo(
                "Path of Valheiman found: ship speed " + Found(_sailSpeed)
                + ", handling " + Found(_sailControl)
                + ", tailwind " + Found(_tailwindChance)
                + ", ship damage taken " + Found(_shipDamageTaken != null && _tradeStats != null ? _shipDamageTaken : null)
                + ".");
            return true;
        }

        public float SailSpeed { get { return ProgressStat(_sailSpeed); } }
        public float SailControl { get { return ProgressStat(_sailControl); } }
        public float TailwindChance { get { return ProgressStat(_tailwindChance); } }

        // Read from TradeMechanics.S. -0.5 = 50% less damage taken.
        public float ShipDamageTaken { get { return Read(_tradeStats?.Invoke(null), _shipDamageTaken); } }

        /// <summary>
        /// Returns 0 before a successful TryResolve, for a missing stat id, or while
        /// Progress.Current is null.
        /// </summary>
        private float ProgressStat(object statId)
        {
            if (Ready == false || statId == null)
            {
                return 0f;
            }
            object current = _progressCurrent(null);
            return current != null ? Read(_progressStats(current), statId) : 0f;
        }

        private float Read(object statSet, object statId)
        {
            if (statSet == null || statId == null || _statGet == null)
            {
                return 0f;
            }
            return (float)_statGet.Invoke(statSet, new[] { statId });
        }

        private static object EnumValue(Type enumType, string name)
        {
            try
            {
                // IsDefined guards Parse, and the catch turns any other failure into null.
                return Enum.IsDefined(enumType, name) ? Enum.Parse(enumType, name) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string Found(object o) { return o != null ? "yes" : "missing"; }
    }
}
