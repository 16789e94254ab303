// Stand-in for the game's firearms (FistVR): FVRFireArm with its firing, vanilla recoil (the
// accumulators and the recoiling pose holder), magazine, clip and secondary slots; the recoil
// profile, bipod, muzzle devices and chambers; the firearm classes the plug-in tells apart with
// their slides, bolts, levers and cylinders; the loading gate, the paddle release and attachable
// (underbarrel) firearms. Written from the plug-in's calls and patches.
using System.Collections.Generic;
using UnityEngine;

namespace FistVR
{
    public enum FirearmAudioEventType
    {
        Shots_Main,
        MagazineIn,
        MagazineOut,
        MagazineInsertRound
    }

    /// <summary>How a gun kicks in vanilla recoil: degrees and metres per shot, caps, recovery per second.</summary>
    public class FVRFireArmRecoilProfile : ScriptableObject
    {
        public float VerticalRotPerShot = 4f;
        public float HorizontalRotPerShot = 1f;
        public float MaxVerticalRot = 20f;
        public float MaxHorizontalRot = 8f;
        public float VerticalRotRecovery = 40f;
        public float HorizontalRotRecovery = 20f;
        public float ZLinearPerShot = 0.02f;
        public float ZLinearMax = 0.08f;
        public float ZLinearRecovery = 0.4f;
        public float XYLinearPerShot = 0.005f;
        public float XYLinearMax = 0.02f;

        /// <summary>Every shot kicks the same way sideways instead of to a random side.</summary>
        public bool IsConstantRecoil;
    }

    /// <summary>A muzzle attachment; its factor multiplies the gun's recoil.</summary>
    public class MuzzleDevice : FVRPhysicalObject
    {
        public float RecoilFactor = 1f;
    }

    /// <summary>A bipod. While planted, its recoil factor is the tip a shot gives it, dying away.</summary>
    public class FVRFireArmBipod : MonoBehaviour
    {
        public bool IsBipodActive;
        public float RecoilFactor;

        /// <summary>How fast the tip dies away, per second.</summary>
        private const float Settle = 8f;

        private void FixedUpdate()
        {
            RecoilFactor *= Mathf.Exp(-Settle * Time.fixedDeltaTime);
        }
    }

    /// <summary>
    /// A firearm. Fire spends the chambered round and records the shot; Recoil adds to vanilla's
    /// accumulators; each fixed step they recover, the pose holder under the hand takes the pose
    /// they give, and the gun follows (FU) the hand through the holder's inverse.
    /// </summary>
    public class FVRFireArm : FVRPhysicalObject
    {
        /// <summary>One shot, as Fire saw it.</summary>
        public struct FiredShot
        {
            public int Frame;
            public FireArmRoundType Type;
            public FireArmRoundClass Class;
            public Vector3 MuzzlePosition;
            public Vector3 Direction;
            public float VelMult;
            /// <summary>Whether the game buzzed the holding hand for it.</summary>
            public bool Buzzed;
        }

        [System.Serializable]
        public class SecondaryMagazineSlot
        {
            public Transform MagazineMountPos;
            public FVRFireArmMagazine Magazine;
            public float m_ejectDelay;
            public FVRFireArmMagazine m_lastEjectedMag;
        }

        public Transform MuzzlePos;

        /// <summary>The recoil's pose, under the hand while the gun is held; the gun follows its inverse.</summary>
        public Transform RecoilingPoseHolder;

        public Transform StockPos;
        public bool HasActiveShoulderStock;
        public FVRFireArmBipod Bipod;
        public List<MuzzleDevice> MuzzleDevices = new List<MuzzleDevice>();
        public FVRFireArmRecoilProfile RecoilProfile;
        public FireArmRoundType RoundType;

        public FireArmMagazineType MagazineType;
        public Transform MagazineMountPos;
        public Transform MagazineEjectPos;
        public Transform BeltBoxMountPos;
        public FVRFireArmMagazine Magazine;
        public bool HasBelt;
        public float EjectDelay;
        public FVRFireArmMagazine LastEjectedMag;
        public SecondaryMagazineSlot[] SecondaryMagazineSlots = new SecondaryMagazineSlot[0];

