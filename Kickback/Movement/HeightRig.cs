using FistVR;
using UnityEngine;
using Valve.VR;

namespace Kickback.Movement
{
    // Lifts the player's viewpoint and hands by a vertical offset. A node of our own
    // ("H3VR+ Height") is placed under the body, the head camera is reparented under
    // it, and the hand poses take it as their origin, so all of them move together.
    // Once nothing is asked for, the rig is put back exactly as it was.
    internal static class HeightRig
    {
        private static FVRPlayerBody _body;
        private static Transform _node;      // the H3VR+ Height node, child of body.transform
        private static Transform _head;      // the head in use, whichever one it is
        private static Transform _headOldParent;

        private static float _base, _crouch, _current;
        private static double _speed;        // the ease's own speed, so the ramp starts with no jerk
        private static bool _arrive;         // a new body: jump straight to the base height if there is room
        private const double EaseAccel = 16d;

        // True while a rise is being refused because something is above the head.
        public static bool Blocked { get; private set; }
        /// <summary>
        /// Each repointed pose with the origin it had before, for Detach to restore.
        /// </summary>
        private static readonly System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<SteamVR_Behaviour_Pose, Transform>> Poses =
            new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<SteamVR_Behaviour_Pose, Transform>>();

        private const float HeadRadius = 0.15f;

        // The target and the value it is heading for.
        //
        // Target  = Base + Crouch   <- what you asked for this frame
        // Current = where the rig is right now

        public static float Target => _base + _crouch;

        public static float Current => _current;

        public static float Base => _base;

        /// <summary>
        /// Only the part below the base counts. Base 0.40 m and current 0.25 m gives -0.15, and
        /// anything above the base gives 0.
        /// </summary>
        public static float CrouchNow => Mathf.Min(0f, _current - _base);

        public static bool Attached => _node != null;

        // -----------------------------------------------------------------------

        public static void SetBase(float metres) => _base = metres;

        // Crouch only ever goes DOWN from the current column.
        public static void SetCrouch(float metres) => _crouch = Mathf.Min(0f, metres);

        /// <summary>
        /// The head is reparented under the node, so its own local position no longer includes the
        /// lift. Adding the current offset back gives the height the rest of the code expects. This
        /// applies only while attached.
        /// </summary>
        public static Vector3 LocalPosition(Transform t)
        {
            Vector3 p = t.localPosition;
            if (_node != null && (t == _head || (_body != null && t == _body.Head)))
                p.y += _current;
            return p;
        }

        public static void Tick(float dt)
        {
            FVRPlayerBody body = Rig.Body;
            // On a body change the old references are dropped without being restored, and the next
            // attach jumps straight to the base height.
            if (body != _body)
            {
                Forget();
                _body = body;
                _arrive = true;
            }
            if (body == null)
                return;

            if (_node == null)
            {
                // Nothing asked for: leave the rig exactly as vanilla has it.
                if (Mathf.Abs(Target) < 0.0001f)
                {
                    _arrive = false;
                    return;
                }
                if (!Attach())
                    return;

                if (_arrive)
                {
                    _arrive = false;
                    // The jump covers the base only, and crouch is eased into afterwards. Without
                    // room, the rig eases up from zero instead.
                    if (_base > 0f && ClearAbove(_base))
                    {
                        _current = _base;
                        _speed = 0d;
                    }
                }
            }

            // Work on copies, so a refused step leaves both height and speed untouched.
            double value = _current, speed = _speed;
            Kickback.Core.Movement.Glide.Step(ref value, ref speed, Target, EaseAccel, dt);
            float ask = (float)value;

            // Only a RISE needs room above the head - a drop brings the head down.
            Blocked = ask > _current && !ClearAbove(ask - _current);
            // The cast covers only this step's extra rise. At 0.30 m current and 0.35 m asked, it
            // sweeps 0.05 m plus a 0.02 m margin.
            if (Blocked)
            {
                // Cancelled, not answered with a smaller step. Zeroing the ease's speed
                // too, so the next request starts from rest.
                _speed = 0d;
            }
            else
            {
                _current = ask;
                _speed = speed;
            }

            // The node is written every tick, blocked or not. While any crouch mode is on, it
            // stays attached even at zero height.
            _node.localPosition = new Vector3(0f, _current, 0f);

            // Back to vanilla once there is nothing to do.
            if (Mathf.Abs(Target) < 0.0001f && Mathf.Abs(_current) < 0.0001f && MovementSettings.CrouchMode == 0)
                Detach();
        }

