// Stand-in for Photon PUN, the networking library, for one client: the host sets whether it is in a
// room and is master; room objects are instantiated here and an RPC runs on this client, as
// RpcTarget.All does for the sender.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Photon.Pun
{
    public enum RpcTarget { All }

    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPCAttribute : Attribute { }

    public static class PhotonNetwork
    {
        public static bool InRoom { get; set; }
        public static bool IsMasterClient { get; set; }

        // The prefabs that can be spawned, by name.
        public static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();

        public static GameObject InstantiateItemRoom(string prefabName, Vector3 position, Quaternion rotation, bool option)
        {
            if (!Prefabs.TryGetValue(prefabName, out GameObject prefab))
                throw new ArgumentException("No prefab is registered as " + prefabName);
            return UnityEngine.Object.Instantiate(prefab, position, rotation);
        }
    }

    public class PhotonView : MonoBehaviour
    {
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            Console.WriteLine($"[Photon] RPC {methodName} to {target} on {name}");
            foreach (MonoBehaviour behaviour in gameObject.components.OfType<MonoBehaviour>().ToList())
            {
                MethodInfo method = behaviour.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (method != null && method.IsDefined(typeof(PunRPCAttribute)))
                    method.Invoke(behaviour, parameters);
            }
        }
    }
}
