// Stand-in for part of the game: the render manager's camera info and its per-frame visibility test of
// vehicles (nothing is drawn). A plain replacement written from the add-ons' calls, not the real game.
using System.Runtime.CompilerServices;
using UnityEngine;

public class RenderManager
{
    // How many vehicles passed the camera's Intersect test in the last rendered frame.
    public static int visibleVehicles;
    public static readonly System.Collections.Generic.List<ushort> visibleVehicleIds = new System.Collections.Generic.List<ushort>();

    // The view volume of a camera: six planes whose normals point into it, its bounding box, and the
    // offset along which shadows fall.
    public class CameraInfo
    {
        public Bounds m_bounds;
        public Plane m_planeA, m_planeB, m_planeC, m_planeD, m_planeE, m_planeF;
        public Vector3 m_shadowOffset;

        // A sphere is inside unless it lies wholly behind one of the planes.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Intersect(Vector3 point, float radius)
        {
            return m_planeA.GetDistanceToPoint(point) >= -radius && m_planeB.GetDistanceToPoint(point) >= -radius
                && m_planeC.GetDistanceToPoint(point) >= -radius && m_planeD.GetDistanceToPoint(point) >= -radius
                && m_planeE.GetDistanceToPoint(point) >= -radius && m_planeF.GetDistanceToPoint(point) >= -radius;
        }
    }

    // Planes A..F are left, right, bottom, top, near and far, for a 16:9 view.
    static CameraInfo FromCamera(Camera camera)
    {
        Transform t = camera.transform;
        Vector3 p = t.position, forward = t.forward, right = t.right, up = t.up;
        float v = Mathf.Sin(camera.fieldOfView * 0.5f * Mathf.Deg2Rad) / Mathf.Cos(camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
        float h = v * Screen.width / Screen.height;
        CameraInfo info = new CameraInfo
        {
            m_planeA = new Plane(Vector3.Cross(up, forward - right * h), p),
            m_planeB = new Plane(Vector3.Cross(forward + right * h, up), p),
            m_planeC = new Plane(Vector3.Cross(forward - up * v, right), p),
            m_planeD = new Plane(Vector3.Cross(right, forward + up * v), p),
            m_planeE = new Plane(forward, p + forward * camera.nearClipPlane),
            m_planeF = new Plane(-forward, p + forward * camera.farClipPlane),
            m_shadowOffset = new Vector3(-0.3f, -1f, 0.2f) * 60f,
        };
        Vector3 min = p, max = p;
        foreach (float d in new[] { camera.nearClipPlane, camera.farClipPlane })
            for (int sx = -1; sx <= 1; sx += 2)
                for (int sy = -1; sy <= 1; sy += 2)
                {
                    Vector3 c = p + forward * d + right * (sx * h * d) + up * (sy * v * d);
                    min = new Vector3(Mathf.Min(min.x, c.x), Mathf.Min(min.y, c.y), Mathf.Min(min.z, c.z));
                    max = new Vector3(Mathf.Max(max.x, c.x), Mathf.Max(max.y, c.y), Mathf.Max(max.z, c.z));
                }
        info.m_bounds = new Bounds((min + max) * 0.5f, max - min);
        return info;
    }

    // Asks the main camera's Intersect for every spawned vehicle and counts those that pass.
    public static void RenderFrame()
    {
        visibleVehicles = 0;
        visibleVehicleIds.Clear();
        Camera camera = Camera.main;
        if (camera == null) return;
        CameraInfo info = FromCamera(camera);
        Vehicle[] vehicles = VehicleManager.instance.m_vehicles.m_buffer;
        for (int i = 1; i < vehicles.Length; i++)
        {
            if ((vehicles[i].m_flags & (Vehicle.Flags.Created | Vehicle.Flags.Spawned)) != (Vehicle.Flags.Created | Vehicle.Flags.Spawned)) continue;
            VehicleInfo vehicleInfo = vehicles[i].Info;
            vehicles[i].GetSmoothPosition((ushort)i, out Vector3 position, out Quaternion rotation);
            Bounds bounds = vehicleInfo.m_mesh != null ? vehicleInfo.m_mesh.bounds : new Bounds(Vector3.zero, vehicleInfo.m_generatedInfo.m_size);
            if (info.Intersect(position + rotation * bounds.center, bounds.extents.magnitude)) { visibleVehicles++; visibleVehicleIds.Add((ushort)i); }
        }
    }
}
