// Stand-in for PUN's PhotonView and its RPC types (not the real library): views are registered by
// ViewID; an RPC whose targets include the local player calls the [PunRPC] methods of that name on
// the view's GameObject at once. Nothing is sent over a network.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute
    {
    }

    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }

    public interface IPunObservable
    {
    }

    public struct PhotonMessageInfo
    {
        public readonly Player Sender;
        public readonly PhotonView photonView;

        public PhotonMessageInfo(Player sender, PhotonView view)
        {
            Sender = sender;
            photonView = view;
        }
    }

    public class PhotonView : MonoBehaviour
    {
        private const string MissingRpc = "RPC method '{0}({2})' not found on object with PhotonView {1}. Implement as non-static. Apply [PunRPC]. Components on children are not found. Return type must be void or IEnumerator (if you enable RunRpcCoroutines). RPCs are a one-way message.";
        private const string MismatchedRpc = "RPC method '{0}' found on object with PhotonView {1} but has wrong parameters. Implement as '{0}({2})'. PhotonMessageInfo is optional as final parameter.Return type must be void or IEnumerator (if you enable RunRpcCoroutines).";
        private static readonly Dictionary<int, PhotonView> Views = new Dictionary<int, PhotonView>();
        private int _viewId;

        public List<Component> ObservedComponents = new List<Component>();

        // Stand-in only: every RPC asked of this view, in order, whether or not it ran locally.
        public readonly List<(string Method, RpcTarget Target, object[] Parameters)> RpcCalls = new List<(string, RpcTarget, object[])>();

        // 0 is a room object, owned by the master client.
        public int OwnerActorNr { get; set; }

        public bool IsMine => !PhotonNetwork.InRoom
            || (OwnerActorNr == 0 ? PhotonNetwork.IsMasterClient : OwnerActorNr == PhotonNetwork.LocalPlayer.ActorNumber);

        // Setting an ID registers the view under it at once; a live view already holding the ID
        // is reported and replaced.
        public int ViewID
        {
            get => _viewId;
            set
            {
                Unregister();
                _viewId = value;
                if (value == 0) return;
                if (Views.TryGetValue(value, out var held) && held != null && !ReferenceEquals(held, this))
                    Debug.LogError("PhotonView ID duplicate found: " + value + ". New: " + gameObject.name + " old: " + held.gameObject.name + ".");
                Views[value] = this;
            }
        }

        public static PhotonView Find(int viewID) => Views.TryGetValue(viewID, out var view) && view != null ? view : null;

        // Every observed entry must be serializable; any other is reported.
        private void Awake()
        {
            if (ObservedComponents == null) return;
            foreach (var component in ObservedComponents)
                if (component != null && !(component is IPunObservable))
                    Debug.LogError("PhotonView on " + gameObject.name + " observes " + component.GetType().Name + ", which does not implement IPunObservable.");
        }

        private void OnDestroy() => Unregister();

        private void Unregister()
        {
            if (Views.TryGetValue(_viewId, out var held) && ReferenceEquals(held, this)) Views.Remove(_viewId);
        }

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            RpcCalls.Add((methodName, target, parameters));
            if (ViewID == 0)
            {
                Debug.LogError("Illegal view ID:0 method: " + methodName + " GO:" + gameObject.name);
                return;
            }
            bool local = target != RpcTarget.Others && target != RpcTarget.OthersBuffered
                && (target != RpcTarget.MasterClient || PhotonNetwork.IsMasterClient);
            if (PhotonNetwork.InRoom && local) Execute(methodName, parameters ?? Array.Empty<object>());
        }

        // Calls each matching [PunRPC] method on the view's GameObject, adding a PhotonMessageInfo
        // where the method takes one last; logs Photon's errors when none matches.
        private void Execute(string methodName, object[] parameters)
        {
            bool named = false, called = false;
            var info = new PhotonMessageInfo(PhotonNetwork.LocalPlayer, this);
            foreach (var behaviour in GetComponents<MonoBehaviour>())
            {
                foreach (var method in behaviour.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (method.Name != methodName || !method.IsDefined(typeof(PunRPC), true)) continue;
                    named = true;
                    var arguments = Fit(method.GetParameters(), parameters, info);
                    if (arguments == null) continue;
                    called = true;
                    object result = null;
                    try { result = method.Invoke(behaviour, arguments); }
                    catch (TargetInvocationException error) { ExceptionDispatchInfo.Capture(error.InnerException).Throw(); }
                    if (result is IEnumerator routine) behaviour.StartCoroutine(routine);
                }
            }
            if (called) return;
            string signature = string.Join(", ", parameters.Select(p => p?.GetType().Name ?? "null"));
            Debug.LogErrorFormat(named ? MismatchedRpc : MissingRpc, methodName, ViewID, signature);
        }

        private static object[] Fit(ParameterInfo[] wanted, object[] given, PhotonMessageInfo info)
        {
            bool withInfo = wanted.Length == given.Length + 1 && wanted[given.Length].ParameterType == typeof(PhotonMessageInfo);
            if (wanted.Length != given.Length && !withInfo) return null;
            for (int i = 0; i < given.Length; i++)
                if (given[i] == null ? wanted[i].ParameterType.IsValueType : !wanted[i].ParameterType.IsInstanceOfType(given[i])) return null;
            return withInfo ? given.Append(info).ToArray() : given;
        }
    }

    // The game's transform sync: it caches the Rigidbody found on Awake and reads it on each
    // write check, so a missing cache throws there.
    public class PhotonTransformView : MonoBehaviour, IPunObservable
    {
        private Rigidbody rb;
        private Vector3 _sent;

        private void Awake() => rb = GetComponent<Rigidbody>();

        // Whether the body moved since the last write.
        private bool NetworkWriteUpdateRequired()
        {
            bool moved = rb.position != _sent;
            _sent = rb.position;
            return moved;
        }
    }
}
