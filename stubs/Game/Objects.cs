// Stand-in for the game's interaction objects (FistVR): FVRInteractiveObject (anything a hand can
// hold), FVRPhysicalObject (a held object that follows the hand by its rigidbody), the alternate
// grip, the player's hand FVRViveHand with its input, the quickbelt slot, FVRObject (an item's
// catalogue entry) and AnvilCallback (its asset load). Written from the plug-in's calls.
using System.Collections;
using UnityEngine;
using Valve.VR;

namespace FistVR
{
    /// <summary>
    /// Anything a hand can hold. A hand holds it from BeginInteraction to EndInteraction; the
    /// engine's Update and FixedUpdate run the game's own FVRUpdate and FVRFixedUpdate.
    /// </summary>
    public class FVRInteractiveObject : MonoBehaviour
    {
        /// <summary>The hand holding this object, or null.</summary>
        public FVRViveHand m_hand;

        public bool IsHeld { get; private set; }

        /// <summary>The hand takes the object, letting go of what it held before.</summary>
        public virtual void BeginInteraction(FVRViveHand hand)
        {
            if (m_hand != null && m_hand != hand) EndInteraction(m_hand);
            if (hand.CurrentInteractable != null && hand.CurrentInteractable != this)
                hand.CurrentInteractable.EndInteraction(hand);
            m_hand = hand;
            IsHeld = true;
            hand.CurrentInteractable = this;
        }

        /// <summary>The hand lets go. A hand that has already taken something else keeps it.</summary>
        public virtual void EndInteraction(FVRViveHand hand)
        {
            if (hand != null && hand.CurrentInteractable == this) hand.CurrentInteractable = null;
            m_hand = null;
            IsHeld = false;
        }

        /// <summary>Makes the holding hand let go, whatever it is doing.</summary>
        public void ForceBreakInteraction()
        {
            if (m_hand != null) EndInteraction(m_hand);
        }

        protected virtual void Update()
        {
            FVRUpdate();
        }

        protected virtual void FixedUpdate()
        {
            FVRFixedUpdate();
        }

        protected virtual void FVRUpdate()
        {
        }

        protected virtual void FVRFixedUpdate()
        {
        }
    }

    /// <summary>
    /// A held object with a body. While held, each fixed step sets its rigidbody's velocities so
    /// that its grab point reaches the hand's target in one step (FU).
    /// </summary>
    public class FVRPhysicalObject : FVRInteractiveObject
    {
        public enum FVRPhysicalObjectSize
        {
            Small,
            Medium,
            Large,
            Massive,
            CantCarryBig
        }

        public Rigidbody RootRigidbody;
        public FVRObject ObjectWrapper;
        public FVRPhysicalObjectSize Size = FVRPhysicalObjectSize.Medium;
        public FVRQuickBeltSlot QuickbeltSlot;

        /// <summary>Where the hand grips the object; without one it is held where it was taken.</summary>
        public Transform PoseOverride;

        /// <summary>The alternate grip while a hand is on it, else null.</summary>
        public FVRAlternateGrip AltGrip;

        /// <summary>The grab point and its rotation in the object's own frame, set when taken.</summary>
        private Vector3 m_grabLocalPos;
        private Quaternion m_grabLocalRot = Quaternion.identity;

        protected virtual void Awake()
        {
            if (RootRigidbody == null) RootRigidbody = GetComponent<Rigidbody>();
            // Held objects turn as fast as the hand asks; the engine's default cap is far lower.
            if (RootRigidbody != null) RootRigidbody.maxAngularVelocity = 100f;
        }

        /// <summary>The pose the grab point follows: the holding hand's.</summary>
        protected virtual void FollowTarget(out Vector3 pos, out Quaternion rot)
        {
            pos = m_hand.transform.position;
            rot = m_hand.transform.rotation;
        }

        public override void BeginInteraction(FVRViveHand hand)
        {
            base.BeginInteraction(hand);
            Vector3 targetPos;
            Quaternion targetRot;
            FollowTarget(out targetPos, out targetRot);
            if (PoseOverride != null)
            {
                m_grabLocalPos = transform.InverseTransformPoint(PoseOverride.position);
                m_grabLocalRot = Quaternion.Inverse(transform.rotation) * PoseOverride.rotation;
            }
            else
            {
                // Held where it was taken: the target's pose in the object's frame.
                m_grabLocalPos = transform.InverseTransformPoint(targetPos);
                m_grabLocalRot = Quaternion.Inverse(transform.rotation) * targetRot;
            }
            if (RootRigidbody != null) RootRigidbody.useGravity = false;
        }

