// Stand-in for the game itself: loading mods, starting a world (single player, dedicated server or
// client), spawning the local player with its map database, the per-frame game systems, player
// data saving and quitting. The start program and the tests both start the game through here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

public enum GameMode { SinglePlayer, Server, Client }

public class GameOptions
{
    public int WorldSize = 1024;
    public int Seed = 1234;
    public string SaveDir;
    public string UserDir;
    public string ModsDir;
    public GameMode Mode = GameMode.SinglePlayer;
    public int Port;
    public string PlayerName = "player";
    public string HeldItem = "uncoverMapKit";
    // The world ships a static preview map, which the map window can show.
    public bool StaticMap;
}

public class GameManager
{
    public static GameManager Instance;
    public static bool IsDedicatedServer;
    public static bool bSavingActive = true;
    public static event Action<string> TooltipShown;
    public static readonly List<string> Tooltips = new List<string>();

    public World World;
    public PersistentPlayerData persistentLocalPlayer;
    public GameOptions Options;
    public XUiC_MapArea MapArea;
    public XUiC_CompassWindow Compass;
    public ConnectionManager Connections;
    private NetServer _server;
    private readonly List<NetLink> _links = new List<NetLink>();

    public static void ShowTooltip(EntityPlayerLocal _player, string _text, bool _showImmediately = false, bool _pinTooltip = false, float _timeout = 0f)
    {
        // Only the text is kept: the player, the immediate and pinned flags and the timeout are
        // ignored, and nothing is drawn on screen as the game does; the text is appended to
        // Tooltips and passed to TooltipShown.
        Tooltips.Add(_text);
        TooltipShown?.Invoke(_text);
    }

    public EntityPlayerLocal Player => World?.GetPrimaryPlayer();
    public LocalPlayerUI UI => LocalPlayerUI.Primary;

    public static GameManager StartGame(GameOptions _o)
    {
        var gm = new GameManager { Options = _o };
        Instance = gm;
        GameIO.SaveGameDir = _o.SaveDir;
        GameIO.UserDataDir = _o.UserDir;
        Directory.CreateDirectory(_o.SaveDir);
        Directory.CreateDirectory(_o.UserDir);
        GamePrefs.Load();
        IsDedicatedServer = _o.Mode == GameMode.Server;

        var net = new GameObject("ConnectionManager");
        Object.DontDestroyOnLoad(net);
        gm.Connections = net.AddComponent<ConnectionManager>();
        gm.Connections.IsServer = _o.Mode != GameMode.Client;

        // Mods load once, when the game program starts; later worlds reuse them.
        if (ModManager.Loaded.Count == 0)
        {
            List<Type> packages = ModManager.LoadMods(_o.ModsDir);
            packages.Add(typeof(NetPackageMapChunks));
            NetPackageManager.RegisterPackageTypes(packages);
        }

        int size = _o.WorldSize, seed = _o.Seed;
        if (_o.Mode == GameMode.Server)
            gm._server = new NetServer(_o.Port);
        if (_o.Mode == GameMode.Client)
        {
            NetLink link = NetLink.Connect(_o.Port);
            gm.Connections.ServerLink = link;
            link.SendText(NetLink.Kind.Hello, _o.PlayerName);
            byte[] info = WaitFor(link, NetLink.Kind.WorldInfo);
            size = BitConverter.ToInt32(info, 0);
            seed = BitConverter.ToInt32(info, 4);
        }

        gm.World = new World(size, seed);
        NavObjectManager.Instance = new NavObjectManager();
        gm.AddMapMarker(EnumMapObjectType.Trader, new Vector3(size / 8, 0f, size / 10), "ui_game_symbol_trader");
        if (_o.Mode != GameMode.Server)
            gm.SpawnLocalPlayer();
        Engine.FrameHooks += gm.GameFrame;
        Log.Out($"Game started: {_o.Mode}, world {size}x{size}, save '{_o.SaveDir}'");
        return gm;
    }

    private static byte[] WaitFor(NetLink _link, NetLink.Kind _kind)
    {
        for (int i = 0; i < 1000; i++)
        {
            if (_link.Received.TryDequeue(out (NetLink.Kind kind, byte[] data) f) && f.kind == _kind)
                return f.data;
            Thread.Sleep(10);
        }
        throw new IOException("the server did not answer");
    }

