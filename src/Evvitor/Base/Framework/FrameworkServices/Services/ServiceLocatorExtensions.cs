using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.Customizations;

namespace Evvitor.Base.Framework.FrameworkServices.Services
{
	/// <summary>
	/// Provides easy sorting of config customizations (usually of type <see cref="IConfigCustomization"/>).
	/// </summary>
	public static class ServiceLocatorExtensions
    {
	    /// <summary>
        /// Gets a sorted collection of all <see cref="IConfigCustomization"/> plugins that are registered and available.
        /// The extension allows registering plugins which are dependent on each other:
        /// Plugins can have the optional attribute DependsOn with a list of plugins it depends on. Plugins without dependencies are added first.
        /// Plugins with dependencies are sorted by the algorithm.
        /// The list contains only the plugins that can be sorted in; a plugin that depends on something that depends on it is left out.
        /// </summary>
        /// <returns> Sorted <see cref="IConfigCustomization"/> plugins. </returns>
        public static ReadOnlyCollection<IConfigCustomization> GetConfigCustomizations(this ServiceLocator locator)
        {
            // A null locator yields an empty collection rather than an exception.
            var allServices = locator?.GetAllServices<IConfigCustomization>().ToList() ?? Enumerable.Empty<IConfigCustomization>().ToList();

            var sortedServices = allServices.Where(c => c.DependsOn.IsEmpty()).ToList();

            var unsortedServices = allServices.Except(sortedServices).ToList();
            // Keyed by ConfigurationEntityType, so two customizations with the same entity type
            // and no dependencies make ToDictionary throw.
            Dictionary<string, IConfigCustomization> servicesDone = sortedServices.ToDictionary(s => s.ConfigurationEntityType);

            // Each pass adds every customization whose dependencies are all already placed; e.g.
            // A, then B depending on A, then C depending on B takes two passes after the initial
            // seed.
            while (allServices.Count != sortedServices.Count)
            {
                bool added = false;
                foreach (var unsortedService in unsortedServices)
                {
                    // An entity type already placed skips later customizations with the same key,
                    // which then stay unsorted and end the loop through the no-progress check.
                    if (servicesDone.ContainsKey(unsortedService.ConfigurationEntityType))
                        continue;

                    if (unsortedService.DependsOn.All(servicesDone.ContainsKey))
                    {
                        sortedServices.Add(unsortedService);
                        servicesDone.Add(unsortedService.ConfigurationEntityType, unsortedService);
                        added = true;
                    }
                }

                // A pass with no additions means the rest wait on cycles or missing types; they
                // are left out instead of looping forever.
                if (!added)
                    break;
            }

            return sortedServices.AsReadOnly();
        }

		/// <summary>
		/// Resolves the workflow runtime.
		/// </summary>
		public static IWorkflowRuntime GetWorkflowRuntime(this ServiceLocator locator)
		{
			return locator?.GetService<IWorkflowRuntime>();
		}
	}
}
