// Stand-in for part of the game: vehicles, their prefabs, their AIs and manager, and the demo traffic.
// A plain replacement written from the add-ons' calls, not the real game.
using System;
using System.Runtime.CompilerServices;
using ColossalFramework;
using ColossalFramework.Math;
using UnityEngine;

public struct Vehicle
{
    [Flags]
    public enum Flags : uint
    {
        /// <summary>
        /// These bit values are not the game's, where Deleted holds 2 and Spawned 4, so raw flag
        /// numbers stored or logged by an add-on do not match between the two.
        /// </summary>
        None = 0, Created = 1, Spawned = 1 << 1, Inverted = 1 << 2, Reversed = 1 << 3, Leaving = 1 << 4, Arriving = 1 << 5,
        Stopped = 1 << 6, WaitingPath = 1 << 7, WaitingSpace = 1 << 8, Congestion = 1 << 9, DummyTraffic = 1 << 10,
        Emergency2 = 1 << 11, Flying = 1 << 12, InsideBuilding = 1 << 13, LeftHandDrive = 1 << 14, OnGravel = 1 << 15,
        Parking = 1 << 16, Transition = 1 << 17, Underground = 1 << 18
    }

    [Flags] public enum Flags2 : uint { None = 0, Blown = 1, Floating = 2 }

    public struct Frame
    {
        public Vector3 m_position, m_velocity, m_swayPosition, m_swayVelocity;
        public Quaternion m_rotation;
        public Vector4 m_lightIntensity;
        public float m_angleVelocity, m_steerAngle, m_travelDistance;
        public bool m_underground, m_transition, m_insideBuilding;
    }

    // A ring of the last four frames: the step of simulation frame f writes slot (f >> 4) & 3.
    public Frame m_frame0, m_frame1, m_frame2, m_frame3;
    public Vector4 m_targetPos0, m_targetPos1, m_targetPos2, m_targetPos3;
    public Flags m_flags;
    public Flags2 m_flags2;
    public uint m_path;
    public byte m_pathPositionIndex, m_lastPathOffset, m_blockCounter, m_waitCounter, m_transferType, m_lastFrame;
    public ushort m_infoIndex, m_leadingVehicle, m_trailingVehicle, m_cargoParent, m_sourceBuilding, m_targetBuilding;
    public ushort m_nextGridVehicle;
    public int m_gridCell;

    public VehicleInfo Info { get { return PrefabCollection<VehicleInfo>.GetPrefab(m_infoIndex); } }

    public Frame GetFrame(int slot)
    {
        switch (slot & 3) { case 0: return m_frame0; case 1: return m_frame1; case 2: return m_frame2; default: return m_frame3; }
    }

    public void SetFrame(int slot, Frame frame)
    {
        switch (slot & 3) { case 0: m_frame0 = frame; break; case 1: m_frame1 = frame; break; case 2: m_frame2 = frame; break; default: m_frame3 = frame; break; }
    }

    public Frame GetFrameData(uint simulationFrame) { return GetFrame((int)(simulationFrame >> 4)); }
    public Frame GetLastFrameData() { return GetFrame(m_lastFrame); }
    public Vector3 GetLastFramePosition() { return GetLastFrameData().m_position; }
    public Vector3 GetLastFrameVelocity() { return GetLastFrameData().m_velocity; }

    // Between the frame before the reference frame and the reference frame, on a curve that keeps both velocities.
    public void GetSmoothPosition(ushort vehicleID, out Vector3 position, out Quaternion rotation)
    {
        SimulationManager simulation = SimulationManager.instance;
        uint frame = simulation.m_referenceFrameIndex;
        Frame a = GetFrameData(frame - 16), b = GetFrameData(frame);
        float t = ((frame & 15) + simulation.m_referenceTimer) * 0.0625f;
        position = new Bezier3(a.m_position, a.m_position + a.m_velocity * 0.333f, b.m_position - b.m_velocity * 0.333f, b.m_position).Position(t);
        rotation = Quaternion.Lerp(a.m_rotation, b.m_rotation, t);
    }

    public Vector4 GetTargetPos(int index)
    {
        switch (index) { case 0: return m_targetPos0; case 1: return m_targetPos1; case 2: return m_targetPos2; default: return m_targetPos3; }
    }

    public void SetTargetPos(int index, Vector4 pos)
    {
        switch (index) { case 0: m_targetPos0 = pos; break; case 1: m_targetPos1 = pos; break; case 2: m_targetPos2 = pos; break; default: m_targetPos3 = pos; break; }
    }

    // This vehicle's length and that of all its trailers.
    public float CalculateTotalLength(ushort vehicleID)
    {
        Vehicle[] vehicles = VehicleManager.instance.m_vehicles.m_buffer;
        float length = Info.m_generatedInfo.m_size.z;
        int count = 0;
        for (ushort trailer = m_trailingVehicle; trailer != 0 && ++count < 16384; trailer = vehicles[trailer].m_trailingVehicle)
            length += vehicles[trailer].Info.m_generatedInfo.m_size.z;
        return length;
    }

    public ushort GetFirstVehicle(ushort vehicleID)
    {
        Vehicle[] vehicles = VehicleManager.instance.m_vehicles.m_buffer;
        int count = 0;
        for (ushort leading = m_leadingVehicle; leading != 0 && ++count < 16384; leading = vehicles[leading].m_leadingVehicle)
            vehicleID = leading;
        return vehicleID;
    }

    // Leaves the world (with its trailers); an unspawned vehicle that waits for nothing is released by its AI.
    public void Unspawn(ushort vehicleID)
    {
        VehicleManager manager = VehicleManager.instance;
        Vehicle[] vehicles = manager.m_vehicles.m_buffer;
        m_flags &= ~(Flags.Spawned | Flags.WaitingSpace);
        manager.RemoveFromGrid(vehicleID, ref this);
        int count = 0;
        for (ushort trailer = m_trailingVehicle; trailer != 0 && ++count < 16384; trailer = vehicles[trailer].m_trailingVehicle)
        {
            vehicles[trailer].m_flags &= ~Flags.Spawned;
            manager.RemoveFromGrid(trailer, ref vehicles[trailer]);
        }
    }
}

public class VehicleInfo : PrefabInfo
{
    [Flags] public enum VehicleType : uint { None = 0, Car = 1, Metro = 2, Train = 4, Ship = 8, Plane = 16, Bicycle = 32, Tram = 64 }

    public VehicleType m_vehicleType = VehicleType.Car;
    public VehicleAI m_vehicleAI;
    public ItemClass m_class;
    public VehicleInfoGen m_generatedInfo = new VehicleInfoGen();
    public Mesh m_mesh;
    public Color m_color0 = Color.white;
    public bool m_isLargeVehicle;
    public float m_maxSpeed = 10f, m_acceleration = 1f, m_braking = 2f, m_turning = 0.5f;
    public float m_springs = 0.5f, m_dampers = 0.5f;
    public float m_lodRenderDistance = 400f;
}

public class VehicleInfoGen
{
    public Vector3 m_size = new Vector3(2f, 1.5f, 4f);
}

// A vehicle's behaviour. The step of one vehicle: SimulationStep(id, data, lodRefPos) handles the path
// finding result and spawning, then steps the vehicle and its trailers through SimulationStep(id, data,
// leaderID, leader, lod), which runs the six-argument step on the newest frame and stores the result as
// the next frame of the ring.
public class VehicleAI : PrefabAI
{
    public VehicleInfo m_info;

    const byte PathReady = 4, PathFailed = 8;

