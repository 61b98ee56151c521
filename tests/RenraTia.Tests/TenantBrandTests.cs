/*
 * Job 3: the tenant brand, from a brand published in the real Redis down the fallback chain.
 */
using RenraTia.Branding;

namespace RenraTia.Tests;

/// <summary>
/// Asks /brand on the shared host with different sign-in headers and checks which brand comes back.
/// Brand keys are written straight into Redis with the "RenraTia:" prefix and a one-minute expiry.
/// Each test uses a fresh tenant id, so no earlier key can interfere.
/// </summary>
public class TenantBrandTests
{
    private readonly ExampleHost host = ExampleHost.Shared;

    private async Task<string> BrandAsync(params (string, string)[] headers) =>
        await (await host.SendAsync("/brand", headers)).Content.ReadAsStringAsync();

    [Fact]
    public async Task Brand_published_under_the_display_key_comes_back_for_the_tenant()
    {
        var tenant = Guid.NewGuid();
        await host.Redis.StringSetAsync(TenantBrandCacheKey.PhysicalBrandKey("RenraTia:", tenant), "Brand", TimeSpan.FromMinutes(1));
        // With both keys set, the display key wins.
        await host.Redis.StringSetAsync(TenantBrandCacheKey.PhysicalBrandDisplayKey("RenraTia:", tenant), "Display Brand", TimeSpan.FromMinutes(1));

        Assert.Equal("Display Brand", await BrandAsync(ExampleHost.SignedIn(Guid.NewGuid(), tenant: tenant, tenantName: "north")));
    }

    [Fact]
    public async Task Chain_falls_back_from_brand_key_to_map_to_tenant_name_to_default()
    {
        var tenant = Guid.NewGuid();
        await host.Redis.StringSetAsync(TenantBrandCacheKey.PhysicalBrandKey("RenraTia:", tenant), "Brand", TimeSpan.FromMinutes(1));

        // With only the brand key set, that brand wins. A fresh tenant named north gets North
        // Academy from the brand map. The unmapped name south is returned as it is, and a user
        // with no tenant gets the default RenraTia.
        Assert.Equal("Brand", await BrandAsync(ExampleHost.SignedIn(Guid.NewGuid(), tenant: tenant, tenantName: "north")));
        Assert.Equal("North Academy", await BrandAsync(ExampleHost.SignedIn(Guid.NewGuid(), tenant: Guid.NewGuid(), tenantName: "north")));
        Assert.Equal("south", await BrandAsync(ExampleHost.SignedIn(Guid.NewGuid(), tenant: Guid.NewGuid(), tenantName: "south")));
        Assert.Equal("RenraTia", await BrandAsync(ExampleHost.SignedIn(Guid.NewGuid())));
        // A blank cached brand counts as missing, and with no map the tenant name is returned.
        Assert.Equal("north", TenantBrandCacheKey.Resolve(" ", "north", "RenraTia", brandMap: null));
    }
}
