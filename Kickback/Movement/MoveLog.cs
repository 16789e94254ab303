/*
 * Start and Stop open and close a CSV file under Plugin.DataDir, and Toggle flips between them.
 * While the file is open, each Tick call writes at most one row per 0.1 s of game time. A row is
 * built in one shared StringBuilder from the player body, the movement manager, HeightRig and the
 * other movement classes. Surface and Held turn the ground hit and each hand's object into text
 * fields. F and Csv keep numbers culture-free and keep commas and newlines out of text fields.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using FistVR;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Kickback.Movement
{
    // A live trace of the controller feel, written as CSV every 100 ms while it is
    // switched on from the menu. It logs the visible quantities: speed, head height,
    // the height offset, the surface underfoot, what each hand holds and the carry load.
    internal static class MoveLog
    {
        /// <summary>
        /// Seconds of Time.time between two rows.
        /// </summary>
        private const float Interval = 0.1f;
        private static StreamWriter _out;
        /// <summary>
        /// Game time at which the next row is due; Start resets it to 0 so the first Tick after
        /// starting writes at once.
        /// </summary>
        private static float _next;
        /// <summary>
        /// Built once so each row can read the movement manager's private m_isGrounded field
        /// directly; the field name must match the game's own field.
        /// </summary>
        private static readonly AccessTools.FieldRef<FVRMovementManager, bool> Grounded =
            AccessTools.FieldRefAccess<FVRMovementManager, bool>("m_isGrounded");
        /// <summary>
        /// Reused for every row and emptied by setting Length to 0, so no builder is allocated per
        /// row.
        /// </summary>
        private static readonly StringBuilder Row = new StringBuilder(256);

        /// <summary>
        /// Logging is on exactly while a writer is open; Stop and a failed Start both leave it
        /// null.
        /// </summary>
        public static bool Enabled => _out != null;
        public static string LastFile { get; private set; }

        public static void Toggle()
        {
            if (Enabled) Stop();
            else Start();
        }

        private static void Start()
        {
            try
            {
                Directory.CreateDirectory(Plugin.DataDir);
                LastFile = Path.Combine(Plugin.DataDir, "move_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".csv");
                // The second argument is false, so an existing file of the same name is replaced.
                // AutoFlush pushes every row out as it is written, and UTF8Encoding(false) writes
                // no byte-order mark.
                _out = new StreamWriter(LastFile, false, new UTF8Encoding(false)) { AutoFlush = true };
                // There are 26 columns, and their order must match the Append order in Tick: 12
                // general fields, 3 per hand (left first), then 8 load and stride fields.
                _out.WriteLine(
                    "t,scene,mode,grounded,speed_h,vel_y,head_real_y,head_above_floor,offset,offset_blocked,surface,surface_collider," +
                    "left_item,left_size,left_kg,right_item,right_size,right_kg,carry_kg,carry_hands_kg,load_speed,load_sprint," +
                    "wish_speed,given_speed,step_set,crouch");
                _next = 0f;
                Plugin.Log.LogInfo("[Move] logging to " + LastFile);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Move] could not start the move log: " + e.Message);
                // The writer is cleared so Enabled stays false; LastFile may still name the file
                // that failed to open.
                _out = null;
            }
        }

        public static void Stop()
        {
            if (_out == null) return;
            // Errors on close are swallowed so that logging always ends up off.
            try { _out.Dispose(); } catch (Exception) { }
            _out = null;
        }

        public static void Tick()
        {
            if (_out == null || Time.time < _next) return;
            // The next due time counts from now, not from the old _next, so a long frame never
            // produces a burst of catch-up rows.
            _next = Time.time + Interval;

            FVRPlayerBody body = Rig.Body;
            FVRMovementManager mm = Rig.Movement;
            // A missing rig skips the row, but _next has already moved on, so the next try comes
            // one interval later.
            if (body == null || mm == null || body.Head == null) return;

            Vector3 v = mm.GetFilteredVel();
            float speedH = new Vector2(v.x, v.z).magnitude;
            float feetY = body.transform.position.y;
            float headY = body.Head.position.y - feetY;
            // The lift is taken off to give the real head height; e.g. a head 1.9 m above the feet
            // with a 0.5 m offset logs 1.4 as head_real_y and 1.9 as head_above_floor.
            float headReal = headY - HeightRig.Current;

            string surface, floor;
            Surface(body, mm, out surface, out floor);

            Row.Length = 0;
            Row.Append(F(Time.time)).Append(',')
               .Append(Csv(SceneManager.GetActiveScene().name)).Append(',')
               .Append(mm.Mode).Append(',')
               .Append(Grounded(mm) ? 1 : 0).Append(',')
               .Append(F(speedH)).Append(',')
               .Append(F(v.y)).Append(',')
               .Append(F(headReal)).Append(',')
               .Append(F(headY)).Append(',')
               .Append(F(HeightRig.Current)).Append(',')
               .Append(HeightRig.Blocked ? 1 : 0).Append(',')
               .Append(surface).Append(',').Append(Csv(floor));
            // want 0 picks the left hand and want 1 the right, matching the header's
            // left-then-right column order.
            for (int want = 0; want < 2; want++)
            {
                FVRViveHand hand = null;
                // If no hand matches, hand stays null and Held leaves all three fields empty; if
                // several match, the last one wins.
                foreach (FVRViveHand h in mm.Hands)
                    if (h != null && h.IsThisTheRightHand == (want == 1))
                        hand = h;
                string item, size, kg;
                Held(hand, out item, out size, out kg);
                Row.Append(',').Append(Csv(item)).Append(',').Append(size).Append(',').Append(kg);
            }
            Row.Append(',').Append(F(Carry.Kg)).Append(',').Append(F(Carry.HandKg))
               .Append(',').Append(F((float)Carry.Effect.Speed))
               .Append(',').Append(F((float)Carry.Effect.Sprint))
               .Append(',').Append(F(Stride.WishSpeed))
               .Append(',').Append(F(Stride.GivenSpeed))
               .Append(',').Append(Footsteps.LastSurface)
               .Append(',').Append(F(Crouch.Amount));

            _out.WriteLine(Row.ToString());
        }

        // What is under the feet, by the same two calls the footsteps use.
        // Empty collider name with an `untagged` surface means the floor is a
        // plain mesh with no material tag.
        private static void Surface(FVRPlayerBody body, FVRMovementManager mm, out string surface, out string colliderName)
        {
            // With no ground hit, the surface reads "air" and the collider field stays empty.
            surface = "air";
            colliderName = "";
            RaycastHit hit;
            if (!Ground.Under(body, mm, out hit)) return;
            colliderName = hit.collider.name;
            PMat mat = Ground.Tag(hit);
            if (mat == null) { surface = "untagged"; return; }
            // The material can be resolvable and still carry no definition;
            // its own value, so a log can tell the two apart.
            if (mat.MatDef == null) { surface = "tagged_no_matdef"; return; }
            // The sound type's enum name is logged as the surface.
            surface = mat.MatDef.SoundType.ToString();
        }

        private static void Held(FVRViveHand hand, out string item, out string size, out string kg)
        {
            item = size = kg = "";
            if (hand == null || hand.CurrentInteractable == null) return;
            FVRPhysicalObject p = hand.CurrentInteractable as FVRPhysicalObject;
            // An interactable that is not a physical object is logged by name only, with empty
            // size and mass.
            if (p == null) { item = hand.CurrentInteractable.name; return; }
            item = p.ObjectWrapper != null && !string.IsNullOrEmpty(p.ObjectWrapper.DisplayName)
                ? p.ObjectWrapper.DisplayName : p.name;
            size = p.Size.ToString();
            // Mass is written as Carry.MassOf, followed by the rigidbody's own mass when one
            // exists; e.g. 3.2 and a 1.5 kg rigidbody give "3.2|rb1.5".
            kg = F(Carry.MassOf(p)) + (p.RootRigidbody != null ? "|rb" + F(p.RootRigidbody.mass) : "");
        }

        /// <summary>
        /// At most three decimals in invariant culture, so the decimal point is never a comma:
        /// 1.23456 gives "1.235" and 2 gives "2".
        /// </summary>
        private static string F(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);

        /// <summary>
        /// Commas become semicolons and newlines become spaces, so a name can never split a field
        /// or a row.
        /// </summary>
        private static string Csv(string s) => string.IsNullOrEmpty(s) ? "" : s.Replace(',', ';').Replace('\n', ' ');
    }
}