    public virtual void SimulationStep(ushort vehicleID, ref Vehicle data, Vector3 physicsLodRefPos)
    {
        VehicleManager manager = VehicleManager.instance;
        if ((data.m_flags & Vehicle.Flags.WaitingPath) != Vehicle.Flags.None)
        {
            byte result = data.m_path == 0 ? PathFailed : PathManager.instance.m_pathUnits.m_buffer[data.m_path].m_pathFindFlags;
            if ((result & PathReady) != 0)
            {
                data.m_pathPositionIndex = 255;
                data.m_flags &= ~(Vehicle.Flags.WaitingPath | Vehicle.Flags.Arriving);
                PathfindSuccess(vehicleID, ref data);
                TrySpawn(vehicleID, ref data);
            }
            else if ((result & PathFailed) != 0)
            {
                data.m_flags &= ~Vehicle.Flags.WaitingPath;
                if (data.m_path != 0) PathManager.instance.ReleasePath(data.m_path);
                data.m_path = 0;
                PathfindFailure(vehicleID, ref data);
                return;
            }
        }
        else if ((data.m_flags & Vehicle.Flags.WaitingSpace) != Vehicle.Flags.None)
        {
            TrySpawn(vehicleID, ref data);
        }
        Vector3 last = data.GetLastFramePosition();
        int lodPhysics = (physicsLodRefPos - last).sqrMagnitude >= 1100f * 1100f ? 2
            : (SimulationManager.instance.m_simulationView.m_position - last).sqrMagnitude >= 500f * 500f ? 1 : 0;
        SimulationStep(vehicleID, ref data, vehicleID, ref data, lodPhysics);
        int count = 0;
        for (ushort trailer = data.m_trailingVehicle; trailer != 0 && ++count < 16384;)
        {
            ushort next = manager.m_vehicles.m_buffer[trailer].m_trailingVehicle;
            manager.m_vehicles.m_buffer[trailer].Info.m_vehicleAI.SimulationStep(trailer, ref manager.m_vehicles.m_buffer[trailer], vehicleID, ref data, lodPhysics);
            trailer = next;
        }
        if ((data.m_flags & (Vehicle.Flags.Spawned | Vehicle.Flags.WaitingPath | Vehicle.Flags.WaitingSpace)) == Vehicle.Flags.None && data.m_cargoParent == 0)
            manager.ReleaseVehicle(vehicleID);
    }

    public virtual void SimulationStep(ushort vehicleID, ref Vehicle vehicleData, ushort leaderID, ref Vehicle leaderData, int lodPhysics)
    {
        Vehicle.Frame frame = vehicleData.GetLastFrameData();
        SimulationStep(vehicleID, ref vehicleData, ref frame, leaderID, ref leaderData, lodPhysics);
        int slot = (int)(SimulationManager.instance.m_currentFrameIndex >> 4) & 3;
        vehicleData.SetFrame(slot, frame);
        vehicleData.m_lastFrame = (byte)slot;
        if (vehicleData.m_gridCell != 0) VehicleManager.instance.AddToGrid(vehicleID, ref vehicleData, vehicleData.Info.m_isLargeVehicle);
    }

    // What every vehicle's step ends with, after its AI has moved the frame: a vehicle that has left the
    // map leaves the world, and one on the ground is kept above the terrain.
    public virtual void SimulationStep(ushort vehicleID, ref Vehicle vehicleData, ref Vehicle.Frame frameData, ushort leaderID, ref Vehicle leaderData, int lodPhysics)
    {
        Vector3 p = frameData.m_position;
        if (Mathf.Max(Mathf.Abs(p.x), Mathf.Abs(p.z)) > 8640f && (leaderData.m_flags & Vehicle.Flags.Spawned) != Vehicle.Flags.None)
        {
            leaderData.Unspawn(leaderID);
            return;
        }
        if ((leaderData.m_flags & (Vehicle.Flags.Flying | Vehicle.Flags.Underground)) == Vehicle.Flags.None)
            frameData.m_position.y = Mathf.Max(p.y, TerrainManager.instance.SampleDetailHeight(p));
    }

    // The speed for a lane's speed limit (1 = 8 units a step) and a curve (turn angle over distance).
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual float CalculateTargetSpeed(ushort vehicleID, ref Vehicle data, float speedLimit, float curve)
    {
        float cornering = 1000f / (1f + curve * 1000f / m_info.m_turning) + 2f;
        return Mathf.Min(Mathf.Min(cornering, 8f * speedLimit), m_info.m_maxSpeed);
    }

    // The highest speed from which braking still comes down to targetSpeed within distance.
    protected static float MaxSpeedBefore(float distance, float targetSpeed, float braking)
    {
        return Mathf.Sqrt(Mathf.Max(0f, targetSpeed * targetSpeed + 2f * braking * distance));
    }

    // Puts the vehicle and its trailers into the world (and the grid).
    public virtual bool TrySpawn(ushort vehicleID, ref Vehicle vehicleData)
    {
        if ((vehicleData.m_flags & Vehicle.Flags.Spawned) != Vehicle.Flags.None) return true;
        VehicleManager manager = VehicleManager.instance;
        vehicleData.m_flags = (vehicleData.m_flags & ~Vehicle.Flags.WaitingSpace) | Vehicle.Flags.Spawned;
        manager.AddToGrid(vehicleID, ref vehicleData, m_info.m_isLargeVehicle);
        int count = 0;
        for (ushort trailer = vehicleData.m_trailingVehicle; trailer != 0 && ++count < 16384; trailer = manager.m_vehicles.m_buffer[trailer].m_trailingVehicle)
        {
            manager.m_vehicles.m_buffer[trailer].m_flags |= Vehicle.Flags.Spawned;
            manager.AddToGrid(trailer, ref manager.m_vehicles.m_buffer[trailer], m_info.m_isLargeVehicle);
        }
        return true;
    }

    // Where the vehicle comes from (and goes back to); with its target known and no path yet, it sets out.
    public virtual void SetSource(ushort vehicleID, ref Vehicle data, ushort sourceBuilding)
    {
        data.m_sourceBuilding = sourceBuilding;
        if (sourceBuilding != 0 && data.m_targetBuilding != 0 && data.m_path == 0) SetTarget(vehicleID, ref data, data.m_targetBuilding);
    }

    // Heads for the building: a path from where the vehicle is to the lane by the building's sidewalk.
    public virtual void SetTarget(ushort vehicleID, ref Vehicle data, ushort targetBuilding)
    {
        data.m_targetBuilding = targetBuilding;
        if (targetBuilding == 0) return;
        Vector3 end = BuildingManager.instance.m_buildings.m_buffer[targetBuilding].CalculateSidewalkPosition(0f, 3f);
        StartPathFind(vehicleID, ref data, data.GetLastFramePosition(), end);
    }

    protected bool StartPathFind(ushort vehicleID, ref Vehicle data, Vector3 start, Vector3 end)
    {
        VehicleInfo.VehicleType type = m_info.m_vehicleType;
        if ((type & VehicleInfo.VehicleType.Bicycle) != 0) type |= VehicleInfo.VehicleType.Car; // bicycles ride in the car lanes
        ItemClass.Service service = (type & (VehicleInfo.VehicleType.Train | VehicleInfo.VehicleType.Metro)) != 0 ? ItemClass.Service.PublicTransport : ItemClass.Service.Road;
        NetInfo.LaneType lanes = NetInfo.LaneType.Vehicle | NetInfo.LaneType.TransportVehicle;
        SimulationManager simulation = SimulationManager.instance;
        if (!PathManager.FindPathPosition(start, service, lanes, type, false, false, 32f, out PathUnit.Position startA, out PathUnit.Position startB, out float _, out float _)
            || !PathManager.FindPathPosition(end, service, lanes, type, false, false, 32f, out PathUnit.Position endA, out PathUnit.Position endB, out float _, out float _)
            || !PathManager.instance.CreatePath(out uint path, ref simulation.m_randomizer, simulation.m_currentBuildIndex, startA, startB, endA, endB, lanes, type, 20000f, m_info.m_isLargeVehicle, false, false, false))
            return false;
        if (data.m_path != 0) PathManager.instance.ReleasePath(data.m_path);
        data.m_path = path;
        data.m_flags |= Vehicle.Flags.WaitingPath;
        return true;
    }

