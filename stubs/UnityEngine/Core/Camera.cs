// Stand-in for UnityEngine's Camera and Canvas: a pinhole camera on its transform (looking along +Z) over Screen's pixels; nothing is drawn.
using System;
using System.Linq;

namespace UnityEngine;

public class Camera : Behaviour
{
    public float fieldOfView { get; set; } = 60f;
    public float nearClipPlane { get; set; } = 0.3f;
    public bool allowHDR { get; set; } = true;
    public int pixelWidth => Screen.width;
    public int pixelHeight => Screen.height;
    public float aspect => pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f;

    // Unity picks the camera tagged MainCamera; here that tag wins, else the first enabled camera on an active object.
    public static Camera main
    {
        get
        {
            Camera[] all = Object.LiveOf<Camera>(false).Where(c => c.isActiveAndEnabled).ToArray();
            return all.FirstOrDefault(c => c.CompareTag("MainCamera")) ?? all.FirstOrDefault();
        }
    }

    float TanHalf => (float)Math.Tan(fieldOfView * Mathf.Deg2Rad / 2f);

    // The ray from the camera through a pixel; it starts on the near plane, as in Unity.
    public Ray ScreenPointToRay(Vector3 pos)
    {
        float nx = pos.x / Math.Max(1, pixelWidth) * 2f - 1f, ny = pos.y / Math.Max(1, pixelHeight) * 2f - 1f;
        var local = new Vector3(nx * TanHalf * aspect, ny * TanHalf, 1f);
        Transform t = transform;
        Vector3 dir = t.rotation * local;
        return new Ray(t.position + dir * nearClipPlane, dir);
    }

    // Pixels from the bottom left; z is the distance in front of the camera (negative behind it).
    public Vector3 WorldToScreenPoint(Vector3 p)
    {
        Transform t = transform;
        Vector3 local = Quaternion.Inverse(t.rotation) * (p - t.position);
        float z = Math.Abs(local.z) < 1e-6f ? 1e-6f : local.z;
        float nx = local.x / (z * TanHalf * aspect), ny = local.y / (z * TanHalf);
        return new Vector3((nx + 1f) / 2f * pixelWidth, (ny + 1f) / 2f * pixelHeight, local.z);
    }
}

public class Canvas : Behaviour
{
    public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
    public Camera worldCamera { get; set; }
}

public enum RenderMode
{
    ScreenSpaceOverlay,
    ScreenSpaceCamera,
    WorldSpace,
}