        public override void EndInteraction(FVRViveHand hand)
        {
            base.EndInteraction(hand);
            if (RootRigidbody != null) RootRigidbody.useGravity = true;
        }

        /// <summary>Fixed on a gun's mount (when it has one), carried by the gun: the body is stilled and kinematic.</summary>
        internal void Seat(Transform mount)
        {
            if (RootRigidbody != null)
            {
                RootRigidbody.velocity = Vector3.zero;
                RootRigidbody.angularVelocity = Vector3.zero;
                RootRigidbody.isKinematic = true;
            }
            if (mount == null) return;
            transform.SetParent(mount, false);
            transform.localPosition = Vector3.zero;
            transform.localRotation = Quaternion.identity;
        }

        /// <summary>Moves every collider (triggers too, if asked) onto the named layer.</summary>
        public void SetAllCollidersToLayer(bool triggersToo, string layerName)
        {
            int layer = LayerMask.NameToLayer(layerName);
            foreach (Collider c in GetComponentsInChildren<Collider>(true))
                if (triggersToo || !c.isTrigger) c.gameObject.layer = layer;
        }

        protected override void FVRFixedUpdate()
        {
            base.FVRFixedUpdate();
            FU();
        }

        /// <summary>
        /// The follow step: velocities that bring the grab point onto the target's position and
        /// rotation within one fixed step. The body turns about its centre of mass, so the linear
        /// velocity carries the centre to where the turned grab point lands on the target.
        /// </summary>
        protected virtual void FU()
        {
            if (!IsHeld || m_hand == null || RootRigidbody == null || RootRigidbody.isKinematic)
                return;
            float dt = Time.fixedDeltaTime;
            Quaternion turn = GetRotTarget() * Quaternion.Inverse(GetGrabRot());
            float angle;
            Vector3 axis;
            turn.ToAngleAxis(out angle, out axis);
            if (angle > 180f) angle -= 360f;
            bool still = Mathf.Abs(angle) < 1e-4f || float.IsNaN(axis.x) || float.IsInfinity(axis.x);
            RootRigidbody.angularVelocity = still ? Vector3.zero : axis.normalized * (angle * Mathf.Deg2Rad / dt);
            Quaternion applied = still ? Quaternion.identity : Quaternion.AngleAxis(angle, axis);
            Vector3 com = RootRigidbody.worldCenterOfMass;
            Vector3 grab = GetGrabPos();
            RootRigidbody.velocity = (GetPosTarget() - (com + applied * (grab - com))) / dt;
        }

        /// <summary>Where the grab point should be.</summary>
        private Vector3 GetPosTarget()
        {
            Vector3 pos;
            Quaternion rot;
            FollowTarget(out pos, out rot);
            return pos;
        }

        /// <summary>The rotation the grab point should have.</summary>
        private Quaternion GetRotTarget()
        {
            Vector3 pos;
            Quaternion rot;
            FollowTarget(out pos, out rot);
            return rot;
        }

        /// <summary>Where the grab point is now.</summary>
        private Vector3 GetGrabPos()
        {
            return transform.TransformPoint(m_grabLocalPos);
        }

        /// <summary>The grab point's rotation now.</summary>
        private Quaternion GetGrabRot()
        {
            return transform.rotation * m_grabLocalRot;
        }
    }

    /// <summary>A second handle on an object (a foregrip); while held it is the object's AltGrip.</summary>
    public class FVRAlternateGrip : FVRInteractiveObject
    {
        public FVRPhysicalObject PrimaryObject;

        public override void BeginInteraction(FVRViveHand hand)
        {
            base.BeginInteraction(hand);
            if (PrimaryObject != null) PrimaryObject.AltGrip = this;
        }

        public override void EndInteraction(FVRViveHand hand)
        {
            base.EndInteraction(hand);
            if (PrimaryObject != null && PrimaryObject.AltGrip == this) PrimaryObject.AltGrip = null;
        }
    }

    public enum ControlMode
    {
        Vive,
        Oculus,
        WMR,
        Index
    }

