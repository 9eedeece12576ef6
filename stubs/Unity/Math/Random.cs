// Stand-in for Unity's Random (math helpers; Xorshift128 like Unity's engine RNG).
using System;

namespace UnityEngine
{
    public static class Random
    {
        [Serializable]
        public struct State
        {
            internal uint s0;
            internal uint s1;
            internal uint s2;
            internal uint s3;
        }

        private static State s_State = Seeded((int)((uint)Environment.TickCount ^ (uint)System.Diagnostics.Stopwatch.GetTimestamp()));
        private static readonly object s_Lock = new object();

        private static State Seeded(int seed)
        {
            State st;
            st.s0 = (uint)seed;
            st.s1 = st.s0 * 1812433253u + 1u;
            st.s2 = st.s1 * 1812433253u + 1u;
            st.s3 = st.s2 * 1812433253u + 1u;
            return st;
        }

        public static void InitState(int seed) { lock (s_Lock) s_State = Seeded(seed); }

        private static uint NextUInt()
        {
            // This stub takes calls from any thread and serializes them under the lock, while
            // Unity throws when Random is used off the main thread.
            lock (s_Lock)
            {
                uint t = s_State.s0 ^ (s_State.s0 << 11);
                s_State.s0 = s_State.s1;
                s_State.s1 = s_State.s2;
                s_State.s2 = s_State.s3;
                s_State.s3 = s_State.s3 ^ (s_State.s3 >> 19) ^ t ^ (t >> 8);
                return s_State.s3;
            }
        }

        // Inclusive [0, 1], as in Unity.
        private static float NextFloat() => (NextUInt() & 0x007FFFFFu) * (1f / 8388607f);

        public static float value => NextFloat();

        // Both ends inclusive.

        // Max is exclusive; if min > max the result lies in (max, min]; if equal, min is returned.
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive < maxExclusive)
            {
                uint range = (uint)(maxExclusive - minInclusive);
                return (int)(NextUInt() % range) + minInclusive;
            }
            if (minInclusive > maxExclusive)
            {
                uint range = (uint)(minInclusive - maxExclusive);
                return minInclusive - (int)(NextUInt() % range);
            }
            return minInclusive;
        }
    }
}
