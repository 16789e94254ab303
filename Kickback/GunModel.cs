/*
 * Derives a rigid-body description of a held firearm from its live scene objects, in the gun
 * root's local frame. Build measures the bounds of visible meshes (else colliders, else a fixed
 * box), takes the bore from the muzzle point, places a grip point below the bore, estimates mass
 * as box volume times a per-class density, and stores positions relative to that grip in the
 * simulation frame. BuildMechanism then sizes the slide or bolt from that spec, the load and the
 * recoil curve, returning null for other action types.
 */
using System;
using System.Linq;
using FistVR;
using HarmonyLib;
using UnityEngine;
using Kickback.Core;

namespace Kickback
{
    /// <summary>
    /// How big the gun is, where the grip sits and which parts translate. All of it is
    /// taken from the gun as it stands in play, in the gun's own frame.
    /// </summary>
    internal class GunModel
    {
        public GunSpec Spec;
        public Vector3 GripLocal;
        public string MassSource;
        public float BoxMass;
        public string GripSource;

        // Effective solid density per class, kg/m³, applied to the gun's bounding box. A
        // closed box overstates the mass of a gun built around a frame or a rail with air
        // around it.
        const float PistolBoxDensity   = 1100f;
        const float RevolverBoxDensity = 420f;
        const float LongGunBoxDensity  = 250f;

        /// <summary>
        /// Bore-to-grip height in metres: a palm reading is clamped to 3–10 cm for handguns or 3–14
        /// cm for long guns, and 5.5 cm is used when no palm is found.
        /// </summary>
        const float MinBoreAbovePalm          = 0.03f;
        const float MaxBoreAbovePalmHandgun   = 0.10f;
        const float MaxBoreAbovePalmLongGun   = 0.14f;
        const float FallbackBoreAbovePalm     = 0.055f;
        const double DefaultRollBias          = 0.25;
        const double SideMagRollBias          = 0.35;
        const double BlowbackEnergyLimit      = 1000d;   // J; below this the action is taken as blowback

        public static GunModel Build(FVRFireArm gun)
        {
            var root = gun.transform;
            var bounds = LocalBounds(gun, out string sizeSrc);
            var size = bounds.size;

            // Without a muzzle point the bore sits at the top front edge of the bounds, at zero
            // sideways.
            var bore = gun.MuzzlePos != null
                ? root.InverseTransformPoint(gun.MuzzlePos.position)
                : new Vector3(0f, bounds.max.y, bounds.max.z);

            var com = gun.RootRigidbody != null ? gun.RootRigidbody.centerOfMass : bounds.center;
            if (!bounds.Contains(com)) com = bounds.center;   // a reset can report garbage

            bool handgun = Driver.IsHandgun(gun);
            bool revolver = gun is FistVR.Revolver || gun is FistVR.SingleActionRevolver;

            // The grip sits below the bore: at the holding hand's palm where there is one,
            // with the height clamped per class, else at the pose override with a default height.
            Vector3 grip;
            string heightSrc;
            var palmTransform = gun.m_hand != null ? gun.m_hand.PalmTransform : null;
            if (palmTransform != null)
            {
                var palm = root.InverseTransformPoint(palmTransform.position);
                float raw = bore.y - palm.y;
                float height = Mathf.Clamp(raw, MinBoreAbovePalm, handgun ? MaxBoreAbovePalmHandgun : MaxBoreAbovePalmLongGun);
                // The grip keeps the bore's sideways position and the palm's fore-aft position.
                // Example: bore.y 0.05 and palm.y -0.07 give raw 0.12, which a handgun clamps to
                // 0.10, so the grip sits at y -0.05 and the source reads "palm clamped (12.0 ->
                // 10.0 cm)".
                grip = new Vector3(bore.x, bore.y - height, palm.z);
                heightSrc = Mathf.Approximately(raw, height)
                    ? "palm, bore " + (raw * 100f).ToString("0.0") + " cm above"
                    : "palm clamped (" + (raw * 100f).ToString("0.0") + " -> " + (height * 100f).ToString("0.0") + " cm)";
            }
            else
            {
                var pose = gun.PoseOverride != null
                    ? root.InverseTransformPoint(gun.PoseOverride.position)
                    : bounds.center;
                grip = new Vector3(bore.x, bore.y - FallbackBoreAbovePalm, pose.z);
                heightSrc = "no palm, default height";
            }

            float density = !handgun ? LongGunBoxDensity
                          : revolver ? RevolverBoxDensity
                          : PistolBoxDensity;
            // Example: the 0.03×0.13×0.20 m default box on a pistol is 0.00078 m³ × 1100 = 0.858
            // kg, inside 0.35–2.5 kg; a 0.06×0.2×0.9 m long gun is 0.0108 × 250 = 2.7 kg, inside
            // 1.5–9 kg.
            float boxMass = density * size.x * size.y * size.z;
            float mass = handgun
                ? Mathf.Clamp(boxMass, 0.35f, 2.5f)
                : Mathf.Clamp(boxMass, 1.5f, 9f);

            // The inertia box takes length, height and width from the bounds' z, y and x, with
            // width floored at 0.025 m so a very thin gun still gets a solid box; the name falls
            // back to the scene object's name without an object wrapper.
            return new GunModel
            {
                GripLocal = grip,
                BoxMass = boxMass,
                MassSource = "box " + size.z.ToString("0.000") + "x" + size.y.ToString("0.000") + "x" + size.x.ToString("0.000")
                             + " m x " + density + " kg/m³ from " + sizeSrc,
                GripSource = heightSrc,
                Spec = new GunSpec
                {
                    Name = gun.ObjectWrapper != null ? gun.ObjectWrapper.ItemID : gun.name,
                    Mass = mass,
                    Length = size.z,
                    CenterOfMass = Frames.ToCore(com - grip),
                    BoreOrigin = Frames.ToCore(bore - grip),
                    Inertia = GunSpec.BoxInertia(mass, size.z, size.y, Math.Max(size.x, 0.025)),
                    KickRollBias = RollBias(gun, root)
                }
            };
        }

