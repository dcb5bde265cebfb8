// Stand-in for Photon PUN (Photon.Pun): plain; every client is this one process, so an RPC is a local call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Photon.Pun;

public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }

[AttributeUsage(AttributeTargets.Method)]
public class PunRPC : Attribute { }

public static class PhotonNetwork
{
    // Whether this client is the host; a setting for the tests. A call sent to the master client runs as the host.
    public static bool IsMasterClient = true;
}

public class PhotonView : MonoBehaviour
{
    static int next;
    static readonly Dictionary<int, PhotonView> views = new();
    // Private and readonly: Instantiate never copies it, so a clone gets its own id.
    readonly int viewId = ++next;
    MonoBehaviour[] rpcTargets;
    public PhotonView() => views[viewId] = this;
    public int ViewID => viewId;
    public static PhotonView Find(int viewID) => views.TryGetValue(viewID, out var v) && v ? v : null;
    public void RefreshRpcMonoBehaviourCache() => rpcTargets = GetComponents<MonoBehaviour>().ToArray();
    public void RPC(string methodName, RpcTarget target, params object[] parameters)
    {
        parameters ??= Array.Empty<object>();
        if (rpcTargets == null) RefreshRpcMonoBehaviourCache();
        int calls = 0;
        foreach (var mb in rpcTargets.Where(m => m).ToArray())
            foreach (var mi in mb.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (mi.Name == methodName && mi.IsDefined(typeof(PunRPC), true) && mi.GetParameters().Length == parameters.Length)
                {
                    bool was = PhotonNetwork.IsMasterClient;
                    if (target == RpcTarget.MasterClient) PhotonNetwork.IsMasterClient = true;
                    try { mi.Invoke(mb, parameters); } finally { PhotonNetwork.IsMasterClient = was; }
                    calls++;
                }
        if (calls == 0)
            throw new MissingMethodException($"PhotonView {viewId} ('{name}'): no [PunRPC] method {methodName} taking {parameters.Length} argument(s) on its MonoBehaviours.");
    }
}
