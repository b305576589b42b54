/*
 * Builds and owns the mod's in-game settings interface on the game's full-screen container. It
 * creates an icon toggle button, an exit hint label, four info labels and three option panels:
 * general settings, car selection with a 3D preview, and road and car tuning. The constructor
 * creates the general controls before the panels, because all three panels are placed at panel_l,
 * which SetGeneralUi computes. Control callbacks write straight into the CityDrive instance's
 * config or configRS and then save or apply it, so the only selection state kept here is
 * driveCarListIndex. RemoveUi destroys the game objects created here.
 */
using System;
using UnityEngine;
using ColossalFramework;
using ColossalFramework.UI;
using ColossalFramework.Plugins;
using ColossalFramework.Globalization;
using ColossalFramework.PlatformServices;
namespace CityDrive.Ui
{
    public class UiPanel : UiParts
    {
        /// <summary>
        /// Taken from CityDrive.thisInstance at construction, so that instance must exist before
        /// this panel is built; every callback below reads or writes its config through this field.
        /// </summary>
        CityDrive mainInstance;
        /// <summary>
        /// Parent of every top-level control created here; its width also fixes the panels' left
        /// edge.
        /// </summary>
        public UIComponent fullScreenContainer;
        private UIView uiView;
        private UIButton rovButton;
        public UILabel exitLabel;
        /// <summary>
        /// Labels A to C are always written together by setCurrTargetInfoText and
        /// setColorToCurrTargetInfoText, while D has its own pair of setters.
        /// </summary>
        public UILabel currTargetInfoLabelA;
        public UILabel currTargetInfoLabelB;
        public UILabel currTargetInfoLabelC;
        public UILabel currTargetInfoLabelD;

        // General setting
        public UIPanel panelA;
        public UICheckBox checkBoxFpv;
        public UICheckBox checkBoxTpv;
        public UICheckBox checkBoxDemov;
        public UICheckBox checkViewChOnlyHorOnVeh;
        public UICheckBox checkBoxenableControlOnFollow;
        public UISlider sliderGroundDistance;
        public UISlider sliderNearClipOnFpv;
        public UICheckBox checkBoxHideUi;

        // Drive car config
        public UIPanel panelB;
        private UIPanel panelPreview;
        private UITextureSprite previewSprite;
        private UiPreviewRenderer uiPreviewRenderer;
        public UIButton startCarDriveButton;
        private UIColorField driveCarColorField;
        public UICheckBox checkBoxRouteLine;
        /// <summary>
        /// Position of the selected car in the parallel lists drivableVehicleIds,
        /// drivableVehicleNames and drivableVehicleListNames; the car's name at this index is the
        /// key into config.dictVehicle for its color.
        /// </summary>
        private int driveCarListIndex;

        // Road & Car setting
        public UIPanel panelC;

        /// <summary>
        /// Shared left x of all three panels, 410 px in from the container's right edge; with a
        /// 1920 px wide container it is 1510, leaving room for a 400 px panel plus a 10 px margin.
        /// </summary>
        private float panel_l;


        /// <summary>
        /// Order matters: SetGeneralUi sets panel_l and creates rovButton, whose click handler
        /// reads the three panels created afterwards.
        /// </summary>
        public UiPanel()
        {
            mainInstance = CityDrive.thisInstance;
            uiView = UnityEngine.Object.FindObjectOfType<UIView>();
            fullScreenContainer = uiView.FindUIComponent("FullScreenContainer");

            SetGeneralUi();

            SetPanelA();
            SetPanelB();
            SetPanelC();
        }

