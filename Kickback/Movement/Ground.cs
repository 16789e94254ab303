using FistVR;
using UnityEngine;

namespace Kickback.Movement
{
    /// <summary>
    /// What the ground under the player is made of, for choosing a footstep.
    /// </summary>
    internal static class Ground
    {
        /// <summary>
        /// What is under, straight down from the neck (or head) through the game's teleport mask.
        /// </summary>
        public static bool Under(FVRPlayerBody body, FVRMovementManager mm, out RaycastHit hit)
        {
            // The neck is used when present, else the head.
            Vector3 head = body.NeckJointTransform != null
                ? body.NeckJointTransform.position
                : body.Head.position;

            // Reaches 0.3 m below the floor, at least 0.5 m. With the head 1.7 m up, the ray is
            // 2.0 m long.
            float distance = Mathf.Max(0.5f,
                head.y - body.transform.position.y + 0.3f);

            // Triggers are ignored, so only solid ground under the teleport mask answers.
            return Physics.Raycast(head, Vector3.down, out hit, distance,
                mm.LM_TeleCast, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// The material a collider is tagged with, on the collider or its rigidbody.
        /// </summary>
        public static PMat Tag(RaycastHit hit)
        {
            // A tag on the rigidbody covers colliders that are children of a tagged body.
            var tag = hit.collider.GetComponent<PMat>();
            if (tag == null && hit.collider.attachedRigidbody != null)
            {
                tag = hit.collider.attachedRigidbody.GetComponent<PMat>();
            }

            return tag;
        }

        /// <summary>
        /// What a step lands on; None when nothing is tagged there.
        /// </summary>
        public static MatSoundType SoundType(FVRPlayerBody body, FVRMovementManager mm)
        {
            if (!Under(body, mm, out var hit))
            {
                return MatSoundType.None;
            }

            var tag = Tag(hit);
            return tag != null && tag.MatDef != null ? tag.MatDef.SoundType : MatSoundType.None;
        }
    }
}