        /// <summary>
        /// Starts at 0.25 and adds 0.35 times the sideways component of the magazine mount's up
        /// axis, a unit direction, so a mount whose up points fully along local +X gives 0.6 and
        /// one along -X gives -0.1.
        /// </summary>
        static double RollBias(FVRFireArm gun, Transform root)
        {
            // A magazine mounted off to one side shifts the roll bias toward it; the result
            // is clamped to [-1, 1].
            double bias = DefaultRollBias;
            if (gun.MagazineMountPos != null)
            {
                var magAxis = root.InverseTransformDirection(gun.MagazineMountPos.up);
                bias += SideMagRollBias * magAxis.x;
            }
            return Math.Max(-1.0, Math.Min(1.0, bias));
        }

        /// <summary>The slide (Handgun) or bolt (rifles): stroke and distributed mass for the relaxation.</summary>
        public static Mechanism BuildMechanism(FVRFireArm gun, GunSpec spec, Loading load, RecoilCurve curve)
        {
            Transform a = null, b = null;
            string kind; double driveFraction, massFraction, fallbackStroke;

            // Muzzle energy ½mv² picks blowback or gas for bolt guns: a 0.008 bullet at 900 gives
            // 3240 J (gas), a 0.0075 bullet at 360 gives 486 J (blowback).
            double energy = 0.5 * load.BulletMass * load.MuzzleVelocity * load.MuzzleVelocity;
            if (gun is FistVR.Handgun h)
            {
                kind = "slide"; driveFraction = 0.85; massFraction = 0.28; fallbackStroke = 0.03;
                if (h.Slide != null) { a = h.Slide.Point_Slide_Forward; b = h.Slide.Point_Slide_Rear; }
            }
            else if (gun is FistVR.OpenBoltReceiver || gun is FistVR.ClosedBoltWeapon)
            {
                bool blowback = energy < BlowbackEnergyLimit;
                kind = (gun is FistVR.OpenBoltReceiver ? "open bolt, " : "closed bolt, ") + (blowback ? "blowback" : "gas");
                driveFraction = blowback ? 0.90 : 0.30;
                massFraction = blowback ? 0.15 : 0.10;
                fallbackStroke = 0.09;
                if (gun is FistVR.OpenBoltReceiver o && o.Bolt != null) { a = o.Bolt.Point_Bolt_Forward; b = o.Bolt.Point_Bolt_Rear; }
                if (gun is FistVR.ClosedBoltWeapon c && c.Bolt != null) { a = c.Bolt.Point_Bolt_Forward; b = c.Bolt.Point_Bolt_Rear; }
            }
            else return null;

            // Stroke is the forward-to-rear point distance; a missing point or a distance outside
            // 1.5–25 cm falls back to the class default (3 cm slide, 9 cm bolt).
            double stroke = a != null && b != null ? Vector3.Distance(a.position, b.position) : fallbackStroke;
            if (stroke < 0.015 || stroke > 0.25) stroke = fallbackStroke;
            return Mechanism.Sized(kind, massFraction * spec.Mass, stroke, driveFraction,
                spec.BoreOrigin.Y, curve.TotalImpulse, spec.Mass);
        }

