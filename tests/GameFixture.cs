using System.Collections.Generic;
using System.IO;
using Example;
using Xunit;

/// <summary>One game for the whole run, started through example/'s host as the program starts it.</summary>
public sealed class GameFixture
{
    public readonly Game Game;
    public readonly List<string> Logs = new List<string>();

    public GameFixture()
    {
        BepInEx.Logging.Logger.Logged += (_, e) => { lock (Logs) Logs.Add(e.Data?.ToString()); };
        Game = new Game(TextWriter.Null);
        Game.Start();
    }
}

[CollectionDefinition("game")]
public sealed class GameCollection : ICollectionFixture<GameFixture> { }