        public FireArmClipType ClipType;
        public Transform ClipMountPos;
        public Transform ClipEjectPos;
        public FVRFireArmClip Clip;
        public float ClipEjectDelay;

        /// <summary>Every shot Fire made, oldest first.</summary>
        public readonly List<FiredShot> ShotsFired = new List<FiredShot>();

        /// <summary>Every sound event the gun played, oldest first.</summary>
        public readonly List<FirearmAudioEventType> AudioEventsPlayed = new List<FirearmAudioEventType>();

        /// <summary>Vanilla recoil: pitch (positive is muzzle up), yaw and roll in degrees.</summary>
        private float m_recoilX;
        private float m_recoilY;
        private float m_recoilZ;
        /// <summary>Vanilla recoil: the push back and the sideways wander, metres.</summary>
        private float m_recoilLinearZ;
        private Vector2 m_recoilLinearXY;
        /// <summary>How unsettled recent shots have left the gun, 0 to 1.</summary>
        private float m_massDriftInstability;
        /// <summary>The holder's local position at rest, taken from the holder at start.</summary>
        private Vector3 m_recoilPoseHolderLocalPosStart;

        private readonly System.Random m_rng = new System.Random();

        /// <summary>Seconds a just-ejected magazine is kept from going back in.</summary>
        private const float EjectDelayTime = 0.4f;

        protected virtual void Start()
        {
            if (RecoilingPoseHolder != null) m_recoilPoseHolderLocalPosStart = RecoilingPoseHolder.localPosition;
        }

        /// <summary>
        /// While held, the gun sits in the hand as the inverse of its pose holder's local pose: a
        /// holder turned nose-down (positive pitch) and pushed forward holds the gun nose-up and
        /// pushed back.
        /// </summary>
        protected override void FollowTarget(out Vector3 pos, out Quaternion rot)
        {
            if (RecoilingPoseHolder == null)
            {
                base.FollowTarget(out pos, out rot);
                return;
            }
            Transform hand = m_hand.transform;
            Quaternion back = Quaternion.Inverse(RecoilingPoseHolder.localRotation);
            rot = hand.rotation * back;
            pos = hand.position - hand.rotation * (back * RecoilingPoseHolder.localPosition);
        }

        /// <summary>Taking the gun hangs its pose holder under the hand, at rest.</summary>
        public override void BeginInteraction(FVRViveHand hand)
        {
            if (RecoilingPoseHolder != null)
            {
                RecoilingPoseHolder.SetParent(hand.transform, false);
                RecoilingPoseHolder.localPosition = m_recoilPoseHolderLocalPosStart;
                RecoilingPoseHolder.localRotation = Quaternion.identity;
            }
            base.BeginInteraction(hand);
        }

        public override void EndInteraction(FVRViveHand hand)
        {
            base.EndInteraction(hand);
            if (RecoilingPoseHolder != null)
            {
                RecoilingPoseHolder.SetParent(transform, false);
                RecoilingPoseHolder.localPosition = m_recoilPoseHolderLocalPosStart;
                RecoilingPoseHolder.localRotation = Quaternion.identity;
            }
        }

        /// <summary>
        /// Fires the round in the chamber out of the muzzle: the round is spent, the shot is
        /// recorded and heard, and with doBuzz the holding hand is buzzed. False when the chamber
        /// holds no live round.
        /// </summary>
        public bool Fire(FVRFireArmChamber chamber, Transform muzzle, bool doBuzz, float velMult = 1f)
        {
            FVRFireArmRound round = chamber != null ? chamber.GetRound() : null;
            if (round == null || !chamber.Fire()) return false;
            bool buzz = doBuzz && m_hand != null && GM.Options.ControlOptions.HapticsState != ControlOptions.HapticsMode.Disabled;
            Transform from = muzzle != null ? muzzle : transform;
            ShotsFired.Add(new FiredShot
            {
                Frame = Time.frameCount,
                Type = round.RoundType,
                Class = round.RoundClass,
                MuzzlePosition = from.position,
                Direction = from.forward,
                VelMult = velMult,
                Buzzed = buzz,
            });
            if (buzz) m_hand.Vibration.Execute(0f, 0.04f, 160f, 1f, m_hand.HandSource);
            PlayAudioEvent(FirearmAudioEventType.Shots_Main, 1f);
            return true;
        }

