// Stand-in for the game's UI: the window manager, XUi windows by id with positions, the map
// window (chunk map from the map database, vanilla zoom 0.7..6.15), the compass window, nav and
// map objects and the sprite atlas the minimap draws its markers from.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

public class GUIWindowManager
{
    private readonly HashSet<string> _open = new HashSet<string> { "compass" };
    public bool HUDEnabled = true;
    public bool IsInputLocked { get; set; }

    public bool IsHUDEnabled() => HUDEnabled;
    public bool IsWindowOpen(string _id) => _open.Contains(_id);
    public void Open(string _id) => _open.Add(_id);
    public void Close(string _id) => _open.Remove(_id);
}

public class LocalPlayerUI
{
    public static LocalPlayerUI Primary;
    public EntityPlayerLocal entityPlayer;
    public XUi xui;
    public GUIWindowManager windowManager = new GUIWindowManager();

    public static LocalPlayerUI GetUIForPrimaryPlayer() => Primary;
}

public class XUiView
{
    public Transform UiTransform = new Transform();
    public Vector2i Position;
}

public class XUiController
{
    public string Id;
    public XUiView ViewComponent = new XUiView();
}

public class UISpriteData
{
    public string name;
    public int x, y, width, height;
}

public interface INGUIAtlas
{
    Texture texture { get; }
    UISpriteData GetSprite(string _name);
}

// A blank placeholder atlas: sprites are 32 px cells on a 512 px sheet, added on first request.
public class UIAtlas : INGUIAtlas
{
    private readonly Texture2D _texture = new Texture2D(512, 512) { name = "UIAtlas" };
    private readonly Dictionary<string, UISpriteData> _sprites = new Dictionary<string, UISpriteData>();
    public Texture texture => _texture;

    /// <summary>
    /// A name this atlas doesn't hold gets a new 32 px cell here, so every non-empty name finds a
    /// sprite, unlike NGUI's UIAtlas, whose GetSprite gives null for a sprite it doesn't hold.
    /// </summary>
    public UISpriteData GetSprite(string _name)
    {
        if (string.IsNullOrEmpty(_name))
            return null;
        if (!_sprites.TryGetValue(_name, out UISpriteData s))
        {
            int i = _sprites.Count;
            _sprites[_name] = s = new UISpriteData { name = _name, x = i % 16 * 32, y = i / 16 * 32, width = 32, height = 32 };
        }
        return s;
    }
}

public class XUi
{
    public readonly Dictionary<string, XUiController> Windows = new Dictionary<string, XUiController>();
    public readonly UIAtlas Atlas = new UIAtlas();
    public float PixelRatio = 1f;

    public XUi()
    {
        // Native HUD windows at their default positions (pixels from the anchored corner).
        Add("windowLocation", new Vector2i(-320, -20));
        Add("windowQuestTracker", new Vector2i(-320, -80));
        Add("windowRecipeTracker", new Vector2i(-320, -200));
        Add("HUDRightStatBars", new Vector2i(-140, 0));
    }

    private void Add(string _id, Vector2i _pos) => Windows[_id] = new XUiController { Id = _id, ViewComponent = new XUiView { Position = _pos } };

    public XUiController GetChildById(string _id) => Windows.TryGetValue(_id, out XUiController c) ? c : null;
    public float GetPixelRatioFactor() => PixelRatio;
    /// <summary>
    /// Only the name "UIAtlas" finds an atlas here and every other name gives null, whereas the
    /// game's XUi also holds other atlases, such as the item icon atlas.
    /// </summary>
    public INGUIAtlas GetAtlasByName(string _atlas, string _sprite) => _atlas == "UIAtlas" ? Atlas : null;
}

public class XUiV_Texture
{
    public Texture Texture;
}

// The map window: a 2048-block chunk map texture around the view, filled from the map database.
public class XUiC_MapArea : XUiController
{
    public const int MapTextureSize = 2048;
    public float zoomScale = 1f;
    public float targetZoomScale = 1f;
    public XUiV_Texture xuiTexture = new XUiV_Texture();
    public Texture2D mapTexture;
    public EntityPlayerLocal localPlayer;
    public Vector2 mapMiddlePosPixel;
    public float mapScale;
    public Vector2 mapPos;
    public Vector2 mapBGPos;
    public bool showStaticData;
    public Color32[] staticWorldTexture;
    public int staticWorldWidth;
    public int staticMapLeft, staticMapRight, staticMapBottom, staticMapTop;
    public float gamepadZoom;
    public int mapTextureOriginX, mapTextureOriginZ;
    public int fullMapUpdates;
    private int drawnRevision;
    private float nextFullUpdate;