        // A part larger than this along any axis is left out, so a single stray mesh
        // cannot stretch the gun's bounds.
        static readonly Vector3 MaxPartSize = new Vector3(0.4f, 0.6f, 1.6f);

        /// <summary>Bounds of the visible meshes, else of the colliders, in the root's own frame.</summary>
        static Bounds LocalBounds(FVRFireArm gun, out string source)
        {
            Transform root = gun.transform;
            bool any = false;
            Bounds combined = default;

            void Add(Bounds local, Transform t)
            {
                // Maps the part's local box into the root frame, with any rotation and scale
                // between them, by transforming all eight corners.
                Matrix4x4 m = root.worldToLocalMatrix * t.localToWorldMatrix;
                var c = local.center; var e = local.extents;
                var corners = new Vector3[8];
                var lo = Vector3.one * float.MaxValue;
                var hi = Vector3.one * float.MinValue;
                for (int i = 0; i < 8; i++)
                {
                    // Bits 0, 1 and 2 of i choose the sign on x, y and z, so i from 0 to 7 visits
                    // each corner once.
                    var corner = m.MultiplyPoint3x4(c + Vector3.Scale(e, new Vector3(
                        (i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
                    corners[i] = corner;
                    lo = Vector3.Min(lo, corner); hi = Vector3.Max(hi, corner);
                }
                var size = hi - lo;
                // The test uses the part's axis-aligned extent in the root frame, so a rotated
                // part can be dropped even when its own box is smaller.
                if (size.x > MaxPartSize.x || size.y > MaxPartSize.y || size.z > MaxPartSize.z) return;
                foreach (var corner in corners)
                {
                    // The first accepted corner seeds a zero-size box there; growing the default
                    // value instead would always pull the root origin into the bounds.
                    if (!any) { combined = new Bounds(corner, Vector3.zero); any = true; }
                    else combined.Encapsulate(corner);
                }
            }

            source = "meshes";
            foreach (var mf in gun.GetComponentsInChildren<MeshFilter>())
            {
                var mr = mf.GetComponent<MeshRenderer>();
                // Only drawn meshes count: a shared mesh, an enabled renderer on the same object
                // and an active object.
                if (mf.sharedMesh == null || mr == null || !mr.enabled || !mf.gameObject.activeInHierarchy) continue;
                Add(mf.sharedMesh.bounds, mf.transform);
            }
            // Colliders are consulted only when no mesh survived, including when every mesh was
            // rejected as too large.
            if (!any)
            {
                source = "colliders";
                foreach (var col in gun.GetComponentsInChildren<Collider>())
                {
                    if (col.isTrigger || !col.enabled || !col.gameObject.activeInHierarchy) continue;
                    if (col is BoxCollider bx) Add(new Bounds(bx.center, bx.size), bx.transform);
                    else if (col is SphereCollider sp) Add(new Bounds(sp.center, Vector3.one * sp.radius * 2f), sp.transform);
                    else if (col is CapsuleCollider cp)
                    {
                        var size = Vector3.one * cp.radius * 2f;
                        // A capsule is 2r across its other axes and its height along the axis
                        // named by direction, never shorter than 2r.
                        size[cp.direction] = Mathf.Max(cp.height, cp.radius * 2f);
                        Add(new Bounds(cp.center, size), cp.transform);
                    }
                    else if (col is MeshCollider mc && mc.sharedMesh != null) Add(mc.sharedMesh.bounds, mc.transform);
                }
            }
            if (!any)
            {
                source = "default";
                combined = new Bounds(Vector3.zero, new Vector3(0.03f, 0.13f, 0.20f));
            }
            return combined;
        }
    }
}
