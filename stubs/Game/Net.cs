// Stand-in for part of the game (not the real game): prefabs and their collections, item classes, and the
// road network (nodes, segments, lanes) with its manager. Written from the add-ons' calls.
using System;
using System.Collections.Generic;
using ColossalFramework;
using ColossalFramework.Math;
using UnityEngine;

/// <summary>
/// This stub holds only the buffer, and the same goes for Array16 and Array32 below. The game's
/// item arrays also keep a free list and hand out and take back slots through CreateItem and
/// ReleaseItem. Here NetManager and PathManager pick the slots themselves.
/// </summary>
public class Array8<T>
{
    public T[] m_buffer;
    public Array8(uint arraySize) { m_buffer = new T[arraySize]; }
}

public class Array16<T>
{
    public T[] m_buffer;
    public Array16(uint arraySize) { m_buffer = new T[arraySize]; }
}

public class Array32<T>
{
    public T[] m_buffer;
    public Array32(uint arraySize) { m_buffer = new T[arraySize]; }
}

// Prefabs are components on their own game objects, so that name and == null work as for engine objects.
public class PrefabInfo : MonoBehaviour
{
    public int m_prefabDataIndex = -1;
}

public class PrefabAI : MonoBehaviour
{
}

public static class PrefabCollection<T> where T : PrefabInfo
{
    static readonly List<T> prefabs = new List<T>();

    public static int PrefabCount() { return prefabs.Count; }
    public static T GetPrefab(uint index) { return index < (uint)prefabs.Count ? prefabs[(int)index] : null; }

    public static void Add(T prefab)
    {
        prefab.m_prefabDataIndex = prefabs.Count;
        prefabs.Add(prefab);
    }

    public static void Clear() { prefabs.Clear(); }
}

public class ItemClass
{
    public enum Service { None, Residential, Commercial, Industrial, Office, Road, Water, Beautification, PublicTransport }
    public enum SubService { None }
    [Flags] public enum Layer { None = 0, Default = 1 }

    public Service m_service;
    public SubService m_subService;
    public Layer m_layer = Layer.Default;

    // Index among the zoned (private) services, -1 for a city service.
    public static int GetPrivateServiceIndex(Service service)
    {
        switch (service)
        {
            case Service.Residential: return 0;
            case Service.Commercial: return 1;
            case Service.Industrial: return 2;
            case Service.Office: return 3;
            default: return -1;
        }
    }
}

public class NetInfo : PrefabInfo
{
    [Flags] public enum Direction { None = 0, Forward = 1, Backward = 2, Both = 3 }
    [Flags] public enum LaneType { None = 0, Vehicle = 1, Pedestrian = 2, TransportVehicle = 4, CargoVehicle = 8 }

    // m_position is the sideways offset from the segment's middle, positive to the right of start -> end.
    public class Lane
    {
        public float m_position;
        public float m_width = 3f;
        public float m_speedLimit = 1f;
        public Direction m_direction = Direction.Forward;
        public LaneType m_laneType;
        public VehicleInfo.VehicleType m_vehicleType;
    }

    public Color m_color = new Color(0.5f, 0.5f, 0.5f);
    public ItemClass m_class = new ItemClass();
    public NetAI m_netAI;
    public Lane[] m_lanes = new Lane[0];
    public int[] m_sortedLanes = new int[0];
    public Vehicle.Flags m_setVehicleFlags;
    public float m_averageVehicleLaneSpeed;
    public float m_halfWidth = 8f;
    public bool m_trafficLights;
}

public class NetAI : PrefabAI
{
}

public class RoadBaseAI : NetAI
{
    public enum TrafficLightState { Green, RedToGreen, Red, GreenToRed }

