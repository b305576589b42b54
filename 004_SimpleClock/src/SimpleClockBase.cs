/*
 * Shows the current local time in the top-right corner of the screen while a level is loaded.
 * After a level loads, the loading extension creates a GameObject carrying the drawing component,
 * and it destroys that object when the level unloads. The component formats, measures and draws
 * the time on each OnGUI call.
 */
using System;
using UnityEngine;
using ICities;

namespace SimpleClock
{
    // 模组信息类，实现的接口是IUserMod
    public partial class SimpleClockInfo : IUserMod
    {
        // 实现接口属性Name。返回“简单时钟”当做模组名称。
        public string Name
        {
            get { return "简单时钟"; }
        }

        // 实现接口属性Description。返回模组的描述。
        public string Description
        {
            get { return "在屏幕右上角显示当前时间"; }
        }
    }

    // 基于CS读取进度的类，实现的接口是LoadingExtensionBase
    public class SimpleClockMod : LoadingExtensionBase
    {
        /// <summary>
        /// Holds the created object so OnLevelUnloading can destroy it; null means no clock exists.
        /// </summary>
        public GameObject clockGo;

        public override void OnLevelLoaded(LoadMode mode)
        {
            clockGo = new GameObject("简单时钟");
            SimpleClockBase timer = clockGo.AddComponent<SimpleClockBase>();
            timer.parent = clockGo.transform;
        }

        public override void OnLevelUnloading()
        {
            if (clockGo != null)
            {
                UnityEngine.Object.Destroy(clockGo);
                // Clearing the field keeps a later unload from destroying the same object twice.
                clockGo = null;
            }
        }
    }

    public class SimpleClockBase : MonoBehaviour
    {
        public Rect rect = new Rect();
        public GUIStyle style = new GUIStyle();
        public GUIContent content = new GUIContent();
        private Vector2 contentSize = new Vector2();
        public Transform parent;

        // 每次界面绘制时，在屏幕右上角画出当前时间
        void OnGUI()
        {
            // "HH" gives 24-hour time, so 3 PM shows as 15.
            content.text = DateTime.Now.ToString("HH:mm:ss");
            contentSize = style.CalcSize(content);
            // x is the screen width minus the text width, so the label's right edge meets the
            // screen edge; e.g. a width of 1920 and text 60 wide give x = 1860.
            rect = new Rect(Screen.width - contentSize.x, 0, contentSize.x, contentSize.y);
            GUI.Label(rect, content, style);
        }
    }
}
