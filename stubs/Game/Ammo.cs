// Stand-in for the game's ammunition (FistVR): round types and classes, rounds (with the rounds
// palmed behind them), magazines and tube magazines, stripper clips, speedloaders, the reload
// triggers that seat them, projectiles, and AM, the ammunition tables. Loading puts a magazine or
// clip into the gun's slot and a round's class into the magazine or chamber. Written from the
// plug-in's calls and patches.
using System.Collections.Generic;
using UnityEngine;

namespace FistVR
{
    public enum FireArmRoundType
    {
        a22_LR,
        a25_ACP,
        a32_ACP,
        a380_ACP,
        a9_18_Makarov,
        a9_19_Parabellum,
        a357_SIG,
        a40_SW,
        a10mm_Auto,
        a45_ACP,
        a57_28,
        a46_30,
        a762_25_Tokarev,
        a38_Special,
        a357_Magnum,
        a44_Magnum,
        a45_LongColt,
        a454_Casull,
        a500_SW,
        a50_AE,
        a556_45_Nato,
        a300_Blackout,
        a545_39_Soviet,
        a762_39_Soviet,
        a762_51_Nato,
        a308_Winchester,
        a3006_Springfield,
        a762_54_Mosin,
        a303_British,
        a50_BMG,
        a12g,
        a20_70mm,
        a23_75mm,
        a50_70mm,
        a9mm_Shotgun,
        a12_520_NEATO
    }

    public enum FireArmRoundClass
    {
        FMJ,
        JHP,
        AP,
        PlusP_FMJ,
        PlusP_JHP,
        Buckshot,
        Slug
    }

    public enum FireArmMagazineType
    {
        mNone,
        mPistol,
        mRifle,
        mTube,
        mBeltBox
    }

    public enum FireArmClipType
    {
        None,
        Stripper
    }

    /// <summary>A fired projectile's ballistics: kg, m/s and m² of frontal area.</summary>
    public class BallisticProjectile : MonoBehaviour
    {
        public float Mass;
        public float MuzzleVelocityBase;
        public float FrontArea;
    }

    /// <summary>
    /// A round. One held in a hand may have more palmed behind it (ProxyRounds). Held over a
    /// magazine's loading port or an open chamber, the game's step puts it in.
    /// </summary>
    public class FVRFireArmRound : FVRPhysicalObject
    {
        /// <summary>A round palmed behind the held one.</summary>
        public class ProxyRound
        {
            public FireArmRoundClass Class;
        }

        public FireArmRoundType RoundType;
        public FireArmRoundClass RoundClass;
        public int NumProjectiles = 1;
        public float ProjectileSpread;
        public GameObject BallisticProjectilePrefab;
        public bool IsSpent;
        public bool isMagazineLoadable = true;
        public bool isManuallyChamberable = true;
        public List<ProxyRound> ProxyRounds = new List<ProxyRound>();

        /// <summary>The open chamber the round is held over, or null.</summary>
        public FVRFireArmChamber HoveredOverChamber;

        /// <summary>The magazine loading port the round is held over, or null.</summary>
        private FVRFireArmMagazineReloadTrigger m_hoverOverReloadTrigger;

        /// <summary>Chambers a round like this one; this object stays as it is.</summary>
        public void Chamber(FVRFireArmChamber c, bool makeChamberingSound)
        {
            c.SetRound(this);
        }

        /// <summary>
        /// The next palmed round comes forward into the hand as a round of its own, carrying the
        /// rest behind it; this one leaves the hand. With none palmed, this one is destroyed if
        /// asked.
        /// </summary>
        public void CycleToProxy(bool forward, bool destroyThisIfNoProxies)
        {
            if (ProxyRounds.Count == 0)
            {
                if (destroyThisIfNoProxies)
                {
                    ForceBreakInteraction();
                    Destroy(gameObject);
                }
                return;
            }
            int i = forward ? 0 : ProxyRounds.Count - 1;
            FireArmRoundClass next = ProxyRounds[i].Class;
            ProxyRounds.RemoveAt(i);
            FVRFireArmRound r = Make(this, RoundType, next, transform.position, transform.rotation, true);
            r.ProxyRounds.AddRange(ProxyRounds);
            ProxyRounds.Clear();
            FVRViveHand hand = m_hand;
            if (hand != null) r.BeginInteraction(hand);
        }

