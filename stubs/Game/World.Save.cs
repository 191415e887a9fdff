// Stand-in for the host game: saving and loading (global namespace).
// This file: the save manager, the save slots, saveable objects and prefabs, house item stores and the save's data.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

// Holds the scene's saveable objects (a table by scene index) and the saveable prefabs in play.
public class SaveLoadManager : MonoBehaviour
{
    public static SaveLoadManager instance;
    private SaveableObject[] currentObjects = new SaveableObject[250];
    private List<SaveablePrefab> currentPrefabs = new List<SaveablePrefab>();
    // The save being made or loaded.
    private SaveContainer currentSave;

    private void Awake()
    {
        instance = this;
        foreach (SaveableObject o in FindObjectsOfType<SaveableObject>()) o.Register();
    }

    public SaveableObject[] GetCurrentObjects() => currentObjects;
    public List<SaveablePrefab> GetCurrentPrefabs() => currentPrefabs;

    // Writes the mods' data into the save being made (the same dictionary, so later writes before
    // the file is written are kept).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveModData()
    {
        if (currentSave == null) currentSave = new SaveContainer();
        if (GameState.modData == null) GameState.modData = new Dictionary<string, string>();
        currentSave.modData = GameState.modData;
    }

    // The load step that reads what the save holds back into the game state (its mods' data).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadNeeds(SaveContainer save)
    {
        if (save == null) return;
        currentSave = save;
        GameState.modData = save.modData != null ? new Dictionary<string, string>(save.modData) : new Dictionary<string, string>();
    }
}

// The save files of the save slots.
public class SaveSlots
{
    public static int currentSlot;
    private static readonly string folder = Path.Combine(AppContext.BaseDirectory, "saves");

    public static string GetCurrentSavePath() => Path.Combine(folder, "slot" + currentSlot + ".save");
    public static string GetBackupPath(int slot, int backupIndex) => Path.Combine(folder, "slot" + slot + ".backup" + backupIndex + ".save");
}

// What a save file holds.
[Serializable]
public class SaveContainer
{
    public SaveObjectData[] savedObjects;
    public SavePrefabData[] savedPrefabs;
    public Dictionary<string, string> modData;
}

// A saved scene object (a boat or house at its scene index); customization is set once bought.
[Serializable]
public class SaveObjectData
{
    public int sceneIndex;
    public object customization;
    public bool extraSetting;
}

// A saved item: its prefab, the object it is kept in, and its place in that object's frame (x, y, z and
// its turn x, y, z, w as plain floats, which BinaryFormatter takes).
[Serializable]
public class SavePrefabData
{
    public int prefabIndex;
    public int itemParentObject;
    public int instanceId;
    public int currentCrateId;
    public bool sold;
    public float[] position;
    public float[] rotation;
}

// A scene object with a fixed save number; it takes its slot in the save table when it wakes.
public class SaveableObject : MonoBehaviour
{
    public int sceneIndex;
    public bool dontLoadPosition;

    private void Awake() { Register(); }

    internal void Register()
    {
        SaveLoadManager m = SaveLoadManager.instance;
        SaveableObject[] t = m != null ? m.GetCurrentObjects() : null;
        if (t != null && sceneIndex >= 0 && sceneIndex < t.Length && t[sceneIndex] == null) t[sceneIndex] = this;
    }

    private void OnDestroy()
    {
        SaveLoadManager m = SaveLoadManager.instance;
        SaveableObject[] t = m != null ? m.GetCurrentObjects() : null;
        if (t != null && sceneIndex >= 0 && sceneIndex < t.Length && t[sceneIndex] == this) t[sceneIndex] = null;
    }
}

// An item that can be saved: its prefab number, its id, the crate it is in and the object
// (house or boat save number; 0 none, -1 loose) it is kept in.
public class SaveablePrefab : MonoBehaviour
{
    private static int nextId = 1;
    public int prefabIndex;
    public int instanceId;
    public int currentCrateId;
    private int itemParentObject;

