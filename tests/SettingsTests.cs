/*
 * Checks CityDrive's settings panels through a loaded city: the icon button and hotkeys open and
 * close them, each control is written to CityDrive.xml or CityDriveRS.xml and read back on the
 * next load, and Restore default rewrites the defaults. The road and car sliders are also checked
 * against the speeds they set on the highway prefabs, looked up by name. Because every Run starts
 * in a folder of its own, each test begins with no saved files unless it writes them itself. The
 * remaining theories call the main instance, its highway setting and Config directly after one
 * frame.
 */
using System.IO;
using System.Linq;
using CityDrive;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// The instance the loaded mod exposes; it is only meaningful while a Run is open.
        /// </summary>
        static CityDrive.CityDrive Main { get { return CityDrive.CityDrive.thisInstance; } }

        /// <summary>
        /// Reads the file straight from the run's folder, so each assertion sees what was last
        /// saved there.
        /// </summary>
        static string Xml(Run run, string file = "CityDrive.xml") { return File.ReadAllText(Path.Combine(run.folder, file)); }

        static NetInfo Net(string name)
        {
            // Linear search over all NetInfo prefabs; First throws if no prefab has that exact
            // name.
            return Enumerable.Range(0, PrefabCollection<NetInfo>.PrefabCount()).Select(i => PrefabCollection<NetInfo>.GetPrefab((uint)i)).First(n => n.name == name);
        }

        [Fact]
        public void TheIconAndHotkeysOpenAndCloseThePanels()
        {
            using var run = new Run();
            Assert.Contains("\"General Setting\"", run.Lines("wait 1", "click=UIButton"));
            // The screen text gives each panel's position, so the second panel is also checked to
            // open at 1510, 115.
            Assert.Contains("\"Road & Car setting\" at (1510.0, 115.0", run.Lines("click=\"Road & Car setting\""));
            Assert.Contains("\"General Setting\"", run.Lines("click=\"General setting\""));
            Assert.DoesNotContain("CityDriveConfigPanel", run.Lines("click=UIButton"));
            Assert.Contains("\"General Setting\"", run.Lines("LeftControl E"));
            Assert.DoesNotContain("CityDriveConfigPanel", run.Lines("wait 1", "LeftControl E"));
            Assert.Contains("\"Road & Car setting\" at (1510.0, 115.0", run.Lines("wait 1", "LeftControl R"));
            Assert.DoesNotContain("CityDriveConfigPanel", run.Lines("wait 1", "LeftControl R"));
            Assert.Contains("CityDriveCarSlecterPanel", run.Lines("click=UIButton", "click=\"Set car drive\""));
            // After the last toggle no CityDrive panel at all is left on screen.
            Assert.DoesNotContain("CityDrive", run.Lines("click=UIButton"));
        }

        [Fact]
        public void EachGeneralControlIsSavedAndReadBack()
        {
            string folder;
            using (var run = new Run())
            {
                folder = run.folder;
                run.Lines("wait 1", "click=UIButton");
                // Slider n gets values[n - 1]; by the saved tags below these are field of view,
                // near clip, sensitivity, view mode, balance, walking speed, ground offset and
                // timer.
                float[] values = { 70, 0.5f, 2.5f, 3, 0.7f, 10, 20, 120 };
                for (int i = 0; i < values.Length; i++) run.Lines("set=UISlider#" + (i + 1) + ":" + values[i]);
                // Each click toggles a box, so the saved values are the defaults with these 14
                // boxes inverted.
                foreach (int box in new[] { 1, 2, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16 }) run.Lines("click=UICheckBox#" + box);
                string xml = Xml(run);
                foreach (string s in new[] { "<hideUi>true", "<invertYAxis>false", "<fieldOfView>70<", "<nearClipOnFpv>0.5<", "<cameraSensitivity>2.5<",
                    "<viewMode>3<", "<viewChOnlyHorOnVeh>true", "<avpBalance>0.7<", "<walkingSpeed>10<", "<groundOffset>20<", "<enableControlOnFollow>true",
                    "<avpStep>3<", "<wTargetOnRoad>false", "<wTargetMetro>true", "<wTargetTrain>false", "<wTargetShip>false", "<wTargetPlane>false",
                    "<wTargetBicycle>true", "<wTargetCitizen>true", "<wTargetAnimal>true", "<walkthroughModeManual>true", "<walkthroughModeTimer>120<" })
                    Assert.Contains(s, xml);
            }
            // The second run reuses the first run's folder, so its panel is built from the files
            // just written.
            using var next = new Run(folder);
            string screen = next.Lines("wait 1", "click=UIButton");
            Assert.Contains("UISlider uiSlider value 70 at", screen);
            Assert.Contains("UISlider uiSlider value 120 at", screen);
            // One character per check box in screen order, "x" where the box is checked, so the
            // pattern pins every box at once.
            Assert.Equal("x   xxx  x  xxxx", string.Concat(screen.Split('\n').Where(l => l.Contains("UICheckBox")).Select(l => l.Contains("[x]") ? 'x' : ' ')));
        }

        [Fact]
        public void HotkeysAndFieldOfViewActOutsideTheOverview()
        {
            using var run = new Run();
            run.Lines("wait 1", "click=UIButton", "set=UISlider#1:50");
            // Field of view is 60 in the overview and 50 only after Tab leaves it, showing the
            // setting applies outside the overview.
            Assert.Contains("fov 60.0", run.Lines("wait 1"));
            Assert.Contains("fov 50.0", run.Lines("Tab", "wait 10"));
            // Once outside the overview a slider change applies at once, without another frame.
            Assert.Contains("fov 70.0", run.Lines("set=UISlider#1:70"));
            // After these hotkeys both the saved file and the panel's check boxes have to show the
            // new state.
            run.Lines("LeftControl V", "wait 1", "H", "wait 1", "M", "wait 1", "LeftControl U", "wait 10");
            string xml = Xml(run);
            foreach (string s in new[] { "<viewMode>2<", "<viewChOnlyHorOnVeh>true", "<enableControlOnFollow>true", "<hideUi>true" }) Assert.Contains(s, xml);
            Assert.True(Main.uiPanel.checkBoxTpv.isChecked && !Main.uiPanel.checkBoxFpv.isChecked && Main.uiPanel.checkBoxHideUi.isChecked);
        }

        [Fact]
        public void HideUiHidesTheGameUiAndCursorOutsideTheOverview()
        {
            using var run = new Run();
            // The hide-UI box is checked and the panel closed again before leaving the overview.
            run.Lines("wait 1", "click=UIButton", "click=UICheckBox#1", "click=UIButton");
            string walking = run.Lines("Tab", "wait 10");
            Assert.Contains("cursor: hidden", walking);
            Assert.DoesNotContain("ui: ", walking);
            string overview = run.Lines("Tab", "wait 1");
            Assert.Contains("cursor: visible", overview);
            // Back in the overview the cursor and game UI return, as listed on the screen.
            Assert.Contains("ui: UIButton UIButton [InfoIconTrafficCongestion]", overview);
            // A camera button with nothing selected goes back to the overview, its UI shown.
            overview = run.Lines("click=\"ModTools Button\"", "wait 1");
            Assert.Contains("overview on", overview);
            Assert.Contains("ui: UIButton UIButton [InfoIconTrafficCongestion]", overview);
        }

        [Fact]
        public void RestoreDefaultWritesDefaultsAndKeepsTheVehicles()
        {
            using var run = new Run();
            // A vehicle colour and two general controls are changed first, so the restore can be
            // checked to reset the general ones but not the vehicle.
            run.Lines("wait 1", "click=UIButton", "click=\"Set car drive\"", "set=UIColorField#1:1,0,0", "click=\"General setting\"", "set=UISlider#1:70", "click=UICheckBox#2");
            string screen = run.Lines("click=\"Restore default\"");
            Assert.Contains("UISlider uiSlider value 40 at", screen);
            // Restoring rebuilds the panel, and exactly one panel is expected afterwards.
            Assert.Single(screen.Split('\n'), l => l.Contains("CityDriveConfigPanel"));
            string xml = Xml(run);
            Assert.Contains("<fieldOfView>40<", xml);
            Assert.Contains("<invertYAxis>true", xml);
            Assert.Contains(Main.config.dictVehicle.Values, v => v.color.Equals(new Color(1, 0, 0, 0)));
            // The kept red colour is saved, so its green component of 0 appears in the file.
            Assert.Contains("<g>0</g>", xml);
        }

        [Fact]
        public void RoadAndCarSlidersSetTheHighwaysAndAreSaved()
        {
            using var run = new Run();
            // Sliders 1 and 4 are set to 0.347 and 0.552, and are saved rounded to two places as
            // 0.35 and 0.55.
            run.Lines("wait 1", "LeftControl R", "set=UISlider#1:0.347", "set=UISlider#4:0.552");
            float[] kmh = { 60, 120, 90, 110, 130, 150, 200 };
            for (int i = 0; i < kmh.Length; i++) run.Lines("set=UISlider#" + (i + 5) + ":" + kmh[i]);
            string xml = Xml(run, "CityDriveRS.xml");
            Assert.Contains("<accelModeration>0.35<", xml);
            Assert.Contains("<swayModeration>0.55<", xml);
            Assert.Contains("<h7>200<", xml);
            for (int i = 0; i < Highways.Length; i++)
            {
                NetInfo net = Net(Highways[i]);
                // Each km/h value is divided by 50, e.g. 120 km/h becomes 2.4 on "Highway".
                Assert.Equal(kmh[i] / 50f, net.m_averageVehicleLaneSpeed);
                // Vehicle lanes take the same value, while every other lane is set to 0.25.
                Assert.All(net.m_lanes, l => Assert.Equal(l.m_laneType == NetInfo.LaneType.Vehicle ? kmh[i] / 50f : 0.25f, l.m_speedLimit));
            }
            Assert.Contains("UISlider uiSlider value 80 at", run.Lines("click=\"Restore default\""));
            // The default of 80 km/h gives 80 / 50 = 1.6 on the ramp.
            Assert.Equal(1.6f, Net("HighwayRamp").m_averageVehicleLaneSpeed);
            Assert.Contains("<h7>100<", Xml(run, "CityDriveRS.xml"));
        }

        [Fact]
        public void UnreadableSettingsGiveTheDefaultsAndAreRewritten()
        {
            string folder = Directory.CreateTempSubdirectory("addons").FullName;
            File.WriteAllText(Path.Combine(folder, "CityDrive.xml"), "not xml");
            // One file is not XML and the other is cut off; both still load as defaults and are
            // written out again.
            File.WriteAllText(Path.Combine(folder, "CityDriveRS.xml"), "<ConfigRS><h1>");
            using var run = new Run(folder);
            run.Lines("wait 1");
            Assert.Contains("<fieldOfView>40<", Xml(run));
            Assert.Contains("<h1>80<", Xml(run, "CityDriveRS.xml"));
        }

        [Theory]
        [InlineData(1u, 0u, 2u)]
        [InlineData(2u, 0u, 3u)]
        [InlineData(3u, 0u, 1u)]
        [InlineData(1u, 3u, 3u)]
        [InlineData(3u, 2u, 2u)]
        public void SetViewModeCyclesOrTakesTheGivenMode(uint from, uint mv, uint expected)
        {
            using var run = new Run();
            run.Lines("wait 1");
            // viewMode is set straight on the config to pick the starting mode before the call.
            Main.config.viewMode = from;
            Main.SetViewMode(mv);
            Assert.Equal(expected, Main.config.viewMode);
            var boxes = new[] { Main.uiPanel.checkBoxFpv, Main.uiPanel.checkBoxTpv, Main.uiPanel.checkBoxDemov };
            // Only the box for the resulting mode is checked, first person for 1, third person for
            // 2, demo for 3.
            Assert.Equal(Enumerable.Range(1, 3).Select(m => m == expected), boxes.Select(b => b.isChecked));
        }

        static readonly string[] Highways = { "HighwayRamp", "Highway", "Small Rural Highway", "Rural Highway", "Four-Lane Highway", "Five-Lane Highway", "Large Highway" };

        [Theory]
        [InlineData(null, new[] { 1, 2, 3, 4, 5, 6, 7 })]
        [InlineData("h2", new[] { 2 })]
        [InlineData("h4", new[] { 4 })]
        public void HighwayKeysMatchTheirOwnPrefabsOnly(string key, int[] matched)
        {
            using var run = new Run();
            run.Lines("wait 1");
            // Sets h1 to h7 to 50, 100, ... 350 by reflection, so after dividing by 50 prefab i
            // should get speed i.
            for (int i = 1; i <= 7; i++) typeof(ConfigRS).GetField("h" + i).SetValue(Main.configRS, 50f * i);
            float[] before = Highways.Select(n => Net(n).m_averageVehicleLaneSpeed).ToArray();
            // A null key updates every highway, while "h2" or "h4" touches only its own prefab.
            Main.highwaySetting.setHighwaySpeed(key);
            for (int i = 0; i < 7; i++) Assert.Equal(matched.Contains(i + 1) ? i + 1 : before[i], Net(Highways[i]).m_averageVehicleLaneSpeed);
        }

        [Fact]
        public void ConfigRoundTripKeepsTheFirstEntryOfAVehicleAndAddsNewOnes()
        {
            using var run = new Run();
            var config = new Config();
            config.dictVehicle["Sedan"] = new Config.ObjVehicle { offset = new[] { 1f, 2f, 3f }, color = Color.red };
            Config.Serialize(config);
            // A second Sedan entry with offset 9 is appended to the saved list, so reading back
            // shows which duplicate wins.
            File.WriteAllText(Config.configPath, File.ReadAllText(Config.configPath).Replace("</arrVehicle>", "<ObjVehicle name=\"Sedan\"><offset>9</offset></ObjVehicle></arrVehicle>"));
            // Only the names asked for are filled in: Sedan from the file and Bus, absent there,
            // with the default colour (1, 1, 1, 0).
            Config back = Config.Deserialize(new[] { "Sedan", "Bus" });
            Assert.Equal(Color.red, back.dictVehicle["Sedan"].color);
            Assert.Equal(new[] { 1f, 2f, 3f }, back.dictVehicle["Sedan"].offset);
            Assert.Equal(new Color(1, 1, 1, 0), back.dictVehicle["Bus"].color);
            Assert.Equal(2, back.dictVehicle.Count);
        }
    }
}
