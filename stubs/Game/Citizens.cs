// Stand-in for part of the game: citizens, their instances in the world, their prefabs and AIs, and
// instance ids and names. A plain replacement written from the add-ons' calls, not the real game.
using System;
using System.Collections.Generic;
using ColossalFramework;
using UnityEngine;

public struct Citizen
{
    [Flags] public enum Flags : uint { None = 0, Created = 1 }
    public enum Gender { Male, Female }
    public enum AgeGroup { Child, Teen, Young, Adult, Senior }

    public Flags m_flags;
    public byte m_age;
    public ushort m_instance;
    public ushort m_vehicle;

    public static AgeGroup GetAgeGroup(int age)
    {
        return age < 13 ? AgeGroup.Child : age < 20 ? AgeGroup.Teen : age < 35 ? AgeGroup.Young : age < 65 ? AgeGroup.Adult : AgeGroup.Senior;
    }

    // The prefab of the citizen's instance; without one, a person prefab picked by the citizen's id.
    public CitizenInfo GetCitizenInfo(uint citizenID)
    {
        if (m_instance != 0) return CitizenManager.instance.m_instances.m_buffer[m_instance].Info;
        List<CitizenInfo> people = new List<CitizenInfo>();
        for (uint i = 0; i < PrefabCollection<CitizenInfo>.PrefabCount(); i++)
        {
            CitizenInfo info = PrefabCollection<CitizenInfo>.GetPrefab(i);
            if (info != null && !(info.m_citizenAI is AnimalAI)) people.Add(info);
        }
        return people.Count == 0 ? null : people[(int)(citizenID % (uint)people.Count)];
    }
}

public class CitizenInfo : PrefabInfo
{
    public Citizen.Gender m_gender;
    public float m_height = 1.8f;
    public CitizenAI m_citizenAI;
}

public struct CitizenInstance
{
    [Flags] public enum Flags : uint { None = 0, Created = 1, InVehicle = 2, Blown = 4, Panicking = 8 }

    public Flags m_flags;
    public uint m_citizen;
    public ushort m_infoIndex;
    public ushort m_sourceBuilding;
    public Vector3 m_position;
    public Quaternion m_rotation;
    public Vector4 m_targetPos;

    public CitizenInfo Info { get { return PrefabCollection<CitizenInfo>.GetPrefab(m_infoIndex); } }

    /// <summary>
    /// This stub ignores instanceID and returns the stored m_position and m_rotation as they are,
    /// while the game's method blends between the instance's recent simulation frames for a smooth
    /// pose.
    /// </summary>
    public void GetSmoothPosition(ushort instanceID, out Vector3 position, out Quaternion rotation)
    {
        position = m_position;
        rotation = m_rotation;
    }
}

// The AI of a person: one riding a vehicle takes its seat in it; without the vehicle it stands where it was.
public class CitizenAI : PrefabAI
{
    public CitizenInfo m_info;

    public virtual void SimulationStep(ushort instanceID, ref CitizenInstance data)
    {
        if ((data.m_flags & CitizenInstance.Flags.InVehicle) == CitizenInstance.Flags.None) return;
        ref Citizen citizen = ref CitizenManager.instance.m_citizens.m_buffer[data.m_citizen];
        ref Vehicle vehicle = ref VehicleManager.instance.m_vehicles.m_buffer[citizen.m_vehicle];
        if (citizen.m_vehicle == 0 || (vehicle.m_flags & Vehicle.Flags.Created) == Vehicle.Flags.None)
        {
            data.m_flags &= ~CitizenInstance.Flags.InVehicle;
            citizen.m_vehicle = 0;
            return;
        }
        vehicle.GetSmoothPosition(citizen.m_vehicle, out Vector3 position, out Quaternion rotation);
        Vector3 seat = new Vector3((data.m_citizen & 1) == 0 ? -0.5f : 0.5f, 1f, ((data.m_citizen >> 1) & 3) * 1.5f - 2f);
        data.m_position = position + rotation * seat;
        data.m_rotation = rotation;
    }
}

// The AI of an animal: it walks from one spot to the next around its home building.
public class AnimalAI : CitizenAI
{
    public float m_walkSpeed = 0.3f;
    public float m_range = 20f;

    public override void SimulationStep(ushort instanceID, ref CitizenInstance data)
    {
        Vector3 to = (Vector3)data.m_targetPos - data.m_position;
        to.y = 0f;
        if (to.magnitude <= m_walkSpeed)
        {
            data.m_position = new Vector3(data.m_targetPos.x, data.m_position.y, data.m_targetPos.z);
            Vector3 home = data.m_sourceBuilding != 0 ? BuildingManager.instance.m_buildings.m_buffer[data.m_sourceBuilding].CalculateSidewalkPosition(0f, 3f) : data.m_position;
            ref ColossalFramework.Math.Randomizer r = ref SimulationManager.instance.m_randomizer;
            data.m_targetPos = new Vector4(home.x + r.Int32(-100, 100) * 0.01f * m_range, home.y, home.z + r.Int32(-100, 100) * 0.01f * m_range, m_walkSpeed);
            return;
        }
        data.m_position += to.normalized * m_walkSpeed;
        data.m_position.y = TerrainManager.instance.SampleDetailHeight(data.m_position);
        data.m_rotation = Quaternion.LookRotation(to);
    }
}

