/*
 * This plugin entry point first resolves the raft and passive-tree reflection layers in Awake; if
 * both succeed, it installs Harmony hooks on the raft's movement controller and on piece damage.
 * Update recomputes the perk values every half second in Refresh. The Hooks methods run when the
 * game calls the patched methods, read those values through the static Instance, and report
 * steering back through NoteHelm. Refresh treats a raft as the local helm only while the hooks
 * have noted it within the last 1.5 s, and only then publishes the damage scale and rolls
 * tailwinds. Each hook switches itself off permanently after its first exception.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ValheimanRaftBridge
{
    // Bridges Path of Valheiman's sailing perks (Ship Speed, Ship Handling, Minor Tailwind, Ship
    // Damage Taken) to ValheimRAFT rafts while the local player steers them.
    //
    // The damage scale is published on the raft's ZDO so that other machines can scale hits on
    // pieces by the helmsman's value; that only takes effect where this plugin is installed.
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(ValheimRaftGuid, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(PathOfValheimanGuid, BepInDependency.DependencyFlags.HardDependency)]
    public sealed class ValheimanRaftBridgePlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "misadex.valheimanraftbridge";
        public const string PluginName = "Valheiman Raft Bridge";
        public const string PluginVersion = "1.1.1";
        /// <summary>
        /// Both dependencies are declared hard, so BepInEx does not load this plugin without them.
        /// </summary>
        public const string ValheimRaftGuid = "zolantris.ValheimRAFT";
        public const string PathOfValheimanGuid = "treextr.pathofvalheiman";

        // Handling bonus cap (+60%).
        private const float MaxHandlingBonus = 0.6f;
        // Lowest damage scale that is applied.
        private const float MinDamageMultiplier = 0.05f;
        /// <summary>
        /// Both values are in seconds of Time.time. Because a roll happens every 10 s and a success
        /// lasts 15 s, consecutive successes overlap and keep the wind going.
        /// </summary>
        private const float TailwindRollInterval = 10f;
        private const float TailwindDuration = 15f;

        /// <summary>
        /// The hooks reach the plugin through this static handle. It is set in Awake and cleared in
        /// OnDestroy only if it still points at this instance.
        /// </summary>
        internal static ValheimanRaftBridgePlugin Instance;

        internal readonly RaftApi Raft = new RaftApi();
        internal readonly PovStats Pov = new PovStats();
        /// <summary>
        /// Used only by the tailwind roll in UpdateTailwind.
        /// </summary>
        private readonly System.Random _random = new System.Random();

        private ConfigEntry<bool> _sailSpeed;
        private ConfigEntry<float> _sailSpeedCap;
        private ConfigEntry<bool> _rudderSpeed;
        private ConfigEntry<bool> _handling;
        private ConfigEntry<bool> _tailwind;
        private ConfigEntry<bool> _shipDamage;

        private Harmony _harmony;

        // Fraction terms (0.5 = +50%).
        internal long LocalPlayerId;
        /// <summary>
        /// Refresh writes these and the hooks read them in between, so a hook may see values up to
        /// half a second old.
        /// </summary>
        internal float SailBonus;
        internal float HandlingBonus;
        internal bool BoostActive;
        internal float TailwindChance;
        // Vehicle damage scale published to ZDO; 1 = unchanged.
        internal float DamageMultiplier = 1f;

        /// <summary>
        /// Holds the Time.time of the next allowed Refresh. It starts at 0, so the first Update
        /// after resolving refreshes at once.
        /// </summary>
        private float _nextRefresh;
        // When the local player was last seen steering through one of the hooks.
        private float _helmSeenAt = float.MinValue;
        // The raft we last saw being steered by the local player.
        private object _helmVehicle;
        /// <summary>
        /// The raft the tailwind roll clock belongs to. It is null when no tailwind is being
        /// tracked.
        /// </summary>
        private object _tailwindVehicle;
        /// <summary>
        /// The tailwind counts as active while Time.time is below this value; 0 means none.
        /// </summary>
        private float _tailwindUntil;
        private float _nextTailwindRoll;

        internal ManualLogSource Log { get { return Logger; } }

        internal bool SailSpeedEnabled { get { return _sailSpeed.Value; } }
        /// <summary>
        /// The rudder boost needs the ship speed option on as well as its own option.
        /// </summary>
        internal bool RudderSpeedEnabled { get { return _sailSpeed.Value && _rudderSpeed.Value; } }
        internal bool HandlingEnabled { get { return _handling.Value; } }
        internal bool ShipDamageEnabled { get { return _shipDamage.Value; } }

        private void Awake()
        {
            Instance = this;

            _sailSpeed = Config.Bind("1 - Perks", "Ship Speed", true,
                "Path of Valheiman's 'ship speed while you are at the helm' boosts your raft's sails (up to Ship Speed Cap Percent).");
            // Refresh reads the cap each time it runs, so an edited value applies within half a
            // second. The accepted range is 0 to 500.
            _sailSpeedCap = Config.Bind("1 - Perks", "Ship Speed Cap Percent", 50f,
                new ConfigDescription(
                    "Highest ship speed bonus that counts on a raft, in percent. Path of Valheiman uses 40 on vanilla ships.",
                    new AcceptableValueRange<float>(0f, 500f)
                ));
            _rudderSpeed = Config.Bind("1 - Perks", "Ship Speed Boosts Rudder", true,
                "Ship speed also boosts the raft's rudder push (rowing, reverse, and ValheimRAFT's Rudder Half/Full Speed), not just the sails.");
            _handling = Config.Bind("1 - Perks", "Ship Handling", true,
                "Path of Valheiman's 'ship handling while you are at the helm' makes the raft's wheel respond faster (capped at +60%).");
            _tailwind = Config.Bind("1 - Perks", "Minor Tailwind", true,
                "Path of Valheiman's minor tailwind chance can give your raft a following wind for 15 seconds (rolled every 10 seconds).");
            _shipDamage = Config.Bind("1 - Perks", "Ship Damage Taken", true,
                "The Shipwright 'damage taken by the ship while you are at the helm' applies to your raft's pieces. Pieces owned by another player's game only get it if that player has this addon too.");

            // If either resolve fails, _harmony stays null and no hooks are installed. Update then
            // stays idle because a Ready flag is false, and OnDestroy has nothing to unpatch.
            if (!Raft.TryResolve(Logger))
            {
                return;
            }
            if (!Pov.TryResolve(Logger))
            {
                return;
            }

            _harmony = new Harmony(PluginGuid);
            // Patch logs and skips a null target, so these calls need no guard. The handling and
            // damage hooks are additionally gated on CanBoostHandling and CanShareDamage because
            // their bodies use other members besides the patched method.
            Patch(Raft.GetSailForce, prefix: "SailForcePrefix", what: "sail force (ship speed)");
            Patch(Raft.RudderForce, postfix: "RudderForcePostfix", what: "rudder push (ship speed on the rudder)");
            if (Raft.CanBoostHandling)
            {
                Patch(Raft.WheelTurningSpeed, postfix: "WheelTurningSpeedPostfix", what: "wheel turning speed (ship handling)");
            }
            else
            {
                Logger.LogWarning("Ship handling: ValheimRAFT's wheel speed members not found; skipped.");
            }
            Patch(Raft.WindControlActive, postfix: "WindControlPostfix", what: "wind control (minor tailwind)");
            if (Raft.CanShareDamage)
            {
                // Prefix, so the hit is scaled before RPC_Damage applies it.
                Patch(Raft.WearNTearDamage, prefix: "DamagePrefix", what: "piece damage (ship damage taken)");
            }
            else
            {
                Logger.LogWarning("Ship damage taken: required members not found; skipped.");
            }
        }

        /// <summary>
        /// prefix and postfix name static methods on Hooks. A failed patch is logged and leaves
        /// only that perk unhooked, without affecting the others.
        /// </summary>
        private void Patch(MethodInfo target, string prefix = null, string postfix = null, string what = "")
        {
            if (target == null)
            {
                Logger.LogWarning("Could not find ValheimRAFT's " + what + "; that perk will not apply to rafts.");
                return;
            }

            try
            {
                _harmony.Patch(target,
                    prefix: prefix != null ? new HarmonyMethod(typeof(Hooks), prefix) : null,
                    postfix: postfix != null ? new HarmonyMethod(typeof(Hooks), postfix) : null);
                Logger.LogInfo("Hooked " + what + ".");
            }
            catch (Exception e)
            {
                Logger.LogError("Failed to hook " + what + ": " + e.Message);
            }
        }

        private void Update()
        {
            if (!Raft.Ready || !Pov.Ready)
            {
                return;
            }

            // Time.time is scaled game time, so the refresh throttle and the tailwind timers
            // follow it.
            float now = Time.time;
            if (now < _nextRefresh)
            {
                return;
            }
            _nextRefresh = now + 0.5f;

            try
            {
                // _nextRefresh has already been advanced, so a throwing refresh is retried after
                // 0.5 s instead of every frame.
                Refresh(now);
            }
            catch (Exception e)
            {
                Logger.LogWarning("Refresh failed (will retry): " + e.Message);
            }
        }

        private void Refresh(float now)
        {
            LocalPlayerId = Raft.LocalPlayerId();

            // With no spawned local player, every perk resets to neutral: no bonuses, damage scale
            // 1 and no tailwind.
            if (LocalPlayerId == 0)
            {
                SailBonus = HandlingBonus = TailwindChance = 0f;
                BoostActive = false;
                DamageMultiplier = 1f;
                EndTailwind();
                return;
            }

            // PoV stats are read live, so respec and buff changes take effect here.
            SailBonus = Math.Min(_sailSpeedCap.Value / 100f, Pov.SailSpeed);
            HandlingBonus = Math.Min(MaxHandlingBonus, Pov.SailControl);
            // BoostActive gates the sail, rudder and handling hooks. Each hook then applies its
            // own bonus.
            BoostActive = SailBonus > 0f || HandlingBonus > 0f;
            // The chance is clamped to 0..1 because it is compared with NextDouble.
            TailwindChance = Clamp01(Pov.TailwindChance);

            float damageTaken = Pov.ShipDamageTaken;
            // Example: a damage taken of -0.5 gives 1 + -0.5 = 0.5, which halves the damage. A
            // value of -0.98 would give 0.02 and is raised to the 0.05 floor. Exactly 0 yields 1
            // directly.
            DamageMultiplier = damageTaken != 0f ? Math.Max(MinDamageMultiplier, 1f + damageTaken) : 1f;

            // Keep the raft we were just steering while the hooks saw us at the helm within the
            // last 1.5 s and it still names the local player as its user.
            bool stillSteering = _helmVehicle != null
                && (now - _helmSeenAt < 1.5f)
                && IsLocalHelmsman(_helmVehicle);
            // Losing the helm drops the raft and the tailwind. Nothing is published in that case,
            // so the ZDO keeps its last written value.
            if (stillSteering == false)
            {
                _helmVehicle = null;
                EndTailwind();
                return;
            }

            if (_shipDamage.Value)
            {
                // Publish writes only while this machine owns the raft's network view, and it
                // skips unchanged values, so calling it every refresh is cheap.
                Raft.Publish(_helmVehicle, LocalPlayerId, DamageMultiplier);
            }
            UpdateTailwind(now);
        }

        /// <summary>
        /// This runs only while the local player is steering. The first call for a raft only starts
        /// the clock, so a tailwind can begin no sooner than one roll interval after taking the
        /// helm, checked at the 0.5 s refresh granularity.
        /// </summary>
        private void UpdateTailwind(float now)
        {
            if (!_tailwind.Value || TailwindChance <= 0f)
            {
                EndTailwind();
                return;
            }

            // A new raft resets the roll clock.
            if (_tailwindVehicle != _helmVehicle)
            {
                _tailwindVehicle = _helmVehicle;
                _tailwindUntil = 0f;
                _nextTailwindRoll = now + TailwindRollInterval;
                return;
            }

            if (now < _nextTailwindRoll)
            {
                return;
            }
            _nextTailwindRoll = now + TailwindRollInterval;
            // Example: with a chance of 0.25, about one roll in four succeeds. A success while the
            // wind is already blowing moves the end time to now plus 15 s rather than adding to
            // it, and it logs only when the wind was idle.
            if (_random.NextDouble() < TailwindChance)
            {
                bool wasIdle = now >= _tailwindUntil;
                _tailwindUntil = now + TailwindDuration;
                if (wasIdle)
                {
                    Logger.LogInfo("Minor tailwind on your raft for " + TailwindDuration.ToString() + " s.");
                }
            }
        }

        private void EndTailwind()
        {
            // Clearing the raft also makes the next UpdateTailwind restart the roll clock.
            _tailwindVehicle = null;
            _tailwindUntil = 0;
        }

        internal bool IsLocalHelmsman(object movement)
        {
            // A zero local id never matches, so an unmanned raft that reports helmsman 0 is never
            // treated as locally steered.
            return LocalPlayerId != 0 && Raft.Helmsman(movement) == LocalPlayerId;
        }

        /// <summary>
        /// The sail and wheel hooks call this. Refresh keeps the raft as steered only if this was
        /// called within the last 1.5 s.
        /// </summary>
        internal void NoteHelm(object movement)
        {
            _helmVehicle = movement;
            _helmSeenAt = Time.time;
        }

        internal bool TailwindActiveFor(object movement)
        {
            // The check is per raft and per call. A tailwind rolled on one raft never enables wind
            // control on another, and it stops as soon as the local player leaves the helm.
            return _tailwind.Value
                && _tailwindVehicle != null
                && _tailwindVehicle == movement
                && Time.time < _tailwindUntil
                && IsLocalHelmsman(movement);
        }

        private static float Clamp01(float v) { return v < 0 ? 0 : (v > 1 ? 1 : v); }

        /// <summary>
        /// UnpatchSelf removes only the patches made under this plugin's Harmony id.
        /// </summary>
        private void OnDestroy()
        {
            if (_harmony != null)
            {
                _harmony.UnpatchSelf();
            }
            if (ReferenceEquals(Instance, this))
            {
                Instance = null;
            }
        }
    }

    /// <summary>
    /// These are the Harmony patch bodies, which Patch looks up by method name. Harmony binds
    /// __instance, __result and __0 by their special names and hit by the target's parameter name,
    /// so these parameter names must stay as they are.
    /// </summary>
    internal static class Hooks
    {
        /// <summary>
        /// These flags are static and never reset, so a hook that has switched itself off stays off
        /// while the plugin is loaded.
        /// </summary>
        private static bool _rudderBroken;
        private static bool _sailBroken;
        private static bool _wheelBroken;
        private static bool _windBroken;
        private static bool _damageBroken;

        // Scales the sail force argument while the local player steers.
        public static void SailForcePrefix(object __instance, ref float __0)
        {
            if (_sailBroken)
            {
                return;
            }
            ValheimanRaftBridgePlugin plugin = ValheimanRaftBridgePlugin.Instance;
            if (plugin == null)
            {
                return;
            }
            try
            {
                // NoteHelm runs even when the speed option is off or the bonus is zero. Refresh
                // depends on it to track the helm for publishing and tailwind.
                if (!plugin.IsLocalHelmsman(__instance))
                {
                    return;
                }
                plugin.NoteHelm(__instance);
                if (plugin.SailSpeedEnabled && plugin.BoostActive)
                {
                    // Example: a bonus of 0.5 turns a sail force argument of 2 into 3.
                    __0 *= 1f + plugin.SailBonus;
                }
            }
            catch (Exception e)
            {
                _sailBroken = true;
                plugin.Log.LogError("Ship speed hook disabled: " + e.Message);
            }
        }

        // Scales the rudder force per speed with the ship speed bonus.
        public static void RudderForcePostfix(object __instance, ref float __result)
        {
            if (_rudderBroken)
            {
                return;
            }
            ValheimanRaftBridgePlugin plugin = ValheimanRaftBridgePlugin.Instance;
            if (plugin == null || !plugin.RudderSpeedEnabled)
            {
                return;
            }
            try
            {
                // This hook never calls NoteHelm, so rudder use alone does not count as being at
                // the helm. Example with a bonus of 0.5: a result of 0.4 becomes max(0.4, 1) * 1.5
                // = 1.5, and 2 becomes 3.
                if (!plugin.BoostActive || plugin.SailBonus <= 0f || !plugin.IsLocalHelmsman(__instance))
                {
                    return;
                }
                // max(_, 1) gives a resting ship a base for the boost.
                __result = Math.Max(__result, 1f) * (1f + plugin.SailBonus);
            }
            catch (Exception e)
            {
                _rudderBroken = true;
                plugin.Log.LogError("Rudder speed hook disabled: " + e.Message);
            }
        }

        public static void WheelTurningSpeedPostfix(object __instance)
        {
            if (_wheelBroken)
            {
                return;
            }
            ValheimanRaftBridgePlugin plugin = ValheimanRaftBridgePlugin.Instance;
            if (plugin == null)
            {
                return;
            }
            try
            {
                if (!plugin.IsLocalHelmsman(__instance))
                {
                    return;
                }
                plugin.NoteHelm(__instance);
                // As in the sail hook, the helm is noted before the option and bonus checks.
                if (!plugin.HandlingEnabled || !plugin.BoostActive)
                {
                    return;
                }

                // Example: a handling bonus of 0.6 turns a rudder speed of 10, just set by the
                // original method, into 16.
                RaftApi raft = plugin.Raft;
                // Reapplied after every turning-speed update.
                raft.SetRudderSpeed(__instance, raft.RudderSpeed(__instance) * (1f + plugin.HandlingBonus));
            }
            catch (Exception e)
            {
                _wheelBroken = true;
                plugin.Log.LogError("Ship handling hook disabled: " + e.Message);
            }
        }

        // Forces wind control on while a tailwind is active for this raft.
        public static void WindControlPostfix(object __instance, ref bool __result)
        {
            // An already-true result is left alone, so this hook can only turn wind control on,
            // never off.
            if (__result || _windBroken)
            {
                return;
            }
            ValheimanRaftBridgePlugin plugin = ValheimanRaftBridgePlugin.Instance;
            if (plugin == null)
            {
                return;
            }
            try
            {
                if (plugin.TailwindActiveFor(__instance))
                {
                    __result = true;
                }
            }
            catch (Exception e)
            {
                _windBroken = true;
                plugin.Log.LogError("Tailwind hook disabled: " + e.Message);
            }
        }

        // Scales hits on raft pieces by the current helmsman's damage scale.
        public static void DamagePrefix(Component __instance, object hit)
        {
            if (_damageBroken || hit == null)
            {
                return;
            }
            ValheimanRaftBridgePlugin plugin = ValheimanRaftBridgePlugin.Instance;
            if (plugin == null || !plugin.ShipDamageEnabled)
            {
                return;
            }
            try
            {
                RaftApi raft = plugin.Raft;
                // Pieces that are not on a raft have no movement controller: nothing to scale.
                object movement = raft.MovementFor(__instance.transform);
                // IsDead catches a destroyed controller that still compares non-null as a plain
                // object.
                if (movement == null || RaftApi.IsDead(movement))
                {
                    return;
                }
                long helmsman = raft.Helmsman(movement);
                // A raft with no helmsman takes unscaled damage.
                if (helmsman == 0)
                {
                    return;
                }
                // The local helmsman uses our own scale; anyone else's comes off the ZDO.
                float mult = helmsman == plugin.LocalPlayerId
                    ? plugin.DamageMultiplier
                    : raft.PublishedDamage(movement, helmsman);
                // A scale that is not positive, or within 0.0001 of 1, leaves the hit untouched.
                // Otherwise Modify scales the hit's damage; a scale of 0.5, for example, halves it
                // before RPC_Damage runs.
                if (mult > 0f && Math.Abs(mult - 1f) > 0.0001f)
                {
                    raft.ScaleDamage(hit, mult);
                }
            }
            catch (Exception e)
            {
                _damageBroken = true;
                plugin.Log.LogError("Ship damage hook disabled: " + e.Message);
            }
        }
    }
}
