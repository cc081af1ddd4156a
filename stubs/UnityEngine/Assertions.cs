// Stand-in for UnityEngine.Assertions (the engine is not here): a failed assertion throws AssertionException.
using System;
using System.Collections.Generic;

namespace UnityEngine.Assertions
{
    public partial class AssertionException : Exception
    {
        public AssertionException(string message, string userMessage) : base(userMessage == null ? message : message + "\n" + userMessage) { }
    }

    public static partial class Assert
    {
        static void Check(bool ok, string failure, string userMessage)
        {
            if (!ok)
                throw new AssertionException(failure, userMessage);
        }

        public static void IsTrue(bool condition, string message = null) => Check(condition, "Value was False", message);
        public static void IsFalse(bool condition, string message = null) => Check(!condition, "Value was True", message);
        public static void IsNull(object value, string message = null) => Check(IsNullValue(value), "Value was not Null", message);
        public static void IsNotNull(object value, string message = null) => Check(!IsNullValue(value), "Value was Null", message);

        public static void AreEqual<T>(T expected, T actual, string message = null)
        {
            Check(EqualityComparer<T>.Default.Equals(expected, actual), "Values are not equal.\nExpected: " + expected + " == " + actual, message);
        }

        public static void AreNotEqual<T>(T expected, T actual, string message = null)
        {
            Check(!EqualityComparer<T>.Default.Equals(expected, actual), "Values are equal.\nExpected: " + expected + " != " + actual, message);
        }

        static bool IsNullValue(object value) => value is Object o ? o == null : value == null;
    }
}
