using System.Collections.Generic;
using FistVR;
using HarmonyLib;
using Kickback.Core.Reload;
using UnityEngine;
using Math = System.Math;

namespace Kickback.Reload
{
    // A revolver cylinder. The seat is the chamber whose pose is nearest the loader's, so the load
    // starts where it is aimed.
    internal class Cylinder : Receiver
    {
        public Revolver Revolver;

        // Clearance left between the loader's face and the cylinder's back.
        private const float FaceGap = 0.002f;
        // The most the seat may back off, as a share of the loaded rounds' length.
        private const float MaxBackOffShare = 0.6f;
        // The most the seat may back off when no round could be measured.
        private const float MaxBackOffUnknown = 0.03f;

        private RevolverCylinder Cyl { get { return Revolver.Cylinder; } }

        /// <summary>
        /// Accepts only a speedloader with chambers whose chamber 0 round type matches the
        /// revolver, while the cylinder arm is not locked, with at least one loaded loader chamber
        /// and at least one revolver chamber not full.
        /// </summary>
        public override bool Accepts(FVRPhysicalObject obj)
        {
            Speedloader sl = obj as Speedloader;
            if (sl == null || sl.Chambers == null || sl.Chambers.Count == 0 || Cyl == null) return false;
            if (Revolver.isCylinderArmLocked) return false;
            if (!Cyl.CanAccept() || Revolver.RoundType != sl.Chambers[0].Type) return false;
            // A speed-loaded ejection cylinder takes no second load while one is already in.
            if (Revolver.UsesSpeedLoadedEjection && Cyl.HasSpeedLoadedIn) return false;

            bool haveLoaded = false, haveRoom = false;
            foreach (SpeedloaderChamber sc in sl.Chambers)
                if (sc.IsLoaded) haveLoaded = true;
            foreach (FVRFireArmChamber c in Revolver.Chambers)
                if (!c.IsFull) haveRoom = true;
            return haveLoaded && haveRoom;
        }

        /// <summary>
        /// Only as many chambers as both sides have are paired, so an 8-chamber loader on a 6-shot
        /// revolver uses 6.
        /// </summary>
        private int PairedChambers(Speedloader sl)
        {
            return Math.Min(sl.Chambers.Count, Revolver.Chambers.Length);
        }

        public override bool Pose(FVRPhysicalObject obj, Quaternion objRot,
            ref int choice, out Vector3 seatPos, out Quaternion seatRot, out Quaternion frame)
        {
            Speedloader sl = (Speedloader)obj;
            // n is at least 1 only because Accepts needs a loader chamber and a revolver chamber
            // with room; the averages below divide by it.
            int n = PairedChambers(sl);

            Vector3 axis = Cyl.transform.forward;
            Transform t = sl.transform;
            // slCentre is in the loader's local space and revCentre in world space.
            Vector3 slCentre = Vector3.zero, revCentre = Vector3.zero;
            for (int i = 0; i < n; i++)
            {
                slCentre += t.InverseTransformPoint(sl.Chambers[i].transform.position);
                revCentre += Revolver.Chambers[i].transform.position;
            }
            slCentre /= n;
            revCentre /= n;

            // The loader's spin, measured from chamber 0 round its centre.
            Vector3 slOff = Vector3.ProjectOnPlane(
                t.InverseTransformPoint(sl.Chambers[0].transform.position) - slCentre, Vector3.forward);
            // Chamber 0 on the loader's centre gives no direction, so any fixed up keeps
            // LookRotation defined.
            if (slOff.sqrMagnitude < 1e-8f) slOff = Vector3.up;
            Quaternion unroll = Quaternion.Inverse(Quaternion.LookRotation(Vector3.forward, slOff));

            // An unset or out-of-range choice is replaced by the chamber whose seat is the fewest
            // degrees from the loader's current rotation, and the caller keeps that choice through
            // ref.
            if (choice < 0 || choice >= Revolver.Chambers.Length)
            {
                float best = float.MaxValue;
                for (int k = 0; k < Revolver.Chambers.Length; k++)
                {
                    float d = Quaternion.Angle(SeatRotFor(k, axis, revCentre, unroll), objRot);
                    if (d < best) { best = d; choice = k; }
                }
            }

            seatRot = SeatRotFor(choice, axis, revCentre, unroll);
            // Rotating the loader-local centre into world space and subtracting it puts the
            // loader's centre on the cylinder's. BackOff is never positive, so this only moves the
            // seat back along the axis.
            seatPos = revCentre - seatRot * slCentre + axis * BackOff(sl, n);
            frame = UpFrame(axis, Revolver.transform.up);
            return true;
        }

