// A plain stand-in for Valheim: the game's side of a session, driven by the host program and the
// tests. It starts the small world (World.cs) with a local admin player, runs console lines, feeds
// keys, clicks and typing through UnityEngine.StandIn, saves the world's persistent objects on Leave
// and brings them back through ZNetScene.CreateObject on Join, and plays a peer joining.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class GameHost
{
    // The routed RPCs sent to the last peer that joined: the name and the package.
    public static readonly List<(string Name, ZPackage Package)> Sent = new List<(string, ZPackage)>();

    static bool s_server = true;
    static Terminal s_console;
    static long s_lastPeer = 1L;
    // What Leave saved: the world's persistent objects, and the player's pack, custom data and skills.
    static List<ZDO> s_savedObjects;
    static List<ItemDrop.ItemData> s_savedItems;
    static Dictionary<string, string> s_savedData;
    static ZPackage s_savedSkills;

    // The world as a host (server) or as a client of a server that is not there.
    public static void StartWorld(bool server = true)
    {
        if (ZNetScene.instance != null) TearDown();
        s_server = server;
        World.Build(server);
        s_console = Object.FindObjectOfType<Terminal>();

        if (s_savedObjects != null)
            foreach (ZDO zdo in s_savedObjects)
            {
                ZDOMan.instance.m_objects.Add(zdo);
                ZNetScene.instance.CreateObject(zdo);
            }

        var player = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), Vector3.zero, Quaternion.identity);
        player.name = "Player";
        var local = player.GetComponent<Player>();
        local.SetLocalPlayer();
        local.m_playerName = "Viking";
        foreach (GameObject item in ObjectDB.instance.m_items) local.m_knownMaterial.Add(item.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);

        Inventory pack = local.GetInventory();
        if (s_savedItems == null)
        {
            foreach (var (name, amount) in new[] { ("Coins", 500), ("RM_Ochre", 10), ("Ruby", 2), ("Wood", 20), ("SwordBronze", 1), ("SwordIron", 1), ("ShieldWood", 1), ("HelmetLeather", 1), ("ArmorLeatherChest", 1) })
                pack.AddItem(ObjectDB.instance.GetItemPrefab(name), amount);
            foreach (var item in pack.GetAllItems()) item.m_equipped = item.m_dropPrefab.name != "SwordBronze" && item.IsEquipable();
            s_savedSkills = new ZPackage();
            s_savedSkills.Write(0);
        }
        else
        {
            // The pack is loaded by prefab name, from this world's ObjectDB.
            foreach (var saved in s_savedItems)
            {
                var item = pack.AddItem(ObjectDB.instance.GetItemPrefab(saved.m_dropPrefab.name), saved.m_stack);
                item.m_customData = new Dictionary<string, string>(saved.m_customData);
                item.m_equipped = saved.m_equipped;
            }
            foreach (var pair in s_savedData) local.m_customData[pair.Key] = pair.Value;
        }
        local.GetSkills().Load(new ZPackage(s_savedSkills.GetArray()));
        foreach (var item in pack.GetAllItems()) if (item.m_equipped) local.EquipItem(item);
        s_savedObjects = null;
        s_savedItems = null;
        StandIn.Step();
    }

    // Saves the persistent objects and the player, then ends the world: ZNet.OnDestroy, every object
    // destroyed, ZNetScene.instance null.
    public static void Leave()
    {
        if (ZNetScene.instance == null) return;
        ZNetScene.instance.SyncTransforms();
        s_savedObjects = ZDOMan.instance.m_objects.Where(zdo => zdo.Persistent).ToList();
        Player local = Player.m_localPlayer;
        s_savedItems = new List<ItemDrop.ItemData>(local.GetInventory().GetAllItems());
        s_savedData = new Dictionary<string, string>(local.m_customData);
        s_savedSkills = new ZPackage();
        local.GetSkills().Save(s_savedSkills);
        TearDown();
    }

    public static void Join() => StartWorld(s_server);

    // Leaves, joins again as a client, and hands it, from its server, each routed RPC that the server
    // sent the last peer.
    public static void JoinClient()
    {
        Leave();
        StartWorld(false);
        foreach (var (name, package) in Sent) ZRoutedRpc.instance.Receive(ZRoutedRpc.instance.GetServerPeerID(), name, package);
    }

    // The scene goes, as a scene change does; one frame lets the plug-in see that it went.
    static void TearDown()
    {
        StandIn.Reset();
        StandIn.Step();
    }

    // Runs a line in the game's console and returns what it printed.
    public static string Command(string line)
    {
        if (s_console == null) return "no world is loaded\n";
        int mark = s_console.m_chatBuffer.Count;
        s_console.TryRunCommand(line);
        StandIn.Step();
        return string.Concat(s_console.m_chatBuffer.Skip(mark).Select(text => text + "\n"));
    }

    public static void Wait(float seconds)
    {
        for (int frames = Mathf.Max(1, Mathf.RoundToInt(seconds * 60f)); frames > 0; frames--) StandIn.Step();
    }

    // Each input gets the frame it arrives in and the next one, where what it queued is done.
    public static void Key(KeyCode key)
    {
        StandIn.PressKey(key);
        StandIn.Step();
        StandIn.Step();
    }

    // Clicks the middle of the first control drawn with that text in the last frame.
    public static bool Click(string text)
    {
        StandIn.Control control = StandIn.Find(text);
        if (control == null) return false;
        Click(control.Rect.center.x, control.Rect.center.y);
        return true;
    }

    public static void Click(float x, float y)
    {
        StandIn.Click(new Vector2(x, y));
        StandIn.Step();
        StandIn.Step();
    }

    public static void Type(string text)
    {
        StandIn.Type(text);
        StandIn.Step();
        StandIn.Step();
    }

    // The local player presses Use (E) on what it looks at.
    public static void Use() => Key(KeyCode.E);

    public static void Turn(float degrees)
    {
        Player local = Player.m_localPlayer;
        if (local == null) return;
        local.transform.rotation = Quaternion.Euler(0f, local.transform.rotation.eulerAngles.y + degrees, 0f);
        local.SetLookDir(local.transform.forward);
        StandIn.Step();
    }

    public static string ScreenText() => string.Concat(StandIn.Screen.Select(control => control + "\n"));

    // A player joins this world: a new peer id is raised through ZRoutedRpc.m_onNewPeer.
    public static long Peer()
    {
        long peer = ++s_lastPeer;
        Sent.Clear();
        System.Console.WriteLine("peer " + peer + " joined");
        ZRoutedRpc.instance?.m_onNewPeer?.Invoke(peer);
        return peer;
    }

    // A routed RPC to another peer: kept, and printed.
    public static void Send(long peer, string name, ZPackage package)
    {
        Sent.Add((name, new ZPackage(package.GetArray())));
        System.Console.WriteLine("routed RPC " + name + " to peer " + peer + ": " + package.Size() + " bytes");
    }
}
