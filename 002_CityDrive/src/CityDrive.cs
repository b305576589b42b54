/*
 * Hooks a driving and camera-following mode into the game's main camera. The static Loaded finds
 * the CameraController, keeps its Camera, and attaches one CityDrive component to the same object,
 * whose Start builds the configs, camera helpers, driver and UI panels. Each frame, Update ticks
 * the four camera helpers, maps hotkeys to actions and runs the walkthrough countdown. SetMode is
 * the hub: it saves or restores the controller's focus settings when leaving or returning to the
 * free camera, stops every helper, and schedules the chosen helper's start by Invoke. cameraMode,
 * isOnWalkThrough, inSetDrive and inCarDrive are state shared by most methods.
 */
using CityDrive.Cam;
using CityDrive.Drive;
using CityDrive.Ui;
using CityDrive.Util;
using System;
using UnityEngine;

namespace CityDrive
{
    /// <summary>
    /// Component added to the CameraController's object by Loaded; the static fields hold the
    /// shared camera and the single live instance that other code reaches through thisInstance.
    /// </summary>
    public class CityDrive : MonoBehaviour
    {
        /// <summary>
        /// Set once in Loaded; its enabled flag is turned off while a custom mode drives the camera
        /// and back on in mode 0.
        /// </summary>
        private static CameraController cameraController = null;
        public static Camera camera = null;
        public static CityDrive thisInstance;
        public Config config = null;
        public ConfigRS configRS = null;

        public global::CityDrive.Cam.CamVehicle camVehicle;
        public global::CityDrive.Cam.CamCitizen camCitizen;
        public global::CityDrive.Cam.CamAnimal camAnimal;
        public global::CityDrive.Cam.CamFreewalk camFreewalk;

        public global::CityDrive.Drive.DriveVehicle driveVehicle;

        public global::CityDrive.Ui.UiPanel uiPanel;
        public global::CityDrive.Ui.UiButton uiButton = null;
        public global::CityDrive.Ui.UiTool uiTool = null;

        private global::CityDrive.Util.ClickManager clickManager = new global::CityDrive.Util.ClickManager();

        public HighwaySetting highwaySetting;

        /// <summary>
        /// Field of view read in Start, before any mode changes it, and put back whenever SetMode
        /// switches to mode 0.
        /// </summary>
        float originalFieldOfView;

        /// <summary>
        /// 0 is the game's free camera, 1 walking, 2 vehicle, 3 citizen, 4 animal, matching the
        /// branches in SetMode.
        /// </summary>
        public ushort cameraMode = 0;
        public bool isOnWalkThrough = false;
        /// <summary>
        /// Delay in seconds for the Invoke that starts a helper, used only when SetMode leaves mode
        /// 0; moves between non-zero modes use a delay of 0.
        /// </summary>
        float wTimeToSet = 0.1f;
        /// <summary>
        /// Seconds left before the walkthrough picks a new target; UpdateCityWalkthrough counts it
        /// down, and each forced or timed switch resets it to config.walkthroughModeTimer.
        /// </summary>
        public float cityWalkthroughNextChangeTimer;

        //focus save
        private float o_currentSize, o_targetSize;
        /// <summary>
        /// Copies of the controller's size and depth-of-field values, taken by SetMode only when
        /// leaving mode 0 and written back by ResumeFocal.
        /// </summary>
        AnimationCurve o_FocalLength, o_FocalSize, o_MaxBlurSize, o_Aperture;

        /// <summary>
        /// Current settings tab: 1 general, 2 drive set-up, 3 road. Ctrl+E and Ctrl+R close a panel
        /// only when its own tab is current.
        /// </summary>
        public int uiCurrTab = 1;
        /// <summary>
        /// Read here to keep the path mesh and label D while a drive runs; nothing in this class
        /// assigns it.
        /// </summary>
        public bool inCarDrive = false;
        /// <summary>
        /// True while a drive is being set up; SetCarDrive changes it, and Return starts the drive
        /// only while it holds.
        /// </summary>
        public bool inSetDrive = false;
        public bool enbaleIntersect = true;

        public uint[] drivableVehicleIds;
        public string[] drivableVehicleNames;
        public string[] drivableVehicleListNames;

        public static void Enabled()
        {
        }

        /// <summary>
        /// Disabling shares the teardown in Unloaded.
        /// </summary>
        public static void Disabled()
        {
            Unloaded();
        }