    public int GetParentObject() => itemParentObject;
    public void SetParentObject(int parent) { itemParentObject = parent; }

    public void RegisterToSave()
    {
        SaveLoadManager m = SaveLoadManager.instance;
        if (m == null) return;
        if (instanceId == 0) instanceId = nextId++;
        if (!m.GetCurrentPrefabs().Contains(this)) m.GetCurrentPrefabs().Add(this);
    }

    public SavePrefabData PrepareSaveData()
    {
        Transform frame = ParentFrame(itemParentObject);
        ShipItem item = GetComponent<ShipItem>();
        Vector3 p = frame != null ? frame.InverseTransformPoint(transform.position) : transform.position;
        Quaternion r = frame != null ? Quaternion.Inverse(frame.rotation) * transform.rotation : transform.rotation;
        return new SavePrefabData
        {
            prefabIndex = prefabIndex,
            itemParentObject = itemParentObject,
            instanceId = instanceId,
            currentCrateId = currentCrateId,
            sold = item != null && item.sold,
            position = new[] { p.x, p.y, p.z },
            rotation = new[] { r.x, r.y, r.z, r.w }
        };
    }

    // The transform a saved place is measured in: the object the item is kept in, else the shifting world.
    internal static Transform ParentFrame(int parent)
    {
        SaveLoadManager m = SaveLoadManager.instance;
        SaveableObject[] t = m != null ? m.GetCurrentObjects() : null;
        if (t != null && parent > 0 && parent < t.Length && t[parent] != null) return t[parent].transform;
        return Refs.shiftingWorld;
    }

    private void OnDestroy()
    {
        if (SaveLoadManager.instance != null) SaveLoadManager.instance.GetCurrentPrefabs().Remove(this);
    }
}

// A house's (or boat's) store of the items kept in it while they are not spawned.
public class BoatLocalItems : MonoBehaviour
{
    public bool debugDisableAutoCache;
    public int houseParentIsland;
    private List<SavePrefabData> cachedItems = new List<SavePrefabData>();
    private bool itemsLoaded = true;

    public List<SavePrefabData> GetCachedItems() => cachedItems;
    public bool HasLocalItems() => cachedItems.Count > 0;
    public void AddCachedItemFromSaveData(SavePrefabData data) { if (data != null) cachedItems.Add(data); }
    public void SetItemsLoaded(bool loaded) { itemsLoaded = loaded; }

    // Brings back every stored item from the game's item list, at its stored place.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SpawnCachedItems()
    {
        GameObject[] dir = PrefabsDirectory.instance != null ? PrefabsDirectory.instance.directory : null;
        foreach (SavePrefabData d in cachedItems)
        {
            if (dir == null || d.prefabIndex < 0 || d.prefabIndex >= dir.Length || dir[d.prefabIndex] == null) continue;
            Transform frame = SaveablePrefab.ParentFrame(d.itemParentObject);
            Vector3 at = new Vector3(d.position[0], d.position[1], d.position[2]);
            Quaternion turn = new Quaternion(d.rotation[0], d.rotation[1], d.rotation[2], d.rotation[3]);
            Vector3 pos = frame != null ? frame.TransformPoint(at) : at;
            Quaternion rot = frame != null ? frame.rotation * turn : turn;
            GameObject go = Instantiate(dir[d.prefabIndex], pos, rot);
            go.transform.SetParent(frame != null ? frame : transform, true);
            ShipItem item = go.GetComponent<ShipItem>();
            if (item != null) item.sold = d.sold;
            SaveablePrefab sp = go.GetComponent<SaveablePrefab>();
            if (sp == null) continue;
            sp.prefabIndex = d.prefabIndex;
            sp.instanceId = d.instanceId;
            sp.currentCrateId = d.currentCrateId;
            sp.SetParentObject(d.itemParentObject);
            sp.RegisterToSave();
        }
        cachedItems.Clear();
        itemsLoaded = true;
    }
}
