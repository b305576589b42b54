/*
 * Drives the game camera to follow one citizen who is riding in a vehicle, either from the
 * citizen's eyes (view mode 1) or from an orbit around them (mode 2 for auto drive, any other mode
 * for walkthrough). StartFollow must run before Update, since it reads the citizen's height and
 * sets the offsets Update uses each frame. Update reads the citizen's smoothed position and
 * rotation from CitizenManager, places and turns the camera, and applies mouse and key input
 * through the two UpdateCameraPosition methods. When the citizen leaves the vehicle, is blown or
 * panics, control goes back to CityDrive, which picks another target or disables the mode.
 * GetRandomCitizen supplies targets that meet the same vehicle rules.
 */
using ColossalFramework;
using ColossalFramework.UI;
using ICities;
using UnityEngine;
using System;
using System.Timers;
using System.Xml.Serialization;

namespace CityDrive.Cam
{
    public class CamCitizen : MonoBehaviour
    {
        CityDrive mainInstance;

        /// <summary>
        /// Index into CitizenManager's citizen buffer; StopFollow treats 0 as "no citizen", and
        /// GetRandomCitizen returns 0 when it finds none.
        /// </summary>
        public uint i_citizen;

        public bool following;

        private Camera camera;
        private CitizenManager citizenManager;

        private float cameraOffsetForward = 0f;
        private float cameraOffsetUp = 0f;
        private float cameraOffsetLeft = 0f;

        private float lookAtOffsetLeft = 0f;
        private float lookAtOffsetUp = 0f;

        /// <summary>
        /// Citizen model height, read in StartFollow; first-person eye height and the third-person
        /// heights are all scaled from it.
        /// </summary>
        private float v_height;

        /// <summary>
        /// Base values that the tpvOffset fields multiply, so the real orbit distance is
        /// tpvBaseDistance * tpvOffsetDistance.
        /// </summary>
        private float tpvBaseDistance;
        private float tpvBaseV;

        public float nearClipOnFpv = 0.5f;
        public float nearClipOnTpv = 1f;

        /// <summary>
        /// Orbit settings: distance factor, horizontal angle in radians around the citizen, and
        /// height factor. An angle of 3.14 (about pi) gives cos near -1 and sin near 0, which puts
        /// the camera directly behind the citizen.
        /// </summary>
        private float tpvOffsetDistance = 2f;
        private float tpvOffsetH = 2.8f;
        private float tpvOffsetV = 1.7f;

        /// <summary>
        /// Takes the main instance and camera from CityDrive's static fields, so those must be set
        /// before this component is created.
        /// </summary>
        public CamCitizen()
        {
            mainInstance = CityDrive.thisInstance;
            camera = CityDrive.camera;
            citizenManager = Singleton<CitizenManager>.instance;
        }

        public void SetCitizenId(uint i)
        {
            this.i_citizen = i;
        }

        /// <summary>
        /// Reads the citizen's height and sets the offsets for the current view mode; Update uses
        /// these each frame, so call SetCitizenId first and then this.
        /// </summary>
        public void StartFollow()
        {
            this.v_height = citizenManager.m_citizens.m_buffer[i_citizen].GetCitizenInfo(i_citizen).m_height;

            if (mainInstance.config.viewMode == 1U)
            {   // first person view
                this.cameraOffsetForward = 0.2f;
                this.cameraOffsetUp = v_height * 0.9f;
                this.cameraOffsetLeft = 0f;
                this.camera.nearClipPlane = nearClipOnFpv;
            }
            else
            {   // third person view
                this.tpvBaseDistance = 2f;
                this.tpvBaseV = v_height * 0.9f;
                this.camera.nearClipPlane = nearClipOnTpv;
                if (mainInstance.config.viewMode == 2U)
                {   // auto drive mode
                    this.tpvOffsetDistance = 2f;
                    this.tpvOffsetH = 3.14f;
                    this.tpvOffsetV = 1.7f;
                }
                else
                {   // walkthrough mode
                    // Walkthrough picks a random orbit on each new target: distance factor 2 to 4,
                    // any angle around the full circle, height factor 1 to 2.5. These values are
                    // not clamped, because only auto drive mode runs the clamping input code.
                    this.tpvOffsetDistance = UnityEngine.Random.Range(2f, 4f);
                    this.tpvOffsetH = UnityEngine.Random.Range(0f, 6.28f);
                    this.tpvOffsetV = UnityEngine.Random.Range(1f, 2.5f);
                }
            }

            following = true;

            this.lookAtOffsetLeft = 0f;
            this.lookAtOffsetUp = 0f;

            // print info
            this.SetInfoToLabel(this.i_citizen);
        }

