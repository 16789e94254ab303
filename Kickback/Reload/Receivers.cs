using System.Collections.Generic;
using BepInEx.Logging;
using FistVR;
using Kickback.Core.Reload;
using UnityEngine;

namespace Kickback.Reload;

/// <summary>
/// One place a single object can be slotted into a gun. Seating a magazine, laying a strip-clip in its guide,
/// or fastening a round into a cylinder chamber are the same act at different scales — a target, an overlap
/// volume, and a state flip.
///
/// Receivers are rebuilt on first use per gun and cached for two seconds, not forever: attached weapons,
/// stocks and quick-detach barrels come and go at runtime, so a gun's wells are not a fact about the gun.
/// Two seconds keeps the every-frame shelf scan off <c>GetComponentsInChildren</c> while still tracking an
/// attachment change quickly.
/// </summary>
internal abstract class Receiver
{
    /// <summary>A waypoint the hand aims at — right where the object goes, not in front of it.</summary>
    public virtual Transform Anchor { get { return null; } }

    public FVRFireArm Gun;
    public string Id;

    private static readonly Dictionary<FVRFireArm, KeyValuePair<float, List<Receiver>>> Cache =
        new Dictionary<FVRFireArm, KeyValuePair<float, List<Receiver>>>();
    private const float CacheSeconds = 2f;

    public abstract bool Accepts(FVRPhysicalObject obj);

    /// <summary>
    /// Where an accepting object's origin rail should run: the seat position, the rotation to line the object
    /// up in there, and the frame of the opening into the well. Called every frame the hand is near, so it
    /// must be cheap — no component searches, just the well's stored points.
    /// <paramref name="choice"/> is taken in and re-seated; whatever it's left at is what Load() uses.
    /// </summary>
    public abstract bool Pose(FVRPhysicalObject obj, Quaternion objRot,
        ref int choice, out Vector3 seatPos, out Quaternion seatRot, out Quaternion frame);
    /// <summary>
    /// Where an object goes when there is no rail. By default that is the same slot Pose() finds.
    /// </summary>
    public virtual void FinalPose(FVRPhysicalObject obj, ref int choice,
        out Vector3 pos, out Quaternion rot)
    {
        // The default uses the object's current rotation and ignores the frame.
        Pose(obj, obj.transform.rotation, ref choice, out pos, out rot, out _);
    }
    public virtual bool StaysInHand(FVRPhysicalObject obj) { return false; }
    public virtual float Thump(FVRPhysicalObject obj) { return 0.6f; }
    public abstract Kickback.Core.Reload.RailFunnel MakeFunnel(FVRPhysicalObject obj, Vector3 seatPos, Quaternion seatRot, Quaternion frame);
    /// <summary>Seat this pose's object into the gun — the same thing the game's own trigger does.</summary>
    public abstract void Load(FVRPhysicalObject obj, int choice);

    /// <summary>The transform an accepting object is pinned to when seated here. Null = not pinned.</summary>
    public virtual Transform PinTo(FVRPhysicalObject obj)
    {
        return null;
    }

    public virtual bool Blocks(FVRPhysicalObject obj, Vector3 seatLocal, ref Vector3 pos)
    {
        return false;
    }

    /// <summary>
    /// Lowest point of the colliders along <paramref name="along"/> (unit), measured from <paramref name="from"/>.
    /// </summary>
    protected static float Lowest(IEnumerable<Collider> colliders, Vector3 from, Vector3 along)
    {
        // With no colliders this stays float.MaxValue; callers here pass triggers only when there
        // is at least one.
        float lo = float.MaxValue;
        foreach (Collider c in colliders)
        {
            // A box collider's own rotated corners are used for a tight fit; other collider types
            // fall back to their world-axis bounds, which can reach further.
            if (c is BoxCollider box)
                for (int i = 0; i < 8; i++)
                    lo = Mathf.Min(lo, Vector3.Dot(box.transform.TransformPoint(box.center + Vector3.Scale(box.size * 0.5f, Corner(i))) - from, along));
            else
            {
                Bounds b = c.bounds;
                for (int i = 0; i < 8; i++)
                    lo = Mathf.Min(lo, Vector3.Dot(b.center + Vector3.Scale(b.extents, Corner(i)) - from, along));
            }
        }
        return lo;
    }

