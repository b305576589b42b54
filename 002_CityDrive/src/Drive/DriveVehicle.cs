/*
 * Lets the player pick a departure building, optional road waypoints and an arrival building,
 * builds a car route leg by leg out of the game's path units, then spawns a passenger car on that
 * route. Mouse-tool calls reach SetBuildingPosition and SetSegmentPosition, which pass a snapped
 * position to CheckTargetPositions. That method asks SetPath for a leg starting at lastPos,
 * previews it and, on a click, splices it onto the chain headed by drivePath. StartDrive hands
 * drivePath to the new vehicle, FinishDrive unspawns the vehicle and releases the chain, and
 * InitDriveSet resets the route state for a new route.
 */
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.UI;
using System;
using System.Collections.Generic;
using UnityEngine;
using CityDrive.Util;
using ColossalFramework.Math;
using static RenderManager;
using ColossalFramework.Plugins;

namespace CityDrive.Drive
{
	/// <summary>
	/// Route state lives in the fields below and is shared by all the mouse callbacks; InitDriveSet
	/// is what returns it to the empty state.
	/// </summary>
	public class DriveVehicle : MonoBehaviour
	{
		 
		private CityDrive mainInstance;
		private VehicleManager vehicleManager;
		private InstanceManager instanceManager;
		private PathManager pathManager;
		private NetManager netManager;
		private SimulationManager simulationManager;
		private BuildingManager buildingManager;

		
		/// <summary>
		/// A default InstanceID means not chosen yet; the methods compare against new InstanceID()
		/// to tell which endpoint the next click sets.
		/// </summary>
		private InstanceID ins_id_departure;
		private InstanceID ins_id_arrive;
		private string name_departure;
		private string name_arrive;
		private string name_dep_dummy = "[Click biulding to set]";
		private string name_arr_dummy = "[Click biulding to set]";
		/// <summary>
		/// Index of the spawned car in the vehicle buffer, 0 while none has been created.
		/// </summary>
		private ushort i_drive_vehicle;
		
		/// <summary>
		/// Sidewalk point of the departure building where the car is spawned; Vector3.zero marks it
		/// as unset.
		/// </summary>
		private Vector3 position_departure = Vector3.zero;

		/// <summary>
		/// Prefab body colour saved by CreateVehicle and written back by FinishDrive, since the
		/// car's colour is set on its Info.
		/// </summary>
		private Color defColor;
		/// <summary>
		/// Head unit of the committed route chain, 0 until a leg is clicked; handed to the vehicle
		/// in StartDrive.
		/// </summary>
		public uint drivePath;

		//path mesh
		private PathMeshBuilder pathMeshBuilder;
		/// <summary>
		/// The single route line object; each draw replaces the reference, so callers remove the
		/// old one first.
		/// </summary>
		private GameObject pathMesh;        
		/// <summary>
		/// End of the committed route and start of the next leg; Vector3.zero until the departure
		/// is clicked.
		/// </summary>
		private Vector3 lastPos = Vector3.zero;

		/// <summary>
		/// What the cursor is over now; its type picks the preview colour.
		/// </summary>
		private InstanceID hoverInstance;
				
