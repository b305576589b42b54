// Stand-in for part of the game (not the real game): terrain and water, districts, buildings, and the demo
// city's world that the level loader fills. Written from the add-ons' calls.
using System;
using System.Collections.Generic;
using ColossalFramework;
using ColossalFramework.Math;
using UnityEngine;

// Flat ground at height 0, but for one round lake whose bed sinks to m_lakeDepth below its surface at height 0.
public class TerrainManager : Singleton<TerrainManager>
{
    public Vector3 m_lakeCenter = new Vector3(-450f, 0f, -350f);
    public float m_lakeRadius = 150f;
    public float m_lakeDepth = 10f;

    float Ground(float x, float z)
    {
        float dx = x - m_lakeCenter.x, dz = z - m_lakeCenter.z, r2 = (dx * dx + dz * dz) / (m_lakeRadius * m_lakeRadius);
        return r2 < 1f ? m_lakeCenter.y - m_lakeDepth * (1f - r2) : 0f;
    }

    public float SampleDetailHeight(Vector3 worldPos) { return Ground(worldPos.x, worldPos.z); }

    public bool HasWater(Vector2 position) { return Ground(position.x, position.y) < m_lakeCenter.y; }

    // The water surface where there is water, else the ground.
    public float WaterLevel(Vector2 position) { return Mathf.Max(Ground(position.x, position.y), HasWater(position) ? m_lakeCenter.y : float.MinValue); }

    // The lake turns slowly round its centre, fastest where it is deepest.
    public void SampleWaterData(Vector2 position, out float terrainHeight, out float waterHeight, out Vector3 velocity, out Vector3 normal)
    {
        terrainHeight = Ground(position.x, position.y);
        waterHeight = WaterLevel(position);
        normal = Vector3.up;
        velocity = Vector3.zero;
        float dx = position.x - m_lakeCenter.x, dz = position.y - m_lakeCenter.z, r = Mathf.Sqrt(dx * dx + dz * dz);
        if (HasWater(position) && r > 1e-3f) velocity = new Vector3(-dz / r, 0f, dx / r) * (0.5f * (waterHeight - terrainHeight) / m_lakeDepth);
    }
}

public class DistrictPolicies
{
    [Flags] public enum CityPlanning { None = 0, StuddedTires = 1 }
}

// District 0 is the city outside any district; a district here covers a circle.
public struct District
{
    public DistrictPolicies.CityPlanning m_cityPlanningPolicies;
    public DistrictPolicies.CityPlanning m_cityPlanningPoliciesEffect;
    public Vector3 m_center;
    public float m_radius;
}

public class DistrictManager : Singleton<DistrictManager>
{
    public Array8<District> m_districts = new Array8<District>(128);
    public int m_districtCount = 1;

    internal void Reset()
    {
        m_districts = new Array8<District>(128);
        m_districtCount = 1;
    }

    internal byte CreateDistrict(Vector3 center, float radius)
    {
        byte id = (byte)m_districtCount++;
        m_districts.m_buffer[id] = new District { m_center = center, m_radius = radius };
        return id;
    }

    public byte GetDistrict(Vector3 worldPos)
    {
        for (int i = 1; i < m_districtCount; i++)
            if (VectorUtils.LengthXZ(worldPos - m_districts.m_buffer[i].m_center) < m_districts.m_buffer[i].m_radius) return (byte)i;
        return 0;
    }
}

public struct Building
{
    [Flags] public enum Flags { None = 0, Created = 1 }

    public Flags m_flags;
    public Vector3 m_position;
    // Radians about the vertical; the front faces (sin, 0, cos) of it. Width runs along the front, length front to back.
    public float m_angle;
    public float m_width, m_length;

    // offsetX along the front (to its right), offsetZ out from the front edge.
    public Vector3 CalculateSidewalkPosition(float offsetX, float offsetZ)
    {
        Vector3 front = new Vector3(Mathf.Sin(m_angle), 0f, Mathf.Cos(m_angle));
        Vector3 right = new Vector3(front.z, 0f, -front.x);
        return m_position + right * offsetX + front * (m_length * 0.5f + offsetZ);
    }
}

public class BuildingManager : Singleton<BuildingManager>
{
    public Array16<Building> m_buildings = new Array16<Building>(49152);
    public int m_buildingCount;
    readonly Dictionary<ushort, string> names = new Dictionary<ushort, string>();