        /// <summary>
        /// Must run before Start, because Start, SetMode and the setters all use the static camera
        /// and cameraController set here. Adding the component makes Unity call its Start before
        /// its first Update.
        /// </summary>
        public static void Loaded()
        {
            cameraController = FindObjectOfType<CameraController>();

            camera = cameraController.GetComponent<Camera>();
            thisInstance = cameraController.gameObject.AddComponent<CityDrive>();
        }

        public static void Unloaded()
        {
            // The cursor is restored even when ModLoad._ingame is false, so it never stays hidden
            // after unloading.
            UnityEngine.Cursor.visible = true;

            // Each destroy sits in its own try, so a missing or already destroyed part is only
            // logged and the rest still runs. RemoveUi runs before the panel and button objects
            // are destroyed.
            if (ModLoad._ingame)
            {
                try { Destroy(thisInstance.camVehicle); } catch (Exception exception) { Log.AppendText("!Error: Main > Unloaded > camVehicle: " + exception); }
                try { Destroy(thisInstance.camCitizen); } catch (Exception exception) { Log.AppendText("!Error: Main > Unloaded > camCitizen: " + exception); }
                try { Destroy(thisInstance.camAnimal); } catch (Exception exception) { Log.AppendText("!Error: Main > Unloaded > camAnimal: " + exception); }
                try { Destroy(thisInstance.camFreewalk); } catch (Exception exception) { Log.AppendText("!Error: Main > Unloaded > camFreewalk: " + exception); }

                try { Destroy(thisInstance.driveVehicle); } catch (Exception exception) { Log.AppendText("!Error: Main > Unloaded > driveVehicle: " + exception); }

                try { thisInstance.uiPanel.RemoveUi(); } catch (Exception exception) { Log.AppendText("!Error: Main > Unloaded > uiPanel.RemoveUi: " + exception); }
                try { Destroy(thisInstance.uiPanel); } catch (Exception exception) { Log.AppendText("!Error: Main > Unloaded > uiPanel: " + exception); }

                try { thisInstance.uiButton.RemoveUi(); } catch (Exception exception) { Log.AppendText("!Error: Main > Unloaded > uiButton.RemoveUi: " + exception); }
                try { Destroy(thisInstance.uiButton); } catch (Exception exception) { Log.AppendText("!Error: Main > Unloaded > uiButton: " + exception); }

                try { Destroy(thisInstance.uiTool); } catch (Exception exception) { Log.AppendText("!Error: Main > Unloaded > uiTool: " + exception); }

                // The detours installed at the end of Start are removed before the component
                // itself is destroyed.
                DetoureCtrl.UnloadDetoure();

                try { Destroy(thisInstance); } catch (Exception exception) { Log.AppendText("!Error: Main > Unloaded > thisInstance: " + exception); }
            }
        }

        public static void Created(ICities.ILoading loading)
        {
        }

        public static void Released()
        {
        }

        /// <summary>
        /// Builds state in a fixed order: field of view, config, road config, highway settings, the
        /// four camera helpers, the driver, then the UI. If a step throws, the fields after it stay
        /// null and Update will fail on them.
        /// </summary>
        void Start()
        {
            Log.AppendText("Main instance > Start");

            try
            {
                originalFieldOfView = camera.fieldOfView;
                config = Config.Deserialize(getAllVehicleName(), false, null);//contain drivableVehicleIds!; cannot change order
                if (config == null)//first time
                    config = new Config();
                // Saving right after loading writes a config file even on first run, when a fresh
                // default Config was made.
                SaveConfig();

                configRS = ConfigRS.Deserialize(false);
                if (configRS == null)//first time
                    configRS = new ConfigRS();
                // Same first-run rule as the main config: load, fall back to defaults, then save
                // at once.
                SaveConfigRS();

                highwaySetting = new HighwaySetting();

                camVehicle = new CamVehicle();
                camCitizen = new CamCitizen();
                camAnimal = new CamAnimal();
                camFreewalk = new CamFreewalk();
                driveVehicle = new global::CityDrive.Drive.DriveVehicle();

                uiPanel = new global::CityDrive.Ui.UiPanel();
                uiButton = new global::CityDrive.Ui.UiButton();
            }
            catch (Exception exception)
            {
                Log.AppendText("!Error: Main > Start: " + exception);
            }

            // Outside the try, so the detours load even when the set-up above failed.
            DetoureCtrl.LoadDetoure();

        }