public class CitizenManager : Singleton<CitizenManager>
{
    public Array32<Citizen> m_citizens = new Array32<Citizen>(65536);
    public Array16<CitizenInstance> m_instances = new Array16<CitizenInstance>(65536);
    public int m_citizenCount;
    public int m_instanceCount;

    internal void Reset()
    {
        m_citizens = new Array32<Citizen>(65536);
        m_instances = new Array16<CitizenInstance>(65536);
        m_citizenCount = m_instanceCount = 0;
    }

    static readonly string[] maleNames = { "Adam", "Ben", "Carl", "David", "Eric", "Frank" };
    static readonly string[] femaleNames = { "Anna", "Beth", "Clara", "Diana", "Emma", "Fiona" };
    static readonly string[] surnames = { "Smith", "Jones", "Brown", "Miller", "Davis", "Wilson", "Moore" };

    public bool CreateCitizen(out uint citizen, int age)
    {
        Citizen[] buffer = m_citizens.m_buffer;
        for (citizen = 1; citizen < buffer.Length; citizen++)
            if ((buffer[citizen].m_flags & Citizen.Flags.Created) == Citizen.Flags.None)
            {
                buffer[citizen] = new Citizen { m_flags = Citizen.Flags.Created, m_age = (byte)Mathf.Clamp(age, 0, 255) };
                m_citizenCount++;
                return true;
            }
        citizen = 0;
        return false;
    }

    public bool CreateCitizenInstance(out ushort instance, CitizenInfo info, uint citizen, Vector3 position)
    {
        CitizenInstance[] buffer = m_instances.m_buffer;
        for (int i = 1; i < buffer.Length; i++)
            if ((buffer[i].m_flags & CitizenInstance.Flags.Created) == CitizenInstance.Flags.None)
            {
                buffer[i] = new CitizenInstance { m_flags = CitizenInstance.Flags.Created, m_citizen = citizen, m_infoIndex = (ushort)PrefabIndex(info), m_position = position, m_rotation = Quaternion.identity, m_targetPos = position };
                if (citizen != 0) m_citizens.m_buffer[citizen].m_instance = (ushort)i;
                m_instanceCount++;
                instance = (ushort)i;
                return true;
            }
        instance = 0;
        return false;
    }

    static int PrefabIndex(CitizenInfo info)
    {
        for (uint i = 0; i < PrefabCollection<CitizenInfo>.PrefabCount(); i++)
            if (PrefabCollection<CitizenInfo>.GetPrefab(i) == info) return (int)i;
        return 0;
    }

    // A custom name, else one made from the citizen's id and gender.
    public string GetCitizenName(uint citizenID)
    {
        InstanceID id = default(InstanceID);
        id.Citizen = citizenID;
        string custom = InstanceManager.instance.GetName(id);
        if (custom != null) return custom;
        CitizenInfo info = m_citizens.m_buffer[citizenID].GetCitizenInfo(citizenID);
        string[] first = info != null && info.m_gender == Citizen.Gender.Female ? femaleNames : maleNames;
        return first[citizenID % (uint)first.Length] + " " + surnames[(citizenID / 7) % (uint)surnames.Length];
    }
}

public enum InstanceType { None, Building, Vehicle, Citizen, CitizenInstance, NetNode, NetSegment }

// An object of the world: its type in the top byte, its index below.
public struct InstanceID : IEquatable<InstanceID>
{
    uint m_id;

    public InstanceType Type { get { return (InstanceType)(m_id >> 24); } }
    public bool IsEmpty { get { return m_id == 0; } }
    public ushort Building { get { return (ushort)Get(InstanceType.Building); } set { Set(InstanceType.Building, value); } }
    public ushort Vehicle { get { return (ushort)Get(InstanceType.Vehicle); } set { Set(InstanceType.Vehicle, value); } }
    public uint Citizen { get { return Get(InstanceType.Citizen); } set { Set(InstanceType.Citizen, value); } }
    public ushort CitizenInstance { get { return (ushort)Get(InstanceType.CitizenInstance); } set { Set(InstanceType.CitizenInstance, value); } }
    public ushort NetSegment { get { return (ushort)Get(InstanceType.NetSegment); } set { Set(InstanceType.NetSegment, value); } }

    uint Get(InstanceType type) { return Type == type ? m_id & 0xFFFFFF : 0u; }
    void Set(InstanceType type, uint index) { m_id = index == 0 ? 0u : (uint)type << 24 | (index & 0xFFFFFF); }

    public static bool operator ==(InstanceID x, InstanceID y) { return x.m_id == y.m_id; }
    public static bool operator !=(InstanceID x, InstanceID y) { return x.m_id != y.m_id; }
    public bool Equals(InstanceID other) { return m_id == other.m_id; }
    public override bool Equals(object obj) { return obj is InstanceID other && m_id == other.m_id; }
    public override int GetHashCode() { return (int)m_id; }
    public override string ToString() { return Type + ":" + (m_id & 0xFFFFFF); }
}

// Custom names of world objects; setting null or "" removes one.
public class InstanceManager : Singleton<InstanceManager>
{
    readonly Dictionary<InstanceID, string> names = new Dictionary<InstanceID, string>();

    internal void Reset() { names.Clear(); }

    public string GetName(InstanceID id)
    {
        return names.TryGetValue(id, out string name) ? name : null;
    }

    public void SetName(InstanceID id, string newName)
    {
        if (string.IsNullOrEmpty(newName)) names.Remove(id);
        else names[id] = newName;
    }
}
