// Stand-in of UnityEngine.Assertions (UnityEngine), written from the mod's callers in src/ (the namespace is imported).
namespace UnityEngine.Assertions
{
    public class AssertionException : UnityException
    {
        public AssertionException(string message, string userMessage) : base(message + (userMessage != null ? " " + userMessage : string.Empty))
        {
        }
    }

    /// <summary>
    /// These methods always run here, unlike Unity's Assert methods, which are compiled out unless
    /// UNITY_ASSERTIONS is defined.
    /// </summary>
    public static class Assert
    {
        public static bool raiseExceptions { get; set; } = true;

        public static void IsTrue(bool condition) => IsTrue(condition, null);

        public static void IsTrue(bool condition, string message)
        {
            if (!condition)
            {
                Fail("Value was False", message);
            }
        }

        public static void IsFalse(bool condition) => IsTrue(!condition, null);

        public static void IsFalse(bool condition, string message) => IsTrue(!condition, message);

        private static void Fail(string what, string message)
        {
            if (raiseExceptions)
            {
                throw new AssertionException("Assertion failure. " + what, message);
            }
            Debug.LogAssertion("Assertion failure. " + what + (message != null ? " " + message : string.Empty));
        }
    }
}
