using System;

namespace Google.Hpe.Utils
{
    /// <summary>
    /// Checks that throw when a condition the caller relies on does not hold.
    /// </summary>
    public static class Require
    {
        public static void True(bool condition, string message)
        {
            if (!condition)
            {
                throw new InvalidOperationException(message);
            }
        }

        public static T NotNull<T>(T value)
        {
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }
            return value;
        }
    }
}
