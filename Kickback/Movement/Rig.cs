using FistVR;
using UnityEngine;

namespace Kickback.Movement
{
    // Access to the player rig; everything here is null until the game manager exists.
    internal static class Rig
    {
        /// <summary>
        /// Both accessors return null until the GM singleton exists, so callers must handle null.
        /// </summary>
        private static bool Ready => ManagerSingleton<GM>.Instance != null;

        public static FVRPlayerBody Body => Ready ? GM.CurrentPlayerBody : null;

        public static FVRMovementManager Movement => Ready ? GM.CurrentMovementManager : null;
    }
}
