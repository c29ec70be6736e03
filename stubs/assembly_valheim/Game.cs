// Stand-in for the game's Game object, plus the host's start and end of an in-memory world.
using UnityEngine;
using Object = UnityEngine.Object;

public class Game : MonoBehaviour
{
    public static Game instance { get; set; }

    public void Awake() => instance = this;

    // Host side: a fresh world (any earlier one ended first): the managers, the HUD and panels, console, chat and camera.
    // The player comes next with Player.CreateLocal, signs with ZNetScene.instance.SpawnSign.
    public static Game StartWorld()
    {
        EndWorld();
        ZDOMan.instance = new ZDOMan();
        var main = new GameObject("_GameMain");
        main.AddComponent<ZNet>();
        main.AddComponent<ZoneSystem>();
        main.AddComponent<ZNetScene>();
        main.AddComponent<MessageHud>();
        main.AddComponent<InventoryGui>();
        main.AddComponent<TextInput>();
        main.AddComponent<TextViewer>();
        main.AddComponent<Console>();
        main.AddComponent<Chat>();
        var cam = new GameObject("GameCamera") { tag = "MainCamera" };
        cam.AddComponent<Camera>();
        cam.AddComponent<GameCamera>();
        return main.AddComponent<Game>();
    }

    // Host side: every body of the world, the player and the managers go; the statics read null again.
    public static void EndWorld()
    {
        if (ZNetScene.instance)
            foreach (ZNetView view in ZNetScene.instance.m_instances.Values)
                if (view)
                    Object.Destroy(view.gameObject);
        if (Player.m_localPlayer)
            Object.Destroy(Player.m_localPlayer.gameObject);
        if (GameCamera.instance)
            Object.Destroy(GameCamera.instance.gameObject);
        if (instance)
            Object.Destroy(instance.gameObject);
        Player.m_localPlayer = null;
        ZDOMan.instance = null;
        instance = null;
        ZNet.instance = null;
        ZoneSystem.instance = null;
        ZNetScene.instance = null;
        MessageHud.instance = null;
        InventoryGui.instance = null;
        TextInput.instance = null;
        TextViewer.instance = null;
        Console.instance = null;
        Chat.instance = null;
        GameCamera.instance = null;
    }
}
