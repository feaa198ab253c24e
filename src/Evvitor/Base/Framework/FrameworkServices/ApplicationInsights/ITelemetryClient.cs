/*
 * Narrow wrapper over Application Insights telemetry: it fetches pre-aggregated metrics by
 * identifier, and tracks named events and exceptions with optional string properties and numeric
 * measurements.
 */
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Metrics;
using System;
using System.Collections.Generic;

namespace Evvitor.Base.Framework.FrameworkServices.ApplicationInsights
{
  public interface ITelemetryClient
  {
    Metric GetMetric(MetricIdentifier metricIdentifier);

    /// <summary>
    /// Both dictionaries default to null, so a bare event name is enough.
    /// </summary>
    void TrackEvent(string eventName, IDictionary<string, string> properties = null, IDictionary<string, double> metrics = null);

    void TrackException(Exception exception, IDictionary<string, string> properties = null, IDictionary<string, double> metrics = null);
  }
}
