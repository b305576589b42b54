/*
 * Puts the shared game camera on one animal's citizen instance and moves it there every frame.
 * GetRandomAnimal finds a candidate id and SetAnimalId stores it. StartFollow must then run,
 * because it turns the model height and the configured view mode into the offset fields and sets
 * following. Update reads the same view mode again each frame, so the offsets and the placement
 * both depend on the config value at those times. When the instance no longer passes IsAnimal,
 * Update hands control to the CityDrive instance, which picks a new walkthrough target or switches
 * to Mode.Disabled. StopFollow and ReleaseCameraControl only reset fields and never move the
 * camera.
 */
using ColossalFramework;
using UnityEngine;
using System;

namespace CityDrive.Cam
{
    /// <summary>
    /// Follows one animal, a citizen instance whose AI is an animal AI, with the shared camera.
    /// Each frame Update places the camera from the instance's smoothed position and rotation while
    /// following is true, using first person when viewMode is 1 and third person otherwise.
    /// </summary>
    public class CamAnimal : MonoBehaviour
    {
        /// <summary>
        /// The running CityDrive instance, which supplies the config, the walkthrough state and
        /// mode switching.
        /// </summary>
        CityDrive mainInstance;

        /// <summary>
        /// This is an index into the citizen instance buffer, and Update casts it to ushort.
        /// </summary>
        public uint i_animal;

        /// <summary>
        /// This gates all of Update. StartFollow sets it and StopFollow clears it, unless the id is
        /// 0.
        /// </summary>
        public bool following;

        private Camera camera;
        private CitizenManager citizenManager;

        /// <summary>
        /// These are first-person distances along the animal's own forward and up axes, derived
        /// from its height in StartFollow.
        /// </summary>
        private float cameraOffsetForward = 0f;
        private float cameraOffsetUp = 0f;

        /// <summary>
        /// These are accumulated first-person mouse deltas. The up offset is clamped to ±90 before
        /// sensitivity is applied.
        /// </summary>
        private float lookAtOffsetLeft = 0f;
        private float lookAtOffsetUp = 0f;

        private float v_height;

        /// <summary>
        /// These are third-person base values. Update multiplies them by tpvOffsetDistance and
        /// tpvOffsetV, so a base of 2 and an offset of 2 place the camera 4 units out.
        /// </summary>
        private float tpvBaseDistance;
        private float tpvBaseV;

        public float nearClipOnFpv = 0.3f;
        public float nearClipOnTpv = 1f;

        private float tpvOffsetDistance = 2f;
        /// <summary>
        /// This angle is in radians around the animal. At 3.14 the orbit vector is about cos π = -1
        /// along forward, which puts the camera behind the animal.
        /// </summary>
        private float tpvOffsetH = 3.14f;
        private float tpvOffsetV = 1.7f;

        /// <summary>
        /// The camera and the CityDrive instance are captured at creation, so both must exist
        /// before this component is added.
        /// </summary>
        public CamAnimal()
        {
            mainInstance = CityDrive.thisInstance;
            camera = CityDrive.camera;
            citizenManager = Singleton<CitizenManager>.instance;
        }

        /// <summary>
        /// Only stores the instance id; offsets are set up later by StartFollow.
        /// </summary>
        public void SetAnimalId(uint i)
        {
            this.i_animal = i;
        }

