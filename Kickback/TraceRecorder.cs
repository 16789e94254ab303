/*
 * Writes a CSV trace of gun recoil, one row per shot and one row per frame. NoteShot opens the
 * session files on the first shot, registers the gun in a table keyed by instance ID and writes a
 * shot row. LateUpdate then writes a frame row for each registered gun until its last shot is more
 * than TraceWindow old, drops expired guns, and flushes both writers about once a second. All rows
 * are built in one shared StringBuilder through the Row/F/I/B/S helpers, so each row must be
 * written out before the next Row call. Close releases both writers when the component is
 * destroyed or the application quits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using FistVR;
using UnityEngine;

namespace Kickback
{
    /// <summary>
    /// Diagnostic logger. Records every shot: the firearm, its recoil profile, the round, and the
    /// recoil state before and after. It then records the recoil holder, the recoil state and the
    /// muzzle pose every frame until each tracked gun settles.
    ///
    /// Each session writes a header file plus two CSV files (shots and frames) under the data
    /// folder's traces directory.
    /// </summary>
    internal class TraceRecorder : MonoBehaviour
    {
        /// <summary>
        /// A shot at t=10.0 keeps the gun traced through t=11.5, and the first frame after that
        /// drops it.
        /// </summary>
        private const float TraceWindow = 1.5f;   // seconds after the last shot
        /// <summary>
        /// Writers are flushed from LateUpdate only, so up to about a second of rows can sit in
        /// memory until the next flush or Close.
        /// </summary>
        private const float FlushInterval = 1f;

        public static TraceRecorder Instance { get; private set; }
        /// <summary>
        /// Calling this again adds another component and points Instance at the new one.
        /// </summary>
        public static void Create(GameObject host) => Instance = host.AddComponent<TraceRecorder>();

        /// <summary>
        /// These stay null until EnsureFiles runs on the first shot, and Close sets them back to
        /// null.
        /// </summary>
        private StreamWriter _shots, _frames;
        private float _nextFlush;
        /// <summary>Time of the first recorded shot, or -1 before any shot.</summary>
        public float FirstShotTime { get; private set; } = -1f;
        /// <summary>
        /// Keyed by Unity instance ID, so repeated shots from one gun update a single entry.
        /// _expired collects keys because the dictionary can't be changed while it is being
        /// enumerated.
        /// </summary>
        private readonly Dictionary<int, Active> _active = new Dictionary<int, Active>();
        private readonly List<int> _expired = new List<int>();
        private readonly StringBuilder _sb = new StringBuilder(256);
        /// <summary>
        /// EnsureFiles reads this only when it creates a session's files, so a later call doesn't
        /// change the current header.
        /// </summary>
        private string[] _recoilMods = new string[0];

        private class Active { public FVRFireArm Gun; public float LastShot; public int Shots; }

        /// <summary>The recoil-related mods found at startup, written comma-joined into the
        /// session header.</summary>
        public void SetActiveRecoilMods(string[] mods)
        {
            _recoilMods = mods;
        }

        public void NoteShot(FVRFireArm gun, bool twoHand, bool foregrip, bool shoulder,
                             FVRFireArmRecoilProfile overrideProfile, float vertMult,
                             RecoilState before, RecoilState after, bool kickback)
        {
            EnsureFiles();

            // This is set only once, on the first shot of the component's life.
            if (FirstShotTime < 0f) FirstShotTime = Time.time;

            int id = gun.GetInstanceID();
            // Shots counts from the creation of this entry. Once the entry expires, the next shot
            // starts the count again at 1.
            if (!_active.TryGetValue(id, out Active a)) { a = new Active { Gun = gun }; _active[id] = a; }
            a.LastShot = Time.time;
            a.Shots++;

            RoundInfo r = Rounds.ThisFrame(gun);
            // A non-null override profile replaces the gun's own profile for every profile column.
            FVRFireArmRecoilProfile p = overrideProfile != null ? overrideProfile : gun.GetRecoilProfile();
            FVRViveHand hand = gun.m_hand;
            bool bip = gun.Bipod != null && gun.Bipod.IsBipodActive;

            // The column order must match the header that EnsureFiles writes for shots.csv.
            Row(); F(Time.time); I(Time.frameCount); I(id);
            S(ItemId(gun)); S(DisplayName(gun)); S(gun.GetType().Name); S(hand == null ? "none" : hand.IsThisTheRightHand ? "R" : "L");
            B(twoHand); B(foregrip); B(shoulder); B(bip); B(overrideProfile != null);
            F(vertMult); F(gun.GetReductionFactor());

            S(p != null ? p.name : "");
            // With no profile, the 12 blanks stand in for the eleven floats and the one bool, so
            // later columns stay aligned.
            if (p != null) { F(p.VerticalRotPerShot); F(p.HorizontalRotPerShot); F(p.MaxVerticalRot); F(p.MaxHorizontalRot); F(p.VerticalRotRecovery); F(p.HorizontalRotRecovery); F(p.ZLinearPerShot); F(p.ZLinearMax); F(p.ZLinearRecovery); F(p.XYLinearPerShot); F(p.XYLinearMax); B(p.IsConstantRecoil); }
            else for (int i = 0; i < 12; i++) S("");

            // -1 marks a gun without a root rigidbody.
            F(gun.RootRigidbody != null ? gun.RootRigidbody.mass : -1f);
            I(gun.MuzzleDevices != null ? gun.MuzzleDevices.Count : 0);
            B(gun.HasActiveShoulderStock);
            // The type and class are left blank for an unknown round, but the numeric round fields
            // below are still written from r.
            B(r.Known); S(r.Known ? r.Type.ToString() : ""); S(r.Known ? r.Class.ToString() : "");
            F((float)r.ProjectileMass); F((float)r.MuzzleVelocity); I(r.NumProjectiles); F(r.BarrelLength); F(r.ChamberVelMult); F(r.VelMult);
            F(before.X); F(before.Y); F(before.Z); F(before.LinearZ); F(after.X); F(after.Y); F(after.Z); F(after.LinearZ);
            F(gun.ObjectWrapper != null ? gun.ObjectWrapper.Mass : -1f);

            // What the catch saw: distinguishes a shot Kickback scaled from one it left to vanilla.
            S(kickback ? "kickback" : "vanilla");
            // Vanilla shots use a default entry, so the kb_ numeric columns print 0.
            ShotLog.Entry kb = kickback ? ShotLog.ThisFrame(gun) : default(ShotLog.Entry);
            F((float)kb.Mass); F((float)kb.BulletMass); F((float)kb.Velocity);
            F((float)kb.Impulse); F((float)kb.PeakPressure); S(kb.Hold);

            _shots.WriteLine(_sb.ToString());
        }

        private void LateUpdate()
        {
            if (_active.Count == 0) return;
            float t = Time.time;
            _expired.Clear();

            foreach (KeyValuePair<int, Active> kv in _active)
            {
                Active a = kv.Value;
                // Unity's overloaded == makes a destroyed gun compare equal to null, so its entry
                // is removed here.
                if (a.Gun == null || t - a.LastShot > TraceWindow)
                {
                    _expired.Add(kv.Key);
                    continue;
                }
                // TraceEnabled gates only frame rows. Expiry and flushing still run while it is
                // off.
                if (Plugin.TraceEnabled) WriteFrame(kv.Key, a, t);
            }

            // Removal waits until after the loop because the dictionary is being enumerated above.
            for (int i = 0; i < _expired.Count; i++) _active.Remove(_expired[i]);

            // _nextFlush starts at 0, so the first LateUpdate with an active gun flushes at once.
            if (t >= _nextFlush)
            {
                _nextFlush = t + FlushInterval;
                _shots?.Flush();
                _frames?.Flush();
            }
        }

        private void WriteFrame(int id, Active a, float now)
        {
            FVRFireArm g = a.Gun;
            RecoilState s = RecoilState.Read(g);
            Transform h = g.RecoilingPoseHolder;

            // The column order must match the header of frames.csv.
            Row(); F(now); I(Time.frameCount); F(Time.deltaTime); I(id); S(ItemId(g)); I(a.Shots); F(now - a.LastShot);
            // The holder's local Euler angles pass through Signed, so a 350° pitch is logged as
            // -10. With no holder, six blanks keep the columns aligned.
            if (h != null)                          { Vector3 e = h.localEulerAngles; F(Signed(e.x)); F(Signed(e.y)); F(Signed(e.z)); Vector3 lp = h.localPosition; F(lp.x); F(lp.y); F(lp.z); }
            else                                    for (int i = 0; i < 6; i++) S("");
            F(s.X); F(s.Y); F(s.Z); F(s.LinearZ); F(s.LinearXY.x); F(s.LinearXY.y); F(s.MassDrift);

            // Where the muzzle currently is, relative to the hand's palm.
            FVRViveHand hand = g.m_hand;
            if (hand != null && hand.PalmTransform != null && g.MuzzlePos != null)
            {
                Transform palm = hand.PalmTransform;
                // InverseTransformPoint gives the muzzle position in the palm's local space.
                Vector3 mp = palm.InverseTransformPoint(g.MuzzlePos.position);
                // Multiplying by the inverse palm rotation leaves the muzzle rotation relative to
                // the palm.
                Vector3 mr = (Quaternion.Inverse(palm.rotation) * g.MuzzlePos.rotation).eulerAngles;
                F(mp.x); F(mp.y); F(mp.z); F(Signed(mr.x)); F(Signed(mr.y)); F(Signed(mr.z));
                // The hand's angular velocity is in world space, unlike the palm-relative columns
                // before it.
                Vector3 av = hand.Input.VelAngularWorld;
                F(av.x); F(av.y); F(av.z);
            }
            else for (int i = 0; i < 9; i++) S("");

            _frames.WriteLine(_sb.ToString());
        }

        private void EnsureFiles()
        {
            // After the first shot this returns at once, so each session opens its files a single
            // time.
            if (_shots != null) return;
            string dir = Path.Combine(Plugin.DataDir, "traces");
            Directory.CreateDirectory(dir);
            // The stamp shares one prefix across the session's three files and uses invariant
            // culture so the digits don't depend on locale.
            string stamp = DateTime.Now.ToString("yyyy-MM-dd_HHmmss", CultureInfo.InvariantCulture);

            File.WriteAllText(Path.Combine(dir, stamp + "_session.txt"),
                $"H3VR+ 1.1.0\nUnity {Application.unityVersion}\nStarted {DateTime.Now:O}\n"
                + "Recoil-related mods loaded: " + (_recoilMods.Length == 0 ? "none" : string.Join(", ", _recoilMods)) + "\n"
                + ControlOptionsLine());

            // The file is opened to overwrite rather than append, and UTF8Encoding(false) writes
            // no byte-order mark.
            _shots = new StreamWriter(Path.Combine(dir, stamp + "_shots.csv"), false, new UTF8Encoding(false));
            _shots.WriteLine("t,frame,gun_uid,item_id,display_name,gun_class,hand,two_hand,foregrip,shoulder,bipod,override_profile,vert_mult,reduction_factor,profile,"
                             + "v_rot_per_shot,h_rot_per_shot,max_v_rot,max_h_rot,v_rot_recovery,h_rot_recovery,z_lin_per_shot,z_lin_max,z_lin_recovery,"
                             + "xy_lin_per_shot,xy_lin_max,constant_recoil,gun_mass,muzzle_devices,shoulder_stock,round_known,round_type,round_class,"
                             + "proj_mass,muzzle_vel,num_proj,barrel_len,chamber_vel_mult,vel_mult,before_x,before_y,before_z,before_lz,after_x,after_y,after_z,after_lz,wrapper_mass,"
                             + "mode,kb_gun_mass,kb_bullet_mass,kb_velocity,kb_impulse,kb_peak_pressure,kb_hold");

            _frames = new StreamWriter(Path.Combine(dir, stamp + "_frames.csv"), false, new UTF8Encoding(false));
            _frames.WriteLine("t,frame,dt,gun_uid,item_id,shot_count,since_shot,holder_pitch,holder_yaw,holder_roll,holder_px,holder_py,holder_pz,r_x,r_y,r_z,r_lz,r_lxy_x,r_lxy_y,mass_drift,"
                              + "muzzle_px,muzzle_py,muzzle_pz,muzzle_pitch,muzzle_yaw,muzzle_roll,hand_avx,hand_avy,hand_avz");

            Plugin.Log.LogInfo("Tracing to " + dir + " (" + stamp + ")");
        }

        private void OnDestroy() => Close();
        /// <summary>
        /// Close is reached from both OnDestroy and OnApplicationQuit. The null-conditional calls
        /// and the reset to null let a second call do nothing.
        /// </summary>
        private void OnApplicationQuit() => Close();
        private void Close()
        {
            _shots?.Close();
            _frames?.Close();
            _shots = _frames = null;
        }

        private static string ControlOptionsLine()
        {
            // Record the control options so traces are interpretable.
            try
            {
                // Any exception while reading the game options becomes an "unavailable" header
                // line, so the session still starts.
                ControlOptions c = GM.Options.ControlOptions;
                return $"PistolTwoHandAssist={c.PistolTwoHandAssist} LongGunSnipingAssist={c.LongGunSnipingAssist} "
                     + $"UseVirtualStock={c.UseVirtualStock} HandFiltering={c.HandFiltering} UseGunRigMode2={c.UseGunRigMode2}\n";
            }
            catch (Exception ex) { return "Control options unavailable: " + ex.Message + "\n"; }
        }

        /// <summary>
        /// A gun without an ObjectWrapper falls back to its GameObject name, and DisplayName falls
        /// back to blank.
        /// </summary>
        private static string ItemId(FVRFireArm g) => g.ObjectWrapper != null ? g.ObjectWrapper.ItemID : g.gameObject.name;
        private static string DisplayName(FVRFireArm g) => g.ObjectWrapper != null ? g.ObjectWrapper.DisplayName : "";

        /// <summary>Maps an Euler angle from [0, 360) to (-180, 180].</summary>
        private static float Signed(float deg) => deg > 180f ? deg - 360f : deg;

        // --- Fixed-schema CSV emitter: one append point per column type.
        private void Row() => _sb.Length = 0;
        /// <summary>
        /// The comma is added only when the builder already holds text, so the first field after
        /// Row gets none.
        /// </summary>
        private void Sep() { if (_sb.Length > 0) _sb.Append(','); }
        /// <summary>
        /// This prints up to six decimals with trailing zeros dropped: 1.5f becomes "1.5", and
        /// 0.0000001f becomes "0".
        /// </summary>
        private void F(float v) { Sep(); _sb.Append(v.ToString("0.######", CultureInfo.InvariantCulture)); }
        private void I(int v) { Sep(); _sb.Append(v.ToString(CultureInfo.InvariantCulture)); }
        private void B(bool v) { Sep(); _sb.Append(v ? '1' : '0'); }
        /// <summary>
        /// A null or empty string writes no text. A value containing a comma, quote or newline is
        /// quoted with its inner quotes doubled, so a,"b" becomes "a,""b""".
        /// </summary>
        private void S(string v) { Sep(); if (string.IsNullOrEmpty(v)) return; if (v.IndexOfAny(new[] { ',', '"', '\n' }) >= 0) _sb.Append('"').Append(v.Replace("\"", "\"\"")).Append('"'); else _sb.Append(v); }

    }
}
