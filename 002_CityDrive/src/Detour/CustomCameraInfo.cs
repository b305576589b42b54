/*
 * Swaps the game's camera visibility test RenderManager.CameraInfo.Intersect for a replacement
 * through call redirection, and undoes it on demand. The static enabled flag drives Intitialize,
 * which installs or reverts the redirect only once activated is true, while _detoured records
 * whether it is installed so each change happens once. Restore reverts any live redirect and
 * clears all state, so a later activation builds a fresh Redirection. The replacement runs in
 * place of the game's method on a CameraInfo and returns true for everything when
 * CustomLogic.EnbaleIntersect() is false; otherwise it performs a shadow-extended bounding-box and
 * frustum test.
 */
using ColossalFramework.Globalization;
using ColossalFramework.Math;
using System.Reflection;
using UnityEngine;

namespace CityDrive.Detour
{
    // Detour method "CameraInfo.Intersect" to "CustomCameraInfo.CustomIntersect".
    public class CustomCameraInfo
    {
        private static bool _enabled = false;
        private static bool _detoured = false;
        private static Redirection CustomIntersect = null;

        public static bool activated = false;

        /// <summary>
        /// Setting enabled while activated is false only records the value; the redirect changes
        /// once Intitialize is called, so activated has to be set first for the setter alone to
        /// take effect.
        /// </summary>
        public static bool enabled
        {
            get
            {
                return _enabled;
            }
            set
            {
                if (_enabled != value)
                {
                    _enabled = value;
                    if (activated)
                        Intitialize();
                }
            }
        }

        public static void Intitialize()
        {
            if (_enabled && !_detoured)
            {
                // The Redirection is built once; a later re-enable without Restore redirects it
                // again.
                if (CustomIntersect == null)
                {
                    CustomIntersect = new Redirection
                    {
                        original = typeof(RenderManager.CameraInfo).GetMethod(
                           "Intersect",
                           new[] {
                typeof(Vector3), typeof(float)}),

                        detour = typeof(CameraInfoDetour).GetMethod(
                            "CustomIntersect",
                            new[] { typeof(Vector3), typeof(float) })
                    };
                }
                CustomIntersect.Redirect();
                _detoured = true;
            }
            else if (!_enabled && _detoured)
            {
                CustomIntersect.Revert();
                _detoured = false;
            }
        }

        public static void Restore()
        {
            if (CustomIntersect != null && _detoured)
            {
                CustomIntersect.Revert();
                _detoured = false;
            }
            CustomIntersect = null;
            _enabled = false;
            activated = false;
        }

        private class Redirection
        {
            /// <summary>
            /// Holds what RedirectCalls returns, which Revert needs to put the original method
            /// back; each Redirect overwrites it.
            /// </summary>
            public RedirectCallsState state;
            public MethodInfo original;
            public MethodInfo detour;

            public void Redirect()
            {
                state = RedirectionHelper.RedirectCalls(original, detour);
            }

            public void Revert()
            {
                RedirectionHelper.RevertRedirect(original, state);
            }
        }

        internal class CameraInfoDetour : RenderManager.CameraInfo
        {
            public bool CustomIntersect(Vector3 point, float radius)
            {
                // When CustomLogic.EnbaleIntersect() is false, every object counts as visible.
                if (!CustomLogic.EnbaleIntersect()) return true;

                Vector3 vector = new Vector3(point.x - radius, point.y - radius, point.z - radius);

                Vector3 vector2 = new Vector3(point.x + radius, point.y + radius, point.z + radius);

                // The box around the point is stretched on each axis toward the shadow offset, so
                // a shadow falling outside the sphere still counts: point (0,0,0), radius 1 and
                // m_shadowOffset.x = 3 give x from -1 to 4.
                if (m_shadowOffset.x > 0)
                {
                    vector2.x += m_shadowOffset.x;
                }
                else
                {
                    vector.x += m_shadowOffset.x;
                }
                if (m_shadowOffset.y > 0)
                {
                    vector2.y += m_shadowOffset.y;
                }
                else
                {
                    vector.y += m_shadowOffset.y;
                }
                if (m_shadowOffset.z > 0)
                {
                    vector2.z += m_shadowOffset.z;
                }
                else
                {
                    vector.z += m_shadowOffset.z;
                }

                Vector3 min = m_bounds.min;
                Vector3 max = m_bounds.max;
                // The cheap overlap test against the camera's bounding box comes first; because &&
                // short-circuits, the frustum planes are checked only when the boxes overlap.
                return vector.x <= max.x && vector2.x >= min.x && vector.y <= max.y && vector2.y >= min.y && vector.z <= max.z && vector2.z >= min.z && MathUtils.InsideFrustum(vector, vector2, m_planeA, m_planeB, m_planeC, m_planeD, m_planeE, m_planeF);
            }
        }

    }
}
