/*
 * Drives CityDrive's car logic through a loaded demo city and checks the results frame by frame:
 * tagged cars keep finding new paths, their top speeds and acceleration follow road, lane and tag,
 * congested cars are released unless driven, and first-person view changes how many vehicles count
 * as visible. Each test opens its own Run, which loads the mods and a new game in a fresh folder
 * and unloads them when disposed. Cars are tagged by setting an instance name such as "W|+" or
 * "D|=". The last three theories call CustomLogic directly on a hand-built Vehicle whose path
 * points at one overwritten path unit.
 */
using System.IO;
using System.Linq;
using CityDrive.Detour;
using UnityEngine;
using Xunit;

namespace Tests
{
    // CityDrive's redirected car steps, speeds and culling in the demo city's simulation.
    public class RedirectTests
    {
        /// <summary>
        /// The live vehicle buffer, indexed by vehicle id, so reads always see the state after the
        /// latest simulated frame.
        /// </summary>
        static Vehicle[] Cars { get { return VehicleManager.instance.m_vehicles.m_buffer; } }

        /// <summary>
        /// Sets the instance name that the redirected logic reads a car's tag from; null clears the
        /// tag.
        /// </summary>
        static void Name(ushort id, string name) { InstanceManager.instance.SetName(new InstanceID { Vehicle = id }, name); }

        // The highest speed each car reaches over the frames.
        static float[] TopSpeeds(Run run, int frames, params ushort[] ids)
        {
            // One entry per id, in the order the ids are given; each starts at 0 and only rises.
            float[] top = new float[ids.Length];
            for (int f = 0; f < frames; f++)
            {
                run.Lines("wait 1");
                // GetLastFrameVelocity is read after each single frame, so a peak held for just
                // one frame is still caught.
                for (int i = 0; i < ids.Length; i++) top[i] = Mathf.Max(top[i], Cars[ids[i]].GetLastFrameVelocity().magnitude);
            }
            return top;
        }

        /// <summary>
        /// The count is the text after the 18-character prefix "visible vehicles: " on the last
        /// screen line that starts with it.
        /// </summary>
        static int Visible(string screen) { return int.Parse(screen.Split('\n').Last(l => l.StartsWith("visible vehicles: ")).Substring(18)); }

        [Fact]
        public void SlowTaggedCarsLeaveTheirStopsAndKeepDriving()
        {
            using var run = new Run();
            run.Lines("wait 1");
            // Cars 1 to 4 all get the slowest walk tag before any counting starts.
            for (ushort id = 1; id <= 4; id++) Name(id, "W|--");
            // Each car sets out again from every stop it reaches: a new path each time.
            int[] trips = new int[5];
            for (int f = 0; f < 600; f++)
            {
                run.Lines("wait 1");
                // This counts frames in which the car waits for a path, so a value of 2 or more
                // means it waited on at least two frames over the 600.
                for (int id = 1; id <= 4; id++) if ((Cars[id].m_flags & Vehicle.Flags.WaitingPath) != 0) trips[id]++;
            }
            // Index 0 is skipped because vehicle id 0 is never used here.
            Assert.All(trips.Skip(1), t => Assert.True(t >= 2));
        }

        [Fact]
        public void TwoRoadstersOnTheSameRoadsReachTheSpeedsOfTheirTags()
        {
            using var run = new Run();
            run.Lines("wait 10");
            VehicleInfo roadster = Cars[2].Info;
            // The second roadster is created at building 3's sidewalk and sent from building 3 to
            // building 2, so it drives the same roads as car 2.
            Vector3 market = BuildingManager.instance.m_buildings.m_buffer[3].CalculateSidewalkPosition(0f, 3f);
            VehicleManager.instance.CreateVehicle(out ushort second, ref SimulationManager.instance.m_randomizer, roadster, market, TransferManager.TransferReason.Single1, false, false);
            roadster.m_vehicleAI.SetSource(second, ref Cars[second], 3);
            roadster.m_vehicleAI.SetTarget(second, ref Cars[second], 2);
            Name(2, "W|+");
            Name(second, "W|-");
            float[] top = TopSpeeds(run, 150, 2, second);
            // Basic roads: limit 1, so 8 untagged; "+" 1.2 times that, "-" 0.8 times.
            Assert.Equal(9.6f, top[0], 3);
            Assert.Equal(6.4f, top[1], 3);
        }

