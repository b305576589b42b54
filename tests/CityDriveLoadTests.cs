/*
 * Loading a game attaches the CityDrive component to the main camera and writes CityDrive.xml and
 * CityDriveRS.xml into the run's folder. It also adds six "ModTools Button" controls and puts a
 * Harmony transpiler on each method in Redirected. A second load reads the saved settings back,
 * and an editor load (NewMap) does none of this. Unloading takes everything away again, and the
 * static enabled switches remove or reapply single patches. Two self-contained checks cover
 * RedirectionHelper on a plain virtual method and ClickManager's double-click timing.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using CityDrive.Detour;
using CityDrive.Util;
using ColossalFramework.UI;
using HarmonyLib;
using ICities;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class CityDriveLoadTests
    {
        /// <summary>
        /// These are the game methods that must carry a transpiler while the mod is loaded.
        /// Overloads are chosen by exact parameter types, with ref Vehicle and ref Vehicle.Frame
        /// built by MakeByRefType, because CarAI has more than one SimulationStep.
        /// </summary>
        static readonly MethodInfo[] Redirected =
        {
            typeof(VehicleAI).GetMethod("CalculateTargetSpeed", BindingFlags.Instance | BindingFlags.NonPublic),
            typeof(CarAI).GetMethod("SimulationStep", new[] { typeof(ushort), typeof(Vehicle).MakeByRefType(), typeof(Vector3) }),
            typeof(CarAI).GetMethod("SimulationStep", new[] { typeof(ushort), typeof(Vehicle).MakeByRefType(), typeof(Vehicle.Frame).MakeByRefType(), typeof(ushort), typeof(Vehicle).MakeByRefType(), typeof(int) }),
            typeof(PassengerCarAI).GetMethod("SimulationStep", new[] { typeof(ushort), typeof(Vehicle).MakeByRefType(), typeof(Vector3) }),
            typeof(RenderManager.CameraInfo).GetMethod("Intersect", new[] { typeof(Vector3), typeof(float) }),
        };

        /// <summary>
        /// GetPatchInfo gives null for a method that was never patched. The lifted comparison null
        /// &gt; 0 is then false, so an unpatched method counts as not redirected without a separate
        /// null check.
        /// </summary>
        static bool IsRedirected(MethodInfo m) { return Harmony.GetPatchInfo(m)?.Transpilers.Count > 0; }

        [Fact]
        public void LoadingANewGameSetsUpCityDrive()
        {
            using var run = new Run();
            Assert.Contains("mod: City Drive 1.3 - ( ° o °) !", run.output.ToString());
            string screen = run.Lines("wait 1");
            Assert.NotNull(Camera.main.GetComponent<CameraController>().GetComponent<CityDrive.CityDrive>());
            string config = File.ReadAllText(Path.Combine(run.folder, "CityDrive.xml"));
            // Each VehicleInfo prefab name must appear in the written config, since it keeps one
            // entry per prefab.
            for (uint i = 0; i < PrefabCollection<VehicleInfo>.PrefabCount(); i++)
                Assert.Contains(PrefabCollection<VehicleInfo>.GetPrefab(i).name, config);
            Assert.True(File.Exists(Path.Combine(run.folder, "CityDriveRS.xml")));
            Assert.Contains("ui: UIButton UIButton [InfoIconTrafficCongestion] at (1872.0, 60.0, 0.0)", screen);
            Assert.DoesNotContain("CityDriveConfigPanel", screen);
            // The count of six matches the buttons numbered 1 to 6 that the camera tests click.
            Assert.Equal(6, UIView.GetAView().All().Count(c => c.name == "ModTools Button"));
            Assert.All(Redirected, m => Assert.True(IsRedirected(m)));
        }

        [Fact]
        public void ASecondRunReadsTheSettingsTheFirstWrote()
        {
            string folder;
            using (var run = new Run())
            {
                folder = run.folder;
                run.Lines("wait 1");
                // The first run is unloaded before its using block disposes it, so that the folder
                // and its files can be opened again by the next Run.
                run.Unload();
            }
            string path = Path.Combine(folder, "CityDrive.xml");
            File.WriteAllText(path, File.ReadAllText(path).Replace("<fieldOfView>40</fieldOfView>", "<fieldOfView>55</fieldOfView>"));
            using var next = new Run(folder);
            next.Lines("wait 1");
            Assert.Equal(55f, CityDrive.CityDrive.thisInstance.config.fieldOfView);
            // The patches must come back on a second load as well, not only on the first.
            Assert.All(Redirected, m => Assert.True(IsRedirected(m)));
        }

        // Each redirect switched off while loaded is put back, and switched on again is redone.
        [Fact]
        public void ARedirectSwitchedOffAndOnAgainIsRedoneWhileLoaded()
        {
            using var run = new Run();
            run.Lines("wait 1");
            // Turning all four switches off must drop each transpiler, and turning them back on
            // must reapply it, while the mod stays loaded.
            CustomVehicleAI.enabled = CustomCarAI.enabled = CustomPassengerCarAI.enabled = CustomCameraInfo.enabled = false;
            Assert.All(Redirected, m => Assert.False(IsRedirected(m)));
            CustomVehicleAI.enabled = CustomCarAI.enabled = CustomPassengerCarAI.enabled = CustomCameraInfo.enabled = true;
            Assert.All(Redirected, m => Assert.True(IsRedirected(m)));
        }

        [Fact]
        public void AnEditorLoadLeavesCityDriveOut()
        {
            using var run = new Run(mode: LoadMode.NewMap);
            run.Lines("wait 1");
            Assert.Null(Camera.main.GetComponent<CityDrive.CityDrive>());
            Assert.False(File.Exists(Path.Combine(run.folder, "CityDrive.xml")));
            Assert.All(Redirected, m => Assert.False(IsRedirected(m)));
        }

        [Fact]
        public void UnloadingRemovesCityDriveAndPutsTheMethodsBack()
        {
            using var run = new Run();
            run.Lines("Tab", "wait 20");
            Cursor.visible = false;
            string screen = run.Unload();
            Assert.True(Cursor.visible);
            Assert.DoesNotContain("ModTools Button", screen);
            Assert.DoesNotContain("Press [Tab] to exit", screen);
            Assert.Null(Camera.main.GetComponent<CityDrive.CityDrive>());
            Assert.All(Redirected, m => Assert.False(IsRedirected(m)));
        }

        public class Original
        {
            public int offset = 1;
            public virtual int Add(int x) { return x + offset; }
        }

        /// <summary>
        /// Detour.Add computes x * 10 + offset, where Original.Add computes x + offset.
        /// </summary>
        public class Detour : Original
        {
            public override int Add(int x) { return x * 10 + offset; }
        }

        [Fact]
        public void RedirectionHelperRedirectsUntilReverted()
        {
            MethodInfo original = typeof(Original).GetMethod("Add"), detour = typeof(Detour).GetMethod("Add");
            var o = new Original { offset = 2 };
            // While redirected, calling Add on an Original with offset 2 runs the detour body
            // against that object's own field: 3 * 10 + 2 = 32. After the revert it gives 3 + 2 =
            // 5.
            RedirectCallsState state = RedirectionHelper.RedirectCalls(original, detour);
            Assert.Equal(32, o.Add(3));
            RedirectionHelper.RevertRedirect(original, state);
            Assert.Equal(5, o.Add(3));
        }

        [Fact]
        public void ClickManagerTellsADoubleClickByTheTimeBetween()
        {
            using var run = new Run();
            var clicks = new ClickManager();
            // With dt=0.1, the waits here space the DoubleClick calls apart in time.
            run.Lines("dt=0.1", "wait 1");
            Assert.False(clicks.DoubleClick());
            run.Lines("wait 2");
            // A call two frames after the previous one counts as a double click. The call one
            // frame after that double click does not, and neither does a call four frames later.
            Assert.True(clicks.DoubleClick());
            run.Lines("wait 1");
            Assert.False(clicks.DoubleClick());
            run.Lines("wait 4");
            Assert.False(clicks.DoubleClick());
        }
    }
}