    public void Open(EntityPlayerLocal _player)
    {
        localPlayer = _player;
        mapTexture = new Texture2D(MapTextureSize, MapTextureSize) { name = "mapTexture" };
        xuiTexture.Texture = mapTexture;
        if (showStaticData && staticWorldTexture == null)
            BuildStaticMap(GameManager.Instance.World);
        Vector3 p = _player.GetPosition();
        mapMiddlePosPixel = new Vector2(p.x, p.z);
        updateFullMap();
        positionMap();
    }

    // The game's preview of the generated world, one pixel a block over the whole extent.
    public void BuildStaticMap(World _world)
    {
        _world.GetWorldExtent(out Vector3i min, out Vector3i max);
        staticMapLeft = min.x; staticMapRight = max.x; staticMapBottom = min.z; staticMapTop = max.z;
        staticWorldWidth = max.x - min.x + 1;
        staticWorldTexture = new Color32[staticWorldWidth * (max.z - min.z + 1)];
        for (int cz = World.toChunkXZ(min.z); cz <= World.toChunkXZ(max.z); cz++)
        for (int cx = World.toChunkXZ(min.x); cx <= World.toChunkXZ(max.x); cx++)
        {
            ushort[] colors = new Chunk(_world, cx, cz).GetMapColors();
            for (int i = 0; i < 256; i++)
            {
                int x = cx * 16 + (i & 15), z = cz * 16 + (i >> 4);
                if (x >= min.x && x <= max.x && z >= min.z && z <= max.z)
                    staticWorldTexture[(z - min.z) * staticWorldWidth + x - min.x] = Utils.FromColor5To32(colors[i]);
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update(float _dt)
    {
        // Gamepad zoom moves the target within the vanilla limits; the view eases towards it.
        if (gamepadZoom != 0f)
            targetZoomScale = Mathf.Clamp(targetZoomScale + gamepadZoom * _dt * 4f, 0.7f, 6.15f);
        if (zoomScale != targetZoomScale)
            zoomScale = Mathf.MoveTowards(zoomScale, targetZoomScale, Mathf.Max(0.5f, Mathf.Abs(targetZoomScale - zoomScale)) * _dt * 10f);
        // New map data redraws the chunk map, at most once a second.
        if (localPlayer?.ChunkObserver?.mapDatabase is MapChunkDatabaseByRegion db && db.Revision != drawnRevision
            && Time.unscaledTime >= nextFullUpdate)
        {
            nextFullUpdate = Time.unscaledTime + 1f;
            updateFullMap();
        }
        positionMap();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void onMapScrolled(float _delta)
    {
        targetZoomScale = Mathf.Clamp(zoomScale - _delta * 6f, 0.7f, 6.15f);
        closeAllPopups();
    }

    public int popupsClosed;
    public void closeAllPopups() => popupsClosed++;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void positionMap()
    {
        float span = 336f * zoomScale;
        mapScale = span / MapTextureSize;
        mapPos = new Vector2((mapMiddlePosPixel.x - span * 0.5f - mapTextureOriginX) / MapTextureSize,
            (mapMiddlePosPixel.y - span * 0.5f - mapTextureOriginZ) / MapTextureSize);
        updateMapForScroll();
    }

    // Re-centres the chunk map texture when the view nears its edge.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void updateMapForScroll()
    {
        int cx = Mathf.FloorToInt(mapMiddlePosPixel.x) - MapTextureSize / 2;
        int cz = Mathf.FloorToInt(mapMiddlePosPixel.y) - MapTextureSize / 2;
        if (Mathf.Abs(cx - mapTextureOriginX) > MapTextureSize / 4 || Mathf.Abs(cz - mapTextureOriginZ) > MapTextureSize / 4)
            updateFullMap();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void updateFullMap()
    {
        fullMapUpdates++;
        mapTextureOriginX = (World.toChunkXZ(Mathf.FloorToInt(mapMiddlePosPixel.x)) - MapTextureSize / 32) * 16;
        mapTextureOriginZ = (World.toChunkXZ(Mathf.FloorToInt(mapMiddlePosPixel.y)) - MapTextureSize / 32) * 16;
        IMapChunkDatabase db = localPlayer?.ChunkObserver?.mapDatabase;
        drawnRevision = (db as MapChunkDatabaseByRegion)?.Revision ?? 0;
        var px = new Color32[MapTextureSize * MapTextureSize];
        for (int cz = 0; cz < MapTextureSize / 16; cz++)
        for (int cx = 0; cx < MapTextureSize / 16; cx++)
        {
            ushort[] colors = db?.GetMapColors(WorldChunkCache.MakeChunkKey(mapTextureOriginX / 16 + cx, mapTextureOriginZ / 16 + cz));
            if (colors == null)
                continue;
            for (int i = 0; i < 256; i++)
                px[(cz * 16 + (i >> 4)) * MapTextureSize + cx * 16 + (i & 15)] = Utils.FromColor5To32(colors[i]);
        }
        mapTexture.SetPixels32(px);
        mapTexture.Apply(false);
    }

    public void PositionMapAt(Vector3 _pos)
    {
        mapMiddlePosPixel = new Vector2(_pos.x, _pos.z);
        positionMap();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Cleanup()
    {
        if (mapTexture != null)
            Object.Destroy(mapTexture);
        mapTexture = null;
        xuiTexture.Texture = null;
    }
}

// The compass strip: nav object and marker updates every frame, and its clock bindings.
public class XUiC_CompassWindow : XUiController
{
    public static bool ShowCompass = true;
    public int navObjectUpdates;
    public int markerUpdates;
    public bool clockShown;

    public void Update()
    {
        updateNavObjects();
        updateMarkers();
        // The clock sits in the strip, or on its own while the strip is hidden.
        string v = "", w = "";
        if (GetBindingValueInternal(ref v, "showtimecompass") && GetBindingValueInternal(ref w, "showtimenocompass"))
            clockShown = v == "True" || w == "True";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void updateNavObjects() => navObjectUpdates++;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void updateMarkers() => markerUpdates++;

    /// <summary>
    /// Only the two clock bindings are answered here and any other name gives false, whereas the
    /// game's compass window also supplies other bindings, such as the day and time shown in the
    /// strip.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool GetBindingValueInternal(ref string value, string bindingName)
    {
        bool showTime = SandboxOptions.SandboxOptionManager.GetBool(SandboxOptions.SandboxOptions.ShowTime);
        switch (bindingName)
        {
            case "showtimecompass":
                value = (showTime && ShowCompass).ToString();
                return true;
            case "showtimenocompass":
                value = (showTime && !ShowCompass).ToString();
                return true;
        }
        return false;
    }
}

public class NavObjectCompassSettings
{
    public float MinDistance;
    public float MaxDistance = -1f;
    public Color Color = Color.white;
    public string SpriteName;
}

public class NavObject
{
    public bool hiddenOnCompass;
    public Vector3 WorldPosition;
    public NavObjectCompassSettings CurrentCompassSettings;
    public bool UseOverrideColor;
    public Color OverrideColor;

    public bool IsValid() => CurrentCompassSettings != null;
    // Positions are kept relative to the floating origin, as the game's transforms are.
    public Vector3 GetPosition() => WorldPosition - Origin.position;
    public float GetMaxDistance(NavObjectCompassSettings _cs, EntityPlayerLocal _player) => _cs.MaxDistance;
    public string GetSpriteName(NavObjectCompassSettings _cs) => _cs.SpriteName;
}

public class NavObjectManager
{
    public static NavObjectManager Instance;
    public static bool HasInstance => Instance != null;
    public readonly List<NavObject> NavObjectList = new List<NavObject>();
}

public class MapObject
{
    public EnumMapObjectType type;
    public Vector3 position;
    public string compassIcon;
    public string mapIcon;
    public Color iconColor = Color.white;
    public bool onCompass = true;
    public int refreshes;

    public void RefreshData() => refreshes++;
    public bool IsOnCompass() => onCompass;
    public string GetCompassIcon() => compassIcon;
    public string GetMapIcon() => mapIcon;
    public Vector3 GetPosition() => position;
    public Color GetMapIconColor() => iconColor;
}