    // A state set for the node's end of the segment holds for the rest of its 256-frame cycle; otherwise the
    // node's fixed cycle answers: segments along x and along z get green in turn, one cycle each.
    public static void GetTrafficLightState(ushort nodeID, ref NetSegment segmentData, uint frame, out TrafficLightState vehicleLightState, out TrafficLightState pedestrianLightState, out bool vehicles, out bool pedestrians)
    {
        bool atStart = segmentData.m_startNode == nodeID;
        uint cycle = (frame >> 8) + 1;
        byte stored = atStart ? segmentData.m_lightsStart : segmentData.m_lightsEnd;
        if ((atStart ? segmentData.m_lightCycleStart : segmentData.m_lightCycleEnd) == cycle)
        {
            vehicleLightState = (TrafficLightState)(stored & 3);
            pedestrianLightState = (TrafficLightState)((stored >> 2) & 3);
            vehicles = (stored & 16) != 0;
            pedestrians = (stored & 32) != 0;
            return;
        }
        Vector3 dir = atStart ? segmentData.m_startDirection : segmentData.m_endDirection;
        bool alongZ = Mathf.Abs(dir.z) >= Mathf.Abs(dir.x);
        bool green = ((frame >> 8) & 1) == 0 ? alongZ : !alongZ;
        vehicleLightState = green ? TrafficLightState.RedToGreen : TrafficLightState.GreenToRed;
        pedestrianLightState = green ? TrafficLightState.Red : TrafficLightState.Green;
        vehicles = false;
        pedestrians = false;
    }

    public static void SetTrafficLightState(ushort nodeID, ref NetSegment segmentData, uint frame, TrafficLightState vehicleLightState, TrafficLightState pedestrianLightState, bool vehicles, bool pedestrians)
    {
        byte packed = (byte)((int)vehicleLightState | ((int)pedestrianLightState << 2) | (vehicles ? 16 : 0) | (pedestrians ? 32 : 0));
        uint cycle = (frame >> 8) + 1;
        if (segmentData.m_startNode == nodeID) { segmentData.m_lightsStart = packed; segmentData.m_lightCycleStart = cycle; }
        else { segmentData.m_lightsEnd = packed; segmentData.m_lightCycleEnd = cycle; }
    }
}

public struct NetNode
{
    [Flags]
    public enum Flags { None = 0, Created = 1, End = 2, Middle = 4, Bend = 8, Junction = 16, TrafficLights = 32, OneWayIn = 64, OneWayOut = 128, LevelCrossing = 256 }

    public Flags m_flags;
    public Vector3 m_position;
    public ushort m_segment0, m_segment1, m_segment2, m_segment3, m_segment4, m_segment5, m_segment6, m_segment7;
    public ushort m_infoIndex;

    public NetInfo Info { get { return PrefabCollection<NetInfo>.GetPrefab(m_infoIndex); } }

    public int CountSegments()
    {
        int count = 0;
        for (int i = 0; i < 8; i++) if (GetSegment(i) != 0) count++;
        return count;
    }

    public ushort GetSegment(int index)
    {
        switch (index)
        {
            case 0: return m_segment0;
            case 1: return m_segment1;
            case 2: return m_segment2;
            case 3: return m_segment3;
            case 4: return m_segment4;
            case 5: return m_segment5;
            case 6: return m_segment6;
            case 7: return m_segment7;
            default: return 0;
        }
    }

    // Puts the segment into the first free slot; false when all eight are taken.
    internal bool AddSegment(ushort segment)
    {
        if (m_segment0 == 0) m_segment0 = segment;
        else if (m_segment1 == 0) m_segment1 = segment;
        else if (m_segment2 == 0) m_segment2 = segment;
        else if (m_segment3 == 0) m_segment3 = segment;
        else if (m_segment4 == 0) m_segment4 = segment;
        else if (m_segment5 == 0) m_segment5 = segment;
        else if (m_segment6 == 0) m_segment6 = segment;
        else if (m_segment7 == 0) m_segment7 = segment;
        else return false;
        return true;
    }
}

public struct NetSegment
{
    [Flags] public enum Flags { None = 0, Created = 1, Flooded = 2 }