        /// <summary>
        /// Creates the controls that stay on screen outside the panels: the toggle button, the exit
        /// hint and the info labels.
        /// </summary>
        private void SetGeneralUi()
        {
            var escapeButton = uiView.FindUIComponent("Esc");
            float button_w = 36;
            float button_h = 36;
            // Centers the 36 px button horizontally under the Esc button and places it 50 px below
            // Esc's top; for Esc at x 1850 with width 46, the button's left is 1850 + 23 - 18 =
            // 1855.
            float button_l = escapeButton.relativePosition.x + escapeButton.width / 2 - button_w / 2;
            float button_t = escapeButton.relativePosition.y + 50;

            panel_l = (fullScreenContainer.width - 410);

            // Acts as a toggle: if any panel is open, all three are closed; otherwise the main
            // instance is asked to open the general settings panel.
            rovButton = MakeIconButton(fullScreenContainer, "InfoIconTrafficCongestion", "", button_l, button_t, button_w, button_h, () =>
            {
                if (panelA.isVisible || panelB.isVisible || panelC.isVisible)
                {
                    panelA.isVisible = false;
                    panelB.isVisible = false;
                    panelC.isVisible = false;
                    // When cameraMode is 0, closing the panels also calls SetCarDrive(true), the
                    // same call the Cancel button on the car panel makes.
                    if (mainInstance.cameraMode == 0) mainInstance.SetCarDrive(true);
                }
                else
                {
                    mainInstance.ShowGeneralSetting();
                }
            });

            exitLabel = fullScreenContainer.AddUIComponent<UILabel>();
            // The label is first anchored to the button's bottom-left and then shifted 160 px left
            // and 10 px down from there.
            exitLabel.AlignTo(rovButton, UIAlignAnchor.BottomLeft);
            exitLabel.relativePosition = new Vector3(-160, 10);
            exitLabel.text = "Press [Tab] to exit";
            // Created hidden; the color alpha of 120 of 255 makes it semi-transparent when shown.
            exitLabel.Hide();
            exitLabel.textColor = new Color32(200, 255, 200, 120);

            // A and B share the same two trailing arguments, and C and D use different ones.
            currTargetInfoLabelA = MakeFullscreenUILabel(fullScreenContainer, 815, 7f, 2.8f);
            currTargetInfoLabelB = MakeFullscreenUILabel(fullScreenContainer, 735, 7f, 2.8f);
            currTargetInfoLabelC = MakeFullscreenUILabel(fullScreenContainer, 1000, 10f, 2.5f);
            currTargetInfoLabelD = MakeFullscreenUILabel(fullScreenContainer, 740, 56f, 2.5f);
        }