		/// <summary>
		/// The drivable list is built before SetInitCar because SetInitCar looks up the configured
		/// car in those arrays.
		/// </summary>
		public DriveVehicle()
		{
			mainInstance = CityDrive.thisInstance;
			vehicleManager = Singleton<VehicleManager>.instance;
			instanceManager = Singleton<InstanceManager>.instance;
			pathManager = Singleton<PathManager>.instance;
			netManager = Singleton<NetManager>.instance;
			simulationManager = Singleton<SimulationManager>.instance;
			buildingManager = Singleton<BuildingManager>.instance;

			GetDrivableVehicleList(
				out mainInstance.drivableVehicleIds,
				out mainInstance.drivableVehicleNames,
				out mainInstance.drivableVehicleListNames
			);
			SetInitCar();
			
			pathMeshBuilder = new PathMeshBuilder();
		}
		/// <summary>
		/// Falls back to the first drivable car when the saved id and name pair isn't in the list,
		/// and saves that choice; at least one drivable car must exist.
		/// </summary>
		public void SetInitCar(bool render = false)
		{
			int index = GetDriveCarIndex(
				mainInstance.drivableVehicleIds,
				mainInstance.drivableVehicleNames,
				mainInstance.config.driveCarId,
				mainInstance.config.driveCarName
			);
			if (index == -1)
			{
				mainInstance.config.driveCarId = mainInstance.drivableVehicleIds[0];
				mainInstance.config.driveCarName = mainInstance.drivableVehicleNames[0];
				mainInstance.SaveConfig();
			}
		}
		/// <summary>
		/// Resets the selection, the UI and the committed path for a new route. The mesh is
		/// destroyed and the committed path units are released here.
		/// </summary>
		public void InitDriveSet()
		{
			ins_id_departure = new InstanceID();
			ins_id_arrive = new InstanceID();
			hoverInstance = new InstanceID();
			position_departure = Vector3.zero;
			lastPos = Vector3.zero;
			name_departure = "";
			name_arrive = "";

			mainInstance.uiPanel.setColorToCurrTargetInfoText(
				new Color32(255, 255, 255, 255),
				new Color32(255, 255, 255, 255),
				new Color32(255, 255, 255, 255)
			);
			mainInstance.uiPanel.currTargetInfoLabelA.Show();
			mainInstance.uiPanel.currTargetInfoLabelB.Show();
			mainInstance.uiPanel.currTargetInfoLabelC.Show();
			mainInstance.uiPanel.setCurrTargetInfoText(
				"",
				"",
				"from: " + name_dep_dummy + "\nto: "
			);

			mainInstance.uiPanel.panelA.isVisible = false;
			mainInstance.uiPanel.panelB.isVisible = true;
			mainInstance.uiPanel.panelC.isVisible = false;

			mainInstance.uiPanel.currTargetInfoLabelD.absolutePosition = new Vector3(740, 56);
			mainInstance.uiPanel.setCurrTargetInfoTextD("");
			mainInstance.uiPanel.startCarDriveButton.isVisible = false;

			mainInstance.uiPanel.SetPreview(mainInstance.config.driveCarId);

			i_drive_vehicle = 0;
			defColor = new Color();
			// The committed chain is released before the handle is cleared so its units go back to
			// the path manager.
			pathManager.ReleasePath(drivePath);
			drivePath = 0;
			RemovePathMesh();
		}
		public void EscapeDriveSet()
		{
			ins_id_departure = new InstanceID();
			ins_id_arrive = new InstanceID();
			hoverInstance = new InstanceID();
			position_departure = Vector3.zero;
			lastPos = Vector3.zero;
			name_departure = "";
			name_arrive = "";

			mainInstance.uiPanel.currTargetInfoLabelA.Hide();
			mainInstance.uiPanel.currTargetInfoLabelB.Hide();
			mainInstance.uiPanel.currTargetInfoLabelC.Hide();
			mainInstance.uiPanel.setCurrTargetInfoText("", "", "");

			mainInstance.uiPanel.panelB.isVisible = false;
			mainInstance.uiPanel.startCarDriveButton.isVisible = false;
		}
		public void FinishDrive()
		{
			// The prefab colour is restored while i_drive_vehicle still points at the car, before
			// the car is unspawned.
			vehicleManager.m_vehicles.m_buffer[i_drive_vehicle].Info.m_color0 = defColor;
			RemovePathMesh();
			vehicleManager.m_vehicles.m_buffer[i_drive_vehicle].Unspawn(i_drive_vehicle);
			// The vehicle took drivePath in StartDrive, so the chain is released here only after
			// the unspawn.
			pathManager.ReleasePath(drivePath);
			drivePath = 0;
		}
		//-------------------- mousetool related ---------------------------------------+
		public void SetBuildingPosition(InstanceID id, bool clicked)
		{
			if (!id.IsEmpty)
			{
				// The building is snapped to a sidewalk point, which SetPath later matches to a
				// road lane with FindPathPosition.
				Vector3 position_tmp_sidewalk = buildingManager.m_buildings.m_buffer[id.Building].CalculateSidewalkPosition(0f, 3);

				hoverInstance = id;

				// A cursor still on the point where the route already ends would give a
				// zero-length leg, so nothing is redrawn.
				if (lastPos == position_tmp_sidewalk)
				{
					return;
				}

				// A click with no departure sets it; CheckTargetPositions then stores the
				// departure position and lastPos but builds no leg.
				if (ins_id_departure == new InstanceID() && clicked)
				{
					ins_id_departure = id;
					name_departure = buildingManager.GetBuildingName(id.Building, id);
					CheckTargetPositions(id, position_tmp_sidewalk, clicked);
					return;
				}

				// Between departure and arrival, a hover previews a leg to this building and a
				// click also makes it the arrival, which ends selection.
				if (ins_id_departure != new InstanceID() && ins_id_arrive == new InstanceID())
				{
					if (clicked)
					{
						ins_id_arrive = id;
						name_arrive = buildingManager.GetBuildingName(id.Building, id);
					}
					CheckTargetPositions(id, position_tmp_sidewalk, clicked);
				}
			}
		}
		public void SetSegmentPosition(InstanceID id, bool clicked)
		{
			if (!id.IsEmpty)
			{
				// Road waypoints count only between departure and arrival; clicking one commits a
				// leg without setting either endpoint.
				if (ins_id_departure != new InstanceID() && ins_id_arrive == new InstanceID())
				{
					NetSegment netSegment = netManager.m_segments.m_buffer[(int)id.NetSegment];
					Vector3 position_tmp_road = Vector3.zero;
					hoverInstance = id;
					// Segments whose AI isn't a RoadBaseAI are ignored.
					if (!(netSegment.Info.m_netAI is RoadBaseAI))
					{
						return;
					}
					for (int i = 0; i < netSegment.Info.m_sortedLanes.Length; ++i)
					{
						int laneIndexInInfo = netSegment.Info.m_sortedLanes[i];
						if (netSegment.Info.m_lanes[laneIndexInInfo].m_laneType == NetInfo.LaneType.Vehicle && netSegment.Info.m_lanes[laneIndexInInfo].m_direction == NetInfo.Direction.Forward)
						{
						position_tmp_road = netManager.m_lanes.m_buffer[(int)netSegment.m_lanes].CalculatePosition(0f);
						}
					}
				// The lane point is snapped onto the segment so the lastPos check below can match
				// a repeat hover on the same segment.
				position_tmp_road = netSegment.GetClosestPosition(position_tmp_road);
				if (lastPos == position_tmp_road)
				{
					return;
				}
				CheckTargetPositions(id, position_tmp_road, clicked);
				}
			}
		}
		public void NullMouseOver()
		{
			// Only while the route is open: the preview is dropped and the committed chain is
			// redrawn in cyan, leaving just the clicked legs on screen.
			if (ins_id_arrive == new InstanceID())
			{
				hoverInstance = new InstanceID();
				RemovePathMesh();
				mainInstance.uiPanel.currTargetInfoLabelD.Hide();
				if (drivePath != 0)
				{
					DrawPathMesh(drivePath, new Color(0.0f, 1.0f, 1.0f, 1.0f), 3f);
				}
			}
		}