    /// <summary>The i-th corner of a unit box, each axis -1 or +1.</summary>
    protected static Vector3 Corner(int i)
    {
        // Bits 0, 1 and 2 of i pick the signs of X, Y and Z; for example i = 5 gives (+1, -1, +1).
        return new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1);
    }

    protected static Quaternion UpFrame(Vector3 up, Vector3 hint)
    {
        // The hint is flattened onto the plane of up. If it is nearly parallel to up, world
        // forward is tried, then world right; those two cannot both be parallel to up.
        Vector3 s = Vector3.ProjectOnPlane(hint, up);
        if (s.sqrMagnitude < 1e-6f) s = Vector3.ProjectOnPlane(Vector3.forward, up);
        if (s.sqrMagnitude < 1e-6f) s = Vector3.ProjectOnPlane(Vector3.right, up);
        return Quaternion.LookRotation(s.normalized, up);
    }

    public static List<Receiver> Of(FVRFireArm gun)
    {
        KeyValuePair<float, List<Receiver>> hit;
        // A cached list is reused only while it is younger than CacheSeconds by game time; after
        // that the gun's wells are searched again.
        if (Cache.TryGetValue(gun, out hit) && Time.time - hit.Key < CacheSeconds) return hit.Value;
        // Past 64 guns the whole cache is dropped rather than evicting one entry, so the
        // dictionary stays bounded; every gun simply rebuilds on its next call.
        if (Cache.Count > 64) Cache.Clear();
        List<Receiver> built = Build(gun);
        Cache[gun] = new KeyValuePair<float, List<Receiver>>(Time.time, built);
        return built;
    }

    private static List<Receiver> Build(FVRFireArm gun)
    {
        List<Receiver> receivers = new List<Receiver>();
        Dictionary<string, MagWell> byWell = new Dictionary<string, MagWell>();
        // Inactive children are included (true), so wells on disabled parts are still found.
        foreach (FVRFireArmReloadTriggerWell w in gun.GetComponentsInChildren<FVRFireArmReloadTriggerWell>(true))
        {
            MagWell.Kind kind; int slot = 0; AttachableFirearm af = null;
            if (w.IsAttachableWell)
            {
                if (w.AFireArm == null) continue;
                kind = MagWell.Kind.Attachable; af = w.AFireArm;
            }
            else if (w.UsesSecondaryMagSlots)
            {
                // Trigger wells in the hierarchy that belong to another firearm are skipped; only
                // this gun's own wells count here.
                if (w.FireArm != gun) continue;
                kind = MagWell.Kind.Secondary; slot = w.SecondaryMagSlotIndex;
            }
            else
            {
                if (w.FireArm != gun) continue;
                kind = MagWell.Kind.Main;
            }

            // Trigger wells that share kind, slot, attachable, belt-box flag and type override are one well:
            // their colliders are pooled into a single receiver.
            string key = string.Format("{0}|{1}|{2}|{3}|{4}", kind, slot, af != null ? af.GetInstanceID() : 0, w.IsBeltBox,
                w.UsesTypeOverride ? w.TypeOverride.ToString() : "");
            if (!byWell.TryGetValue(key, out MagWell well))
            {
                well = new MagWell
                {
                    Gun = gun,
                    Id = ReloadUtil.Id(gun) + "|" + kind + (kind == MagWell.Kind.Secondary ? slot.ToString() : "") + (w.IsBeltBox ? "|belt" : ""),
                    WellKind = kind, Slot = slot, AF = af, BeltBox = w.IsBeltBox,
                    TypeOverride = w.UsesTypeOverride ? (FireArmMagazineType?)w.TypeOverride : null,
                };
                byWell[key] = well; receivers.Add(well);
            }
            // Every collider on the trigger well's object joins the pooled well, not just the
            // first.
            well.Triggers.AddRange(w.GetComponents<Collider>());
        }

        // Guns with a paddle release have AK-style main wells: their mags rock in about the front lug.
        bool rocks = PaddleFlick.HasPaddle(gun);
        // Only main, non-belt wells can rock; secondary, attachable and belt-box wells always go
        // straight in.
        foreach (Receiver r in receivers)
            if (r is MagWell ak && ak.WellKind == MagWell.Kind.Main && !ak.BeltBox)
            {
                ak.Rocks = rocks;
                if (rocks) Plugin.Log.LogInfo("[Reload] " + ak.Id + ": AK-style well, mags rock in");
            }

        // A clip guide is added even with no clip trigger wells. Its mouth is then built without a
        // lowest trigger point.
        if (gun.ClipMountPos != null)
        {
            ClipGuide g = new ClipGuide { Gun = gun, Id = ReloadUtil.Id(gun) + "|clip" };
            foreach (FVRFireArmClipTriggerWell w in gun.GetComponentsInChildren<FVRFireArmClipTriggerWell>(true))
                if (w.FireArm == gun) g.Triggers.AddRange(w.GetComponents<Collider>());
            receivers.Add(g);
        }

        if (gun is Revolver rev && rev.Cylinder != null)
        {
            // Filed under the gun, like the wells.
            receivers.Add(new Cylinder { Gun = gun, Id = ReloadUtil.Id(gun) + "|cylinder", Revolver = rev });
        }

        return receivers;
    }
}