        /// <summary>
        /// Builds the general settings panel. Despite its name, 'left' is the running vertical
        /// offset: each row adds itemH (27 px), and each section heading adds tabH (38 px) first.
        /// </summary>
        private void SetPanelA()
        {
            float left = 0;
            float width = 400;
            float height = 856;
            float tabH = 38;
            float itemH = 27;
            // panelA and panelC are created with the same name string, and all three panels share
            // the same position and background color.
            panelA = MakeOptionPanel(fullScreenContainer, panel_l, 100, width, height, new Color32(0, 50, 100, 200), "CityDriveConfigPanel");

            left = 15;
            MakePanelUILabel(panelA, 0, left, width, 24, "General Setting", UIHorizontalAlignment.Center, 1f);
            left += 35;
            MakePanelUILabel(panelA, 0, left, width, 24, "View setting", UIHorizontalAlignment.Center, 0.9f);
            left += itemH;
            // Field of view is applied at once through SetFieldOfView; the slider arguments after
            // the label and initial value are the minimum, maximum, step and display format.
            MakeSlider(panelA, "Field of view", left, mainInstance.config.fieldOfView, 30f, 120f, 1f, "0", (float value) => { mainInstance.SetFieldOfView(value); });
            left += itemH;
            sliderNearClipOnFpv = MakeSlider(panelA, "Near Clip on FPV", left, mainInstance.config.nearClipOnFpv, 0.01f, 1f, 0.01f, "0.00", (float value) => { mainInstance.SetNearClipOnFpv(value); });
            left += itemH;
            // Unlike field of view, this setting and most others below only write the config value
            // and save it, with no immediate apply call.
            MakeSlider(panelA, "Camera Sensitivity", left, mainInstance.config.cameraSensitivity, 0.25f, 8.00f, 0.25f, "0.00", (float value) => { mainInstance.config.cameraSensitivity = value; mainInstance.SaveConfig(); });
            left += itemH;
            checkBoxHideUi = MakeCheckbox(panelA, "Hide UI", left, mainInstance.config.hideUi, (bool value) => { mainInstance.SetHideUi(value); });
            left += itemH;
            MakeCheckbox(panelA, "Invert Y-Axis", left, mainInstance.config.invertYAxis, (bool value) => { mainInstance.config.invertYAxis = value; mainInstance.SaveConfig(); });

            left += tabH;
            MakePanelUILabel(panelA, 0, left, width, 24, "On vehicles & citizens", UIHorizontalAlignment.Center, 0.9f);
            left += itemH;
            // The three view-mode boxes map to viewMode 1, 2 and 3, and each starts checked only
            // when the saved mode matches. Each callback ignores the bool it receives and passes
            // its own mode number to SetViewMode.
            checkBoxFpv = MakeCheckbox2(panelA, "FPV", 9, left, 40, (mainInstance.config.viewMode == 1), (bool value) => { mainInstance.SetViewMode(1); });
            checkBoxTpv = MakeCheckbox2(panelA, "TPV", 150, left, 40, (mainInstance.config.viewMode == 2), (bool value) => { mainInstance.SetViewMode(2); });
            checkBoxDemov = MakeCheckbox2(panelA, "Demo View", 279, left, 80f, (mainInstance.config.viewMode == 3), (bool value) => { mainInstance.SetViewMode(3); });
            left += itemH;
            checkBoxenableControlOnFollow = MakeCheckbox(panelA, "Manual viewpoint control", left, mainInstance.config.enableControlOnFollow, (bool value) => { mainInstance.config.enableControlOnFollow = value; mainInstance.SaveConfig(); });
            left += itemH;
            checkViewChOnlyHorOnVeh = MakeCheckbox(panelA, "Horizontal move of viewpoint", left, mainInstance.config.viewChOnlyHorOnVeh, (bool value) => { mainInstance.config.viewChOnlyHorOnVeh = value; mainInstance.SaveConfig(); });
            left += itemH;
            // The slider yields whole numbers from 0 to 4 in steps of 1, so the uint cast keeps
            // the value unchanged, for example 3.0 becomes 3.
            MakeSlider(panelA, "AVP steps on fpv", left, (float)mainInstance.config.avpStep, 0, 4, 1, "0", (float value) => { mainInstance.config.avpStep = (uint)value; mainInstance.SaveConfig(); });
            left += itemH;
            MakeSlider(panelA, "AVP balance on fpv", left, mainInstance.config.avpBalance, 0.1f, 1.0f, 0.1f, "0.0", (float value) => { mainInstance.config.avpBalance = value; mainInstance.SaveConfig(); });


            left += tabH;
            MakePanelUILabel(panelA, 0, left, width, 24, "On free walk", UIHorizontalAlignment.Center, 0.9f);
            left += itemH;
            MakeSlider(panelA, "Walking speed", left, mainInstance.config.walkingSpeed, 0.25f, 50f, 0.25f, "0.00", (float value) => { mainInstance.config.walkingSpeed = value; mainInstance.SaveConfig(); });
            left += itemH;
            // Kept in a field so it can be reached from outside; the range is 0.5 to 500 with
            // steps of 0.1.
            sliderGroundDistance = MakeSlider(panelA, "Ground distance", left, mainInstance.config.groundOffset, 0.5f, 500.0f, 0.1f, "0.0", (float value) => { mainInstance.config.groundOffset = value; mainInstance.SaveConfig(); });


            left += tabH;
            MakePanelUILabel(panelA, 0, left, width, 24, "Walkthrough mode setting", UIHorizontalAlignment.Center, 0.9f);
            left += itemH;
            // Each walkthrough checkbox toggles one config.wTarget flag and saves the whole
            // config.
            MakeCheckbox(panelA, "On-road Vehicles", left, mainInstance.config.wTargetOnRoad, (bool value) => { mainInstance.config.wTargetOnRoad = value; mainInstance.SaveConfig(); });
            left += itemH;
            MakeCheckbox(panelA, "Trains", left, mainInstance.config.wTargetTrain, (bool value) => { mainInstance.config.wTargetTrain = value; mainInstance.SaveConfig(); });
            left += itemH;
            MakeCheckbox(panelA, "Metro Trains", left, mainInstance.config.wTargetMetro, (bool value) => { mainInstance.config.wTargetMetro = value; mainInstance.SaveConfig(); });
            left += itemH;
            MakeCheckbox(panelA, "Ships", left, mainInstance.config.wTargetShip, (bool value) => { mainInstance.config.wTargetShip = value; mainInstance.SaveConfig(); });
            left += itemH;
            MakeCheckbox(panelA, "Planes", left, mainInstance.config.wTargetPlane, (bool value) => { mainInstance.config.wTargetPlane = value; mainInstance.SaveConfig(); });
            left += itemH;
            MakeCheckbox(panelA, "Bicycles", left, mainInstance.config.wTargetBicycle, (bool value) => { mainInstance.config.wTargetBicycle = value; mainInstance.SaveConfig(); });
            left += itemH;
            MakeCheckbox(panelA, "Citizens", left, mainInstance.config.wTargetCitizen, (bool value) => { mainInstance.config.wTargetCitizen = value; mainInstance.SaveConfig(); });
            left += itemH;
            MakeCheckbox(panelA, "Animals", left, mainInstance.config.wTargetAnimal, (bool value) => { mainInstance.config.wTargetAnimal = value; mainInstance.SaveConfig(); });


            // Adds an extra 5 px gap that separates the walkthrough options from the target
            // checkboxes above.
            left += itemH + 5;
            MakeCheckbox(panelA, "Manual switching on walkthrough-mode", left, mainInstance.config.walkthroughModeManual, (bool value) => { mainInstance.config.walkthroughModeManual = value; mainInstance.SaveConfig(); });
            left += itemH;
            // Stay duration runs from 10 to 300 in steps of 1.
            MakeSlider(panelA, "Walkthrough stay duration", left, mainInstance.config.walkthroughModeTimer, 10, 300, 1, "0", (float value) => { mainInstance.config.walkthroughModeTimer = value; mainInstance.SaveConfig(); });

            // Buttons are laid out in two 180 px columns at x 10 and x width - 190 = 210, each
            // pair raised 6 px to line up with the row.
            left += tabH + 5;
            MakeButton(panelA, "Enter walkthrough", 10, left - 6, 180, 24, new Color(0, 1, 0), () => { mainInstance.EnterWalkthroughMode(); });

            MakeButton(panelA, "Restore default", width - 190, left - 6, 180, 24, new Color(1, 0, 0), () => { mainInstance.RestoreDefaultConfig(); });
            left += itemH;
            MakeButton(panelA, "Set car drive", 10, left - 6, 180, 24, new Color(1, 1, 1), () => { mainInstance.SetCarDrive(false); });
            MakeButton(panelA, "Road & Car setting", width - 190, left - 6, 180, 24, new Color(1, 1, 1), () => { mainInstance.ShowRoadSetting(); });
        }


