/*
 * Places the game camera on one vehicle each frame and switches between views by config.viewMode:
 * first-person (1), third-person orbit (2) and an automatic demo view (3) that rotates through
 * fpv, trail, tpv and random camera placements. SetVehicleId and then StartFollow record the
 * vehicle's mesh size, pick per-AI camera offsets, overwrite its instance name with a marker, set
 * the near clip plane and raise the following flag. Update, which Unity calls every frame, does
 * nothing until that flag is set; then it re-reads the vehicle from the VehicleManager buffer,
 * moves and turns the camera, and refreshes the info label. For cars in FPV, keyboard input can
 * rewrite lane indices inside the vehicle's path units and step a speed level that is written into
 * the instance name. StopFollow restores the render distance and the name and clears the shared
 * state, and GetRandomVehicle returns a vehicle index that passes the configured category filters.
 */
using System;
using UnityEngine;

using ICities;
using ColossalFramework;
using ColossalFramework.IO;
using ColossalFramework.Math;
using ColossalFramework.Plugins;
using ColossalFramework.Globalization;
using ColossalFramework.Steamworks;
using ColossalFramework.UI;
using ColossalFramework.Threading;
using Random = UnityEngine.Random;

namespace CityDrive{
    namespace Cam{

/*
    MonoBehaviour : The behaviour for static camera view of the target vehicle.
*/

public class CamVehicle : MonoBehaviour{


    //─────────────────────
    // variables for common
    //─────────────────────

    private CityDrive mainInstance;

    /// <summary>
    /// Index into the VehicleManager vehicle buffer of the vehicle being followed. 0 means no
    /// target: StopFollow and BoostSpeed return at once on 0, and StopFollow sets it back to 0 when
    /// it finishes.
    /// </summary>
    public ushort i_vehicle;
    /// <summary>
    /// Gate for Update. StartFollow sets it only after all offsets are prepared and StopFollow
    /// clears it, so Update never places the camera from half-set state.
    /// </summary>
    public bool following;
    /// <summary>
    /// Taken from CityDrive.camera in the constructor. Its transform, fieldOfView and nearClipPlane
    /// are written directly every frame while following.
    /// </summary>
    private Camera camera;
    private VehicleManager vehicleManager;
    private InstanceManager instanceManager;
    private PathManager pathManager;
    private NetManager netManager;
    private SimulationManager simulationManager;

    //─────────────────────
    // variables for FPV
    //─────────────────────

    private float cameraOffsetForward;  // for FPV 
    private float cameraOffsetUp;       // for FPV 
    private float cameraOffsetLeft;     // for FPV 
    /// <summary>
    /// Look-direction adjustments made with the mouse in FPV. lookAtOffsetLeft is a yaw angle in
    /// radians fed to Cos and Sin and clamped to ±2.25; lookAtOffsetUp is a world-space height
    /// added to the look-at point and clamped to ±20. StartFollow, StopFollow, a right-click and
    /// ReleaseVehicleCameraControl all reset them to 0.
    /// </summary>
    private float lookAtOffsetLeft;     // for FPV and TPV
    private float lookAtOffsetUp;       // for FPV and TPV

    /// <summary>
    /// Half-extents of the mesh bounds, taken from x, z and y, so a mesh 4 units long gives
    /// v_length 2. All size-based camera offsets in this class scale from these three values.
    /// </summary>
    private float v_width;              // for basic vehicle size
    private float v_length;             // for basic vehicle size
    private float v_height;             // for basic vehicle size

    /// <summary>
    /// Local copy of the followed vehicle. Update reloads it from the buffer at the start of every
    /// frame, so values read from it are at most one frame old.
    /// </summary>
    private Vehicle currVehicle;
    /// <summary>
    /// Prefab name. It is the key into config.dictVehicle, whose offset[0..2] entries add
    /// user-tuned forward, up and left corrections to the computed FPV offsets.
    /// </summary>
    private string currVehicleName;
    private VehicleAI currVehicleAI;
    /// <summary>
    /// Name shown in the info label and written back to the instance by StopFollow. Null means it
    /// has not been captured yet, and StartFollow only fills it while it is null.
    /// </summary>
    private string currVehicleUniqueName;
    /// <summary>
    /// Instance handle built from i_vehicle. The marker names set by StartFollow, ControlVehicle
    /// and BoostSpeed are all written through it.
    /// </summary>
    private InstanceID currVehicleInstanceID;

    /// <summary>
    /// Path position the vehicle is on now. ControlVehicle and GetRandomViewPosition both refresh
    /// it, and GetRandomViewPosition later reads it to detect progress along the path.
    /// </summary>
    private PathUnit.Position curr_path_position;
    
    /// <summary>
    /// Slot inside the current path unit, computed as m_pathPositionIndex &gt;&gt; 1. For example,
    /// a stored index of 7 gives slot 3.
    /// </summary>
    private int currPosIndex;           // for vehicle path
    private string currSegName;         // for vehicle path
    /// <summary>
    /// 1 when the segment prefab name contains "Highway", else 0 (see IsHighway). It chooses
    /// between the dotted and plain speed symbols and between the single and graded speed colours.
    /// </summary>
    private ushort currRoadType;        // for vehicle path
    /// <summary>
    /// Segment seen on the previous ControlVehicle call. A difference from the current segment
    /// triggers a rebuild of the lane maps.
    /// </summary>
    private ushort lastSegment;         // for vehicle path
    
    /// <summary>
    /// A slot in currVehicleLanes (0 is the first car lane in sorted order), not a raw lane index.
    /// At -1, SetLaneToNextSegment does nothing.
    /// </summary>
    private short manualLanePos = -1;   // for driving vehicle manually
    
    //─────────────────────
    // variables for TPV
    //─────────────────────

    private float tpvBaseDistance;
    /// <summary>
    /// Base height for the orbit camera. StartFollow sets it to 1.5 times the mesh half-height, and
    /// tpvBaseDistance to 3 times the half-length.
    /// </summary>
    private float tpvBaseV;
    
    /// <summary>
    /// User-tuned multipliers. Distance scales tpvBaseDistance and V scales tpvBaseV, while H is an
    /// orbit angle in radians. StartFollow's TPV branch, a right-click and
    /// ReleaseVehicleCameraControl set them to 1.2, 3.14 and 1.7. Because cos(3.14) is close to -1
    /// and sin(3.14) close to 0, the default puts the camera along the negative forward axis of the
    /// vehicle.
    /// </summary>
    private float tpvOffsetDistance = 1f;
    private float tpvOffsetH = 2.8f;
    private float tpvOffsetV = 1f;

    /// <summary>
    /// Near clip plane values. StartFollow uses nearClipOnTpv for TPV and DemoView, and
    /// SetNextDemoViewMode rewrites nearClipOnDemoV on each demo mode change before applying it.
    /// </summary>
    public float nearClipOnTpv = 1f;
    public float nearClipOnDemoV = 1f;
    
    //──────────────────────────────────────────────────────
    // variables for CarDrive/DemoView (speed, lane control)
    //──────────────────────────────────────────────────────

    private bool manualCarControl = false;  // for driving vehicle manually
    /// <summary>
    /// Displayed speed, recomputed by SetInfoToLabel at the end of each Update. The arrival check
    /// earlier in Update therefore reads the previous frame's value.
    /// </summary>
    private double velocity = 0;
    /// <summary>
    /// Kept in -2..3 by BoostSpeed. It chooses the instance-name suffix, the label symbols and the
    /// highway colour.
    /// </summary>
    private short speedLevel = 0;
    
    /// <summary>
    /// Lane maps from GetLanesInfo. currLanes maps a raw lane index of the current segment to its
    /// slot among same-direction car lanes, or -1. currVehicleLanes maps a slot back to the raw
    /// index, and nextVehicleLanes does the same for the next segment.
    /// </summary>
    private int[] currLanes;                   // for driving vehicle manually  
    private int[] currVehicleLanes;            // for driving vehicle manually  
    private int[] nextVehicleLanes;            // for driving vehicle manually  

    //─────────────────────
    // for checking driving time
    //─────────────────────

    public DateTime startTime;

    //─────────────────────
    // variables for DemoView
    //─────────────────────

    private float defaultLodRenderDistance;
    /// <summary>
    /// Counts how often the current path position changes while in DemoView. When it exceeds 6 (or
    /// 4 in random mode), GetRandomViewPosition switches to the next demo mode, and
    /// SetNextDemoViewMode resets it to 0.
    /// </summary>
    private uint demoViewPosIncrement = 0;
    private uint demoViewMode = 0;      // 0: fpv / 1: trailer / 2: tpv / 3: random
    /// <summary>
    /// lastDemoViewPosition1 is the camera position that GetRandomViewPosition returns; random mode
    /// sets it once and then holds it. lastDemoViewPosition2 is the last path position compared
    /// against, so its changes can be counted.
    /// </summary>
    private Vector3 lastDemoViewPosition1 = Vector3.zero;
    private Vector3 lastDemoViewPosition2 = Vector3.zero;
    /// <summary>
    /// Random triple drawn once per trail or tpv mode: distances and height for trail, distance,
    /// angle and height for tpv. It is reused every frame until SetNextDemoViewMode clears it.
    /// </summary>
    private float[] demoViewRandoms = null;
    /// <summary>
    /// When true, the next GetRandomViewPosition call draws a new placement and then clears the
    /// flag. StartFollow and SetNextDemoViewMode set it.
    /// </summary>
    private bool initDemoViewPosition = true;

    
    /// <summary>
    /// Reads CityDrive's static instance and camera and the game singletons once, when the object
    /// is constructed, so those statics must already be set at that point.
    /// </summary>
    public CamVehicle(){
        mainInstance = CityDrive.thisInstance;
        camera = CityDrive.camera;
        vehicleManager = Singleton<VehicleManager>.instance;
        instanceManager = Singleton<InstanceManager>.instance;
        pathManager = Singleton<PathManager>.instance;
        netManager = Singleton<NetManager>.instance;
        simulationManager = Singleton<SimulationManager>.instance;
    }
    