        public void StopFollow()
        {
            // With no citizen set, nothing is reset and the following flag is left unchanged.
            if (this.i_citizen == 0)
            {
                return;
            }
            
            this.lookAtOffsetLeft = 0f;
            this.lookAtOffsetUp = 0f;

            following = false;
        }

        public void Update()
        {
            if (following)
            {
                // A citizen is linked to its moving instance by index, and the position and flags
                // come from that instance.
                ushort instanceId = citizenManager.m_citizens.m_buffer[i_citizen].m_instance;
                CitizenInstance instanceData = citizenManager.m_instances.m_buffer[instanceId];

                // Following stops once the instance is not in a vehicle, or is blown or panicking.
                // This is the same test GetRandomCitizen uses to choose targets.
                if ((instanceData.m_flags & CitizenInstance.Flags.InVehicle) == CitizenInstance.Flags.None ||
                    (instanceData.m_flags & CitizenInstance.Flags.Blown) != CitizenInstance.Flags.None ||
                    (instanceData.m_flags & CitizenInstance.Flags.Panicking) != CitizenInstance.Flags.None)
                {
                    if (mainInstance.isOnWalkThrough)
                    {
                        // Resets the walkthrough countdown before switching, so the new target
                        // gets a full timer period.
                        mainInstance.cityWalkthroughNextChangeTimer = mainInstance.config.walkthroughModeTimer;
                        mainInstance.WalkthroughModeSwitchTarget();
                    }
                    else
                    {
                        mainInstance.SetMode(Mode.Disabled, 0u);
                    }
                    return;
                }

              
                Vector3 targetAim = Vector3.zero;
                Quaternion targetRotation = Quaternion.identity;
                // Smoothed position and rotation; the rotation also orients the camera offsets
                // below, so they turn with the vehicle.
                instanceData.GetSmoothPosition(instanceId, out targetAim, out targetRotation);

                Vector3 cameraForward = targetRotation * Vector3.forward;
                Vector3 cameraUp = targetRotation * Vector3.up;
                Vector3 cameraLeft = targetRotation * Vector3.left;

                if (mainInstance.config.viewMode == 1u)
                {   // first person view

                    float lerpSpeed = 3f;

                    // set position
                    targetAim = targetAim 
                        + (cameraForward * cameraOffsetForward
                        + cameraUp * cameraOffsetUp
                        + cameraLeft * cameraOffsetLeft);

                    camera.transform.position = targetAim;

                    // set direction
                    Vector3 lookAt = targetAim + targetRotation * Vector3.forward * 10f;

                    Quaternion lastRot = camera.transform.rotation;
                    camera.transform.LookAt(lookAt, Vector3.up);

                    if (mainInstance.config.enableControlOnFollow)
                    {
                        // reset offset to look forward
                        if (Input.GetMouseButtonDown(1))
                        {
                            lookAtOffsetLeft = 0f;
                            lookAtOffsetUp = 0f;
                        }

                        this.UpdateCameraPosition();
                        Cursor.visible = false;
                    }
                    else
                    {
                        Cursor.visible = true;
                    }

                    // Mouse look is applied as Euler offsets on top of the forward LookAt. Only
                    // the pitch offset is negated, so the sign of lookAtOffsetUp decides whether
                    // the view tilts up or down, and the LookAt pitch of a slope is kept.
                    float left = camera.transform.localEulerAngles.y - lookAtOffsetLeft * mainInstance.config.cameraSensitivity;
                    float up = camera.transform.localEulerAngles.x;
                    up -= lookAtOffsetUp * mainInstance.config.cameraSensitivity * (mainInstance.config.invertYAxis ? -1 : 1);

                    camera.transform.localEulerAngles = new Vector3(up, left, 0);

                    // Blends from last frame's rotation at 3 * deltaTime per frame, which damps
                    // both mouse jitter and sudden vehicle turns.
                    camera.transform.rotation = Quaternion.Slerp(lastRot, camera.transform.rotation, Time.deltaTime * lerpSpeed);

                }
                else
                {
                    // third person view

                    float lerpSpeed = 1f;

                    if (mainInstance.config.viewMode == 2u)
                    {
                        // auto drive mode
                        if (mainInstance.config.enableControlOnFollow)
                        {
                            // A faster blend rate with user control enabled; the value is not read
                            // later in this branch.
                            lerpSpeed = 10f;
                            this.UpdateCameraPositionForTpv();
                            Cursor.visible = false;
                        }
                        else
                        {
                            Cursor.visible = true;
                        }
                    }
                    else
                    {
                        // walkthrough mode
                        Cursor.visible = true;
                    }

                    // With the auto drive defaults and a height of 2: distance 2 * 2 = 4, and tpvV
                    // = 1.8 * 1.7 = 3.06 above the citizen.
                    float tpvDistance = tpvBaseDistance * tpvOffsetDistance;
                    float tpvV = tpvBaseV * tpvOffsetV;

                    // set position
                    targetAim = targetAim + GetCameraOffset4Tpv(cameraForward, cameraUp, cameraLeft, tpvDistance, tpvOffsetH, tpvV);

                    camera.transform.position = targetAim;

                    // set direction
                    Vector3 lookAt = targetAim 
                        + targetRotation * Vector3.forward * (-tpvDistance * (float)Math.Cos(tpvOffsetH))
                        + targetRotation * Vector3.left * (-tpvDistance * (float)Math.Sin(tpvOffsetH))
                        + (-tpvV / 1.2f + v_height * 0.8f) * Vector3.up;

                    Quaternion lastRot = camera.transform.rotation;
                    camera.transform.LookAt(lookAt, Vector3.up);
                }

                // Field of view and the info text colour are set every frame, so config changes
                // take effect while following.
                camera.fieldOfView = mainInstance.config.fieldOfView;
                SetInfoColor();

            }
        }

