/*
 * Empty debug hooks; ConditionalAttribute removes every call to them unless RLDEBUG is defined
 * where the call is compiled.
 */
using UnityEngine;

namespace RogueLive.Test
{
    public static class Test
    {
        [System.Diagnostics.Conditional("RLDEBUG")]
        public static void Init()
        {
        }

        [System.Diagnostics.Conditional("RLDEBUG")]
        public static void Update()
        {
        }

    }
}
