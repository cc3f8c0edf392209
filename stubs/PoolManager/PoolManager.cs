// Stand-in for the PoolManager library: a SpawnPool registers under its GameObject's name, reuses
// despawned copies of a prefab and makes new ones while under its per-prefab limit.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class PoolManager
{
    public static readonly Dictionary<string, SpawnPool> Pools = new Dictionary<string, SpawnPool>();
}

public class SpawnPool : MonoBehaviour
{
    /// <summary>How many copies of one prefab the pool may hold.</summary>
    public int limitAmount = 10;
    readonly Dictionary<Transform, List<Transform>> copies = new Dictionary<Transform, List<Transform>>();

    void Awake() { PoolManager.Pools[name] = this; }

    void OnDestroy() { if (PoolManager.Pools.ContainsKey(name) && PoolManager.Pools[name] == this) PoolManager.Pools.Remove(name); }

    List<Transform> CopiesOf(Transform prefab)
    {
        if (!copies.ContainsKey(prefab)) copies[prefab] = new List<Transform>();
        copies[prefab].RemoveAll(t => !t);
        return copies[prefab];
    }

    public bool canSpawn(Transform prefab)
    {
        var list = CopiesOf(prefab);
        return list.Count < limitAmount || list.Any(t => !t.gameObject.activeSelf);
    }

    /// <summary>A despawned copy comes back active at the given place; null once the limit is reached.</summary>
    public Transform Spawn(Transform prefab, Vector3 position, Quaternion rotation)
    {
        var list = CopiesOf(prefab);
        var t = list.FirstOrDefault(c => !c.gameObject.activeSelf);
        if (t == null)
        {
            if (list.Count >= limitAmount) return null;
            t = ((GameObject)Instantiate(prefab.gameObject)).transform;
            list.Add(t);
        }
        t.parent = null;
        t.position = position;
        t.rotation = rotation;
        t.gameObject.SetActive(true);
        return t;
    }

    public void Despawn(Transform instance)
    {
        instance.gameObject.SetActive(false);
    }
}
