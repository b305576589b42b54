/*
 * Moves the camera as a free walker that stays a set distance above the highest surface beneath
 * it: the detailed terrain, the water level, or a road, transit, beautification or water network
 * found by a downward ray. While walking is on, Update eases the camera toward that height each
 * frame. It turns the view from accumulated mouse movement and moves it with arrow or letter keys
 * at a speed that grows with the ground height. Keys A and D change the shared ground offset
 * setting and keep the UI slider in step with it.
 */
using ColossalFramework;
using ColossalFramework.Math;
using ColossalFramework.UI;
using ICities;
using UnityEngine;
using System;
using System.Timers;
using System.Xml.Serialization;

namespace CityDrive.Cam
{
    public class CamFreewalk : MonoBehaviour
    {
        CityDrive mainInstance;
        public bool walking;

        /// <summary>
        /// Static, so every CamFreewalk shares one camera; each constructor overwrites it with
        /// CityDrive.camera.
        /// </summary>
        private static Camera camera;

        private bool limitSpeedGround = true;

        private float lookAtOffsetLeft = 0f;
        private float lookAtOffsetUp = 0f;

        public float nearClip = 1f;

        public CamFreewalk()
        {
            mainInstance = CityDrive.thisInstance;
            camera = CityDrive.camera;
        }

        public void StartWalk()
        {
            walking = true;
        }

        public void StopWalk()
        {
            walking = false;
        }