    /// <summary>
    /// Stores the result of GetFirstVehicle for i, not i itself. StartFollow then reads the buffer
    /// at this index, so this call must come first.
    /// </summary>
    public void SetVehicleId(ushort i){
        i_vehicle = vehicleManager.m_vehicles.m_buffer[i].GetFirstVehicle(i);
    }

    public void StartFollow(){
        
        // Snapshot used for the setup below. From here on, Update refreshes it every frame.
        currVehicle = vehicleManager.m_vehicles.m_buffer[i_vehicle];

        currVehicleInstanceID = default(InstanceID);
        currVehicleInstanceID.Vehicle = i_vehicle;
        
        // Captures the display name only while it is null. In CarDrive, or when the instance has
        // no custom name, it uses the manager's generated name; otherwise it uses the existing
        // custom name. A value kept from an earlier call is left as it is.
        if(currVehicleUniqueName == null && mainInstance.inCarDrive){   // From CarDrive UI / For CarDrive 
            currVehicleUniqueName = vehicleManager.GetVehicleName(i_vehicle);
            
        }else if(currVehicleUniqueName == null && instanceManager.GetName(currVehicleInstanceID) == null){   // From WalkThrough UI    
            currVehicleUniqueName = vehicleManager.GetVehicleName(i_vehicle);
            
        }else if(currVehicleUniqueName == null){
            currVehicleUniqueName = instanceManager.GetName(currVehicleInstanceID);    
        }

        // Replaces the instance name with a marker. The D| prefix is kept if the current name
        // already contains it, and W| is used otherwise. The = suffix is the same one BoostSpeed
        // writes for speed level 0. StopFollow later restores or clears the name.
        if(instanceManager.GetName(currVehicleInstanceID) != null && instanceManager.GetName(currVehicleInstanceID).Contains("D|")){
            instanceManager.SetName(currVehicleInstanceID, "D|=");    
        }else{
            instanceManager.SetName(currVehicleInstanceID, "W|=");
        }

        // Half-extents of the prefab mesh, read once per follow. Every FPV, TPV and demo offset
        // below is derived from them.
        v_width = currVehicle.Info.m_mesh.bounds.extents.x;
        v_length = currVehicle.Info.m_mesh.bounds.extents.z;
        v_height = currVehicle.Info.m_mesh.bounds.extents.y;

        currVehicleName = currVehicle.Info.name;
        currVehicleAI = currVehicle.Info.m_vehicleAI;
        // Saved before the DemoView branch doubles m_lodRenderDistance on the shared prefab Info,
        // so StopFollow can put the original value back.
        defaultLodRenderDistance = currVehicle.Info.m_lodRenderDistance;

        // FPV offsets are chosen by substring match on the AI object's ToString, which for a Unity
        // object has the form "name (TypeName)". Checks run in order and the first match wins.
        // Values go through decimal rounding to 2 places. For example, a truck with half-length
        // 4.0 gets a forward offset of 4.0 - 1.75 = 2.25.
        if(mainInstance.config.viewMode == 1 || mainInstance.config.viewMode == 3){  // mode is FPV or DemoView  
            if(currVehicleAI.ToString().Contains("TruckAI)")){
                cameraOffsetForward = (float) Math.Round((decimal)(v_length * 1.0f) , 2) - 1.75f;
                cameraOffsetUp = 1.85f;
                cameraOffsetLeft = (float) Math.Round((decimal)(v_width * 0.2) , 2);
            }
            else if(currVehicleAI.ToString().Contains("BusAI)")){ 
                cameraOffsetForward = (float) Math.Round((decimal)(v_length * 1.0f) , 2) - 1.25f;
                cameraOffsetUp = 1.85f;
                cameraOffsetLeft = (float) Math.Round((decimal)(v_width * 0.2) , 2);
            }
            else if(currVehicleAI.ToString().Contains("AmbulanceAI)")){ 
                cameraOffsetForward = (float) Math.Round((decimal)(v_length * 1.0f) , 2) - 1.5f;
                cameraOffsetUp = (float) Math.Round((decimal)(v_height * 1.75) , 2);
                cameraOffsetLeft = (float) Math.Round((decimal)(v_width * 0.2) , 2);
            }
            else if(currVehicleAI.ToString().Contains("PoliceCarAI)")){ 
                cameraOffsetForward = -0.05f;
                cameraOffsetUp = (float) Math.Round((decimal)(v_height * 1.75) , 2);
                cameraOffsetLeft = (float) Math.Round((decimal)(v_width * 0.2) , 2);
            }
            else if(currVehicleAI.ToString().Contains("TrainAI)")){ // Train, Tram, MetroTrain
                cameraOffsetForward = (float) Math.Round((decimal)(v_length * 1.0f) , 2) - 0.75f;
                cameraOffsetUp = (float) Math.Round((decimal)(v_height * 1.1) , 2) - 0f;
                cameraOffsetLeft = (float) Math.Round((decimal)(v_width * 0.25) , 2);
            }
            else if(currVehicleAI.ToString().Contains("ShipAI)")){ // Ship, Ferry
                cameraOffsetForward = -0.05f;
                cameraOffsetUp = (float) Math.Round((decimal)(v_height * 1.75) , 2);
                cameraOffsetLeft = 0f;
            }
            else if(currVehicleAI.ToString().Contains("PlaneAI)")){ // Plane
                cameraOffsetForward = (float) Math.Round((decimal)(v_length * 1.0f) , 2) - 0.75f;
                cameraOffsetUp = (float) Math.Round((decimal)(v_height * 0.8) , 2) - 0f;
                cameraOffsetLeft = 0f;
            }
            else if(currVehicleAI.ToString().Contains("Scooter (PassengerCarAI)")){ // Scooter
                cameraOffsetForward = -0.05f;
                cameraOffsetUp = (float) Math.Round((decimal)(v_height * 2f) , 2) - 0f;
                cameraOffsetLeft = 0f;
            }
            else if(currVehicleAI.ToString().Contains("BicycleAI)")){ // Bicycle
                cameraOffsetForward = -0.05f;
                cameraOffsetUp = (float) Math.Round((decimal)(v_height * 3f) , 2) - 0f;
                cameraOffsetLeft = 0f;
            }
            else{
                cameraOffsetForward = -0.05f;
                cameraOffsetUp = (float) Math.Round((decimal)(v_height * 1.65) , 2);
                cameraOffsetLeft = (float) Math.Round((decimal)(v_width * 0.2) , 2);
            }     

            // FPV, and DemoView, which also enters this block, use the configured FPV near clip.
            // The CityDrive flag enbaleIntersect is cleared here and set again in TPV and in
            // StopFollow.
            camera.nearClipPlane = mainInstance.config.nearClipOnFpv;
            mainInstance.enbaleIntersect = false;
        }


        // For example, a half-length of 2 and half-height of 0.8 give base values 6 and 1.2. With
        // the 1.2 and 1.7 multipliers set here, Update places the camera 7.2 away and 2.04 up.
        if(mainInstance.config.viewMode == 2){  // mode is TPV
            tpvBaseDistance = (float) Math.Round((decimal)(v_length  * 3.0f) , 2);            
            tpvBaseV = (float) Math.Round((decimal)(v_height  * 1.5) , 2);          
            
            tpvOffsetDistance = 1.2f;
            tpvOffsetH = 3.14f;
            tpvOffsetV = 1.7f;

            camera.nearClipPlane = nearClipOnTpv;
            mainInstance.enbaleIntersect = true;
        }

        // Runs after the FPV block above has also run for mode 3, so demo fpv placement can reuse
        // those offsets. It adds the base values that demo tpv placement scales.
        if(mainInstance.config.viewMode == 3){  // mode is DemoView
            tpvBaseDistance = (float) Math.Round((decimal)(v_length  * 3.0f) , 2);            
            tpvBaseV = (float) Math.Round((decimal)(v_height  * 1.5) , 2);   

            // Doubles the LOD render distance on the prefab Info, which is shared by every vehicle
            // of that prefab. StopFollow restores it from defaultLodRenderDistance.
            currVehicle.Info.m_lodRenderDistance = currVehicle.Info.m_lodRenderDistance * 2.0f;

            lastDemoViewPosition1 = Vector3.zero;
            lastDemoViewPosition2 = Vector3.zero;
            demoViewPosIncrement = 0;

            // Bicycles start in trail mode and others in random mode. Later changes come from
            // SetNextDemoViewMode.
            if(currVehicleAI is BicycleAI){
                demoViewMode = 1; // only cycling and trail view
            }else{
                demoViewMode = 3; // random view
            }
            
            initDemoViewPosition = true;

            camera.nearClipPlane = nearClipOnTpv;
        }

        // From the next frame on, Update starts moving the camera.
        following = true;
        
        lookAtOffsetLeft = 0f;
        lookAtOffsetUp = 0f;

        manualCarControl = false;
        velocity = 0;
        speedLevel = 0;


        // Shows the CarDrive label in grey at a fixed screen position. Update then writes the
        // elapsed drive time into it each frame.
        if(mainInstance.inCarDrive){
            mainInstance.uiPanel.setColorToCurrTargetInfoTextD(new Color32(180, 180, 180, 255));
            mainInstance.uiPanel.currTargetInfoLabelD.Show();
            mainInstance.uiPanel.currTargetInfoLabelD.absolutePosition = new Vector3((float) 1320, (float) 56);
        }

    }

    /// <summary>
    /// Undoes StartFollow. Because i_vehicle is set to 0 at the end, a second call returns at once.
    /// </summary>
    public void StopFollow(){

        if(i_vehicle == 0){ 
            return;
        }

        following = false;

        // Must run before currVehicle is cleared, since the prefab Info is reached through it.
        currVehicle.Info.m_lodRenderDistance = defaultLodRenderDistance;
        currVehicle = default(Vehicle);
        currVehicleName = "";
        currVehicleAI = null;

        // Persists config, including any per-prefab offsets changed with LeftShift during FPV.
        mainInstance.SaveConfig();

        // If the captured name equals the generated name, the instance had no custom name, so the
        // name is cleared. Otherwise the custom name is written back over the marker.
        if(currVehicleUniqueName == vehicleManager.GetVehicleName(i_vehicle)){
            instanceManager.SetName(currVehicleInstanceID, null);  
            currVehicleInstanceID = default(InstanceID);
        }else{
            instanceManager.SetName(currVehicleInstanceID, currVehicleUniqueName);
        }
        currVehicleUniqueName = null;  
        
        lookAtOffsetLeft = 0f;
        lookAtOffsetUp = 0f;

        manualLanePos = -1;
        currSegName = "";
        currPosIndex = 0;
        currRoadType = 0;
        lastSegment = 0;

        i_vehicle = 0;
        
        manualCarControl = false;
        velocity = 0;
        speedLevel = 0;

        // In CarDrive, it schedules hiding the drive label with a 2.0f argument and ends the
        // drive. CarDrive is then left in every case.
        if(mainInstance.inCarDrive){
            mainInstance.invokeLabelDHide(2.0f);

            mainInstance.driveVehicle.FinishDrive();
        }
        
        mainInstance.inCarDrive = false;
        mainInstance.enbaleIntersect = true;

    }


