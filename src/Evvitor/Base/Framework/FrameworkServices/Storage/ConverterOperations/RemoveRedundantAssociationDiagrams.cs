using System.Collections.Generic;
using System.Linq;

using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
   /// <summary>
   /// Keeps one association diagram per origin key and deletes the other duplicates in a single
   /// transaction.
   /// </summary>
   public class RemoveRedundantAssociationDiagrams : CustomStorageOperationBase
   {
      /// <summary>
      /// Deletes redundant association diagrams that may be created multiple times.
      /// </summary>

      public override
      bool Run(IStorage storage, ConverterOptions options)
      {
         if (storage == null)
         {
            // A null storage reports failure instead of throwing.
            return false;
         }

         var redundantDiagrams = new List<IDiagram>();

         /// Default value. Will be replaced by real association diagram types based on method.
         IEnumerable<string> associationDiagramTypes = "MT_FUNC_ALLOC_DGM".YieldThis();

         /// Get types from method for static model path import etc.
         if (storage is ApplicationLayerStorage als)
         {
            if (als.Context?.Method != null)
            {
               IEnumerable<string> associationDiagramTypesFromItems = als.Context.Method.ItemTypes.Values.Select(itemType => itemType.AssociationDiagram);
               IEnumerable<string> associationDiagramTypesFromDiagram = als.Context.Method.DiagramTypes.Values.Select(diagramType => diagramType.AssociationDiagram);

               // Types from items and diagram types are merged without nulls or duplicates; the
               // fixed default is used only when no method is available.
               associationDiagramTypes = associationDiagramTypesFromItems.Union(associationDiagramTypesFromDiagram).ExcludeNullValues().Distinct();
            }
         }

         // Diagrams are grouped by origin key; groups of one are left alone.
         ILookup<string, IDiagram> diagramPerOriginKey = storage.FindEntities<IDiagram>(typeStringFilter: associationDiagramTypes)
                                                          .ToLookup(diagram => diagram.GetAttributeValue<string>("application/x-attribute.originkey"));

         foreach (IGrouping<string, IDiagram> grouping in diagramPerOriginKey)
         {
            if (grouping.Count() > 1)
            {
               IEnumerable<IDiagram> sortedSequence = grouping.Select(d => d);

               /// Prefer diagrams with a proper master connection attribute.
               IEnumerable<IDiagram> sortedByHavingMasterConnectionAttribute = sortedSequence.Where(d => d.GetAttributeValue<string>("application/x-attribute.connection-master-entity") != null);
               if (sortedByHavingMasterConnectionAttribute.IsNotEmpty())
               {
                  // The filter is used only when at least one diagram matches, so a group where
                  // none match keeps every candidate.
                  sortedSequence = sortedByHavingMasterConnectionAttribute;
               }

               /// Prefer diagrams with shapes
               IEnumerable<IDiagram> emptyDiagrams = sortedSequence.Where(d => !d.GetShapes().IsNotEmpty());
               // Like the master-connection step, empty diagrams and diagrams without a center
               // shape are dropped only when another candidate remains, so Take(1) below always
               // keeps one diagram of the group.
               if (emptyDiagrams.Count() < sortedSequence.Count())
               {
                  sortedSequence = sortedSequence.Except(emptyDiagrams);
               }

               /// Prefer diagrams with a proper center shape
               IEnumerable<IDiagram> diagramsWithoutCenterShape = sortedSequence.Where(d => d.GetCenterShape() == null);
               if (diagramsWithoutCenterShape.Count() < sortedSequence.Count())
               {
                  sortedSequence = sortedSequence.Except(diagramsWithoutCenterShape);
               }

               /// Prefer diagrams with more than one shape: Handling for old type diagrams without center shape
               IEnumerable<IDiagram> diagramsWithSingleShape = sortedSequence.Where(d => d.GetShapes().Count() == 1);
               // Single-shape diagrams are dropped only when a diagram with more shapes remains,
               // so a group of only single-shape diagrams still keeps one.
               if (diagramsWithSingleShape.Count() < sortedSequence.Count())
               {
                  sortedSequence = sortedSequence.Except(diagramsWithSingleShape);
               }

               /// Remove all diagrams except for one
               redundantDiagrams.AddRange(grouping.Except(sortedSequence.Take(1)));
            }
         }

         using (var transactionScope = new TransactionScope(storage))
         {
            storage.Delete(redundantDiagrams);

            /// Values are used in later calls to this method. Finish transaction to make sure they are available.
            transactionScope.Commit();
         }

         return true;
      }
   }
}
