using System;
using System.Collections.Generic;
using FistVR;
using Kickback.Example;
using UnityEngine;

namespace Kickback.Tests.Jobs
{
    /// <summary>
    /// The reload tests' scene: guns held in the right hand (grip at the origin, +Z to the muzzle)
    /// with the parts a reload goes into, and what the left hand brings to them. What a test builds
    /// is destroyed after it and the hands go back where the scene has them. Names carry a running
    /// number, as the plug-in keeps what it measures under an object's name.
    /// </summary>
    public abstract class ReloadScene : IDisposable
    {
        protected readonly PluginFixture P;
        private readonly List<Component> _built = new List<Component>();
        private static int _count;

        protected ReloadScene(PluginFixture p)
        {
            P = p;
        }

        public void Dispose()
        {
            foreach (Component c in _built)
            {
                if (c == null) continue;
                if (c is FVRInteractiveObject o) o.ForceBreakInteraction();
                UnityEngine.Object.Destroy(c.gameObject);
            }
            RecoilScene.Clear(null);
        }

        /// <summary>An object with a body and a box, at the pose of the hand.</summary>
        private T Body<T>(string name, FVRViveHand hand, Vector3 center, Vector3 size) where T : FVRPhysicalObject
        {
            GameObject go = new GameObject(name + "_" + ++_count);
            go.transform.position = hand.transform.position;
            go.transform.rotation = hand.transform.rotation;
            go.AddComponent<Rigidbody>().mass = 0.3f;
            BoxCollider box = go.AddComponent<BoxCollider>();
            box.center = center;
            box.size = size;
            T obj = go.AddComponent<T>();
            _built.Add(obj);
            return obj;
        }

        /// <summary>A gun of class T at the right hand, with a muzzle and a recoiling pose holder.</summary>
        protected T Gun<T>(string name, FireArmRoundType round) where T : FVRFireArm
        {
            T gun = Body<T>(name, Host.RightHand, new Vector3(0f, 0.02f, 0.15f), new Vector3(0.04f, 0.06f, 0.6f));
            gun.RoundType = round;
            gun.RecoilProfile = new FVRFireArmRecoilProfile();
            gun.MuzzlePos = Host.Child(gun.transform, "Muzzle", new Vector3(0f, 0.02f, 0.45f));
            gun.RecoilingPoseHolder = Host.Child(gun.transform, "RecoilingPoseHolder", Vector3.zero);
            return gun;
        }

        /// <summary>The right hand takes the gun, and a few frames run.</summary>
        protected static T Take<T>(T gun) where T : FVRFireArm
        {
            gun.BeginInteraction(Host.RightHand);
            Host.Frames(3);
            return gun;
        }

        /// <summary>An object of class T made at the left hand and taken by it.</summary>
        protected T InLeftHand<T>(string name, Vector3 center, Vector3 size) where T : FVRPhysicalObject
        {
            T obj = Body<T>(name, Host.LeftHand, center, size);
            obj.BeginInteraction(Host.LeftHand);
            return obj;
        }

        /// <summary>
        /// A rifle whose rifle magazines go up into a well ahead of the grip (mount 3 cm under the
        /// bore, 12 cm ahead), with a paddle release behind the well if asked.
        /// </summary>
        protected ClosedBoltWeapon Rifle(bool paddle)
        {
            ClosedBoltWeapon gun = Gun<ClosedBoltWeapon>("Rifle", FireArmRoundType.a762_39_Soviet);
            gun.MagazineType = FireArmMagazineType.mRifle;
            gun.MagazineMountPos = Host.Child(gun.transform, "MagMount", new Vector3(0f, -0.03f, 0.12f));
            gun.MagazineEjectPos = Host.Child(gun.transform, "MagEject", new Vector3(0f, -0.12f, 0.15f));
            Transform well = Host.Child(gun.transform, "MagWell", new Vector3(0f, -0.05f, 0.12f));
            BoxCollider trigger = well.gameObject.AddComponent<BoxCollider>();
            trigger.isTrigger = true;
            trigger.size = new Vector3(0.03f, 0.04f, 0.06f);
            well.gameObject.AddComponent<FVRFireArmReloadTriggerWell>().FireArm = gun;
            if (paddle)
            {
                Transform latch = Host.Child(gun.transform, "Paddle", new Vector3(0f, -0.05f, 0.08f));
                latch.gameObject.AddComponent<BoxCollider>().size = new Vector3(0.02f, 0.015f, 0.01f);
                latch.gameObject.AddComponent<PhysicalMagazineReleaseLatch>().FireArm = gun;
            }
            return Take(gun);
        }