    private void SpawnLocalPlayer()
    {
        string id = Options.PlayerName;
        var player = new EntityPlayerLocal(1, id, ItemClass.GetItemClass(Options.HeldItem));
        persistentLocalPlayer = new PersistentPlayerData(id);
        LoadPlayerFile(player);
        player.ChunkObserver = World.m_ChunkManager.AddChunkObserver(player.GetPosition(), true, 4);
        var db = new MapChunkDatabaseByRegion();
        player.ChunkObserver.mapDatabase = db;
        ThreadManager.AddSingleTask(db.LoadAsync, new IMapChunkDatabase.DirectoryPlayerId(GameIO.GetPlayerDataLocalDir(), id));
        World.Players.Add(player);
        LocalPlayerUI.Primary = new LocalPlayerUI { entityPlayer = player, xui = new XUi() };
        MapArea = new XUiC_MapArea { Id = "mapArea", showStaticData = Options.StaticMap };
        Compass = new XUiC_CompassWindow { Id = "compass" };
        if (Options.Mode == GameMode.Client)
            Connections.ServerLink.SendText(NetLink.Kind.Spawned, id);
        else
        {
            var spawned = new ModEvents.SPlayerSpawnedInWorldData { IsLocalPlayer = true, EntityId = player.entityId };
            ModEvents.PlayerSpawnedInWorld.Invoke(ref spawned);
        }
    }

    private string PlayerFile(string _id) => Path.Combine(GameIO.GetPlayerDataLocalDir(), _id + ".ttp");