        /// <summary>After the follow step: a held round over a port or chamber that takes it goes in.</summary>
        protected override void FVRFixedUpdate()
        {
            base.FVRFixedUpdate();
            FVRFireArmMagazineReloadTrigger port = m_hoverOverReloadTrigger;
            FVRFireArmChamber chamber = HoveredOverChamber;
            m_hoverOverReloadTrigger = null;
            HoveredOverChamber = null;
            if (!IsHeld || IsSpent) return;
            if (port != null)
            {
                FVRFireArmMagazine mag = port.Magazine;
                if (mag != null && isMagazineLoadable && mag.RoundType == RoundType && !mag.IsFull()
                    && (mag.FireArm == null || mag.IsDropInLoadable))
                {
                    mag.AddRound(this, true, true, true);
                    GoneIn();
                }
            }
            else if (chamber != null)
            {
                if (isManuallyChamberable && chamber.IsManuallyChamberable && chamber.IsAccessible && !chamber.IsFull
                    && chamber.RoundType == RoundType)
                {
                    Chamber(chamber, true);
                    GoneIn();
                }
            }
        }

        /// <summary>Notes the port or open chamber the held round touches.</summary>
        private void OnTriggerEnter(Collider collider)
        {
            if (!IsHeld || IsSpent) return;
            FVRFireArmMagazineReloadTrigger port = collider.GetComponent<FVRFireArmMagazineReloadTrigger>();
            if (port != null && isMagazineLoadable && !port.IsClipTrigger && !port.IsSpeedloaderTrigger && !port.IsRemoteGunChamber)
                m_hoverOverReloadTrigger = port;
            FVRFireArmChamber chamber = collider.GetComponent<FVRFireArmChamber>();
            if (chamber != null && isManuallyChamberable) HoveredOverChamber = chamber;
        }

        /// <summary>The round is in: the next palmed one takes its place in the hand.</summary>
        private void GoneIn()
        {
            if (ProxyRounds.Count > 0 && m_hand != null) CycleToProxy(true, false);
            ForceBreakInteraction();
            Destroy(gameObject);
        }

        /// <summary>
        /// A new round of this type and class, with the other particulars of the one given (a
        /// round or a prefab's round), at a pose; with a body when it is a loose round.
        /// </summary>
        internal static FVRFireArmRound Make(FVRFireArmRound like, FireArmRoundType type, FireArmRoundClass rclass,
            Vector3 pos, Quaternion rot, bool physical)
        {
            GameObject go = new GameObject(like != null ? like.name : type + " " + rclass);
            go.transform.position = pos;
            go.transform.rotation = rot;
            if (physical)
            {
                Rigidbody rb = go.AddComponent<Rigidbody>();
                if (like != null && like.RootRigidbody != null) rb.mass = like.RootRigidbody.mass;
            }
            FVRFireArmRound r = go.AddComponent<FVRFireArmRound>();
            r.RoundType = type;
            r.RoundClass = rclass;
            if (like != null)
            {
                r.ObjectWrapper = like.ObjectWrapper;
                r.Size = like.Size;
                r.NumProjectiles = like.NumProjectiles;
                r.ProjectileSpread = like.ProjectileSpread;
                r.BallisticProjectilePrefab = like.BallisticProjectilePrefab;
                r.isMagazineLoadable = like.isMagazineLoadable;
                r.isManuallyChamberable = like.isManuallyChamberable;
            }
            return r;
        }
    }

    /// <summary>
    /// A magazine, box or tube (integrated). It keeps its rounds' classes, top last, and shows as
    /// many display rounds as it holds. Loaded, it sits on the gun's mount and is the gun's.
    /// </summary>
    public class FVRFireArmMagazine : FVRPhysicalObject
    {
        public FireArmMagazineType MagazineType;
        public FireArmRoundType RoundType;
        public int m_capacity = 10;
        public bool IsIntegrated;
        public bool IsBeltBox;

        /// <summary>Rounds may be pushed in while it sits in the gun.</summary>
        public bool IsDropInLoadable;

        /// <summary>Set while the game moves it in without physics.</summary>
        public bool IsNonPhysForLoad;

        public Transform RoundEjectionPos;
        public GameObject[] DisplayBullets = new GameObject[0];

        /// <summary>The gun it is loaded in (main well or secondary slot), else null.</summary>
        public FVRFireArm FireArm;

