using System.Collections.Generic;
using ColossalFramework;
using ColossalFramework.Math;
using UnityEngine;

namespace CityDrive.Util
{
    /// <summary>
    /// Builds the route line: a flat ribbon mesh along the lane curves of every position of a path
    /// and its following path units.
    /// </summary>
    public class PathMeshBuilder
    {
        private Material material;

        public GameObject CreatePathMesh(uint path, float lineWidth)
        {
            PathManager pathManager = Singleton<PathManager>.instance;
            NetManager netManager = Singleton<NetManager>.instance;
            List<Vector3> points = new List<Vector3>();
            // Unit ids chain through m_nextPathUnit; 0 ends the path.
            for (uint unit = path; unit != 0; unit = pathManager.m_pathUnits.m_buffer[unit].m_nextPathUnit)
            {
                for (int i = 0; i < pathManager.m_pathUnits.m_buffer[unit].m_positionCount; i++)
                {
                    PathUnit.Position position = pathManager.m_pathUnits.m_buffer[unit].GetPosition(i);
                    Bezier3 curve = netManager.m_lanes.m_buffer[PathManager.GetLaneID(position)].m_bezier;
                    // Each lane is drawn in the direction of travel: from its end nearer the point
                    // before (the first lane from the end away from its exit) to the position's offset.
                    float exit = position.m_offset / 255f;
                    float entry = points.Count == 0 ? (exit < 0.5f ? 1f : 0f)
                        : (curve.a - points[points.Count - 1]).sqrMagnitude <= (curve.d - points[points.Count - 1]).sqrMagnitude ? 0f : 1f;
                    for (int step = 0; step <= 4; step++)
                    {
                        points.Add(curve.Position(Mathf.Lerp(entry, exit, step / 4f)));
                    }
                }
            }

            // Two vertices a point, half the width to each side, and two triangles between pairs.
            Vector3[] vertices = new Vector3[points.Count * 2];
            int[] triangles = new int[System.Math.Max(0, points.Count - 1) * 6];
            for (int i = 0; i < points.Count; i++)
            {
                Vector3 direction = points[System.Math.Min(i + 1, points.Count - 1)] - points[System.Math.Max(i - 1, 0)];
                Vector3 side = Vector3.Cross(Vector3.up, direction).normalized * (lineWidth / 2f);
                vertices[i * 2] = points[i] - side;
                vertices[i * 2 + 1] = points[i] + side;
                if (i > 0)
                {
                    int t = (i - 1) * 6, v = (i - 1) * 2;
                    triangles[t] = v; triangles[t + 1] = v + 1; triangles[t + 2] = v + 2;
                    triangles[t + 3] = v + 1; triangles[t + 4] = v + 3; triangles[t + 5] = v + 2;
                }
            }
            Mesh mesh = new Mesh();
            mesh.vertices = vertices;
            mesh.triangles = triangles;
            mesh.RecalculateBounds();

            GameObject pathMesh = new GameObject("CityDrive PathMesh");
            pathMesh.AddComponent<MeshFilter>().mesh = mesh;
            material = new Material(Shader.Find("Unlit/Color"));
            pathMesh.AddComponent<MeshRenderer>().material = material;
            return pathMesh;
        }

        /// <summary>
        /// Colours the line made by the last CreatePathMesh.
        /// </summary>
        public void SetLineColor(Color color)
        {
            material.color = color;
        }

        public void SetLineHeight(GameObject pathMesh, float height)
        {
            pathMesh.transform.position = new Vector3(0, height, 0);
        }
    }
}
