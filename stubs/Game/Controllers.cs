// Stand-in for the game's camera controller, tools and world info panels, and its debug output.
// A plain replacement, not the real game.
using System;
using System.Linq;
using ColossalFramework.Plugins;
using ColossalFramework.UI;
using UnityEngine;

// While enabled it holds the camera at its overview pose and applies m_freeCamera by hiding or
// showing the UI.
public class CameraController : MonoBehaviour
{
    public AnimationCurve m_Aperture = AnimationCurve.Linear(0f, 8f, 1f, 8f);
    public AnimationCurve m_FocalLength = AnimationCurve.Linear(0f, 0f, 1f, 1f);
    public AnimationCurve m_FocalSize = AnimationCurve.Linear(0f, 1f, 1f, 1f);
    public AnimationCurve m_MaxBlurSize = AnimationCurve.Linear(0f, 0f, 1f, 1f);
    public bool m_freeCamera;
    public float m_currentSize = 600f;
    public float m_targetSize = 600f;
    public Vector3 m_targetPosition = Vector3.zero;
    public Vector2 m_targetAngle = new Vector2(0f, 50f);

    void LateUpdate()
    {
        m_currentSize = m_targetSize;
        transform.rotation = Quaternion.Euler(m_targetAngle.y, m_targetAngle.x, 0f);
        transform.position = m_targetPosition - transform.forward * m_currentSize;
        UIView view = UIView.GetAView();
        if (view != null) view.visible = !m_freeCamera;
    }
}

public class ToolBase : MonoBehaviour
{
    // What the mouse points at in the world.
    public static InstanceID mouseInstance;

    // The current tool: the last enabled tool on the GameController object.
    public static ToolBase current
    {
        get
        {
            GameObject controller = GameObject.FindWithTag("GameController");
            return controller == null ? null : controller.GetComponents<ToolBase>().LastOrDefault(t => t.enabled);
        }
    }

    protected virtual void Awake() { }
    protected virtual void OnDisable() { }
    protected virtual void OnToolGUI(Event e) { }

    void OnGUI()
    {
        if (current == this) OnToolGUI(Event.current);
    }
}

public class DefaultTool : ToolBase
{
    protected InstanceID m_hoverInstance;

    public virtual NetSegment.Flags GetSegmentIgnoreFlags(out bool nameOnly) { nameOnly = false; return NetSegment.Flags.None; }
    public virtual Vehicle.Flags GetVehicleIgnoreFlags() { return Vehicle.Flags.None; }
    public virtual CitizenInstance.Flags GetCitizenIgnoreFlags() { return CitizenInstance.Flags.None; }
    public virtual TransportLine.Flags GetTransportIgnoreFlags() { return (TransportLine.Flags)0; }

    // The hovered object is the one under the mouse, unless its flags are ignored.
    void Update()
    {
        InstanceID id = mouseInstance;
        if (id.Type == InstanceType.NetSegment && (NetManager.instance.m_segments.m_buffer[id.NetSegment].m_flags & GetSegmentIgnoreFlags(out bool nameOnly)) != NetSegment.Flags.None)
            id = default(InstanceID);
        if (id.Type == InstanceType.Vehicle && (VehicleManager.instance.m_vehicles.m_buffer[id.Vehicle].m_flags & GetVehicleIgnoreFlags()) != Vehicle.Flags.None)
            id = default(InstanceID);
        m_hoverInstance = id;
    }
}

public class WorldInfoPanel : UICustomControl
{
    protected InstanceID m_InstanceID;

    // Opening the panel for an object sets its instance and shows it; the other panels close.
    public static void Open(InstanceID id)
    {
        Type type = typeof(CityServiceVehicleWorldInfoPanel);
        if (id.Type == InstanceType.Vehicle)
        {
            VehicleAI ai = VehicleManager.instance.m_vehicles.m_buffer[id.Vehicle].Info.m_vehicleAI;
            if (ai is PassengerCarAI || ai is BicycleAI) type = typeof(CitizenVehicleWorldInfoPanel);
            else if (ai is BusAI || ai is PassengerTrainAI) type = typeof(PublicTransportVehicleWorldInfoPanel);
        }
        else if (id.Type == InstanceType.Citizen) type = typeof(CitizenWorldInfoPanel);
        else if (id.Type == InstanceType.CitizenInstance) type = typeof(AnimalWorldInfoPanel);
        foreach (WorldInfoPanel panel in UnityEngine.Object.FindObjectsOfType<WorldInfoPanel>())
        {
            bool open = panel.GetType() == type;
            if (open) panel.m_InstanceID = id;
            panel.component.isVisible = open;
        }
    }
}

public class CitizenVehicleWorldInfoPanel : WorldInfoPanel { }
public class CityServiceVehicleWorldInfoPanel : WorldInfoPanel { }
public class PublicTransportVehicleWorldInfoPanel : WorldInfoPanel { }
public class CitizenWorldInfoPanel : WorldInfoPanel { }
public class TouristWorldInfoPanel : WorldInfoPanel { }
public class AnimalWorldInfoPanel : WorldInfoPanel { }

public class DebugOutputPanel
{
    public static void AddMessage(PluginManager.MessageType type, string message)
    {
        Console.Error.WriteLine(type + ": " + message);
    }
}