        /// <summary>The classes of the rounds it holds, the top round last.</summary>
        public readonly List<FireArmRoundClass> LoadedRounds = new List<FireArmRoundClass>();

        /// <summary>Seconds since a round last went in.</summary>
        public float TimeSinceRoundInserted = 100f;

        /// <summary>The display rounds' local positions as built.</summary>
        private Vector3[] m_DisplayStartPositions = new Vector3[0];

        protected virtual void Start()
        {
            m_DisplayStartPositions = new Vector3[DisplayBullets.Length];
            for (int i = 0; i < DisplayBullets.Length; i++)
                if (DisplayBullets[i] != null) m_DisplayStartPositions[i] = DisplayBullets[i].transform.localPosition;
            UpdateBulletDisplay();
        }

        public bool IsFull()
        {
            return LoadedRounds.Count >= m_capacity;
        }

        /// <summary>Puts a round of that class on top; the round object itself is left alone.</summary>
        public void AddRound(FVRFireArmRound round, bool makeSound, bool updateDisplay, bool animate)
        {
            if (IsFull()) return;
            LoadedRounds.Add(round.RoundClass);
            TimeSinceRoundInserted = 0f;
            if (makeSound && FireArm != null) FireArm.PlayAudioEvent(FirearmAudioEventType.MagazineInsertRound, 1f);
            if (updateDisplay) UpdateBulletDisplay();
        }

        /// <summary>Seats the magazine in the gun's well (or belt-box mount): the hand lets go.</summary>
        public void Load(FVRFireArm fireArm)
        {
            ForceBreakInteraction();
            FireArm = fireArm;
            fireArm.Magazine = this;
            Seat(fireArm.GetMagMountPos(IsBeltBox));
            fireArm.PlayAudioEvent(FirearmAudioEventType.MagazineIn, 1f);
        }

        /// <summary>Seats the magazine in an attached firearm.</summary>
        public void Load(AttachableFirearm fireArm)
        {
            ForceBreakInteraction();
            fireArm.Magazine = this;
            Seat(fireArm.MagazineMountPos);
        }

        /// <summary>Seats the magazine in one of the gun's secondary slots.</summary>
        public void LoadIntoSecondary(FVRFireArm fireArm, int slot)
        {
            FVRFireArm.SecondaryMagazineSlot s = fireArm.SecondaryMagazineSlots[slot];
            ForceBreakInteraction();
            FireArm = fireArm;
            s.Magazine = this;
            Seat(s.MagazineMountPos);
            fireArm.PlayAudioEvent(FirearmAudioEventType.MagazineIn, 1f);
        }

        /// <summary>Leaves the gun at the eject point, moving as the gun did.</summary>
        internal void Release(Transform at, Rigidbody carrier)
        {
            FireArm = null;
            transform.SetParent(null, true);
            if (at != null)
            {
                transform.position = at.position;
                transform.rotation = at.rotation;
            }
            if (RootRigidbody != null)
            {
                RootRigidbody.isKinematic = false;
                RootRigidbody.velocity = carrier != null ? carrier.velocity : Vector3.zero;
                RootRigidbody.angularVelocity = Vector3.zero;
            }
        }

        protected override void FVRFixedUpdate()
        {
            base.FVRFixedUpdate();
            TimeSinceRoundInserted += Time.fixedDeltaTime;
        }

        private void UpdateBulletDisplay()
        {
            for (int i = 0; i < DisplayBullets.Length; i++)
                if (DisplayBullets[i] != null) DisplayBullets[i].SetActive(i < LoadedRounds.Count);
        }
    }

    /// <summary>A stripper clip; loaded, it sits in the gun's clip guide and is the gun's.</summary>
    public class FVRFireArmClip : FVRPhysicalObject
    {
        public FireArmClipType ClipType;
        public FVRFireArm FireArm;

        /// <summary>Lays the clip into the gun's guide: the hand lets go.</summary>
        public void Load(FVRFireArm fireArm)
        {
            ForceBreakInteraction();
            FireArm = fireArm;
            fireArm.Clip = this;
            Seat(fireArm.ClipMountPos);
        }

        /// <summary>The clip's own step, declared here for the plug-in to patch.</summary>
        protected override void FVRFixedUpdate()
        {
            base.FVRFixedUpdate();
        }
    }

