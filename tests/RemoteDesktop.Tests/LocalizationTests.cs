using System.Text.RegularExpressions;
using RemoteDesktop.Shared.Localization;

namespace RemoteDesktop.Tests;

public class LocalizationTests
{
    [Fact]
    public void EveryLanguage_HasTheGermanKeysWithTheirSlots()
    {
        static string Slots(string text) => string.Join(",", Regex.Matches(text, @"\{\d+\}").Select(m => m.Value).Order());
        var german = Loc.TableFor("DE");
        Assert.NotEmpty(german);
        foreach (var code in Loc.Languages)
        {
            var table = Loc.TableFor(code);
            Assert.True(german.Keys.Order().SequenceEqual(table.Keys.Order()), $"{code}: keys differ");
            foreach (var (key, text) in german)
                Assert.True(Slots(text) == Slots(table[key]), $"{code} {key}: slots {Slots(table[key])} instead of {Slots(text)}");
        }
    }
}