        /// <summary>
        /// Builds the car selection panel: a preview of the chosen vehicle, a color picker, a list
        /// of drivable vehicles, a route-line option and navigation buttons.
        /// </summary>
        private void SetPanelB()
        {
            float left = 0;
            float width = 400;
            float height = 590;
            panelB = MakeOptionPanel(fullScreenContainer, panel_l, 100, width, height, new Color32(0, 50, 100, 200), "CityDriveCarSlecterPanel");

            left = 15;
            MakePanelUILabel(panelB, 0, left, width, 24, "Set car drive", UIHorizontalAlignment.Center, 1f);
            left = 40;

            // The preview area is 390 by 200 px at y 40, directly under the title.
            panelPreview = panelB.AddUIComponent<UIPanel>();
            panelPreview.backgroundSprite = "GenericPanel";
            panelPreview.width = width - 10;
            panelPreview.height = 200;
            panelPreview.relativePosition = new Vector3(5, left);

            previewSprite = panelPreview.AddUIComponent<UITextureSprite>();
            previewSprite.size = panelPreview.size;
            previewSprite.relativePosition = Vector3.zero;
            // The renderer component sits on panelB's game object and renders at twice the
            // sprite's size, 780 by 400 for a 390 by 200 sprite, and the sprite displays the
            // renderer's texture.
            uiPreviewRenderer = panelB.gameObject.AddComponent<UiPreviewRenderer>();
            uiPreviewRenderer.size = previewSprite.size * 2f;
            previewSprite.texture = uiPreviewRenderer.texture;

            // Finds the saved car in the drivable lists by id and name; a result of -1 means no
            // match, and the selection then falls back to the first entry.
            driveCarListIndex = mainInstance.driveVehicle.GetDriveCarIndex(mainInstance.drivableVehicleIds, mainInstance.drivableVehicleNames, mainInstance.config.driveCarId, mainInstance.config.driveCarName);

            if (driveCarListIndex == -1) driveCarListIndex = 0;

            // The car's stored color is read by name; its alpha is set to 255 for the color field,
            // while SetPreviewColor stores colors with alpha 0.
            Color selColor = mainInstance.config.dictVehicle[mainInstance.drivableVehicleNames[driveCarListIndex]].color;
            selColor.a = 255;

            // Picking a color stores it for the current car and redraws the preview through
            // SetPreviewColor, then saves the config.
            driveCarColorField = CreateColorField(panelB, 10, left + 5, 30, 30, selColor,
                    (Color value) =>
                    {
                        SetPreviewColor(value);
                        mainInstance.SaveConfig();
                    });


            left = 245;
            // The list box starts at driveCarListIndex and reports the chosen row as a float,
            // which is cast back to an int index. The id and name are copied before the index is
            // updated, and the index must be updated before SetPreview, which reads the color
            // through the index.
            MakeListBox(panelB, mainInstance.drivableVehicleListNames, 5, left, width - 10, 200, driveCarListIndex,
                    (float value) =>
                    {
                        mainInstance.config.driveCarId = mainInstance.drivableVehicleIds[(int)value];
                        mainInstance.config.driveCarName = mainInstance.drivableVehicleNames[(int)value];
                        driveCarListIndex = (int)value;

                        selColor = mainInstance.config.dictVehicle[mainInstance.drivableVehicleNames[driveCarListIndex]].color;
                        selColor.a = 255;
                        driveCarColorField.selectedColor = selColor;

                        SetPreview(mainInstance.config.driveCarId);
                        mainInstance.SaveConfig();
                    });


            // Placed at y 458, below the 200 px list box that starts at y 245.
            left = 458;
            checkBoxRouteLine = MakeCheckbox(panelB, "Show the route line", left, mainInstance.config.showRouteLine,
                (bool value) =>
                {
                    mainInstance.config.showRouteLine = value;
                    mainInstance.SaveConfig();
                }, 1, 190);

            // These two steps give y 514 for the Cancel and Start row.
            left += 26;
            left += 30;
            // Cancel calls SetCarDrive(true) and removes the path mesh through driveVehicle.
            MakeButton(panelB, "Cancel", 10, left, 180, 24, new Color(1, 1, 1), () =>
            {
                mainInstance.SetCarDrive(true);
                mainInstance.driveVehicle.RemovePathMesh();
            });
            // Start begins driving through driveVehicle and is created hidden.
            startCarDriveButton = MakeButton(panelB, "Start", width - 190, left, 180, 24, new Color(0, 1, 1), () =>
            {
                mainInstance.driveVehicle.StartDrive();
            });
            startCarDriveButton.isVisible = false;
            // Of the three panels, only panelB is explicitly hidden at creation here.
            panelB.isVisible = false;
            // The navigation row sits at 559 - 6 = 553, the last row of the 590 px panel.
            left += 45;
            MakeButton(panelB, "General setting", 10, left - 6, 180, 24, new Color(1, 1, 1), () => { mainInstance.ShowGeneralSetting(); });
            MakeButton(panelB, "Road & Car setting", width - 190, left - 6, 180, 24, new Color(1, 1, 1), () => { mainInstance.ShowRoadSetting(); });
        }


