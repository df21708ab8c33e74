// Stand-in for MonoMod's generated hook On.RoR2.CharacterMotor.PreMove: a static event whose hooks
// wrap RoR2.CharacterMotor.PreMove, newest outermost, each calling `orig` for the next.
namespace On.RoR2
{
    // MonoMod-style hook for CharacterMotor.PreMove: the newest hook runs outermost.
    public static class CharacterMotor
    {
        public delegate void orig_PreMove(global::RoR2.CharacterMotor self, float deltaTime);
        public delegate void hook_PreMove(orig_PreMove orig, global::RoR2.CharacterMotor self, float deltaTime);

        private static readonly System.Collections.Generic.List<hook_PreMove> preMove = new System.Collections.Generic.List<hook_PreMove>();

        public static event hook_PreMove PreMove
        {
            add { if (value != null) preMove.Add(value); }
            remove { preMove.Remove(value); }
        }

        internal static void RunPreMove(global::RoR2.CharacterMotor self, float deltaTime, orig_PreMove original)
        {
            hook_PreMove[] chain = preMove.ToArray();
            Call(chain, chain.Length - 1, original)(self, deltaTime);
        }

        private static orig_PreMove Call(hook_PreMove[] chain, int i, orig_PreMove original)
        {
            if (i < 0) return original;
            return (s, dt) => chain[i](Call(chain, i - 1, original), s, dt);
        }
    }
}
