/*
 * Renders the Stations and StationDetail pages with bUnit over the service provider that
 * MauiProgram builds, with the test holding the AppManager resolved from that same provider. One
 * test connects to the simulated converter, checks the module cards, and checks that clicking one
 * selects it and navigates to its detail; the other toggles the theme and checks that the choice
 * is saved.
 */
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using SeldeNex.Enums;
using SeldeNex.Models;
using SeldeNex.Pages;

namespace SeldeNex.Tests;

public class StationsTests
{
    private static (BunitContext Context, AppManager AppManager) CreateApp()
    {
        var context = new BunitContext();
        var services = MauiProgram.CreateMauiApp().Services;
        // Services missing from bUnit's own container are taken from the app's provider; Loose
        // mode answers unplanned JavaScript calls with default results instead of failing.
        context.Services.AddFallbackServiceProvider(services);
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        return (context, services.GetRequiredService<AppManager>());
    }

    [Fact]
    public async Task Stations_ListsModulesOfAReading_AndACardOpensItsDetail()
    {
        var (context, appManager) = CreateApp();
        using var _ = context;
        await TestDevice.ConnectAsync(appManager.MeteoManager);

        var page = context.Render<Stations>();
        page.WaitForAssertion(() => Assert.Equal(2, page.FindAll("button").Count(b => b.TextContent.Contains("Метеомодуль"))));
        var card = page.FindAll("button").Single(b => b.TextContent.Contains("Метеомодуль 3")).TextContent;
        Assert.Contains("6.0 м/с", card);
        Assert.Contains("350°", card);
        Assert.Contains("-12.0 °C", card);
        Assert.Contains("64%", card);
        Assert.Contains("Работает", card);
        Assert.Contains("Спит", page.FindAll("button").Single(b => b.TextContent.Contains("Метеомодуль 9")).TextContent);

        // Found and clicked on the renderer's dispatcher, so no data render can replace the card in between.
        await page.InvokeAsync(() => page.FindAll("button").Single(b => b.TextContent.Contains("Метеомодуль 3")).Click());

        Assert.Equal(3, appManager.SelectedMeteo!.Id);
        Assert.EndsWith("/station_detail", context.Services.GetRequiredService<Microsoft.AspNetCore.Components.NavigationManager>().Uri);
        // bUnit's navigation only changes the address, so the detail page is rendered on its own
        // here.
        var detail = context.Render<StationDetail>();
        Assert.Contains("Метеомодуль 3", detail.Find("h3").TextContent);
        Assert.Contains("-12.0", detail.Markup);

        await appManager.MeteoManager.DisconnectAsync();
        appManager.Dispose();
    }

    [Fact]
    public void ThemeButton_SwitchesThemeDialImageAndSavedThemeName()
    {
        var (context, appManager) = CreateApp();
        using var _ = context;
        appManager.MeteoManager.MeteoAppSettings.CompassType = 1;
        var page = context.Render<Stations>();

        page.Find("button[title=Тема]").Click();

        Assert.Equal(ThemeEnum.dark, appManager.Theme);
        Assert.Equal("./img/hours_dark.png", appManager.GetClockSrc());
        Assert.Contains(context.JSInterop.Invocations, i => i.Identifier == "eval" && i.Arguments[0]!.ToString()!.Contains("'dark', true"));
        // A fresh AppManager reads the theme from stored settings, which shows the switch was
        // saved and not only held in memory.
        var restarted = new AppManager(new ServiceCollection());
        Assert.Equal("dark", restarted.MeteoManager.MeteoAppSettings.ThemeName);
        Assert.Equal(ThemeEnum.dark, restarted.Theme);
        restarted.Dispose();

        page.Find("button[title=Тема]").Click();

        Assert.Equal(ThemeEnum.light, appManager.Theme);
        Assert.Equal("./img/hours.png", appManager.GetClockSrc());
        Assert.Equal("light", new MeteoManager(new RecordingBluetoothManager()).MeteoAppSettings.ThemeName);
        // Settings are reset to defaults so later tests do not inherit compass type 1 or this
        // test's theme.
        appManager.MeteoManager.SaveSettings(new MeteoAppSettings());
        appManager.Dispose();
    }
}
