// Stand-in for R2API's SoundAPI: sound banks added by mods go to the Wwise stand-in.
namespace R2API
{
    public static class SoundAPI
    {
        public static class SoundBanks
        {
            /// <summary>Loads the bank from memory; returns the bank id (0 when Wwise refused it).</summary>
            public static uint Add(byte[] bank)
            {
                return AkSoundEngine.LoadBankFromMemory(bank);
            }
        }
    }
}
