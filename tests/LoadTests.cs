using System.Collections.Generic;
using BepInEx.Logging;
using Xunit;

namespace AdventSuit.Tests;

public class LoadTests
{
    [Fact]
    public void LoadRegistersFiveSuitsAfterTheCacheFallsBack()
    {
        var warnings = new List<string>();
        void Log(string level, string source, string text) { if (level == "Warning") warnings.Add(text); }
        ManualLogSource.Logged += Log;
        try
        {
            using var game = new Fixture();
            Assert.Equal(Plugin.Ids, Plugin.Models.Keys);
            Assert.Contains("Embedded model checksum differs; loading directly.", warnings);
            var body = game.Wear(0, "Koseki Bijou");
            Assert.IsType<Bijou>(body);
            Assert.StartsWith("Advent_KosekiBijou", Fixture.Model(body).name);
        }
        finally { ManualLogSource.Logged -= Log; }
    }
}
