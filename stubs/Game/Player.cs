// Stand-in for the game's player and managers (FistVR): GM (the game manager: the current body,
// movement manager, scene settings and options), ManagerSingleton, the player's body with its head
// and torso, the movement manager (smooth locomotion with gravity and ground, and the teleport
// arc), the cardboard box that hides a crouching player, and the screen shake. The five readers
// of the head's local position the plug-in patches are PlayerEntityUpdate,
// UpdateSmoothLocomotion, FindValidPointCurved, FindValidPointCurvedForRotatedTeleport and
// TacticalCardboardBox.FVRUpdate. Written from the plug-in's calls and patches.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace FistVR
{
    /// <summary>A manager of which one lives at a time; Instance is it once it has woken.</summary>
    public class ManagerSingleton<T> : MonoBehaviour where T : ManagerSingleton<T>
    {
        public static T Instance { get; private set; }

        protected virtual void Awake()
        {
            Instance = (T)this;
        }

        protected virtual void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }
    }

    public class ControlOptions
    {
        public enum HapticsMode
        {
            Enabled,
            Disabled
        }

        public HapticsMode HapticsState = HapticsMode.Enabled;
        public bool PistolTwoHandAssist;
        public bool LongGunSnipingAssist;
        public bool UseVirtualStock;
        public bool HandFiltering;
        public bool UseGunRigMode2;
    }

    public class MovementOptions
    {
        public enum TwinStickLeftRightSetup
        {
            LeftStickMove,
            RightStickMove
        }

        public TwinStickLeftRightSetup TwinStickLeftRightState = TwinStickLeftRightSetup.LeftStickMove;
    }

    public class GameOptions
    {
        public ControlOptions ControlOptions = new ControlOptions();
        public MovementOptions MovementOptions = new MovementOptions();
    }

    /// <summary>
    /// The game manager. The player's body, the movement manager and the scene settings make
    /// themselves current when they wake.
    /// </summary>
    public class GM : ManagerSingleton<GM>
    {
        public static FVRPlayerBody CurrentPlayerBody { get; set; }
        public static FVRMovementManager CurrentMovementManager { get; set; }
        public static FVRSceneSettings CurrentSceneSettings { get; set; }
        public static GameOptions Options { get; set; } = new GameOptions();
    }

    /// <summary>One of the player's hitboxes: what sosigs hear and shoot at.</summary>
    public class FVRPlayerHitbox : MonoBehaviour
    {
    }

    /// <summary>
    /// The player's body. Its transform is the tracking space: the floor under the player, with
    /// the head (the eyes, a direct child) at the tracked local position. Each frame the torso is
    /// put under the head.
    /// </summary>
    public class FVRPlayerBody : MonoBehaviour
    {
        public Transform Head;
        public Camera EyeCam;
        public Transform NeckJointTransform;
        public Transform Torso;
        public List<FVRQuickBeltSlot> QuickbeltSlots = new List<FVRQuickBeltSlot>();
        public List<FVRPlayerHitbox> PlayerEntities = new List<FVRPlayerHitbox>();

        /// <summary>The side the player is on; sosigs of the same side are friends.</summary>
        private int m_playerIFF;

        /// <summary>How far the torso sits below the eyes.</summary>
        private const float TorsoBelowEyes = 0.35f;

        private void Awake()
        {
            GM.CurrentPlayerBody = this;
        }

        private void OnDestroy()
        {
            if (GM.CurrentPlayerBody == this) GM.CurrentPlayerBody = null;
        }

        private void Update()
        {
            PlayerEntityUpdate();
        }

        public int GetPlayerIFF()
        {
            return m_playerIFF;
        }

        /// <summary>Puts the torso under the head, facing where the head faces.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PlayerEntityUpdate()
        {
            if (Head == null || Torso == null) return;
            Vector3 eyes = Head.localPosition;
            Torso.position = transform.TransformPoint(new Vector3(eyes.x, Mathf.Max(0f, eyes.y - TorsoBelowEyes), eyes.z));
            Vector3 facing = Vector3.ProjectOnPlane(Head.forward, transform.up);
            if (facing.sqrMagnitude > 1e-6f) Torso.rotation = Quaternion.LookRotation(facing, transform.up);
        }
    }

    /// <summary>
    /// The player's locomotion. In TwinStick mode the move hand's stick walks the body along the
    /// head's facing, gravity pulls it down to the ground under the head, and it stands on what is
    /// found there. In Teleport mode, letting go of the move hand's touchpad teleports along the
    /// hand's arc; with the stick off centre the player also turns to face that way. It moves the
    /// player before other scripts' Update, which read this frame's move (m_smoothLocoVelocity).
    /// </summary>
    [DefaultExecutionOrder(-100)]
    public class FVRMovementManager : MonoBehaviour
    {
        public enum MovementMode
        {
            Teleport,
            TwinStick
        }

        public MovementMode Mode = MovementMode.TwinStick;
        public FVRViveHand[] Hands = new FVRViveHand[0];

        /// <summary>What the ground and teleport casts hit.</summary>
        public LayerMask LM_TeleCast = Physics.DefaultRaycastLayers;

        /// <summary>Walking speed at full stick, m/s.</summary>
        private float m_smoothLocoSpeed = 2f;

        private Vector3 m_smoothLocoVelocity;
        private Vector3 m_filteredVel;
        private bool m_isGrounded;

        private bool m_teleportHeld;
        private Vector2 m_teleportAxes;

        /// <summary>Time constant of the filtered velocity, seconds.</summary>
        private const float VelFilter = 0.1f;

        /// <summary>The highest ledge a step goes up or down without falling.</summary>
        private const float StepHeight = 0.3f;

        /// <summary>Launch speed, time step and steps of the teleport arc.</summary>
        private const float ArcSpeed = 8f;
        private const float ArcStep = 0.05f;
        private const int ArcSteps = 60;

        private void Awake()
        {
            GM.CurrentMovementManager = this;
        }

        private void OnDestroy()
        {
            if (GM.CurrentMovementManager == this) GM.CurrentMovementManager = null;
        }

        public bool IsSmoothLoco()
        {
            return Mode == MovementMode.TwinStick;
        }

        /// <summary>The smooth-locomotion velocity, filtered.</summary>
        public Vector3 GetFilteredVel()
        {
            return m_filteredVel;
        }

        private void Update()
        {
            if (IsSmoothLoco()) UpdateSmoothLocomotion();
            else
            {
                m_smoothLocoVelocity = Vector3.zero;
                UpdateTeleport();
            }
            float dt = Time.deltaTime;
            if (dt > 0f) m_filteredVel = Vector3.Lerp(m_filteredVel, m_smoothLocoVelocity, 1f - Mathf.Exp(-dt / VelFilter));
        }

        /// <summary>The hand whose stick moves: the left, unless twin-stick is set to the right stick.</summary>
        private FVRViveHand MoveHand()
        {
            bool right = GM.Options.MovementOptions.TwinStickLeftRightState == MovementOptions.TwinStickLeftRightSetup.RightStickMove;
            foreach (FVRViveHand h in Hands)
                if (h != null && h.IsThisTheRightHand == right) return h;
            return null;
        }

        /// <summary>One frame of walking, falling and landing.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UpdateSmoothLocomotion()
        {
            FVRPlayerBody body = GM.CurrentPlayerBody;
            float dt = Time.deltaTime;
            if (body == null || body.Head == null || dt <= 0f) return;
            Transform rig = body.transform;
            // The eyes' height over the tracking space's floor.
            float eyes = body.Head.localPosition.y;

            FVRViveHand hand = MoveHand();
            Vector2 stick = hand != null ? Vector2.ClampMagnitude(hand.Input.TouchpadAxes, 1f) : Vector2.zero;
            Vector3 forward = Vector3.ProjectOnPlane(body.Head.forward, Vector3.up);
            forward = forward.sqrMagnitude > 1e-6f ? forward.normalized : Vector3.forward;
            Vector3 right = Vector3.Cross(Vector3.up, forward);
            Vector3 walk = (forward * stick.y + right * stick.x) * m_smoothLocoSpeed;

            Vector3 vel = new Vector3(walk.x, m_smoothLocoVelocity.y, walk.z);
            Vector3 move = new Vector3(vel.x, 0f, vel.z) * dt;
            Vector3 next = rig.position + move;
            // The ground under the head: within the eye height below it, and a step further.
            RaycastHit hit;
            bool found = Physics.Raycast(body.Head.position + move, Vector3.down, out hit, Mathf.Max(0f, eyes) + StepHeight,
                LM_TeleCast, QueryTriggerInteraction.Ignore);
            if (m_isGrounded && found && Mathf.Abs(next.y - hit.point.y) <= StepHeight)
            {
                next.y = hit.point.y;
                vel.y = 0f;
            }
            else
            {
                vel.y += Physics.gravity.y * dt;
                next.y += vel.y * dt;
                m_isGrounded = found && next.y <= hit.point.y;
                if (m_isGrounded)
                {
                    next.y = hit.point.y;
                    vel.y = 0f;
                }
            }
            rig.position = next;
            m_smoothLocoVelocity = vel;
        }

        /// <summary>Aims while the touchpad is held; on letting go, teleports where the arc lands.</summary>
        private void UpdateTeleport()
        {
            FVRViveHand hand = MoveHand();
            FVRPlayerBody body = GM.CurrentPlayerBody;
            if (hand == null || body == null || body.Head == null) return;
            if (hand.Input.TouchpadPressed)
            {
                m_teleportHeld = true;
                m_teleportAxes = hand.Input.TouchpadAxes;
                return;
            }
            if (!m_teleportHeld) return;
            m_teleportHeld = false;
            Transform rig = body.transform;
            Vector3 point;
            if (m_teleportAxes.magnitude > 0.5f)
            {
                // Face the way the stick pointed, taken about the head's facing.
                Vector3 facing = Vector3.ProjectOnPlane(body.Head.forward, Vector3.up);
                float yaw = Mathf.Atan2(m_teleportAxes.x, m_teleportAxes.y) * Mathf.Rad2Deg;
                Quaternion turn = Quaternion.Euler(0f, yaw, 0f)
                    * Quaternion.LookRotation(facing.sqrMagnitude > 1e-6f ? facing.normalized : Vector3.forward);
                Quaternion rigRot = turn * Quaternion.Inverse(Quaternion.Euler(0f, body.Head.localEulerAngles.y, 0f));
                if (FindValidPointCurvedForRotatedTeleport(hand.transform.position, hand.transform.forward, rigRot, out point))
                {
                    rig.rotation = rigRot;
                    rig.position = point;
                }
            }
            else if (FindValidPointCurved(hand.transform.position, hand.transform.forward, out point))
            {
                Vector3 head = body.Head.position;
                rig.position += point - new Vector3(head.x, rig.position.y, head.z);
            }
            m_isGrounded = true;
        }

        /// <summary>
        /// Where the teleport arc from the hand lands: ground facing up, with room above it for the
        /// player's eye height.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool FindValidPointCurved(Vector3 castOrigin, Vector3 castDir, out Vector3 point)
        {
            point = Vector3.zero;
            FVRPlayerBody body = GM.CurrentPlayerBody;
            if (body == null || body.Head == null) return false;
            float eyes = body.Head.localPosition.y;
            RaycastHit hit;
            if (!Arc(castOrigin, castDir, out hit) || !RoomAbove(hit.point, eyes)) return false;
            point = hit.point;
            return true;
        }

        /// <summary>
        /// Where the tracking space must go for a teleport that also turns it to rigRot: the
        /// arc's landing point less the head's offset across the tracking space, turned.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool FindValidPointCurvedForRotatedTeleport(Vector3 castOrigin, Vector3 castDir, Quaternion rigRot, out Vector3 point)
        {
            point = Vector3.zero;
            FVRPlayerBody body = GM.CurrentPlayerBody;
            if (body == null || body.Head == null) return false;
            Vector3 eyes = body.Head.localPosition;
            RaycastHit hit;
            if (!Arc(castOrigin, castDir, out hit) || !RoomAbove(hit.point, eyes.y)) return false;
            point = hit.point - rigRot * new Vector3(eyes.x, 0f, eyes.z);
            return true;
        }

        /// <summary>Casts the arc; true when it lands on ground that faces up.</summary>
        private bool Arc(Vector3 origin, Vector3 dir, out RaycastHit hit)
        {
            Vector3 pos = origin;
            Vector3 vel = dir.normalized * ArcSpeed;
            for (int i = 0; i < ArcSteps; i++)
            {
                Vector3 next = pos + vel * ArcStep;
                vel += Physics.gravity * ArcStep;
                Vector3 seg = next - pos;
                if (Physics.Raycast(pos, seg, out hit, seg.magnitude, LM_TeleCast, QueryTriggerInteraction.Ignore))
                    return hit.normal.y > 0.7f;
                pos = next;
            }
            hit = default(RaycastHit);
            return false;
        }

        private bool RoomAbove(Vector3 ground, float height)
        {
            RaycastHit hit;
            return !Physics.Raycast(ground + Vector3.up * 0.05f, Vector3.up, out hit, Mathf.Max(0f, height - 0.05f),
                LM_TeleCast, QueryTriggerInteraction.Ignore);
        }
    }

    /// <summary>
    /// A cardboard box. A player whose eyes are inside it, crouched below its top, is hidden.
    /// </summary>
    public class TacticalCardboardBox : FVRPhysicalObject
    {
        public bool IsHidingPlayer { get; private set; }

        protected override void FVRUpdate()
        {
            base.FVRUpdate();
            FVRPlayerBody body = GM.CurrentPlayerBody;
            if (body == null || body.Head == null)
            {
                IsHidingPlayer = false;
                return;
            }
            float eyes = body.Head.localPosition.y;
            Vector3 head = body.Head.position;
            bool inside = false;
            foreach (Collider c in GetComponentsInChildren<Collider>())
            {
                Bounds b = c.bounds;
                float top = b.max.y - body.transform.position.y;
                if (head.x >= b.min.x && head.x <= b.max.x && head.z >= b.min.z && head.z <= b.max.z && eyes < top)
                    inside = true;
            }
            IsHidingPlayer = inside;
        }
    }

    /// <summary>
    /// The view's shake. Shakes asked of vrShake are kept in its Shakes list; EnableShake lets one
    /// run for a time.
    /// </summary>
    public class ScreenShake : MonoBehaviour
    {
        /// <summary>How hard, how long and how rough a shake is.</summary>
        public class ShakeProfile
        {
            public float Magnitude;
            public float Duration;
            public float Roughness;

            public ShakeProfile(float magnitude, float duration, float roughness)
            {
                Magnitude = magnitude;
                Duration = duration;
                Roughness = roughness;
            }
        }

        /// <summary>How much the view's edge darkens during a shake.</summary>
        public class VignetteProfile
        {
            public static readonly VignetteProfile None = new VignetteProfile();
        }

        /// <summary>The headset's shaker: it keeps every shake it is given.</summary>
        public class VRShake
        {
            public readonly List<ShakeProfile> Shakes = new List<ShakeProfile>();
            public ShakeProfile Current;
            public VignetteProfile Vignette;

            public void Shake(ShakeProfile shake, VignetteProfile vignette)
            {
                Shakes.Add(shake);
                Current = shake;
                Vignette = vignette;
            }
        }

        public static ScreenShake instance;
        public VRShake vrShake = new VRShake();

        /// <summary>Seconds the current shake has left to run.</summary>
        public float ShakeTimeLeft { get; private set; }

        private void Awake()
        {
            instance = this;
        }

        private void OnDestroy()
        {
            if (instance == this) instance = null;
        }

        private void EnableShake(float duration)
        {
            ShakeTimeLeft = Mathf.Max(ShakeTimeLeft, duration);
        }

        private void Update()
        {
            if (ShakeTimeLeft > 0f) ShakeTimeLeft = Mathf.Max(0f, ShakeTimeLeft - Time.deltaTime);
        }
    }
}
