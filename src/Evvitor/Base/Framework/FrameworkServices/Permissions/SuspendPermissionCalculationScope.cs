namespace Evvitor.Base.Framework.FrameworkServices.Permissions
{
	using System;
	using System.Collections.Generic;
	using System.Threading;
	using Evvitor.Base.Framework.Exceptions;
	using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
	using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
	using Evvitor.Base.Framework.FrameworkServices.Utilities;
	using Evvitor.Base.Framework.Services.ContextService;

	/// <summary>
	/// Held while the permissions of a facet are calculated in a context; a calculation in no
	/// facet holds the whole context. A second calculation of the same facet cannot open its scope
	/// meanwhile (SuspendPermissionCalculationException), so the queue puts it back. While the
	/// scope is open its key is also in the context's cache, where the permission dialogs look.
	/// </summary>
	public sealed class SuspendPermissionCalculationScope : IDisposable
	{
		private const string KEY_PREFIX = "SuspendPermissionCalculation:";

		private const string GLOBAL_KEY = KEY_PREFIX + "#NULL#";

		private static readonly TimeSpan CACHE_EXPIRATION = TimeSpan.FromDays(1);

		private readonly IContext _context;

		private readonly string _key;

		private bool _disposed;

		public SuspendPermissionCalculationScope(IContext context, Facet facet, PermissionHelper.PermissionCalculationMode mode)
		{
			_context = context ?? throw new ParameterException(nameof(context), ".ctor");
			_key = GetKey(facet?.Type);
			Mode = mode;

			var suspensions = PermissionCalculationQueue.GetFacetSuspensionDictionary(context);

			// A calculation of the whole context excludes every facet calculation and the other
			// way round.
			lock (suspensions)
			{
				if (suspensions.ContainsKey(GLOBAL_KEY) || (_key == GLOBAL_KEY ? suspensions.Count > 0 : suspensions.ContainsKey(_key)))
				{
					throw new SuspendPermissionCalculationException($"The permissions of {(facet?.Type?.Name ?? "the context")} are being calculated in {context.Id}.");
				}

				suspensions.TryAdd(_key, $"{mode} on thread {Thread.CurrentThread.ManagedThreadId}");
			}

			context.Cache?.AddOrUpdate(_key, mode, CACHE_EXPIRATION);
		}

		public PermissionHelper.PermissionCalculationMode Mode { get; }

		/// <summary>
		/// The cache keys of the scopes that suspend the calculation of a facet type: its own and
		/// the one of the whole context.
		/// </summary>
		public static IEnumerable<string> GetScopeKeys(FacetType facetType)
		{
			yield return GetKey(facetType);

			if (facetType != null)
			{
				yield return GLOBAL_KEY;
			}
		}

		/// <summary>
		/// True while the permissions of the facet, or of the whole context, are calculated; for no
		/// facet, while any calculation runs in the context.
		/// </summary>
		public static bool IsSuspended(IContext context, Facet facet)
		{
			if (context == null)
			{
				return false;
			}

			var suspensions = PermissionCalculationQueue.GetFacetSuspensionDictionary(context);

			lock (suspensions)
			{
				return facet == null
					? suspensions.Count > 0
					: suspensions.ContainsKey(GLOBAL_KEY) || suspensions.ContainsKey(GetKey(facet.Type));
			}
		}

		public void Dispose()
		{
			if (_disposed)
			{
				return;
			}

			_disposed = true;

			var suspensions = PermissionCalculationQueue.GetFacetSuspensionDictionary(_context);

			lock (suspensions)
			{
				suspensions.TryRemove(_key, out _);
			}

			_context.Cache?.TryRemove(_key, out _);
		}

		private static string GetKey(FacetType facetType) => facetType == null ? GLOBAL_KEY : KEY_PREFIX + facetType.Name;
	}
}
