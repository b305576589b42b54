using UnityEngine;

namespace CityDrive.Util
{
    /// <summary>
    /// Tells a double click from single ones: asked on each left click, it is true when this click
    /// follows the previous one within the double-click time.
    /// </summary>
    public class ClickManager
    {
        public float doubleClickTime = 0.3f;
        private float lastClickTime = float.NegativeInfinity;

        public bool DoubleClick()
        {
            float now = Time.time;
            bool isDouble = now - lastClickTime <= doubleClickTime;
            // A double click is used up, so a third quick click starts a new pair.
            lastClickTime = isDouble ? float.NegativeInfinity : now;
            return isDouble;
        }
    }
}