    public Flags m_flags;
    public ushort m_startNode, m_endNode;
    public ushort m_startLeftSegment, m_startRightSegment, m_endLeftSegment, m_endRightSegment;
    public ushort m_nextGridSegment;
    public ushort m_infoIndex;
    public ushort m_trafficBuffer;
    public uint m_lanes;
    public ulong m_blockStartLeft, m_blockStartRight, m_blockEndLeft, m_blockEndRight;
    public byte m_condition, m_wetness;
    // Both directions point from their node into the segment.
    public Vector3 m_startDirection, m_endDirection;
    public byte m_lightsStart, m_lightsEnd;
    public uint m_lightCycleStart, m_lightCycleEnd;

    public NetInfo Info { get { return PrefabCollection<NetInfo>.GetPrefab(m_infoIndex); } }

    public static void CalculateMiddlePoints(Vector3 startPos, Vector3 startDir, Vector3 endPos, Vector3 endDir, bool smoothStart, bool smoothEnd, out Vector3 middlePos1, out Vector3 middlePos2)
    {
        CalculateMiddlePoints(startPos, startDir, endPos, endDir, smoothStart, smoothEnd, out middlePos1, out middlePos2, out float _);
    }

    // Control points of a curve leaving startPos along startDir and reaching endPos against endDir (endDir points
    // back from the end into the curve), sized as for a circular arc; distance is the curve's length.
    public static void CalculateMiddlePoints(Vector3 startPos, Vector3 startDir, Vector3 endPos, Vector3 endDir, bool smoothStart, bool smoothEnd, out Vector3 middlePos1, out Vector3 middlePos2, out float distance)
    {
        Vector3 chord = endPos - startPos;
        float c = chord.magnitude;
        if (c < 1e-4f)
        {
            middlePos1 = startPos;
            middlePos2 = endPos;
            distance = 0f;
            return;
        }
        Vector3 along = chord / c;
        Vector3 sd = smoothStart && startDir.sqrMagnitude > 1e-8f ? startDir.normalized : along;
        Vector3 ed = smoothEnd && endDir.sqrMagnitude > 1e-8f ? endDir.normalized : -along;
        float angle = MathF.Acos(Mathf.Clamp(Vector3.Dot(sd, -ed), -1f, 1f));
        float k = angle < 1e-3f ? c / 3f : Mathf.Min(c, c * (2f / 3f) * MathF.Tan(angle * 0.25f) / MathF.Sin(angle * 0.5f));
        middlePos1 = startPos + sd * k;
        middlePos2 = endPos + ed * k;
        distance = CurveLength(new Bezier3(startPos, middlePos1, middlePos2, endPos));
    }

    internal static float CurveLength(Bezier3 curve)
    {
        float length = 0f;
        Vector3 last = curve.a;
        for (int i = 1; i <= 16; i++)
        {
            Vector3 p = curve.Position(i / 16f);
            length += (p - last).magnitude;
            last = p;
        }
        return length;
    }

    // The middle line of the segment, from its start node to its end node.
    internal Bezier3 CalculateCurve()
    {
        NetNode[] nodes = Singleton<NetManager>.instance.m_nodes.m_buffer;
        Vector3 a = nodes[m_startNode].m_position, d = nodes[m_endNode].m_position;
        CalculateMiddlePoints(a, m_startDirection, d, m_endDirection, true, true, out Vector3 b, out Vector3 c);
        return new Bezier3(a, b, c, d);
    }

    public Vector3 GetClosestPosition(Vector3 point)
    {
        Bezier3 curve = CalculateCurve();
        Bezier2.XZ(curve.a, curve.b, curve.c, curve.d).DistanceSqr(VectorUtils.XZ(point), out float t);
        return curve.Position(t);
    }

    public void AddTraffic(int amount)
    {
        m_trafficBuffer = (ushort)Mathf.Clamp(m_trafficBuffer + amount, 0, ushort.MaxValue);
    }

