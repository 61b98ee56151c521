/*
 * Adds a TraceId property to each Serilog event, taken from the ambient Activity at the moment the
 * event is enriched.
 */
using System.Diagnostics;
using Serilog.Core;
using Serilog.Events;

namespace RenraTia.AspNetCore;

/// <summary>
/// 给每条 Serilog 日志加上当前 Activity 的 TraceId，便于日志检索与问题定位
/// </summary>
public class RenraTiaTraceIdEnricher : ILogEventEnricher
{
    public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
    {
        // With no current Activity, traceId is null and the property is still added with a null
        // value.
        var traceId = Activity.Current?.TraceId.ToString();
        logEvent.AddOrUpdateProperty(propertyFactory.CreateProperty("TraceId", traceId));
    }
}
