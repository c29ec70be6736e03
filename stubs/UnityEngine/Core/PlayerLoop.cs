// Stand-in for the engine's player loop: one frame is time moving on, the physics steps, Update, LateUpdate, then
// the OnGUI passes of every live script (the host calls it; Unity runs it by itself).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine;

public static class PlayerLoop
{
    static float fixedDue;

    public static void Frame(float seconds = 1f / 30f)
    {
        Time.Advance(seconds);
        // The physics steps this frame's time covers (Unity's default 0.02 s each) come before Update.
        for (fixedDue += Time.deltaTime; fixedDue >= 0.02f; fixedDue -= 0.02f)
            MonoBehaviour.Broadcast("FixedUpdate");
        MonoBehaviour.Broadcast("Update");
        MonoBehaviour.Broadcast("LateUpdate");
        var onGui = new List<Action>();
        foreach (MonoBehaviour m in Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
        {
            MethodInfo onGuiMethod = m.GetType().GetMethod("OnGUI", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (onGuiMethod != null && m.isActiveAndEnabled) onGui.Add(() => onGuiMethod.Invoke(m, null));
        }
        GuiDriver.Run(onGui.ToArray());
        Input.EndFrame();
    }
}