    /// <summary>
    /// Unity calls this every frame. It does work only while following, and then runs in this
    /// order: validity and arrival checks, then camera placement for the current view mode, then
    /// field of view, drive timer and label.
    /// </summary>
    public void Update(){
            
        if(following){
            currVehicle = vehicleManager.m_vehicles.m_buffer[i_vehicle];


            // The vehicle is no longer both Created and Spawned. In a walkthrough it resets the
            // switch timer and moves to the next target; otherwise, or in CarDrive after logging
            // the flags, it calls SetMode(0, 0). It returns before the camera is touched.
            if((currVehicle.m_flags & Vehicle.Flags.Created) == 0 || (currVehicle.m_flags & Vehicle.Flags.Spawned) == 0){

                if(!mainInstance.inCarDrive){
                    
                    if(mainInstance.isOnWalkThrough){                       
                        mainInstance.cityWalkthroughNextChangeTimer = mainInstance.config.walkthroughModeTimer;
                        mainInstance.WalkthroughModeSwitchTarget();

                    }else{                        
                        mainInstance.SetMode((int) 0 , 0);
                    }

                }else{
                    Log.AppendText("Something happened on flags!! currVehicle.m_flags / currVehicle.m_path: " 
                                        + currVehicle.m_flags + " / " + currVehicle.m_path);

                    mainInstance.SetMode((int) 0 , 0);
                }

                return;            
            }   


            // Ends CarDrive when the vehicle has the Arriving flag and the speed shown last frame
            // was 0.
            if(mainInstance.inCarDrive && 
                ((currVehicle.m_flags & Vehicle.Flags.Arriving) != 0) && velocity == 0){ // when you get to car drive destination
            
                Log.AppendText("The driving car arrived at the destination");
           
                mainInstance.SetMode((int) 0 , 0);
                
                return;

            }


            Vector3 position = Vector3.zero;
            Quaternion orientation = Quaternion.identity;
            // Interpolated position and rotation for this frame. Every view mode below builds its
            // camera placement from them.
            currVehicle.GetSmoothPosition(i_vehicle, out position, out orientation);

            // The local named back holds the vehicle's rotated forward axis. It is passed as the
            // forward argument of the offset helpers.
            Vector3 back = orientation * Vector3.forward;
            Vector3 up = orientation * Vector3.up;
            Vector3 left = orientation * Vector3.left;

            float lerpTime;
            Vector3 lookAt;
            Quaternion currentOrientation;

            if(mainInstance.config.viewMode == 1){  // mode is FPV

                // The eye position is the vehicle position plus the per-AI offset plus the
                // per-prefab config correction.
                position += GetCameraOffsetForVehicleType4Fpv(back, up, left);    
                camera.transform.position = position;

                // Holding LeftShift edits the camera offsets instead of driving. Only CarAI
                // vehicles get lane and speed control.
                if(Input.GetKey(KeyCode.LeftShift)){    
                    UpdateCameraPosition();
                    
                }else if(currVehicleAI is CarAI){
                    ControlVehicle(ref currVehicle);
                }


                if(mainInstance.config.enableControlOnFollow){
                    
                    // A right-click press resets the look direction to straight ahead.
                    if(Input.GetMouseButtonDown(1)){
                        lookAtOffsetLeft = 0f;
                        lookAtOffsetUp = 0f;
                    }

                    // Yaw change per frame is the mouse delta times sensitivity times 0.02. For
                    // example, sensitivity 10 and a delta of 1 turn the view by 0.2 radians.
                    lookAtOffsetLeft -= Input.GetAxis("Mouse X") * (mainInstance.config.cameraSensitivity * 0.02f);
                    lookAtOffsetLeft = Mathf.Clamp(lookAtOffsetLeft, -2.25f, 2.25f);

                    // Vertical look is blocked only for cars and trains while viewChOnlyHorOnVeh
                    // is on. invertYAxis flips the sign of the mouse Y term.
                    if(!(currVehicleAI is CarAI || currVehicleAI is TrainAI) || !mainInstance.config.viewChOnlyHorOnVeh){
                        lookAtOffsetUp -= Input.GetAxis("Mouse Y") * (mainInstance.config.invertYAxis ? 1 : -1) * (mainInstance.config.cameraSensitivity * 0.5f) ;
                        lookAtOffsetUp = Mathf.Clamp(lookAtOffsetUp, -20f, 20f);
                    }
                                     
                    // Aims at a point 20 units from the eye, rotated by the yaw in the vehicle's
                    // plane and raised by lookAtOffsetUp. At yaw 0 the point is 20 units straight
                    // ahead.
                    lookAt = position + orientation * Vector3.forward * 20 
                                    * (float) Math.Cos(lookAtOffsetLeft) 
                                    + orientation * Vector3.left * 20  
                                    * (float) Math.Sin(lookAtOffsetLeft)
                                    + Vector3.up * lookAtOffsetUp;
                                      
                    // Keeps the previous rotation so the Slerp below can ease toward the new
                    // LookAt result instead of jumping to it.
                    currentOrientation = camera.transform.rotation;                        
                    camera.transform.LookAt(lookAt, Vector3.up);

                    
                    // Smoothing applies only while the right button is held. Otherwise the LookAt
                    // result is used directly.
                    if(Input.GetMouseButton(1)){
                        camera.transform.rotation = Quaternion.Slerp(currentOrientation, camera.transform.rotation, Time.deltaTime * 8.0f);
                    }               
                    
                
                }else{
                    FixedFpvLookAt(position, orientation, out lookAt, out currentOrientation);
                }


                // Bicycles get extra smoothing. Each frame moves 5 × deltaTime of the way, about
                // 8% per frame at 60 fps.
                if(currVehicleAI is BicycleAI){
                    lerpTime = 5.0f;
                    camera.transform.rotation = Quaternion.Slerp(currentOrientation, camera.transform.rotation, Time.deltaTime * lerpTime);
                }
                
                

                // The cursor is hidden whenever mouse control or hidden UI is on. The visibility
                // checks avoid writing the property every frame.
                if(mainInstance.config.enableControlOnFollow || mainInstance.config.hideUi){
                    if(Cursor.visible){
                        Cursor.visible = false;
                    }
                }else{
                    if(!Cursor.visible){
                        Cursor.visible = true;
                    }                    
                }
            


            }else if(mainInstance.config.viewMode == 2){  // mode is TPV
            

                // Mouse and key input changes the orbit multipliers only when control is enabled;
                // otherwise the last values stay.
                if(mainInstance.config.enableControlOnFollow){ // moving with mouse
                    UpdateCameraPositionForTpv();
                }


                if(mainInstance.config.enableControlOnFollow || mainInstance.config.hideUi){
                    if(Cursor.visible){
                        Cursor.visible = false;
                    }
                }else{
                    if(!Cursor.visible){
                        Cursor.visible = true;
                    }                    
                }


                // For example, a base distance of 6 with multiplier 1.2 gives 7.2, and a base
                // height of 1.2 with multiplier 1.7 gives 2.04.
                float distance = tpvBaseDistance * tpvOffsetDistance;
                float offsetH = tpvOffsetH;
                float offsetV = tpvBaseV * tpvOffsetV;

                position += GetCameraOffsetForVehicleType4Tpv(back, up, left, distance, offsetH, offsetV);  
                
                camera.transform.position = position;
                
                // Subtracts the same horizontal offset that placed the camera, so the point works
                // out to the vehicle position raised by half of offsetV.
                lookAt = position + orientation * Vector3.forward * -(distance * (float) Math.Cos(offsetH)) 
                                + orientation * Vector3.left * -(distance * (float) Math.Sin(offsetH))
                                + orientation * Vector3.up * -(offsetV/2);
                
                currentOrientation = camera.transform.rotation;
                
                camera.transform.LookAt(lookAt, Vector3.up);

                // A Slerp factor of 50 × deltaTime is about 0.83 at 60 fps. Quaternion.Slerp
                // clamps it to 1 below 50 fps, where the turn is taken at once.
                lerpTime = 50.0f;
                camera.transform.rotation = Quaternion.Slerp(currentOrientation, camera.transform.rotation, Time.deltaTime * lerpTime);


            }else if(mainInstance.config.viewMode == 3){  // mode is DemoView

                
                // Demo fpv uses the FPV offsets through GetRandomViewPosition, so the mode counter
                // advances, and always looks straight ahead.
                if(demoViewMode == 0){ // fpv
                    Vector3 randomPosition1 = GetRandomViewPosition(position, new Vector3[] {back, up, left});
                    camera.transform.position = randomPosition1;

                    FixedFpvLookAt(randomPosition1, orientation, out lookAt, out currentOrientation);

                    if(currVehicleAI is BicycleAI){
                        lerpTime = 5.0f;
                        camera.transform.rotation = Quaternion.Slerp(currentOrientation, camera.transform.rotation, Time.deltaTime * lerpTime);
                    }


                }else if(demoViewMode == 2){  // tpv
                    // The camera orbits at the random distance, angle and height drawn for this
                    // tpv mode. It looks at a point half of tpvBaseV below the vehicle position.
                    Vector3 randomPosition1 = GetRandomViewPosition(position, new Vector3[] {back, up, left});
                    camera.transform.position = randomPosition1;

                    lookAt = position + orientation * Vector3.up * -(tpvBaseV/2);
                    
                    currentOrientation = camera.transform.rotation;
                    
                    camera.transform.LookAt(lookAt, Vector3.up);

                    lerpTime = 50.0f;
                    camera.transform.rotation = Quaternion.Slerp(currentOrientation, camera.transform.rotation, Time.deltaTime * lerpTime);

                }else if(demoViewMode == 1 || demoViewMode == 3){ // tailer(when bicycle : tpv) or random view

                    // No axes are passed for these modes, because trail and random placement use
                    // world axes and do not read the axis array.
                    Vector3 randomPosition1 = GetRandomViewPosition(position);
                    camera.transform.position = randomPosition1;

                    // For bicycles the view aims above the rider, at twice tpvBaseV; for other
                    // vehicles it aims at the vehicle position.
                    if(currVehicleAI is BicycleAI){
                        lookAt = position + orientation * Vector3.up * (tpvBaseV  * 2.0f);
                    }else{
                        lookAt = position;
                    }
                    
                    currentOrientation = camera.transform.rotation;
                    
                    camera.transform.LookAt(lookAt, Vector3.up);

                    lerpTime = 50.0f;
                    camera.transform.rotation = Quaternion.Slerp(currentOrientation, camera.transform.rotation, Time.deltaTime * lerpTime);
                }                


                if(mainInstance.config.hideUi){
                    if(Cursor.visible){
                        Cursor.visible = false;
                    }
                }else{
                    if(!Cursor.visible){
                        Cursor.visible = true;
                    }                    
                }
            }


            // Applied every frame, so config changes take effect while following.
            camera.fieldOfView = mainInstance.config.fieldOfView;
            
            if(mainInstance.inCarDrive){ // For CarDrive only
                // Adds the elapsed time to today's midnight only to format it. For example, 75.3 s
                // shows as "0:01:15.3"; the display wraps after 24 hours.
                TimeSpan c = DateTime.Now.Subtract(startTime);
                string watchTime = (DateTime.Today + c).ToString("H:mm:ss.f");
                
                mainInstance.uiPanel.setCurrTargetInfoTextD(watchTime);
            }                        
            // Colours are set before the text is refreshed. Both depend on manualCarControl,
            // speedLevel and currRoadType from this frame.
            SetInfoColor();
            SetInfoToLabel(currVehicle);
        }
    }

