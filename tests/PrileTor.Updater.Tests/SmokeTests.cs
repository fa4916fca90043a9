namespace WELVORO.Windows.Updater.Tests;

public class SmokeTests
{
    [Fact]
    public void Version() => Assert.True(WELVORO.Windows.Updates.UpdateInstallRequest.IsVersion("6.20261214.1"));
}
