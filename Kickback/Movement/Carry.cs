using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using FistVR;
using Kickback.Core.Movement;
using UnityEngine;

namespace Kickback.Movement
{
    /// <summary>
    /// Works out how much the player is carrying and what that load does to movement.
    ///
    /// What is held in the hands counts at full weight.  What sits in a quickbelt slot counts at
    /// a fraction of it, since the body carries it rather than the arms.
    ///
    /// A firearm's weight comes from GunModel's spec and box mass, with a floor by size.  Any
    /// other item is weighed by its size.
    ///
    /// This runs at most four times a second, and each object's weight is cached.
    /// </summary>
    internal static class Carry
    {
        /// <summary>
        /// Items already counted in this scan, keyed by instance id.
        /// </summary>
        private static readonly HashSet<int> Seen = new HashSet<int>();

        /// <summary>
        /// Scratch for the log line, cleared and rebuilt each scan.
        /// </summary>
        private static readonly StringBuilder Parts = new StringBuilder(128);

        /// <summary>
        /// A scan runs at most once every 0.25 s, which is four times a second.
        /// </summary>
        private const float Interval = 0.25f;
        /// <summary>
        /// Upper bound for any one item's weight, applied after the size and gun figures.
        /// </summary>
        private const float MaxItemKg = 40f;

        private static float _next;
        /// <summary>
        /// Starting far from any real load makes the first scan always log: |0 - (-10)| = 10, which
        /// is at least 0.5.
        /// </summary>
        private static float _loggedKg = -10f;

        /// <summary>
        /// Weight in hand and on the belt, in kg.
        /// </summary>
        public static float Kg { get; private set; }

        /// <summary>
        /// Weight in the hands.
        /// </summary>
        public static float HandKg { get; private set; }

        /// <summary>
        /// Weight in the quickbelt, counted at part weight.
        /// </summary>
        public static float WornKg { get; private set; }

        /// <summary>
        /// What the carried weight does to movement.
        /// </summary>
        public static LoadEffect Effect { get; private set; } = Load.Evaluate(0, 0);

        /// <summary>
        /// Re-measure and apply the carry.
        /// </summary>
        public static void Tick()
        {
            if (UnityEngine.Time.time < _next)
            {
                return;
            }
            _next = UnityEngine.Time.time + Interval;

            var body = Rig.Body;
            var mm = Rig.Movement;
            // With no rig, the carry reads as nothing, so no stale load keeps slowing the player.
            if (body == null || mm == null || mm.Hands == null)
            {
                Kg = HandKg = WornKg = 0;
                Effect = Load.Evaluate(0, 0);
                return;
            }

            // Seen is cleared per scan and filled by the hands first. An item held in both hands
            // counts once, and a held item never counts again from the belt.
            Seen.Clear();
            Parts.Length = 0;
            float hands = 0, worn = 0;

            // In each hand, through an alternate grip to the item behind it.
            foreach (var hand in mm.Hands)
            {
                var obj = HeldObject(hand);
                if (obj == null || !Seen.Add(obj.GetInstanceID()))
                {
                    continue;
                }

                var kg = MassOf(obj);
                hands += kg;
                Note(obj, kg, "hand");
            }

            // On the body: quickbelt items at part weight.
            if (body.QuickbeltSlots != null)
            {
                foreach (var slot in body.QuickbeltSlots)
                {
                    // Only the player's own quickbelt slots count. Seen skips an item already
                    // counted.
                    if (slot == null || !slot.IsPlayer || slot.CurObject == null
                        || !Seen.Add(slot.CurObject.GetInstanceID()))
                    {
                        continue;
                    }

                    // Belt items count at 35%, e.g. a Large item at 3 kg adds 1.05 kg.
                    var kg = MassOf(slot.CurObject) * 0.35f;
                    worn += kg;
                    // Lighter belt items still add weight but are left out of the log line to keep
                    // it short.
                    if (kg >= 0.5f)
                    {
                        Note(slot.CurObject, kg, "belt");
                    }
                }
            }

            HandKg = hands;
            WornKg = worn;
            Kg = hands + worn;

            Effect = Load.Evaluate(Kg, MovementSettings.Weight);

            // Logged when the figure moves by half a kilo.
            if (Mathf.Abs(Kg - _loggedKg) >= 0.5f)
            {
                _loggedKg = Kg;
                Plugin.Log.LogInfo($"[Move] carrying {F(Kg)} kg (hands {F(hands)}, belt {F(worn)}): "
                    + $"speed {Effect.Speed * 100:0}%, sprint {Effect.Sprint * 100:0}%, accel {Effect.Rate * 100:0}%. {Parts}");
            }

            // Keeps the cache from growing over a long session.
            if (Mass.Count > 512)
            {
                Mass.Clear();
            }
        }