    /// <summary>
    /// Sets the camera's look direction for FPV and demo fpv and returns the previous rotation for
    /// optional smoothing. For cars with a nonzero avpStep, it aims at the predicted future
    /// position. The forward axes are mixed as (1 - balance) current plus balance future, times 20;
    /// the left axes are weighted the other way round, times the lateral offset; and the future up
    /// axis is scaled by the eye height. For example, with balance 0.25 the forward direction is
    /// 75% current and 25% future. In every other case it aims 20 units straight ahead.
    /// </summary>
    private void FixedFpvLookAt(Vector3 position, Quaternion orientation, out Vector3 lookAt, out Quaternion currentOrientation){
                   
        if(currVehicleAI is CarAI && mainInstance.config.avpStep != 0){ // only driving vehicle
            
            Vector3 position2 = Vector3.zero;
            Quaternion orientation2 = Quaternion.identity;
            GetNextSmoothPosition(i_vehicle, out position2, out orientation2);  
            
            float balance = mainInstance.config.avpBalance;
            float balanceR = 1f - balance;

            lookAt = position2  + (orientation * Vector3.forward * balanceR + orientation2 * Vector3.forward * balance) * 20
                    + (orientation * Vector3.left * balance + orientation2 * Vector3.left * balanceR) * 1 * (cameraOffsetLeft + mainInstance.config.dictVehicle[currVehicleName].offset[2])
                    + orientation2 * Vector3.up * 1 * (cameraOffsetUp + mainInstance.config.dictVehicle[currVehicleName].offset[1]);
                                                                                            
            currentOrientation = camera.transform.rotation;

            camera.transform.LookAt(lookAt, Vector3.up);

        }else{
            lookAt = position + orientation * Vector3.forward * 20;
                    
            currentOrientation = camera.transform.rotation;

            camera.transform.LookAt(lookAt, Vector3.up);
        }
    }

    /// <summary>
    /// Predicts a smoothed position and rotation a few frames ahead. It interpolates between two
    /// stored frames of the vehicle, chosen from the reference frame index, a per-vehicle phase and
    /// avpStep.
    /// </summary>
    private void GetNextSmoothPosition(ushort vehicleID, out Vector3 position, out Quaternion rotation){

        Vehicle vehicle = vehicleManager.m_vehicles.m_buffer[vehicleID];

        uint output = mainInstance.config.avpStep;
        // With unsigned wraparound, the result is the reference frame index minus (vehicleID × 16
        // / 16384) plus 4 × avpStep. For example, vehicleID 5000 and step 2 give index − 4 + 8,
        // which is index + 4.
        uint num = simulationManager.m_referenceFrameIndex - ((uint)((vehicleID << 4) / 16384) - 4*output);
        
        // Uses the two stored frames 32 and 16 before num as the ends of the curve.
        Vehicle.Frame frameData = vehicle.GetFrameData(num - 32u);
        Vehicle.Frame frameData2 = vehicle.GetFrameData(num - 16u);
        
        // Fraction along the 16-frame step: (num mod 16 + referenceTimer) / 16. For example, 8 and
        // a timer of 0 give 0.5.
        float num2 = ((float)(num & 15) + simulationManager.m_referenceTimer) * 0.0625f;

        // Cubic Bezier curve whose inner control points are pushed along each frame's velocity by
        // 0.33, so the path bends with the motion rather than cutting straight between the two
        // frames.
        Bezier3 bezier = default(Bezier3);
        bezier.a = frameData.m_position;
        bezier.b = frameData.m_position + frameData.m_velocity * 0.33f;
        bezier.c = frameData2.m_position - frameData2.m_velocity * 0.33f;
        bezier.d = frameData2.m_position;
        position = bezier.Position(num2);

        // Rotation is a linear blend of the two frame rotations. It is turned 180° about up when
        // the vehicle has the Inverted flag.
        rotation = Quaternion.Lerp(frameData.m_rotation, frameData2.m_rotation, num2);
        if ((vehicle.m_flags & Vehicle.Flags.Inverted) != 0){
            rotation = Quaternion.AngleAxis(180f, Vector3.up) * rotation;
        }
    }    
    