        /// <summary>
        /// Vanilla recoil: adds one shot's kick to the accumulators, less for each way the gun is
        /// steadied and by the muzzle devices, each capped by the profile.
        /// </summary>
        public void Recoil(bool twoHandStabilized, bool foregripStabilized, bool shoulderStabilized,
            FVRFireArmRecoilProfile overrideprofile = null, float VerticalRecoilMult = 1f)
        {
            FVRFireArmRecoilProfile p = overrideprofile != null ? overrideprofile : GetRecoilProfile();
            if (p == null) return;
            float steady = (twoHandStabilized ? 0.6f : 1f) * (foregripStabilized ? 0.8f : 1f) * (shoulderStabilized ? 0.5f : 1f);
            float k = steady * GetReductionFactor();
            float side = p.IsConstantRecoil ? 1f : (float)(m_rng.NextDouble() * 2.0 - 1.0);
            float vertical = p.VerticalRotPerShot * VerticalRecoilMult * k;
            float horizontal = p.HorizontalRotPerShot * side * k;

            m_recoilX = Mathf.Min(m_recoilX + vertical, p.MaxVerticalRot);
            m_recoilY = Mathf.Clamp(m_recoilY + horizontal, -p.MaxHorizontalRot, p.MaxHorizontalRot);
            m_recoilZ = Mathf.Clamp(m_recoilZ + horizontal, -p.MaxHorizontalRot, p.MaxHorizontalRot);
            m_recoilLinearZ = Mathf.Min(m_recoilLinearZ + p.ZLinearPerShot * k, p.ZLinearMax);
            double a = m_rng.NextDouble() * 2.0 * System.Math.PI;
            Vector2 wander = new Vector2((float)System.Math.Cos(a), (float)System.Math.Sin(a)) * (p.XYLinearPerShot * k);
            m_recoilLinearXY = Vector2.ClampMagnitude(m_recoilLinearXY + wander, p.XYLinearMax);
            if (p.MaxVerticalRot > 0f)
                m_massDriftInstability = Mathf.Clamp01(m_massDriftInstability + vertical / p.MaxVerticalRot);
        }

        public FVRFireArmRecoilProfile GetRecoilProfile()
        {
            return RecoilProfile;
        }

        /// <summary>The product of the muzzle devices' recoil factors.</summary>
        public float GetReductionFactor()
        {
            float f = 1f;
            foreach (MuzzleDevice d in MuzzleDevices)
                if (d != null) f *= d.RecoilFactor;
            return f;
        }

        /// <summary>The other hand, empty, is on the gun near where it is held.</summary>
        public bool IsTwoHandStabilized()
        {
            if (m_hand == null || m_hand.OtherHand == null || m_hand.OtherHand.CurrentInteractable != null) return false;
            FVRViveHand other = m_hand.OtherHand;
            Vector3 palm = other.PalmTransform != null ? other.PalmTransform.position : other.transform.position;
            return Vector3.Distance(palm, transform.position) < 0.15f;
        }

        /// <summary>The stock is against the player's shoulder: within 0.3 m of the eyes.</summary>
        public bool IsShoulderStabilized()
        {
            FVRPlayerBody body = GM.CurrentPlayerBody;
            if (!HasActiveShoulderStock || StockPos == null || body == null || body.Head == null) return false;
            return Vector3.Distance(StockPos.position, body.Head.position) < 0.3f;
        }

        public Transform GetMuzzle()
        {
            return MuzzlePos;
        }

        public Transform GetMagMountPos(bool isBeltBox)
        {
            return isBeltBox ? BeltBoxMountPos : MagazineMountPos;
        }

