using System;
using System.Reflection;
using UnityEngine;
using BepInEx.Logging;

namespace ValheimanRaftBridge
{
    // ValheimRAFT and game members used by the bridge, resolved by reflection:
    //   VehicleMovementController - GetSailForce(float), GetRudderForcePerSpeed(),
    //     UpdateShipWheelTurningSpeed(), IsWindControllActive(), GetUser(), m_rudderSpeed, m_nview.
    //   VehiclePiecesController.MovementController.
    //   WearNTear.RPC_Damage(long, HitData), HitData.m_damage.Modify(float).
    //   Player.m_localPlayer / GetPlayerID(), ZNetView and ZDO accessors.
    internal sealed class RaftApi
    {
        public Type MovementType;
        public Type PiecesType;
        public MethodInfo GetSailForce;
        public MethodInfo WheelTurningSpeed;
        public MethodInfo RudderForce;
        public MethodInfo WindControlActive;

        private MethodInfo _getUser;
        private FieldInfo _rudderSpeed;
        private Func<object, object> _netView;
        private Func<object, object> _piecesToMovement;
        private FieldInfo _localPlayer;
        private MethodInfo _getPlayerId;

        public MethodInfo WearNTearDamage;
        private FieldInfo _hitDamage;
        private MethodInfo _damageModify;

        private MethodInfo _nviewGetZdo;
        private MethodInfo _nviewIsOwner;
        private MethodInfo _zdoGetFloat;
        private MethodInfo _zdoGetLong;
        private MethodInfo _zdoSetFloat;
        private MethodInfo _zdoSetLong;

        // Our ZDO keys: the helmsman's damage scale and who published it.
        public const string DamageKey = "ValheimanRaft_ShipDamageMult";
        public const string DamageUserKey = "ValheimanRaft_ShipDamageUser";

        public bool Ready { get; private set; }

        public bool TryResolve(ManualLogSource log)
        {
            // This tries the full name first, then any type with that simple name in an assembly
            // whose name contains "Valheim", ignoring case.
            MovementType = Reflect.FindType("ValheimVehicles.Controllers.VehicleMovementController")
                ?? Reflect.FindTypeByName("VehicleMovementController", "Valheim");
            PiecesType = Reflect.FindType("ValheimVehicles.Controllers.VehiclePiecesController")
                ?? Reflect.FindTypeByName("VehiclePiecesController", "Valheim");
            Type playerType = Reflect.FindType("Player");
            if (MovementType == null || PiecesType == null || playerType == null)
            {
                log.LogWarning("ValheimRAFT not found; nothing to bridge.");
                return false;
            }

            // Each targeted member is optional: absent ones just skip their perk.
            GetSailForce = Reflect.MethodWithFirstParam(MovementType, "GetSailForce", typeof(float));
            WheelTurningSpeed = Reflect.Method(MovementType, "UpdateShipWheelTurningSpeed");
            RudderForce = Reflect.Method(MovementType, "GetRudderForcePerSpeed");
            // The rudder hook only handles a float result.
            if (RudderForce != null && RudderForce.ReturnType != typeof(float))
            {
                RudderForce = null;
            }
            WindControlActive = Reflect.Method(MovementType, "IsWindControllActive");
            // The wind postfix writes a bool result, so any other return type drops the hook.
            if (WindControlActive != null && WindControlActive.ReturnType != typeof(bool))
            {
                WindControlActive = null;
            }
            _getUser = Reflect.Method(MovementType, "GetUser");
            if (_getUser != null && _getUser.ReturnType != typeof(long))
            {
                _getUser = null; // guard against a signature change in a ValheimRAFT update
            }
            _rudderSpeed = Reflect.Field(MovementType, "m_rudderSpeed");
            // RudderSpeed and SetRudderSpeed cast and store floats, so any other field type turns
            // off handling.
            if (_rudderSpeed != null && _rudderSpeed.FieldType != typeof(float))
            {
                _rudderSpeed = null;
            }
            // m_nview may be a field or a property. Getter accepts either.
            _netView = Reflect.Getter(MovementType, "m_nview");
            _piecesToMovement = Reflect.Getter(PiecesType, "MovementController");
            _localPlayer = Reflect.Field(playerType, "m_localPlayer");
            _getPlayerId = Reflect.Method(playerType, "GetPlayerID");

            Type wearType = Reflect.FindType("WearNTear");
            Type hitType = Reflect.FindType("HitData");
            if (wearType != null && hitType != null)
            {
                WearNTearDamage = Reflect.Method(wearType, "RPC_Damage", typeof(long), hitType);
                _hitDamage = Reflect.Field(hitType, "m_damage");
                if (_hitDamage != null)
                {
                    _damageModify = Reflect.Method(_hitDamage.FieldType, "Modify", typeof(float));
                }
            }

            Type zNetView = Reflect.FindType("ZNetView");
            Type zdoType = Reflect.FindType("ZDO");
            if (zNetView != null && zdoType != null)
            {
                _nviewGetZdo = Reflect.Method(zNetView, "GetZDO");
                _nviewIsOwner = Reflect.Method(zNetView, "IsOwner");
                // These use the overloads that take a key and a default, so keys that were never
                // written read as unpublished.
                _zdoGetFloat = Reflect.Method(zdoType, "GetFloat", typeof(string), typeof(float));
                _zdoGetLong = Reflect.Method(zdoType, "GetLong", typeof(string), typeof(long));
                _zdoSetFloat = Reflect.Method(zdoType, "Set", typeof(string), typeof(float));
                _zdoSetLong = Reflect.Method(zdoType, "Set", typeof(string), typeof(long));
            }

            // The helmsman question is a hard requirement; everything else degrades member by member.
            if (_getUser == null || _localPlayer == null || _getPlayerId == null)
            {
                log.LogWarning("This ValheimRAFT version doesn't expose who is steering; bridge disabled.");
                return false;
            }

            Ready = true;
            return true;
        }