    /// <summary>
    /// A controller's state this frame. The host sets the axes and the pressed buttons; the hand
    /// works out the press edges and the velocities.
    /// </summary>
    public struct HandInput
    {
        public Vector2 TouchpadAxes;
        public bool TouchpadPressed;
        public bool TouchpadDown;
        public bool Secondary2AxisInputPressed;
        public bool Secondary2AxisInputDown;

        /// <summary>Velocities in the rig's frame (WholeRig), and the angular one in the world.</summary>
        public Vector3 VelLinearLocal;
        public Vector3 VelAngularLocal;
        public Vector3 VelAngularWorld;
    }

    /// <summary>
    /// One of the player's hands. Its transform is the controller's pose; each frame it derives
    /// the controller's velocities from the pose's change and the buttons' press edges.
    /// </summary>
    public class FVRViveHand : MonoBehaviour
    {
        public FVRViveHand OtherHand;
        public bool IsThisTheRightHand;
        public Transform PalmTransform;

        /// <summary>The tracking space the controller moves in.</summary>
        public Transform WholeRig;

        public FVRInteractiveObject CurrentInteractable;
        public HandInput Input;
        public ControlMode CMode;

        /// <summary>The controller's haptics; every pulse is kept in its Pulses list.</summary>
        public SteamVR_Action_Vibration Vibration;
        public SteamVR_Input_Sources HandSource;

        private Vector3 m_lastPos;
        private Quaternion m_lastRot;
        private bool m_hasLast;
        private bool m_touchpadWas;
        private bool m_secondaryWas;

        private void Awake()
        {
            Vibration = new SteamVR_Action_Vibration();
        }

        private void Update()
        {
            Input.TouchpadDown = Input.TouchpadPressed && !m_touchpadWas;
            Input.Secondary2AxisInputDown = Input.Secondary2AxisInputPressed && !m_secondaryWas;
            m_touchpadWas = Input.TouchpadPressed;
            m_secondaryWas = Input.Secondary2AxisInputPressed;

            float dt = Time.deltaTime;
            Vector3 pos = transform.position;
            Quaternion rot = transform.rotation;
            if (m_hasLast && dt > 0f)
            {
                Vector3 vel = (pos - m_lastPos) / dt;
                float angle;
                Vector3 axis;
                (rot * Quaternion.Inverse(m_lastRot)).ToAngleAxis(out angle, out axis);
                if (angle > 180f) angle -= 360f;
                Vector3 angVel = Mathf.Abs(angle) < 1e-4f || float.IsNaN(axis.x) || float.IsInfinity(axis.x)
                    ? Vector3.zero : axis.normalized * (angle * Mathf.Deg2Rad / dt);
                Input.VelLinearLocal = WholeRig != null ? WholeRig.InverseTransformDirection(vel) : vel;
                Input.VelAngularLocal = WholeRig != null ? WholeRig.InverseTransformDirection(angVel) : angVel;
                Input.VelAngularWorld = angVel;
            }
            m_lastPos = pos;
            m_lastRot = rot;
            m_hasLast = true;
        }
    }

    /// <summary>A quickbelt slot and the object stowed in it.</summary>
    public class FVRQuickBeltSlot : MonoBehaviour
    {
        /// <summary>True for the player's own belt, false for slots on other things.</summary>
        public bool IsPlayer = true;
        public FVRPhysicalObject CurObject;
    }

    /// <summary>An item's catalogue entry: its id, name, mass and the prefab it spawns from.</summary>
    public class FVRObject : ScriptableObject
    {
        public string ItemID = "";
        public string DisplayName = "";
        public float Mass;

        /// <summary>The loaded asset the item spawns from.</summary>
        public GameObject Prefab;

        /// <summary>Loads the prefab; the asset is in memory, so the load is done at once.</summary>
        public AnvilCallback<GameObject> GetGameObjectAsync()
        {
            return new AnvilCallback<GameObject>(Prefab);
        }
    }

    /// <summary>
    /// An asset load a coroutine can wait on (yield return); Result is the asset, or null when it
    /// failed.
    /// </summary>
    public class AnvilCallback<TAsset> : IEnumerator where TAsset : Object
    {
        public TAsset Result { get; private set; }
        public bool IsCompleted { get; private set; }

        public AnvilCallback(TAsset result)
        {
            Result = result;
            IsCompleted = true;
        }

        public object Current
        {
            get { return null; }
        }

        /// <summary>Waiting goes on while the load runs.</summary>
        public bool MoveNext()
        {
            return !IsCompleted;
        }

        public void Reset()
        {
        }
    }
}