		private void CheckTargetPositions(InstanceID id, Vector3 pos, bool clicked)
		{
			mainInstance.uiPanel.currTargetInfoLabelD.Hide();
			// Placeholders fill unset names; with no departure, both lines show placeholders.
			string tmpStrAll = name_departure, tmpStrAll2 = name_arrive;
			if (tmpStrAll == "")
			{
				tmpStrAll = name_dep_dummy;
				tmpStrAll2 = "";
			}
			if (tmpStrAll2 == "")
			{
				tmpStrAll2 = name_arr_dummy;
			}
			mainInstance.uiPanel.setCurrTargetInfoText("", "", "from: " + tmpStrAll + '\n' + "to: " + tmpStrAll2);

			if (id.Type == InstanceType.Building)
			{
				// Vector3.zero as the unset marker means only the first building call sets this,
				// and that call is always the departure click.
				if (position_departure == Vector3.zero)
				{
					position_departure = pos;
					mainInstance.uiPanel.setColorToCurrTargetInfoText(
						new Color32(255, 255, 255, 255),
						new Color32(255, 255, 255, 255),
						new Color32(255, 255, 150, 255)
					);
				}
			}

			// On the departure click lastPos is still zero, so it takes the departure position and
			// the inequality below stops a leg being built to itself.
			if (lastPos == Vector3.zero)
			{
				if (ins_id_departure != new InstanceID())
				{
					lastPos = pos;
				}
			}

			if (lastPos != Vector3.zero && lastPos != pos)
			{
				uint path;
				bool path_pos_s, path_pos_e;
				// SetPath starts the leg at the committed chain's end, or at lastPos while
				// drivePath is still 0.
				if (SetPath(lastPos, pos, out path, out path_pos_s, out path_pos_e))
				{
                    // The game's unit buffer; chains are followed through m_nextPathUnit, and 0
                    // ends a chain.
                    PathUnit[] pathUnits = pathManager.m_pathUnits.m_buffer;
					List<uint> drivePathUnits = new List<uint>();

					RemovePathMesh();
					// The first leg becomes drivePath only on a click. A hover draws it and releases
					// it.
					if (drivePath == 0)
					{
                        Log.AppendText("Starting new path =================");
						if (clicked)
						{
							drivePath = path;
							DrawPathMesh(drivePath, new Color(0.0f, 1.0f, 1.0f, 1.0f), 3f); //path
							lastPos = pos;
						}
						else
						{
							if (hoverInstance.Type == InstanceType.Building)
							{
								DrawPathMesh(path, new Color(0.0f, 1.0f, 0.0f, 1.0f), 3f); //path
							}
							else if (hoverInstance.Type == InstanceType.NetSegment)
							{
								DrawPathMesh(path, new Color(1.0f, 0.2f, 0.0f, 1.0f), 3f); //path
							}
							pathManager.ReleasePath(path);
						}
					}
					else
					{
                        // mode records which splice was made, so the click branch knows which old
                        // units to release and the hover branch knows how to undo it.
                        int mode = 0;
						// The committed chain is collected in order so the last, second-to-last
						// and third-to-last units can be addressed.
						drivePathUnits.Add(drivePath);
						while (pathUnits[drivePathUnits[drivePathUnits.Count-1]].m_nextPathUnit != 0)
						{
							drivePathUnits.Add(pathUnits[drivePathUnits[drivePathUnits.Count - 1]].m_nextPathUnit);
						}

                        Log.AppendText("------------------------");
                        Log.AppendText("drivePathUnits.Count / m_positionCount *: "+ drivePathUnits.Count + " / " + pathUnits[drivePathUnits[drivePathUnits.Count - 1]].m_positionCount);
						// The splice cases mirror where SetPath took the leg's start: the last
						// unit's second-to-last position, or the previous unit's last one when the
						// last unit holds a single position.
						if (pathUnits[drivePathUnits[drivePathUnits.Count - 1]].m_positionCount > 1)
						{
							// With more than 2 positions the unit is cut by 2. For example, 5
							// becomes 3, keeping indices 0 to 2, and the new leg, which starts at
							// old index 3, follows it.
							if (pathUnits[drivePathUnits[drivePathUnits.Count - 1]].m_positionCount > 2)
							{
								//combine at start point in last path unit
								pathUnits[drivePathUnits[drivePathUnits.Count - 1]].m_positionCount -= 2;
								pathUnits[drivePathUnits[drivePathUnits.Count - 1]].m_nextPathUnit = path;
								mode = 1;
                                Log.AppendText("!!* Case 1: ");
							}
							else if (pathUnits[drivePathUnits[drivePathUnits.Count - 1]].m_positionCount == 2 && drivePathUnits.Count > 1)
							{
								//combine at start point in path unit
								pathUnits[drivePathUnits[drivePathUnits.Count - 2]].m_nextPathUnit = path;
								// Case 2: a 2-position last unit, whose first position starts the
								// leg, is skipped by relinking the unit before it; the skipped
								// unit is released on a click.
								mode = 2;
                                Log.AppendText("!!* Case 2: ");
							}
							else
							{
								//in any case unexpected exception
								//send some exception log
								//and reset set process
                                Log.AppendText("!!* Exception happened 1: ");
								// A lone unit of exactly 2 positions can't be spliced, so the leg
								// is dropped and the whole selection starts over.
								pathManager.ReleasePath(path);
								InitDriveSet();
								return;
							}
						}
						else
						{
							// The last unit holds one position, so the leg started at the previous
							// unit's last position.
							if (pathUnits[drivePathUnits[drivePathUnits.Count - 1]].m_positionCount == 1 && drivePathUnits.Count > 1)
							{
								if (pathUnits[drivePathUnits[drivePathUnits.Count - 2]].m_positionCount > 1)
								{
									//combine at end point of KEEPING path
									pathUnits[drivePathUnits[drivePathUnits.Count - 2]].m_positionCount -= 1;
									// Case 3: the previous unit loses that last position, for
									// example 4 becomes 3, and links to the leg that begins there;
									// the one-position unit is released on a click.
									pathUnits[drivePathUnits[drivePathUnits.Count - 2]].m_nextPathUnit = path;
									mode = 3;
                                    Log.AppendText("!!* Case 3: ");
								}
								else if (drivePathUnits.Count > 2)
								{
									//combine at kept end point
									pathUnits[drivePathUnits[drivePathUnits.Count - 3]].m_nextPathUnit = path;
									// Case 4: the previous unit also has no more than one
									// position, so the unit two before the end links to the leg,
									// and both trailing units are released on a click.
									mode = 4;
                                    Log.AppendText("!!* Case 4: ");
								}
								else
								{
									//in any case unexpected exception
									//send some exception log
									//and reset set process
                                    Log.AppendText("!!* Exception happened 2: ");
									pathManager.ReleasePath(path);
									InitDriveSet();
									return;
								}
							}
							else
							{
								//in any case unexpected exception			
								//send some exception log
								//and reset set process
                                Log.AppendText("!!* Exception happened 3: ");
								pathManager.ReleasePath(path);
								InitDriveSet();
								return;
							}
						}
						// A click keeps the splice: lastPos moves to this point and the units cut
						// out of the chain are released.
						if (clicked)
						{
							DrawPathMesh(drivePath, new Color(0.0f, 1.0f, 1.0f, 1.0f), 3f); //path
							lastPos = pos;
							switch (mode)
							{
								case 2:
									pathManager.ReleasePath(drivePathUnits[drivePathUnits.Count - 1]);
									break;
								case 3:
									pathManager.ReleasePath(drivePathUnits[drivePathUnits.Count - 1]);
									break;
								case 4:
									pathManager.ReleasePath(drivePathUnits[drivePathUnits.Count - 1]);
									pathManager.ReleasePath(drivePathUnits[drivePathUnits.Count - 2]);
									break;
								default:
									break;
							}
						}
						else
						{
							// A hover draws the spliced chain as a preview, then undoes the splice
							// and frees the new leg, leaving drivePath as it was.
							if (hoverInstance.Type == InstanceType.Building)
							{
								DrawPathMesh(drivePath, new Color(0.0f, 1.0f, 0.0f, 1.0f), 3f); //path
							}
							else if (hoverInstance.Type == InstanceType.NetSegment)
							{
								DrawPathMesh(drivePath, new Color(1.0f, 0.2f, 0.0f, 1.0f), 3f); //path
							}


							//path tree update
							switch (mode)
							{
								// Each case restores the counts and links it changed, and sets
								// m_nextPathUnit back to 0 on the unit that was last.
								case 1:
									pathUnits[drivePathUnits[drivePathUnits.Count - 1]].m_positionCount += 2;
									pathUnits[drivePathUnits[drivePathUnits.Count - 1]].m_nextPathUnit = 0;
									break;
								case 2:
									pathUnits[drivePathUnits[drivePathUnits.Count - 2]].m_nextPathUnit = drivePathUnits[drivePathUnits.Count - 1];
									pathUnits[drivePathUnits[drivePathUnits.Count - 1]].m_nextPathUnit = 0;
									break;
								case 3:
									pathUnits[drivePathUnits[drivePathUnits.Count - 2]].m_positionCount += 1;
									pathUnits[drivePathUnits[drivePathUnits.Count - 2]].m_nextPathUnit = drivePathUnits[drivePathUnits.Count - 1];
									pathUnits[drivePathUnits[drivePathUnits.Count - 1]].m_nextPathUnit = 0;
									break;
								case 4:
									pathUnits[drivePathUnits[drivePathUnits.Count - 3]].m_nextPathUnit = drivePathUnits[drivePathUnits.Count - 2];
									pathUnits[drivePathUnits[drivePathUnits.Count - 2]].m_nextPathUnit = drivePathUnits[drivePathUnits.Count - 1];
									pathUnits[drivePathUnits[drivePathUnits.Count - 1]].m_nextPathUnit = 0;
									break;
								default:
									break;
							}

							uint pathTmp;
							// The leg was unlinked above, so walking from its head frees only its
							// own units.
							while (pathUnits[path].m_nextPathUnit != 0)
							{
								pathTmp = path;
								path = pathUnits[path].m_nextPathUnit;
								pathManager.ReleasePath(pathTmp);
							}
							pathManager.ReleasePath(path);
						}
					}

					//debug
					if (ins_id_arrive != new InstanceID())
					{
                        // Once the arrival is set, each unit of the final chain is passed to
                        // DebugAllPositions.
                        Log.AppendText("Generated path -----------");
						uint pn = drivePath;
						while (pathUnits[pn].m_nextPathUnit != 0)
						{
							DebugAllPositions(pn);
							pn = pathUnits[pn].m_nextPathUnit;
						}
						DebugAllPositions(pn);
						
                        Log.AppendText("-------------------------------");
					}

					// Both endpoints set means the route is complete and can be started.
					if (!ins_id_departure.IsEmpty && !ins_id_arrive.IsEmpty)
					{
						mainInstance.uiPanel.startCarDriveButton.isVisible = true;
						mainInstance.uiPanel.setColorToCurrTargetInfoText(
							new Color32(255, 255, 255, 255),
							new Color32(255, 255, 255, 255),
							new Color32(100, 255, 180, 255)
						);
					}
				}
				else
				{
					mainInstance.uiPanel.setColorToCurrTargetInfoTextD(
						new Color32(255, 0, 0, 255)
					);
					mainInstance.uiPanel.setCurrTargetInfoTextD("!No Path");
					mainInstance.uiPanel.currTargetInfoLabelD.Show();
					// SetPath can allocate a path and still fail, as with a leg that is too long,
					// so a nonzero handle is released here.
					if (path != 0)
					{
						pathManager.ReleasePath(path);
					}
				}
			}
		}
		/// <summary>
		/// Steps through one unit's positions up to m_positionCount and builds a two-digit index
		/// for each.
		/// </summary>
		private void DebugAllPositions(uint dPath)
		{
            PathUnit[] pathUnits = pathManager.m_pathUnits.m_buffer;
			string tmpStr;
			for (int l = 0; l < pathUnits[dPath].m_positionCount; ++l)
			{
				PathUnit.Position p = pathUnits[dPath].GetPosition(l);
				tmpStr = "" + l;
				if (l < 10)
				{
					tmpStr = "0" + tmpStr;
				}
			}
		}
		//-------------------------------------- path reset -------------------------+
		public void ClearPath()
		{			
			InitDriveSet();
		}
		//-------------------------------------------------------- path rendering ---+
		private void DrawPathMesh(uint path, Color color, float height, float lineWidth = 3f)
		{
			// The new mesh reference replaces the old one without destroying it, which is why
			// callers run RemovePathMesh first.
			pathMesh = pathMeshBuilder.CreatePathMesh(path, lineWidth);
			pathMeshBuilder.SetLineColor(color);
			pathMeshBuilder.SetLineHeight(pathMesh, height);
		}
		public void RemovePathMesh()
		{
			if (pathMesh == null)
			{
				return;
			}
			// Nulling the field after the destroy makes repeated calls return early.
			UnityEngine.Object.Destroy(pathMesh);
			pathMesh = null;
		}
		public void SetRouteVisible()
		{
			if (pathMesh == null)
			{
				return;
			}
			pathMesh.SetActive(mainInstance.config.showRouteLine);
		}
		//----------------- start drive ------------------------------------------+
		public void StartDrive()
		{
			// Both endpoints are required; drivePath is then the complete chain from departure to
			// arrival.
			if (ins_id_departure == new InstanceID() || ins_id_arrive == new InstanceID())
			{
				return;
			}
			Color tmpStrA = mainInstance.config.dictVehicle[mainInstance.config.driveCarName].color;
			tmpStrA.a = 255;
			if (CreateVehicle(mainInstance.config.driveCarId, tmpStrA, ins_id_departure, position_departure, out i_drive_vehicle))
			{
				InstanceID instanceIdVehicle = new InstanceID();
				instanceIdVehicle.Vehicle = i_drive_vehicle;
				instanceManager.SetName(instanceIdVehicle, "D|=");

				
				RemovePathMesh();
				// For the drive, the route is redrawn as a thin, nearly transparent line at height
				// 0.1, shown only if the config allows it.
				DrawPathMesh(drivePath, new Color(0.0f, 1.0f, 0.8f, 0.1f), 0.1f,1f); //path
				pathMesh.SetActive(mainInstance.config.showRouteLine);
				// The car takes drivePath as its path and is flagged WaitingPath; FinishDrive
				// releases the chain afterwards.
				vehicleManager.m_vehicles.m_buffer[i_drive_vehicle].m_path = drivePath;
				vehicleManager.m_vehicles.m_buffer[i_drive_vehicle].m_flags |= Vehicle.Flags.WaitingPath;
				mainInstance.camVehicle.startTime = DateTime.Now;
				mainInstance.inCarDrive = true;
				mainInstance.SetCarDrive(true);
				mainInstance.SetMode(2, i_drive_vehicle);
			}
			else
			{
				mainInstance.uiPanel.setColorToCurrTargetInfoTextD(
						new Color32(255, 0, 0, 255)
				);
				mainInstance.uiPanel.setCurrTargetInfoTextD("Failed to set");
			}
		}
		public bool CreateVehicle(uint vpref_id, Color body_color, InstanceID ins_id ,Vector3 pos_a ,out ushort i_new_vehicle)
		{
			i_new_vehicle = 0;
			try
			{
				Quaternion rot_q = new Quaternion();
				rot_q = Quaternion.identity;

				VehicleInfo randomVehicleInfo = PrefabCollection<VehicleInfo>.GetPrefab(vpref_id);
				// Saved before the colour is overwritten below, so FinishDrive can restore it.
				defColor = randomVehicleInfo.m_color0;
				if (vehicleManager.CreateVehicle(out i_new_vehicle, ref simulationManager.m_randomizer, randomVehicleInfo, pos_a, TransferManager.TransferReason.Single0, canLeak: false, isPredefined:false))
				{
					// Source and target are both the departure building; the route itself comes
					// from drivePath, assigned in StartDrive.
					vehicleManager.m_vehicles.m_buffer[i_new_vehicle].Info.m_vehicleAI.SetTarget(i_new_vehicle, ref vehicleManager.m_vehicles.m_buffer[(int)i_new_vehicle], ins_id.Building);
					vehicleManager.m_vehicles.m_buffer[i_new_vehicle].Info.m_vehicleAI.SetSource(i_new_vehicle, ref vehicleManager.m_vehicles.m_buffer[(int)i_new_vehicle], ins_id.Building);
					vehicleManager.m_vehicles.m_buffer[i_new_vehicle].m_flags |= Vehicle.Flags.Created;
					// Adds the car to the manager's grid, using the large-vehicle flag of its
					// Info.
					vehicleManager.AddToGrid(i_new_vehicle, ref vehicleManager.m_vehicles.m_buffer[i_new_vehicle], vehicleManager.m_vehicles.m_buffer[i_new_vehicle].Info.m_isLargeVehicle);
					vehicleManager.m_vehicles.m_buffer[i_new_vehicle].GetSmoothPosition(i_new_vehicle, out pos_a, out rot_q);
					vehicleManager.m_vehicles.m_buffer[i_new_vehicle].Info.m_color0 = body_color;
					return true;
				}
				return false;
			}
			catch (Exception e)
			{
                // Any exception is logged and reported to StartDrive as a failed spawn.
                Log.AppendText("!Error CreateVehicle: " + e);
				return false;
			}
		}
		private bool SetPath(Vector3 startPos, Vector3 endPos, out uint path, out bool path_pos_s, out bool path_pos_e)
		{
			path = 0;
			path_pos_s = false;
			path_pos_e = false;
            PathUnit[] pathUnits = pathManager.m_pathUnits.m_buffer;
			try
			{
				VehicleInfo.VehicleType SpawnType = VehicleInfo.VehicleType.Car;

				PathUnit.Position pA;
				PathUnit.Position pB;
				float ppl = 32f;
				bool randCar = true;
				bool hide = false;
				bool forceTransfer = false;

				bool allowUnderground = false;
				bool requireConnect = false;
				float minDist;
				float supportPos;
				pA = new PathUnit.Position();
				pB = new PathUnit.Position();
				// A first leg is matched from startPos; later legs reuse a position already in the
				// chain so the splice in CheckTargetPositions joins it without a gap.
				if (drivePath == 0)
				{
					path_pos_s = PathManager.FindPathPosition(startPos, ItemClass.Service.Road, NetInfo.LaneType.Vehicle | NetInfo.LaneType.TransportVehicle, SpawnType, allowUnderground, requireConnect, ppl, out pA, out pB, out minDist, out supportPos);
				}
				else
				{
					List<uint> drivePathUnits = new List<uint>();
					drivePathUnits.Add(drivePath);
					while (pathUnits[drivePathUnits[drivePathUnits.Count - 1]].m_nextPathUnit != 0)
					{
						drivePathUnits.Add(pathUnits[drivePathUnits[drivePathUnits.Count - 1]].m_nextPathUnit);
					}

					// These choices must stay in step with the trimming cases in
					// CheckTargetPositions, which cut the chain back to exactly this position.
					if (pathUnits[drivePathUnits[drivePathUnits.Count - 1]].m_positionCount > 1)
					{
						//combine at start point
						pA = pathUnits[drivePathUnits[drivePathUnits.Count - 1]].GetPosition(pathUnits[drivePathUnits[drivePathUnits.Count - 1]].m_positionCount - 2);
						pB = pA;
						path_pos_s = true;
					}
					else
					{
						if (pathUnits[drivePathUnits[drivePathUnits.Count - 1]].m_positionCount == 1 && drivePathUnits.Count > 1)
						{
							//combine at start point in path unit
							pA = pathUnits[drivePathUnits[drivePathUnits.Count - 2]].GetPosition(pathUnits[drivePathUnits[drivePathUnits.Count - 2]].m_positionCount - 1);
							pB = pA;
							path_pos_s = true;
						}
						else
						{
							// A lone one-position unit gives no start, so no path is made.
							path_pos_s = false;
						}
					}
				}
				path_pos_e = PathManager.FindPathPosition(endPos, ItemClass.Service.Road, NetInfo.LaneType.Vehicle | NetInfo.LaneType.TransportVehicle, SpawnType, allowUnderground, requireConnect, ppl, out var nA, out var nB, out minDist, out supportPos);
				if (path_pos_s && path_pos_e)
				{
					// Vehicle lanes only, with a length limit of 20000; WaitForAllPaths blocks
					// until the units are filled so they can be inspected below.
					bool isSet = pathManager.CreatePath(out path, ref simulationManager.m_randomizer, simulationManager.m_currentBuildIndex, pA, pB, nA, nB, NetInfo.LaneType.Vehicle, SpawnType, 20000f, false, randCar, hide, forceTransfer);
					pathManager.WaitForAllPaths();

					// A leg whose first unit holds more than 12 positions is refused, and the
					// caller releases it.
					if (pathUnits[path].m_positionCount > 12)
					{
						return false;
					}
					return isSet;
				}
				return false;
			}
			catch (Exception e)
			{
				Log.AppendText("!Error SetPath: " + e);
				return false;
			}
		}
		
