/*
 * Defines a game tool that turns the player's hover and clicks in the world into calls on the main
 * mod instance's drive vehicle. Hovering over a building or net segment calls a position setter
 * with false, and a left click on one calls it with true. A right click clears the path, and
 * disabling the tool calls SetCarDrive(true, false) on the main instance. Vehicles, citizens and
 * transport lines are excluded from hover picking, and no segment flags are ignored.
 */
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.IO;
using ColossalFramework.Math;
using ColossalFramework.Plugins;
using ColossalFramework.UI;
using ICities;
using System;
using UnityEngine;

namespace CityDrive.Ui
{
    public class UiTool : DefaultTool
    {
        CityDrive mainInstance;
        InstanceID lastId;

        protected override void Awake()
        {
            // The static CityDrive.thisInstance must already be assigned when the tool is created,
            // because every later handler goes through mainInstance.
            mainInstance = CityDrive.thisInstance;

            base.Awake();
        }

        protected override void OnDisable()
        {
            mainInstance.SetCarDrive(true, false);
        }

        public override NetSegment.Flags GetSegmentIgnoreFlags(out bool NameOnly)
        {
            NameOnly = false;

            // Returning no flags means no segment is skipped, so every road segment can be
            // hovered.
            return 0;
        }

        public override Vehicle.Flags GetVehicleIgnoreFlags()
        {
            // Setting every flag bit excludes all vehicles from hover picking; the two overrides
            // below do the same for citizens and transport lines.
            return ~(Vehicle.Flags)0;
        }

        public override CitizenInstance.Flags GetCitizenIgnoreFlags()
        {
            return ~(CitizenInstance.Flags)0;
        }

        public override TransportLine.Flags GetTransportIgnoreFlags()
        {
            return ~(TransportLine.Flags)0;
        }

        void HandleLeftClick()
        {
            if (m_hoverInstance.Type == InstanceType.Building)
            {
                mainInstance.driveVehicle.SetBuildingPosition(m_hoverInstance, true);
            }

            if (m_hoverInstance.Type == InstanceType.NetSegment)
            {
                mainInstance.driveVehicle.SetSegmentPosition(m_hoverInstance, true);
            }
        }

        void HandleRightClick()
        {
            mainInstance.driveVehicle.ClearPath();
        }

        /// <summary>
        /// lastId remembers the previous hover target, so each setter or NullMouseOver runs once
        /// when the target changes, not on every GUI event.
        /// </summary>
        private void MouseOver()
        {
            if (m_hoverInstance == default(InstanceID))
            {
                if (lastId != m_hoverInstance)
                {
                    mainInstance.driveVehicle.NullMouseOver();
                }

                lastId = m_hoverInstance;

                return;
            }

            if (lastId != m_hoverInstance && m_hoverInstance.Type == InstanceType.Building)
            {
                mainInstance.driveVehicle.SetBuildingPosition(m_hoverInstance, false);
            }

            if (lastId != m_hoverInstance && m_hoverInstance.Type == InstanceType.NetSegment)
            {
                mainInstance.driveVehicle.SetSegmentPosition(m_hoverInstance, false);
            }

            lastId = m_hoverInstance;
        }

        protected override void OnToolGUI(Event e)
        {
            if (Event.current.type == EventType.MouseDown)
            {
                // A left click with nothing under the cursor is ignored. A right click clears the
                // path even when nothing is hovered.
                if (Event.current.button == 0 && !m_hoverInstance.IsEmpty)
                {
                    HandleLeftClick();
                }
                if (Event.current.button == 1)
                {
                    HandleRightClick();
                }
            }

            // Runs on every GUI event, after any click has been handled.
            MouseOver();
        }

    }
}