        public bool CanBoostHandling { get { return WheelTurningSpeed != null && _rudderSpeed != null; } }
        public bool CanShareDamage
        {
            get { return WearNTearDamage != null && _hitDamage != null && _damageModify != null && _piecesToMovement != null; }
        }
        public bool CanPublish
        {
            get { return _netView != null && _nviewGetZdo != null && _nviewIsOwner != null && _zdoGetFloat != null && _zdoGetLong != null && _zdoSetFloat != null && _zdoSetLong != null; }
        }

        // 0 when no Player is spawned yet.
        public long LocalPlayerId()
        {
            UnityEngine.Object player = _localPlayer.GetValue(null) as UnityEngine.Object;
            // "as" plus Unity's != null turns a destroyed player into 0 as well as a missing one.
            return player != null ? (long)_getPlayerId.Invoke(player, null) : 0L;
        }

        // 0 for a destroyed controller, otherwise whatever GetUser() reports.
        // Destroyed Unity objects still pass a plain `!= null`, hence IsDead.
        public long Helmsman(object movement)
        {
            // The cast to long holds because TryResolve dropped GetUser when it returns anything
            // else.
            return IsDead(movement) ? 0L : (long)_getUser.Invoke(movement, null);
        }

        public float RudderSpeed(object movement) { return (float)_rudderSpeed.GetValue(movement); }
        public void SetRudderSpeed(object movement, float value) { _rudderSpeed.SetValue(movement, value); }

        // Walk up the hierarchy to the raft's pieces controller; null when the piece isn't on one.
        public object MovementFor(Transform piece)
        {
            int n = 0;
            // The walk stops after 32 ancestors, so a deep or unusual hierarchy returns null.
            for (Transform t = piece; t != null && n < 32; t = t.parent, n++)
            {
                Component pieces = t.GetComponent(PiecesType);
                if (pieces != null)
                {
                    return _piecesToMovement(pieces);
                }
            }
            return null;
        }

        // Modifies the boxed m_damage and writes it back into the hit.
        public void ScaleDamage(object hit, float multiplier)
        {
            // If m_damage is a value type, GetValue hands back a boxed copy. Modify changes only
            // that box, so without the SetValue the hit keeps its old damage.
            object damage = _hitDamage.GetValue(hit);
            _damageModify.Invoke(damage, new object[] { multiplier });
            _hitDamage.SetValue(hit, damage);
        }

        // Publish the helmsman's scale to this ship's ZDO, but only while we own it; unchanged
        // values are not written again.
        public void Publish(object movement, long playerId, float damageMultiplier)
        {
            object zdo = OwnedZdo(movement);
            if (zdo == null)
            {
                return;
            }
            // The defaults 0 and 1 make a fresh ZDO count as unpublished. Matching values skip the
            // write, so nothing is rewritten every refresh.
            if ((long)_zdoGetLong.Invoke(zdo, new object[] { DamageUserKey, 0L }) == playerId
                && Math.Abs((float)_zdoGetFloat.Invoke(zdo, new object[] { DamageKey, 1f }) - damageMultiplier) < 0.0001f)
            {
                return;
            }
            _zdoSetFloat.Invoke(zdo, new object[] { DamageKey, damageMultiplier });
            _zdoSetLong.Invoke(zdo, new object[] { DamageUserKey, playerId });
        }

        // The helmsman's published damage for this ship. 1 if nothing was published by them.
        public float PublishedDamage(object movement, long helmsman)
        {
            // Without the ZDO members, rafts steered by other players take unscaled hits on this
            // machine.
            if (CanPublish == false)
            {
                return 1f;
            }
            object nview = _netView(movement);
            object zdo = nview != null ? _nviewGetZdo.Invoke(nview, null) : null;
            if (zdo == null)
            {
                return 1f;
            }
            // A scale published by anyone but the current helmsman is ignored.
            if ((long)_zdoGetLong.Invoke(zdo, new object[] { DamageUserKey, 0L }) != helmsman)
            {
                return 1f;
            }
            return (float)_zdoGetFloat.Invoke(zdo, new object[] { DamageKey, 1f });
        }

        // The ship's ZDO to write to - only when we own it.
        private object OwnedZdo(object movement)
        {
            if (CanPublish == false || IsDead(movement))
            {
                return null;
            }
            object nview = _netView(movement);
            if (nview == null || (bool)_nviewIsOwner.Invoke(nview, null) == false)
            {
                return null;
            }
            return _nviewGetZdo.Invoke(nview, null);
        }

        public static bool IsDead(object unityObject)
        {
            // The cast makes Unity's == apply. It is true for null, for non-Unity objects, and for
            // destroyed objects.
            return (unityObject as UnityEngine.Object) == null;
        }
    }
}