        /// <summary>
        /// The four helpers tick first, then the hotkeys. A mode change from a key is applied by
        /// Invoke later, so the helpers see it on a later frame.
        /// </summary>
        void Update()
        {
            camVehicle.Update();
            camCitizen.Update();
            camAnimal.Update();
            camFreewalk.Update();


            if (Input.GetKeyDown(KeyCode.Escape))
            {
                OnEscapePressed();
            }

            //camera mode hotkeys
            if (Input.GetKeyDown(KeyCode.Tab))
            {
                // Tab toggles between the free camera and walking; from any follow mode it returns
                // to the free camera.
                if (cameraMode != 0) SetMode(0);
                else SetMode(1);
            }
            // N forces an immediate target switch and resets the countdown, so the timer does not
            // fire again right after.
            if (Input.GetKeyDown(KeyCode.N) && isOnWalkThrough)
            {
                cityWalkthroughNextChangeTimer = config.walkthroughModeTimer;
                WalkthroughModeSwitchTarget();
            }
            if (Input.GetMouseButtonDown(0) && isOnWalkThrough)
            {
                // Only a double click counts, so single clicks during a walkthrough keep the
                // current target.
                if (clickManager.DoubleClick())
                {
                    cityWalkthroughNextChangeTimer = config.walkthroughModeTimer;
                    WalkthroughModeSwitchTarget();
                }
            }

            // Ctrl+V calls SetViewMode with no argument, which cycles 1, 2, 3, then back to 1.
            if (cameraMode != 0 && Input.GetKeyDown(KeyCode.V) && Input.GetKey(KeyCode.LeftControl))
                SetViewMode();
            // Sets the check box to the opposite of config.enableControlOnFollow, then each follow
            // helper releases its camera control.
            if (cameraMode != 0 && Input.GetKeyDown(KeyCode.M) && !Input.GetKey(KeyCode.LeftControl) && !Input.GetKey(KeyCode.LeftAlt))
            {
                uiPanel.checkBoxenableControlOnFollow.isChecked = !config.enableControlOnFollow;
                camVehicle.ReleaseVehicleCameraControl();
                camCitizen.ReleaseCameraControl();
                camAnimal.ReleaseCameraControl();
            }
            if (cameraMode != 0 && Input.GetKeyDown(KeyCode.H))
            {
                camVehicle.ToggleViewChOnlyHorOnVeh();
            }

            // Ctrl+Q toggles set-up. Passing manual_set as true makes SetCarDrive use the second
            // argument instead of flipping inSetDrive.
            if (Input.GetKey(KeyCode.LeftControl) && Input.GetKeyDown(KeyCode.Q))
            {
                if (inSetDrive) SetCarDrive(true, false);
                else SetCarDrive(true, true);
            }
            if (Input.GetKey(KeyCode.LeftControl) && Input.GetKeyDown(KeyCode.W))
            {
                EnterWalkthroughMode();
            }
            // Ctrl+E closes the general panel only when it is the visible current tab; otherwise
            // it opens the general tab.
            if (Input.GetKey(KeyCode.LeftControl) && Input.GetKeyDown(KeyCode.E))
            {
                if (uiCurrTab == 1 && uiPanel.panelA != null && uiPanel.panelA.isVisible)
                    uiPanel.panelA.isVisible = false;
                else ShowGeneralSetting();
            }
            if (Input.GetKey(KeyCode.LeftControl) && Input.GetKeyDown(KeyCode.R))
            {
                if (uiCurrTab == 3 && uiPanel.panelC != null && uiPanel.panelC.isVisible)
                    uiPanel.panelC.isVisible = false;
                else ShowRoadSetting();
            }
            // Ctrl+U flips the hide-UI option and mirrors it into the panel's check box.
            if (Input.GetKey(KeyCode.LeftControl) && Input.GetKeyDown(KeyCode.U))
            {
                config.hideUi = !config.hideUi;
                uiPanel.checkBoxHideUi.isChecked = config.hideUi;
            }
            if (inSetDrive && Input.GetKeyDown(KeyCode.Return))
            {
                driveVehicle.StartDrive();
            }
            // R without Ctrl toggles the route line during a drive. The Ctrl test keeps this from
            // firing together with the Ctrl+R road-settings toggle above.
            if (inCarDrive && !Input.GetKey(KeyCode.LeftControl) && Input.GetKeyDown(KeyCode.R))
            {
                config.showRouteLine = !config.showRouteLine;
                uiPanel.checkBoxRouteLine.isChecked = config.showRouteLine;
                driveVehicle.SetRouteVisible();
            }

            //timing
            UpdateCityWalkthrough();
        }

