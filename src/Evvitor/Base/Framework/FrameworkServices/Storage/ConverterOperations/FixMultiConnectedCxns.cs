/*
 * Splits connection items that link several sources or several targets into one connection per
 * source and target pair. Run over a storage pages through all CXN items of the configured types,
 * collects those whose CxnInfo reports that they need fixing, and then fixes each one. Run on a
 * single entity checks and fixes just that entity. Each fix builds the new connections and moves
 * the single drawn shape to the copy that matches its endpoints. It then stores the copies and
 * deletes the original item.
 */
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
	/// <summary>
	/// Converter operation class for fixing multi connected <see cref="ItemKind.CXN"/>s
	/// </summary>
	internal class FixMultiConnectedCxns : CustomOperationBase
	{
		private readonly IContext _context;
		private readonly HashSet<string> _cxnItemTypes;

		public FixMultiConnectedCxns(IContext context, OperationSetting settings)
		{
			_context = context;

			if (settings != null)
			{
				// Stays null when the setting is absent; when filled, it limits both the paged
				// search and the single-entity run to these connection types.
				_cxnItemTypes = settings.TryGetValue("CxnItemTypes", out var kvSetting) ? kvSetting.SplitValueToHashSet() : null;
			}
		}

		/// <summary>
		/// Entry point for storage wide operations
		/// </summary>
		/// <param name="storage">The storage to be cleansed</param>
		/// <param name="options">The converter options of the convert call</param>
		public override bool Run(IStorage storage, ConverterOptions options)
		{
			LoggingUtility.LogInformation(_context.EventLog, 0, "[FixMultiConnectedCxns] Starting candidate search before fix...");

			// All candidates are gathered before any fix, so the paged search runs over the
			// storage before any connection is deleted or created.
			var allInfosNeedingFix = GetCxnsThatNeedFixing(storage);
			LoggingUtility.LogInformation(_context.EventLog, 0, "[FixMultiConnectedCxns] Candidate search before fix: {Count}", allInfosNeedingFix.Count);

			for (var i = 0; i < allInfosNeedingFix.Count; i++)
			{
				Fix(storage, allInfosNeedingFix[i], i+1);
			}

			// True when at least one candidate was found, since every candidate is fixed in the
			// loop above.
			return allInfosNeedingFix.Count > 0;
		}

		public override bool Run(IEntity entity, ConverterOptions options)
		{
			if(entity == null)
			{
				return false;
			}

			// A non-empty type list restricts which connection types are handled; entities of
			// other types are left unchanged.
			if (!_cxnItemTypes.IsEmpty() && !_cxnItemTypes.Contains(entity.Type))
			{
				return false;
			}

			var info = new CxnInfo(entity);
			if (!info.NeedsFix)
			{
				LoggingUtility.LogVerbose(_context.EventLog, 0, "[FixMultiConnectedCxns] Found candidate needs no fix or not fixable ({info})", info);
				return false;
			}

			// Number 0 marks a single-entity fix in the log; storage-wide fixes are numbered from
			// 1.
			Fix(entity.Storage, info, 0);

			return true;
		}

		private void Fix(IStorage storage, CxnInfo info, int currentInfoNumber)
		{
			// New connections keyed by primary key; they are stored together once all pairs are
			// built.
			var newItems = new Dictionary<IPrimaryKey, IItem>();

			LoggingUtility.LogVerbose(_context.EventLog, 0, "[FixMultiConnectedCxns] Working on #{currentInfoNumber} {info}", currentInfoNumber, info);

			// One new connection per source and target pair: for example, 2 sources and 3 targets
			// give 6 connections, each with exactly one source and one target.
			foreach(var source in info.SourceItems)
			{
				foreach(var target in info.TargetItems)
				{
					Fix(storage, source, target, info, newItems);
				}
			}

			LoggingUtility.LogVerbose(_context.EventLog, 0, "[FixMultiConnectedCxns] Created {Count} new connections, saving changes and deleting {Info}", newItems.Count, info);

			// The copies are stored before the original item is deleted.
			storage.StoreWithDependencies(newItems.Values);
			storage.Delete(info.Item.PrimaryKey);
		}

		private static void Fix(IStorage storage, IItem source, IItem target, CxnInfo info, Dictionary<IPrimaryKey, IItem> newItems)
		{
			// The copy is a transient CXN with the original's type; it reaches the storage only
			// through StoreWithDependencies in the caller.
			var copy = storage.CreateTransientItem(ItemKind.CXN).EnsureOriginKey();
			copy.Type = info.Item.Type;

			copy.AddSourceItem(source);
			copy.AddTargetItem(target);

			newItems.Add(copy.PrimaryKey, copy);

			// The original's single shape goes to the copy whose source and target are the items
			// of that shape's first source and target shapes, so the drawing keeps pointing at a
			// matching connection. With no shape, both compared keys are null.
			if(source.PrimaryKey == info.FirstSourceShape?.ItemKey)
			{
				if (target.PrimaryKey == info.FirstTargetShape?.ItemKey)
				{
					info.FirstShape.Item = copy;
				}
			}
		}

		private List<CxnInfo> GetCxnsThatNeedFixing(IStorage storage)
		{
			var paging = new Paging
			{
				Page = 0,
				PageSize = 1000,
				HasProbablyMorePages = true
			};

			var result = new List<CxnInfo>();

			while (paging.HasProbablyMorePages)
			{
				// Pages of 1000 CXN items of the configured types are read until the paging object
				// reports no further pages.
				var items = storage.FindEntities(null, -1, typeof(IItem).YieldThis(), _cxnItemTypes, null, null, paging, ItemKind.CXN.YieldThis()).ToList();

				for (var i = 0; i < items.Count; ++i)
				{
					var entity = items[i];
					var info = new CxnInfo(entity);
					if (info.NeedsFix)
					{
						result.Add(info);
						// Position across all pages: on page 2 at index 4 it is 2 * 1000 + 4 + 1 =
						// 2005.
						Report(info, result.Count, (paging.Page * paging.PageSize) + i + 1, paging.TotalCount);
					}
				}

				paging.Page++;
			}

			return result;
		}

		private void Report(CxnInfo info, int currentInfoCount, long currentCxnCount, long totalCxnCount)
		{
			LoggingUtility.LogVerbose(_context.EventLog, 0, "[FixMultiConnectedCxns] Found candidate #{currentInfoCount} ({currentCxnCount} of {totalCxnCount} total connections) ({info})", currentInfoCount, currentCxnCount, totalCxnCount, info);
		}

		/// <summary>
		/// Wraps one entity and derives every property afresh from the live item on each access,
		/// with nothing cached. Values read after the shape has been reassigned reflect that
		/// change.
		/// </summary>
		private class CxnInfo
		{
			private readonly IEntity _cxn;

			public CxnInfo(IEntity cxn)
			{
				_cxn = cxn;
			}

			public IShape FirstShape => Shapes.FirstOrDefault();
			public IShape FirstSourceShape => SourceShapes.FirstOrDefault();
			public IShape FirstTargetShape => TargetShapes.FirstOrDefault();
			public bool HasMaxOneShape => Shapes.Count() <= 1;
			public bool HasMaxOneSourceAndTargetShape => SourceShapes.Count() <= 1 && TargetShapes.Count() <= 1;
			public bool IsCxnItem => Item?.Kind == ItemKind.CXN;
			public bool IsMultiConnected => SourceItems.Count() > 1 || TargetItems.Count() > 1;
			public IItem Item => _cxn as IItem;
			/// <summary>
			/// A candidate is a CXN item with more than one source or target item but at most one
			/// shape, and that shape has at most one source and one target shape. Example: sources
			/// A and B, target C, drawn once from A to C.
			/// </summary>
			public bool NeedsFix => IsCxnItem && IsMultiConnected && HasMaxOneShape && HasMaxOneSourceAndTargetShape;
			public IEnumerable<IShape> Shapes => Item?.GetShapes() ?? Enumerable.Empty<IShape>();
			public IEnumerable<IItem> SourceItems => Item?.GetSourceItems() ?? Enumerable.Empty<IItem>();
			public IEnumerable<IShape> SourceShapes => FirstShape?.GetSourceShapes() ?? Enumerable.Empty<IShape>();
			public IEnumerable<IItem> TargetItems => Item?.GetTargetItems() ?? Enumerable.Empty<IItem>();
			public IEnumerable<IShape> TargetShapes => FirstShape?.GetTargetShapes() ?? Enumerable.Empty<IShape>();

			public override string ToString()
			{
				// Summary used in the log messages; a placeholder stands in when the type is
				// missing.
				return $"{Item?.Kind}:{Item?.Type ?? "?Type?"}; #Sources={SourceItems.Count()}, #Targets={TargetItems.Count()}; ItemKey={Item?.OriginKey}";
			}
		}
	}
}