        // Whether the head can go UP by `rise` without hitting something.
        private static bool ClearAbove(float rise)
        {
            FVRMovementManager movement = Rig.Movement;
            // With no movement manager or neck joint, the way counts as clear.
            if (movement == null || _body.NeckJointTransform == null)
                return true;

            RaycastHit hit;
            // Sweeps a HeadRadius sphere up from the neck joint against the teleport-cast layers,
            // with triggers ignored.
            return !Physics.SphereCast(_body.NeckJointTransform.position, HeadRadius, Vector3.up, out hit, rise + 0.02f, movement.LM_TeleCast, QueryTriggerInteraction.Ignore);
        }

        // --- attach / detach -------------------------------------------------------

        private static bool Attach()
        {
            Transform root = _body.transform;
            _head = _body.EyeCam != null ? _body.EyeCam.transform : _body.Head;
            if (_head == null)
            {
                Plugin.Log.LogWarning("[Move] height offset: the rig has no head camera; not applied.");
                // With no head the request is dropped, so ticks return before attaching until a
                // base is set again.
                _base = _crouch = 0f;
                return false;
            }

            _node = new GameObject("H3VR+ Height").transform;
            _node.SetParent(root, false);

            // The head camera moves under our node; its old parent is remembered
            // so Detach can put it back.
            _headOldParent = _head.parent;
            // worldPositionStays is false: the head keeps its local values, now read relative to
            // the node.
            _head.SetParent(_node, false);

            // Repoint the hand poses at our node, remembering their old origins.
            Poses.Clear();
            FVRMovementManager movement = Rig.Movement;
            if (movement != null && movement.Hands != null)
                foreach (FVRViveHand hand in movement.Hands)
                {
                    if (hand == null) continue;
                    SteamVR_Behaviour_Pose pose = hand.GetComponent<SteamVR_Behaviour_Pose>();
                    if (pose == null) { Plugin.Log.LogWarning($"[Move] height offset: {hand.name} has no SteamVR_Behaviour_Pose; that hand will not follow."); continue; }
                    Poses.Add(new System.Collections.Generic.KeyValuePair<SteamVR_Behaviour_Pose, Transform>(pose, pose.origin));
                    pose.origin = _node;
                }
            Plugin.Log.LogInfo($"[Move] height offset attached: root '{root.name}', head '{_head.name}' (was under " +
                               $"'{(_headOldParent != null ? _headOldParent.name : "nothing")}'), {Poses.Count} hand pose(s) repointed.");
            return true;
        }

        private static void Detach()
        {
            if (_head != null)
                _head.SetParent(_headOldParent, false);
            // A pose destroyed since attach is skipped.
            foreach (System.Collections.Generic.KeyValuePair<SteamVR_Behaviour_Pose, Transform> pose in Poses)
                if (pose.Key != null)
                    pose.Key.origin = pose.Value;
            if (_node != null)
                UnityEngine.Object.Destroy(_node.gameObject);
            Plugin.Log.LogInfo("[Move] height offset detached (rig back to vanilla).");
            Forget();
        }

        /// <summary>
        /// Clears references only and touches nothing in the scene. Detach restores first; a body
        /// change does not.
        /// </summary>
        private static void Forget()
        {
            Poses.Clear();
            _node = null;
            _head = null;
            _headOldParent = null;
            _current = 0f;
            _speed = 0d;
            Blocked = false;
            // _base and _crouch are deliberately NOT cleared - they are the target.
        }
    }
}
