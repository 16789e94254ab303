// The stand-in host: it does the mod loader's part (the loader's folders, the plug-in's entry,
// creating the plug-in) and the engine's and the game's part (frames at 90 Hz, the least scene
// the recoil job needs, a pistol held and fired as the game holds and fires it), and no more.
// The example program and the tests start the plug-in through it.
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using FistVR;
using UnityEngine;
using Valve.VR;

namespace Kickback.Example
{
    public static class Host
    {
        /// <summary>One frame of the headset at 90 Hz, and the game's fixed step.</summary>
        public const float FrameTime = 1f / 90f;
        public const float FixedStep = 0.02f;

        public static Plugin Plugin { get; private set; }
        public static FVRPlayerBody Body { get; private set; }
        public static FVRMovementManager Movement { get; private set; }
        public static FVRViveHand LeftHand { get; private set; }
        public static FVRViveHand RightHand { get; private set; }

        /// <summary>Where the scene has the hands in the tracking space: the left low by the side, the right out in front of the shoulder.</summary>
        public static readonly Vector3 LeftHandHome = new Vector3(-0.2f, 1.1f, 0.2f);
        public static readonly Vector3 RightHandHome = new Vector3(0.15f, 1.4f, 0.55f);

        /// <summary>The game's 9x19 round prefab (inactive, as a prefab is), made on first use.</summary>
        private static FVRFireArmRound _round9x19;

        /// <summary>
        /// Starts the plug-in as the loader does: the loader's root is the folder (settings under
        /// its config/), the plug-in's entry gives Kickback.dll as its file (the footsteps folder
        /// is beside it), the plug-in is created (Awake) and one frame runs its Start.
        /// </summary>
        public static void Start(string folder)
        {
            Time.fixedDeltaTime = FixedStep;
            Paths.SetRoot(folder);
            Chainloader.PluginInfos[Plugin.Guid] = new PluginInfo
            {
                Metadata = typeof(Plugin).GetCustomAttribute<BepInPlugin>(),
                Location = typeof(Plugin).Assembly.Location
            };
            Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            Frames(1);
        }

        /// <summary>
        /// The least scene the recoil job needs: the game manager, a floor, the player's body (the
        /// tracking space) with the head at standing eye height and the torso, and the movement
        /// manager with both hands: the right one out in front of the shoulder, the left low by the
        /// side.
        /// </summary>
        public static void BuildScene()
        {
            new GameObject("GameManager").AddComponent<GM>();
            // The player stands on it; without ground, smooth locomotion lets the body fall.
            BoxCollider floor = new GameObject("Floor").AddComponent<BoxCollider>();
            floor.center = new Vector3(0f, -0.5f, 0f);
            floor.size = new Vector3(20f, 1f, 20f);

            Body = new GameObject("Player").AddComponent<FVRPlayerBody>();
            Body.Head = Child(Body.transform, "Head", new Vector3(0f, 1.65f, 0f));
            Body.Torso = Child(Body.transform, "Torso", Vector3.zero);

            Movement = new GameObject("MovementManager").AddComponent<FVRMovementManager>();
            LeftHand = Hand("Controller (left)", false, LeftHandHome);
            RightHand = Hand("Controller (right)", true, RightHandHome);
            LeftHand.OtherHand = RightHand;
            RightHand.OtherHand = LeftHand;
            Movement.Hands = new[] { LeftHand, RightHand };
        }

        private static FVRViveHand Hand(string name, bool right, Vector3 local)
        {
            Transform t = Child(Body.transform, name, local);
            FVRViveHand hand = t.gameObject.AddComponent<FVRViveHand>();
            hand.IsThisTheRightHand = right;
            hand.HandSource = right ? SteamVR_Input_Sources.RightHand : SteamVR_Input_Sources.LeftHand;
            hand.WholeRig = Body.transform;
            hand.PalmTransform = Child(t, "Palm", Vector3.zero);
            return hand;
        }

        /// <summary>
        /// A 9x19 pistol (a Handgun) with a round in its chamber, made at the hand and taken by it
        /// as the game takes it: gripped at its pose override, its recoiling pose holder under the
        /// hand. One frame runs its Start.
        /// </summary>
        public static Handgun Pistol(FVRViveHand hand)
        {
            GameObject go = new GameObject("Pistol_9x19");
            go.transform.rotation = hand.transform.rotation;
            go.transform.position = hand.transform.TransformPoint(new Vector3(0f, 0.06f, 0f));
            go.AddComponent<Rigidbody>().mass = 0.9f;
            // Frame and slide, from the back of the slide to the muzzle and from the slide's top to
            // the bottom of the grip.
            BoxCollider box = go.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, -0.04f, 0.025f);
            box.size = new Vector3(0.03f, 0.14f, 0.21f);