        #region Vehicle Id Variables
        /// <summary>
        /// Collects every non-null vehicle prefab name in index order, then trims the array to the
        /// count found. For example, 5 slots with slots 1 and 3 null give 3 names: those of slots
        /// 0, 2 and 4.
        /// </summary>
        private string[] getAllVehicleName()
        {
            var allVehicleCount = PrefabCollection<VehicleInfo>.PrefabCount();
            string[] pickFromVehicleNames = new string[allVehicleCount];

            var arrayCount = 0;
            for (uint i = 0; i < allVehicleCount; i++)
            {
                if (PrefabCollection<VehicleInfo>.GetPrefab(i) == null)
                    continue;

                pickFromVehicleNames[arrayCount] = PrefabCollection<VehicleInfo>.GetPrefab(i).name;
                arrayCount++;
            }
            // Shrinks the array to the filled length, so no null entries reach Config.Deserialize.
            Array.Resize(ref pickFromVehicleNames, arrayCount);
            return pickFromVehicleNames;
        }
        #endregion

        public void SaveConfig()
        {
            Config.Serialize(config);
        }

        public void SaveConfigRS()
        {
            ConfigRS.Serialize(configRS);
        }

        /// <summary>
        /// Resets the main config and rebuilds the settings panel so its controls show the new
        /// values. The old UI is removed, the config reloaded with the reset flag and saved, and
        /// the panel recreated with the general tab shown. The driver's car is then set again.
        /// </summary>
        public void RestoreDefaultConfig()
        {
            uiPanel.RemoveUi();
            config = Config.Deserialize(getAllVehicleName(), true, config);
            SaveConfig();
            Destroy(uiPanel);
            uiPanel = null;
            uiPanel = new global::CityDrive.Ui.UiPanel();
            uiPanel.panelA.isVisible = true;
            driveVehicle.SetInitCar(false);
        }

        /// <summary>
        /// Same rebuild as RestoreDefaultConfig, but for the road config: the road tab is shown and
        /// the highway speeds are set again afterwards.
        /// </summary>
        public void RestoreDefaultConfigRS()
        {
            uiPanel.RemoveUi();
            configRS = ConfigRS.Deserialize(true);
            SaveConfigRS();
            Destroy(uiPanel);
            uiPanel = null;
            uiPanel = new global::CityDrive.Ui.UiPanel();
            uiPanel.panelC.isVisible = true;
            driveVehicle.SetInitCar(false);
            highwaySetting.setHighwaySpeed(null);
        }

        #region Gameplay features
        /// <summary>
        /// Always stored and saved, but applied to the camera only outside mode 0, because mode 0
        /// uses originalFieldOfView.
        /// </summary>
        public void SetFieldOfView(float fov)
        {
            config.fieldOfView = fov;
            SaveConfig();

            if (cameraMode != 0)
                camera.fieldOfView = fov;
        }

        /// <summary>
        /// Applied at once only while following a vehicle in first-person view (viewMode 1); in
        /// other cases it is used the next time SetCameraControllerDisable runs.
        /// </summary>
        public void SetNearClipOnFpv(float ncv)
        {
            config.nearClipOnFpv = ncv;
            SaveConfig();

            if (camVehicle.following && cameraMode == 2 && config.viewMode == 1)
            {
                camera.nearClipPlane = ncv;
            }
        }

        /// <summary>
        /// Called by Invoke from SetHideUi. It turns the controller off again and sets the near
        /// clip for whichever helper is active in the current view mode. Citizen and animal use
        /// their third-person clip for view mode 3 as well. If no case matches, the clip is left
        /// unchanged.
        /// </summary>
        public void SetCameraControllerDisable()
        {
            cameraController.enabled = false;

            if (camFreewalk.walking && cameraMode == 1)
                camera.nearClipPlane = camFreewalk.nearClip;

            if (camVehicle.following && cameraMode == 2)
            {
                if (config.viewMode == 1)
                    camera.nearClipPlane = config.nearClipOnFpv;
                if (config.viewMode == 2)
                    camera.nearClipPlane = camVehicle.nearClipOnTpv;
                if (config.viewMode == 3)
                    camera.nearClipPlane = camVehicle.nearClipOnDemoV;
            }
            if (camCitizen.following && cameraMode == 3)
            {
                if (config.viewMode == 1)
                    camera.nearClipPlane = camCitizen.nearClipOnFpv;
                if (config.viewMode == 2)
                    camera.nearClipPlane = camCitizen.nearClipOnTpv;
                if (config.viewMode == 3)
                    camera.nearClipPlane = camCitizen.nearClipOnTpv;
            }
            if (camAnimal.following && cameraMode == 4)
            {
                if (config.viewMode == 1)
                    camera.nearClipPlane = camAnimal.nearClipOnFpv;
                if (config.viewMode == 2)
                    camera.nearClipPlane = camAnimal.nearClipOnTpv;
                if (config.viewMode == 3)
                    camera.nearClipPlane = camAnimal.nearClipOnTpv;
            }

        }

