using System.IO;
using System.Linq;
using PrileNix;
using Xunit;

[Collection("app")]
public class TrayTests
{
    readonly App app;
    public TrayTests(App app) { this.app = app; }

    [Fact]
    public void TrayStartsAndPostsSetupData()
    {
        var first = app.Posted().First(m => Store.S(m, "t") == "data");
        Assert.Equal("setup", first["state"]);
        Assert.True(app.Ui(() => app.Tray.Main.Visible));
    }

    [Fact]
    public void InstallPutsFilesInPlaceAndSetsAutostart()
    {
        Setup.Install(typeof(Program).Assembly.Location);
        foreach (var f in new[] { "PrileNix.exe", "ui/index.html", "chrome-extension/manifest.json", "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll" })
            Assert.True(File.Exists(Path.Combine(Program.Dir, f)), f);
        Assert.True(Setup.AutoStart());
    }

    [Fact]
    public void QuickFillTypesIntoTheWindowInFront()
    {
        app.Connect("quick");
        var typed = System.Environment.GetEnvironmentVariable("USER32_TYPED");
        File.Delete(typed);
        app.Ui(() => app.Tray.ShowQuick());
        Assert.True(app.Ui(() => app.Tray.Quick.Visible));
        Assert.Equal("user32 stand-in window", app.Last("quick", app.Tray.Quick)["app"]);
        app.On("{\"t\":\"fill\",\"id\":\"i1\"}", app.Tray.Quick);
        App.Until(() => File.Exists(typed) && File.ReadAllText(typed) == "jisu\tpw1");
        Assert.False(app.Ui(() => app.Tray.Quick.Visible));
    }
}