        /// <summary>
        /// Reads the animal's model height first, because every vertical offset below is a
        /// fraction of it.
        /// </summary>
        public void StartFollow()
        {
            // This requires i_animal to name a live instance with an Info. For a height of 1.0,
            // first person gives 0.5 forward and 0.9 up.
            this.v_height = citizenManager.m_instances.m_buffer[i_animal].Info.m_height;

            if (mainInstance.config.viewMode == 1U)
            {   // first person view
                this.cameraOffsetForward = v_height * 0.5f;
                this.cameraOffsetUp = v_height * 0.9f;
                this.camera.nearClipPlane = nearClipOnFpv;
            }
            else
            {   // third person view
                this.tpvBaseDistance = 2f;
                // For a height of 1.0 the base is 0.9, so the default tpvOffsetV of 1.7 puts the
                // camera about 1.53 above the animal.
                this.tpvBaseV = v_height * 0.9f;
                this.camera.nearClipPlane = nearClipOnTpv;
                if (mainInstance.config.viewMode == 2U)
                {
                    this.tpvOffsetDistance = 2f;
                    this.tpvOffsetH = 3.14f;
                    this.tpvOffsetV = 1.7f;
                }
                else
                {   // walkthrough mode: each target is seen from a random side
                    // This gives a real distance of 4 to 8 (2 × 2..4), any angle on the full
                    // circle, and a height of 1 to 2.5 times the base.
                    this.tpvOffsetDistance = UnityEngine.Random.Range(2f, 4f);
                    this.tpvOffsetH = UnityEngine.Random.Range(0f, 6.28f);
                    this.tpvOffsetV = UnityEngine.Random.Range(1f, 2.5f);
                }
            }

            following = true;

            // Clearing these makes every new follow start by looking straight ahead.
            this.lookAtOffsetLeft = 0f;
            this.lookAtOffsetUp = 0f;
        }

        public void StopFollow()
        {
            // Id 0 means no animal, so nothing is reset and following keeps its value.
            if (this.i_animal == 0)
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
                ushort instanceId = (ushort)i_animal;
                CitizenInstance instanceData = citizenManager.m_instances.m_buffer[instanceId];

                // When the animal is gone, walkthrough moves on to a new target and any other mode
                // returns to the overview camera.
                if (!IsAnimal(instanceData))
                {
                    if (mainInstance.isOnWalkThrough)
                    {
                        // The timer is reset before switching, so the new target gets a full
                        // walkthrough period.
                        mainInstance.cityWalkthroughNextChangeTimer = mainInstance.config.walkthroughModeTimer;
                        mainInstance.WalkthroughModeSwitchTarget();
                    }
                    else
                    {
                        mainInstance.SetMode(Mode.Disabled, 0u);
                    }
                    return;
                }

                Vector3 targetAim;
                Quaternion targetRotation;
                instanceData.GetSmoothPosition(instanceId, out targetAim, out targetRotation);

                Vector3 cameraForward = targetRotation * Vector3.forward;
                Vector3 cameraUp = targetRotation * Vector3.up;
                Vector3 cameraLeft = targetRotation * Vector3.left;

                if (mainInstance.config.viewMode == 1u)
                {   // first person view
                    targetAim = targetAim + cameraForward * cameraOffsetForward + cameraUp * cameraOffsetUp;
                    camera.transform.position = targetAim;

                    // The previous rotation is kept so that the new one can be eased from it at
                    // the end.
                    Quaternion lastRot = camera.transform.rotation;
                    // This sets a base heading 10 units ahead of the animal, and the mouse offsets
                    // below turn relative to it.
                    camera.transform.LookAt(targetAim + cameraForward * 10f, Vector3.up);

                    if (mainInstance.config.enableControlOnFollow)
                    {
                        if (Input.GetMouseButtonDown(1))
                        {
                            lookAtOffsetLeft = 0f;
                            lookAtOffsetUp = 0f;
                        }
                        // The offset accumulates, so it persists across frames relative to the
                        // animal's heading. A mouse X of +5 makes the offset -5, and below that
                        // gives yaw +5 × sensitivity.
                        this.lookAtOffsetLeft -= Input.GetAxis("Mouse X");
                        this.lookAtOffsetUp = Mathf.Clamp(lookAtOffsetUp - Input.GetAxis("Mouse Y") * (mainInstance.config.invertYAxis ? -1 : 1), -90f, 90f);
                        Cursor.visible = false;
                    }
                    else
                    {
                        Cursor.visible = true;
                    }

                    float left = camera.transform.localEulerAngles.y - lookAtOffsetLeft * mainInstance.config.cameraSensitivity;
                    float up = camera.transform.localEulerAngles.x - lookAtOffsetUp * mainInstance.config.cameraSensitivity * (mainInstance.config.invertYAxis ? -1 : 1);
                    camera.transform.localEulerAngles = new Vector3(up, left, 0);
                    // The step is deltaTime × 3, which is 0.05 at 60 fps. The camera therefore
                    // closes 5% of the turn each frame, which damps jerks in the animal's heading.
                    camera.transform.rotation = Quaternion.Slerp(lastRot, camera.transform.rotation, Time.deltaTime * 3f);
                }
                else
                {   // third person view, orbiting on a circle around the animal
                    // Only mode 2 can be steered with the mouse. A random walkthrough view stays
                    // where StartFollow put it.
                    if (mainInstance.config.viewMode == 2u && mainInstance.config.enableControlOnFollow)
                    {
                        if (Input.GetMouseButtonDown(1))
                            ReleaseCameraControl();
                        // With sensitivity 1, a mouse X of 10 turns the orbit by 0.4 rad.
                        this.tpvOffsetH -= Input.GetAxis("Mouse X") * mainInstance.config.cameraSensitivity * 0.04f;
                        // The clamp keeps the camera height between 0.5 and 2 times tpvBaseV.
                        this.tpvOffsetV = Mathf.Clamp(tpvOffsetV + Input.GetAxis("Mouse Y") * mainInstance.config.cameraSensitivity * 0.04f * (mainInstance.config.invertYAxis ? -1 : 1), 0.5f, 2);
                        Cursor.visible = false;
                    }
                    else
                    {
                        Cursor.visible = true;
                    }

                    float tpvDistance = tpvBaseDistance * tpvOffsetDistance;
                    float tpvV = tpvBaseV * tpvOffsetV;
                    // This is a unit vector in the animal's forward/left plane. An angle of 0 is
                    // in front, π/2 is to the left and π is behind.
                    Vector3 around = cameraForward * (float)Math.Cos(tpvOffsetH) + cameraLeft * (float)Math.Sin(tpvOffsetH);
                    camera.transform.position = targetAim + around * tpvDistance + cameraUp * tpvV;
                    // The aim point sits 0.8 of the model height above the animal's origin, so the
                    // camera looks at its body and not its feet.
                    camera.transform.LookAt(targetAim + cameraUp * (v_height * 0.8f), Vector3.up);
                }

                // This is applied every frame, so config changes take effect while following.
                camera.fieldOfView = mainInstance.config.fieldOfView;
            }
        }

