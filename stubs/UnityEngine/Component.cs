// Stand-in for UnityEngine.Component, Behaviour and MonoBehaviour: SKELETON, signatures only; filled in by the engine stand-in work.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Component : Object
    {
        public GameObject gameObject => throw new NotImplementedException();
        public Transform transform => throw new NotImplementedException();
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public bool CompareTag(string tag) => gameObject.CompareTag(tag);

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => gameObject.GetComponents(results);
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => gameObject.GetComponentsInChildren(results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => gameObject.GetComponentsInChildren(includeInactive, results);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T[] GetComponentsInParent<T>() => gameObject.GetComponentsInParent<T>();
        public T[] GetComponentsInParent<T>(bool includeInactive) => gameObject.GetComponentsInParent<T>(includeInactive);
        public void SendMessage(string methodName) => gameObject.SendMessage(methodName);
    }

    public partial class Behaviour : Component
    {
        public bool enabled { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public bool isActiveAndEnabled => throw new NotImplementedException();
    }

    public partial class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => throw new NotImplementedException();
        public Coroutine StartCoroutine(string methodName) => throw new NotImplementedException();
        public void StopCoroutine(Coroutine routine) => throw new NotImplementedException();
        public void StopCoroutine(IEnumerator routine) => throw new NotImplementedException();
        public void StopCoroutine(string methodName) => throw new NotImplementedException();
        public void StopAllCoroutines() => throw new NotImplementedException();
        public void Invoke(string methodName, float time) => throw new NotImplementedException();
        public void InvokeRepeating(string methodName, float time, float repeatRate) => throw new NotImplementedException();
        public void CancelInvoke() => throw new NotImplementedException();
        public void CancelInvoke(string methodName) => throw new NotImplementedException();
        public bool IsInvoking(string methodName) => throw new NotImplementedException();
        public static void print(object message) => Debug.Log(message);
    }

    public sealed partial class Coroutine : YieldInstruction { }
    public partial class YieldInstruction { }

    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => throw new NotImplementedException();
        public static ScriptableObject CreateInstance(Type type) => throw new NotImplementedException();
    }

    public static partial class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
    }
}