    internal void Reset()
    {
        m_buildings = new Array16<Building>(49152);
        m_buildingCount = 0;
        names.Clear();
    }

    internal ushort CreateBuilding(string name, Vector3 position, float angle, float width, float length)
    {
        ushort id = (ushort)++m_buildingCount;
        m_buildings.m_buffer[id] = new Building { m_flags = Building.Flags.Created, m_position = position, m_angle = angle, m_width = width, m_length = length };
        names[id] = name;
        return id;
    }

    // The building's name; null for a building that does not exist.
    public string GetBuildingName(ushort buildingID, InstanceID caller)
    {
        if ((m_buildings.m_buffer[buildingID].m_flags & Building.Flags.Created) == 0) return null;
        return names.TryGetValue(buildingID, out string name) ? name : "Building " + buildingID;
    }
}

public static class DemoWorld
{
    // Builds (ids after Build): grid nodes 1-9, node 1+i+3j at x=-100+100i, z=-100+100j (i, j = 0..2), y=0.
    // Basic Road: segments 1-6 run east (1+i+2j: node 1+i+3j -> 2+i+3j), 7-12 run north (7+j+2i: node 1+i+3j -> 4+i+3j),
    // 17 runs west from node 13 (300,100) to node 9. HighwayRamp: 13 on-ramp node 7 -> node 10 (0,250) curving east,
    // 16 off-ramp node 12 -> node 13 curving south. Highway (one-way east): 14 node 10 -> node 12 (200,250), 15 node 12 -> node 11 (400,250).
    // Rural Highway: 18 node 11 -> node 14 (400,-100) south. Small Rural Highway: 19 node 14 -> node 3 west.
    // Buildings: 1 City Hall (north of segment 3), 2 Central Station (south of 4), 3 Harbour Market (west of 7),
    // 4 Grand Hotel (north of 6). District 1 covers the grid; the lake lies at (-450, -350), radius 150.
    // Also registered, not placed: Four-Lane Highway, Five-Lane Highway, Large Highway.
    public static void Build()
    {
        PrefabCollection<NetInfo>.Clear();
        NetInfo basic = Road("Basic Road", 8f, 1f, true, new[] { 1.5f }, new[] { -1.5f }, 6f);
        NetInfo ramp = Road("HighwayRamp", 4f, 1.4f, false, new[] { 0f }, new float[0], 0f);
        NetInfo highway = Road("Highway", 8f, 2f, false, new[] { -4f, 0f, 4f }, new float[0], 0f);
        // Lanes in the order the add-on's lane matrix expects: where its first two entries are 0, two
        // pedestrian lanes come first.
        NetInfo smallRural = Road("Small Rural Highway", 7f, 1.6f, false, new[] { 2f }, new[] { -2f }, 5.5f);
        NetInfo rural = Road("Rural Highway", 9f, 1.8f, false, new[] { 2.5f }, new[] { -2.5f }, 7.5f);
        Road("Four-Lane Highway", 10f, 2f, false, new[] { -6f, -2f, 2f, 6f }, new float[0], 0f);
        Road("Five-Lane Highway", 14f, 2f, false, new[] { -8f, -4f, 0f, 4f, 8f }, new float[0], 12.5f);
        Road("Large Highway", 16f, 2f, false, new[] { -10f, -6f, -2f, 2f, 6f, 10f }, new float[0], 14.5f);

        NetManager net = Singleton<NetManager>.instance;
        net.Reset();
        Singleton<PathManager>.instance.Reset();
        Singleton<BuildingManager>.instance.Reset();
        Singleton<DistrictManager>.instance.Reset();
        TerrainManager.instance.m_lakeCenter = new Vector3(-450f, 0f, -350f);

        for (int j = 0; j < 3; j++)
            for (int i = 0; i < 3; i++)
                net.CreateNode(basic, new Vector3(-100f + 100f * i, 0f, -100f + 100f * j));
        for (int j = 0; j < 3; j++)
            for (int i = 0; i < 2; i++)
                Straight(net, basic, (ushort)(1 + i + 3 * j), (ushort)(2 + i + 3 * j));
        for (int i = 0; i < 3; i++)
            for (int j = 0; j < 2; j++)
                Straight(net, basic, (ushort)(1 + i + 3 * j), (ushort)(4 + i + 3 * j));
        ushort n10 = net.CreateNode(highway, new Vector3(0f, 0f, 250f));
        ushort n11 = net.CreateNode(highway, new Vector3(400f, 0f, 250f));
        ushort n12 = net.CreateNode(highway, new Vector3(200f, 0f, 250f));
        ushort n13 = net.CreateNode(basic, new Vector3(300f, 0f, 100f));
        ushort n14 = net.CreateNode(rural, new Vector3(400f, 0f, -100f));
        net.CreateSegment(ramp, 7, n10, Vector3.forward, Vector3.left);
        Straight(net, highway, n10, n12);
        Straight(net, highway, n12, n11);
        net.CreateSegment(ramp, n12, n13, Vector3.right, Vector3.forward);
        Straight(net, basic, n13, 9);
        Straight(net, rural, n11, n14);
        Straight(net, smallRural, n14, 3);
        net.UpdateNetwork();

        BuildingManager buildings = Singleton<BuildingManager>.instance;
        buildings.CreateBuilding("City Hall", new Vector3(-50f, 0f, 20f), Mathf.PI, 40f, 20f);
        buildings.CreateBuilding("Central Station", new Vector3(50f, 0f, -22f), 0f, 50f, 24f);
        buildings.CreateBuilding("Harbour Market", new Vector3(-122f, 0f, -50f), Mathf.PI * 0.5f, 40f, 24f);
        buildings.CreateBuilding("Grand Hotel", new Vector3(50f, 0f, 125f), Mathf.PI, 40f, 30f);

        Singleton<DistrictManager>.instance.CreateDistrict(Vector3.zero, 200f);
    }

