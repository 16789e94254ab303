/*
 * Writes one CSV row per round class known to AM.STypeDic. Each row's ballistic numbers come from
 * the round's loaded prefab and its projectile prefab, and its barrel-length velocity multipliers
 * come from the round type's display data. Start launches Run as a coroutine on a host
 * MonoBehaviour, and the static _running flag stops a second dump from starting until the first
 * one's finally block clears it. Run yields on each asynchronous prefab load, so one dump spans
 * many frames, and it reports progress through the status callback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using FistVR;
using UnityEngine;

namespace Kickback
{
    // Walks round-type -> round-class from AM.STypeDic, loads each round's prefab and writes ammo_yyyy-MM-dd_HHmmss.csv to the data folder.
    internal static class AmmoDump
    {
        /// <summary>
        /// StartCoroutine runs Run up to its first yield at once, so this flag is already set by
        /// the time Start returns.
        /// </summary>
        private static bool _running;

        public static void Start(MonoBehaviour host, Action<string> status)
        {
            if (_running) return;
            host.StartCoroutine(Run(status));
        }

        private static IEnumerator Run(Action<string> status)
        {
            _running = true;
            // The invariant culture fixes the timestamp digits. Because append is false, a second
            // dump in the same second overwrites the first.
            string path = Path.Combine(Plugin.DataDir, "ammo_" + DateTime.Now.ToString("yyyy-MM-dd_HHmmss", CultureInfo.InvariantCulture) + ".csv");
            // UTF8Encoding(false) writes no byte-order mark, so the file begins directly with the
            // header's first column name.
            StreamWriter w = new StreamWriter(path, false, new UTF8Encoding(false));
            try
            {
                w.WriteLine("round_type,round_class,class_name,object_id,round_mass,proj_mass,muzzle_vel,front_area,num_proj,spread,ke_joules,vel_mult_4in,vel_mult_10in,vel_mult_16in,vel_mult_20in,vel_mult_24in,note");

                int total = 0;
                int done = 0;
                // Every class is counted up front to give the denominator for the progress
                // messages.
                foreach (KeyValuePair<FireArmRoundType, Dictionary<FireArmRoundClass, FVRFireArmRoundDisplayData.DisplayDataClass>> g in AM.STypeDic) total += g.Value.Count;
                status("Dumping ammo 0/" + total);

                foreach (KeyValuePair<FireArmRoundType, Dictionary<FireArmRoundClass, FVRFireArmRoundDisplayData.DisplayDataClass>> typeEntry in AM.STypeDic)
                {
                    FVRFireArmRoundDisplayData display;
                    // When the type has no display data, display stays null and the five
                    // velocity-multiplier columns are written empty.
                    AM.SRoundDisplayDataDic.TryGetValue(typeEntry.Key, out display);

                    foreach (KeyValuePair<FireArmRoundClass, FVRFireArmRoundDisplayData.DisplayDataClass> classEntry in typeEntry.Value)
                    {
                        done += 1;
                        FVRFireArmRoundDisplayData.DisplayDataClass data = classEntry.Value;
                        FVRObject obj = data != null ? data.ObjectID : null;
                        GameObject prefab = null;
                        string note = "";
                        if (obj == null) note = "no ObjectID";
                        else
                        {
                            AnvilCallback<GameObject> load = obj.GetGameObjectAsync();
                            // Yielding the AnvilCallback pauses the coroutine until this prefab
                            // has loaded, so loads run one at a time.
                            yield return load;
                            prefab = load.Result;
                            if (prefab == null) note = "prefab failed to load";
                        }
                        FVRFireArmRound round = prefab != null ? prefab.GetComponent<FVRFireArmRound>() : null;
                        BallisticProjectile proj = round != null && round.BallisticProjectilePrefab != null ? round.BallisticProjectilePrefab.GetComponent<BallisticProjectile>() : null;
                        // A failed load leaves round null, so the three notes cannot overlap and
                        // at most one reason reaches the note column.
                        if (prefab != null && round == null) note = "no FVRFireArmRound";
                        else if (round != null && proj == null) note = "no BallisticProjectile";

                        // A failure while building one row is logged and that row is dropped; the
                        // loop goes on with the next class.
                        try
                        {
                            CultureInfo inv = CultureInfo.InvariantCulture;
                            StringBuilder row = new StringBuilder();
                            row.Append(typeEntry.Key).Append(',').Append(classEntry.Key).Append(',')
                             .Append(Csv(data != null ? data.Name : "")).Append(',')
                             .Append(Csv(obj != null ? obj.ItemID : "")).Append(',')
                             .Append(obj != null ? obj.Mass.ToString(inv) : "").Append(',');
                            if (proj != null)
                            {
                                row.Append(proj.Mass.ToString(inv)).Append(',')
                                   .Append(proj.MuzzleVelocityBase.ToString(inv)).Append(',')
                                   .Append(proj.FrontArea.ToString(inv)).Append(',');
                            }
                            else row.Append(",,,");
                            row.Append(round != null ? round.NumProjectiles.ToString(inv) : "").Append(',')
                               .Append(round != null ? round.ProjectileSpread.ToString(inv) : "").Append(',');
                            // Kinetic energy is half the mass times velocity squared, times the
                            // pellet count (at least one). For 0.008 kg at 350 m/s that is 0.5 ×
                            // 0.008 × 122500 = 490 J.
                            row.Append(proj != null ? (0.5f * proj.Mass * proj.MuzzleVelocityBase * proj.MuzzleVelocityBase * (round != null ? Mathf.Max(1, round.NumProjectiles) : 1)).ToString("0.#", inv) : "").Append(',');
                            float[] lens = { 4f, 10f, 16f, 20f, 24f };
                            // Each length is evaluated on the type's VelMultByBarrelLengthCurve,
                            // in the units the header gives as inches.
                            for (int i = 0; i < lens.Length; i++)
                                row.Append(display != null && display.VelMultByBarrelLengthCurve != null ? display.VelMultByBarrelLengthCurve.Evaluate(lens[i]).ToString("0.###", inv) : "").Append(',');
                            row.Append(Csv(note));
                            w.WriteLine(row.ToString());
                        }
                        catch (Exception e) { Plugin.Log.LogError("Ammo dump row " + typeEntry.Key + "/" + classEntry.Key + " failed: " + e); }

                        // Progress is reported on every tenth row, so a total that isn't a
                        // multiple of ten shows its last count only in the final message.
                        if (done % 10 == 0) status("Dumping ammo " + done + "/" + total);
                    }
                }

                w.Close();
                Plugin.Log.LogInfo("Ammo dump: " + done + " rows -> " + path);
                status("Ammo dumped (" + done + ")");
            }
            finally
            {
                // A dump cut short by an exception still closes its file and lets the next one start.
                w.Close();
                _running = false;
            }
        }

        /// <summary>
        /// Quotes a field only when it holds a comma, a double quote or a newline, and doubles any
        /// inner quotes, so a"b,c becomes "a""b,c". Null and empty both give an empty field.
        /// </summary>
        private static string Csv(string v)
        {
            if (string.IsNullOrEmpty(v)) return "";
            return v.IndexOfAny(new[] { ',', '"', '\n' }) >= 0 ? "\"" + v.Replace("\"", "\"\"") + "\"" : v;
        }
    }
}