        /// <summary>
        /// The controller is switched on around the HideUI call, and SetCameraControllerDisable
        /// turns it off 0.1 s later. In mode 0 only the option is saved.
        /// </summary>
        public void SetHideUi(bool hv)
        {
            config.hideUi = hv;
            SaveConfig();

            if (cameraMode != 0)
            {
                //setmode
                cameraController.enabled = true;
                HideUI(hv);
                Invoke("SetCameraControllerDisable", 0.1f);
            }

        }

        /// <summary>
        /// mv 0 cycles the view mode, for example 2 to 3 and 3 to 1. Any other mv is stored as
        /// given; a value outside 1 to 3 leaves all three check boxes unchanged.
        /// </summary>
        public void SetViewMode(uint mv = 0)
        {
            if (mv == 0)
            {
                config.viewMode++;

                if (config.viewMode > 3)
                    config.viewMode = 1;
            }
            else
                config.viewMode = mv;

            SaveConfig();

            switch (config.viewMode)
            {
                case 1:
                    uiPanel.checkBoxFpv.isChecked = true;
                    uiPanel.checkBoxTpv.isChecked = false;
                    uiPanel.checkBoxDemov.isChecked = false;
                    break;
                case 2:
                    uiPanel.checkBoxFpv.isChecked = false;
                    uiPanel.checkBoxTpv.isChecked = true;
                    uiPanel.checkBoxDemov.isChecked = false;
                    break;
                case 3:
                    uiPanel.checkBoxFpv.isChecked = false;
                    uiPanel.checkBoxTpv.isChecked = false;
                    uiPanel.checkBoxDemov.isChecked = true;
                    break;
            }

            // Only the active follow helper is restarted, so it picks up the new view mode. At
            // most one branch runs because of the early returns.
            if (camVehicle.following && cameraMode == 2)
            {
                camVehicle.StartFollow();
                return;
            }
            if (camCitizen.following && cameraMode == 3)
            {
                camCitizen.StartFollow();
                return;
            }
            if (camAnimal.following && cameraMode == 4)
            {
                camAnimal.StartFollow();
            }
        }
        #endregion

        #region set mode
        private void OnEscapePressed()
        {
            SetMode(0);
        }
        /// <summary>
        /// Replaces the controller's size and depth-of-field curves with fixed values. SetMode
        /// saves the originals first so ResumeFocal can restore them.
        /// </summary>
        private void SetFocal()
        {
            cameraController.m_currentSize = 10.0f;
            cameraController.m_targetSize = 10.0f;
            cameraController.m_FocalLength = AnimationCurve.Linear(0f, 0f, 1f, 4f);
            cameraController.m_FocalSize = AnimationCurve.Linear(0f, 1f, 1f, 10f);
            cameraController.m_MaxBlurSize = AnimationCurve.Linear(0f, 0f, 1f, 2f);
            cameraController.m_Aperture = AnimationCurve.Linear(0f, 11.1f, 1f, 11.1f);
        }

        private void ResumeFocal()
        {
            cameraController.m_currentSize = o_currentSize;
            cameraController.m_targetSize = o_targetSize;
            cameraController.m_FocalLength = o_FocalLength;
            cameraController.m_FocalSize = o_FocalSize;
            cameraController.m_MaxBlurSize = o_MaxBlurSize;
            cameraController.m_Aperture = o_Aperture;
        }
        /// <summary>
        /// SetWalk, SetVehicle, SetCitizen and SetAnimal are called by name through Invoke in
        /// SetMode, so renaming any of them breaks those calls.
        /// </summary>
        private void SetWalk()
        {
            cameraController.enabled = false;
            camFreewalk.StartWalk();
        }

        private void SetVehicle()
        {
            cameraController.enabled = false;
            camVehicle.StartFollow();
        }

        private void SetCitizen()
        {
            cameraController.enabled = false;
            camCitizen.StartFollow();
        }

        private void SetAnimal()
        {
            cameraController.enabled = false;
            camAnimal.StartFollow();
        }

