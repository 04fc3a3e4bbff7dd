// Stand-in for the game's players: the local player (position, camera heading, death,
// controllability, chunk observer with the map database), buffs and the persistent player id.
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

public class EntityBuffs
{
    /// <summary>
    /// The outside temperature stays at a fixed 70 here unless a caller changes this entry, whereas
    /// the game keeps this variable updated from the weather around the player.
    /// </summary>
    public readonly Dictionary<string, float> CustomVars = new Dictionary<string, float> { { "_outsidetemp", 70f } };
    public readonly Dictionary<PassiveEffects, float> Effects = new Dictionary<PassiveEffects, float>();
    public float GetCustomVar(string _name) => CustomVars.TryGetValue(_name, out float v) ? v : 0f;
}

public class EntityAlive
{
    public int entityId;
    public string EntityName;
    public readonly EntityBuffs Buffs = new EntityBuffs();
    public float Health = 100f;
    protected Vector3 position;

    public Vector3 GetPosition() => position;
    public void SetPosition(Vector3 _pos) => position = _pos;
    public bool IsDead() => Health <= 0f;
}

public class EntityPlayerLocal : EntityAlive
{
    public Camera playerCamera;
    public ChunkManager.ChunkObserver ChunkObserver;
    public readonly ItemInventoryData HeldItem;
    public bool Controllable = true;

    public EntityPlayerLocal(int _entityId, string _name, ItemClass _held)
    {
        entityId = _entityId;
        EntityName = _name;
        var cam = new GameObject("PlayerCamera");
        Object.DontDestroyOnLoad(cam);
        playerCamera = cam.AddComponent<Camera>();
        HeldItem = new ItemInventoryData(this, _held);
    }

    public void SetControllable(bool _b) => Controllable = _b;

    // Walks on the ground plane when controllable; the heading turns the camera.
    public bool Move(float _dx, float _dz)
    {
        if (!Controllable || IsDead())
            return false;
        position = new Vector3(position.x + _dx, position.y, position.z + _dz);
        if (ChunkObserver != null)
            ChunkObserver.position = position;
        return true;
    }

    public bool Turn(float _degrees)
    {
        if (!Controllable || IsDead())
            return false;
        Vector3 e = playerCamera.transform.eulerAngles;
        playerCamera.transform.eulerAngles = new Vector3(e.x, ((e.y + _degrees) % 360f + 360f) % 360f, e.z);
        return true;
    }
}

public class PlatformUserIdentifier
{
    public readonly string CombinedString;
    public PlatformUserIdentifier(string _id) { CombinedString = _id; }
}

public class PersistentPlayerData
{
    public readonly PlatformUserIdentifier PrimaryId;
    public PersistentPlayerData(string _id) { PrimaryId = new PlatformUserIdentifier(_id); }
}
