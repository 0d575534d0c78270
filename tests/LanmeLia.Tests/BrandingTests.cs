/*
 * Tests AppBranding: Load returns null for a missing file, matches the theme name regardless of
 * case, falls back to the first theme for an unknown name, and fills gaps from the flat top-level
 * fields. ResolvePath keeps rooted paths, joins relative ones to the base and drops blank input.
 */
using LanmeLia.Models;
using Xunit;

namespace LanmeLia.Tests;

public class BrandingTests
{
    [Fact]
    public void Load_PicksThemeIgnoringCase_FallsBackToFlatValues()
    {
        var file = Path.GetTempFileName();
        File.WriteAllText(file, """
        { "appTitle": "Tracker", "activeTheme": "light", "navHover": "#222", "primaryAccent": "#F00",
          "themes": { "Dark": { "navBackground": "#111" }, "Light": { "navBackground": "#EEE", "primaryAccent": "#0A0" } } }
        """);
        var branding = AppBranding.Load(file)!;
        File.Delete(file);
        Assert.Null(AppBranding.Load(file));

        Assert.Equal("Tracker", branding.AppTitle);
        var theme = branding.GetEffectiveTheme();
        // Light supplies NavBackground and primaryAccent, which becomes ContentHeaderText. Light
        // has no navHover, so the flat #222 is used.
        Assert.Equal(("#EEE", "#222", "#0A0"), (theme.NavBackground, theme.NavHover, theme.ContentHeaderText));

        branding.ActiveTheme = "Missing";                 // unknown name: first theme
        Assert.Equal("#111", branding.GetEffectiveTheme().NavBackground);

        branding.Themes = null;                           // no themes: flat values only
        theme = branding.GetEffectiveTheme();
        Assert.Equal((null, "#F00"), (theme.NavBackground, theme.ContentHeaderText));
    }

    [Fact]
    public void ResolvePath_KeepsRootedJoinsRelativeAndDropsBlank()
    {
        Assert.Equal("/opt/logo.svg", AppBranding.ResolvePath("/opt/logo.svg", "/app"));
        Assert.Equal(Path.Combine("/app", "img/logo.svg"), AppBranding.ResolvePath("img/logo.svg", "/app"));
        Assert.Null(AppBranding.ResolvePath(" ", "/app"));
    }
}