        // How far the seat backs off along the axis, per cylinder and loader, measured once.
        private static readonly Dictionary<string, float> BackOffs = new Dictionary<string, float>();
        // How far out from the axis each loader reaches, for Blocks.
        private static readonly Dictionary<string, float> LoaderRadii = new Dictionary<string, float>();

        // The seat backs off until the loader's face meets the cylinder's back, by at most a share of
        // the loaded rounds' length.
        private float BackOff(Speedloader sl, int n)
        {
            // Cached per cylinder and loader, so the mesh walk below runs once per pair. The whole
            // cache is dropped past 64 entries to bound its size.
            string key = Id + "|" + ReloadUtil.Id(sl);
            float known;
            if (BackOffs.TryGetValue(key, out known)) return known;
            if (BackOffs.Count > 64) BackOffs.Clear();

            Transform slF = sl.transform, cylF = Cyl.transform;
            Vector3 slCentre = Vector3.zero, revCentre = Vector3.zero;
            for (int i = 0; i < n; i++)
            {
                // Metric keeps world units, so both objects' points are compared in metres with z
                // along their forward axes.
                slCentre += Metric(slF, sl.Chambers[i].transform.position);
                revCentre += Metric(cylF, Revolver.Chambers[i].transform.position);
            }
            slCentre /= n;
            revCentre /= n;

            // Half the smallest chamber radius: points inside it are round the axis, not at a seat.
            float pitch = float.MaxValue;
            // The pitch is taken over both loader and cylinder chambers. With chambers 1.2 cm from
            // the centre, the bore is 0.6 cm.
            for (int i = 0; i < n; i++)
            {
                pitch = Mathf.Min(pitch,
                    Flat(Metric(slF, sl.Chambers[i].transform.position) - slCentre));
                pitch = Mathf.Min(pitch,
                    Flat(Metric(cylF, Revolver.Chambers[i].transform.position) - revCentre));
            }
            float bore = pitch * 0.5f;

            // The loader's face is the farthest its own body reaches; the rounds give their length.
            float slFace = float.MinValue, slRadius = 0f;
            float roundBack = float.MaxValue, roundFront = float.MinValue;

            List<Vector3> points = new List<Vector3>();
            foreach (MeshFilter mf in sl.GetComponentsInChildren<MeshFilter>())
            {
                if (mf.sharedMesh == null) continue;
                bool round = IsRound(sl, mf.transform);
                points.Clear();
                bool isMesh = Points(mf, slF, slCentre, points);
                foreach (Vector3 p in points)
                {
                    if (round)
                    {
                        roundBack = Mathf.Min(roundBack, p.z);
                        roundFront = Mathf.Max(roundFront, p.z);
                    }
                    else
                    {
                        float flat = Flat(p);
                        // Only real vertices near the axis are dropped. Bounds corners are never
                        // dropped, because they do not lie on the surface.
                        if (isMesh && flat < bore) continue;
                        slFace = Mathf.Max(slFace, p.z);
                        slRadius = Mathf.Max(slRadius, flat);
                    }
                }
            }

            // The cylinder's back: the cylinder and its ejectors, between the bore and the loader's reach.
            float revBack = float.MaxValue;
            // Ejectors can be children of the cylinder, so a mesh met twice is measured once.
            HashSet<MeshFilter> own = new HashSet<MeshFilter>();
            List<Transform> parts = new List<Transform>();
            parts.Add(cylF);
            foreach (RevolverEjector a in Revolver.GetComponentsInChildren<RevolverEjector>(true))
                parts.Add(a.transform);
            foreach (Transform o in parts)
            {
                foreach (MeshFilter mf in o.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (mf.sharedMesh == null || !own.Add(mf)) continue;
                    points.Clear();
                    bool isMesh = Points(mf, cylF, revCentre, points);
                    foreach (Vector3 p in points)
                    {
                        float flat = Flat(p);
                        // Cylinder points count only from the bore out to 3 mm past the loader's
                        // reach, since nothing farther out can touch the loader's face.
                        if (!isMesh || (!(flat < bore) && !(flat > slRadius + 0.003f)))
                            revBack = Mathf.Min(revBack, p.z);
                    }
                }
            }

            // Rounds spanning 4 cm allow at most 2.4 cm of back-off. With no round measured, the
            // limit is 3 cm.
            float maxBack = roundFront > roundBack ? (roundFront - roundBack) * MaxBackOffShare : MaxBackOffUnknown;
            // If the cylinder back is at 0.5 cm and the loader face at 1.5 cm, the result is -1.2
            // cm, kept within [-maxBack, 0]. If either side found no points, the seat is not
            // moved.
            float backOff = slFace == float.MinValue || revBack == float.MaxValue
                ? 0f : Mathf.Clamp(revBack - slFace - FaceGap, -maxBack, 0f);
            BackOffs[key] = backOff;
            // Written under the same key as the back-off, so Blocks finds it only after BackOff
            // has run for this pair.
            LoaderRadii[key] = slRadius;
            Plugin.Log.LogInfo(string.Format(
                "[Reload] {0}: loader face {1:0.0} cm, cylinder back {2:0.0} cm (from the chambers, r >= {3:0.0} cm) -> backs off {4:0.0} cm (max {5:0.0})",
                key, slFace * 100f, revBack * 100f, bore * 100f, -backOff * 100f, maxBack * 100f));
            return backOff;
        }

