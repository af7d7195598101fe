// Stand-in for Unity's UnityEvent (not the real engine): persistent listeners (target + method name, with a call
// state) and runtime listeners; Invoke calls both.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public enum UnityEventCallState { Off, EditorAndRuntime, RuntimeOnly }

    public abstract class UnityEventBase
    {
        sealed class Persistent { public Object Target; public string Method; public UnityEventCallState State = UnityEventCallState.RuntimeOnly; }
        readonly List<Persistent> _persistent = new List<Persistent>();

        public int GetPersistentEventCount() => _persistent.Count;
        public Object GetPersistentTarget(int index) => _persistent[index].Target;
        public string GetPersistentMethodName(int index) => _persistent[index].Method;
        public void SetPersistentListenerState(int index, UnityEventCallState state) => _persistent[index].State = state;
        /// <summary>Stand-in only: what the editor does when a listener is wired in the inspector.</summary>
        public void AddPersistentListener(Object target, string methodName) => _persistent.Add(new Persistent { Target = target, Method = methodName });

        protected void InvokePersistent(object[] args)
        {
            foreach (var p in _persistent.ToArray())
            {
                if (p.State == UnityEventCallState.Off || p.Target == null) continue;
                // The method is matched by the runtime types of the arguments, with a null taken
                // as object, and then a parameterless method is tried. In Unity the inspector
                // fixes the method and its argument mode ahead of time.
                var method = p.Target.GetType().GetMethod(p.Method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Array.ConvertAll(args, a => a?.GetType() ?? typeof(object)), null)
                    ?? p.Target.GetType().GetMethod(p.Method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                method?.Invoke(p.Target, method.GetParameters().Length == 0 ? null : args);
            }
        }
    }

    public class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> _calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => _calls.Add(call);
        public void RemoveListener(UnityAction call) => _calls.Remove(call);
        public void RemoveAllListeners() => _calls.Clear();
        public void Invoke()
        {
            InvokePersistent(new object[0]);
            foreach (var call in _calls.ToArray()) call();
        }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        readonly List<UnityAction<T0>> _calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => _calls.Add(call);
        public void RemoveListener(UnityAction<T0> call) => _calls.Remove(call);
        public void RemoveAllListeners() => _calls.Clear();
        public void Invoke(T0 arg0)
        {
            InvokePersistent(new object[] { arg0 });
            foreach (var call in _calls.ToArray()) call(arg0);
        }
    }
}