    // The path is ready: the vehicle sets out from where it stands.
    protected virtual void PathfindSuccess(ushort vehicleID, ref Vehicle data)
    {
        Vector4 here = data.GetLastFramePosition();
        for (int i = 0; i < 4; i++) data.SetTargetPos(i, here);
        data.m_blockCounter = 0;
        if (data.m_sourceBuilding != 0) data.m_flags |= Vehicle.Flags.Leaving;
    }

    protected virtual void PathfindFailure(ushort vehicleID, ref Vehicle data)
    {
        data.Unspawn(vehicleID);
    }

    protected virtual void InvalidPath(ushort vehicleID, ref Vehicle vehicleData, ushort leaderID, ref Vehicle leaderData)
    {
        if (leaderData.m_path != 0) PathManager.instance.ReleasePath(leaderData.m_path);
        leaderData.m_path = 0;
        leaderData.Unspawn(leaderID);
    }

    // At the target: a vehicle that came from another building heads back there; true when it is done
    // (it then leaves the world).
    protected virtual bool ArriveAtDestination(ushort vehicleID, ref Vehicle vehicleData)
    {
        ushort back = vehicleData.m_sourceBuilding;
        if (back != 0 && vehicleData.m_targetBuilding != 0 && back != vehicleData.m_targetBuilding)
        {
            vehicleData.m_sourceBuilding = vehicleData.m_targetBuilding;
            SetTarget(vehicleID, ref vehicleData, back);
            if ((vehicleData.m_flags & Vehicle.Flags.WaitingPath) != Vehicle.Flags.None) return false;
        }
        return true;
    }

    // With no path left, a vehicle pulls up at its target building's sidewalk when that lies near.
    protected virtual void UpdateBuildingTargetPositions(ushort vehicleID, ref Vehicle vehicleData, Vector3 refPos, ushort leaderID, ref Vehicle leaderData, ref int index, float minSqrDistance)
    {
        ushort target = leaderData.m_targetBuilding;
        if (leaderData.m_path != 0 || target == 0 || target == leaderData.m_sourceBuilding || index >= 4) return;
        Vector3 door = BuildingManager.instance.m_buildings.m_buffer[target].CalculateSidewalkPosition(0f, 3f);
        float sqrDistance = (door - refPos).sqrMagnitude;
        if (sqrDistance > 64f * 64f || (index > 0 && sqrDistance < minSqrDistance)) return;
        vehicleData.SetTargetPos(index++, new Vector4(door.x, door.y, door.z, 2f));
    }

    // Fills target positions from index on, each at least the given distance from the one before (the
    // first from refPos), from the lane curves of the path's positions and the curves that join them;
    // each carries in w the speed CalculateTargetSpeed gives there. The vehicle's path state (position
    // index, odd while between two positions, and the offset reached) moves on only with the first target.
    protected virtual void UpdatePathTargetPositions(ushort vehicleID, ref Vehicle vehicleData, Vector3 refPos, ref int index, int max, float minSqrDistanceA, float minSqrDistanceB)
    {
        PathManager paths = PathManager.instance;
        NetManager net = NetManager.instance;
        PathUnit[] units = paths.m_pathUnits.m_buffer;
        NetLane[] lanes = net.m_lanes.m_buffer;
        Vector4 target = vehicleData.m_targetPos0;
        target.w = 1000f;
        float minSqr = minSqrDistanceA;
        uint unit = vehicleData.m_path;
        byte positionIndex = vehicleData.m_pathPositionIndex, offset = vehicleData.m_lastPathOffset;
        if (positionIndex == 255)
        {
            positionIndex = 0;
            if (index <= 0) vehicleData.m_pathPositionIndex = 0;
            if (!units[unit].CalculatePathPositionOffset(0, target, out offset)) { InvalidPath(vehicleID, ref vehicleData, vehicleID, ref vehicleData); return; }
        }
        if (!units[unit].GetPosition(positionIndex >> 1, out PathUnit.Position position)) { InvalidPath(vehicleID, ref vehicleData, vehicleID, ref vehicleData); return; }
        uint lane = PathManager.GetLaneID(position);
        while (true)
        {
            if ((positionIndex & 1) == 0)
            {
                float speed = LaneSpeed(vehicleID, ref vehicleData, position, lane);
                while (offset != position.m_offset)
                {
                    float left = Mathf.Sqrt(minSqr) - Vector3.Distance(target, refPos);
                    int step = 4 + Mathf.Max(0, Mathf.CeilToInt(left * 255f / (lanes[lane].m_length + 1f)));
                    offset = offset < position.m_offset ? (byte)Mathf.Min(offset + step, position.m_offset) : (byte)Mathf.Max(offset - step, position.m_offset);
                    Vector3 p = lanes[lane].CalculatePosition(offset / 255f);
                    target.Set(p.x, p.y, p.z, Mathf.Min(target.w, speed));
                    if (EmitTarget(ref vehicleData, ref index, max, ref target, ref refPos, ref minSqr, minSqrDistanceB, offset)) return;
                }
                positionIndex++;
                offset = 0;
                if (index <= 0) { vehicleData.m_pathPositionIndex = positionIndex; vehicleData.m_lastPathOffset = 0; }
            }
            int nextIndex = (positionIndex >> 1) + 1;
            uint nextUnit = unit;
            if (nextIndex >= units[unit].m_positionCount)
            {
                nextIndex = 0;
                nextUnit = units[unit].m_nextPathUnit;
                if (nextUnit == 0) break;
            }
            if (!units[nextUnit].GetPosition(nextIndex, out PathUnit.Position next)) { InvalidPath(vehicleID, ref vehicleData, vehicleID, ref vehicleData); return; }
            uint nextLane = PathManager.GetLaneID(next);
            PathUnit.CalculatePathPositionOffset(nextLane, target, out byte nextOffset);
            if (nextLane != lane)
            {
                // Across the junction: a curve from this lane's exit, leaving along the travel direction,
                // to the next lane's entry, its direction there pointing back against the travel.
                lanes[lane].CalculatePositionAndDirection(position.m_offset / 255f, out Vector3 a, out Vector3 exitDir);
                lanes[nextLane].CalculatePositionAndDirection(nextOffset / 255f, out Vector3 d, out Vector3 entryDir);
                if (position.m_offset == 0) exitDir = -exitDir;
                if (nextOffset < next.m_offset) entryDir = -entryDir;
                exitDir.Normalize();
                entryDir.Normalize();
                Bezier3 curve = new Bezier3 { a = a, d = d };
                NetSegment.CalculateMiddlePoints(a, exitDir, d, entryDir, true, true, out curve.b, out curve.c, out float length);
                float turn = Mathf.PI * 0.5f * (1f + Vector3.Dot(exitDir, entryDir)) / Mathf.Max(length, 1f);
                float speed = Mathf.Min(LaneSpeed(vehicleID, ref vehicleData, next, nextLane), CalculateTargetSpeed(vehicleID, ref vehicleData, 1000f, turn));
                while (offset < 255)
                {
                    float left = Mathf.Sqrt(minSqr) - Vector3.Distance(target, refPos);
                    offset = (byte)Mathf.Min(offset + 8 + Mathf.Max(0, Mathf.CeilToInt(left * 255f / (length + 1f))), 255);
                    Vector3 p = curve.Position(offset / 255f);
                    target.Set(p.x, p.y, p.z, Mathf.Min(target.w, speed));
                    if (EmitTarget(ref vehicleData, ref index, max, ref target, ref refPos, ref minSqr, minSqrDistanceB, offset)) return;
                }
            }
            if (index <= 0)
            {
                if (nextIndex == 0) paths.ReleaseFirstUnit(ref vehicleData.m_path);
                if (nextIndex >= units[nextUnit].m_positionCount - 1 && units[nextUnit].m_nextPathUnit == 0) vehicleData.m_flags |= Vehicle.Flags.Arriving;
                if (next.m_segment != position.m_segment) vehicleData.m_flags &= ~Vehicle.Flags.Leaving;
                NetInfo info = net.m_segments.m_buffer[next.m_segment].Info;
                vehicleData.m_flags = (vehicleData.m_flags & ~(Vehicle.Flags.OnGravel | Vehicle.Flags.Underground | Vehicle.Flags.Transition)) | info.m_setVehicleFlags;
                if (SimulationManager.instance.m_metaData.m_invertTraffic == SimulationMetaData.MetaBool.True) vehicleData.m_flags |= Vehicle.Flags.LeftHandDrive;
                else vehicleData.m_flags &= ~Vehicle.Flags.LeftHandDrive;
                vehicleData.m_pathPositionIndex = (byte)(nextIndex << 1);
                vehicleData.m_lastPathOffset = nextOffset;
            }
            unit = nextUnit;
            positionIndex = (byte)(nextIndex << 1);
            offset = nextOffset;
            position = next;
            lane = nextLane;
        }
        // The end of the path: the last target is its end.
        if (index <= 0)
        {
            paths.ReleasePath(vehicleData.m_path);
            vehicleData.m_path = 0;
        }
        target.w = 1f;
        vehicleData.SetTargetPos(index++, target);
    }