    static void Straight(NetManager net, NetInfo info, ushort startNode, ushort endNode)
    {
        Vector3 dir = net.m_nodes.m_buffer[endNode].m_position - net.m_nodes.m_buffer[startNode].m_position;
        net.CreateSegment(info, startNode, endNode, dir, -dir);
    }

    // A road prefab on its own inactive game object: car lanes at the given sideways positions, forward and
    // backward, and a pedestrian lane on each side at +-sidewalk when sidewalk > 0.
    static NetInfo Road(string name, float halfWidth, float speedLimit, bool trafficLights, float[] forward, float[] backward, float sidewalk)
    {
        GameObject go = new GameObject(name);
        go.SetActive(false);
        NetInfo info = go.AddComponent<NetInfo>();
        info.m_netAI = go.AddComponent<RoadBaseAI>();
        info.m_class = new ItemClass { m_service = ItemClass.Service.Road, m_layer = ItemClass.Layer.Default };
        info.m_halfWidth = halfWidth;
        info.m_trafficLights = trafficLights;
        List<NetInfo.Lane> lanes = new List<NetInfo.Lane>();
        if (sidewalk > 0f)
            foreach (float side in new[] { -sidewalk, sidewalk })
                lanes.Add(new NetInfo.Lane { m_position = side, m_width = 3f, m_speedLimit = 0.25f, m_direction = NetInfo.Direction.Both, m_laneType = NetInfo.LaneType.Pedestrian });
        foreach (float p in forward)
            lanes.Add(new NetInfo.Lane { m_position = p, m_width = 3f, m_speedLimit = speedLimit, m_direction = NetInfo.Direction.Forward, m_laneType = NetInfo.LaneType.Vehicle, m_vehicleType = VehicleInfo.VehicleType.Car });
        foreach (float p in backward)
            lanes.Add(new NetInfo.Lane { m_position = p, m_width = 3f, m_speedLimit = speedLimit, m_direction = NetInfo.Direction.Backward, m_laneType = NetInfo.LaneType.Vehicle, m_vehicleType = VehicleInfo.VehicleType.Car });
        info.m_lanes = lanes.ToArray();
        int[] sorted = new int[info.m_lanes.Length];
        for (int i = 0; i < sorted.Length; i++) sorted[i] = i;
        Array.Sort(sorted, (x, y) => info.m_lanes[x].m_position != info.m_lanes[y].m_position ? info.m_lanes[x].m_position.CompareTo(info.m_lanes[y].m_position) : x.CompareTo(y));
        info.m_sortedLanes = sorted;
        info.m_averageVehicleLaneSpeed = speedLimit;
        PrefabCollection<NetInfo>.Add(info);
        return info;
    }
}
