// Stand-in for part of the game (not the real game): paths stored as chained units of lane positions, and the
// path finder over the road network. Written from the add-ons' calls.
using System;
using System.Collections.Generic;
using ColossalFramework;
using ColossalFramework.Math;
using UnityEngine;

public struct PathUnit
{
    // A place on a lane: the segment, the lane's index in the segment's prefab, and 0..255 along the lane
    // (0 at the segment's start node). For a path position the offset is where the path leaves that lane.
    public struct Position
    {
        public ushort m_segment;
        public byte m_offset;
        public byte m_lane;
    }

    public const byte FLAG_CREATED = 1, FLAG_READY = 4;
    public const int MAX_POSITIONS = 12;

    public Position m_position00, m_position01, m_position02, m_position03, m_position04, m_position05;
    public Position m_position06, m_position07, m_position08, m_position09, m_position10, m_position11;
    /// <summary>
    /// Unlike the game's PathUnit, this struct has no reference count, so a path shared by several
    /// holders cannot be told apart from one held once.
    /// </summary>
    public uint m_nextPathUnit;
    public byte m_positionCount;
    public byte m_pathFindFlags;
    public byte m_simulationFlags;

    public Position GetPosition(int index)
    {
        switch (index)
        {
            case 0: return m_position00;
            case 1: return m_position01;
            case 2: return m_position02;
            case 3: return m_position03;
            case 4: return m_position04;
            case 5: return m_position05;
            case 6: return m_position06;
            case 7: return m_position07;
            case 8: return m_position08;
            case 9: return m_position09;
            case 10: return m_position10;
            case 11: return m_position11;
            default: return default(Position);
        }
    }

    internal void SetPosition(int index, Position position)
    {
        switch (index)
        {
            case 0: m_position00 = position; break;
            case 1: m_position01 = position; break;
            case 2: m_position02 = position; break;
            case 3: m_position03 = position; break;
            case 4: m_position04 = position; break;
            case 5: m_position05 = position; break;
            case 6: m_position06 = position; break;
            case 7: m_position07 = position; break;
            case 8: m_position08 = position; break;
            case 9: m_position09 = position; break;
            case 10: m_position10 = position; break;
            case 11: m_position11 = position; break;
        }
    }

    public bool GetPosition(int index, out Position position)
    {
        position = GetPosition(index);
        return index >= 0 && index < m_positionCount && index < MAX_POSITIONS;
    }

    // The position after index, in this unit or at the start of the next one.
    public bool GetNextPosition(int index, out Position position)
    {
        if (index + 1 < m_positionCount) return GetPosition(index + 1, out position);
        if (m_nextPathUnit != 0) return Singleton<PathManager>.instance.m_pathUnits.m_buffer[m_nextPathUnit].GetPosition(0, out position);
        position = default(Position);
        return false;
    }

    // Steps unitID/index on to the next position; invalid when the unit is gone or its path was never found.
    public static bool GetNextPosition(ref uint unitID, ref int index, out Position position, out bool invalid)
    {
        position = default(Position);
        invalid = false;
        PathUnit[] units = Singleton<PathManager>.instance.m_pathUnits.m_buffer;
        if (unitID == 0 || (units[unitID].m_pathFindFlags & FLAG_READY) == 0)
        {
            invalid = true;
            return false;
        }
        if (index + 1 < units[unitID].m_positionCount) index++;
        else
        {
            uint next = units[unitID].m_nextPathUnit;
            if (next == 0) return false;
            if ((units[next].m_pathFindFlags & FLAG_READY) == 0)
            {
                invalid = true;
                return false;
            }
            unitID = next;
            index = 0;
        }
        return units[unitID].GetPosition(index, out position);
    }

    // The offset of the lane's point nearest to refPos.
    public static void CalculatePathPositionOffset(uint laneID, Vector3 refPos, out byte offset)
    {
        Bezier3 b = Singleton<NetManager>.instance.m_lanes.m_buffer[laneID].m_bezier;
        Bezier2.XZ(b.a, b.b, b.c, b.d).DistanceSqr(VectorUtils.XZ(refPos), out float t);
        offset = (byte)Mathf.Clamp(Mathf.RoundToInt(t * 255f), 0, 255);
    }

    public bool CalculatePathPositionOffset(int index, Vector3 refPos, out byte offset)
    {
        offset = 0;
        if (!GetPosition(index, out Position position)) return false;
        uint laneID = PathManager.GetLaneID(position);
        if (laneID == 0) return false;
        CalculatePathPositionOffset(laneID, refPos, out offset);
        return true;
    }
}