    float LaneSpeed(ushort vehicleID, ref Vehicle vehicleData, PathUnit.Position position, uint lane)
    {
        NetInfo info = NetManager.instance.m_segments.m_buffer[position.m_segment].Info;
        float limit = info != null && info.m_lanes != null && position.m_lane < info.m_lanes.Length ? info.m_lanes[position.m_lane].m_speedLimit : 1f;
        return CalculateTargetSpeed(vehicleID, ref vehicleData, limit, NetManager.instance.m_lanes.m_buffer[lane].m_curve);
    }

    // Sets the target once it is far enough from the one before; true when all target slots are filled.
    static bool EmitTarget(ref Vehicle vehicleData, ref int index, int max, ref Vector4 target, ref Vector3 refPos, ref float minSqr, float minSqrB, byte offset)
    {
        if (((Vector3)target - refPos).sqrMagnitude < minSqr) return false;
        if (index <= 0) vehicleData.m_lastPathOffset = offset;
        vehicleData.SetTargetPos(index++, target);
        minSqr = minSqrB;
        refPos = target;
        target.w = 1000f;
        return index == max;
    }

    // When the vehicle is near its first target (or its targets ran out), new targets come from the path
    // and then from the target building; unused slots repeat the last target. False when the vehicle
    // left the world meanwhile.
    protected bool UpdateTargets(ushort vehicleID, ref Vehicle vehicleData, Vector3 position, float speed, ushort leaderID, ref Vehicle leaderData)
    {
        float acceleration = m_info.m_acceleration, braking = m_info.m_braking;
        float lookAhead = Mathf.Max(speed + acceleration, 5f);
        float stopDistance = (speed + acceleration) * (speed + acceleration) / (2f * braking) + m_info.m_generatedInfo.m_size.z * 0.5f;
        float spacing = Mathf.Max((stopDistance - lookAhead) / 3f, 1f);
        if (((Vector3)vehicleData.m_targetPos0 - position).sqrMagnitude >= lookAhead * lookAhead && vehicleData.m_targetPos3.w >= 0.01f) return true;
        if ((leaderData.m_flags & (Vehicle.Flags.WaitingPath | Vehicle.Flags.Stopped)) != Vehicle.Flags.None) return true;
        int index = 0;
        if (leaderData.m_path != 0)
        {
            UpdatePathTargetPositions(vehicleID, ref vehicleData, position, ref index, 4, lookAhead * lookAhead, spacing * spacing);
            if ((leaderData.m_flags & Vehicle.Flags.Spawned) == Vehicle.Flags.None) return false;
        }
        if ((leaderData.m_flags & Vehicle.Flags.WaitingPath) != Vehicle.Flags.None) return true;
        while (index < 4)
        {
            int before = index;
            Vector3 from = index == 0 ? position : (Vector3)vehicleData.GetTargetPos(index - 1);
            UpdateBuildingTargetPositions(vehicleID, ref vehicleData, from, leaderID, ref leaderData, ref index, index == 0 ? lookAhead * lookAhead : spacing * spacing);
            if (index == before) break;
        }
        if (index != 0)
        {
            Vector4 last = vehicleData.GetTargetPos(index - 1);
            while (index < 4) vehicleData.SetTargetPos(index++, last);
        }
        return true;
    }

    // The speed to aim for: the first target's, lowered for the turn toward it and so that braking
    // still reaches each later target's speed and stops at the last one, never past it in one step. The
    // direction turns at most 45 degrees from the heading (and then slowly enough to come round).
    protected float PlanSpeed(ushort vehicleID, ref Vehicle vehicleData, ref Vehicle.Frame frameData, ref Vehicle leaderData, out Vector3 direction, out float distance)
    {
        Vector3 heading = VectorUtils.NormalizeXZ(frameData.m_rotation * Vector3.forward);
        direction = VectorUtils.NormalizeXZ((Vector3)vehicleData.m_targetPos0 - frameData.m_position, out distance);
        float maxSpeed = (leaderData.m_flags & Vehicle.Flags.Stopped) != Vehicle.Flags.None ? 0f : vehicleData.m_targetPos0.w;
        if (distance <= 1f) return maxSpeed;
        float cos = Vector3.Dot(heading, direction);
        if (cos < 0.7071f)
        {
            Vector3 right = new Vector3(heading.z, 0f, -heading.x);
            direction = VectorUtils.NormalizeXZ(heading + right * (Vector3.Dot(right, direction) >= 0f ? 1f : -1f));
            cos = 0.7071f;
            maxSpeed = Mathf.Min(maxSpeed, distance * 0.35f); // slow enough to turn within reach of the target
        }
        float braking = m_info.m_braking;
        maxSpeed = Mathf.Min(maxSpeed, CalculateTargetSpeed(vehicleID, ref vehicleData, 1000f, Mathf.PI * 0.5f * (1f - cos) / distance));
        float total = distance;
        for (int i = 1; i < 4; i++)
        {
            maxSpeed = Mathf.Min(maxSpeed, MaxSpeedBefore(total, vehicleData.GetTargetPos(i).w, braking));
            total += VectorUtils.LengthXZ((Vector3)vehicleData.GetTargetPos(i) - (Vector3)vehicleData.GetTargetPos(i - 1));
        }
        if (vehicleData.m_targetPos3.w < 0.01f) total -= m_info.m_generatedInfo.m_size.z * 0.5f;
        total = Mathf.Max(total, 0f);
        return Mathf.Min(Mathf.Min(maxSpeed, MaxSpeedBefore(total, 0f, braking)), total);
    }