        /// <summary>
        /// Assumes the citizen's instance index points to a valid slot; a citizen with no instance
        /// reads slot 0.
        /// </summary>
        private CitizenInstance getCurrCitizen(uint i)
        {
            ushort instanceIndex = citizenManager.m_citizens.m_buffer[i].m_instance;
            return citizenManager.m_instances.m_buffer[instanceIndex];
        }
        /// <summary>
        /// Returns a non-null value which indicates id of the citizen found
        /// Or 0 if the city is barren of citizens
        /// </summary>
        public uint GetRandomCitizen()
        {
            // Bails out when no instances exist. Otherwise it scans from a random start to the end
            // of the buffer, then from start - 1 down to 0, and returns the first citizen whose
            // instance passes the vehicle test.
            if (citizenManager.m_instanceCount == 0)
            {
                return 0;
            }
            uint cnt = (uint)(citizenManager.m_citizens.m_buffer.Length);
            // The random start spreads choices across the buffer instead of always returning the
            // lowest index that qualifies.
            uint start = (uint)(UnityEngine.Random.Range(0, cnt - 1));
            for (uint i = start; i < cnt; i++)
            {
                CitizenInstance cit = getCurrCitizen(i);
                if ((cit.m_flags & CitizenInstance.Flags.InVehicle) != CitizenInstance.Flags.None &&
                    (cit.m_flags & CitizenInstance.Flags.Blown) == CitizenInstance.Flags.None &&
                    (cit.m_flags & CitizenInstance.Flags.Panicking) == CitizenInstance.Flags.None)
                {
                    return i;
                }
            }
            //back up random spot
            for(int i = (int)start - 1; i >= 0; i--){
                CitizenInstance cit = getCurrCitizen((uint)i);
                if ((cit.m_flags & CitizenInstance.Flags.InVehicle) != CitizenInstance.Flags.None &&
                    (cit.m_flags & CitizenInstance.Flags.Blown) == CitizenInstance.Flags.None &&
                    (cit.m_flags & CitizenInstance.Flags.Panicking) == CitizenInstance.Flags.None)
                {
                    return (uint)i;
                }
            }
            return 0;
        }