        /// <summary>Drops the magazine out of the well; it cannot go back in for a moment.</summary>
        public void EjectMag(bool PhysicalRelease = false)
        {
            FVRFireArmMagazine mag = Magazine;
            if (mag == null) return;
            Magazine = null;
            LastEjectedMag = mag;
            EjectDelay = EjectDelayTime;
            mag.Release(MagazineEjectPos, RootRigidbody);
            PlayAudioEvent(FirearmAudioEventType.MagazineOut, 1f);
        }

        /// <summary>Plays one of the gun's sounds: it is kept in AudioEventsPlayed.</summary>
        public void PlayAudioEvent(FirearmAudioEventType eType, float pitchmod = 1f)
        {
            AudioEventsPlayed.Add(eType);
        }

        /// <summary>
        /// Vanilla's step: the accumulators recover, the delays run down, the held gun's pose
        /// holder takes the pose the accumulators give, then the gun follows the hand through it.
        /// </summary>
        protected override void FVRFixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            FVRFireArmRecoilProfile p = GetRecoilProfile();
            if (p != null)
            {
                m_recoilX = Mathf.MoveTowards(m_recoilX, 0f, p.VerticalRotRecovery * dt);
                m_recoilY = Mathf.MoveTowards(m_recoilY, 0f, p.HorizontalRotRecovery * dt);
                m_recoilZ = Mathf.MoveTowards(m_recoilZ, 0f, p.HorizontalRotRecovery * dt);
                m_recoilLinearZ = Mathf.MoveTowards(m_recoilLinearZ, 0f, p.ZLinearRecovery * dt);
                m_recoilLinearXY = Vector2.MoveTowards(m_recoilLinearXY, Vector2.zero, p.ZLinearRecovery * dt);
                m_massDriftInstability = Mathf.MoveTowards(m_massDriftInstability, 0f, dt);
            }
            if (EjectDelay > 0f) EjectDelay -= dt;
            if (ClipEjectDelay > 0f) ClipEjectDelay -= dt;
            foreach (SecondaryMagazineSlot s in SecondaryMagazineSlots)
                if (s != null && s.m_ejectDelay > 0f) s.m_ejectDelay -= dt;