    /// <summary>
    /// Picks the next demo mode and resets the placement state, so the next GetRandomViewPosition
    /// call draws fresh values.
    /// </summary>
    private void SetNextDemoViewMode(){
        demoViewPosIncrement = 0;
        demoViewRandoms = null;
        initDemoViewPosition = true;

        // Modes 0 to 2 always go to random view. From random view, System.Random.Next(0, 3)
        // returns 0, 1 or 2 because its upper bound is exclusive, so random view never follows
        // itself.
        if(demoViewMode >= 0 && demoViewMode <= 2){  // if previous demo means cycling or driving
            demoViewMode = 3; // random view
        }else{
            demoViewMode = (uint) new System.Random().Next(0, 3); // 0: fpv, 1: trailvView, 2: tpv, 3:random
        }

        if(demoViewMode == 0){          // fpv
            nearClipOnDemoV = mainInstance.config.nearClipOnFpv;            
        
        }else if(demoViewMode == 1){    // trail view
            nearClipOnDemoV = 1f;
        
        }else if(demoViewMode == 2){    // tpv
            nearClipOnDemoV = 1f;
        
        }else if(demoViewMode == 3){    // random
            nearClipOnDemoV = 1.2f;
        }

        // Applies the near clip chosen above. fpv uses the configured FPV value; trail and tpv use
        // 1; random uses 1.2.
        camera.nearClipPlane = nearClipOnDemoV;

    }
    
    
    /// <summary>
    /// Returns the camera position for the current demo mode and advances the demo state. ful must
    /// hold forward, up and left for modes 0 and 2; modes 1 and 3 do not read it. A mode change
    /// made here takes effect on the next call.
    /// </summary>
    private Vector3 GetRandomViewPosition(Vector3 smoothPosition, Vector3[] ful = null){    
        PathUnit.Position next_path_position = default(PathUnit.Position);
        Vector3 nextLastDemoViewPosition = Vector3.zero;

        try{
            // Refreshes the current path position. The mode-change check after the try block
            // relies on it.
            currPosIndex = currVehicle.m_pathPositionIndex >> 1;
            curr_path_position = pathManager.m_pathUnits.m_buffer[currVehicle.m_path].GetPosition(currPosIndex);
            
            // settings
            if(demoViewMode == 0){      // fpv                        
                if(initDemoViewPosition){
                    initDemoViewPosition = false;
                }            

                lastDemoViewPosition1 = smoothPosition + GetCameraOffsetForVehicleType4Fpv(ful[0], ful[1], ful[2]);
                

            }else if(demoViewMode == 1){    // cycling view, trail view

                // Unity's integer Random.Range excludes its maximum, so the values are -10..9 and
                // -5..4. A 0 is replaced by 1, so sign / |sign| with integer division is always
                // ±1; for example, -3 / 3 gives -1.
                if(initDemoViewPosition){ // random position
                    int forwardSign = Random.Range(-10, +10);
                    int sideSign = Random.Range(-5, +5);

                    if(forwardSign == 0){forwardSign = 1;}
                    if(sideSign == 0){sideSign = 1;}

                    if(currVehicleAI is BicycleAI){
                        demoViewRandoms = new float[]  {
                            Random.Range(v_length * 4, v_length * 8) * (forwardSign / Math.Abs(forwardSign)),     // distance from target
                            Random.Range(v_width * 4, v_width * 8) * (sideSign / Math.Abs(sideSign)),     // distance from target
                            Random.Range(v_height * 2.2f, v_height * 4)  // distance from vehicle's roof
                        };
                    }else{                        
                        demoViewRandoms = new float[]  {
                            Random.Range(v_length * 4, v_length * 8) * (forwardSign / Math.Abs(forwardSign)),     // distance from target
                            Random.Range(v_width * 4, v_width * 8) * (sideSign / Math.Abs(sideSign)),     // distance from target
                            Random.Range(v_height * 1.5f, v_height * 4)  // distance from vehicle's roof
                        };
                    }
                    initDemoViewPosition = false;
                }
                                
                // The offset uses world axes, not the vehicle's rotation. The camera keeps a fixed
                // world offset from the moving vehicle, whatever way it faces.
                lastDemoViewPosition1 = smoothPosition + Vector3.forward * demoViewRandoms[0] + Vector3.left * demoViewRandoms[1] + Vector3.up * demoViewRandoms[2];



            }else if(demoViewMode == 2){    // tpv

                // Draws a distance of 2 to 4 times the base distance, an orbit angle of 0 to 6.28
                // radians, and a height of 1.5 to 4 times the base height, once per tpv mode.
                if(initDemoViewPosition){ // random position
                    demoViewRandoms = new float[]  {
                        tpvBaseDistance * Random.Range(2.0f , 4.0f),    // distance from target
                        Random.Range(0f , 6.28f),                       // free horizental offset
                        tpvBaseV * Random.Range(1.5f , 4.0f)            // vertical height from target
                    };
                    initDemoViewPosition = false;
                }
                
                lastDemoViewPosition1 = smoothPosition + GetCameraOffsetForVehicleType4Tpv(ful[0], ful[1], ful[2], demoViewRandoms[0], demoViewRandoms[1], demoViewRandoms[2]);
 

            }else if(demoViewMode == 3){    // random view

                // Places a fixed camera near the next path position, offset on world axes by
                // ±(width + 1.2 to width + 8) in each direction and 2 to 5 up. The position is not
                // updated afterwards, so the vehicle moves past a still camera until the mode
                // changes.
                if(initDemoViewPosition){

                    int forwardSign = Random.Range(-10, +10);
                    int sideSign = Random.Range(-5, +5);

                    if(forwardSign == 0){forwardSign = 1;}
                    if(sideSign == 0){sideSign = 1;}

                    Vector3 pathUnitPosition = Vector3.zero;
                    
                    PathUnit pathUnit = pathManager.m_pathUnits.m_buffer[currVehicle.m_path];

                    float rm = Random.Range(v_width + 1.2f , v_width + 8.0f) * (forwardSign / Math.Abs(forwardSign));
                    float rn = Random.Range(v_width + 1.2f , v_width + 8.0f) * (sideSign / Math.Abs(sideSign));
                    float rv = Random.Range(2f , 5f);

                    if (pathUnit.GetNextPosition(currPosIndex, out next_path_position)) {
                        pathUnitPosition = PathManager.CalculatePosition(next_path_position);
                        pathUnitPosition = pathUnitPosition + Vector3.forward * rm + Vector3.left * rn + Vector3.up * rv;
                        lastDemoViewPosition1 = pathUnitPosition;
                        // Zeroing the stored position makes the next comparison count as a change
                        // of path position.
                        lastDemoViewPosition2 = Vector3.zero;

                    }else{
                        // When the path unit has no next position, falls back to a spot 4
                        // half-lengths ahead, 1 left and 2 half-heights up from the vehicle, on
                        // world axes.
                        lastDemoViewPosition1 = smoothPosition + Vector3.forward * v_length * 4 + Vector3.left * 1 + Vector3.up * v_height * 2;
                    }
                    
                    initDemoViewPosition = false;

                }
                

            }


        }catch{ // when there is something wrong...
            // Any exception above, such as a missing path unit or a null axis array, moves the
            // camera to height 2000 above the world origin.
            lastDemoViewPosition1 = new Vector3(0, 2000, 0);                        
        }


        // check end points of target position
        nextLastDemoViewPosition = PathManager.CalculatePosition(curr_path_position);

        if(lastDemoViewPosition2 != nextLastDemoViewPosition){
                        
            lastDemoViewPosition2 = nextLastDemoViewPosition;
            demoViewPosIncrement++;
            
            if(demoViewMode == 0 && demoViewPosIncrement > 6){
                SetNextDemoViewMode();
                    
            }else if(demoViewMode == 1 && demoViewPosIncrement > 6){
                SetNextDemoViewMode();
            
            }else if(demoViewMode == 2 && demoViewPosIncrement > 6){
                SetNextDemoViewMode();
            
            }else if(demoViewMode == 3 && demoViewPosIncrement > 4){
                SetNextDemoViewMode();
            }
        
        }
        
        return lastDemoViewPosition1;

    }

    /// <summary>
    /// Returns the index of a Created and Spawned vehicle that passes the category filters, or 0
    /// when none does or the vehicle count is 0. Scanning starts at a random index and goes up to
    /// the end, then down from just below that index to 0, so every slot is checked once.
    /// </summary>
    public ushort GetRandomVehicle(){
        if(vehicleManager.m_vehicleCount == 0){
            return 0;
        }

        ushort vehicle_length = (ushort) vehicleManager.m_vehicles.m_buffer.Length;
        // Unity's integer Random.Range excludes its maximum, so the start index is 0 to length −
        // 2.
        ushort rdm1 = (ushort) UnityEngine.Random.Range(0, vehicle_length - 1);
        
        // find right found (to end)
        for(ushort i = rdm1 ; i < vehicle_length ; i++){ 

            Vehicle vehicleData = vehicleManager.m_vehicles.m_buffer[i];
           
            if(((vehicleData.m_flags & Vehicle.Flags.Created) != 0) 
                && ((vehicleData.m_flags & Vehicle.Flags.Spawned) != 0)){

                VehicleAI vehicleAI = vehicleData.Info.m_vehicleAI;

                // Train filter: passes when train targets are enabled, or the AI is neither a
                // passenger nor a cargo train AI, or it is a metro AI.
                if(mainInstance.config.wTargetTrain 
                    || (!(vehicleAI is PassengerTrainAI) && !(vehicleAI is CargoTrainAI) || vehicleAI is MetroTrainAI)){
                    
                    // Metro filter: passes when metro targets are enabled, or the AI is neither a
                    // passenger nor a cargo train AI, or it is not a metro AI.
                    if(mainInstance.config.wTargetMetro 
                        || (!(vehicleAI is PassengerTrainAI) && !(vehicleAI is CargoTrainAI) || !(vehicleAI is MetroTrainAI))){
                        
                        if(mainInstance.config.wTargetShip 
                            || !(vehicleAI is ShipAI)){
                            
                            if(mainInstance.config.wTargetPlane 
                                || !(vehicleAI is AircraftAI)){
                                
                                if(mainInstance.config.wTargetBicycle 
                                    || !(vehicleAI is BicycleAI)){
                                    
                                    // Road filter: when on-road targets are disabled, only train,
                                    // metro, ship, aircraft and bicycle AIs pass.
                                    if(mainInstance.config.wTargetOnRoad 
                                        || vehicleAI is PassengerTrainAI || vehicleAI is CargoTrainAI || vehicleAI is MetroTrainAI 
                                        || vehicleAI is ShipAI || vehicleAI is AircraftAI
                                        || vehicleAI is BicycleAI){
                                    
                                        return i;
                                    }
                                }
                            }
                        }
                    }
                }
                        
            }
        }

        // find left found (rdm to start)
        for(int j = rdm1 - 1 ; j >= 0 ; j--){ 

            // Same filter chain as the upward scan, applied to the indices below the random start.
            Vehicle vehicleData = vehicleManager.m_vehicles.m_buffer[j];
            
            if(((vehicleData.m_flags & Vehicle.Flags.Created) != 0) 
                && ((vehicleData.m_flags & Vehicle.Flags.Spawned) != 0)){

                VehicleAI vehicleAI = vehicleData.Info.m_vehicleAI;            
                
                if(mainInstance.config.wTargetTrain 
                    || (!(vehicleAI is PassengerTrainAI) && !(vehicleAI is CargoTrainAI) || vehicleAI is MetroTrainAI)){
                    
                    if(mainInstance.config.wTargetMetro 
                        || (!(vehicleAI is PassengerTrainAI) && !(vehicleAI is CargoTrainAI) || !(vehicleAI is MetroTrainAI))){
                        
                        if(mainInstance.config.wTargetShip 
                            || !(vehicleAI is ShipAI)){
                            
                            if(mainInstance.config.wTargetPlane 
                                || !(vehicleAI is AircraftAI)){
                                
                                if(mainInstance.config.wTargetBicycle 
                                    || !(vehicleAI is BicycleAI)){
                                    
                                    if(mainInstance.config.wTargetOnRoad 
                                        || vehicleAI is PassengerTrainAI || vehicleAI is CargoTrainAI || vehicleAI is MetroTrainAI 
                                        || vehicleAI is ShipAI || vehicleAI is AircraftAI
                                        || vehicleAI is BicycleAI){
                                    
                                        return (ushort) j;
                                    }
                                }
                            }
                        }
                    }
                }
                        
            }
        }

        return 0;
    }

    /// <summary>
    /// Eye offset: each axis is scaled by its per-AI base offset plus the prefab's offset from
    /// config.dictVehicle. For example, forward 2.25 plus a tuned 0.10 gives 2.35 along the
    /// vehicle's forward axis.
    /// </summary>
    private Vector3 GetCameraOffsetForVehicleType4Fpv(Vector3 forward, Vector3 up, Vector3 left){
        
        Vector3 newCameraOffsetForV = Vector3.zero;

        newCameraOffsetForV = forward
                                * (cameraOffsetForward
                                    + mainInstance.config.dictVehicle[currVehicleName].offset[0])
                                + up
                                * (cameraOffsetUp
                                    + mainInstance.config.dictVehicle[currVehicleName].offset[1])
                                + left
                                * (cameraOffsetLeft
                                    + mainInstance.config.dictVehicle[currVehicleName].offset[2]);

        return newCameraOffsetForV;
    }

    /// <summary>
    /// Polar placement: distance times cos(offsetH) along forward, distance times sin(offsetH)
    /// along left, and offsetV along up. For example, an angle of 0 puts the camera straight in
    /// front at the given distance.
    /// </summary>
    private Vector3 GetCameraOffsetForVehicleType4Tpv(Vector3 forward, Vector3 up, Vector3 left, float distance, float offsetH, float offsetV){
        
        Vector3 newCameraOffsetForV = Vector3.zero;

        newCameraOffsetForV = forward
                                * (distance)
                                * (float) Math.Cos(offsetH)                                
                                + up
                                * (offsetV )                                
                                + left
                                * (distance)
                                * (float) Math.Sin(offsetH);

        return newCameraOffsetForV;
    }