        /// <summary>
        /// i_target is the id to follow in modes 2 to 4, and 0 means none was found. Focus values
        /// are saved only on the way out of mode 0 and restored only on the way back, so moves
        /// between non-zero modes keep the first saved copy.
        /// </summary>
        public void SetMode(ushort newCameraMode, uint i_target = 0)
        {

            var timeToSet = 0.0f;
            if (cameraMode == 0 && newCameraMode != 0)
            {
                o_currentSize = cameraController.m_currentSize;
                o_targetSize = cameraController.m_targetSize;
                o_FocalLength = cameraController.m_FocalLength;
                o_FocalSize = cameraController.m_FocalSize;
                o_MaxBlurSize = cameraController.m_MaxBlurSize;
                o_Aperture = cameraController.m_Aperture;
                timeToSet = wTimeToSet;
                SetFocal();
                HideUI(true);
                // With false, SetCarDrive leaves drive set-up without calling SetMode again; only
                // entering set-up calls back into SetMode.
                SetCarDrive(true, false);
            }
            else if (cameraMode != 0 && newCameraMode == 0)
            {
                ResumeFocal();
                HideUI(false);
            }

            uiPanel.setCurrTargetInfoText();

            // Every helper is stopped before one is started, so at most one of them runs
            // afterwards.
            camVehicle.StopFollow();
            camCitizen.StopFollow();
            camAnimal.StopFollow();
            camFreewalk.StopWalk();

            if (newCameraMode == 0)//play/free camera
            {
                cameraController.enabled = true;
                isOnWalkThrough = false;
                camera.fieldOfView = originalFieldOfView;
                UnityEngine.Cursor.visible = true;

                //hide,show label
                uiPanel.exitLabel.Hide();
                uiPanel.currTargetInfoLabelA.Hide();
                uiPanel.currTargetInfoLabelB.Hide();
                uiPanel.currTargetInfoLabelC.Hide();
            }
            else if (newCameraMode == 1)//walking
            {
                isOnWalkThrough = false;
                // The walk starts after timeToSet, so by then cameraMode has already been set to 1
                // at the end of this method.
                Invoke("SetWalk", timeToSet);

                //hide,show label
                uiPanel.exitLabel.Show();
                uiPanel.currTargetInfoLabelA.Hide();
                uiPanel.currTargetInfoLabelB.Hide();
                uiPanel.currTargetInfoLabelC.Hide();
            }
            else if (newCameraMode == 2)//vehicle
            {
                //hide,show label
                uiPanel.exitLabel.Show();
                uiPanel.currTargetInfoLabelA.Show();
                uiPanel.currTargetInfoLabelB.Show();
                uiPanel.currTargetInfoLabelC.Show();
                //find vehicle
                if (i_target == 0)
                {
                    // During a walkthrough a missing target does not leave the mode. The mode is
                    // recorded, and a retry is scheduled in 0.5 s with the countdown reset, so the
                    // timer does not also fire.
                    if (isOnWalkThrough)
                    {
                        uiPanel.setColorToCurrTargetInfoText(new Color32(200, 200, 200, 255), new Color32(200, 200, 200, 255), new Color32(200, 200, 200, 255));
                        uiPanel.setCurrTargetInfoText("", "", "No vehicle found");
                        cameraMode = newCameraMode;
                        cityWalkthroughNextChangeTimer = config.walkthroughModeTimer;
                        Invoke("WalkthroughModeSwitchTarget", 0.5f);//fail? again
                        return;
                    }
                    Log.AppendText("Zero id vehicle");
                    // cameraMode is still the old value here, so when coming from the overview
                    // camera, SetMode(0) does not take the restoring branch. ResumeFocal and
                    // HideUI(false) are then called directly.
                    SetMode(0);
                    ResumeFocal();
                    HideUI(false);
                    return;
                }
                else
                {
                    // The vehicle id is cast to ushort; values above 65535 lose their upper bits.
                    camVehicle.SetVehicleId((ushort)i_target);
                    Invoke("SetVehicle", timeToSet);
                }
            }
            else if (newCameraMode == 3)//citizen
            {
                //hide,show label
                uiPanel.exitLabel.Show();
                uiPanel.currTargetInfoLabelA.Hide();
                uiPanel.currTargetInfoLabelB.Hide();
                uiPanel.currTargetInfoLabelC.Show();
                //find citizen
                if (i_target == 0)
                {
                    // Same walkthrough retry as for a missing vehicle.
                    if (isOnWalkThrough)
                    {

                        uiPanel.setColorToCurrTargetInfoText(new Color32(200, 200, 200, 255), new Color32(200, 200, 200, 255), new Color32(200, 200, 200, 255));
                        uiPanel.setCurrTargetInfoText("","", "No citizen found");
                        cameraMode = newCameraMode;
                        cityWalkthroughNextChangeTimer = config.walkthroughModeTimer;
                        Invoke("WalkthroughModeSwitchTarget", 0.5f);//fail? again
                        return;
                    }
                    Log.AppendText("Zero id citizen");
                    SetMode(0);
                    ResumeFocal();
                    HideUI(false);
                    return;
                }
                else
                {
                    camCitizen.SetCitizenId(i_target);
                    Invoke("SetCitizen", timeToSet);
                }
            }
            else if (newCameraMode == 4)//animal
            {
                //hide,show label
                uiPanel.exitLabel.Show();
                uiPanel.currTargetInfoLabelA.Hide();
                uiPanel.currTargetInfoLabelB.Hide();
                uiPanel.currTargetInfoLabelC.Show();
                //find animal
                if (i_target == 0)
                {
                    // Same walkthrough retry as for a missing vehicle.
                    if (isOnWalkThrough)
                    {
                        uiPanel.setColorToCurrTargetInfoText(new Color32(200, 200, 200, 255), new Color32(200, 200, 200, 255), new Color32(200, 200, 200, 255));
                        uiPanel.setCurrTargetInfoText("","", "No animal found");
                        cameraMode = newCameraMode;
                        cityWalkthroughNextChangeTimer = config.walkthroughModeTimer;
                        Invoke("WalkthroughModeSwitchTarget", 0.5f);//fail? again
                        return;
                    }
                    Log.AppendText("Zero id animal");
                    SetMode(0);
                    ResumeFocal();
                    HideUI(false);
                    return;
                }
                else
                {
                    camAnimal.SetAnimalId(i_target);
                    Invoke("SetAnimal", timeToSet);
                }
            }

            // Set last because the branches above compare against the previous mode.
            cameraMode = newCameraMode;
        }