            Handgun gun = go.AddComponent<Handgun>();
            gun.RoundType = FireArmRoundType.a9_19_Parabellum;
            gun.RecoilProfile = new FVRFireArmRecoilProfile();
            gun.MuzzlePos = Child(go.transform, "Muzzle", new Vector3(0f, 0f, 0.13f));
            gun.PoseOverride = Child(go.transform, "PoseOverride", new Vector3(0f, -0.06f, 0f));
            gun.RecoilingPoseHolder = Child(go.transform, "RecoilingPoseHolder", Vector3.zero);
            gun.Slide = Child(go.transform, "Slide", Vector3.zero).gameObject.AddComponent<HandgunSlide>();
            gun.Slide.Point_Slide_Forward = Child(gun.Slide.transform, "Point_Slide_Forward", new Vector3(0f, 0.01f, 0f));
            gun.Slide.Point_Slide_Rear = Child(gun.Slide.transform, "Point_Slide_Rear", new Vector3(0f, 0.01f, -0.03f));
            FVRFireArmChamber chamber = Child(go.transform, "Chamber", new Vector3(0f, 0f, 0.03f)).gameObject.AddComponent<FVRFireArmChamber>();
            chamber.RoundType = FireArmRoundType.a9_19_Parabellum;
            Chamber(gun);

            gun.BeginInteraction(hand);
            Frames(1);
            return gun;
        }

        /// <summary>Puts a fresh 9x19 FMJ round in the gun's chamber, as its slide would.</summary>
        public static void Chamber(FVRFireArm gun)
        {
            if (_round9x19 == null)
            {
                GameObject bullet = new GameObject("BallisticProjectile_9x19");
                bullet.SetActive(false);
                BallisticProjectile bp = bullet.AddComponent<BallisticProjectile>();
                bp.Mass = 0.0075f;
                bp.MuzzleVelocityBase = 350f;
                bp.FrontArea = Mathf.PI * 0.0045f * 0.0045f;

                GameObject round = new GameObject("Cartridge_9x19_FMJ");
                round.SetActive(false);
                _round9x19 = round.AddComponent<FVRFireArmRound>();
                _round9x19.RoundType = FireArmRoundType.a9_19_Parabellum;
                _round9x19.RoundClass = FireArmRoundClass.FMJ;
                _round9x19.BallisticProjectilePrefab = bullet;
            }
            gun.GetComponentInChildren<FVRFireArmChamber>().SetRound(_round9x19);
        }

        /// <summary>
        /// Pulls the trigger as the game does: the gun fires its chamber's round out of its muzzle
        /// (with the hand's buzz), then kicks as it is steadied. False when nothing fired.
        /// </summary>
        public static bool Fire(FVRFireArm gun)
        {
            if (!gun.Fire(gun.GetComponentInChildren<FVRFireArmChamber>(), gun.GetMuzzle(), true)) return false;
            gun.Recoil(gun.IsTwoHandStabilized(), gun.AltGrip != null, gun.IsShoulderStabilized());
            return true;
        }

        /// <summary>Runs n frames at 90 Hz (the fixed step is 0.02 s).</summary>
        public static void Frames(int n)
        {
            for (int i = 0; i < n; i++) EngineHost.Frame(FrameTime);
        }

        /// <summary>The muzzle's pitch in the world, degrees, positive up: what the player sees.</summary>
        public static float MuzzlePitch(FVRFireArm gun)
        {
            Vector3 f = gun.GetMuzzle().forward;
            return Mathf.Atan2(f.y, new Vector2(f.x, f.z).magnitude) * Mathf.Rad2Deg;
        }

        /// <summary>Quits the game: OnApplicationQuit, then the scene is torn down.</summary>
        public static void Quit()
        {
            EngineHost.Quit();
        }

        /// <summary>A new object under the parent at a local position.</summary>
        public static Transform Child(Transform parent, string name, Vector3 localPosition)
        {
            Transform t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.localPosition = localPosition;
            return t;
        }
    }
}