        private bool IsAnimal(CitizenInstance instance)
        {
            // The Created flag rejects freed slots, and the AI check rejects slots that were
            // reused for a non-animal instance.
            return (instance.m_flags & CitizenInstance.Flags.Created) != CitizenInstance.Flags.None && instance.Info != null && instance.Info.m_citizenAI is AnimalAI;
        }

        /// <summary>
        /// Returns the instance id of a living animal, searching from a random start,
        /// or 0 if the city has none.
        /// </summary>
        public uint GetRandomAnimal()
        {
            if (citizenManager.m_instanceCount == 0)
            {
                return 0;
            }
            int cnt = citizenManager.m_instances.m_buffer.Length;
            // The scan starts at a random index and wraps, visiting each slot once. With cnt 65536
            // and start 65530, n = 6 gives i = 0, which is skipped because 0 means no animal.
            int start = UnityEngine.Random.Range(0, cnt);
            for (int n = 0; n < cnt; n++)
            {
                int i = (start + n) % cnt;
                if (i != 0 && IsAnimal(citizenManager.m_instances.m_buffer[i]))
                {
                    return (uint)i;
                }
            }
            return 0;
        }

        public void ReleaseCameraControl()
        {
            // These are the same defaults as the field initialisers and as StartFollow in mode 2.
            lookAtOffsetLeft = 0f;
            lookAtOffsetUp = 0f;
            tpvOffsetDistance = 2f;
            tpvOffsetH = 3.14f;
            tpvOffsetV = 1.7f;
        }
    }
}