        /// <summary>
        /// Rotation and translation only, unlike InverseTransformPoint, so distances stay in world
        /// units whatever the scale.
        /// </summary>
        private static Vector3 Metric(Transform t, Vector3 world)
        {
            return Quaternion.Inverse(t.rotation) * (world - t.position);
        }

        /// <summary>
        /// Distance from the local z axis.
        /// </summary>
        private static float Flat(Vector3 v)
        {
            return Mathf.Sqrt(v.x * v.x + v.y * v.y);
        }

        // A mesh is taken at its vertices where it can be read (true), else at its bounds' corners.
        private static bool Points(MeshFilter mf, Transform frame, Vector3 centre, List<Vector3> into)
        {
            Mesh m = mf.sharedMesh;
            Matrix4x4 l = mf.transform.localToWorldMatrix;
            // Reading vertices from a mesh that is not readable fails in Unity, so such meshes
            // fall back to their eight bounds corners.
            if (m.isReadable)
            {
                Vector3[] verts = m.vertices;
                if (verts != null && verts.Length > 0)
                {
                    foreach (Vector3 v in verts) into.Add(Metric(frame, l.MultiplyPoint3x4(v)) - centre);
                    return true;
                }
            }
            Bounds b = m.bounds;
            for (int i = 0; i < 8; i++)
                into.Add(Metric(frame, l.MultiplyPoint3x4(b.center + Vector3.Scale(b.extents, Receiver.Corner(i)))) - centre);
            return false;
        }

        public override Transform Anchor { get { return Cyl.transform; } }

        // Holds the loader at the seat along the cylinder's axis while it is over the cylinder.
        public override bool Blocks(FVRPhysicalObject obj, Vector3 seatLocal, ref Vector3 pos)
        {
            // Stays out of the way while the cylinder arm is locked.
            if (Revolver.isCylinderArmLocked) return false;
            Transform t = Cyl.transform;
            Vector3 axis = t.forward;
            Vector3 off = pos - t.TransformPoint(seatLocal);
            float behind = Vector3.Dot(off, axis);
            // Only a loader past the seat toward the cylinder is held. A loader short of it moves
            // freely.
            if (behind <= 0) return false;
            float lateral;
            // With no measured reach, lateral stays 0 and the 2 cm floor gives a 4 cm limit. A 1.5
            // cm reach gives 3 cm.
            LoaderRadii.TryGetValue(Id + "|" + ReloadUtil.Id(obj), out lateral);
            // Only within twice the loader's reach from the axis, and at least 2 cm.
            if ((off - axis * behind).magnitude > Mathf.Max(lateral, 0.02f) * 2f) return false;
            // Removes only the along-axis overshoot and leaves the sideways offset.
            pos = pos - axis * behind;
            return true;
        }