		public void GetDrivableVehicleList(
			out uint[] vehicleId,
			out string[] vehicleName,
			out string[] vehicleListName
		)
		{
			// The arrays are sized for all prefabs, then trimmed to the passenger cars found.
			int maxCount = PrefabCollection<VehicleInfo>.PrefabCount();
			vehicleId = new uint[maxCount];
			vehicleName = new string[maxCount];
			vehicleListName = new string[maxCount];

			string[] tmpVehicleListNameA = new string[maxCount];
			string[] tmpVehicleListNameB = new string[maxCount];
			string[] tmpVehicleListNameC = new string[maxCount];

			int count = 0;
			for (uint i = 0; i < maxCount; ++i)
			{
				VehicleInfo vehicleInfo = PrefabCollection<VehicleInfo>.GetPrefab(i);

				// Only prefabs whose AI is PassengerCarAI are listed.
				if (vehicleInfo != null && vehicleInfo.m_vehicleAI is PassengerCarAI)
				{
					
					vehicleId[count] = i;
					vehicleName[count] = vehicleInfo.name;

					string tmpStr;
					const string lc = "VEHICLE_TITLE";
					
					tmpStr = Locale.GetUnchecked(lc, vehicleInfo.name);
					// Names with no dot use the localized title and sort key prefix 0. Dotted
					// names show the part after the first dot, without _Data, marked with an
					// asterisk, and take prefix 1, so they sort later. For example, A.Car_Data
					// shows as * Car with key 1Car.
					if (vehicleInfo.name.IndexOf('.') == -1) {
						vehicleListName[count] = tmpStr;
						
						tmpVehicleListNameA[count] = "0" + tmpStr;
						tmpVehicleListNameB[count] = "0" + tmpStr;
						tmpVehicleListNameC[count] = "0" + tmpStr;
					}
					else
					{
						tmpStr = vehicleInfo.name;
						tmpStr = tmpStr.Substring(tmpStr.IndexOf('.') + 1).Replace("_Data", "");
						vehicleListName[count] = "* " + tmpStr;

						tmpVehicleListNameA[count] = "1" + tmpStr;
						tmpVehicleListNameB[count] = "1" + tmpStr;
						tmpVehicleListNameC[count] = "1" + tmpStr;
					}
					++count;
				}
			}

			Array.Resize(ref vehicleId, count);
			Array.Resize(ref vehicleName, count);
			Array.Resize(ref vehicleListName, count);
			Array.Resize(ref tmpVehicleListNameA, count);
			Array.Resize(ref tmpVehicleListNameB, count);
			Array.Resize(ref tmpVehicleListNameC, count);

			// Array.Sort reorders its key array along with the items, so each item array needs its
			// own copy of the keys to end up in the same order.
			Array.Sort(tmpVehicleListNameA, vehicleId);
			Array.Sort(tmpVehicleListNameB, vehicleName);
			Array.Sort(tmpVehicleListNameC, vehicleListName);
		}
		public int GetDriveCarIndex(
			uint[] arrId,
			string[] arrStr,
			uint defId,
			string defName
		)
		{
			// Both the id and the name must match; -1 is returned when the pair isn't present.
			for (uint i = 0; i < arrId.Length; ++i)
			{
				if (arrId[i] == defId && arrStr[(int)i] == defName)
				{
					return (int)i;
				}
			}
			return -1;
		}
	}
}