        /// <summary>
        /// m_freeCamera is set only when both the hide-UI option and hide are true, so
        /// HideUI(false) always clears it.
        /// </summary>
        public void HideUI(bool hide)
        {
            if (config.hideUi && hide)
            {
                cameraController.m_freeCamera = true;
            }
            else
            {
                cameraController.m_freeCamera = false;
            }
        }


        #endregion

        #region citywalking
        /// <summary>
        /// The timer is reset before the first switch so the countdown starts at full length. Both
        /// settings panels are closed so they do not cover the view.
        /// </summary>
        public void EnterWalkthroughMode()
        {
            cityWalkthroughNextChangeTimer = config.walkthroughModeTimer;
            isOnWalkThrough = true;
            WalkthroughModeSwitchTarget();
            uiPanel.panelA.isVisible = false;
            uiPanel.panelC.isVisible = false;
        }

        public void WalkthroughModeSwitchTarget()
        {
            // A retry left pending when the user ended the walkthrough does nothing.
            if (!isOnWalkThrough) return;
            uint method;
            // method 0 chooses a citizen or animal, and any other value a vehicle. Random.Range
            // with int bounds excludes max, so exactly one of the max outcomes is 0. For example,
            // citizens plus road and train give max 3 and values 0, 1 or 2: a one in three chance
            // of a citizen or animal.
            if (config.wTargetCitizen || config.wTargetAnimal)
            {
                if (config.wTargetOnRoad || config.wTargetTrain || config.wTargetMetro || config.wTargetShip || config.wTargetPlane || config.wTargetBicycle)
                {
                    int max = 1;
                    if (config.wTargetOnRoad) max++;
                    if (config.wTargetTrain) max++;
                    if (config.wTargetMetro) max++;
                    if (config.wTargetShip) max++;
                    if (config.wTargetPlane) max++;
                    if (config.wTargetBicycle) max++;

                    method = (uint)UnityEngine.Random.Range(0, max);
                }
                else
                    method = 0;
            }
            else if (config.wTargetOnRoad || config.wTargetTrain || config.wTargetMetro || config.wTargetShip || config.wTargetPlane || config.wTargetBicycle)
            {
                method = 1;
            }
            else
            {
                // With no target type enabled the walkthrough ends, but the current camera mode is
                // kept.
                isOnWalkThrough = false;
                return;//after change to freecam off
            }

            if (method != 0)
            {
                // If picking a target or switching mode throws, the camera falls back to mode 0.
                try
                {
                    SetMode(2, camVehicle.GetRandomVehicle());
                }
                catch
                {
                    SetMode(0);
                    Log.AppendText("The targeted vehicle is invalid.");
                }
            }
            else
            {
                try
                {
                    // When both citizens and animals are enabled, each is picked with even odds,
                    // because Range(0, 2) returns 0 or 1.
                    if (config.wTargetCitizen && !config.wTargetAnimal)
                        SetMode(3, camCitizen.GetRandomCitizen());
                    else if (!config.wTargetCitizen && config.wTargetAnimal)
                        SetMode(4, camAnimal.GetRandomAnimal());
                    else if (UnityEngine.Random.Range(0, 2) == 0)
                        SetMode(3, camCitizen.GetRandomCitizen());//citizen
                    else
                        SetMode(4, camAnimal.GetRandomAnimal());//animal
                }
                catch
                {
                    SetMode(0);
                    Log.AppendText("The targeted citizen is invalid.");
                }
            }
        }
        #endregion