            if (IsHeld && RecoilingPoseHolder != null)
            {
                Vector3 rest = m_recoilPoseHolderLocalPosStart;
                RecoilingPoseHolder.localPosition = new Vector3(rest.x + m_recoilLinearXY.x, rest.y + m_recoilLinearXY.y, m_recoilLinearZ);
                RecoilingPoseHolder.localRotation = Quaternion.Euler(m_recoilX, m_recoilY * 0.8f, m_recoilZ * 0.8f);
            }
            base.FVRFixedUpdate();
        }
    }

    /// <summary>A round's seat in a gun, holding at most one round.</summary>
    public class FVRFireArmChamber : MonoBehaviour
    {
        public FireArmRoundType RoundType;
        public bool IsManuallyChamberable = true;
        public bool IsAccessible = true;

        /// <summary>The chamber's own round, made when one is chambered.</summary>
        private FVRFireArmRound m_round;

        public bool IsFull
        {
            get { return m_round != null; }
        }

        public FVRFireArmRound GetRound()
        {
            return m_round;
        }

        /// <summary>Chambers a round like the one given; the given object stays its own.</summary>
        public void SetRound(FVRFireArmRound round)
        {
            if (round == null) return;
            Hold(round.RoundType, round.RoundClass, round);
        }

        /// <summary>
        /// Chambers a round of this class, come from pos and rot; it shows in the chamber at once.
        /// </summary>
        public void SetRound(FireArmRoundClass rclass, Vector3 pos, Quaternion rot)
        {
            Autochamber(rclass);
        }

        /// <summary>Chambers a fresh round of this class, as the gun's own action does.</summary>
        public void Autochamber(FireArmRoundClass rclass)
        {
            Hold(RoundType, rclass, AM.RoundPrefab(RoundType, rclass));
        }

        /// <summary>Fires the round in the chamber: true when there was a live one, which is now spent.</summary>
        public bool Fire()
        {
            if (m_round == null || m_round.IsSpent) return false;
            m_round.IsSpent = true;
            return true;
        }

        private void Hold(FireArmRoundType type, FireArmRoundClass rclass, FVRFireArmRound like)
        {
            if (m_round != null) Destroy(m_round.gameObject);
            m_round = FVRFireArmRound.Make(like, type, rclass, transform.position, transform.rotation, false);
            m_round.transform.SetParent(transform, true);
        }
    }

    public class Handgun : FVRFireArm
    {
        public HandgunSlide Slide;
    }

    public class HandgunSlide : FVRInteractiveObject
    {
        public Transform Point_Slide_Forward;
        public Transform Point_Slide_Rear;
    }

    public class ClosedBoltWeapon : FVRFireArm
    {
        public ClosedBolt Bolt;
    }

    public class ClosedBolt : FVRInteractiveObject
    {
        public Transform Point_Bolt_Forward;
        public Transform Point_Bolt_Rear;
    }

    public class OpenBoltReceiver : FVRFireArm
    {
        public OpenBoltReceiverBolt Bolt;
    }

    public class OpenBoltReceiverBolt : FVRInteractiveObject
    {
        public Transform Point_Bolt_Forward;
        public Transform Point_Bolt_Rear;
    }

    public class BoltActionRifle : FVRFireArm
    {
        public BoltActionRifle_Handle BoltHandle;
        public Transform EjectionPos;
    }

    public class BoltActionRifle_Handle : FVRInteractiveObject
    {
        /// <summary>The part that turns and slides with the bolt, carrying its chamber.</summary>
        public Transform BoltActionHandleRoot;
    }

    public class TubeFedShotgun : FVRFireArm
    {
    }

    public class BreakActionWeapon : FVRFireArm
    {
    }

    public class RevolvingShotgun : FVRFireArm
    {
    }

    public class RollingBlock : FVRFireArm
    {
    }

    public class SingleActionRevolver : FVRFireArm
    {
    }

    public class Derringer : FVRFireArm
    {
    }

    /// <summary>A lever action: its chamber, the receiver's paths and the lever's angle.</summary>
    public class LeverActionFirearm : FVRFireArm
    {
        public FVRFireArmChamber Chamber;
        public Transform ReceiverEjectionPathForward;
        public Transform ReceiverEjectionPathRearward;
        public Transform ReceiverEjectionPoint;
        public Transform ReceiverLowerPathForward;
        public Transform ReceiverLowerPathRearward;

        /// <summary>The lever's angle when fully open (x) and shut (y), degrees.</summary>
        public Vector2 LeverAngleRange = new Vector2(-60f, 0f);

        /// <summary>The lever's angle now, degrees.</summary>
        private float m_curLeverRot;
    }

    /// <summary>
    /// The hinged flap over a lever gun's side loading port: a round going into the tube pushes
    /// it open, and it springs shut after.
    /// </summary>
    public class Winchester1873LoadingGate : MonoBehaviour
    {
        public Transform LoadingGateObject;

        /// <summary>The flap's angle about its hinge shut (x) and open (y), degrees.</summary>
        public Vector2 LoadingGateRotRange = new Vector2(0f, 30f);

        /// <summary>How far open the flap is, 0 shut to 1 open.</summary>
        private float curRot;

        /// <summary>How long the flap stays pushed after a round went in, and its swing time.</summary>
        private const float PushedFor = 0.2f;
        private const float SwingTime = 0.1f;

        private void Update()
        {
            FVRFireArm gun = GetComponentInParent<FVRFireArm>();
            FVRFireArmMagazine tube = gun != null ? gun.Magazine : null;
            float target = tube != null && tube.TimeSinceRoundInserted < PushedFor ? 1f : 0f;
            curRot = Mathf.MoveTowards(curRot, target, Time.deltaTime / SwingTime);
            if (LoadingGateObject != null)
                LoadingGateObject.localEulerAngles = new Vector3(0f, Mathf.Lerp(LoadingGateRotRange.x, LoadingGateRotRange.y, curRot), 0f);
        }
    }

    /// <summary>
    /// A paddle magazine release: pushed more than a few degrees about its hinge, it drops the
    /// gun's magazine and springs back.
    /// </summary>
    public class PhysicalMagazineReleaseLatch : MonoBehaviour
    {
        public FVRFireArm FireArm;

        private const float ReleaseAngle = 12f;
        private Quaternion m_rest = Quaternion.identity;

        private void Start()
        {
            m_rest = transform.localRotation;
        }

        private void FixedUpdate()
        {
            if (Quaternion.Angle(transform.localRotation, m_rest) < ReleaseAngle) return;
            if (FireArm != null && FireArm.Magazine != null) FireArm.EjectMag(true);
            transform.localRotation = m_rest;
        }
    }

    /// <summary>A firearm hung on another (an underbarrel launcher), with its own magazine.</summary>
    public class AttachableFirearm : MonoBehaviour
    {
        public FireArmMagazineType MagazineType;
        public Transform MagazineMountPos;
        public FVRFireArmMagazine Magazine;
        public float EjectDelay;
        public FVRFireArmMagazine LastEjectedMag;
    }

    public class Revolver : FVRFireArm
    {
        public RevolverCylinder Cylinder;
        public FVRFireArmChamber[] Chambers = new FVRFireArmChamber[0];

        /// <summary>True while the cylinder is swung in and latched.</summary>
        public bool isCylinderArmLocked = true;

        /// <summary>The cylinder takes speedloaders whole and ejects them whole.</summary>
        public bool UsesSpeedLoadedEjection;
    }

    /// <summary>A revolver's cylinder: it takes a speedloader's rounds into the revolver's chambers.</summary>
    public class RevolverCylinder : MonoBehaviour
    {
        public float CartridgeLength = 0.04f;
        public GameObject MoonClip;

        /// <summary>The item id of the last speedloader loaded.</summary>
        public string SpeedLoaderID = "";

        private bool m_hasSpeedLoadedIn;

        public bool HasSpeedLoadedIn
        {
            get { return m_hasSpeedLoadedIn; }
        }

        /// <summary>The cylinder is swung out and has an empty chamber.</summary>
        public bool CanAccept()
        {
            Revolver rev = GetComponentInParent<Revolver>();
            if (rev == null || rev.isCylinderArmLocked) return false;
            foreach (FVRFireArmChamber c in rev.Chambers)
                if (c != null && !c.IsFull) return true;
            return false;
        }

        /// <summary>
        /// Loader chamber i goes into revolver chamber i; empty loader chambers and full revolver
        /// chambers are passed over. A spent round arrives spent.
        /// </summary>
        public void LoadFromSpeedLoader(Speedloader loader)
        {
            Revolver rev = GetComponentInParent<Revolver>();
            if (rev == null) return;
            SpeedLoaderID = loader.ObjectWrapper != null ? loader.ObjectWrapper.ItemID : "";
            m_hasSpeedLoadedIn = true;
            bool seated = false;
            for (int i = 0; i < rev.Chambers.Length && i < loader.Chambers.Count; i++)
            {
                FVRFireArmChamber ch = rev.Chambers[i];
                SpeedloaderChamber sc = loader.Chambers[i];
                if (!sc.IsLoaded || ch.IsFull) continue;
                if (!sc.IsSpent)
                    ch.SetRound(sc.Unload(), sc.transform.position, sc.transform.rotation);
                else
                {
                    ch.Autochamber(sc.Unload());
                    ch.Fire();
                }
                seated = true;
            }
            if (seated)
            {
                rev.PlayAudioEvent(FirearmAudioEventType.MagazineIn, 1f);
                if (MoonClip != null) SetMoonClipVisibility(true);
            }
        }

        public void SetMoonClipVisibility(bool b)
        {
            if (MoonClip != null) MoonClip.SetActive(b);
        }
    }

    public class RevolverEjector : MonoBehaviour
    {
    }
}
