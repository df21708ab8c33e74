using ShikamaruMod;
using Xunit;

public class VoiceTests
{
    [Fact]
    public void ThrowVoiceNeverRepeatsThePreviousPick()
    {
        UnityEngine.Random.InitState(7);
        string last = KThrow.Next();
        for (int i = 0; i < 200; i++)
        {
            string next = KThrow.Next();
            Assert.NotEqual(last, next);
            int n = int.Parse(next.Substring("KThrow".Length));
            Assert.InRange(n, 1, 6);
            last = next;
        }
    }
}