        #region update walk
        /// <summary>
        /// Manual walkthrough stops the countdown entirely. Otherwise, with a 10 s timer and 0.02 s
        /// frames, a switch comes after about 500 frames, and the timer is then reset to full.
        /// </summary>
        private void UpdateCityWalkthrough()
        {
            if (isOnWalkThrough)
            {
                if (config.walkthroughModeManual) return;
                cityWalkthroughNextChangeTimer -= Time.deltaTime;
                if (cityWalkthroughNextChangeTimer <= 0)
                {
                    cityWalkthroughNextChangeTimer = config.walkthroughModeTimer;

                    WalkthroughModeSwitchTarget();
                }
            }
        }
        #endregion

        #region ui
        /// <summary>
        /// In mode 0, opening a tab also leaves drive set-up; in a camera mode, SetMode has already
        /// left it.
        /// </summary>
        public void ShowGeneralSetting()
        {
            uiCurrTab = 1;
            uiPanel.panelA.isVisible = true;
            uiPanel.panelB.isVisible = false;
            uiPanel.panelC.isVisible = false;
            if (cameraMode == 0) SetCarDrive(true, false);
        }
        public void ShowRoadSetting()
        {
            uiCurrTab = 3;
            uiPanel.panelA.isVisible = false;
            uiPanel.panelB.isVisible = false;
            uiPanel.panelC.isVisible = true;
            if (cameraMode == 0) SetCarDrive(true, false);
        }

        /// <summary>
        /// manual_set true writes in_set_drive directly; false flips the current value. Entering
        /// set-up calls SetMode(0), which from a camera mode takes the restore branch and does not
        /// call SetCarDrive again.
        /// </summary>
        public void SetCarDrive(bool manual_set = false, bool in_set_drive = false)
        {
            if (manual_set) inSetDrive = in_set_drive;
            else inSetDrive = !inSetDrive;

            if (inSetDrive)
            {
                uiCurrTab = 2;
                SetMode(0);
                // Set-up uses its own tool on the GameController object. The else branch destroys
                // it and, when set-up had it, puts DefaultTool back.
                uiTool = GameObject.FindWithTag("GameController").AddComponent<UiTool>();
                driveVehicle.InitDriveSet();
            }
            else
            {
                // Label D is cleared to white and hidden on every exit from set-up.
                uiPanel.setColorToCurrTargetInfoTextD(new Color32(255, 255, 255, 255));
                uiPanel.setCurrTargetInfoTextD();
                uiPanel.currTargetInfoLabelD.Hide();

                if (uiTool != null)
                    GameObject.FindWithTag("GameController").AddComponent<DefaultTool>();
                Destroy(uiTool);
                uiTool = null;
                driveVehicle.EscapeDriveSet();
                // The path mesh is kept while a drive is running.
                if (!inCarDrive)
                    driveVehicle.RemovePathMesh();
            }
        }

        /// <summary>
        /// Schedules HideLabelD after t seconds. If a drive has started by then, the label is left
        /// as it is.
        /// </summary>
        public void invokeLabelDHide(float t)
        {
            Invoke("HideLabelD", t);
        }
        private void HideLabelD()
        {
            if (!inCarDrive)
            {
                uiPanel.setColorToCurrTargetInfoTextD(new Color32(255, 255, 255, 255));
                uiPanel.setCurrTargetInfoTextD();

                uiPanel.currTargetInfoLabelD.Hide();
            }
        }

        #endregion
    }
}
