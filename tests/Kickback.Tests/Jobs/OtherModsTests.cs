using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using Xunit;

namespace Kickback.Tests.Jobs
{
    /// <summary>
    /// A start of its own, with the dev tools on: the example host, the plug-in and the stand-ins
    /// loaded afresh from the test's folder into a load context of their own, so their statics
    /// (the loader's plug-in list, the engine, the settings) are new and the shared start is left
    /// alone. Harmony stays the shared one: a second copy of it fails in one process. What the
    /// plug-in writes to the console goes to Log.
    /// </summary>
    internal sealed class FreshStart : AssemblyLoadContext, IDisposable
    {
        private static readonly string Bin = Path.GetDirectoryName(typeof(FreshStart).Assembly.Location);
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "kickback-fresh-" + Guid.NewGuid().ToString("N"));
        public readonly StringWriter Log = new StringWriter();
        private readonly Type _host;

        public FreshStart() : base(true)
        {
            _host = LoadFromAssemblyName(new AssemblyName("Kickback.Example")).GetType("Kickback.Example.Host");
            Directory.CreateDirectory(Path.Combine(Folder, "config"));
            File.WriteAllText(Path.Combine(Folder, "config", "bravivel.h3vrplus.cfg"), "[Developer]\nDevTools = true\n");
        }

        protected override Assembly Load(AssemblyName name)
        {
            string file = Path.Combine(Bin, name.Name + ".dll");
            return File.Exists(file) && name.Name != "0Harmony" ? LoadFromAssemblyPath(file) : null;
        }

        /// <summary>Registers another plug-in with this context's loader, as the loader lists it before the start.</summary>
        public void Register(string guid, string name)
        {
            Assembly bep = LoadFromAssemblyName(new AssemblyName("BepInEx"));
            object info = Activator.CreateInstance(bep.GetType("BepInEx.PluginInfo"));
            info.GetType().GetProperty("Metadata").SetValue(info, Activator.CreateInstance(bep.GetType("BepInEx.BepInPlugin"), guid, name, "1.0.0"));
            ((IDictionary)bep.GetType("BepInEx.Bootstrap.Chainloader").GetProperty("PluginInfos").GetValue(null))[guid] = info;
        }

        /// <summary>Calls the host's method of that name in this context.</summary>
        public object Call(string method, params object[] args)
        {
            TextWriter shared = Console.Out;
            Console.SetOut(Log);
            try
            {
                return _host.GetMethod(method).Invoke(null, args);
            }
            finally
            {
                Console.SetOut(shared);
            }
        }

        /// <summary>The labels of the wrist-menu section ending in the name.</summary>
        public string[] Labels(string section)
        {
            dynamic sections = LoadFromAssemblyName(new AssemblyName("Sodalite")).GetType("Sodalite.Api.WristMenuAPI").GetField("Sections").GetValue(null);
            foreach (dynamic s in sections)
                if (((string)s.Name).EndsWith(section)) return ((IEnumerable)s.Buttons).Cast<dynamic>().Select(b => (string)b.Text).ToArray();
            return null;
        }

        /// <summary>Starts the plug-in, builds the scene and fires one shot of a held pistol.</summary>
        public void StartAndShoot()
        {
            Call("Start", Folder);
            Call("BuildScene");
            Call("Fire", Call("Pistol", _host.GetProperty("RightHand").GetValue(null)));
            Call("Frames", 2);
        }

        public void Dispose()
        {
            Call("Quit");
            Unload();
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>Other plug-ins registered with the loader are reported and switch the matching settings off.</summary>
    [Collection("Plugin")]
    public class OtherModsTests
    {
        [Fact]
        public void OtherRecoilFootstepAndMovementModsAreReportedAndSwitchTheirSettingsOff()
        {
            using (var run = new FreshStart())
            {
                run.Register("someone.thirdlaw", "ThirdLaw Recoil");
                run.Register("someone.steps", "Player Footsteps");
                run.Register("someone.tf2", "Titanfall 2 Movement");
                run.StartAndShoot();

                Assert.Contains("[Warning:H3VR+] Other recoil mods are loaded and will fight with H3VR+ recoil: ThirdLaw Recoil 1.0.0.", run.Log.ToString());
                string traces = Path.Combine(run.Folder, "H3VRPlus", "traces");
                Assert.Contains("Recoil-related mods loaded: ThirdLaw Recoil 1.0.0\n", File.ReadAllText(Directory.GetFiles(traces, "*_session.txt").Single()));
                string[] labels = run.Labels("Movement");
                Assert.Contains("Footsteps: OFF (Player Footsteps is installed)", labels);
                Assert.Contains("Inertia: OFF (Titanfall 2 Movement is installed)", labels);
                Assert.Contains("Weight: OFF (Titanfall 2 Movement is installed)", labels);
                Assert.Contains("Crouch: OFF (Titanfall 2 Movement is installed)", labels);
            }
        }
    }
}
