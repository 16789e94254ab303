// The stand-in host's program: starts the plug-in in a folder as the mod loader would (the
// folder given, else a new one under the system temp folder), builds the least scene, fires
// three shots from a held 9x19 pistol, prints the muzzle's pitch after each and quits.
using System;
using System.IO;
using System.Text;
using FistVR;

namespace Kickback.Example
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            string folder = args.Length > 0 ? args[0] : Directory.CreateTempSubdirectory("kickback-").FullName;
            Console.WriteLine("Loader folder: " + folder);
            Host.Start(folder);
            Host.BuildScene();
            Handgun pistol = Host.Pistol(Host.RightHand);
            Host.Frames(10);

            for (int shot = 1; shot <= 3; shot++)
            {
                StringBuilder line = new StringBuilder("Shot " + shot + ", muzzle pitch (deg) from "
                    + Host.MuzzlePitch(pistol).ToString("0.00") + ", frame by frame:");
                Host.Fire(pistol);
                for (int frame = 1; frame <= 12; frame++)
                {
                    Host.Frames(1);
                    line.Append(' ').Append(Host.MuzzlePitch(pistol).ToString("0.00"));
                }
                Host.Frames(33);
                line.Append(" ... at 0.5 s: ").Append(Host.MuzzlePitch(pistol).ToString("0.00"));
                Console.WriteLine(line);
                Host.Chamber(pistol);
            }
            Host.Quit();
        }
    }
}