        [Fact]
        public void RoadSettingsChangeHowFastACarGetsUpToSpeed()
        {
            float SpeedAfter(int frames, string settings)
            {
                // A fresh folder per call, so the null case runs with no CityDriveRS.xml at all
                // and default settings.
                string folder = Directory.CreateTempSubdirectory("addons").FullName;
                if (settings != null) File.WriteAllText(Path.Combine(folder, "CityDriveRS.xml"), settings);
                using var run = new Run(folder);
                run.Lines("wait " + frames);
                return Cars[2].GetLastFrameVelocity().magnitude;
            }
            // The roadster (acceleration 1) gains the moderation each step: 0.7 by default.
            Assert.Equal(3.5f, SpeedAfter(5, null), 3);
            // With 0.2 as the moderation the same 5 frames give 5 × 0.2 = 1.
            Assert.Equal(1f, SpeedAfter(5, "<ConfigRS><accelModeration>0.2</accelModeration><brakeModeration>0.2</brakeModeration></ConfigRS>"), 3);
        }

        [Theory]
        [InlineData("W|=", false)]
        [InlineData("D|=", true)]
        public void ACongestedCarIsReleasedUnlessDriven(string name, bool kept)
        {
            using var run = new Run();
            NetLane[] lanes = NetManager.instance.m_lanes.m_buffer;
            void Jam()
            {
                // Every lane from id 1 to the lane count reserves 1000 of space before each frame,
                // so no lane has room ahead.
                for (int i = 1; i <= NetManager.instance.m_laneCount; i++) lanes[i].ReserveSpace(1000f);
                run.Lines("wait 1");
            }
            // Every lane ahead is full: the hatchback's step marks it congested; then it gets its name.
            for (int f = 0; f < 600 && (Cars[3].m_flags & Vehicle.Flags.Congestion) == 0; f++) Jam();
            Name(3, name);
            Jam();
            Jam();
            // A released car loses its Created flag, so the flag staying set means the "D" car was
            // kept.
            Assert.Equal(kept, (Cars[3].m_flags & Vehicle.Flags.Created) != 0);
        }

        [Fact]
        public void InFirstPersonViewEveryVehicleCountsAsVisible()
        {
            using var run = new Run();
            // Selecting vehicle 1 and pressing the camera button puts the view on that car before
            // counting.
            run.Lines("wait 2", "select=vehicle:1", "click=\"ModTools Button\"", "wait 10");
            Assert.Equal(8, Visible(run.Lines("wait 1")));
            // LeftControl V switches the view mode, after which culling applies again and fewer
            // than all 8 vehicles count.
            int third = Visible(run.Lines("LeftControl V", "wait 2"));
            Assert.InRange(third, 1, 7);
        }

        [Fact]
        public void AfterUnloadTheStandInStepsAndCullsAgain()
        {
            using var run = new Run();
            run.Lines("wait 2", "select=vehicle:1", "click=\"ModTools Button\"", "wait 10");
            string screen = run.Unload();
            // Once unloaded, culling is back, so not every one of the 8 vehicles need count as
            // visible.
            Assert.InRange(Visible(screen), 0, 7);
            Name(2, "W|+");
            float[] top = TopSpeeds(run, 300, 2, 3);
            // The stand-in's own speed: the road limit times 8 within the car's top speed.
            Assert.Equal(8f, top[0], 3);
            Assert.Equal(16f, top[1], 3);
        }