/// <summary>
/// A magazine's slot: the main well, a hung UGL's tube, or a secondary slot. The pose is the gun's own
/// mount transform, so the object lands exactly as if the game had inserted it.
/// </summary>
internal class MagWell : Receiver
{
    public enum Kind { Main, Secondary, Attachable }
    public Kind WellKind;
    public int Slot;
    public AttachableFirearm AF;
    public bool BeltBox;
    /// <summary>The magazine type this well takes instead of the gun's own, if the well overrides it.</summary>
    public FireArmMagazineType? TypeOverride;
    public readonly List<Collider> Triggers = new List<Collider>();

    /// <summary>AK-style well: mags rock in about their front lug instead of going straight in.</summary>
    public bool Rocks;
    public const float RockTilt = 18f;
    private static float _rockSign;
    private static readonly Dictionary<string, Vector3> Lugs = new Dictionary<string, Vector3>();

    private Transform Mount(FVRFireArmMagazine mag)
    {
        switch (WellKind)
        {
            case Kind.Secondary:
                FVRFireArm.SecondaryMagazineSlot[] slots = Gun.SecondaryMagazineSlots;
                return slots != null && Slot < slots.Length && slots[Slot] != null ? slots[Slot].MagazineMountPos : null;
            case Kind.Attachable: return AF != null ? AF.MagazineMountPos : null;
            default: return Gun.GetMagMountPos(mag.IsBeltBox);
        }
    }

    public override bool Accepts(FVRPhysicalObject obj)
    {
        FVRFireArmMagazine m = obj as FVRFireArmMagazine;
        // Integrated mags and mags already held by a firearm are never accepted, and neither is
        // any mag when the well has no mount.
        if (m == null || m.IsIntegrated || m.FireArm != null || Mount(m) == null) return false;
        switch (WellKind)
        {
            case Kind.Secondary:
                FVRFireArm.SecondaryMagazineSlot s = Gun.SecondaryMagazineSlots[Slot];
                // Mount() being non-null above means Slot is within range and the slot exists.
                // While the eject delay runs, the mag just dropped from this slot is refused, so
                // it cannot be re-seated at once.
                return s.Magazine == null && (TypeOverride ?? Gun.MagazineType) == m.MagazineType && (s.m_ejectDelay <= 0f || m != s.m_lastEjectedMag);
            case Kind.Attachable:
                return AF != null && AF.Magazine == null && (TypeOverride ?? AF.MagazineType) == m.MagazineType
                       && (AF.EjectDelay <= 0f || m != AF.LastEjectedMag);
            default:
                // A gun that still holds its belt takes no plain magazine.
                if (!m.IsBeltBox && Gun.HasBelt) return false;
                // The belt-box flag must match both ways: belt-box wells take only belt boxes, and
                // plain wells take only plain mags.
                return BeltBox == m.IsBeltBox && Gun.Magazine == null && (TypeOverride ?? Gun.MagazineType) == m.MagazineType
                       && (Gun.EjectDelay <= 0f || m != Gun.LastEjectedMag);
        }
    }

    /// <summary>A seated mag is pinned to its well's mount.</summary>
    public override Transform PinTo(FVRPhysicalObject obj)
    {
        return Mount((FVRFireArmMagazine)obj);
    }

    public override float Thump(FVRPhysicalObject obj)
    {
        // For example, 10 rounds gives 0.55 + 0.30 = 0.85; from 14 rounds up (0.97) it is held at
        // 0.95.
        return Mathf.Clamp(0.55f + 0.03f * ((FVRFireArmMagazine)obj).m_capacity, 0.55f, 0.95f);
    }

