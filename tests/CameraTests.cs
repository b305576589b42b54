using System;
using System.IO;
using System.Linq;
using CityDrive;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class CameraTests
    {
        static CityDrive.CityDrive Main { get { return CityDrive.CityDrive.thisInstance; } }
        static Transform Cam { get { return Camera.main.transform; } }

        static void Near(Vector3 expected, Vector3 actual, float tolerance = 0.01f)
        {
            Assert.True((expected - actual).magnitude < tolerance, $"({expected.x:F4}, {expected.y:F4}, {expected.z:F4}) != ({actual.x:F4}, {actual.y:F4}, {actual.z:F4})");
        }

        // The camera in the frame of what it follows (x right, y up, z ahead), placed once more by
        // the follow camera from where its target is now.
        static Vector3 Local(Vector3 position, Quaternion rotation)
        {
            return Quaternion.Inverse(rotation) * (Cam.position - position);
        }

        static Vector3 InVehicle(ushort id)
        {
            Main.camVehicle.Update();
            VehicleManager.instance.m_vehicles.m_buffer[id].GetSmoothPosition(id, out Vector3 p, out Quaternion r);
            return Local(p, r);
        }

        static Vector3 InInstance(ushort instance)
        {
            Main.camCitizen.Update();
            Main.camAnimal.Update();
            CitizenManager.instance.m_instances.m_buffer[instance].GetSmoothPosition(instance, out Vector3 p, out Quaternion r);
            return Local(p, r);
        }

        static void OnlyKind(string kind)
        {
            foreach (var f in typeof(Config).GetFields().Where(f => f.Name.StartsWith("wTarget"))) f.SetValue(Main.config, f.Name == kind);
        }

        static string Label(string text) { return "UILabel UILabel \"" + text; }

        // Free walk holds the ground offset above the highest of terrain, water and road, and goes
        // faster the higher that is: over a road raised to 4, twice the walking speed; over the lake,
        // on its surface, not on its bed 10 below. D raises the offset and its slider; the mouse
        // turns the view, Y inverted as set; Tab gives the overview and its field of view back.
        [Theory]
        [InlineData(0f, 0f, 4f, 5.8f, 2f)]
        [InlineData(-450f, -343.6f, 0f, 1.8f, 1f)]
        public void FreeWalkKeepsAboveTheSurfaceAndMovesWithTheKeysAndMouse(float x, float z, float road, float height, float speed)
        {
            using var run = new Run();
            NetNode[] nodes = NetManager.instance.m_nodes.m_buffer;
            nodes[2].m_position.y = nodes[5].m_position.y = road;
            Camera.main.GetComponent<CameraController>().m_targetPosition = new Vector3(x, 0f, z);
            Assert.Contains("overview off", run.Lines("dt=0.2", "Tab", "wait 20"));
            Vector3 start = Cam.position;
            Assert.Equal(height, start.y, 2);
            run.Lines("S", "S", "S", "S", "S", "C", "C", "C", "C", "C");
            Near(start + new Vector3(speed, 0f, speed), Cam.position);
            run.Lines("D", "wait 10");
            Assert.Equal(2f, Main.config.groundOffset, 3);
            Assert.Equal(2f, Main.uiPanel.sliderGroundDistance.value, 3);
            Assert.Equal(height + 0.2f, Cam.position.y, 2);
            run.Lines("mx=-10 my=5", "wait 20");
            Near(new Vector3(5f, 350f, 0f), Cam.eulerAngles, 0.05f);
            Main.config.invertYAxis = false;
            run.Lines("my=5", "wait 20");
            Assert.Equal(0f, Mathf.DeltaAngle(0f, Cam.eulerAngles.x), 1);
            string screen = run.Lines("Tab", "wait 1");
            Assert.Contains("fov 60.0", screen);
            Assert.Contains("overview on", screen);
        }

        // First person sits at the cab offset of the vehicle's kind (from its half size: a car 1.65
        // times its half height up and a fifth of its half width left, a bus 1.85 up and its half
        // length less 1.25 ahead, a bicycle three half heights up, a train engine 1.1 half heights
        // up and its half length less 0.75 ahead), looking ahead (a bicycle turns slowly); the labels
        // show name and speed.
        [Theory]
        [InlineData(1, 1, "Sedan", -0.2f, 1.24f, -0.05f)]
        [InlineData(4, 3, "Bus", -0.28f, 1.85f, 4.25f)]
        [InlineData(5, 1, "Bicycle", 0f, 2.7f, -0.05f)]
        [InlineData(6, 3, "Train Engine", -0.38f, 2.31f, 9.25f)]
        public void FirstPersonSitsAtTheCabOfTheVehicleKind(ushort id, int button, string name, float x, float y, float z)
        {
            using var run = new Run();
            string screen = run.Lines("wait 1", "select=vehicle:" + id, "click=\"ModTools Button#" + button + "\"", "wait 10");
            Assert.Matches(Label(name + "\\\\nSpeed: \\d+km/h\""), screen);
            Near(new Vector3(x, y, z), InVehicle(id));
            VehicleManager.instance.m_vehicles.m_buffer[id].GetSmoothPosition(id, out Vector3 _, out Quaternion r);
            Assert.True(Vector3.Dot(r * Vector3.forward, Cam.forward) > 0.5f);
        }

        // Shift with the arrows, S and X moves the cab offset, kept under the vehicle's name; Shift
        // with Z and C the near clip. A despawned vehicle gives the overview back.
        [Fact]
        public void ShiftMovesTheCabOffsetAndADespawnEndsTheFollow()
        {
            using var run = new Run();
            run.Lines("wait 1", "select=vehicle:4", "click=\"ModTools Button#3\"", "wait 10");
            string screen = run.Lines("dt=1", "LeftShift UpArrow S", "LeftShift LeftArrow", "LeftShift Z", "LeftShift Z", "wait 1");
            Assert.Contains("near 0.15", screen);
            Near(new Vector3(-0.53f, 2.1f, 4.5f), InVehicle(4));
            VehicleManager.instance.ReleaseVehicle(4);
            Assert.Contains("overview on", run.Lines("wait 1"));
            Assert.Matches("name=\"Bus\">\\s*<offset>0.25</offset>\\s*<offset>0.25</offset>\\s*<offset>0.25</offset>",
                File.ReadAllText(Path.Combine(run.folder, "CityDrive.xml")));
        }

        // Third person: behind the bus at 3 times its half length (times 1.2) and 1.5 times its half
        // height (times 1.7). With manual control the wheel and X move it out, the mouse round it;
        // a right click puts it back.
        [Fact]
        public void ThirdPersonOrbitsBehindTheVehicle()
        {
            using var run = new Run();
            run.Lines("wait 1", "select=vehicle:4", "click=\"ModTools Button#3\"", "wait 10", "LeftControl V", "wait 1");
            Vector3 behind = new Vector3(-0.03f, 2.47f * 1.7f, -16.5f * 1.2f);
            Near(behind, InVehicle(4));
            run.Lines("M", "wheel=-1", "X", "wait 1");
            Near(new Vector3(-0.04f, 4.2f, -16.5f * 1.45f), InVehicle(4));
            run.Lines("mx=10", "wait 1");
            float d = 16.5f * 1.45f, h = 3.14f - 0.4f;
            Near(new Vector3(-d * Mathf.Sin(h), 4.2f, d * Mathf.Cos(h)), InVehicle(4));
            run.Lines("mouse1", "wait 1");
            Near(behind, InVehicle(4));
        }

        // Demo view starts in the roadside view, the camera standing still as the vehicle passes, and
        // changes view as the vehicle moves along its path: the second change comes back to the
        // roadside view with its own near clip.
        [Fact]
        public void DemoViewChangesViewAlongThePath()
        {
            using var run = new Run();
            run.Lines("wait 1", "select=vehicle:1", "click=\"ModTools Button#1\"", "wait 10", "LeftControl V", "wait 1", "LeftControl V", "wait 1");
            Vector3 spot = Cam.position;
            run.Lines("wait 5");
            Assert.Equal(spot, Cam.position);
            Assert.Equal(1f, Camera.main.nearClipPlane);
            var nears = Enumerable.Range(0, 200).Select(_ => { run.Lines("wait 1"); return Camera.main.nearClipPlane; }).ToList();
            Assert.Contains(1.2f, nears);
        }

        // Up a slope the first person view looks up with the vehicle.
        static void LooksUpTheSlope(ushort instance)
        {
            CitizenManager.instance.m_instances.m_buffer[instance].m_rotation = Quaternion.Euler(-10f, 0f, 0f);
            for (int i = 0; i < 200; i++) InInstance(instance);
            Assert.Equal(-10f, Mathf.DeltaAngle(0f, Cam.eulerAngles.x), 1);
        }

        // A citizen riding the bus: first person at 0.9 of its height, 0.2 ahead; third person 4
        // behind and 1.7 times that high, Z with manual control bringing it in to 2 and no nearer;
        // its name, age group and gender shown. Off the bus, the overview.
        [Fact]
        public void FollowingACitizenRidesAlongUntilItLeavesTheVehicle()
        {
            using var run = new Run();
            string screen = run.Lines("wait 1", "select=citizen:3", "click=\"ModTools Button#4\"", "wait 10");
            Assert.Contains(Label("David Smith\\nSenior, Male\""), screen);
            Near(new Vector3(0f, 1.62f, 0.2f), InInstance(3));
            LooksUpTheSlope(3);
            run.Lines("LeftControl V", "wait 1");
            Near(new Vector3(-0.006f, 1.62f * 1.7f, -4f), InInstance(3));
            run.Lines("M", "wait 1");
            for (int i = 0; i < 30; i++) run.Lines("Z");
            Near(new Vector3(-0.003f, 1.62f * 1.7f, -2f), InInstance(3));
            VehicleManager.instance.ReleaseVehicle(4);
            Assert.Contains("overview on", run.Lines("wait 2"));
        }

        // The dog: first person half its height ahead at 0.9 of its height; third person 4 behind
        // and 1.7 times that high. Gone, the overview.
        [Fact]
        public void FollowingTheAnimalFromItsPanel()
        {
            using var run = new Run();
            Assert.Contains("near 0.30", run.Lines("wait 1", "select=animal:6", "click=\"ModTools Button#6\"", "wait 10"));
            Near(new Vector3(0f, 0.54f, 0.3f), InInstance(6));
            LooksUpTheSlope(6);
            Assert.Contains("near 1.00", run.Lines("LeftControl V", "wait 1"));
            Near(new Vector3(-0.006f, 0.54f * 1.7f, -4f), InInstance(6));
            CitizenManager.instance.m_instances.m_buffer[6].m_flags = CitizenInstance.Flags.None;
            Assert.Contains("overview on", run.Lines("wait 1"));
        }

        // Walkthrough follows a target of the enabled kinds and moves on at once on N or a double
        // click; with no kind enabled it ends and the camera stays on its target.
        [Fact]
        public void WalkthroughSwitchesOnNAndADoubleClick()
        {
            using var run = new Run();
            UnityEngine.Random.InitState(1);
            Assert.Contains(Label("Train Engine"), run.Lines("wait 1", "LeftControl W", "wait 10"));
            Main.config.wTargetTrain = false;
            Assert.Contains(Label("Bus"), run.Lines("N", "wait 1"));
            Main.config.wTargetTrain = true;
            Main.config.wTargetOnRoad = false;
            Assert.Contains(Label("Train Engine"), run.Lines("mouse0", "wait 1", "mouse0", "wait 1"));
            OnlyKind("");
            Assert.Contains(Label("Train Engine"), run.Lines("N", "wait 1"));
            Assert.False(Main.isOnWalkThrough);
        }

        // Escape while the walkthrough waits to try again ends it: the retry leaves the overview be.
        [Fact]
        public void LeavingTheWalkthroughWhileItWaitsToRetryEndsIt()
        {
            using var run = new Run();
            run.Lines("wait 1");
            OnlyKind("wTargetShip");
            Assert.Contains(Label("No vehicle found"), run.Lines("LeftControl W", "wait 1"));
            OnlyKind("wTargetOnRoad");
            Assert.Contains("overview on", run.Lines("Escape", "wait 40"));
            Assert.False(Main.isOnWalkThrough);
        }

        // The target changes when the stay duration has passed, but never by the timer in manual mode.
        [Theory]
        [InlineData(false, "Bus")]
        [InlineData(true, "Train Engine")]
        public void WalkthroughTimerSwitchesUnlessManual(bool manual, string followed)
        {
            using var run = new Run();
            UnityEngine.Random.InitState(1);
            run.Lines("LeftControl W", "wait 10");
            Main.config.walkthroughModeManual = manual;
            Main.config.wTargetTrain = false;
            Assert.Contains(Label("Train Engine"), run.Lines("dt=1", "wait 28"));
            Assert.Contains(Label(followed), run.Lines("wait 3"));
        }

        // GetRandomVehicle takes only vehicles of the enabled kinds (on-road ones are the cars and the
        // bus; bicycles and trains have their own switch), and 0 when there is none.
        [Theory]
        [InlineData("wTargetOnRoad", new ushort[] { 1, 2, 3, 4 })]
        [InlineData("wTargetBicycle", new ushort[] { 5 })]
        [InlineData("wTargetTrain", new ushort[] { 6, 7, 8 })]
        [InlineData("wTargetShip", new ushort[] { 0 })]
        public void RandomVehicleIsOfAnEnabledKind(string kind, ushort[] ids)
        {
            using var run = new Run();
            run.Lines("wait 1");
            OnlyKind(kind);
            for (int i = 0; i < 100; i++) Assert.Contains(Main.camVehicle.GetRandomVehicle(), ids);
        }

        // With no target of the enabled kind the walkthrough says so and tries again after half a
        // second; a city with nobody about has no citizen or animal to follow.
        [Theory]
        [InlineData("wTargetShip", "No vehicle found")]
        [InlineData("wTargetCitizen", "No citizen found")]
        [InlineData("wTargetAnimal", "No animal found")]
        public void WalkthroughWithNoTargetSaysSoAndTriesAgain(string kind, string message)
        {
            using var run = new Run();
            UnityEngine.Random.InitState(1);
            run.Lines("wait 1");
            OnlyKind(kind);
            CitizenManager citizens = CitizenManager.instance;
            Array.Clear(citizens.m_instances.m_buffer);
            citizens.m_instanceCount = 0;
            Assert.Equal(0u, Main.camCitizen.GetRandomCitizen());
            Assert.Equal(0u, Main.camAnimal.GetRandomAnimal());
            Assert.Contains(Label(message), run.Lines("LeftControl W", "wait 1"));
            OnlyKind("wTargetOnRoad");
            Assert.Contains(Label(message), run.Lines("wait 27"));
            Assert.Contains(Label("Bus"), run.Lines("wait 5"));
        }
    }
}
