using FistVR;
using Kickback.Example;
using UnityEngine;
using Xunit;

namespace Kickback.Tests.Jobs
{
    /// <summary>What the movement job tests add to the base scene, and how they read it.</summary>
    internal static class MovementScene
    {
        /// <summary>Sets the move hand's stick (the left, as the game sets twin-stick) and runs n frames.</summary>
        public static void Stick(float forward, int frames)
        {
            Host.LeftHand.Input.TouchpadAxes = new Vector2(0f, forward);
            Host.Frames(frames);
        }

        /// <summary>The player's ground speed over one frame, m/s.</summary>
        public static float Speed()
        {
            Vector3 from = Host.Body.transform.position;
            Host.Frames(1);
            Vector3 d = Host.Body.transform.position - from;
            return new Vector2(d.x, d.z).magnitude / Host.FrameTime;
        }

        /// <summary>Lets go of the stick, lets the player come to rest, and puts the body back.</summary>
        public static void StopAt(Vector3 position)
        {
            Stick(0f, 90);
            Host.Body.transform.position = position;
            Host.Frames(2);
        }

        /// <summary>A plain item (no gun) of a size, as the game spawns one.</summary>
        public static FVRPhysicalObject Item(string name, FVRPhysicalObject.FVRPhysicalObjectSize size)
        {
            GameObject go = new GameObject(name);
            go.AddComponent<Rigidbody>();
            FVRPhysicalObject item = go.AddComponent<FVRPhysicalObject>();
            item.Size = size;
            return item;
        }

        /// <summary>Presses a button of the movement section and runs a frame (some labels follow on it).</summary>
        public static string Click(string label)
        {
            Sodalite.Api.WristMenuButton b = PluginFixture.Button("Movement", label);
            b.Click();
            Host.Frames(1);
            return b.Text;
        }

        /// <summary>Presses a button of the movement section round until its label starts with the given text.</summary>
        public static void Set(string label) => PluginFixture.Set("Movement", label);

        /// <summary>Crouch off for a frame (the rig goes back to vanilla), then back to toggle.</summary>
        public static void RigBackToVanilla()
        {
            Set("Crouch: OFF");
            Host.Frames(1);
            Set("Crouch: click");
        }

        /// <summary>No test may stop the movement module.</summary>
        public static void StillRunning(PluginFixture p)
        {
            Assert.DoesNotContain("the movement module stopped", p.Log);
        }
    }
}