    public override bool Pose(FVRPhysicalObject obj, Quaternion objRot, ref int choice, out Vector3 seatPos, out Quaternion seatRot, out Quaternion frame)
    {
        FVRFireArmMagazine mag = (FVRFireArmMagazine)obj;
        Transform mount = Mount(mag);
        // A well has one slot, so the choice is always reset to 0.
        choice = 0;
        if (mount == null) { seatPos = Vector3.zero; seatRot = frame = Quaternion.identity; return false; }
        if (RocksNow) RockPose(mag, RockTilt, out seatPos, out seatRot);
        else { seatPos = mount.position; seatRot = mount.rotation; }
        // The frame follows the seat rotation, tilt included, so the funnel's +Y runs along the
        // rocked mag.
        frame = seatRot;
        return true;
    }

    /// <summary>Without a rail a mag lands straight on its mount.</summary>
    public override void FinalPose(FVRPhysicalObject obj, ref int choice, out Vector3 pos, out Quaternion rot)
    {
        // Unlike Pose, no rock tilt is applied here, even in AK-style wells.
        Transform mount = Mount((FVRFireArmMagazine)obj);
        pos = mount.position;
        rot = mount.rotation;
    }

    public bool RocksNow
    {
        get { return Rocks && ReloadSettings.AkRockIn; }
    }

    private static Quaternion Tilt(float degrees)
    {
        // Nose up about the mount's X, whichever sign of rotation does it.
        if (_rockSign == 0f)
            _rockSign = (Quaternion.AngleAxis(10f, Vector3.right) * Vector3.down).z > 0f ? 1f : -1f;
        return Quaternion.AngleAxis(_rockSign * degrees, Vector3.right);
    }

    /// <summary>
    /// A mag's rock pivot (front lug) in the mount frame: at the height of the mag's round-ejection point,
    /// 2 cm ahead of it, or at the deepest point of the well's triggers when that lies within 8 cm ahead.
    /// Measured once per well and mag.
    /// </summary>
    private Vector3 Lug(FVRFireArmMagazine mag)
    {
        // Lugs is static and never cleared, so a pivot outlives the two-second receiver cache and
        // is measured only once per well and mag pair.
        string key = Id + "|" + ReloadUtil.Id(mag);
        Vector3 r;
        if (Lugs.TryGetValue(key, out r)) return r;
        Transform mount = Mount(mag);
        // Without a round-ejection point, the contact is assumed 5 cm up the mag's Y.
        Vector3 contact = mag.RoundEjectionPos != null ? mag.transform.InverseTransformPoint(mag.RoundEjectionPos.position) : new Vector3(0f, 0.05f, 0f);
        float d = contact.z + 0.02f;
        if (Triggers.Count > 0)
        {
            float deepest = float.MinValue;
            foreach (Collider col in Triggers)
            {
                Bounds b = col.bounds;
                for (int i = 0; i < 8; i++)
                    deepest = Mathf.Max(deepest, mount.InverseTransformPoint(b.center + Vector3.Scale(b.extents, Corner(i))).z);
            }
            // The trigger depth replaces the 2 cm default only if it lies strictly ahead of the
            // contact and less than 8 cm ahead; otherwise d stays at contact.z + 0.02.
            if (deepest > contact.z && deepest < contact.z + 0.08f) d = deepest;
        }
        r = new Vector3(0f, contact.y, d);
        Lugs[key] = r;
        Plugin.Log.LogInfo("[Reload] " + key + ": rock pivot (front lug) at " + (r * 100f) + " cm in the mount frame");
        return r;
    }

    public void RockPose(FVRFireArmMagazine mag, float degrees, out Vector3 pos, out Quaternion rot)
    {
        Transform mount = Mount(mag);
        Vector3 j = Lug(mag);
        Quaternion r = Tilt(degrees);
        // Rotating by r about the lug j sends the mag's origin to j - r*j, so the lug itself stays
        // put. With no tilt, r*j equals j and the pose is the bare mount.
        pos = mount.TransformPoint(j - r * j);
        rot = mount.rotation * r;
    }

    /// <summary>The hand's tilt about the rock axis, degrees toward the rocked-in pose, clamped to the rock's
    /// stops (0 to <see cref="RockTilt"/>).</summary>
    public float HandTilt(FVRFireArmMagazine mag, Quaternion handRot)
    {
        Vector3 axis = Quaternion.Inverse(Mount(mag).rotation) * handRot * Vector3.up;
        float toPos = (Tilt(RockTilt) * Vector3.up).z;
        // The angle is the hand's up leaning toward the rocked side (signed by toPos) against its
        // up along Y. A hand leaning the other way reads 0, and anything past the stop reads
        // RockTilt.
        return Mathf.Clamp(Mathf.Atan2(axis.z * Mathf.Sign(toPos), axis.y) * Mathf.Rad2Deg, 0f, RockTilt);
    }