        /// <summary>
        /// A magazine in the left hand, its origin at its top (where it seats on the mount), with the
        /// game's reload trigger at its feed lips.
        /// </summary>
        protected FVRFireArmMagazine Mag(FireArmMagazineType type)
        {
            FVRFireArmMagazine mag = InLeftHand<FVRFireArmMagazine>("Mag", new Vector3(0f, -0.07f, 0f), new Vector3(0.025f, 0.14f, 0.05f));
            mag.MagazineType = type;
            mag.RoundType = FireArmRoundType.a762_39_Soviet;
            mag.RoundEjectionPos = Host.Child(mag.transform, "Lips", Vector3.zero);
            BoxCollider trigger = mag.RoundEjectionPos.gameObject.AddComponent<BoxCollider>();
            trigger.isTrigger = true;
            trigger.size = new Vector3(0.02f, 0.02f, 0.04f);
            mag.RoundEjectionPos.gameObject.AddComponent<FVRFireArmReloadTriggerMag>().Magazine = mag;
            return mag;
        }

        /// <summary>A round of the type and class in the left hand, with the classes given palmed behind it.</summary>
        protected FVRFireArmRound Round(FireArmRoundType type, FireArmRoundClass rclass, params FireArmRoundClass[] palmed)
        {
            FVRFireArmRound round = InLeftHand<FVRFireArmRound>("Round", Vector3.zero, new Vector3(0.012f, 0.012f, 0.06f));
            round.RoundType = type;
            round.RoundClass = rclass;
            foreach (FireArmRoundClass c in palmed) round.ProxyRounds.Add(new FVRFireArmRound.ProxyRound { Class = c });
            return round;
        }

        /// <summary>
        /// A 12 gauge tube-fed shotgun, its tube empty (five shells) with its loading port under the
        /// receiver, 8 cm ahead of the grip.
        /// </summary>
        protected TubeFedShotgun Shotgun(out BoxCollider port)
        {
            TubeFedShotgun gun = Gun<TubeFedShotgun>("Shotgun", FireArmRoundType.a12g);
            gun.Magazine = Tube(gun, FireArmRoundType.a12g, new Vector3(0f, -0.03f, 0.3f));
            port = Port(gun, new Vector3(0f, -0.04f, 0.08f), new Vector3(0.02f, 0.02f, 0.04f));
            return Take(gun);
        }

        /// <summary>
        /// A .45 Colt lever action: chamber 5 cm ahead of the grip, an empty tube under the barrel
        /// from 10 cm on, its port on the right of the receiver behind a hinged loading gate.
        /// </summary>
        protected LeverActionFirearm Lever(out Winchester1873LoadingGate gate)
        {
            LeverActionFirearm gun = Gun<LeverActionFirearm>("Lever", FireArmRoundType.a45_LongColt);
            gun.Chamber = Host.Child(gun.transform, "Chamber", new Vector3(0f, 0f, 0.05f)).gameObject.AddComponent<FVRFireArmChamber>();
            gun.Chamber.RoundType = FireArmRoundType.a45_LongColt;
            gun.Magazine = Tube(gun, FireArmRoundType.a45_LongColt, new Vector3(0f, -0.025f, 0.1f));
            Port(gun, new Vector3(0.012f, -0.025f, 0.07f), new Vector3(0.01f, 0.015f, 0.03f));
            gate = Host.Child(gun.transform, "LoadingGate", Vector3.zero).gameObject.AddComponent<Winchester1873LoadingGate>();
            gate.LoadingGateObject = Host.Child(gate.transform, "Flap", new Vector3(0.014f, -0.025f, 0.07f));
            Mesh flap = new Mesh();
            flap.vertices = new[] { new Vector3(-0.002f, -0.007f, -0.015f), new Vector3(0.002f, 0.007f, 0.015f) };
            gate.LoadingGateObject.gameObject.AddComponent<MeshFilter>().sharedMesh = flap;
            return Take(gun);
        }

        /// <summary>A bolt rifle with a stripper clip guide on top of its receiver, 8 cm ahead of the grip.</summary>
        protected BoltActionRifle ClipRifle()
        {
            BoltActionRifle gun = Gun<BoltActionRifle>("BoltRifle", FireArmRoundType.a762_54_Mosin);
            gun.ClipType = FireArmClipType.Stripper;
            gun.ClipMountPos = Host.Child(gun.transform, "ClipMount", new Vector3(0f, 0.04f, 0.08f));
            gun.ClipEjectPos = Host.Child(gun.transform, "ClipEject", new Vector3(0f, 0.1f, 0.08f));
            return Take(gun);
        }