        // A mesh that belongs to one of the loader's rounds.
        private static bool IsRound(Speedloader sl, Transform t)
        {
            // A mesh counts as a round when it is under any chamber or under any of its round
            // renderers.
            foreach (SpeedloaderChamber sc in sl.Chambers)
            {
                if (sc == null) continue;
                if (t.IsChildOf(sc.transform)) return true;
                if (sc.Filter != null && t.IsChildOf(sc.Filter.transform)) return true;
                if (sc.LoadedRenderer != null && t.IsChildOf(sc.LoadedRenderer.transform)) return true;
                if (sc.ShowOnSpent != null && t.IsChildOf(sc.ShowOnSpent.transform)) return true;
                if (sc.ShowOnUnspent != null && t.IsChildOf(sc.ShowOnUnspent.transform)) return true;
            }
            return false;
        }

        // The cylinder's seat for speedloader chamber k: the speedloader's own (axis, centre, unroll)
        // frame, rebuilt on the cylinder's.
        private Quaternion SeatRotFor(int k, Vector3 axis, Vector3 centre, Quaternion unroll)
        {
            // LookRotation(axis, off) makes chamber k "up". The unroll then puts loader chamber 0
            // there.
            Vector3 off = Vector3.ProjectOnPlane(Revolver.Chambers[k].transform.position - centre, axis);
            if (off.sqrMagnitude < 1e-8f) off = Revolver.transform.up;
            return Quaternion.LookRotation(axis, off) * unroll;
        }

        public override RailFunnel MakeFunnel(FVRPhysicalObject obj, Vector3 seatPos, Quaternion seatRot, Quaternion frame)
        {
            RailFunnel f = RailFunnel.Preset(ReloadSettings.Strength);
            // A speedloader is guided by a cone, not a straight rail.
            f.Spherical = true;
            // The mouth is sized to the cartridge it guides.
            f.Mouth = Mathf.Clamp(Cyl.CartridgeLength, 0.02f, 0.08f);
            f.Range *= 0.8;
            f.LateralAtMouth = 0.035;
            return f;
        }

        public override void Load(FVRPhysicalObject obj, int choice)
        {
            Speedloader sl = (Speedloader)obj;
            // Choice 0 lines up with the game's own speedloader load. Other seats repeat it with
            // the chamber offset.
            if (choice == 0)
            {
                Cyl.LoadFromSpeedLoader(sl);
            }
            else
            {
                // The vanilla load, round by round, starting at the chosen chamber.
                Cyl.SpeedLoaderID = sl.ObjectWrapper != null ? sl.ObjectWrapper.ItemID : "";
                // The private flag makes HasSpeedLoadedIn true, which Accepts checks to refuse a
                // second load.
                Traverse.Create(Cyl).Field("m_hasSpeedLoadedIn").SetValue(true);

                bool seated = false;
                for (int i = 0; i < Revolver.Chambers.Length && i < sl.Chambers.Count; i++)
                {
                    // Loader chamber i goes to revolver chamber (i + choice) mod count. With
                    // choice 4 of 6, loader chambers 0, 1, 2 go to 4, 5, 0.
                    FVRFireArmChamber ch = Revolver.Chambers[(i + choice) % Revolver.Chambers.Length];
                    SpeedloaderChamber sc = sl.Chambers[i];
                    // Empty loader chambers and full revolver chambers are skipped, with no shift
                    // of the remaining rounds.
                    if (!sc.IsLoaded || ch.IsFull) continue;
                    Vector3 pos = sc.transform.position;
                    Quaternion rot = sc.transform.rotation;
                    if (!sc.IsSpent)
                        ch.SetRound(sc.Unload(), pos, rot);
                    else
                    {
                        // A spent round is chambered and then fired, so it arrives spent as it was
                        // in the loader.
                        ch.Autochamber(sc.Unload());
                        ch.Fire();
                    }
                    seated = true;
                }
                // The load sound, and the moon clip the vanilla path shows.
                if (seated)
                {
                    Revolver.PlayAudioEvent(FirearmAudioEventType.MagazineIn, 1f);
                    if (Cyl.MoonClip != null) Cyl.SetMoonClipVisibility(true);
                }
            }

            // A loader that injects on insertion leaves the hand and is destroyed, matching
            // StaysInHand returning false for it.
            if (sl.InjectsOnInsertion)
            {
                sl.ForceBreakInteraction();
                UnityEngine.Object.Destroy(sl.gameObject);
            }
        }

        public override bool StaysInHand(FVRPhysicalObject obj)
        {
            return !((Speedloader)obj).InjectsOnInsertion;
        }

        public override float Thump(FVRPhysicalObject obj)
        {
            return 0.7f;
        }
    }
}
