/*
 * Covers the drive mode. Ctrl+Q, E or R opens a set-up tool where a car and its colour are chosen
 * and saved. A route is built by clicking buildings, and its preview is shown as a coloured path
 * mesh. Start spawns a car whose InstanceManager name begins "D|", and keys move that car across
 * lanes and step its speed mark. Helpers walk PathManager's unit buffer to check that every
 * created unit stays held by the route or by a vehicle. CheckTargetPositions is reached through
 * reflection, with hand-built chains of path units.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CityDrive.Drive;
using ColossalFramework.Globalization;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class DriveTests
    {
        static CityDrive.CityDrive Main => CityDrive.CityDrive.thisInstance;
        static PathUnit[] Units => PathManager.instance.m_pathUnits.m_buffer;
        static Vehicle[] Vehicles => VehicleManager.instance.m_vehicles.m_buffer;

        /// <summary>
        /// Follows m_nextPathUnit until it reaches 0 and collects the first m_positionCount
        /// positions of each unit. Unit 0 gives an empty list, which is how an empty drivePath
        /// reads here.
        /// </summary>
        static List<PathUnit.Position> Chain(uint unit)
        {
            var positions = new List<PathUnit.Position>();
            for (; unit != 0; unit = Units[unit].m_nextPathUnit)
                for (int i = 0; i < Units[unit].m_positionCount; i++) positions.Add(Units[unit].GetPosition(i));
            return positions;
        }

        static int UnitCount(uint unit) { int n = 0; for (; unit != 0; unit = Units[unit].m_nextPathUnit) n++; return n; }

        /// <summary>
        /// Scans the whole buffer, not one chain, so it also counts units that nothing refers to.
        /// </summary>
        static int Created() { return Units.Count(u => (u.m_simulationFlags & PathUnit.FLAG_CREATED) != 0); }

        // Units that no vehicle and no route holds.
        static int Orphans()
        {
            int held = UnitCount(Main.driveVehicle.drivePath);
            foreach (Vehicle v in Vehicles) if ((v.m_flags & Vehicle.Flags.Created) != 0) held += UnitCount(v.m_path);
            return Created() - held;
        }

        static ushort Car()
        {
            // Finds the driven car by its "D|" name tag, which carries the speed marks after the
            // bar. It only looks at ids 1 to 99 and returns 0 if none matches.
            for (ushort i = 1; i < 100; i++)
                if (InstanceManager.instance.GetName(new InstanceID { Vehicle = i })?.StartsWith("D|") == true) return i;
            return 0;
        }

        static PathUnit.Position Here(ushort car, int ahead = 0)
        {
            // The vehicle's m_pathPositionIndex is shifted right by one to get an index into its
            // current unit. ahead then steps to later positions in that same unit.
            return Units[Vehicles[car].m_path].GetPosition((Vehicles[car].m_pathPositionIndex >> 1) + ahead);
        }

        // In set-up: from City Hall straight to the building given.
        static string[] Route(int arrival)
        {
            // Each click is preceded by a hover and followed by a one-frame wait, so the tool sees
            // the target before the click.
            return new[] { "hover=building:1", "wait 1", "mouse0", "wait 1", "hover=building:" + arrival, "wait 1", "mouse0", "wait 1" };
        }

        [Fact]
        public void SetUpOpensAndEndsByKeyButtonsOrLeavingTheTool()
        {
            using var run = new Run();
            string screen = run.Lines("wait 3", "LeftControl Q", "wait 1");
            Assert.Contains("tool: UiTool", screen);
            Assert.Contains("CityDriveCarSlecterPanel", screen);
            Assert.Contains("overview on", screen);
            // Pressing Ctrl+Q again while set-up is open closes it and returns to the default
            // tool.
            Assert.Contains("tool: DefaultTool", run.Lines("LeftControl", "LeftControl Q", "wait 1"));
            Assert.Contains("tool: UiTool", run.Lines("LeftControl E", "wait 1", "click=\"Set car drive\"", "wait 1"));
            screen = run.Lines("click=Cancel", "wait 1");
            Assert.Contains("tool: DefaultTool", screen);
            Assert.DoesNotContain("CityDriveCarSlecterPanel", screen);
            run.Lines("LeftControl R", "wait 1", "click=\"Set car drive\"", "wait 1");
            // Disabling the tool directly, without using any key or button, must also end set-up
            // and remove its panel.
            Main.uiTool.enabled = false;
            screen = run.Lines("wait 1");
            Assert.Contains("tool: DefaultTool", screen);
            Assert.DoesNotContain("CityDriveCarSlecterPanel", screen);
        }

        [Fact]
        public void ChoosingACarAndItsColourSavesThemAndRendersThePreview()
        {
            using var run = new Run();
            string screen = run.Lines("wait 3", "LeftControl Q", "set=UIListBox#1:2", "wait 1");
            Assert.Contains("selected \"* Roadster\"", screen);
            Assert.Contains("preview: 1234567.Roadster_Data RGBA(1.000, 1.000, 1.000, 0.000)", screen);
            Assert.Contains("UIListBox UIListBox selected \"* Roadster\" at (1515.0, 345.0", screen);
            Assert.Contains("UIScrollbar UIScrollbar at (1885.0, 345.0", screen);
            Assert.Contains("preview: 1234567.Roadster_Data RGBA(1.000, 0.000, 0.000, 0.000)", run.Lines("set=UIColorField#1:1,0,0", "wait 1"));
            string saved = System.IO.File.ReadAllText(System.IO.Path.Combine(run.folder, "CityDrive.xml"));
            Assert.Contains("<driveCarName>1234567.Roadster_Data</driveCarName>", saved);
            // The prefab's entry holds its offset values followed by the chosen colour, written as
            // r 1, g 0, b 0.
            Assert.Matches("name=\"1234567.Roadster_Data\">(\\s*<offset>0</offset>)*\\s*<color>\\s*<r>1</r>\\s*<g>0</g>\\s*<b>0</b>", saved);
        }

        [Fact]
        public void ARouteIsPreviewedJoinedLegByLegAndCleared()
        {
            using var run = new Run();
            // After the departure click, hovering a segment shows an orange preview, and a click
            // turns the mesh cyan. Hovering a building previews in green, and the Start button
            // appears only once the arrival has been clicked.
            string screen = run.Lines("wait 3", "LeftControl Q", "hover=building:1", "wait 1", "mouse0", "wait 1", "hover=segment:5", "wait 1");
            Assert.Contains("path mesh: CityDrive PathMesh active RGBA(1.000, 0.200, 0.000, 1.000)", screen);
            Assert.Contains("PathMesh active RGBA(0.000, 1.000, 1.000, 1.000)", run.Lines("mouse0", "wait 1"));
            screen = run.Lines("hover=building:4", "wait 1");
            Assert.Contains("PathMesh active RGBA(0.000, 1.000, 0.000, 1.000)", screen);
            Assert.Contains("\"from: City Hall\\nto: [Click biulding to set]\"", screen);
            Assert.DoesNotContain("\"Start\"", screen);
            screen = run.Lines("mouse0", "wait 1");
            Assert.Contains("\"from: City Hall\\nto: Grand Hotel\"", screen);
            Assert.Contains("PathMesh active RGBA(0.000, 1.000, 1.000, 1.000)", screen);
            Assert.Contains("UIButton UIButton \"Start\"", screen);
            // Orphans is checked after the join and again after the right click clears everything,
            // so no leg or route unit is leaked by either step.
            Assert.Equal(0, Orphans());
            screen = run.Lines("mouse1", "wait 1");
            Assert.Equal(0, Orphans());
            Assert.DoesNotContain("path mesh", screen);
            Assert.DoesNotContain("\"Start\"", screen);
            Assert.Contains("\"from: [Click biulding to set]\\nto: \"", screen);
            // Building 6 cannot be reached from City Hall, and the label says so.
            Assert.Contains("\"!No Path\"", run.Lines("hover=building:1", "wait 1", "mouse0", "wait 1", "hover=building:6", "wait 1"));
        }

        [Fact]
        public void StartSpawnsTheChosenCarInItsColourOnTheRouteAndFollowsIt()
        {
            using var run = new Run();
            run.Lines("wait 3", "LeftControl Q", "set=UIListBox#1:2", "set=UIColorField#1:1,0,0");
            run.Lines(Route(4));
            uint route = Main.driveVehicle.drivePath;
            run.Lines("Return");
            ushort car = Car();
            // The car appears within 2 units of City Hall's sidewalk point and drives on the
            // set-up route's own unit id, not on a new path.
            Assert.True(Vector3.Distance(Vehicles[car].GetLastFramePosition(), BuildingManager.instance.m_buildings.m_buffer[1].CalculateSidewalkPosition(0f, 3f)) < 2f);
            Assert.Equal(route, Vehicles[car].m_path);
            Assert.Equal(new Color(1f, 0f, 0f, 255f), Vehicles[car].Info.m_color0);
            string screen = run.Lines("wait 10");
            Assert.Contains("vehicle " + car + " 1234567.Roadster_Data \"D|=\"", screen);
            // The following camera has near clip 0.17 with the overview off. The route's mesh
            // stays inactive until R is pressed.
            Assert.Contains("near 0.17 overview off", screen);
            Assert.Matches("UILabel \"\\d:\\d\\d:\\d\\d\\.\\d\" at \\(1320.0, 56.0", screen);
            Assert.Contains("PathMesh inactive RGBA(0.000, 1.000, 0.800, 0.100) points", screen);
            Assert.Contains("PathMesh active RGBA(0.000, 1.000, 0.800, 0.100) points", run.Lines("R", "wait 1"));
        }

        [Fact]
        public void KeysMoveTheCarALaneOverAndStepItsSpeed()
        {
            using var run = new Run();
            run.Lines("wait 3", "LeftControl Q");
            run.Lines(Route(5));
            run.Lines("Return", "wait 8");
            ushort car = Car();
            string Tag() { return InstanceManager.instance.GetName(new InstanceID { Vehicle = car }); }
            // DownArrow and X each lower the speed mark by one step, taking it from "=" to "--".
            run.Lines("DownArrow", "X");
            Assert.Equal("D|--", Tag());
            // Waits up to 200 frames for the car to reach segment 14, the highway, where the speed
            // bound below is checked.
            for (int i = 0; i < 200 && Here(car).m_segment != 14; i++) run.Lines("wait 1");
            run.Lines("wait 3");
            // On the highway the car would go at 17.6; at "--" it keeps to 0.6 of that.
            Assert.InRange(Vehicles[car].GetLastFrameVelocity().magnitude, 0f, 17.6f * 0.6f);
            run.Lines("RightArrow", "C");
            // RightArrow with C moves both the current and the next path position onto lane 2.
            // LeftArrow with Z moves both back to lane 0.
            Assert.Equal(new[] { 2, 2 }, new[] { Here(car).m_lane, Here(car, 1).m_lane }.Select(l => (int)l));
            run.Lines("LeftArrow", "Z");
            Assert.Equal(new[] { 0, 0 }, new[] { Here(car).m_lane, Here(car, 1).m_lane }.Select(l => (int)l));
            run.Lines("UpArrow", "S", "UpArrow", "S", "UpArrow", "S");
            // Six up presses starting from "--" end at "+++". A sets the mark back to "=", and
            // RightShift after UpArrow leaves it at "=".
            Assert.Equal("D|+++", Tag());
            run.Lines("A");
            Assert.Equal("D|=", Tag());
            run.Lines("UpArrow", "RightShift");
            Assert.Equal("D|=", Tag());
        }

        [Fact]
        public void AtTheArrivalTheDriveEnds()
        {
            using var run = new Run();
            run.Lines("wait 3", "LeftControl Q");
            run.Lines(Route(4));
            uint route = Main.driveVehicle.drivePath;
            run.Lines("Return", "wait 8");
            ushort car = Car();
            VehicleInfo info = Vehicles[car].Info;
            // Polls for up to 600 frames until the drive reports it has ended.
            for (int i = 0; i < 600 && Main.inCarDrive; i++) run.Lines("wait 1");
            string screen = run.Lines("wait 1");
            Assert.Contains("overview on", screen);
            Assert.DoesNotContain("\"D|", screen);
            // After arrival the prefab has its own colour again, the car's flags are cleared, and
            // the route's unit is no longer created.
            Assert.Equal(new Color(0.2f, 0.7f, 0.3f), info.m_color0);
            Assert.Equal(Vehicle.Flags.None, Vehicles[car].m_flags);
            Assert.Equal(0, Units[route].m_simulationFlags & PathUnit.FLAG_CREATED);
        }

        static readonly BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

        /// <summary>
        /// Writes a private DriveVehicle field, so that CheckTargetPositions can be run from a
        /// prepared state.
        /// </summary>
        static void Set(DriveVehicle drive, string field, object value) { typeof(DriveVehicle).GetField(field, Private).SetValue(drive, value); }

        static uint NewPath(PathUnit.Position start, PathUnit.Position end)
        {
            PathManager.instance.CreatePath(out uint id, ref SimulationManager.instance.m_randomizer, 0, start, start, end, end,
                NetInfo.LaneType.Vehicle, VehicleInfo.VehicleType.Car, 20000f, false, false, false, false);
            return id;
        }

        // A unit holding count positions of the route from index from.
        static uint NewUnit(PathUnit.Position[] route, int from, int count)
        {
            // Creates a path only to get a fresh unit id, then overwrites its positions
            // m_position00 onward. The struct is boxed into object because FieldInfo.SetValue on a
            // value type changes only the boxed copy, which is then stored back into the buffer.
            uint id = NewPath(route[0], route[^1]);
            object unit = Units[id];
            for (int i = 0; i < count; i++) typeof(PathUnit).GetField("m_position" + i.ToString("00")).SetValue(unit, route[from + i]);
            Units[id] = (PathUnit)unit;
            Units[id].m_positionCount = (byte)count;
            return id;
        }

        static PathUnit.Position RoadBy(ushort building)
        {
            // Finds the car lane within 32 units of the building's sidewalk point.
            PathManager.FindPathPosition(BuildingManager.instance.m_buildings.m_buffer[building].CalculateSidewalkPosition(0f, 3f), ItemClass.Service.Road,
                NetInfo.LaneType.Vehicle, VehicleInfo.VehicleType.Car, false, false, 32f, out PathUnit.Position position, out _, out _, out _);
            return position;
        }

        /// <summary>
        /// Two positions join when they lie on different segments that share a start or end node.
        /// </summary>
        static bool Joined(PathUnit.Position a, PathUnit.Position b)
        {
            NetSegment[] s = NetManager.instance.m_segments.m_buffer;
            return a.m_segment != b.m_segment && new[] { s[a.m_segment].m_startNode, s[a.m_segment].m_endNode }.Intersect(new[] { s[b.m_segment].m_startNode, s[b.m_segment].m_endNode }).Any();
        }

        // The route so far (City Hall to Highway Services: five positions) is held in units of the sizes
        // given; a hover previews the leg to the Grand Hotel and puts the route back, a click joins it
        // in place of the route's last position. A route of two positions cannot be joined: set-up
        // starts again, and no unit of the route or the leg stays held.
        [Theory]
        [InlineData("", false)]
        [InlineData("", true)]
        [InlineData("5", false)]
        [InlineData("5", true)]
        [InlineData("3,2", false)]
        [InlineData("3,2", true)]
        [InlineData("4,1", false)]
        [InlineData("4,1", true)]
        [InlineData("3,1,1", false)]
        [InlineData("3,1,1", true)]
        [InlineData("2", true)]
        [InlineData("1,1", false)]
        public void CheckTargetPositionsPreviewsOrJoinsALeg(string sizes, bool clicked)
        {
            using var run = new Run();
            run.Lines("wait 2");
            DriveVehicle drive = Main.driveVehicle;
            Building[] buildings = BuildingManager.instance.m_buildings.m_buffer;
            uint whole = NewPath(RoadBy(1), RoadBy(5));
            PathUnit.Position[] route = Chain(whole).ToArray();
            // The whole City Hall to Highway Services path is released once copied, so only the
            // units built below are held.
            PathManager.instance.ReleasePath(whole);
            Assert.Equal(5, route.Length);

            int from = 0;
            uint last = 0;
            // Splits the five positions into linked units. For example, "3,2" gives one unit with
            // positions 0 to 2 followed by one with positions 3 and 4. An empty string builds
            // nothing and leaves drivePath as it was.
            foreach (int size in sizes.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse))
            {
                uint unit = NewUnit(route, from, size);
                if (last == 0) drive.drivePath = unit; else Units[last].m_nextPathUnit = unit;
                last = unit;
                from += size;
            }
            Vector3 hotel = buildings[4].CalculateSidewalkPosition(0f, 3f);
            var id = new InstanceID { Building = 4 };
            // Sets up the state that set-up would have after City Hall was clicked and the Grand
            // Hotel hovered.
            Set(drive, "ins_id_departure", new InstanceID { Building = 1 });
            Set(drive, "hoverInstance", id);
            Set(drive, "lastPos", buildings[1].CalculateSidewalkPosition(0f, 3f));
            int created = Created(), units = UnitCount(drive.drivePath);
            List<PathUnit.Position> before = Chain(drive.drivePath);

            typeof(DriveVehicle).GetMethod("CheckTargetPositions", Private).Invoke(drive, new object[] { id, hotel, clicked });

            List<PathUnit.Position> after = Chain(drive.drivePath);
            // Any unit released or added must show up equally in the chain and in the created
            // count. For "2", the chain loses its single unit and the created count falls by one.
            Assert.Equal(Created() - created, UnitCount(drive.drivePath) - units);
            // A route of two positions cannot take a leg, so set-up starts over and nothing is
            // left held.
            if (before.Count == 2)
            {
                Assert.Empty(after);
                return;
            }
            // A hover alone must leave the route exactly as it was.
            if (!clicked)
            {
                Assert.Equal(before, after);
                return;
            }
            // With a route, its first four positions stay and the fifth is replaced by the leg,
            // which ends on segment 6. Every neighbouring pair must be joined.
            int kept = before.Count == 0 ? 0 : 4; // the route up to its second-to-last position, where the leg starts
            Assert.Equal(route.Take(kept), after.Take(kept));
            Assert.Equal(6, after[^1].m_segment);
            for (int i = 1; i < after.Count; i++) Assert.True(Joined(after[i - 1], after[i]));
        }

        [Fact]
        public void TheDrivableCarsArePassengerCarsBuiltInTitlesFirstCustomAssetsMarked()
        {
            using var run = new Run();
            run.Lines("wait 2");
            // Overriding the locale shows that titles come from VEHICLE_TITLE while names stay the
            // prefab names. Built-in cars are listed first, and the custom asset's title is marked
            // with "* ".
            Locale.Set("VEHICLE_TITLE", "Sedan", "Saloon");
            Main.driveVehicle.GetDrivableVehicleList(out uint[] ids, out string[] names, out string[] titles);
            Assert.Equal(new[] { "Hatchback", "Saloon", "* Roadster" }, titles);
            Assert.Equal(new[] { "Hatchback", "Sedan", "1234567.Roadster_Data" }, names);
            // Each returned id must point at the prefab carrying the name at the same index.
            Assert.Equal(names, ids.Select(i => PrefabCollection<VehicleInfo>.GetPrefab(i).name));
        }

        /// <summary>
        /// Id 5 and name "b" are both at index 1, so the result is 1. Id 5 with "c" gives -1
        /// because "c" is at index 2, and id 9 is absent, so it also gives -1.
        /// </summary>
        [Theory]
        [InlineData(5u, "b", 1)]
        [InlineData(7u, "c", 2)]
        [InlineData(5u, "c", -1)]
        [InlineData(9u, "b", -1)]
        public void GetDriveCarIndexNeedsIdAndNameAtTheSameIndex(uint id, string name, int index)
        {
            using var run = new Run();
            run.Lines("wait 2");
            Assert.Equal(index, Main.driveVehicle.GetDriveCarIndex(new uint[] { 3, 5, 7 }, new[] { "a", "b", "c" }, id, name));
        }
    }
}