    public override Kickback.Core.Reload.RailFunnel MakeFunnel(FVRPhysicalObject obj, Vector3 seatPos, Quaternion seatRot, Quaternion frame)
    {
        FVRFireArmMagazine mag = (FVRFireArmMagazine)obj;
        // Without a round-ejection point, 6 cm is used as the mag's egress height.
        double egress = mag.RoundEjectionPos != null ? mag.transform.InverseTransformPoint(mag.RoundEjectionPos.position).y : 0.06;
        Kickback.Core.Reload.RailFunnel funnel = Kickback.Core.Reload.RailFunnel.Preset(ReloadSettings.Strength);
        // The mouth runs along the well's +Y, from the lowest point of its triggers.
        funnel.Mouth = Kickback.Core.Reload.RailFunnel.MouthFrom(egress, Triggers.Count > 0 ? Lowest(Triggers, seatPos, frame * Vector3.up) : (double?)null);
        return funnel;
    }

    public override void Load(FVRPhysicalObject obj, int choice)
    {
        FVRFireArmMagazine mag = (FVRFireArmMagazine)obj;
        switch (WellKind)
        {
            case Kind.Secondary: mag.LoadIntoSecondary(Gun, Slot); break;
            case Kind.Attachable: mag.Load(AF); break;
            default: mag.Load(Gun); break;
        }
    }
}

/// <summary>A strip-clip lays into the gun's clip guide.</summary>
internal class ClipGuide : Receiver
{
    public readonly List<Collider> Triggers = new List<Collider>();

    public override bool Accepts(FVRPhysicalObject obj)
    {
        FVRFireArmClip clip = obj as FVRFireArmClip;
        return clip != null && clip.FireArm == null && Gun.ClipMountPos != null && Gun.ClipType == clip.ClipType
               && Gun.ClipEjectDelay <= 0f && Gun.Clip == null;
    }

    public override Transform PinTo(FVRPhysicalObject obj)
    {
        return Gun.ClipMountPos;
    }

    public override bool Pose(FVRPhysicalObject obj, Quaternion objRot, ref int choice, out Vector3 seatPos, out Quaternion seatRot, out Quaternion frame)
    {
        Transform m = Gun.ClipMountPos;
        seatPos = m.position; seatRot = m.rotation;
        Vector3 down = Gun.ClipEjectPos != null ? m.position - Gun.ClipEjectPos.position : Vector3.zero;
        // The frame's up runs from the clip eject point toward the mount, or along the mount's -Y
        // when there is no eject point or it sits on the mount. Gun forward only sets the facing.
        frame = UpFrame(down.sqrMagnitude > 1e-6f ? down.normalized : -m.up, Gun.transform.forward);
        choice = 0;
        return true;
    }

    public override Kickback.Core.Reload.RailFunnel MakeFunnel(FVRPhysicalObject obj, Vector3 seatPos, Quaternion seatRot, Quaternion frame)
    {
        Vector3 up = frame * Vector3.up;
        // The clip's depth is its furthest mesh extent along the guide's up, in the clip's own frame;
        // the run starts at the lowest point of the guide's triggers.
        Vector3 nose = Quaternion.Inverse(seatRot) * up;
        // Starting at zero means only extents on the positive side of the guide's up count.
        float depth = 0f;
        foreach (MeshFilter f in obj.GetComponentsInChildren<MeshFilter>())
        {
            if (f.sharedMesh == null) continue;
            // This maps each mesh's local space into the clip's own frame, so depth is measured in
            // the frame that nose is expressed in.
            Matrix4x4 m = obj.transform.worldToLocalMatrix * f.transform.localToWorldMatrix;
            Bounds b = f.sharedMesh.bounds;
            for (int i = 0; i < 8; i++)
                depth = Mathf.Max(depth, Vector3.Dot(m.MultiplyPoint3x4(b.center + Vector3.Scale(b.extents, Corner(i))), nose));
        }
        Kickback.Core.Reload.RailFunnel funnel = Kickback.Core.Reload.RailFunnel.Preset(ReloadSettings.Strength);
        // A depth of 5 mm or less is treated as unmeasured, and 3 cm is used instead.
        funnel.Mouth = Kickback.Core.Reload.RailFunnel.MouthFrom(depth > 0.005f ? depth : 0.03,
            Triggers.Count > 0 ? Lowest(Triggers, seatPos, up) : (double?)null);
        return funnel;
    }

    public override void Load(FVRPhysicalObject obj, int choice)
    {
        ((FVRFireArmClip)obj).Load(Gun);
    }
}
