/*
 * Polls the condition every 20 ms and returns true as soon as it holds, or false once more than
 * MSECS_TIMEOUT (5000 ms) has passed without it holding.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace CyleLin.Network.Tests
{
    internal static class TestWait
    {
        public const int MSECS_TIMEOUT = 5000;

        public static bool Until(Func<bool> condition)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!condition())
            {
                if (sw.ElapsedMilliseconds > MSECS_TIMEOUT)
                    return false;
                Thread.Sleep(20);
            }
            return true;
        }
    }
}
