// Stand-in for the game's level loading: it fills a small demo city and makes the objects that the
// add-ons look up. A plain replacement, not the real game.
using ColossalFramework.UI;
using UnityEngine;

public static class DemoCity
{
    public static void Load()
    {
        GameObject camera = new GameObject("Main Camera");
        camera.tag = "MainCamera";
        camera.AddComponent<Camera>();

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

        GameAreaManager.instance.m_areaCount = 1;
    }
}