    // Speeds up or brakes toward maxSpeed, moves and turns the frame. Near its first target the vehicle
    // eases onto it, and a stopped leader with no path left arrives.
    protected void MoveFrame(ushort vehicleID, ref Vehicle vehicleData, ref Vehicle.Frame frameData, ushort leaderID, ref Vehicle leaderData, float maxSpeed, Vector3 direction, float distance, Vector3 collisionPush)
    {
        float acceleration = m_info.m_acceleration, braking = m_info.m_braking;
        if ((vehicleData.m_flags & Vehicle.Flags.Emergency2) != Vehicle.Flags.None) { acceleration *= 2f; braking *= 2f; }
        Vector3 oldVelocity = frameData.m_velocity;
        float speed = oldVelocity.magnitude;
        Vector3 toTarget = (Vector3)vehicleData.m_targetPos0 - frameData.m_position;
        if (distance <= 1f && speed < 0.1f && vehicleID == leaderID && leaderData.m_path == 0
            && (leaderData.m_flags & (Vehicle.Flags.WaitingPath | Vehicle.Flags.Spawned)) == Vehicle.Flags.Spawned)
        {
            if (ArriveAtDestination(leaderID, ref leaderData)) leaderData.Unspawn(leaderID);
            frameData.m_velocity = Vector3.zero;
            return;
        }
        bool stopped = (leaderData.m_flags & Vehicle.Flags.Stopped) != Vehicle.Flags.None;
        vehicleData.m_blockCounter = !stopped && maxSpeed < 0.1f ? (byte)Mathf.Min(vehicleData.m_blockCounter + 1, 255) : (byte)0;
        Vector3 velocity;
        float newSpeed = 0f;
        if (distance > 1f)
        {
            newSpeed = maxSpeed < speed ? Mathf.Max(maxSpeed, speed - braking) : Mathf.Min(maxSpeed, speed + acceleration);
            velocity = direction * newSpeed;
            velocity.y = toTarget.y * Mathf.Min(1f, newSpeed / distance);
        }
        else velocity = Vector3.ClampMagnitude(toTarget * 0.5f, braking);
        velocity += collisionPush;
        frameData.m_position += velocity;
        frameData.m_velocity = velocity;
        Vector3 flat = new Vector3(velocity.x, 0f, velocity.z);
        if (newSpeed > 0.1f && flat.sqrMagnitude > 0.01f) frameData.m_rotation = Quaternion.LookRotation(velocity);
        Vector3 local = Quaternion.Inverse(frameData.m_rotation) * direction;
        frameData.m_steerAngle = distance > 1f ? Mathf.Asin(Mathf.Clamp(local.x, -1f, 1f)) : 0f;
        frameData.m_travelDistance += newSpeed;
        Vector3 change = Quaternion.Inverse(frameData.m_rotation) * (velocity - oldVelocity);
        frameData.m_swayVelocity = (frameData.m_swayVelocity - change * (1f - m_info.m_springs) - frameData.m_swayPosition * m_info.m_springs) * (1f - m_info.m_dampers);
        frameData.m_swayPosition += frameData.m_swayVelocity;
        bool blink = ((SimulationManager.instance.m_currentFrameIndex + leaderID) & 16) != 0;
        frameData.m_lightIntensity = new Vector4(5f, newSpeed < speed - 0.1f ? 5f : 0.5f, frameData.m_steerAngle < -0.1f && blink ? 5f : 0f, frameData.m_steerAngle > 0.1f && blink ? 5f : 0f);
        frameData.m_underground = (vehicleData.m_flags & Vehicle.Flags.Underground) != Vehicle.Flags.None;
        frameData.m_transition = (vehicleData.m_flags & Vehicle.Flags.Transition) != Vehicle.Flags.None;
        frameData.m_insideBuilding = (vehicleData.m_flags & Vehicle.Flags.InsideBuilding) != Vehicle.Flags.None;
    }

    // A trailer keeps behind the vehicle in front of it, on the line between them.
    protected void FollowLeadingVehicle(ref Vehicle vehicleData, ref Vehicle.Frame frameData)
    {
        Vehicle front = VehicleManager.instance.m_vehicles.m_buffer[vehicleData.m_leadingVehicle];
        Vehicle.Frame frontFrame = front.GetLastFrameData();
        float gap = (front.Info.m_generatedInfo.m_size.z + m_info.m_generatedInfo.m_size.z) * 0.5f + 0.5f;
        Vector3 back = frameData.m_position - frontFrame.m_position;
        back = back.sqrMagnitude > 0.01f ? back.normalized : frontFrame.m_rotation * Vector3.back;
        Vector3 place = frontFrame.m_position + back * gap;
        frameData.m_velocity = place - frameData.m_position;
        frameData.m_position = place;
        frameData.m_rotation = Quaternion.LookRotation(-back);
        frameData.m_travelDistance += frameData.m_velocity.magnitude;
        frameData.m_lightIntensity = frontFrame.m_lightIntensity;
    }

    // The plain step of vehicles that do not look out for others: follow the targets (or the vehicle in front).
    protected void StepAlongTargets(ushort vehicleID, ref Vehicle vehicleData, ref Vehicle.Frame frameData, ushort leaderID, ref Vehicle leaderData, int lodPhysics)
    {
        if (vehicleData.m_leadingVehicle != 0) { FollowLeadingVehicle(ref vehicleData, ref frameData); return; }
        if (!UpdateTargets(vehicleID, ref vehicleData, frameData.m_position, frameData.m_velocity.magnitude, leaderID, ref leaderData)) return;
        float maxSpeed = PlanSpeed(vehicleID, ref vehicleData, ref frameData, ref leaderData, out Vector3 direction, out float distance);
        MoveFrame(vehicleID, ref vehicleData, ref frameData, leaderID, ref leaderData, maxSpeed, direction, distance, Vector3.zero);
    }
}