        /** Update offset of camera
         * return true if no need to do further update on this update cycle
         */
        private bool UpdateCameraPositionForTpv()
        {
            // Z and X adjust zoom and skip mouse input for that frame, within the same limits as
            // the wheel below.
            if (Input.GetKey(KeyCode.Z))
            {
                tpvOffsetDistance -= mainInstance.config.cameraSensitivity * 0.2f;
                tpvOffsetDistance = Mathf.Clamp(tpvOffsetDistance, 1, 5);
                return false;
            }
            else if (Input.GetKey(KeyCode.X))
            {
                tpvOffsetDistance += mainInstance.config.cameraSensitivity * 0.2f;
                tpvOffsetDistance = Mathf.Clamp(tpvOffsetDistance, 1, 5);
                return false;
            }
            else if (Input.GetMouseButtonDown(1))
            {
                this.tpvOffsetDistance = 2f;
                this.tpvOffsetH = 3.14f;
                this.tpvOffsetV = 1.7f;
                return true;
            }

            // Mouse movement turns the orbit angle and raises or lowers the camera height, scaled
            // by sensitivity and 0.04.
            this.tpvOffsetH -= Input.GetAxis("Mouse X") * mainInstance.config.cameraSensitivity * 0.04f;
            this.tpvOffsetV += Input.GetAxis("Mouse Y") * mainInstance.config.cameraSensitivity * 0.04f * (mainInstance.config.invertYAxis ? -1 : 1);
            
            if (Input.GetAxis("Mouse ScrollWheel") < 0)
            {
                // zoom out
                this.tpvOffsetDistance += mainInstance.config.cameraSensitivity * 0.2f;
            }
            else if (Input.GetAxis("Mouse ScrollWheel") > 0)
            {
                // zoom in
                this.tpvOffsetDistance -= mainInstance.config.cameraSensitivity * 0.2f;
            }

            // Keeps the distance factor between 1 and 5 (2 to 10 units with the base of 2) and the
            // height factor between 0.5 and 2.
            this.tpvOffsetDistance = Mathf.Clamp(this.tpvOffsetDistance, 1, 5);
            this.tpvOffsetV = Mathf.Clamp(this.tpvOffsetV, 0.5f, 2);

            return false;
        }

        private void UpdateCameraPosition()
        {
            // Gathers raw mouse movement each frame, and Update scales it by sensitivity. Yaw has
            // no limit; pitch is held to plus or minus 90.
            this.lookAtOffsetLeft -= Input.GetAxis("Mouse X");
            this.lookAtOffsetUp -= Input.GetAxis("Mouse Y") * (mainInstance.config.invertYAxis ? -1 : 1);
            this.lookAtOffsetUp = Mathf.Clamp(lookAtOffsetUp, -90f, 90f);
        }
        /// <summary>
        /// Polar offset in the citizen's frame: distance * cos(angle) along forward, distance *
        /// sin(angle) along left, plus a straight vertical lift. Angle 0 is in front of the citizen
        /// and pi is behind.
        /// </summary>
        private Vector3 GetCameraOffset4Tpv(Vector3 forward, Vector3 up, Vector3 left, float distance, float offsetH, float offsetV)
        {
            return forward * distance * (float)Math.Cos(offsetH) + up * offsetV + left * distance * (float)Math.Sin(offsetH);
        }

        /// <summary>
        /// Restores the first-person look offsets and the auto drive orbit defaults.
        /// </summary>
        public void ReleaseCameraControl()
        {
            lookAtOffsetLeft = 0f;
            lookAtOffsetUp = 0f;
            tpvOffsetDistance = 2f;
            tpvOffsetH = 3.14f;
            tpvOffsetV = 1.7f;
        }

        /// <summary>
        /// Shows the name, age group and gender on the panel; the first two text fields are left
        /// empty.
        /// </summary>
        private void SetInfoToLabel(uint i_citizen)
        {
            String currentName = this.citizenManager.GetCitizenName(i_citizen);

            int age = Convert.ToInt32(citizenManager.m_citizens.m_buffer[i_citizen].m_age);
            Citizen.Gender gender = citizenManager.m_citizens.m_buffer[i_citizen].GetCitizenInfo(i_citizen).m_gender;

            mainInstance.uiPanel.setCurrTargetInfoText("", "", currentName + "\n"
                + Citizen.GetAgeGroup(age) + ", " + gender ?? "");
        }
        private void SetInfoColor()
        {
            // Modes below 3 (first person and auto drive) get one colour set when user control is
            // on and another when it is off. Any other mode shows all-white text.
            if(mainInstance.config.viewMode < 3u)
            {
                if (mainInstance.config.enableControlOnFollow)
                {
                    mainInstance.uiPanel.setColorToCurrTargetInfoText((Color)new Color32(0, 200, 220, 255), (Color)new Color32(0, 200, 220, 255), (Color)new Color32(200, 100, 250, 255));
                }
                else
                {
                    mainInstance.uiPanel.setColorToCurrTargetInfoText((Color)new Color32(255, 255, 255, 255), (Color)new Color32(255, 255, 255, 255), (Color)new Color32(200, 200, 200, 255));
                }
            }
            else
            {
                mainInstance.uiPanel.setColorToCurrTargetInfoText((Color)new Color32(255, 255, 255, 255), (Color)new Color32(255, 255, 255, 255), (Color)new Color32(255, 255, 255, 255));
            }
        }
    }
}
