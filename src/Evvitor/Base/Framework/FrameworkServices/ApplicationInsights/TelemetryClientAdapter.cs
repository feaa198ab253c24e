/*
 * Wraps an Application Insights TelemetryClient behind the ITelemetryClient interface, so callers
 * can get metrics and record events and exceptions without depending on the concrete client. Each
 * method passes its arguments unchanged to the wrapped client. The only state is that client,
 * which the constructor supplies.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Metrics;

namespace Evvitor.Base.Framework.FrameworkServices.ApplicationInsights
{
  [UsedImplicitly]
  public class TelemetryClientAdapter : ITelemetryClient
  {
    private readonly TelemetryClient _telemetryClient;

    public TelemetryClientAdapter(TelemetryClient telemetryClient)
    {
      _telemetryClient = telemetryClient;
    }

    public Metric GetMetric([NotNull] MetricIdentifier metricIdentifier)
    {
      return _telemetryClient.GetMetric(metricIdentifier);
    }

    /// <summary>
    /// Null properties or metrics dictionaries are passed to the client as null; they are not
    /// replaced with empty ones.
    /// </summary>
    public void TrackEvent([NotNull] string eventName, [CanBeNull] IDictionary<string, string> properties = null, [CanBeNull] IDictionary<string, double> metrics = null)
    {
      _telemetryClient.TrackEvent(eventName, properties, metrics);
    }

    public void TrackException([NotNull] Exception exception, [CanBeNull] IDictionary<string, string> properties = null, [CanBeNull] IDictionary<string, double> metrics = null)
    {
      _telemetryClient.TrackException(exception, properties, metrics);
    }
  }
}