public class CarAI : VehicleAI
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void SimulationStep(ushort vehicleID, ref Vehicle data, Vector3 physicsLodRefPos)
    {
        base.SimulationStep(vehicleID, ref data, physicsLodRefPos);
        // A car blocked too long gives up (private cars sooner).
        int maxBlock = ItemClass.GetPrivateServiceIndex(m_info.m_class.m_service) == -1 ? 150 : 100;
        if ((data.m_flags & Vehicle.Flags.Created) != Vehicle.Flags.None && data.m_blockCounter >= maxBlock)
            VehicleManager.instance.ReleaseVehicle(vehicleID);
    }

    // A car that sets out from a building comes out of it facing the way its path starts on the lane.
    protected override void PathfindSuccess(ushort vehicleID, ref Vehicle data)
    {
        base.PathfindSuccess(vehicleID, ref data);
        if (data.m_sourceBuilding == 0 || !PathManager.instance.m_pathUnits.m_buffer[data.m_path].GetPosition(0, out PathUnit.Position start)) return;
        uint lane = PathManager.GetLaneID(start);
        Vehicle.Frame frame = data.GetLastFrameData();
        PathUnit.CalculatePathPositionOffset(lane, frame.m_position, out byte offset);
        NetManager.instance.m_lanes.m_buffer[lane].CalculatePositionAndDirection(offset / 255f, out Vector3 _, out Vector3 way);
        frame.m_rotation = Quaternion.LookRotation(VectorUtils.NormalizeXZ(start.m_offset < offset ? -way : way));
        frame.m_velocity = Vector3.zero;
        data.SetFrame(data.m_lastFrame, frame);
    }

    // Steers toward the targets at the speed they allow, slowed for the vehicles ahead; counts the
    // traffic flow and reserves room on the lane it drives on.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void SimulationStep(ushort vehicleID, ref Vehicle vehicleData, ref Vehicle.Frame frameData, ushort leaderID, ref Vehicle leaderData, int lodPhysics)
    {
        if (vehicleData.m_leadingVehicle != 0) FollowLeadingVehicle(ref vehicleData, ref frameData);
        else
        {
            float speed = frameData.m_velocity.magnitude;
            if (!UpdateTargets(vehicleID, ref vehicleData, frameData.m_position, speed, leaderID, ref leaderData)) return;
            float maxSpeed = PlanSpeed(vehicleID, ref vehicleData, ref frameData, ref leaderData, out Vector3 direction, out float distance);
            bool blocked = false;
            Vector3 collisionPush = Vector3.zero;
            float braking = m_info.m_braking;
            float lookDistance = speed * speed / (2f * braking) + speed + m_info.m_generatedInfo.m_size.z;
            CheckOtherVehicles(vehicleID, ref vehicleData, ref frameData, ref maxSpeed, ref blocked, ref collisionPush, lookDistance, braking, lodPhysics);
            if (blocked) maxSpeed = 0f;
            if ((leaderData.m_flags & (Vehicle.Flags.Stopped | Vehicle.Flags.DummyTraffic)) == Vehicle.Flags.None)
            {
                VehicleManager manager = VehicleManager.instance;
                manager.m_totalTrafficFlow += (uint)Mathf.RoundToInt(speed * 100f / Mathf.Max(1f, vehicleData.m_targetPos0.w));
                manager.m_maxTrafficFlow += 100u;
            }
            if (leaderData.m_path != 0 && (leaderData.m_flags & Vehicle.Flags.WaitingPath) == Vehicle.Flags.None
                && PathManager.instance.m_pathUnits.m_buffer[leaderData.m_path].GetPosition(leaderData.m_pathPositionIndex == 255 ? 0 : leaderData.m_pathPositionIndex >> 1, out PathUnit.Position position))
            {
                float length = leaderData.CalculateTotalLength(leaderID);
                NetManager.instance.m_segments.m_buffer[position.m_segment].AddTraffic(Mathf.RoundToInt(length * 2.5f));
                uint lane = PathManager.GetLaneID(position);
                if (lane != 0) NetManager.instance.m_lanes.m_buffer[lane].ReserveSpace(length + 1f);
            }
            MoveFrame(vehicleID, ref vehicleData, ref frameData, leaderID, ref leaderData, maxSpeed, direction, distance, collisionPush);
        }
        base.SimulationStep(vehicleID, ref vehicleData, ref frameData, leaderID, ref leaderData, lodPhysics);
    }

    // Lowers maxSpeed so that the car can still stop behind each spawned vehicle ahead in its way
    // (within maxDistance, not oncoming, not of its own train); one it already touches blocks it and
    // pushes it back.
    protected static void CheckOtherVehicles(ushort vehicleID, ref Vehicle vehicleData, ref Vehicle.Frame frameData, ref float maxSpeed, ref bool blocked, ref Vector3 collisionPush, float maxDistance, float maxBraking, int lodPhysics)
    {
        VehicleManager manager = VehicleManager.instance;
        Vehicle[] vehicles = manager.m_vehicles.m_buffer;
        Vector3 size = vehicleData.Info.m_generatedInfo.m_size;
        Vector3 position = frameData.m_position;
        Vector3 heading = VectorUtils.NormalizeXZ(frameData.m_rotation * Vector3.forward);
        ushort first = vehicleData.GetFirstVehicle(vehicleID);
        manager.GridRange(position, maxDistance + 16f, out int minX, out int minZ, out int maxX, out int maxZ);
        for (int z = minZ; z <= maxZ; z++)
            for (int x = minX; x <= maxX; x++)
            {
                int count = 0;
                for (ushort other = manager.m_vehicleGrid[z * VehicleManager.GridSize + x]; other != 0 && ++count < 16384; other = vehicles[other].m_nextGridVehicle)
                {
                    if (other == vehicleID || (vehicles[other].m_flags & Vehicle.Flags.Spawned) == Vehicle.Flags.None || vehicles[other].GetFirstVehicle(other) == first) continue;
                    Vehicle.Frame frame = vehicles[other].GetLastFrameData();
                    Vector3 otherSize = vehicles[other].Info.m_generatedInfo.m_size;
                    Vector3 offset = frame.m_position - position;
                    float along = Vector3.Dot(offset, heading);
                    float across = Mathf.Abs(offset.x * heading.z - offset.z * heading.x);
                    if (along <= 0f || along > maxDistance + otherSize.z * 0.5f || across > (size.x + otherSize.x) * 0.5f + 0.5f || Mathf.Abs(offset.y) > 5f) continue;
                    if (Vector3.Dot(VectorUtils.NormalizeXZ(frame.m_rotation * Vector3.forward), heading) < -0.5f) continue;
                    float gap = along - (size.z + otherSize.z) * 0.5f - 1f;
                    float allowed = gap <= 0f ? 0f : MaxSpeedBefore(gap, Mathf.Max(0f, Vector3.Dot(frame.m_velocity, heading)), maxBraking);
                    maxSpeed = Mathf.Min(maxSpeed, allowed);
                    if (gap < -1f)
                    {
                        blocked = true;
                        collisionPush -= heading * Mathf.Min(-gap - 1f, 1f) * 0.5f;
                    }
                }
            }
    }
}

public class PassengerCarAI : CarAI
{
    // A private car stuck in a jam gives up.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void SimulationStep(ushort vehicleID, ref Vehicle data, Vector3 physicsLodRefPos)
    {
        if ((data.m_flags & Vehicle.Flags.Congestion) != Vehicle.Flags.None) VehicleManager.instance.ReleaseVehicle(vehicleID);
        else base.SimulationStep(vehicleID, ref data, physicsLodRefPos);
    }
}

public class BusAI : CarAI { }

public class BicycleAI : VehicleAI
{
    public override void SimulationStep(ushort vehicleID, ref Vehicle vehicleData, ref Vehicle.Frame frameData, ushort leaderID, ref Vehicle leaderData, int lodPhysics)
    {
        StepAlongTargets(vehicleID, ref vehicleData, ref frameData, leaderID, ref leaderData, lodPhysics);
        base.SimulationStep(vehicleID, ref vehicleData, ref frameData, leaderID, ref leaderData, lodPhysics);
    }
}

public class TrainAI : VehicleAI
{
    public override void SimulationStep(ushort vehicleID, ref Vehicle vehicleData, ref Vehicle.Frame frameData, ushort leaderID, ref Vehicle leaderData, int lodPhysics)
    {
        StepAlongTargets(vehicleID, ref vehicleData, ref frameData, leaderID, ref leaderData, lodPhysics);
        base.SimulationStep(vehicleID, ref vehicleData, ref frameData, leaderID, ref leaderData, lodPhysics);
    }
}

public class PassengerTrainAI : TrainAI { }
public class CargoTrainAI : TrainAI { }
public class MetroTrainAI : TrainAI { }

// Aircraft and ships are only told apart by kind here: the demo city has none.
public class AircraftAI : VehicleAI { }

public class ShipAI : VehicleAI { }

public class VehicleManager : Singleton<VehicleManager>
{
    /// <summary>
    /// The grid here has 270 cells of 64 units a side, while the game's vehicle grid has 540 cells
    /// of 32 units. Both span the same map, but cell indices and the cells a search radius reaches
    /// differ.
    /// </summary>
    public const int GridSize = 270;
    const float GridCell = 64f;

    public Array16<Vehicle> m_vehicles = new Array16<Vehicle>(16384);
    public int m_vehicleCount;
    public uint m_totalTrafficFlow, m_maxTrafficFlow;
    // The first vehicle of each 64-unit cell of the map; the rest chain through m_nextGridVehicle.
    public readonly ushort[] m_vehicleGrid = new ushort[GridSize * GridSize];

    internal void Reset()
    {
        m_vehicles = new Array16<Vehicle>(16384);
        m_vehicleCount = 0;
        m_totalTrafficFlow = m_maxTrafficFlow = 0;
        Array.Clear(m_vehicleGrid, 0, m_vehicleGrid.Length);
    }