    private void LoadPlayerFile(EntityPlayerLocal _player)
    {
        string path = PlayerFile(_player.EntityName);
        if (!File.Exists(path))
            return;
        // The stub's .ttp file is plain text of four invariant-culture floats (x, y, z, camera
        // yaw) separated by spaces, which SaveLocalPlayerData writes, unlike the game's binary
        // player data file.
        float[] v = File.ReadAllText(path).Split(' ').Select(s => float.Parse(s, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
        _player.SetPosition(new Vector3(v[0], v[1], v[2]));
        _player.playerCamera.transform.eulerAngles = new Vector3(0f, v[3], 0f);
    }

    // Saves the local player's file and, in the background, its map database.
    public void SaveLocalPlayerData()
    {
        EntityPlayerLocal p = Player;
        if (p == null || !bSavingActive)
            return;
        Directory.CreateDirectory(GameIO.GetPlayerDataLocalDir());
        Vector3 pos = p.GetPosition();
        File.WriteAllText(PlayerFile(p.EntityName), string.Join(" ", new[] { pos.x, pos.y, pos.z, p.playerCamera.transform.eulerAngles.y }
            .Select(f => f.ToString(System.Globalization.CultureInfo.InvariantCulture))));
        ThreadManager.AddSingleTask(p.ChunkObserver.mapDatabase.SaveAsync,
            new IMapChunkDatabase.DirectoryPlayerId(GameIO.GetPlayerDataLocalDir(), persistentLocalPlayer.PrimaryId.CombinedString));
    }

    public void AddMapMarker(EnumMapObjectType _type, Vector3 _pos, string _sprite)
    {
        World.AddMapObject(new MapObject { type = _type, position = _pos, compassIcon = _sprite, mapIcon = _sprite });
        NavObjectManager.Instance.NavObjectList.Add(new NavObject
        {
            WorldPosition = _pos,
            CurrentCompassSettings = new NavObjectCompassSettings { SpriteName = _sprite, Color = new Color(1f, 0.8f, 0.2f) },
        });
    }

    // Player input the game itself handles: the map (M), the in-game menu (Escape), the held item.
    public bool InputLocked => UI?.windowManager.IsInputLocked ?? false;

    public void ToggleMap()
    {
        GUIWindowManager wm = UI.windowManager;
        // The HUD compass closes while the map window is open.
        if (wm.IsWindowOpen("map"))
        {
            wm.Close("map");
            MapArea.Cleanup();
            wm.Open("compass");
        }
        else
        {
            wm.Open("map");
            wm.Close("compass");
            MapArea.Open(Player);
        }
    }

    // The native HUD as `screen` shows it: the compass strip, its clock and marker updates, and the
    // positions of the HUD windows.
    public string DescribeHud()
    {
        if (UI == null)
            return "";
        bool compass = UI.windowManager.IsWindowOpen("compass");
        var sb = new StringBuilder();
        sb.Append($"HUD compass {(compass && XUiC_CompassWindow.ShowCompass ? "shown" : "hidden")}, clock {(compass && Compass.clockShown ? "shown" : "hidden")}, ");
        sb.Append($"nav object updates {Compass.navObjectUpdates}, marker updates {Compass.markerUpdates}\n");
        foreach (XUiController w in UI.xui.Windows.Values)
            sb.Append($"HUD window {w.Id} at {w.ViewComponent.Position}\n");
        return sb.ToString();
    }

    public void ScrollMap(float _delta)
    {
        if (UI != null && UI.windowManager.IsWindowOpen("map"))
            MapArea.onMapScrolled(_delta);
    }

    public bool UseHeldItem(int _action) => Player != null && !InputLocked && !Player.IsDead() && Player.HeldItem.Use(_action);

    private void GameFrame()
    {
        PumpNetwork();
        // World time advances by exactly one each frame here, unlike the game, where it follows
        // elapsed time.
        World.worldTime += 1UL;
        World.m_ChunkManager.Update();
        EntityPlayerLocal p = Player;
        if (p == null)
            return;
        Origin.Update(p.GetPosition());
        GUIWindowManager wm = UI.windowManager;
        if (!wm.IsInputLocked)
        {
            if (Input.GetKeyDown(KeyCode.M))
                ToggleMap();
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                if (wm.IsWindowOpen("map")) ToggleMap();
                else if (wm.IsWindowOpen("ingameMenu")) wm.Close("ingameMenu");
                else wm.Open("ingameMenu");
            }
        }
        if (wm.IsWindowOpen("map"))
            MapArea.Update(Time.deltaTime);
        if (wm.IsWindowOpen("compass"))
            Compass.Update();
    }

    // Frames from the other side, handled on the main thread.
    private void PumpNetwork()
    {
        if (_server != null)
            while (_server.Accepted.TryDequeue(out NetLink link))
                _links.Add(link);
        if (Connections.ServerLink != null)
            Pump(Connections.ServerLink);
        foreach (NetLink link in _links.ToArray())
            Pump(link);
    }

    private void Pump(NetLink _link)
    {
        while (_link.Received.TryDequeue(out (NetLink.Kind kind, byte[] data) f))
        {
            string text = Encoding.UTF8.GetString(f.data);
            switch (f.kind)
            {
                case NetLink.Kind.Hello:
                    _link.Client = new ClientInfo { entityId = 100 + _links.IndexOf(_link), playerName = text, InternalId = new PlatformUserIdentifier(text) };
                    _link.Client.Send = b => _link.SendFrame(NetLink.Kind.Package, b);
                    Connections.Clients.Add(_link.Client);
                    _link.SendFrame(NetLink.Kind.WorldInfo, BitConverter.GetBytes(World.Size).Concat(BitConverter.GetBytes(World.Seed)).ToArray());
                    Log.Out($"Player '{text}' connected");
                    break;
                case NetLink.Kind.Spawned:
                    var spawned = new ModEvents.SPlayerSpawnedInWorldData { ClientInfo = _link.Client, EntityId = _link.Client.entityId };
                    ModEvents.PlayerSpawnedInWorld.Invoke(ref spawned);
                    break;
                case NetLink.Kind.ConsoleLine:
                    foreach (string line in SdtdConsole.Instance.ExecuteSync(text, _link.Client))
                        _link.SendText(NetLink.Kind.ConsoleOutput, line);
                    break;
                case NetLink.Kind.ConsoleOutput:
                    SdtdConsole.Instance.Output(text);
                    break;
                case NetLink.Kind.Package:
                    NetPackage p = NetPackageManager.ParsePackage(f.data, _link.Client);
                    bool toServer = p.PackageDirection != NetPackageDirection.ToClient;
                    if (toServer == Connections.IsServer || p.PackageDirection == NetPackageDirection.Both)
                        p.ProcessPackage(World, this);
                    break;
            }
        }
        if (_link.Closed && _links.Remove(_link) && _link.Client != null)
            Disconnect(_link.Client, false);
    }

    private void Disconnect(ClientInfo _client, bool _shuttingDown)
    {
        Connections.Clients.Remove(_client);
        var data = new ModEvents.SPlayerDisconnectedData { ClientInfo = _client, GameShuttingDown = _shuttingDown };
        ModEvents.PlayerDisconnected.Invoke(ref data);
        Log.Out($"Player '{_client.playerName}' disconnected");
    }

    // A console line typed by the player; on a client it runs on the server.
    public void ExecuteConsole(string _line)
    {
        if (Connections.ServerLink != null)
        {
            Connections.ServerLink.SendText(NetLink.Kind.ConsoleLine, _line);
            return;
        }
        foreach (string line in SdtdConsole.Instance.ExecuteSync(_line, null))
            SdtdConsole.Instance.Output(line);
    }

    public void Quit()
    {
        SaveLocalPlayerData();
        if (_server != null)
            foreach (ClientInfo c in Connections.Clients.ToArray())
                Disconnect(c, true);
        var data = new ModEvents.SWorldShuttingDownData();
        ModEvents.WorldShuttingDown.Invoke(ref data);
        ThreadManager.WaitForTasks();
        GamePrefs.Save();
        Connections.ServerLink?.Close();
        foreach (NetLink l in _links)
            l.Close();
        _server?.Stop();
        Engine.FrameHooks -= GameFrame;
        Object.Destroy(Connections.gameObject);
        if (Player != null)
            Object.Destroy(Player.playerCamera.gameObject);
        if (UI != null)
            foreach (XUiController w in UI.xui.Windows.Values)
                Object.Destroy(w.ViewComponent.UiTransform);
        LocalPlayerUI.Primary = null;
        World = null;
        Log.Out("Game quit");
    }
}

// Loads each mod folder the way the game does: ModInfo.xml, every DLL, the IModApi entry point,
// the console commands and net packages in them, and Config/items.xml and Localization.txt.
public static class ModManager
{
    public static readonly List<Mod> Loaded = new List<Mod>();

