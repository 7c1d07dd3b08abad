// Stand-in for the game's networking (the game can't be had here), for a world with one peer and no
// server: this peer owns every placed object's ZDO, and an RPC reaches this peer at once or nobody.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>The network session: this peer's id and the network clock.</summary>
public class ZNet : MonoBehaviour
{
    private static readonly long uid = new System.Random().NextInt64(1, long.MaxValue);
    private static readonly DateTime start = new DateTime(2024, 1, 1, 12, 0, 0, DateTimeKind.Utc);
    public static ZNet instance { get; private set; }
    private void Awake() { instance = this; }
    public static long GetUID() => uid;
    public bool IsDedicated() => false;
    /// <summary>Network time: advances with the frame clock.</summary>
    public DateTime GetTime() => start.AddTicks((long)(Time.timeAsDouble * TimeSpan.TicksPerSecond));
}

/// <summary>The game's prefabs by name, and the placed networked objects by ZDO id.</summary>
public class ZNetScene : MonoBehaviour
{
    private readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
    public static ZNetScene instance { get; private set; }
    private void Awake() { instance = this; }
    internal void AddPrefab(GameObject prefab) => prefabs[prefab.name] = prefab;
    public GameObject GetPrefab(string name) => prefabs.TryGetValue(name, out GameObject p) && p ? p : null;
    public GameObject FindInstance(ZDOID id)
    {
        foreach (GameObject go in Engine.objects.ToArray())
        {
            ZNetView view = go && !go.IsPrefab ? go.GetComponent<ZNetView>() : null;
            if (view && view.IsValid() && view.GetZDO().m_uid == id) return go;
        }
        return null;
    }
}

/// <summary>The network identity of an object: its ZDO (placed objects only) and its RPC handlers.</summary>
public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0;
    private static uint lastId;
    private readonly Dictionary<string, Action<long, object[]>> rpcs = new Dictionary<string, Action<long, object[]>>();
    private ZDO zdo;

    private void Awake() { if (!gameObject.IsPrefab) zdo = new ZDO(new ZDOID(ZNet.GetUID(), ++lastId), ZNet.GetUID()); }
    public bool IsValid() => zdo != null && this;
    public bool IsOwner() => IsValid() && zdo.GetOwner() == ZNet.GetUID();
    public ZDO GetZDO() => zdo;

    public void Register<A>(string name, Action<long, A> f) => rpcs[name] = (s, a) => f(s, (A)a[0]);
    public void Register<A, B>(string name, Action<long, A, B> f) => rpcs[name] = (s, a) => f(s, (A)a[0], (B)a[1]);
    public void Register<A, B, C>(string name, Action<long, A, B, C> f) => rpcs[name] = (s, a) => f(s, (A)a[0], (B)a[1], (C)a[2]);

    /// <summary>Sends to the ZDO's owner.</summary>
    public void InvokeRPC(string method, params object[] args) { if (IsValid()) InvokeRPC(zdo.GetOwner(), method, args); }
    /// <summary>Sends to one peer, or to every peer with Everybody; here only this peer exists.</summary>
    public void InvokeRPC(long target, string method, params object[] args)
    {
        if (!IsValid() || (target != Everybody && target != ZNet.GetUID())) return;
        if (rpcs.TryGetValue(method, out Action<long, object[]> handler)) handler(ZNet.GetUID(), args);
    }
}

/// <summary>An object's shared network data: owner and named values.</summary>
public class ZDO
{
    public readonly ZDOID m_uid;
    private readonly long owner;
    private readonly Dictionary<string, long> longs = new Dictionary<string, long>();
    internal ZDO(ZDOID id, long owner) { m_uid = id; this.owner = owner; }
    public long GetOwner() => owner;
    public long GetLong(string name, long defaultValue = 0) => longs.TryGetValue(name, out long v) ? v : defaultValue;
    public void Set(string name, long value) => longs[name] = value;
}

public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object other) => other is ZDOID z && Equals(z);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}