    // A new vehicle at the position, standing still, not yet spawned.
    public bool CreateVehicle(out ushort vehicle, ref Randomizer r, VehicleInfo info, Vector3 position, TransferManager.TransferReason type, bool canLeak, bool isPredefined)
    {
        // The randomizer, canLeak and isPredefined are ignored, and the lowest free slot is taken.
        // The game instead draws the slot through the randomizer passed in.
        Vehicle[] vehicles = m_vehicles.m_buffer;
        int infoIndex = -1;
        for (uint i = 0; i < PrefabCollection<VehicleInfo>.PrefabCount(); i++)
            if (PrefabCollection<VehicleInfo>.GetPrefab(i) == info) infoIndex = (int)i;
        vehicle = 0;
        if (infoIndex < 0) return false;
        for (int i = 1; i < vehicles.Length; i++)
        {
            if ((vehicles[i].m_flags & Vehicle.Flags.Created) != Vehicle.Flags.None) continue;
            Vehicle.Frame frame = new Vehicle.Frame { m_position = position, m_rotation = Quaternion.identity };
            Vehicle v = new Vehicle { m_flags = Vehicle.Flags.Created, m_infoIndex = (ushort)infoIndex, m_transferType = (byte)type, m_pathPositionIndex = 255 };
            for (int k = 0; k < 4; k++) { v.SetFrame(k, frame); v.SetTargetPos(k, position); }
            v.m_lastFrame = (byte)((SimulationManager.instance.m_currentFrameIndex >> 4) & 3);
            vehicles[i] = v;
            vehicle = (ushort)i;
            m_vehicleCount++;
            return true;
        }
        return false;
    }

    // Its name as the city shows it: the model's title.
    public string GetVehicleName(ushort vehicleID)
    {
        // A name set through InstanceManager is never read here, unlike the game, which returns a
        // vehicle's custom name when it has one.
        VehicleInfo info = m_vehicles.m_buffer[vehicleID].Info;
        if (info == null) return null;
        string name = info.name;
        int dot = name.IndexOf('.');
        return (dot < 0 ? name : name.Substring(dot + 1).Replace("_Data", "")).Replace('_', ' ');
    }

    // Files the vehicle in the grid cell of its newest position (moving it there if it was elsewhere).
    public void AddToGrid(ushort vehicle, ref Vehicle data, bool large)
    {
        Vector3 p = data.GetLastFramePosition();
        int cell = GridCoord(p.z) * GridSize + GridCoord(p.x) + 1;
        if (data.m_gridCell == cell) return;
        RemoveFromGrid(vehicle, ref data);
        data.m_nextGridVehicle = m_vehicleGrid[cell - 1];
        m_vehicleGrid[cell - 1] = vehicle;
        data.m_gridCell = cell;
    }

    public void RemoveFromGrid(ushort vehicle, ref Vehicle data)
    {
        if (data.m_gridCell == 0) return;
        int cell = data.m_gridCell - 1;
        Vehicle[] vehicles = m_vehicles.m_buffer;
        if (m_vehicleGrid[cell] == vehicle) m_vehicleGrid[cell] = data.m_nextGridVehicle;
        else
            for (ushort id = m_vehicleGrid[cell]; id != 0; id = vehicles[id].m_nextGridVehicle)
                if (vehicles[id].m_nextGridVehicle == vehicle) { vehicles[id].m_nextGridVehicle = data.m_nextGridVehicle; break; }
        data.m_nextGridVehicle = 0;
        data.m_gridCell = 0;
    }

    static int GridCoord(float v) { return Mathf.Clamp(Mathf.FloorToInt(v / GridCell) + GridSize / 2, 0, GridSize - 1); }

    public void GridRange(Vector3 center, float radius, out int minX, out int minZ, out int maxX, out int maxZ)
    {
        minX = GridCoord(center.x - radius); maxX = GridCoord(center.x + radius);
        minZ = GridCoord(center.z - radius); maxZ = GridCoord(center.z + radius);
    }

    // Frees the slot, with the vehicle's path, its trailers and its custom name.
    public void ReleaseVehicle(ushort vehicle)
    {
        Vehicle[] vehicles = m_vehicles.m_buffer;
        if (vehicle == 0 || (vehicles[vehicle].m_flags & Vehicle.Flags.Created) == Vehicle.Flags.None) return;
        ushort leading = vehicles[vehicle].m_leadingVehicle, trailer = vehicles[vehicle].m_trailingVehicle;
        if (leading != 0) vehicles[leading].m_trailingVehicle = 0;
        if (trailer != 0) vehicles[trailer].m_leadingVehicle = 0;
        if (vehicles[vehicle].m_path != 0) PathManager.instance.ReleasePath(vehicles[vehicle].m_path);
        RemoveFromGrid(vehicle, ref vehicles[vehicle]);
        InstanceID id = default(InstanceID);
        id.Vehicle = vehicle;
        InstanceManager.instance.SetName(id, null);
        vehicles[vehicle] = default(Vehicle);
        m_vehicleCount--;
        if (trailer != 0) ReleaseVehicle(trailer);
    }
}