        /// <summary>
        /// What a hand is holding, with an alternate grip reduced to the real item behind it.
        /// </summary>
        private static FVRPhysicalObject HeldObject(FVRViveHand hand)
        {
            if (hand == null || hand.CurrentInteractable == null)
            {
                return null;
            }

            var direct = hand.CurrentInteractable as FVRPhysicalObject;
            if (direct != null)
            {
                return direct;
            }

            var grip = hand.CurrentInteractable as FVRAlternateGrip;
            // An alternate grip with no primary object yields null, so that hand adds nothing.
            return grip != null ? grip.PrimaryObject : null;
        }

        /// <summary>
        /// What an object weighs, in kg: a gun by its model, anything else by its size.  Cached.
        /// </summary>
        private static readonly Dictionary<int, float> Mass = new Dictionary<int, float>();

        public static float MassOf(FVRPhysicalObject obj)
        {
            // Cached by instance id, so an object is weighed once until the cache is cleared.
            var id = obj.GetInstanceID();
            if (Mass.TryGetValue(id, out var kg))
            {
                return kg;
            }

            kg = SizeKg(obj.Size);
            var firearm = obj as FVRFireArm;
            if (firearm != null)
            {
                // The gun's spec mass and box mass, with a floor by size.  A gun the model
                // cannot be built for keeps its size weight.
                try
                {
                    var model = GunModel.Build(firearm);
                    // The largest of the three wins. For example, a Massive gun whose spec says 6
                    // kg weighs 10 kg.
                    kg = Mathf.Max(model.BoxMass, (float)model.Spec.Mass, GunFloorKg(obj.Size));
                }
                catch (Exception)
                {
                }
            }

            // Every item weighs between 0.05 and 40 kg, whatever the model or size gave.
            kg = Mathf.Clamp(kg, 0.05f, MaxItemKg);
            Mass[id] = kg;
            return kg;
        }

        /// <summary>
        /// What an item weighs at its size.
        /// </summary>
        private static float SizeKg(FVRPhysicalObject.FVRPhysicalObjectSize size)
        {
            switch (size)
            {
                case FVRPhysicalObject.FVRPhysicalObjectSize.Small:
                    return 0.3f;
                case FVRPhysicalObject.FVRPhysicalObjectSize.Medium:
                    return 1f;
                case FVRPhysicalObject.FVRPhysicalObjectSize.Large:
                    return 3f;
                case FVRPhysicalObject.FVRPhysicalObjectSize.Massive:
                    return 8f;
                case FVRPhysicalObject.FVRPhysicalObjectSize.CantCarryBig:
                    return 20f;
                // Sizes not listed weigh as Medium.
                default:
                    return 1f;
            }
        }

        /// <summary>
        /// The size floor for a firearm.
        /// </summary>
        private static float GunFloorKg(FVRPhysicalObject.FVRPhysicalObjectSize size)
        {
            switch (size)
            {
                case FVRPhysicalObject.FVRPhysicalObjectSize.Massive:
                    return 10f;
                case FVRPhysicalObject.FVRPhysicalObjectSize.CantCarryBig:
                    return 22f;
                // Below Massive there is no floor, and the model's masses stand.
                default:
                    return 0f;
            }
        }

        /// <summary>
        /// Adds one item to the log line, separated from the last by a semicolon.
        /// </summary>
        private static void Note(FVRPhysicalObject obj, float kg, string where)
        {
            if (Parts.Length > 0)
            {
                Parts.Append("; ");
            }

            var name = obj.ObjectWrapper != null && !string.IsNullOrEmpty(obj.ObjectWrapper.DisplayName)
                ? obj.ObjectWrapper.DisplayName
                : obj.name;
            Parts.Append(name).Append(' ').Append(F(kg)).Append(" kg (").Append(where)
                .Append(", ").Append(obj.Size).Append(')');
        }

        /// <summary>
        /// Invariant culture keeps the decimal point in the log whatever the system locale.
        /// </summary>
        private static string F(float v) => v.ToString("0.0", CultureInfo.InvariantCulture);
    }
}
