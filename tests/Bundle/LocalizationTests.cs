using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using MelnoNia.Bundle.BA;
using Xunit;

namespace MelnoNia.Tests.Bundle;

// Compiles 003's L.cs into the test assembly (<Compile Include>); L is static, so the tests of
// this class run one after another and restore the language they found.
public class LocalizationTests
{
    [Fact]
    public void Switching_language_raises_CultureChanged_once_and_Get_follows()
    {
        var before = L.Current;
        int raised = 0;
        Action handler = () => raised++;
        try
        {
            L.Current = CultureKind.En;
            L.CultureChanged += handler;

            L.Current = CultureKind.De;
            L.Current = CultureKind.De;
            Assert.Equal(1, raised);
            Assert.Equal("Abbrechen", L.Get("Btn_Cancel"));

            L.Current = CultureKind.En;
            Assert.Equal(2, raised);
            Assert.Equal("Cancel", L.Get("Btn_Cancel"));
        }
        finally
        {
            L.CultureChanged -= handler;
            L.Current = before;
        }
    }

    [Fact]
    public void Unknown_key_is_shown_as_the_key_itself()
    {
        Assert.Equal("Btn_DoesNotExist", L.Get("Btn_DoesNotExist"));
    }

    [Fact]
    public void Every_text_has_both_languages_with_the_same_placeholders()
    {
        // Callers pass each text through string.Format with the English argument count, so a
        // translation with another placeholder throws or drops a value at run time.
        var en = Table("En");
        var de = Table("De");
        Assert.Equal(en.Keys.OrderBy(k => k), de.Keys.OrderBy(k => k));
        foreach (var pair in en)
            Assert.True(Placeholders(pair.Value) == Placeholders(de[pair.Key]), pair.Key);
    }

    private static Dictionary<string, string> Table(string name) =>
        (Dictionary<string, string>)typeof(L).GetField(name, BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;

    private static string Placeholders(string text) =>
        string.Join(",", Regex.Matches(text, @"\{\d+\}").Select(m => m.Value).Distinct().OrderBy(v => v));
}