    // Seen from above at the node, facing into this segment: the right segment is the nearest one turning
    // clockwise, the left one the nearest turning counter-clockwise. Both are 0 when the node is not an end.
    public void GetLeftAndRightSegments(ushort nodeID, out ushort leftSegment, out ushort rightSegment)
    {
        leftSegment = 0;
        rightSegment = 0;
        Vector3 dir;
        if (nodeID != 0 && nodeID == m_startNode) dir = m_startDirection;
        else if (nodeID != 0 && nodeID == m_endNode) dir = m_endDirection;
        else return;
        NetManager net = Singleton<NetManager>.instance;
        float bestRight = float.MaxValue, bestLeft = float.MaxValue;
        for (int i = 0; i < 8; i++)
        {
            ushort s = net.m_nodes.m_buffer[nodeID].GetSegment(i);
            if (s == 0 || net.m_segments.m_buffer[s].m_lanes == m_lanes) continue;
            ref NetSegment other = ref net.m_segments.m_buffer[s];
            Vector3 od = other.m_startNode == nodeID ? other.m_startDirection : other.m_endDirection;
            float cw = MathF.Atan2(dir.z * od.x - dir.x * od.z, dir.x * od.x + dir.z * od.z);
            if (cw <= 0f) cw += 2f * Mathf.PI;
            if (cw < bestRight) { bestRight = cw; rightSegment = s; }
            if (2f * Mathf.PI - cw < bestLeft) { bestLeft = 2f * Mathf.PI - cw; leftSegment = s; }
        }
    }
}

public struct NetLane
{
    [Flags] public enum Flags { None = 0, Created = 1, JoinedJunction = 2, YieldStart = 4, YieldEnd = 8 }

    // The curve runs from the segment's start node (offset 0) to its end node (offset 1), whatever the lane's direction.
    public Bezier3 m_bezier;
    public float m_length;
    public float m_curve;
    public uint m_nextLane;
    public ushort m_flags;
    public ushort m_segment;
    float reservedNow, reservedBefore;
    uint reservedFrame;

    public Vector3 CalculatePosition(float laneOffset) { return m_bezier.Position(laneOffset); }

    public void CalculatePositionAndDirection(float laneOffset, out Vector3 position, out Vector3 direction)
    {
        position = m_bezier.Position(laneOffset);
        direction = m_bezier.Tangent(laneOffset);
    }

    public bool CheckSpace(float space)
    {
        Decay();
        return Mathf.Max(reservedNow, reservedBefore) + space <= m_length;
    }

    public void ReserveSpace(float size)
    {
        Decay();
        reservedNow += size;
    }

    // A reservation counts in its own simulation step (16 frames) and the next one, then lapses.
    void Decay()
    {
        uint frame = Singleton<SimulationManager>.instance.m_currentFrameIndex;
        if (frame == reservedFrame) return;
        reservedBefore = frame - reservedFrame <= 16 ? reservedNow : 0f;
        reservedNow = 0f;
        reservedFrame = frame;
    }
}

public class NetManager : Singleton<NetManager>
{
    public Array16<NetNode> m_nodes = new Array16<NetNode>(32768);
    public Array16<NetSegment> m_segments = new Array16<NetSegment>(32768);
    public Array32<NetLane> m_lanes = new Array32<NetLane>(65536);
    public bool m_treatWetAsSnow;
    public int m_nodeCount, m_segmentCount, m_laneCount;

    internal void Reset()
    {
        m_nodes = new Array16<NetNode>(32768);
        m_segments = new Array16<NetSegment>(32768);
        m_lanes = new Array32<NetLane>(65536);
        m_nodeCount = m_segmentCount = m_laneCount = 0;
        m_treatWetAsSnow = false;
    }

    internal ushort CreateNode(NetInfo info, Vector3 position)
    {
        ushort id = (ushort)++m_nodeCount;
        m_nodes.m_buffer[id] = new NetNode { m_flags = NetNode.Flags.Created, m_position = position, m_infoIndex = (ushort)info.m_prefabDataIndex };
        return id;
    }

