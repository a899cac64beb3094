using System;
using BelbeRa;
using Xunit;

public class AccessTests
{
    [Fact]
    public void GrantNeedsConsentKeepsKeyAndRevokes()
    {
        string profile = "test-access-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        var config = new DeviceConfig(profile);
        Assert.Throws<InvalidOperationException>(() => AccessPolicy.Automatic(config, false));
        string link = AccessPolicy.Automatic(config, true);
        var reloaded = new DeviceConfig(profile);
        Assert.Equal(config.Id, reloaded.Id);
        Assert.True(Json.B(reloaded.Values, "combinedAccess"));
        Assert.Equal(AccessPolicy.Scheme + config.Id + "/" + Json.S(reloaded.Values, "accessKey"), link);
        Assert.Equal(link, AccessPolicy.Automatic(reloaded, true));
        AccessPolicy.Revoke(reloaded);
        reloaded = new DeviceConfig(profile);
        Assert.False(Json.B(reloaded.Values, "combinedAccess"));
        Assert.Equal("", Json.S(reloaded.Values, "accessKey"));
    }

    [Fact]
    public void UsagePulseFollowsTheConfig()
    {
        var config = new DeviceConfig("test-usage-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        using (var engine = new SupportEngine(config)) Assert.False(engine.Usage.Enabled);
        config.Values["usageStats"] = true;
        using (var engine = new SupportEngine(config)) Assert.True(engine.Usage.Enabled);
    }
}