        /// <summary>
        /// Builds the road and car tuning panel, which uses configRS and SaveConfigRS instead of
        /// config and SaveConfig, with wider spacing of 45 px per section and 28 px per row.
        /// </summary>
        private void SetPanelC()
        {
            float left = 0;
            float width = 400;
            float height = 600;
            float tabH = 45;
            float itemH = 28;

            panelC = MakeOptionPanel(fullScreenContainer, panel_l, 100, width, height, new Color32(0, 50, 100, 200), "CityDriveConfigPanel");

            left = 15;
            MakePanelUILabel(panelC, 0, left, width, 24, "Road & Car setting", UIHorizontalAlignment.Center, 1f);
            left += tabH;
            MakePanelUILabel(panelC, 0, left, width, 24, "Moderate acceleration/brake on normal roads", UIHorizontalAlignment.Center, 0.9f);
            left += itemH;
            // The slider steps by 0.05, but its float may carry tiny errors, so the value is
            // rounded to two decimals, with halves rounded away from zero, before it is stored.
            // For example, 0.4500001 becomes 0.45 and 0.125 becomes 0.13.
            MakeSlider(panelC, "Acceleration", left, mainInstance.configRS.accelModeration, 0.1f, 1f, 0.05f, "0.00", (float value) => {
                double roundedValue = Math.Round(value, 2, MidpointRounding.AwayFromZero);
                mainInstance.configRS.accelModeration = (float)roundedValue;
                mainInstance.SaveConfigRS();
            });
            left += itemH;
            MakeSlider(panelC, "Brake", left, mainInstance.configRS.brakeModeration, 0.1f, 1f, 0.05f, "0.00", (float value) => {
                double roundedValue = Math.Round(value, 2, MidpointRounding.AwayFromZero);
                mainInstance.configRS.brakeModeration = (float)roundedValue;
                mainInstance.SaveConfigRS();
            });

            left += tabH;
            MakePanelUILabel(panelC, 0, left, width, 24, "Both on normal roads & highways", UIHorizontalAlignment.Center, 0.9f);
            left += itemH;
            MakeSlider(panelC, "Turning moderation", left, mainInstance.configRS.turningModeration, 0.1f, 1f, 0.05f, "0.00", (float value) => {
                double roundedValue = Math.Round(value, 2, MidpointRounding.AwayFromZero);
                mainInstance.configRS.turningModeration = (float)roundedValue;
                mainInstance.SaveConfigRS();
            });
            left += itemH;
            MakeSlider(panelC, "Sway moderation", left, mainInstance.configRS.swayModeration, 0.1f, 1f, 0.05f, "0.00", (float value) => {
                double roundedValue = Math.Round(value, 2, MidpointRounding.AwayFromZero);
                mainInstance.configRS.swayModeration = (float)roundedValue;
                mainInstance.SaveConfigRS();
            });

            left += tabH;
            MakePanelUILabel(panelC, 0, left, width, 24, "Speed limit of default highways", UIHorizontalAlignment.Center, 0.9f);
            left += itemH;
            // The highway sliders run from 10 to 300 in steps of 10. Each stores its field, h1 to
            // h7, and passes the matching key string to setHighwaySpeed; unlike the moderation
            // sliders, these callbacks do not call SaveConfigRS themselves.
            MakeSlider(panelC, "Highway Ramp (km)", left, mainInstance.configRS.h1, 10, 300, 10, "0", (float value) =>
            {
                mainInstance.configRS.h1 = value;
                mainInstance.highwaySetting.setHighwaySpeed("h1");
            });
            left += itemH;
            MakeSlider(panelC, "Three-Lane Highway (km)", left, mainInstance.configRS.h2, 10, 300, 10, "0", (float value) =>
            {
                mainInstance.configRS.h2 = value;
                mainInstance.highwaySetting.setHighwaySpeed("h2");
            });

            left += tabH;
            MakePanelUILabel(panelC, 0, left, width, 24, "Speed limit of network extention highways", UIHorizontalAlignment.Center, 0.9f);
            left += itemH;
            MakeSlider(panelC, "National Road (km)", left, mainInstance.configRS.h3, 10, 300, 10, "0", (float value) =>
            {
                mainInstance.configRS.h3 = value;
                mainInstance.highwaySetting.setHighwaySpeed("h3");
            });

            left += itemH;
            MakeSlider(panelC, "Two-Lane Highway (km)", left, mainInstance.configRS.h4, 10, 300, 10, "0", (float value) =>
            {
                mainInstance.configRS.h4 = value;
                mainInstance.highwaySetting.setHighwaySpeed("h4");
            });
            left += itemH;
            MakeSlider(panelC, "Four-Lane Highway (km)", left, mainInstance.configRS.h5, 10, 300, 10, "0", (float value) =>
            {
                mainInstance.configRS.h5 = value;
                mainInstance.highwaySetting.setHighwaySpeed("h5");
            });
            left += itemH;
            MakeSlider(panelC, "Five-Lane Highway (km)", left, mainInstance.configRS.h6, 10, 300, 10, "0", (float value) =>
            {
                mainInstance.configRS.h6 = value;
                mainInstance.highwaySetting.setHighwaySpeed("h6");
            });
            left += itemH;
            MakeSlider(panelC, "Six-Lane Highway (km)", left, mainInstance.configRS.h7, 10, 300, 10, "0", (float value) =>
            {
                mainInstance.configRS.h7 = value;
                mainInstance.highwaySetting.setHighwaySpeed("h7");
            });


            left += tabH;
            // Resets configRS through RestoreDefaultConfigRS, separate from panelA's button, which
            // resets config.
            MakeButton(panelC, "Restore default", width - 190, left - 6, 180, 24, new Color(1, 0, 0), () => { mainInstance.RestoreDefaultConfigRS(); });
            left += itemH;
            MakeButton(panelC, "Set car drive", 10, left - 6, 180, 24, new Color(1, 1, 1), () => { mainInstance.SetCarDrive(false); });
            MakeButton(panelC, "General setting", width - 190, left - 6, 180, 24, new Color(1, 1, 1), () => { mainInstance.ShowGeneralSetting(); });
        }