    /// <summary>One round's place in a speedloader.</summary>
    public class SpeedloaderChamber : MonoBehaviour
    {
        public FireArmRoundType Type;
        public FireArmRoundClass LoadedClass;
        public bool IsLoaded;
        public bool IsSpent;
        public MeshFilter Filter;
        public MeshRenderer LoadedRenderer;
        public GameObject ShowOnSpent;
        public GameObject ShowOnUnspent;

        /// <summary>Takes the round out: its class is given back and the place is empty.</summary>
        public FireArmRoundClass Unload()
        {
            IsLoaded = false;
            IsSpent = false;
            if (LoadedRenderer != null) LoadedRenderer.enabled = false;
            if (ShowOnSpent != null) ShowOnSpent.SetActive(false);
            if (ShowOnUnspent != null) ShowOnUnspent.SetActive(false);
            return LoadedClass;
        }
    }

    /// <summary>
    /// A speedloader. Held against a revolver's swung-out cylinder and lined up with it, its rounds
    /// go in; one that injects on insertion is used up.
    /// </summary>
    public class Speedloader : FVRPhysicalObject
    {
        public List<SpeedloaderChamber> Chambers = new List<SpeedloaderChamber>();
        public bool InjectsOnInsertion;

        /// <summary>The cylinder the loader is touching, or null.</summary>
        private RevolverCylinder HoveredCylinder;

        /// <summary>Lined up: within this angle of the cylinder's axis and this far from its centre.</summary>
        private const float AlignAngle = 15f;
        private const float AlignDistance = 0.05f;

        protected override void FVRFixedUpdate()
        {
            base.FVRFixedUpdate();
            RevolverCylinder cyl = HoveredCylinder;
            if (cyl == null || !IsHeld) return;
            if (Vector3.Distance(transform.position, cyl.transform.position) > AlignDistance
                || Vector3.Angle(transform.forward, cyl.transform.forward) > AlignAngle) return;
            Revolver rev = cyl.GetComponentInParent<Revolver>();
            if (rev == null || Chambers.Count == 0 || !cyl.CanAccept() || rev.RoundType != Chambers[0].Type
                || (rev.UsesSpeedLoadedEjection && cyl.HasSpeedLoadedIn)) return;
            HoveredCylinder = null;
            cyl.LoadFromSpeedLoader(this);
            if (InjectsOnInsertion)
            {
                ForceBreakInteraction();
                Destroy(gameObject);
            }
        }

        /// <summary>Notes the cylinder the loader touches.</summary>
        private void OnTriggerEnter(Collider collider)
        {
            RevolverCylinder cyl = collider.GetComponentInParent<RevolverCylinder>();
            if (cyl != null) HoveredCylinder = cyl;
        }
    }

    /// <summary>A gun's magazine well trigger: which gun, slot and magazine type it takes.</summary>
    public class FVRFireArmReloadTriggerWell : MonoBehaviour
    {
        public FVRFireArm FireArm;
        public bool IsAttachableWell;
        public AttachableFirearm AFireArm;
        public bool UsesSecondaryMagSlots;
        public int SecondaryMagSlotIndex;
        public bool IsBeltBox;
        public bool UsesTypeOverride;
        public FireArmMagazineType TypeOverride;
    }

    /// <summary>A magazine's trigger: touching a well that takes the magazine seats it.</summary>
    public class FVRFireArmReloadTriggerMag : MonoBehaviour
    {
        public FVRFireArmMagazine Magazine;

        private void OnTriggerEnter(Collider collider)
        {
            FVRFireArmMagazine mag = Magazine;
            FVRFireArmReloadTriggerWell well = collider.GetComponent<FVRFireArmReloadTriggerWell>();
            if (mag == null || well == null || mag.FireArm != null || mag.IsIntegrated) return;
            if (well.IsAttachableWell)
            {
                AttachableFirearm af = well.AFireArm;
                if (af != null && af.Magazine == null && (well.UsesTypeOverride ? well.TypeOverride : af.MagazineType) == mag.MagazineType
                    && (af.EjectDelay <= 0f || mag != af.LastEjectedMag))
                    mag.Load(af);
                return;
            }
            FVRFireArm gun = well.FireArm;
            if (gun == null) return;
            FireArmMagazineType type = well.UsesTypeOverride ? well.TypeOverride : gun.MagazineType;
            if (type != mag.MagazineType) return;
            if (well.UsesSecondaryMagSlots)
            {
                FVRFireArm.SecondaryMagazineSlot s = gun.SecondaryMagazineSlots[well.SecondaryMagSlotIndex];
                if (s.Magazine == null && (s.m_ejectDelay <= 0f || mag != s.m_lastEjectedMag))
                    mag.LoadIntoSecondary(gun, well.SecondaryMagSlotIndex);
                return;
            }
            if (gun.Magazine == null && mag.IsBeltBox == well.IsBeltBox && (mag.IsBeltBox || !gun.HasBelt)
                && (gun.EjectDelay <= 0f || mag != gun.LastEjectedMag))
                mag.Load(gun);
        }
    }