    /// <summary>
    /// Computes the displayed speed and the lane and speed symbols, then sends them to the panel
    /// with the vehicle name.
    /// </summary>
    private void SetInfoToLabel(Vehicle v){
        float vx = v.GetLastFrameVelocity().x;
        float vy = v.GetLastFrameVelocity().y;
        float vz = v.GetLastFrameVelocity().z;
                
        string speedText = "";
        string laneText = "";
        // Length of the last-frame velocity times 6.25, rounded down. For example, a velocity of
        // (3, 0, 4) has length 5, which gives 31.25 and then 31.
        velocity = Math.Sqrt((Math.Pow(vx , 2) + Math.Pow(vy , 2) + Math.Pow(vz , 2))) * 6.25;  
        velocity = Math.Floor(velocity);
        
        if(manualCarControl){
            // "< >" when there is more than one same-direction car lane to move between, "..."
            // otherwise.
            if(currVehicleLanes.Length > 1){
                laneText = "< >";
            }else{
                laneText = "...";
            }

            // One symbol per speed level. Off-highway, levels -2, 2 and 3 use dotted variants.
            switch(speedLevel){
                case -2:
                    if(currRoadType == (ushort) 0){
                        speedText = "-.";
                    }else{
                        speedText = "--";
                    }
                    break;
                
                case -1:
                    speedText = "-";
                    break;
                        
                case 0:
                    speedText = "=";
                    break;
            
                case 1:
                    speedText = "+";
                    break;

                case 2:
                    if(currRoadType == (ushort) 0){
                        speedText = "+.";
                    }else{
                        speedText = "++";
                    }
                    break;

                case 3:
                    if(currRoadType == (ushort) 0){
                        speedText = "+.+";
                    }else{
                        speedText = "+++";
                    }
                    break;
            }

        }else{
            // Outside manual control, both symbol fields are blank and only the name and speed
            // line remain.
            speedText = "";
            laneText = "";
                    
        }

        mainInstance.uiPanel.setCurrTargetInfoText(speedText , laneText , currVehicleUniqueName + "\nSpeed: " + velocity + "km/h");
    }

    private void SetInfoColor(){

        Color32 targetInfo;
        // Colour for the name and speed line: yellow in DemoView, cyan with mouse control, white
        // otherwise.
        if(mainInstance.config.viewMode == 3){ // in DemoView
            targetInfo = new Color32(230, 230, 120, 255);

        }else if(mainInstance.config.enableControlOnFollow){
            targetInfo = new Color32(0, 200, 220, 255);

        }else{
            targetInfo = new Color32(255, 255, 255, 255);
        }

        Color32 targetInfo1;
        Color32 targetInfo2;

        // The lane indicator is dimmer green in manual control when only one lane is available.
        if(manualCarControl && currVehicleLanes.Length <= 1){
            targetInfo1 = new Color32(0, 180, 100, 255);
        }else{
            targetInfo1 = new Color32(0, 255, 120, 255);
        }        

        if(manualCarControl){

            // Off-highway, the speed colour is a single orange whatever the level. On a highway it
            // is graded from blue at -2 to red at 3.
            if(currRoadType == 0){  // non-highway
                targetInfo2 = new Color32(255, 200, 100, 255);
            }else{  // in highway
                switch (speedLevel){
                
                    case -2 :  // blue
                               targetInfo2 = new Color32(0, 100, 220, 255);
                               break;
                    case -1 :  // blue
                               targetInfo2 = new Color32(0, 150, 220, 255);
                               break;
                    case 0 :   // cyan    
                               targetInfo2 = new Color32(0, 200, 220, 255);
                               break;
                    case 1 :   // yellow
                                        targetInfo2 = new Color32(255, 200, 0, 255);
                                        break;
                    case 2 :   // orange
                                        targetInfo2 = new Color32(255, 100, 0, 255);
                                        break;
                    case 3 :    // red
                                        targetInfo2 = new Color32(255, 0, 0, 255);
                                        break;

                    default :   // white
                                        targetInfo2 = new Color32(255, 255, 255, 255);
                                        break;

                }
            }

        }else{
            targetInfo2 = new Color32(255, 255, 255, 255);
        }
            
        // Arguments go in the order speed colour, lane colour, name and speed colour.
        mainInstance.uiPanel.setColorToCurrTargetInfoText(targetInfo2, targetInfo1, targetInfo);
    }
    
    
    /// <summary>
    /// Handles TPV input per frame; only the first matching branch runs. Z and X zoom by
    /// sensitivity × 0.05 per frame, for example 0.5 at sensitivity 10, clamped to 0.5..5. A
    /// right-click restores the defaults. Mouse movement orbits and raises, and scrolling down
    /// moves the camera out. The return value is true when offsets changed by input and false for a
    /// reset or no input.
    /// </summary>
    private bool UpdateCameraPositionForTpv(){

        if(Input.GetKey(KeyCode.Z)){
            tpvOffsetDistance -= mainInstance.config.cameraSensitivity * 0.05f;
            tpvOffsetDistance = Mathf.Clamp(tpvOffsetDistance, 0.5f , 5f);

            return true;

        }else if(Input.GetKey(KeyCode.X)){
            tpvOffsetDistance += mainInstance.config.cameraSensitivity * 0.05f;            
            tpvOffsetDistance = Mathf.Clamp(tpvOffsetDistance, 0.5f , 5f);

            return true;
                        
        }else if(Input.GetMouseButtonDown(1)){
            tpvOffsetDistance = 1.2f;
            tpvOffsetH = 3.14f;
            tpvOffsetV = 1.7f;
                        
            return false;

        }else if(Input.GetAxis("Mouse X") != 0 || Input.GetAxis("Mouse Y") != 0 || Input.GetAxis("Mouse ScrollWheel") != 0){
            
            // The orbit angle has no bound and can wind past 2π. The height multiplier is clamped
            // to 0.5..8 below.
            tpvOffsetH -= Input.GetAxis("Mouse X") * mainInstance.config.cameraSensitivity * 0.04f;
            tpvOffsetV += Input.GetAxis("Mouse Y") * mainInstance.config.cameraSensitivity * 0.04f  * (mainInstance.config.invertYAxis ? -1 : 1);
            
            if(Input.GetAxis("Mouse ScrollWheel") < 0){
                tpvOffsetDistance += mainInstance.config.cameraSensitivity * 0.2f;

            }else if(Input.GetAxis("Mouse ScrollWheel") > 0){
                tpvOffsetDistance -= mainInstance.config.cameraSensitivity * 0.2f;
            }
            
            tpvOffsetDistance = Mathf.Clamp(tpvOffsetDistance, 0.5f, 5f);
            tpvOffsetV = Mathf.Clamp(tpvOffsetV, 0.5f, 8f);

            return true;
                        
        }else{
            return false;
            
        }
        
    }

    /// <summary>
    /// With LeftShift held in FPV, edits the prefab's camera corrections in config.dictVehicle and
    /// the FPV near clip. Arrow keys and S/X move the corrections by sensitivity × 0.25 ×
    /// deltaTime, so the rate does not depend on frame rate. StopFollow saves the changes.
    /// </summary>
    private void UpdateCameraPosition(){

        if(Input.GetKey(KeyCode.UpArrow)){
            mainInstance.config.dictVehicle[currVehicleName].offset[0] += mainInstance.config.cameraSensitivity * 0.25f * Time.deltaTime;
                        
        }else if(Input.GetKey(KeyCode.DownArrow)){
            mainInstance.config.dictVehicle[currVehicleName].offset[0] -= mainInstance.config.cameraSensitivity * 0.25f * Time.deltaTime;

        }
        
        if(Input.GetKey(KeyCode.LeftArrow)){
            mainInstance.config.dictVehicle[currVehicleName].offset[2] += mainInstance.config.cameraSensitivity * 0.25f * Time.deltaTime;
                        
        }else if(Input.GetKey(KeyCode.RightArrow)){
            mainInstance.config.dictVehicle[currVehicleName].offset[2] -= mainInstance.config.cameraSensitivity * 0.25f * Time.deltaTime;

        }
        
        if(Input.GetKey(KeyCode.S)){
            mainInstance.config.dictVehicle[currVehicleName].offset[1] += mainInstance.config.cameraSensitivity * 0.25f * Time.deltaTime;

        }else if(Input.GetKey(KeyCode.X)){
            mainInstance.config.dictVehicle[currVehicleName].offset[1] -= mainInstance.config.cameraSensitivity * 0.25f * Time.deltaTime;

        }
        
        if(Input.GetKey(KeyCode.Z)){
            // Steps the near clip by 0.01 and rounds to 2 places, so float drift cannot build up.
            // For example, 0.05 becomes 0.04. The value is clamped to 0.01..1 and the UI slider is
            // kept in sync.
            double cnow = Math.Round((double)(mainInstance.config.nearClipOnFpv - 0.01f) , 2, MidpointRounding.AwayFromZero);
            if(cnow < (double) 0.01f){
                cnow = (double) 0.01f;
            }
            mainInstance.SetNearClipOnFpv((float) cnow);
            mainInstance.uiPanel.sliderNearClipOnFpv.value = (float) cnow;

        }else if(Input.GetKey(KeyCode.C)){
            double cnow = Math.Round((double)(mainInstance.config.nearClipOnFpv + 0.01f) , 2, MidpointRounding.AwayFromZero); 
                                    
            if(cnow > (double) 1){
                cnow = (double) 1;
            }
            mainInstance.SetNearClipOnFpv((float) cnow);
            mainInstance.uiPanel.sliderNearClipOnFpv.value = (float) cnow;
        }
        
    }