        /// <summary>
        /// All parameters default to the empty string, so calling this with no arguments clears
        /// labels A to C; label D is left unchanged.
        /// </summary>
        public void setCurrTargetInfoText(string strA = "", string strB = "", string strC = "")
        {
            currTargetInfoLabelA.text = strA;
            currTargetInfoLabelB.text = strB;
            currTargetInfoLabelC.text = strC;
        }

        public void setColorToCurrTargetInfoText(Color colorA, Color colorB, Color colorC)
        {
            currTargetInfoLabelA.textColor = colorA;
            currTargetInfoLabelB.textColor = colorB;
            currTargetInfoLabelC.textColor = colorC;
        }

        /// <summary>
        /// Works on label D alone; with no argument it clears the label.
        /// </summary>
        public void setCurrTargetInfoTextD(string str = "")
        {
            currTargetInfoLabelD.text = str;
        }

        public void setColorToCurrTargetInfoTextD(Color color)
        {
            currTargetInfoLabelD.textColor = color;
        }

        /// <summary>
        /// Destroying each panel's game object also removes its child controls and the preview
        /// renderer component attached to panelB.
        /// </summary>
        public void RemoveUi()
        {
            UnityEngine.Object.Destroy(panelA.gameObject);
            UnityEngine.Object.Destroy(panelB.gameObject);
            UnityEngine.Object.Destroy(panelC.gameObject);
            UnityEngine.Object.Destroy(rovButton.gameObject);
            UnityEngine.Object.Destroy(currTargetInfoLabelA.gameObject);
            UnityEngine.Object.Destroy(currTargetInfoLabelB.gameObject);
            UnityEngine.Object.Destroy(currTargetInfoLabelC.gameObject);
            UnityEngine.Object.Destroy(currTargetInfoLabelD.gameObject);
            UnityEngine.Object.Destroy(exitLabel.gameObject);
        }


        /// <summary>
        /// Renders prefab i using the color of the car at driveCarListIndex rather than one looked
        /// up from i. Callers pass config.driveCarId, so the index must already point at that same
        /// car.
        /// </summary>
        public void SetPreview(uint i)
        {
            VehicleInfo info = PrefabCollection<VehicleInfo>.GetPrefab(i);

            Color tempColor;
            tempColor = mainInstance.config.dictVehicle[mainInstance.drivableVehicleNames[driveCarListIndex]].color;

            uiPreviewRenderer.RenderVehicle(info, tempColor);
        }

        /// <summary>
        /// Stores the color with alpha 0 under the current car's name in config.dictVehicle, then
        /// redraws the preview. It does not save; the color field callback saves right after
        /// calling it.
        /// </summary>
        public void SetPreviewColor(Color color)
        {
            color.a = 0;
            mainInstance.config.dictVehicle[mainInstance.drivableVehicleNames[driveCarListIndex]].color = color;

            SetPreview(mainInstance.config.driveCarId);
        }

    }

}
