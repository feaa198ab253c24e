using CultureInfo = System.Globalization.CultureInfo;
using IContext = Evvitor.Base.Framework.Services.ContextService.IContext;

namespace System.Web
{
  using Evvitor.Base.Framework.Services;
  using Evvitor.Base.Framework.FrameworkServices;
  using Evvitor.Base.Framework.FrameworkServices.Utilities;
  using Evvitor.Base.WebUtilities;
  using IResourceService = Evvitor.Web.Interfaces.IResourceService;
  using ServiceLocator = Evvitor.Base.Framework.FrameworkServices.Services.ServiceLocator;

  /// <summary>
  /// Helpers regarding resources.
  /// </summary>
  public static class LocalizationHelpers
  {
    /// <summary>
    /// Get the string or value of the resource.
    /// </summary>
    /// <param name="name">The name.</param>
    /// <returns>The value that is associated with this name.</returns>
    public static string Localize(this string name)
    {
      // Uses the application's storage context.
      return Localize(WebApplication.Current.StorageContext, name);
    }

    /// <summary>
    /// Get the string or value of the resource with a specified context.
    /// </summary>
    /// <param name="context">The context to use when resolving the resource.</param>
    /// <param name="name">The name.</param>
    /// <returns>The value associated with the name.</returns>
    public static string Localize(this IContext context, string name)
    {
      return GetString(name, CultureInfo.CurrentUICulture, () =>
      {
        // A null context falls back to the application's storage context. Both the settings and
        // the resource lookup use the current UI culture.
        return GetResource(context ?? WebApplication.Current.StorageContext, name, CultureInfo.CurrentUICulture);
      });
    }

    /// <summary>
    /// Get the string or value of the resource with a specified context and culture.
    /// </summary>
    /// <param name="context">The context to use when resolving the resource.</param>
    /// <param name="name">The name.</param>
    /// <param name="culture">The culture.</param>
    /// <returns>The value associated with the name.</returns>
    public static string Localize(this string name, IContext context, CultureInfo culture)
    {
      return GetString(name, culture, () =>
      {
        // The context is passed on as given, with no fallback.
        return GetResource(context, name, culture);
      });
    }

    /// <summary>
    /// Gets the resource.
    /// </summary>
    /// <param name="context">The context.</param>
    /// <param name="name">The name.</param>
    /// <param name="culture">The culture.</param>
    /// <returns>Resource object.</returns>
    private static string GetResource(IContext context, string name, CultureInfo culture)
    {
      // Services are asked in order and the first non-null answer wins. An empty string counts as
      // an answer.
      foreach (var resource in ServiceLocator.Current.GetAllServices<IResourceService>())
      {
        var value = resource.Localize(context, name, culture);
        if (value != null)
        {
          return value;
        }
      }

      return null;
    }

    /// <summary>
    /// Gets the string.
    /// </summary>
    /// <param name="name">The name.</param>
    /// <param name="culture">The culture.</param>
    /// <param name="fallback">The fallback.</param>
    /// <returns>A string of a specified resource.</returns>
    private static string GetString(string name, CultureInfo culture, Func<string> fallback)
    {
      // Blank names return an empty string without any lookup or warning.
      if (string.IsNullOrWhiteSpace(name))
      {
        return string.Empty;
      }

      // The settings service is optional, and its value takes precedence over resource services.
      var settings = ServiceLocator.Current.GetService<ISettingsService>();
      string value = null;
      if (settings != null)
      {
        value = settings.GetValue(name, culture);
      }

      if (value == null)
      {
        value = fallback?.Invoke();
      }

      if (value == null)
      {
        // Returning the key itself means a missing resource still shows text. Every miss logs a
        // warning.
        value = name;
        LoggingUtility.LogWarning(ExternalServices.SystemEventLog, 0, "There is no resource value found for the requested key '{Name}'.", new object[] { name });
      }

      return value;
    }
  }
}