    /// <summary>
    /// Builds the two lane maps for the segment of path_position, using only car vehicle lanes with
    /// the same direction as the lane the vehicle is on. It also sets the segment prefab's m_color
    /// to mid-grey and logs neighbour segments and nodes. It returns false when the prefab has no
    /// lanes or an exception occurs, for example when m_lane is out of range; the arrays are
    /// already allocated in both cases.
    /// </summary>
    private bool GetLanesInfo(PathUnit.Position path_position, out int[] lanes , out int[] vehicleLanes){
        
        ushort m_segment = path_position.m_segment;
        uint m_lane = path_position.m_lane;
        NetInfo info = netManager.m_segments.m_buffer[m_segment].Info;

        NetInfo.Direction nextDirection;
        ushort left;
        ushort right;
        netManager.m_segments.m_buffer[m_segment].GetLeftAndRightSegments(m_segment, out left, out right);
        info.m_color = new UnityEngine.Color(0.5f, 0.5f, 0.5f, 1f);
        
        Log.AppendText("\n-------\nm_segment: " + m_segment);
        Log.AppendText("m_nextGridSegment :" + netManager.m_segments.m_buffer[m_segment].m_nextGridSegment);
        Log.AppendText("m_startLeftSegment/m_startRightSegment: " + netManager.m_segments.m_buffer[m_segment].m_startLeftSegment + " / " + netManager.m_segments.m_buffer[m_segment].m_startRightSegment);
        Log.AppendText("m_endLeftSegment/m_endRightSegment: " + netManager.m_segments.m_buffer[m_segment].m_endLeftSegment + " / " + netManager.m_segments.m_buffer[m_segment].m_endRightSegment);
        Log.AppendText("m_blockStartLeft/m_blockStartRight: " + netManager.m_segments.m_buffer[m_segment].m_blockStartLeft + " / " + netManager.m_segments.m_buffer[m_segment].m_blockStartRight);
        Log.AppendText("m_blockEndLeft/m_blockEndRight: " + netManager.m_segments.m_buffer[m_segment].m_blockEndLeft + " / " + netManager.m_segments.m_buffer[m_segment].m_blockEndRight);

        ushort startNode = netManager.m_segments.m_buffer[m_segment].m_startNode;
        ushort endNode = netManager.m_segments.m_buffer[m_segment].m_endNode;
        Log.AppendText("m_startNode/m_endNode: " + startNode + "/" + endNode);
        Log.AppendText("startNode pos/endNode pos : " + netManager.m_nodes.m_buffer[startNode].m_position + "/" + netManager.m_nodes.m_buffer[endNode].m_position);
        Log.AppendText("startNode seg length: " + netManager.m_nodes.m_buffer[startNode].CountSegments());
        Log.AppendText("endNode seg length: " + netManager.m_nodes.m_buffer[endNode].CountSegments());
        
        Log.AppendText("startNode segs: " + netManager.m_nodes.m_buffer[startNode].m_segment0 + " / " 
                        + netManager.m_nodes.m_buffer[startNode].m_segment1 + " / "
                        + netManager.m_nodes.m_buffer[startNode].m_segment2 + " / "
                        + netManager.m_nodes.m_buffer[startNode].m_segment3 + " / "
                        + netManager.m_nodes.m_buffer[startNode].m_segment4 + " / "
                        + netManager.m_nodes.m_buffer[startNode].m_segment5 + " / "
                        + netManager.m_nodes.m_buffer[startNode].m_segment6 + " / "
                        + netManager.m_nodes.m_buffer[startNode].m_segment7);

        Log.AppendText("endNode segs: " + netManager.m_nodes.m_buffer[endNode].m_segment0 + " / " 
                        + netManager.m_nodes.m_buffer[endNode].m_segment1 + " / "
                        + netManager.m_nodes.m_buffer[endNode].m_segment2 + " / "
                        + netManager.m_nodes.m_buffer[endNode].m_segment3 + " / "
                        + netManager.m_nodes.m_buffer[endNode].m_segment4 + " / "
                        + netManager.m_nodes.m_buffer[endNode].m_segment5 + " / "
                        + netManager.m_nodes.m_buffer[endNode].m_segment6 + " / "
                        + netManager.m_nodes.m_buffer[endNode].m_segment7);
                

        lanes = new int[info.m_lanes.Length];
        vehicleLanes = new int[info.m_lanes.Length];

        // No lanes gives empty arrays and false, so ControlVehicle keeps the maps from the
        // previous segment.
        if(info.m_lanes.Length == 0){
            return false;
        }

        try{           
            // For directions other than Forward or Backward, it returns true with both arrays left
            // at zeros and vehicleLanes at the full lane count.
            NetInfo.Direction lane_direction = info.m_lanes[m_lane].m_direction;

            // forward(1) 
            if (lane_direction == NetInfo.Direction.Forward) {
                int i = 0;

                // Forward: slots follow m_sortedLanes order. For example, if sorted order is raw
                // [2, 0, 3, 1] and only lanes 0 and 3 match, then lanes[0] = 0, lanes[3] = 1 and
                // vehicleLanes = [0, 3]; all other entries are -1.
                for (int j = 0; j < info.m_sortedLanes.Length; j++) {
                    int sortedLaneIndex = info.m_sortedLanes[j];
            
                    nextDirection = info.m_lanes[sortedLaneIndex].m_direction;                   
            
                    if(info.m_lanes[sortedLaneIndex].m_laneType == NetInfo.LaneType.Vehicle 
                        && info.m_lanes[sortedLaneIndex].m_vehicleType == VehicleInfo.VehicleType.Car 
                        && lane_direction == nextDirection){
            
                        lanes[sortedLaneIndex] = i;
                        vehicleLanes[i] = sortedLaneIndex;
                        
                        i++;            
                    }else{
                        lanes[sortedLaneIndex] = -1;
                    }                   
                }

                Array.Resize(ref vehicleLanes, i);
            }
            
            // backward(2)
            else if (lane_direction == NetInfo.Direction.Backward) {
                int i = 0;
                int j = 0;
                
                // The first pass only counts the matching lanes; i and j both end up holding that
                // count.
                for (int k = 0; k < info.m_lanes.Length; k++) {

                    nextDirection = info.m_lanes[k].m_direction;
                    
                    if(info.m_lanes[k].m_laneType == NetInfo.LaneType.Vehicle 
                        && info.m_lanes[k].m_vehicleType == VehicleInfo.VehicleType.Car 
                        && lane_direction == nextDirection){
                        
                        i++; // length
                        j++;
                    }

                }

                // Backward: slots are numbered down from count − 1 in sorted order, so slot 0 is
                // the last matching lane in sorted order. For example, matches raw 1 and then raw
                // 4 give lanes[1] = 1, lanes[4] = 0 and vehicleLanes = [4, 1].
                for (int j2 = 0; j2 < info.m_sortedLanes.Length; j2++) {
                    int sortedLaneIndex = info.m_sortedLanes[j2];
                    
                    nextDirection = info.m_lanes[sortedLaneIndex].m_direction;   
                    
                    if(info.m_lanes[sortedLaneIndex].m_laneType == NetInfo.LaneType.Vehicle 
                        && info.m_lanes[sortedLaneIndex].m_vehicleType == VehicleInfo.VehicleType.Car 
                        && lane_direction == nextDirection){
                                            
                        lanes[sortedLaneIndex] = i - 1; 
                        vehicleLanes[i-1] = sortedLaneIndex;

                        i--;
                    }else{
                        lanes[sortedLaneIndex] = -1;
                    }                   
                }

                Array.Resize(ref vehicleLanes, j);

            }

            return true;
             
        }catch(Exception e){

            Log.AppendText("!Error: GetLanesInfo > : " + e);

            return false;
        }
    }

    /// <summary>
    /// Manual car control for FPV. The parameter is the currVehicle field passed by reference from
    /// Update. The method keeps the lane maps in step with the current segment and turns key
    /// presses into lane writes on the path units and into speed levels.
    /// </summary>
    private void ControlVehicle(ref Vehicle currVehicle){       
        // get path data
        currPosIndex = currVehicle.m_pathPositionIndex >> 1;
        curr_path_position = pathManager.m_pathUnits.m_buffer[currVehicle.m_path].GetPosition(currPosIndex);
        
        currSegName = netManager.m_segments.m_buffer[curr_path_position.m_segment].Info.name;
        currRoadType = IsHighway(currSegName);     
        
        // When the segment changed
        if(currLanes == null || (curr_path_position.m_segment != lastSegment)){
            
            int[] lanes;
            int[] vehicleLanes;
            
            if(GetLanesInfo(curr_path_position , out lanes , out vehicleLanes)){
                currLanes = lanes;
                currVehicleLanes = vehicleLanes;
            }
            
            
            // In manual mode the vehicle's current slot is carried onto the next segment, so a
            // chosen lane holds across junctions.
            if(manualCarControl && currVehicleLanes.Length != 0){ 
                manualLanePos = (short) currLanes[curr_path_position.m_lane];
                SetLaneToNextSegment(currVehicle, manualLanePos);
            }

            if(currVehicle.m_blockCounter != 0){
                Log.AppendText("m_blockCounter: " + currVehicle.m_blockCounter);
            }
            
            if(currVehicle.m_waitCounter != 0){
                Log.AppendText("m_waitCounter: " + currVehicle.m_waitCounter);
            }

        }

        lastSegment = curr_path_position.m_segment;
    
        // Left or Z moves one slot down, unless already at slot 0. It writes the raw lane into the
        // current path slot and repeats the choice for the next segment. For example, from slot 2
        // it goes to slot 1 and writes currVehicleLanes[1].
        if(!Input.GetKey(KeyCode.LeftShift) && (Input.GetKeyDown(KeyCode.LeftArrow) || Input.GetKeyDown(KeyCode.Z))){
            manualCarControl = true;
            manualLanePos = (short) currLanes[curr_path_position.m_lane];

            if(manualLanePos > 0){ 
                manualLanePos--;

                RunOnTheLane(currVehicle.m_path, currPosIndex, (short) currVehicleLanes[manualLanePos]);
                
                SetLaneToNextSegment(currVehicle, manualLanePos);
            }
        }

        if(!Input.GetKey(KeyCode.LeftShift) && (Input.GetKeyDown(KeyCode.RightArrow) || Input.GetKeyDown(KeyCode.C))){
            manualCarControl = true;
            manualLanePos = (short) currLanes[curr_path_position.m_lane];

            // Right or C moves one slot up, as long as the current slot is below the last one.
            if(currLanes[curr_path_position.m_lane] < currVehicleLanes.Length - 1){              
                manualLanePos++;
                
                RunOnTheLane(currVehicle.m_path, currPosIndex, (short) currVehicleLanes[manualLanePos]);
                
                SetLaneToNextSegment(currVehicle, manualLanePos);
            }      
        }

        // Up/S and Down/X step the speed level once per key press and switch on manual control,
        // even without a lane change.
        if(!Input.GetKey(KeyCode.LeftShift) && (Input.GetKeyDown(KeyCode.UpArrow) || Input.GetKeyDown(KeyCode.S))){
            manualCarControl = true;
            BoostSpeed(currVehicle, true);

        }
        if(!Input.GetKey(KeyCode.LeftShift) && (Input.GetKeyDown(KeyCode.DownArrow) || Input.GetKeyDown(KeyCode.X))){
            manualCarControl = true;
            BoostSpeed(currVehicle, false);
        }
            
        // Holding RightShift, or pressing A, ends manual control. It resets the name marker (D|=
        // in CarDrive, cleared otherwise), the speed level and the chosen slot.
        if(!Input.GetKey(KeyCode.LeftShift) && (Input.GetKey(KeyCode.RightShift) || Input.GetKeyDown(KeyCode.A))){            
            manualCarControl = false;
            
            if(mainInstance.inCarDrive){ // for CarDrive
                instanceManager.SetName(currVehicleInstanceID, "D|=");						
            }else{
				instanceManager.SetName(currVehicleInstanceID, null);
            }


            speedLevel = 0;
            manualLanePos = -1;
        }

        
    }