    // Directions point from each node into the segment; each of the prefab's lanes gets its curve beside the middle line.
    internal ushort CreateSegment(NetInfo info, ushort startNode, ushort endNode, Vector3 startDirection, Vector3 endDirection)
    {
        ushort id = (ushort)++m_segmentCount;
        ref NetSegment seg = ref m_segments.m_buffer[id];
        seg = new NetSegment
        {
            m_flags = NetSegment.Flags.Created, m_startNode = startNode, m_endNode = endNode, m_infoIndex = (ushort)info.m_prefabDataIndex,
            m_startDirection = VectorUtils.NormalizeXZ(startDirection), m_endDirection = VectorUtils.NormalizeXZ(endDirection), m_condition = 255
        };
        m_nodes.m_buffer[startNode].AddSegment(id);
        m_nodes.m_buffer[endNode].AddSegment(id);
        Vector3 a = m_nodes.m_buffer[startNode].m_position, d = m_nodes.m_buffer[endNode].m_position;
        Vector3 rightA = new Vector3(seg.m_startDirection.z, 0f, -seg.m_startDirection.x);
        Vector3 rightD = new Vector3(-seg.m_endDirection.z, 0f, seg.m_endDirection.x);
        uint previous = 0;
        for (int i = 0; i < info.m_lanes.Length; i++)
        {
            uint laneID = (uint)++m_laneCount;
            ref NetLane lane = ref m_lanes.m_buffer[laneID];
            float offset = info.m_lanes[i].m_position;
            Vector3 la = a + rightA * offset, ld = d + rightD * offset;
            NetSegment.CalculateMiddlePoints(la, seg.m_startDirection, ld, seg.m_endDirection, true, true, out Vector3 lb, out Vector3 lc, out float length);
            lane = new NetLane { m_bezier = new Bezier3(la, lb, lc, ld), m_length = length, m_flags = (ushort)NetLane.Flags.Created, m_segment = id };
            Vector3 t0 = VectorUtils.NormalizeXZ(lane.m_bezier.Tangent(0f)), t1 = VectorUtils.NormalizeXZ(lane.m_bezier.Tangent(1f));
            lane.m_curve = MathF.Acos(Mathf.Clamp(Vector3.Dot(t0, t1), -1f, 1f)) / Mathf.Max(length, 1f);
            if (previous == 0) seg.m_lanes = laneID; else m_lanes.m_buffer[previous].m_nextLane = laneID;
            previous = laneID;
        }
        return id;
    }

    // Node flags from the segments that meet there, and each segment's left and right neighbours.
    internal void UpdateNetwork()
    {
        for (int n = 1; n <= m_nodeCount; n++)
        {
            ref NetNode node = ref m_nodes.m_buffer[n];
            int count = node.CountSegments();
            bool lights = count >= 3, oneWayIn = false, oneWayOut = false;
            Vector3 firstDir = Vector3.zero, secondDir = Vector3.zero;
            for (int i = 0; i < 8; i++)
            {
                ushort s = node.GetSegment(i);
                if (s == 0) continue;
                ref NetSegment seg = ref m_segments.m_buffer[s];
                NetInfo info = seg.Info;
                lights &= info.m_trafficLights;
                bool atStart = seg.m_startNode == n;
                if (firstDir == Vector3.zero) firstDir = atStart ? seg.m_startDirection : seg.m_endDirection;
                else secondDir = atStart ? seg.m_startDirection : seg.m_endDirection;
                NetInfo.Direction ways = NetInfo.Direction.None;
                foreach (NetInfo.Lane lane in info.m_lanes)
                    if ((lane.m_laneType & (NetInfo.LaneType.Vehicle | NetInfo.LaneType.TransportVehicle)) != 0) ways |= lane.m_direction;
                // A one-way segment that flows into the node makes it OneWayIn; one that flows out, OneWayOut.
                if (ways == NetInfo.Direction.Forward || ways == NetInfo.Direction.Backward)
                {
                    if ((ways == NetInfo.Direction.Forward) == atStart) oneWayOut = true; else oneWayIn = true;
                }
            }
            NetNode.Flags flags = NetNode.Flags.Created;
            if (count == 1) flags |= NetNode.Flags.End;
            else if (count == 2) flags |= Vector3.Dot(firstDir, secondDir) < -0.99f ? NetNode.Flags.Middle : NetNode.Flags.Bend;
            else if (count >= 3) flags |= NetNode.Flags.Junction;
            if (lights) flags |= NetNode.Flags.TrafficLights;
            if (oneWayIn) flags |= NetNode.Flags.OneWayIn;
            if (oneWayOut) flags |= NetNode.Flags.OneWayOut;
            node.m_flags = flags;
        }
        for (int s = 1; s <= m_segmentCount; s++)
        {
            ref NetSegment seg = ref m_segments.m_buffer[s];
            seg.GetLeftAndRightSegments(seg.m_startNode, out seg.m_startLeftSegment, out seg.m_startRightSegment);
            seg.GetLeftAndRightSegments(seg.m_endNode, out seg.m_endLeftSegment, out seg.m_endRightSegment);
        }
    }