        /// <summary>A six-shot .357 revolver with its cylinder swung out, all chambers empty.</summary>
        protected Revolver OpenRevolver()
        {
            Revolver gun = Gun<Revolver>("Revolver", FireArmRoundType.a357_Magnum);
            gun.isCylinderArmLocked = false;
            Transform cyl = Host.Child(gun.transform, "Cylinder", new Vector3(0.04f, 0.02f, 0.06f));
            gun.Cylinder = cyl.gameObject.AddComponent<RevolverCylinder>();
            gun.Chambers = new FVRFireArmChamber[6];
            for (int k = 0; k < 6; k++)
            {
                gun.Chambers[k] = Host.Child(cyl, "Chamber" + k, Around(k, 0.012f)).gameObject.AddComponent<FVRFireArmChamber>();
                gun.Chambers[k].RoundType = FireArmRoundType.a357_Magnum;
            }
            return Take(gun);
        }

        /// <summary>Place k of six round an axis along Z, place 0 straight up.</summary>
        protected static Vector3 Around(int k, float radius)
        {
            double a = k * Math.PI / 3.0;
            return new Vector3((float)Math.Sin(a), (float)Math.Cos(a), 0f) * radius;
        }

        /// <summary>A six-round .357 speedloader in the left hand holding the classes given (null: empty).</summary>
        protected Speedloader Loader(params FireArmRoundClass?[] rounds)
        {
            Speedloader sl = InLeftHand<Speedloader>("Speedloader", new Vector3(0f, 0f, -0.01f), new Vector3(0.035f, 0.035f, 0.02f));
            for (int k = 0; k < 6; k++)
            {
                SpeedloaderChamber c = Host.Child(sl.transform, "Place" + k, Around(k, 0.012f)).gameObject.AddComponent<SpeedloaderChamber>();
                c.Type = FireArmRoundType.a357_Magnum;
                c.IsLoaded = rounds[k] != null;
                c.LoadedClass = rounds[k] ?? FireArmRoundClass.FMJ;
                sl.Chambers.Add(c);
            }
            return sl;
        }

        /// <summary>A single-shot 12 gauge break action, open, its chamber 10 cm ahead of the grip.</summary>
        protected BreakActionWeapon BreakAction(out FVRFireArmChamber chamber)
        {
            BreakActionWeapon gun = Gun<BreakActionWeapon>("BreakAction", FireArmRoundType.a12g);
            chamber = Host.Child(gun.transform, "Chamber", new Vector3(0f, 0.02f, 0.1f)).gameObject.AddComponent<FVRFireArmChamber>();
            chamber.RoundType = FireArmRoundType.a12g;
            return Take(gun);
        }

        private static FVRFireArmMagazine Tube(FVRFireArm gun, FireArmRoundType type, Vector3 at)
        {
            FVRFireArmMagazine tube = Host.Child(gun.transform, "Tube", at).gameObject.AddComponent<FVRFireArmMagazine>();
            tube.MagazineType = FireArmMagazineType.mTube;
            tube.RoundType = type;
            tube.m_capacity = 5;
            tube.IsIntegrated = true;
            tube.IsDropInLoadable = true;
            tube.FireArm = gun;
            return tube;
        }

        private static BoxCollider Port(FVRFireArm gun, Vector3 at, Vector3 size)
        {
            Transform t = Host.Child(gun.transform, "LoadingPort", at);
            BoxCollider box = t.gameObject.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.size = size;
            t.gameObject.AddComponent<FVRFireArmMagazineReloadTrigger>().Magazine = gun.Magazine;
            return box;
        }

        /// <summary>Puts the left hand at a pose.</summary>
        protected static void Place(Vector3 position, Quaternion rotation)
        {
            Host.LeftHand.transform.position = position;
            Host.LeftHand.transform.rotation = rotation;
        }

        /// <summary>Moves the left hand by step every frame for n frames, then holds it still for hold frames.</summary>
        protected static void Move(Vector3 step, int n, int hold = 10)
        {
            for (int i = 0; i < n; i++)
            {
                Host.LeftHand.transform.position += step;
                Host.Frames(1);
            }
            Host.Frames(hold);
        }
    }
}
