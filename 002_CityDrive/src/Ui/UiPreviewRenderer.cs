using UnityEngine;

namespace CityDrive.Ui
{
    /// <summary>
    /// Renders a vehicle's mesh in a body colour into a texture, through a camera of its own, for
    /// the preview sprite of the car-drive panel.
    /// </summary>
    public class UiPreviewRenderer : MonoBehaviour
    {
        private Camera renderCamera;
        private Material material;

        private void Awake()
        {
            renderCamera = new GameObject("CityDrive PreviewCamera").AddComponent<Camera>();
            // It renders only when asked, never as part of the frame.
            renderCamera.enabled = false;
            renderCamera.fieldOfView = 30f;
            renderCamera.targetTexture = new RenderTexture(512, 512, 24);
            material = new Material(Shader.Find("Custom/Vehicles/Vehicle/Default"));
        }

        private void OnDestroy()
        {
            Destroy(renderCamera.gameObject);
        }

        public Vector2 size
        {
            get { return new Vector2(renderCamera.targetTexture.width, renderCamera.targetTexture.height); }
            set
            {
                renderCamera.targetTexture.width = (int)value.x;
                renderCamera.targetTexture.height = (int)value.y;
            }
        }

        public RenderTexture texture
        {
            get { return renderCamera.targetTexture; }
        }

        public void RenderVehicle(VehicleInfo info, Color color)
        {
            // The camera looks at the mesh from the front left, far enough to fit its bounds.
            Bounds bounds = info.m_mesh.bounds;
            float distance = bounds.extents.magnitude * 3f + 1f;
            renderCamera.transform.position = bounds.center + new Vector3(-0.6f, 0.4f, 0.7f).normalized * distance;
            renderCamera.transform.LookAt(bounds.center, Vector3.up);
            material.color = color;
            Graphics.DrawMesh(info.m_mesh, Vector3.zero, Quaternion.identity, material, 0, renderCamera);
            renderCamera.Render();
        }
    }
}