    /// <summary>A gun's clip guide trigger.</summary>
    public class FVRFireArmClipTriggerWell : MonoBehaviour
    {
        public FVRFireArm FireArm;
    }

    /// <summary>A clip's trigger: touching a guide that takes the clip lays it in.</summary>
    public class FVRFireArmClipTriggerClip : MonoBehaviour
    {
        public FVRFireArmClip Clip;

        private void OnTriggerEnter(Collider collider)
        {
            FVRFireArmClipTriggerWell well = collider.GetComponent<FVRFireArmClipTriggerWell>();
            FVRFireArm gun = well != null ? well.FireArm : null;
            if (Clip == null || gun == null || Clip.FireArm != null) return;
            if (gun.ClipMountPos != null && gun.ClipType == Clip.ClipType && gun.Clip == null && gun.ClipEjectDelay <= 0f)
                Clip.Load(gun);
        }
    }

    /// <summary>A magazine's loading port, where single rounds are pushed in.</summary>
    public class FVRFireArmMagazineReloadTrigger : MonoBehaviour
    {
        public FVRFireArmMagazine Magazine;
        public bool IsClipTrigger;
        public bool IsSpeedloaderTrigger;
        public bool IsRemoteGunChamber;
    }

    /// <summary>One cartridge's display data: its velocity against barrel length (inches).</summary>
    public class FVRFireArmRoundDisplayData : ScriptableObject
    {
        /// <summary>One class of the cartridge: its name and its catalogue entry.</summary>
        public class DisplayDataClass
        {
            public string Name = "";
            public FVRObject ObjectID;
        }

        public AnimationCurve VelMultByBarrelLengthCurve;
    }

    /// <summary>The ammunition tables: every cartridge's classes and display data.</summary>
    public static class AM
    {
        public static Dictionary<FireArmRoundType, Dictionary<FireArmRoundClass, FVRFireArmRoundDisplayData.DisplayDataClass>> STypeDic =
            new Dictionary<FireArmRoundType, Dictionary<FireArmRoundClass, FVRFireArmRoundDisplayData.DisplayDataClass>>();

        public static Dictionary<FireArmRoundType, FVRFireArmRoundDisplayData> SRoundDisplayDataDic =
            new Dictionary<FireArmRoundType, FVRFireArmRoundDisplayData>();

        private const float InchesPerMetre = 39.37008f;

        /// <summary>
        /// What a barrel of this length (metres) multiplies the cartridge's speed by, from its
        /// display data's curve; 1 where there is none.
        /// </summary>
        public static float GetChamberVelMult(FireArmRoundType roundType, float length)
        {
            FVRFireArmRoundDisplayData d;
            if (!SRoundDisplayDataDic.TryGetValue(roundType, out d) || d == null || d.VelMultByBarrelLengthCurve == null)
                return 1f;
            return d.VelMultByBarrelLengthCurve.Evaluate(length * InchesPerMetre);
        }

        /// <summary>The round on the prefab of this cartridge and class, or null.</summary>
        internal static FVRFireArmRound RoundPrefab(FireArmRoundType type, FireArmRoundClass rclass)
        {
            Dictionary<FireArmRoundClass, FVRFireArmRoundDisplayData.DisplayDataClass> classes;
            FVRFireArmRoundDisplayData.DisplayDataClass data;
            if (!STypeDic.TryGetValue(type, out classes) || !classes.TryGetValue(rclass, out data)
                || data == null || data.ObjectID == null || data.ObjectID.Prefab == null)
                return null;
            return data.ObjectID.Prefab.GetComponent<FVRFireArmRound>();
        }
    }
}