// The demo city's traffic, made after DemoWorld.Build(). It adds a railway north of the highway (nodes 15-16,
// segment 20, "Train Track") with two halts, and a service building by the highway.
// Buildings added: 5 Highway Services (north of segment 15), 6 West Halt and 7 East Halt (north of segment 20).
// Vehicles: 1 Sedan (City Hall <-> Grand Hotel), 2 custom "1234567.Roadster_Data" (Harbour Market <-> Central
// Station), 3 Hatchback (Grand Hotel <-> Highway Services, over the ramp and highways), 4 Bus (Central Station
// <-> City Hall), 5 Bicycle (City Hall <-> Harbour Market), 6 train engine with carriages 7 and 8 (West Halt
// <-> East Halt); each goes back when it arrives. Citizens: 1 drives car 1, 2-4 ride the bus, 5 rides the
// bicycle (instances 1-5, flagged InVehicle). Instance 6 is a dog (AnimalAI) walking about the Grand Hotel.
public static class DemoTraffic
{
    public static void Build()
    {
        PrefabCollection<VehicleInfo>.Clear();
        PrefabCollection<CitizenInfo>.Clear();
        VehicleManager.instance.Reset();
        CitizenManager.instance.Reset();
        InstanceManager.instance.Reset();
        RenderManager.visibleVehicles = 0;

        VehicleInfo sedan = Prefab<PassengerCarAI>("Sedan", VehicleInfo.VehicleType.Car, ItemClass.Service.Residential, 25f, 0.75f, 1.5f, 0.6f, new Vector3(2f, 1.5f, 4.5f), new Color(0.2f, 0.3f, 0.8f), 400f);
        VehicleInfo roadster = Prefab<PassengerCarAI>("1234567.Roadster_Data", VehicleInfo.VehicleType.Car, ItemClass.Service.Residential, 30f, 1f, 2f, 0.8f, new Vector3(1.9f, 1.2f, 4.2f), new Color(0.9f, 0.1f, 0.1f), 400f);
        VehicleInfo hatchback = Prefab<PassengerCarAI>("Hatchback", VehicleInfo.VehicleType.Car, ItemClass.Service.Residential, 22f, 0.7f, 1.4f, 0.6f, new Vector3(1.8f, 1.5f, 4f), new Color(0.2f, 0.7f, 0.3f), 400f);
        VehicleInfo bus = Prefab<BusAI>("Bus", VehicleInfo.VehicleType.Car, ItemClass.Service.PublicTransport, 15f, 0.4f, 1f, 0.4f, new Vector3(2.8f, 3.3f, 11f), new Color(1f, 0.8f, 0.1f), 600f);
        VehicleInfo bicycle = Prefab<BicycleAI>("Bicycle", VehicleInfo.VehicleType.Bicycle, ItemClass.Service.Residential, 5f, 0.3f, 0.5f, 1.2f, new Vector3(0.6f, 1.8f, 1.8f), new Color(0.5f, 0.5f, 0.5f), 200f);
        VehicleInfo engine = Prefab<PassengerTrainAI>("Train Engine", VehicleInfo.VehicleType.Train, ItemClass.Service.PublicTransport, 30f, 0.2f, 0.5f, 0.2f, new Vector3(3f, 4.2f, 20f), new Color(0.8f, 0.8f, 0.85f), 1000f);
        VehicleInfo carriage = Prefab<PassengerTrainAI>("Train Passenger", VehicleInfo.VehicleType.Train, ItemClass.Service.PublicTransport, 30f, 0.2f, 0.5f, 0.2f, new Vector3(3f, 4.2f, 20f), new Color(0.8f, 0.8f, 0.85f), 1000f);
        CitizenInfo man = Person<CitizenAI>("Male Adult", Citizen.Gender.Male, 1.8f);
        CitizenInfo woman = Person<CitizenAI>("Female Adult", Citizen.Gender.Female, 1.7f);
        CitizenInfo dog = Person<AnimalAI>("Dog", Citizen.Gender.Male, 0.6f);

        NetManager net = NetManager.instance;
        GameObject trackObject = new GameObject("Train Track");
        trackObject.SetActive(false);
        NetInfo track = trackObject.AddComponent<NetInfo>();
        track.m_netAI = trackObject.AddComponent<NetAI>();
        track.m_class = new ItemClass { m_service = ItemClass.Service.PublicTransport };
        track.m_halfWidth = 4f;
        track.m_lanes = new[]
        {
            new NetInfo.Lane { m_position = 2f, m_speedLimit = 2f, m_direction = NetInfo.Direction.Forward, m_laneType = NetInfo.LaneType.Vehicle, m_vehicleType = VehicleInfo.VehicleType.Train },
            new NetInfo.Lane { m_position = -2f, m_speedLimit = 2f, m_direction = NetInfo.Direction.Backward, m_laneType = NetInfo.LaneType.Vehicle, m_vehicleType = VehicleInfo.VehicleType.Train },
        };
        track.m_sortedLanes = new[] { 1, 0 };
        track.m_averageVehicleLaneSpeed = 2f;
        PrefabCollection<NetInfo>.Add(track);
        ushort west = net.CreateNode(track, new Vector3(-300f, 0f, 400f)), east = net.CreateNode(track, new Vector3(500f, 0f, 400f));
        net.CreateSegment(track, west, east, Vector3.right, Vector3.left);
        net.UpdateNetwork();

        BuildingManager buildings = BuildingManager.instance;
        ushort services = buildings.CreateBuilding("Highway Services", new Vector3(300f, 0f, 270f), Mathf.PI, 30f, 20f);
        ushort westHalt = buildings.CreateBuilding("West Halt", new Vector3(-250f, 0f, 413f), Mathf.PI, 30f, 10f);
        ushort eastHalt = buildings.CreateBuilding("East Halt", new Vector3(450f, 0f, 413f), Mathf.PI, 30f, 10f);

        ushort car1 = Depart(sedan, 1, 4, 0f, TransferManager.TransferReason.Single0);
        Depart(roadster, 3, 2, 0f, TransferManager.TransferReason.Single1);
        Depart(hatchback, 4, services, 0f, TransferManager.TransferReason.Family0);
        ushort busID = Depart(bus, 2, 1, 0f, TransferManager.TransferReason.Bus);
        ushort bikeID = Depart(bicycle, 1, 3, 12f, TransferManager.TransferReason.Single1);
        ushort trainID = Depart(engine, westHalt, eastHalt, 0f, TransferManager.TransferReason.PassengerTrain, carriage, carriage);

        Ride(man, car1, 41);
        Ride(woman, busID, 25);
        Ride(man, busID, 67);
        Ride(woman, busID, 15);
        Ride(man, bikeID, 30);
        Vector3 yard = buildings.m_buildings.m_buffer[4].CalculateSidewalkPosition(-10f, 3f);
        if (CitizenManager.instance.CreateCitizenInstance(out ushort animal, dog, 0, yard)) CitizenManager.instance.m_instances.m_buffer[animal].m_sourceBuilding = 4;

        SimulationManager simulation = SimulationManager.instance;
        Scene.OnSimulationStep -= simulation.SimulationStep;
        Scene.OnSimulationStep += simulation.SimulationStep;
        Scene.OnRender -= RenderManager.RenderFrame;
        Scene.OnRender += RenderManager.RenderFrame;
    }

    static VehicleInfo Prefab<TAI>(string name, VehicleInfo.VehicleType type, ItemClass.Service service, float maxSpeed, float acceleration, float braking, float turning, Vector3 size, Color color, float lodDistance) where TAI : VehicleAI
    {
        GameObject go = new GameObject(name);
        go.SetActive(false);
        VehicleInfo info = go.AddComponent<VehicleInfo>();
        TAI ai = go.AddComponent<TAI>();
        info.m_vehicleAI = ai;
        ai.m_info = info;
        info.m_vehicleType = type;
        info.m_class = new ItemClass { m_service = service };
        info.m_maxSpeed = maxSpeed;
        info.m_acceleration = acceleration;
        info.m_braking = braking;
        info.m_turning = turning;
        info.m_springs = 0.4f;
        info.m_dampers = 0.6f;
        info.m_generatedInfo = new VehicleInfoGen { m_size = size };
        info.m_isLargeVehicle = size.z > 8f;
        info.m_mesh = new Mesh { name = name };
        info.m_mesh.bounds = new Bounds(new Vector3(0f, size.y * 0.5f, 0f), size);
        info.m_color0 = color;
        info.m_lodRenderDistance = lodDistance;
        PrefabCollection<VehicleInfo>.Add(info);
        return info;
    }

    static CitizenInfo Person<TAI>(string name, Citizen.Gender gender, float height) where TAI : CitizenAI
    {
        GameObject go = new GameObject(name);
        go.SetActive(false);
        CitizenInfo info = go.AddComponent<CitizenInfo>();
        TAI ai = go.AddComponent<TAI>();
        info.m_citizenAI = ai;
        ai.m_info = info;
        info.m_gender = gender;
        info.m_height = height;
        PrefabCollection<CitizenInfo>.Add(info);
        return info;
    }

    // A vehicle at the building's sidewalk (offsetX along its front), with its trailers lined up behind,
    // heading for the target building; it is spawned at once.
    static ushort Depart(VehicleInfo info, ushort from, ushort to, float offsetX, TransferManager.TransferReason reason, params VehicleInfo[] trailers)
    {
        VehicleManager vehicles = VehicleManager.instance;
        SimulationManager simulation = SimulationManager.instance;
        Vector3 place = BuildingManager.instance.m_buildings.m_buffer[from].CalculateSidewalkPosition(offsetX, 3f);
        if (!vehicles.CreateVehicle(out ushort id, ref simulation.m_randomizer, info, place, reason, canLeak: false, isPredefined: false)) return 0;
        ushort last = id;
        foreach (VehicleInfo trailerInfo in trailers)
        {
            place += Vector3.left * (trailerInfo.m_generatedInfo.m_size.z + 0.5f);
            if (!vehicles.CreateVehicle(out ushort trailer, ref simulation.m_randomizer, trailerInfo, place, reason, canLeak: false, isPredefined: false)) break;
            vehicles.m_vehicles.m_buffer[last].m_trailingVehicle = trailer;
            vehicles.m_vehicles.m_buffer[trailer].m_leadingVehicle = last;
            last = trailer;
        }
        ref Vehicle data = ref vehicles.m_vehicles.m_buffer[id];
        info.m_vehicleAI.SetSource(id, ref data, from);
        info.m_vehicleAI.SetTarget(id, ref data, to);
        info.m_vehicleAI.TrySpawn(id, ref data);
        return id;
    }

    // A new citizen of that age riding the vehicle.
    static void Ride(CitizenInfo info, ushort vehicle, int age)
    {
        CitizenManager citizens = CitizenManager.instance;
        if (vehicle == 0 || !citizens.CreateCitizen(out uint citizen, age)) return;
        citizens.m_citizens.m_buffer[citizen].m_vehicle = vehicle;
        if (citizens.CreateCitizenInstance(out ushort instance, info, citizen, VehicleManager.instance.m_vehicles.m_buffer[vehicle].GetLastFramePosition()))
            citizens.m_instances.m_buffer[instance].m_flags |= CitizenInstance.Flags.InVehicle;
    }
}