    /// <summary>
    /// Writes the chosen slot into the next path position, so the vehicle stays in the chosen lane
    /// after the current one. When the next segment's prefab name differs, the slot is shifted by
    /// the lane-count difference. For example, slot 2 of 3 lanes onto 2 lanes becomes 2 − 1 = 1,
    /// and slot 0 of 2 lanes onto 4 lanes becomes 2. When the names are equal, the slot is kept
    /// unchanged.
    /// </summary>
    private void SetLaneToNextSegment(Vehicle currVehicle, int curr_lane_index){
        
        if(manualLanePos != -1){
                                
            PathUnit path;
            PathUnit.Position next_path_position = default(PathUnit.Position);
            string nextSegName;
            uint nextPath;

            int prev_lane = curr_lane_index;
                                    
            path = pathManager.m_pathUnits.m_buffer[currVehicle.m_path];
            // Fills next_path_position. Its return value is not checked, so at the end of a path
            // the default position, segment 0, is used.
            path.GetNextPosition(currPosIndex, out next_path_position);
                                    
            nextSegName = netManager.m_segments.m_buffer[next_path_position.m_segment].Info.name;

            int[] nextLanes;
            if(GetLanesInfo(next_path_position , out nextLanes , out nextVehicleLanes)){
                                        
                try { 
                    if(currSegName != nextSegName){ // if segment were changed

                            if(currVehicleLanes.Length > nextVehicleLanes.Length){
                                prev_lane = Mathf.Max(prev_lane - (currVehicleLanes.Length - 1 - (nextVehicleLanes.Length - 1)) , 0);

                            }else if(currVehicleLanes.Length < nextVehicleLanes.Length){
                                prev_lane = prev_lane + (nextVehicleLanes.Length - currVehicleLanes.Length);
                            }
                            
                            // On next segments named BasicRoadTL or Medium Avenue TL, slot 0 is
                            // raised to slot 1.
                            if(prev_lane == 0){
                                if(nextSegName.Contains("BasicRoadTL") // small avenue
                                    || nextSegName.Contains("Medium Avenue TL") // medium avenue
                                ){
                                    prev_lane = 1; //don't go the left lane anymore...
                                }
                            }                                                                
                        }         
                        
                        if(nextVehicleLanes.Length != 0){
               
                            // When the current slot is the last one in this path unit, the lane is
                            // written into slot 0 of the next path unit.
                            if(currPosIndex < path.m_positionCount - 1){
                                RunOnTheLane(currVehicle.m_path, currPosIndex + 1, (short) nextVehicleLanes[prev_lane]);
                                    
                            }else{
                                nextPath = path.m_nextPathUnit;
                                RunOnTheLane(nextPath, 0, (short) nextVehicleLanes[prev_lane]);
                                    
                            }        
                        }
                        
                }catch(Exception e){
                    Log.AppendText("!Error: SetLaneToNextSegment > : " + e);
                }
            }                 
        }
    }

    /// <summary>
    /// Case-sensitive substring test on the prefab name; returns 1 or 0 for use as currRoadType.
    /// </summary>
    private ushort IsHighway(string segName){        
        if(segName.Contains("Highway")){
            return 1;
        }
        
        return 0;
    }

    /// <summary>
    /// Writes the lane byte straight into slot index of the path unit m_path in the PathManager
    /// buffer. Indices outside 0..11 write nothing. The short lane is cast to byte.
    /// </summary>
    private void RunOnTheLane(uint m_path, int index, short lane){
                                
        switch(index){
            case 0:{
                pathManager.m_pathUnits.m_buffer[m_path].m_position00.m_lane = (byte) lane;
                break;
            }case 1:{
                pathManager.m_pathUnits.m_buffer[m_path].m_position01.m_lane = (byte) lane;
                break;
            }case 2:{
                pathManager.m_pathUnits.m_buffer[m_path].m_position02.m_lane = (byte) lane;
                break;
            }case 3:{
                pathManager.m_pathUnits.m_buffer[m_path].m_position03.m_lane = (byte) lane;
                break;
            }case 4:{
                pathManager.m_pathUnits.m_buffer[m_path].m_position04.m_lane = (byte) lane;
                break;
            }case 5:{
                pathManager.m_pathUnits.m_buffer[m_path].m_position05.m_lane = (byte) lane;
                break;
            }case 6:{
                pathManager.m_pathUnits.m_buffer[m_path].m_position06.m_lane = (byte) lane;
                break;
            }case 7:{
                pathManager.m_pathUnits.m_buffer[m_path].m_position07.m_lane = (byte) lane;
                break;
            }case 8:{
                pathManager.m_pathUnits.m_buffer[m_path].m_position08.m_lane = (byte) lane;
                break;
            }case 9:{
                pathManager.m_pathUnits.m_buffer[m_path].m_position09.m_lane = (byte) lane;
                break;
            }case 10:{
                pathManager.m_pathUnits.m_buffer[m_path].m_position10.m_lane = (byte) lane;
                break;
            }case 11:{
                pathManager.m_pathUnits.m_buffer[m_path].m_position11.m_lane = (byte) lane;
                break;
            }
        }
    }

    /// <summary>
    /// Steps speedLevel by one, clamps it to -2..3 and writes the matching marker into the instance
    /// name: prefix D| in CarDrive or W| otherwise, then "--", "-", "=", "+", "++" or "+++". For
    /// example, pressing up three times from 0 ends at "+++".
    /// </summary>
    private void BoostSpeed(Vehicle currVehicle, bool speedUp){
        
        if(i_vehicle == 0){ 
            return;
        }
        
        if(speedUp){
            speedLevel++;
        }else{
            speedLevel--;
        }

        if(speedLevel < -2){
            speedLevel = -2;
        }

        if(speedLevel > 3){
            speedLevel = 3;
        }
                
        switch(speedLevel){
            case -2 :   if(mainInstance.inCarDrive){ // for CarDrive
                            instanceManager.SetName(currVehicleInstanceID, "D|--");
                            
                        }else{
                            instanceManager.SetName(currVehicleInstanceID, "W|--");
                        }
                        break;

            case -1 :   if(mainInstance.inCarDrive){ // for CarDrive
                            instanceManager.SetName(currVehicleInstanceID, "D|-");
                            
                        }else{
                            instanceManager.SetName(currVehicleInstanceID, "W|-");
                        }
                        break;
                        
            case 0 :    if(mainInstance.inCarDrive){ // for CarDrive
                            instanceManager.SetName(currVehicleInstanceID, "D|=");
                            
                        }else{
                            instanceManager.SetName(currVehicleInstanceID, "W|=");
                        }
                        break;
            
            case 1 :    if(mainInstance.inCarDrive){ // for CarDrive
                            instanceManager.SetName(currVehicleInstanceID, "D|+");
                            
                        }else{
                            instanceManager.SetName(currVehicleInstanceID, "W|+");
                        }
                        break;
            
            case 2 :    if(mainInstance.inCarDrive){ // for CarDrive
                            instanceManager.SetName(currVehicleInstanceID, "D|++");
                            
                        }else{
                            instanceManager.SetName(currVehicleInstanceID, "W|++");
                        }
                        break;

            case 3 :    if(mainInstance.inCarDrive){ // for CarDrive
                            instanceManager.SetName(currVehicleInstanceID, "D|+++");
                            
                        }else{
							instanceManager.SetName(currVehicleInstanceID, "W|+++");
                        } 
                        break;
        }
        

    }

    
    /// <summary>
    /// Restores the mouse look offsets and the TPV orbit multipliers to the values StartFollow
    /// uses, without stopping the follow.
    /// </summary>
    public void ReleaseVehicleCameraControl(){
        lookAtOffsetLeft = 0f;
        lookAtOffsetUp = 0f;

        tpvOffsetDistance = 1.2f;
        tpvOffsetH = 3.14f;
        tpvOffsetV = 1.7f;
    }
    
    /// <summary>
    /// Flips the horizontal-only look option, saves it and updates the UI checkbox. For cars it
    /// also clears any vertical look offset, so the view goes back to level at once.
    /// </summary>
    public void ToggleViewChOnlyHorOnVeh(){
        mainInstance.config.viewChOnlyHorOnVeh = !mainInstance.config.viewChOnlyHorOnVeh;
        mainInstance.SaveConfig();     
        mainInstance.uiPanel.checkViewChOnlyHorOnVeh.isChecked = mainInstance.config.viewChOnlyHorOnVeh;

        if(currVehicleAI is CarAI){
            lookAtOffsetUp = 0f;                            
        }
    }

}
    }
}
