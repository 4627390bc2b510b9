using System;
using System.Threading;

namespace EvvoNia.AAT.Tests
{
    internal static class Poll
    {
        /// <summary>Waits for a condition with a generous deadline; fails the test when it never holds.</summary>
        public static void Until(Func<bool> condition, string what)
        {
            var deadline = DateTime.UtcNow.AddSeconds(20);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "Timed out waiting for: " + what);
                Thread.Sleep(20);
            }
        }
    }
}
