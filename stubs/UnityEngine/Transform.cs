// Stand-in for UnityEngine.Transform: SKELETON, signatures only; filled in by the engine stand-in work.
using System;
using System.Collections;

namespace UnityEngine
{
    public partial class Transform : Component, IEnumerable
    {
        public Vector3 position { get; set; }
        public Vector3 localPosition { get; set; }
        public Quaternion rotation { get; set; }
        public Quaternion localRotation { get; set; }
        public Vector3 eulerAngles { get; set; }
        public Vector3 localEulerAngles { get; set; }
        public Vector3 localScale { get; set; }
        public Vector3 lossyScale => throw new NotImplementedException();
        public Vector3 forward { get; set; }
        public Vector3 right { get; set; }
        public Vector3 up { get; set; }
        public Transform parent { get; set; }
        public Transform root => throw new NotImplementedException();
        public int childCount => throw new NotImplementedException();
        public Matrix4x4 localToWorldMatrix => throw new NotImplementedException();
        public Matrix4x4 worldToLocalMatrix => throw new NotImplementedException();

        public void SetParent(Transform parent) => throw new NotImplementedException();
        public void SetParent(Transform parent, bool worldPositionStays) => throw new NotImplementedException();
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) => throw new NotImplementedException();
        public Transform GetChild(int index) => throw new NotImplementedException();
        public Transform Find(string n) => throw new NotImplementedException();
        public int GetSiblingIndex() => throw new NotImplementedException();
        public void SetSiblingIndex(int index) => throw new NotImplementedException();
        public void SetAsFirstSibling() => throw new NotImplementedException();
        public void SetAsLastSibling() => throw new NotImplementedException();
        public bool IsChildOf(Transform parent) => throw new NotImplementedException();
        public void DetachChildren() => throw new NotImplementedException();
        public Vector3 TransformPoint(Vector3 position) => throw new NotImplementedException();
        public Vector3 InverseTransformPoint(Vector3 position) => throw new NotImplementedException();
        public Vector3 TransformDirection(Vector3 direction) => throw new NotImplementedException();
        public Vector3 InverseTransformDirection(Vector3 direction) => throw new NotImplementedException();
        public Vector3 TransformVector(Vector3 vector) => throw new NotImplementedException();
        public Vector3 InverseTransformVector(Vector3 vector) => throw new NotImplementedException();
        public void Translate(Vector3 translation) => throw new NotImplementedException();
        public void Translate(Vector3 translation, Space relativeTo) => throw new NotImplementedException();
        public void Rotate(Vector3 eulers) => throw new NotImplementedException();
        public void Rotate(Vector3 eulers, Space relativeTo) => throw new NotImplementedException();
        public void Rotate(Vector3 axis, float angle) => throw new NotImplementedException();
        public void Rotate(float xAngle, float yAngle, float zAngle) => throw new NotImplementedException();
        public void RotateAround(Vector3 point, Vector3 axis, float angle) => throw new NotImplementedException();
        public void LookAt(Transform target) => throw new NotImplementedException();
        public void LookAt(Vector3 worldPosition) => throw new NotImplementedException();
        public void LookAt(Vector3 worldPosition, Vector3 worldUp) => throw new NotImplementedException();
        public IEnumerator GetEnumerator() => throw new NotImplementedException();
    }

    public enum Space { World = 0, Self = 1 }
}