public class PathManager : Singleton<PathManager>
{
    public Array32<PathUnit> m_pathUnits = new Array32<PathUnit>(65536);
    uint allocCursor;

    internal void Reset()
    {
        m_pathUnits = new Array32<PathUnit>(65536);
        allocCursor = 0;
    }

    public static uint GetLaneID(PathUnit.Position pathPos)
    {
        NetManager net = Singleton<NetManager>.instance;
        if ((net.m_segments.m_buffer[pathPos.m_segment].m_flags & NetSegment.Flags.Created) == 0) return 0;
        uint lane = net.m_segments.m_buffer[pathPos.m_segment].m_lanes;
        for (int i = 0; i < pathPos.m_lane && lane != 0; i++) lane = net.m_lanes.m_buffer[lane].m_nextLane;
        return lane;
    }

    public static Vector3 CalculatePosition(PathUnit.Position pathPos)
    {
        uint lane = GetLaneID(pathPos);
        return lane == 0 ? Vector3.zero : Singleton<NetManager>.instance.m_lanes.m_buffer[lane].CalculatePosition(pathPos.m_offset / 255f);
    }

    static int LaneIndex(NetManager net, uint laneID)
    {
        uint lane = net.m_segments.m_buffer[net.m_lanes.m_buffer[laneID].m_segment].m_lanes;
        for (int i = 0; lane != 0; i++, lane = net.m_lanes.m_buffer[lane].m_nextLane)
            if (lane == laneID) return i;
        return -1;
    }

    // A lane without vehicle type (a pedestrian lane) passes any vehicle type.
    static bool LaneMatches(NetInfo.Lane lane, NetInfo.LaneType laneTypes, VehicleInfo.VehicleType vehicleTypes)
    {
        return (lane.m_laneType & laneTypes) != 0 && (lane.m_vehicleType == 0 || (lane.m_vehicleType & vehicleTypes) != 0);
    }

    static bool Allows(NetInfo.Direction direction, bool forward)
    {
        return (direction & (forward ? NetInfo.Direction.Forward : NetInfo.Direction.Backward)) != 0;
    }

    // A = the nearest matching lane within maxDistance, B = the next nearest other lane. Every road is on the
    // ground and connected, so allowUnderground and requireConnect change nothing here.
    public static bool FindPathPosition(Vector3 position, ItemClass.Service service, NetInfo.LaneType laneType, VehicleInfo.VehicleType vehicleType, bool allowUnderground, bool requireConnect, float maxDistance, out PathUnit.Position pathPosA, out PathUnit.Position pathPosB, out float distanceSqrA, out float distanceSqrB)
    {
        pathPosA = pathPosB = default(PathUnit.Position);
        distanceSqrA = distanceSqrB = 1e10f;
        NetManager net = Singleton<NetManager>.instance;
        float maxSqr = maxDistance * maxDistance;
        for (int s = 1; s <= net.m_segmentCount; s++)
        {
            ref NetSegment seg = ref net.m_segments.m_buffer[s];
            NetInfo info = seg.Info;
            if ((seg.m_flags & NetSegment.Flags.Created) == 0 || info == null) continue;
            if (service != ItemClass.Service.None && info.m_class.m_service != service) continue;
            uint laneID = seg.m_lanes;
            for (int i = 0; i < info.m_lanes.Length && laneID != 0; i++, laneID = net.m_lanes.m_buffer[laneID].m_nextLane)
            {
                if (!LaneMatches(info.m_lanes[i], laneType, vehicleType)) continue;
                Bezier3 b = net.m_lanes.m_buffer[laneID].m_bezier;
                Bezier2.XZ(b.a, b.b, b.c, b.d).DistanceSqr(VectorUtils.XZ(position), out float u);
                float d = (b.Position(u) - position).sqrMagnitude;
                if (d > maxSqr) continue;
                PathUnit.Position found = new PathUnit.Position { m_segment = (ushort)s, m_lane = (byte)i, m_offset = (byte)Mathf.Clamp(Mathf.RoundToInt(u * 255f), 0, 255) };
                if (d < distanceSqrA)
                {
                    pathPosB = pathPosA;
                    distanceSqrB = distanceSqrA;
                    pathPosA = found;
                    distanceSqrA = d;
                }
                else if (d < distanceSqrB)
                {
                    pathPosB = found;
                    distanceSqrB = d;
                }
            }
        }
        return pathPosA.m_segment != 0;
    }