    public static List<Type> LoadMods(string _modsDir)
    {
        var packages = new List<Type>();
        if (_modsDir == null || !Directory.Exists(_modsDir))
            return packages;
        IEnumerable<string> folders = File.Exists(Path.Combine(_modsDir, "ModInfo.xml"))
            ? new[] { _modsDir } : Directory.GetDirectories(_modsDir).Where(d => File.Exists(Path.Combine(d, "ModInfo.xml")));
        foreach (string folder in folders)
            packages.AddRange(LoadMod(folder));
        return packages;
    }

    private static List<Type> LoadMod(string _folder)
    {
        XElement info = XDocument.Load(Path.Combine(_folder, "ModInfo.xml")).Root;
        string Value(string _name) => (string)info.Element(_name)?.Attribute("value");
        var mod = new Mod { Name = Value("Name"), Version = Value("Version"), Description = Value("Description"), Path = _folder };
        Log.Out($"[MODS] Loading mod '{mod.Name}' {mod.Version}");
        var assemblies = Directory.GetFiles(_folder, "*.dll").Select(LoadAssembly).ToList();

        var packages = new List<Type>();
        foreach (Assembly a in assemblies)
        {
            Type[] types;
            try { types = a.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
            foreach (Type t in types.Where(t => !t.IsAbstract && t.IsClass))
            {
                if (typeof(IModApi).IsAssignableFrom(t))
                    ((IModApi)Activator.CreateInstance(t)).InitMod(mod);
                else if (typeof(ConsoleCmdAbstract).IsAssignableFrom(t))
                    SdtdConsole.Instance.RegisterCommand((ConsoleCmdAbstract)Activator.CreateInstance(t));
                else if (typeof(NetPackage).IsAssignableFrom(t))
                    packages.Add(t);
            }
        }
        string localization = Path.Combine(_folder, "Config", "Localization.txt");
        if (File.Exists(localization))
            foreach (string line in File.ReadAllLines(localization).Skip(1))
            {
                string[] cells = line.Split(',', 3);
                if (cells.Length == 3)
                    Localization.Entries[cells[0]] = cells[2].Trim('"');
            }
        string items = Path.Combine(_folder, "Config", "items.xml");
        if (File.Exists(items))
            ItemClass.LoadItems(items);
        Loaded.Add(mod);
        return packages;
    }

    // A DLL whose assembly is already in the process (a test run) is used as it is.
    private static Assembly LoadAssembly(string _path)
    {
        string name = AssemblyName.GetAssemblyName(_path).Name;
        Assembly loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name);
        if (loaded != null)
            return loaded;
        try { return Assembly.Load(new AssemblyName(name)); }
        catch (FileNotFoundException) { return Assembly.LoadFrom(_path); }
    }
}