    // Hits the surface of the roads that pass the filters, within their half width, nearest to the ray's start.
    public bool RayCast(NetInfo requireInfo, Segment3 ray, float snapElevation, bool nameOnly, ItemClass.Service service, ItemClass.Service service2, ItemClass.SubService subService, ItemClass.SubService subService2, ItemClass.Layer itemLayers, ItemClass.Layer itemLayers2, NetNode.Flags ignoreNodeFlags, NetSegment.Flags ignoreSegmentFlags, out Vector3 hit, out ushort nodeIndex, out ushort segmentIndex)
    {
        hit = Vector3.zero;
        nodeIndex = 0;
        segmentIndex = 0;
        float dy = ray.b.y - ray.a.y, bestT = float.MaxValue;
        if (Mathf.Abs(dy) < 1e-6f) return false;
        for (int s = 1; s <= m_segmentCount; s++)
        {
            ref NetSegment seg = ref m_segments.m_buffer[s];
            NetInfo info = seg.Info;
            if ((seg.m_flags & NetSegment.Flags.Created) == 0 || (seg.m_flags & ignoreSegmentFlags) != 0 || info == null) continue;
            if (requireInfo != null && info != requireInfo) continue;
            if ((service != ItemClass.Service.None || service2 != ItemClass.Service.None) && info.m_class.m_service != service && info.m_class.m_service != service2) continue;
            if ((subService != ItemClass.SubService.None || subService2 != ItemClass.SubService.None) && info.m_class.m_subService != subService && info.m_class.m_subService != subService2) continue;
            if ((itemLayers | itemLayers2) != ItemClass.Layer.None && (info.m_class.m_layer & (itemLayers | itemLayers2)) == 0) continue;
            Bezier3 curve = seg.CalculateCurve();
            Bezier2 flat = Bezier2.XZ(curve.a, curve.b, curve.c, curve.d);
            // The ray meets the road's height; that height is taken at the nearest point of the road, twice over.
            float height = (curve.a.y + curve.d.y) * 0.5f, t = 0f, distSqr = float.MaxValue;
            for (int pass = 0; pass < 2; pass++)
            {
                t = (height - ray.a.y) / dy;
                if (t < 0f || t > 1f) break;
                Vector3 p = ray.a + (ray.b - ray.a) * t;
                distSqr = flat.DistanceSqr(VectorUtils.XZ(p), out float u);
                height = curve.Position(u).y;
            }
            t = (height - ray.a.y) / dy;
            if (t < 0f || t > 1f || distSqr > info.m_halfWidth * info.m_halfWidth || t >= bestT) continue;
            bestT = t;
            hit = ray.a + (ray.b - ray.a) * t;
            hit.y = height;
            segmentIndex = (ushort)s;
            nodeIndex = 0;
            foreach (ushort n in new[] { seg.m_startNode, seg.m_endNode })
                if ((m_nodes.m_buffer[n].m_flags & ignoreNodeFlags) == 0 && VectorUtils.LengthXZ(m_nodes.m_buffer[n].m_position - hit) <= info.m_halfWidth) nodeIndex = n;
        }
        return segmentIndex != 0;
    }
}
