/*
 * Returns a random cue name from KThrow1 to KThrow6, never repeating the previous pick.
 */
using UnityEngine;

namespace ShikamaruMod
{
    public static class KThrow
    {
        private static int last;
        public static string Next() { int n = Random.Range(1, last == 0 ? 7 : 6); if (last != 0 && n >= last) { n++; } last = n; return "KThrow" + n; }
    }
}