    // The shortest route by lane length from either start to either end; it is ready at once (FLAG_READY).
    public bool CreatePath(out uint unit, ref Randomizer randomizer, uint buildIndex, PathUnit.Position startPosA, PathUnit.Position startPosB, PathUnit.Position endPosA, PathUnit.Position endPosB, NetInfo.LaneType laneTypes, VehicleInfo.VehicleType vehicleTypes, float maxLength, bool isHeavyVehicle, bool ignoreBlocked, bool stablePath, bool skipQueue)
    {
        // The randomizer, build index, heavy-vehicle, ignore-blocked, stable-path and skip-queue
        // arguments are ignored here. The whole search runs inside this call. The game's path
        // manager only queues the request and finds the path later on its own path-find threads,
        // setting FLAG_READY then. Its WaitForAllPaths blocks until those threads finish, where
        // this stub's body is empty.
        unit = 0;
        List<PathUnit.Position> route = FindRoute(new[] { startPosA, startPosB }, new[] { endPosA, endPosB }, laneTypes, vehicleTypes, maxLength);
        return route != null && StoreRoute(route, out unit);
    }

    // Dijkstra over (lane, travel direction) states; a state's cost is the length driven up to the lane's exit.
    // At a node the route may go on to any matching lane of another segment that leads away from the node, and
    // turns back onto its own segment only where no such lane exists.
    List<PathUnit.Position> FindRoute(PathUnit.Position[] starts, PathUnit.Position[] ends, NetInfo.LaneType laneTypes, VehicleInfo.VehicleType vehicleTypes, float maxLength)
    {
        NetManager net = Singleton<NetManager>.instance;
        Dictionary<long, float> cost = new Dictionary<long, float>();
        Dictionary<long, long> previous = new Dictionary<long, long>();
        SortedSet<(float, long)> open = new SortedSet<(float, long)>();
        float best = float.MaxValue;
        long bestFrom = -1;
        PathUnit.Position bestEnd = default(PathUnit.Position);
        uint[] endLanes = Array.ConvertAll(ends, e => e.m_segment == 0 ? 0u : GetLaneID(e));

        void Reach(long from, float costAtEntry, uint laneID, bool forward, byte entryOffset)
        {
            float length = net.m_lanes.m_buffer[laneID].m_length;
            for (int e = 0; e < ends.Length; e++)
            {
                PathUnit.Position end = ends[e];
                if (endLanes[e] != laneID || (forward ? end.m_offset < entryOffset : end.m_offset > entryOffset)) continue;
                float total = costAtEntry + length * Mathf.Abs(end.m_offset - entryOffset) / 255f;
                if (total < best) { best = total; bestFrom = from; bestEnd = end; }
            }
            long key = laneID * 2L + (forward ? 1 : 0);
            float atExit = costAtEntry + length * (forward ? 255 - entryOffset : entryOffset) / 255f;
            if (cost.TryGetValue(key, out float known))
            {
                if (atExit >= known) return;
                open.Remove((known, key));
            }
            cost[key] = atExit;
            previous[key] = from;
            open.Add((atExit, key));
        }

        // Every matching lane of the segment that can be driven in that direction.
        bool Enter(long from, float costAtEntry, ushort segment, bool forward)
        {
            NetInfo info = net.m_segments.m_buffer[segment].Info;
            bool any = false;
            uint laneID = net.m_segments.m_buffer[segment].m_lanes;
            for (int i = 0; info != null && i < info.m_lanes.Length && laneID != 0; i++, laneID = net.m_lanes.m_buffer[laneID].m_nextLane)
            {
                if (!LaneMatches(info.m_lanes[i], laneTypes, vehicleTypes) || !Allows(info.m_lanes[i].m_direction, forward)) continue;
                Reach(from, costAtEntry, laneID, forward, (byte)(forward ? 0 : 255));
                any = true;
            }
            return any;
        }

        foreach (PathUnit.Position start in starts)
        {
            uint laneID = start.m_segment == 0 ? 0 : GetLaneID(start);
            NetInfo info = net.m_segments.m_buffer[start.m_segment].Info;
            if (laneID == 0 || info == null || start.m_lane >= info.m_lanes.Length) continue;
            foreach (bool forward in new[] { true, false })
                if (Allows(info.m_lanes[start.m_lane].m_direction, forward))
                    Reach(-1, 0f, laneID, forward, start.m_offset);
        }

        while (open.Count > 0)
        {
            (float atExit, long key) = open.Min;
            open.Remove(open.Min);
            if (atExit >= best) break;
            uint laneID = (uint)(key >> 1);
            bool forward = (key & 1) != 0;
            ushort segment = net.m_lanes.m_buffer[laneID].m_segment;
            ushort node = forward ? net.m_segments.m_buffer[segment].m_endNode : net.m_segments.m_buffer[segment].m_startNode;
            bool onward = false;
            for (int i = 0; i < 8; i++)
            {
                ushort next = net.m_nodes.m_buffer[node].GetSegment(i);
                if (next == 0 || next == segment) continue;
                onward |= Enter(key, atExit, next, net.m_segments.m_buffer[next].m_startNode == node);
            }
            if (!onward) Enter(key, atExit, segment, !forward);
        }

        if (best == float.MaxValue || best > maxLength) return null;
        List<PathUnit.Position> route = new List<PathUnit.Position>();
        for (long key = bestFrom; key != -1; key = previous[key])
        {
            uint laneID = (uint)(key >> 1);
            route.Add(new PathUnit.Position { m_segment = net.m_lanes.m_buffer[laneID].m_segment, m_lane = (byte)LaneIndex(net, laneID), m_offset = (byte)((key & 1) != 0 ? 255 : 0) });
        }
        route.Reverse();
        route.Add(bestEnd);
        return route;
    }

