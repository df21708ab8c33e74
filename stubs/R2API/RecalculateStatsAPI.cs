// Stand-in for R2API's RecalculateStatsAPI: the GetStatCoefficients event that CharacterBody's
// RecalculateStats raises to collect additions and multipliers from mods.
using System;
using RoR2;

namespace R2API
{
    public static class RecalculateStatsAPI
    {
        public delegate void StatHookEventHandler(CharacterBody sender, StatHookEventArgs args);

        public static event StatHookEventHandler GetStatCoefficients;

        // Each field adds to the body's stat computation (see CharacterBody.RecalculateStats).
        public class StatHookEventArgs
        {
            public float baseRegenAdd;
            public float moveSpeedReductionMultAdd;
        }

        // Every handler runs; one that throws does not stop the others.
        internal static void Invoke(CharacterBody body, StatHookEventArgs args)
        {
            StatHookEventHandler h = GetStatCoefficients;
            if (h == null) return;
            foreach (StatHookEventHandler d in h.GetInvocationList())
            {
                try { d(body, args); }
                catch (Exception e) { Console.WriteLine("[Error:R2API] GetStatCoefficients: " + e.Message); }
            }
        }
    }
}
