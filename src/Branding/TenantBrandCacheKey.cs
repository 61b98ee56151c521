/*
 * Builds the Redis keys that hold a tenant's published brand and chooses the brand to show from
 * the cached values, the configured brand map, the tenant name and the caller's default.
 */
namespace RenraTia.Branding;

/// <summary>
/// 租户品牌缓存键与回退链（纯静态，供 RedisTenantBrandResolver 使用）。
/// </summary>
public static class TenantBrandCacheKey
{
    /// <summary>品牌显示名键：{InstanceName}tenant-brand-display:{租户 Id}。</summary>
    public static string PhysicalBrandDisplayKey(string instanceName, Guid tenantId)
        => $"{instanceName}tenant-brand-display:{tenantId}";

    /// <summary>品牌键：{InstanceName}tenant-brand:{租户 Id}。</summary>
    public static string PhysicalBrandKey(string instanceName, Guid tenantId)
        => $"{instanceName}tenant-brand:{tenantId}";

    /// <summary>显示名优先，其次品牌；都为空白返回 null。</summary>
    public static string? PickDisplay(string? displayBrand, string? tenantBrand)
    {
        if (!string.IsNullOrWhiteSpace(displayBrand))
            return displayBrand;
        return string.IsNullOrWhiteSpace(tenantBrand) ? null : tenantBrand;
    }

    /// <summary>缓存品牌 → 品牌映射(租户名) → 租户名 → 默认品牌。</summary>
    public static string Resolve(string? cachedBrand, string? currentTenantName, string defaultBrand, Dictionary<string, string>? brandMap)
    {
        if (!string.IsNullOrWhiteSpace(cachedBrand))
            return cachedBrand;

        if (string.IsNullOrWhiteSpace(currentTenantName))
            return defaultBrand;

        return brandMap != null && brandMap.TryGetValue(currentTenantName, out var mapped) && !string.IsNullOrWhiteSpace(mapped)
            ? mapped
            : currentTenantName;
    }
}