    bool StoreRoute(List<PathUnit.Position> route, out uint unit)
    {
        unit = 0;
        uint last = 0;
        for (int first = 0; first < route.Count; first += PathUnit.MAX_POSITIONS)
        {
            if (!AllocateUnit(out uint id))
            {
                ReleasePath(unit);
                unit = 0;
                return false;
            }
            ref PathUnit pathUnit = ref m_pathUnits.m_buffer[id];
            int count = Math.Min(PathUnit.MAX_POSITIONS, route.Count - first);
            for (int i = 0; i < count; i++) pathUnit.SetPosition(i, route[first + i]);
            pathUnit.m_positionCount = (byte)count;
            pathUnit.m_pathFindFlags = PathUnit.FLAG_READY;
            if (last == 0) unit = id; else m_pathUnits.m_buffer[last].m_nextPathUnit = id;
            last = id;
        }
        return unit != 0;
    }

    // Units are handed out round the buffer, so a freed unit is not reused at once.
    bool AllocateUnit(out uint id)
    {
        uint size = (uint)m_pathUnits.m_buffer.Length;
        for (uint i = 1; i < size; i++)
        {
            id = (allocCursor + i) % size;
            if (id == 0 || (m_pathUnits.m_buffer[id].m_simulationFlags & PathUnit.FLAG_CREATED) != 0) continue;
            m_pathUnits.m_buffer[id] = new PathUnit { m_simulationFlags = PathUnit.FLAG_CREATED };
            allocCursor = id;
            return true;
        }
        id = 0;
        return false;
    }

    void ReleaseUnit(uint id) { m_pathUnits.m_buffer[id] = default(PathUnit); }

    // Frees the unit and the units chained after it; a unit already free ends the chain.
    public void ReleasePath(uint unit)
    {
        // This stub frees every unit of the chain at once. The game's PathManager keeps a
        // reference count on each path, added to by AddPathReference, and a release first lowers
        // that count, freeing the units only when no holder is left.
        for (int guard = 0; unit != 0 && guard < m_pathUnits.m_buffer.Length; guard++)
        {
            if ((m_pathUnits.m_buffer[unit].m_simulationFlags & PathUnit.FLAG_CREATED) == 0) return;
            uint next = m_pathUnits.m_buffer[unit].m_nextPathUnit;
            ReleaseUnit(unit);
            unit = next;
        }
    }

    public void ReleaseFirstUnit(ref uint unit)
    {
        if (unit == 0) return;
        uint next = m_pathUnits.m_buffer[unit].m_nextPathUnit;
        if ((m_pathUnits.m_buffer[unit].m_simulationFlags & PathUnit.FLAG_CREATED) != 0) ReleaseUnit(unit);
        unit = next;
    }

    // CreatePath finds each path before it returns, so no path is ever pending here.
    public void WaitForAllPaths()
    {
    }
}
