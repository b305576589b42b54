// Stand-in for the game's level loading: it fills a small demo city and makes the objects that the
// add-ons look up. A plain replacement, not the real game.
using ColossalFramework.Globalization;
using ColossalFramework.UI;
using UnityEngine;

public static class DemoCity
{
    public static void Load()
    {
        DemoWorld.Build();
        DemoTraffic.Build();
        Locale.Set("VEHICLE_STATUS_CONFUSED", null, "Confused");
        for (uint i = 0; i < PrefabCollection<VehicleInfo>.PrefabCount(); i++)
        {
            VehicleInfo info = PrefabCollection<VehicleInfo>.GetPrefab(i);
            Locale.Set("VEHICLE_TITLE", info.name, info.name.Replace('_', ' '));
        }

        GameObject camera = new GameObject("Main Camera");
        camera.tag = "MainCamera";
        camera.AddComponent<Camera>();
        camera.AddComponent<CameraController>();
        GameObject tools = new GameObject("Tool Controller");
        tools.tag = "GameController";
        tools.AddComponent<DefaultTool>();
        ToolBase.mouseInstance = default(InstanceID);

        UIView view = new GameObject("UIView").AddComponent<UIView>();
        UIComponent full = view.AddUIComponent(typeof(UIPanel));
        full.name = "FullScreenContainer";
        full.size = new Vector2(Screen.width, Screen.height);
        UIComponent esc = view.AddUIComponent(typeof(UIButton));
        esc.name = "Esc";
        esc.relativePosition = new Vector3(Screen.width - 50, 10);
        esc.size = new Vector2(40, 40);
        view.defaultTooltipBox = view.AddUIComponent(typeof(UILabel));
        view.defaultTooltipBox.name = "DefaultTooltip";
        view.defaultTooltipBox.Hide();

        // The key-binding options: a row of a name and its binding.
        UIComponent options = view.AddUIComponent(typeof(UIScrollablePanel));
        options.name = "SharedInputContainer";
        options.relativePosition = new Vector3(400, 300);
        options.size = new Vector2(700, 400);
        UIPanel row = options.AddUIComponent<UIPanel>();
        row.size = new Vector2(663, 27);
        UILabel name = row.AddUIComponent<UILabel>();
        name.name = "Name";
        name.text = "Pause";
        name.position = new Vector3(15, -2);
        name.size = new Vector2(300, 23);
        UILabel binding = row.AddUIComponent<UILabel>();
        binding.name = "Binding";
        binding.text = "Space";
        binding.backgroundSprite = "ButtonMenu";
        binding.position = new Vector3(400, -2);
        binding.size = new Vector2(200, 23);

        // The six world info panels, closed; three of them with a happiness icon.
        foreach (System.Type type in new[] { typeof(CitizenVehicleWorldInfoPanel), typeof(CityServiceVehicleWorldInfoPanel), typeof(PublicTransportVehicleWorldInfoPanel), typeof(CitizenWorldInfoPanel), typeof(TouristWorldInfoPanel), typeof(AnimalWorldInfoPanel) })
        {
            UIComponent panel = view.AddUIComponent(typeof(UIPanel));
            panel.name = "(Library) " + type.Name;
            panel.relativePosition = new Vector3(60, 560);
            panel.size = new Vector2(433, 300);
            panel.Hide();
            panel.gameObject.AddComponent(type);
            if (type != typeof(CityServiceVehicleWorldInfoPanel) && type != typeof(PublicTransportVehicleWorldInfoPanel) && type != typeof(AnimalWorldInfoPanel))
                panel.AddUIComponent<UISprite>().name = "Happiness";
        }

        // A colour field of the game's own UI, in a closed panel.
        UIComponent colors = view.AddUIComponent(typeof(UIPanel));
        colors.name = "ColorPanel";
        colors.Hide();
        colors.AddUIComponent<UIColorField>().size = new Vector2(40, 26);

        GameAreaManager.instance.m_areaCount = 1;
    }
}