        public void Update()
        {
            if (walking) 
            {
                // Water surface counts as ground, so the walker floats on water instead of sinking
                // to the terrain underneath.
                float ground = TerrainManager.instance.SampleDetailHeight(camera.transform.position);
                float water = TerrainManager.instance.WaterLevel(new Vector2(camera.transform.position.x, camera.transform.position.z));
                ground = Mathf.Max(ground, water);

                // The ray starts 1.5 units above the camera, so a road just above the camera's
                // current height is still found.
                Segment3 segment3 = new Segment3(
                    camera.transform.position + new Vector3(0, 1.5f, 0),
                    camera.transform.position + new Vector3(0, -1000f, 0));

                Vector3 rayCastPos4Net = Vector3.zero, rayCastPos4Road = Vector3.zero;
                ushort rayCastSegmentID = 0;
                ushort rayCastNodeID = 0;
                Quaternion targetRotation = Quaternion.identity;

                float lerpSpeed = 3.5f;

                // The non-short-circuit | makes both ray casts run, one for road and public
                // transport networks and one for beautification and water networks, each with its
                // own hit position.
                if (Singleton<NetManager>.instance.RayCast(
                    null,
                    segment3,
                    0f,
                    false,
                    ItemClass.Service.Road,
                    ItemClass.Service.PublicTransport,
                    ItemClass.SubService.None,
                    ItemClass.SubService.None,
                    ItemClass.Layer.Default,
                    ItemClass.Layer.None,
                    NetNode.Flags.None,
                    NetSegment.Flags.None,
                    out rayCastPos4Net,
                    out rayCastSegmentID,
                    out rayCastNodeID)
                    |
                    Singleton<NetManager>.instance.RayCast(
                    null,
                    segment3,
                    0f,
                    false,
                    ItemClass.Service.Beautification,
                    ItemClass.Service.Water,
                    ItemClass.SubService.None,
                    ItemClass.SubService.None,
                    ItemClass.Layer.Default,
                    ItemClass.Layer.None,
                    NetNode.Flags.None,
                    NetSegment.Flags.None,
                    out rayCastPos4Road,
                    out rayCastSegmentID,
                    out rayCastNodeID))
                {
                    // got road
                    ground = Mathf.Max(ground, Mathf.Max(rayCastPos4Net.y, rayCastPos4Road.y));
                }

                // set position
                Vector3 v3 = Vector3.Lerp(
                    camera.transform.position,
                    new Vector3(camera.transform.position.x, ground + mainInstance.config.groundOffset, camera.transform.position.z),
                    0.9f);

                camera.transform.position = v3;

                // set direction
                Vector3 lookAt = v3 + targetRotation * Vector3.forward * 10f;

                Quaternion lastRot = camera.transform.rotation;
                camera.transform.LookAt(lookAt, Vector3.up);

                this.UpdateCameraPosition();

                // After the level LookAt, the pitch angle is 0, so the final pitch is
                // lookAtOffsetUp * sensitivity and the yaw is -lookAtOffsetLeft * sensitivity.
                float left = camera.transform.localEulerAngles.y - lookAtOffsetLeft * mainInstance.config.cameraSensitivity;
                float up = camera.transform.localEulerAngles.x;
                up += lookAtOffsetUp * mainInstance.config.cameraSensitivity * -1;

                camera.transform.localEulerAngles = new Vector3(-up, left, 0);

                // Blends toward the new rotation at 3.5 * deltaTime per frame to smooth the mouse
                // look.
                camera.transform.rotation = Quaternion.Slerp(lastRot, camera.transform.rotation, Time.deltaTime * lerpSpeed);

                // keyboard movement
                float speedLimiter = 1f;
                if (limitSpeedGround)
                {
                    // Higher ground moves faster: ground 100 gives 10x speed, and the range is
                    // clamped to 1x through 256x.
                    speedLimiter *= Mathf.Sqrt(ground);
                    speedLimiter = Mathf.Clamp(speedLimiter, 1f, 256f);
                }

                if (Input.GetKey(KeyCode.UpArrow) || Input.GetKey(KeyCode.S))
                {
                    // Moves along the camera's full forward vector, including pitch. Any height
                    // change this causes is pulled back by the ground lerp on the next frame.
                    camera.transform.position += camera.transform.forward * mainInstance.config.walkingSpeed * speedLimiter * Time.deltaTime;
                }
                else if (Input.GetKey(KeyCode.DownArrow) || Input.GetKey(KeyCode.X))
                {
                    camera.transform.position -= camera.transform.forward * mainInstance.config.walkingSpeed * speedLimiter * Time.deltaTime;
                }
                if (Input.GetKey(KeyCode.LeftArrow) || Input.GetKey(KeyCode.Z))
                {
                    camera.transform.position -= camera.transform.right * mainInstance.config.walkingSpeed * speedLimiter * Time.deltaTime;
                }
                else if (Input.GetKey(KeyCode.RightArrow) || Input.GetKey(KeyCode.C))
                {
                    camera.transform.position += camera.transform.right * mainInstance.config.walkingSpeed * speedLimiter * Time.deltaTime;
                }

                if (Input.GetKey(KeyCode.A))
                {
                    // Changes the shared config value directly, in walking-speed units per second,
                    // kept between 0 and 500. The slider is updated so the panel shows the new
                    // value.
                    mainInstance.config.groundOffset -= mainInstance.config.walkingSpeed * Time.deltaTime;
                    mainInstance.config.groundOffset = Math.Max(0f, mainInstance.config.groundOffset);
                    mainInstance.uiPanel.sliderGroundDistance.value = mainInstance.config.groundOffset;
                }
                else if (Input.GetKey(KeyCode.D))
                {
                    mainInstance.config.groundOffset += mainInstance.config.walkingSpeed * Time.deltaTime;
                    mainInstance.config.groundOffset = Math.Min(500f, mainInstance.config.groundOffset);
                    mainInstance.uiPanel.sliderGroundDistance.value = mainInstance.config.groundOffset;
                }

                camera.fieldOfView = mainInstance.config.fieldOfView;
                camera.nearClipPlane = this.nearClip;

                // Hiding the UI also hides the cursor; the visibility is changed only when it
                // differs from the wanted state.
                if (mainInstance.config.hideUi)
                {
                    if (Cursor.visible)
                    {
                        Cursor.visible = false;
                    }
                }
                else
                {
                    if (!Cursor.visible)
                    {
                        Cursor.visible = true;
                    }
                }
            }
        }

        /// <summary>
        /// Gathers raw mouse movement each frame, and Update scales it by sensitivity. Yaw has no
        /// limit; pitch is held to plus or minus 90.
        /// </summary>
        private void UpdateCameraPosition()
        {
            this.lookAtOffsetLeft -= Input.GetAxis("Mouse X");
            this.lookAtOffsetUp -= Input.GetAxis("Mouse Y") * (mainInstance.config.invertYAxis ? -1 : 1);
            this.lookAtOffsetUp = Mathf.Clamp(lookAtOffsetUp, -90f, 90f);
        }
    }
}
