using EntityStates;

namespace ShikamaruMod
{
    /// <summary>Skips the normal jump while the wall-run component owns it.</summary>
    public sealed class ShikamaruMain : GenericCharacterMain
    {
        public override void ProcessJump()
        {
            var wr = GetComponent<WallRun>();
            // Clearing the input stops the jump from being handled twice.
            if (wr && wr.OwnsJump()) { jumpInputReceived = false; return; }
            base.ProcessJump();
        }
    }
}
