// Stand-in for part of the game: the simulation manager and its step, its settings, transfers,
// transport lines and the debug log. A plain replacement written from the add-ons' calls, not the real game.
using System;
using ColossalFramework;
using ColossalFramework.Math;
using UnityEngine;

public class SimulationMetaData
{
    public enum MetaBool { Undefined, False, True }
    public MetaBool m_invertTraffic = MetaBool.False;
}

public class SimulationManager : Singleton<SimulationManager>
{
    public struct SimulationView
    {
        public Vector3 m_position;
    }

    public Randomizer m_randomizer = new Randomizer(20190521);
    public SimulationView m_simulationView;
    public SimulationMetaData m_metaData = new SimulationMetaData();
    public uint m_currentFrameIndex;
    public uint m_referenceFrameIndex;
    public float m_referenceTimer;
    public uint m_currentBuildIndex = 1;

    // One step of the frame. A vehicle step spans 16 simulation frames, so that each step fills the
    // next slot of the vehicles' four-frame ring. Every created leading vehicle's AI then runs (trailers
    // run with their leader), and every citizen instance's AI after it, so riders take their vehicle's place.
    public void SimulationStep()
    {
        m_currentFrameIndex += 16;
        m_referenceFrameIndex = m_currentFrameIndex;
        m_referenceTimer = 0f;
        Camera camera = Camera.main;
        if (camera != null) m_simulationView.m_position = camera.transform.position;
        Vector3 physicsLodRefPos = m_simulationView.m_position;

        Vehicle[] vehicles = VehicleManager.instance.m_vehicles.m_buffer;
        for (int i = 1; i < vehicles.Length; i++)
        {
            if ((vehicles[i].m_flags & Vehicle.Flags.Created) == Vehicle.Flags.None || vehicles[i].m_leadingVehicle != 0) continue;
            VehicleInfo info = vehicles[i].Info;
            if (info != null && info.m_vehicleAI != null) info.m_vehicleAI.SimulationStep((ushort)i, ref vehicles[i], physicsLodRefPos);
        }

        CitizenInstance[] instances = CitizenManager.instance.m_instances.m_buffer;
        for (int i = 1; i < instances.Length; i++)
        {
            if ((instances[i].m_flags & CitizenInstance.Flags.Created) == CitizenInstance.Flags.None) continue;
            CitizenInfo info = instances[i].Info;
            if (info != null && info.m_citizenAI != null) info.m_citizenAI.SimulationStep((ushort)i, ref instances[i]);
        }
    }
}

public class TransferManager
{
    public enum TransferReason { None, Single0, Single1, Family0, Family1, Bus, PassengerTrain }
}

public struct TransportLine
{
    [Flags] public enum Flags : uint { None = 0, Created = 1, Complete = 2, Hidden = 4 }
}

public enum LogChannel { Core, Modding, Serialization }

namespace ColossalFramework
{
    public class CODebugBase<T>
    {
        public static void Error(T channel, string msg)
        {
            Console.Error.WriteLine("[" + channel + "] Error: " + msg);
        }
    }
}