        [Theory]
        // segment, lane, name, speed limit for a road limit of 2, acceleration, braking of the sedan
        // (top speed 25, so its own cap is 20; acceleration 0.75, braking 1.5; moderation 0.7).
        // Basic road:
        [InlineData(3, 2, null, 16f, 0.525f, 1.05f)]
        [InlineData(3, 2, "W|--", 9.6f, 0.13125f, 1.3125f)]
        [InlineData(3, 2, "W|-", 12.8f, 0.2625f, 1.05f)]
        [InlineData(3, 2, "W|=", 16f, 0.525f, 1.05f)]
        [InlineData(3, 2, "W|+", 19.2f, 0.525f, 1.05f)]
        [InlineData(3, 2, "W|++", 22.4f, 0.60375f, 1.26f)]
        [InlineData(3, 2, "W|+++", 20f, 0.819609f, 2.25f)]
        [InlineData(3, 2, "W|+|+", 16f, 0.525f, 1.05f)]
        // Ramp, highway, rural and small rural highway lanes by the lane matrix; a 0 entry stops.
        [InlineData(13, 0, null, 16f, 0.735f, 1.47f)]
        [InlineData(14, 0, null, 17.28f, 0.735f, 1.47f)]
        [InlineData(14, 1, null, 15.68f, 0.69f, 1.38f)]
        [InlineData(14, 2, null, 15.2f, 0.645f, 1.29f)]
        [InlineData(18, 2, null, 16.8f, 0.735f, 1.47f)]
        [InlineData(18, 3, null, 15.2f, 0.645f, 1.29f)]
        [InlineData(19, 3, null, 15.84f, 0.735f, 1.47f)]
        [InlineData(18, 0, null, 0f, 0f, 0f)]
        // Highway tags: "+" toward the car's cap, "-" scales the lane's limit; no moderation.
        [InlineData(14, 0, "W|+", 17.3333f, 0.75f, 1.5f)]
        [InlineData(14, 0, "W|++", 18.6667f, 0.784805f, 1.875f)]
        [InlineData(14, 0, "W|+++", 20f, 0.819609f, 2.25f)]
        [InlineData(14, 1, "W|--", 9.408f, 0.1875f, 1.875f)]
        [InlineData(14, 2, "W|-", 12.16f, 0.375f, 1.5f)]
        [InlineData(14, 1, "W|=", 15.68f, 0.75f, 1.5f)]
        // Segment 0 here: a path unit that cannot be read, so the car's own top speed and values.
        [InlineData(0, 0, null, 16f, 0.75f, 1.5f)]
        public void CustomLimitsFollowRoadLaneAndTag(int segment, int lane, string name, float speed, float acceleration, float braking)
        {
            using var run = new Run();
            run.Lines("wait 1");
            // Slot 60000 of the path unit buffer is overwritten with a unit of one position, so
            // the car's current lane is exactly this segment and lane.
            PathManager.instance.m_pathUnits.m_buffer[60000] = new PathUnit { m_position00 = new PathUnit.Position { m_segment = (ushort)segment, m_lane = (byte)lane }, m_positionCount = 1 };
            // For segment 0 the path is uint.MaxValue, so no path unit is read at all.
            Vehicle car = new Vehicle { m_infoIndex = 0, m_path = segment == 0 ? uint.MaxValue : 60000 };
            Assert.Equal(speed, CustomLogic.GetCustomSpeedLimit(ref car, 2f, name), 3);
            CustomLogic.GetCustomAB(ref car, out float a, out float b, name);
            Assert.Equal(acceleration, a, 4);
            Assert.Equal(braking, b, 4);
        }

        [Theory]
        // The curve term 1000 / (1 + curve * 1000 / (turning 0.6 * K)) + 2, K by the tag.
        [InlineData(null, 0.1f, 7.9642f)]
        [InlineData("W|-", 0.1f, 7.9642f)]
        [InlineData("W|+", 0.1f, 8.5566f)]
        [InlineData("W|++", 0.1f, 9.1485f)]
        [InlineData("W|+++", 0.1f, 10.3300f)]
        [InlineData("W|+", 0f, 24f)]
        public void TheTargetSpeedIsTheLowerOfTheCurveTermAndTheLimit(string name, float curve, float expected)
        {
            using var run = new Run();
            run.Lines("wait 1");
            Name(1, name);
            PathManager.instance.m_pathUnits.m_buffer[60000] = new PathUnit { m_position00 = new PathUnit.Position { m_segment = 3, m_lane = 2 }, m_positionCount = 1 };
            Vehicle car = new Vehicle { m_infoIndex = 0, m_path = 60000 };
            Assert.Equal(expected, CustomLogic.CalculateTargetSpeed(1, ref car, 1000f, curve), 3);
        }

        [Theory]
        [InlineData(null, false)]
        [InlineData("D|=", true)]
        [InlineData("D|+|x", true)]
        [InlineData("D", true)]
        [InlineData("W|=", false)]
        [InlineData("D |=", false)]
        public void OnlyANameThatStartsWithDIsOnDrive(string name, bool onDrive)
        {
            Assert.Equal(onDrive, CustomLogic.IsOnDrive(name));
        }
    }
}
