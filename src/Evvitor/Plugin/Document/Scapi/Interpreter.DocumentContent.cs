/*
 * Implements script functions that each take an object[] of argument values, check the count and
 * types, and return RTF fragments (Pre or ExternalPre), lists or entities for document generation.
 * The document content functions all build a token on the entity's "DocumentContent" facet view
 * and walk it with DocumentHierarchySearch, a recursive depth-first search that skips cover page
 * sections. __documentcontent and __coverpageelements flatten that walk into lists of [element
 * type name, entity, depth]. __documentsectioncontent instead turns each element into one table
 * cell through CreateCellForSnippet and CreateCellContentForMetaData. The shared _contextToken
 * supplies the context, storage, file protocols and role used throughout; the remaining functions
 * inspect diagrams, shapes, folders and entities.
 */
namespace Evvitor.Plugin.Document.Scapi
{
    using System;
    using System.CodeDom.Compiler;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Globalization;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Text;
    using Evvitor.Base.Framework;
    using Evvitor.Base.Framework.BusinessObjects;
    using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
    using Evvitor.Base.Framework.FrameworkServices.Configuration;
    using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
    using Evvitor.Base.Framework.FrameworkServices.Utilities;
    using Evvitor.Base.Framework.Method;
    using Evvitor.Base.Framework.Services;
    using Evvitor.Base.Framework.Services.ContextService;
    using Evvitor.Base.Framework.Utilities;
    using Evvitor.Base.OfficeUtilities;
    using Evvitor.Base.Canvas;
    using Document = DocumentFormat.OpenXml.Wordprocessing.Document;
    using Path = System.IO.Path;

    sealed public partial class Interpreter
    {
        /// <summary>
        /// Takes the content to embed and a scale-to-fit value. A string yields one ExternalPre,
        /// while a LinksValue yields a List&lt;ExternalPre&gt;. Any other first argument throws
        /// NotSupportedException, and a wrong argument count throws ArgumentException.
        /// </summary>
        private object __rtfembed(object[] parameterValues)
        {
            if (parameterValues.Length != 2)
                throw new ArgumentException($"The number of arguments must be 2. ({nameof(__rtfembed).Substring(2)})");

            // Convert.ToString turns a null second argument into an empty string, so
            // GetExternalPre always receives a string here.
            var scaleToFit = Convert.ToString(parameterValues[1]);

            if (parameterValues[0] is string)
            {
                var markup = Convert.ToString(parameterValues[0]);
                return GetExternalPre(markup, scaleToFit);
            }

            if (parameterValues[0] is LinksValue)
            {
                var linksValue = (LinksValue)parameterValues[0];
                var result = new List<ExternalPre>();

                var context = _contextToken.Context;
                var fileSystem = context?.Behaviours?.FileSystemBehaviour;
                var fileProtocols = context?.FileProtocols;

                // Without a file system behaviour the function logs a warning and returns the
                // empty list instead of throwing, so the script goes on without embedded content.
                if (fileSystem == null)
                {
                    LoggingUtility.LogWarning(_eventLog, 0, $"FileSystemBehaviour is null. ({nameof(__rtfembed).Substring(2)})");
                    return result;
                }
                foreach (var link in linksValue.Links)
                {
                    // A link whose protocol key resolves is copied to a local temp file first, and
                    // the temp path, not the link, goes to GetExternalPre. Such links whose file
                    // does not exist are skipped silently. A link with a non-empty key that does
                    // not resolve matches neither branch and is dropped.
                    if (fileProtocols != null && fileProtocols.TryGetProtocol(link.FileProtocolKey, out var fileProtocol))
                    {
                        if (fileSystem.Exists(link.ToString()))
                        {
                            var tempPath = fileSystem.CreateLocalTempCopy(link.ToString());
                            result.Add(GetExternalPre(tempPath, scaleToFit));
                        }
                    }
                    else if (String.IsNullOrWhiteSpace(link.FileProtocolKey))
                    {
                        // Diese Zweig wird ausgeführt wenn ein reiner Markupstring angegeben wird.
                        // Einträge die kein FileProtocol haben sind immer nur Strings.

                        result.Add(GetExternalPre(link.ToString(), scaleToFit));
                    }
                }
                return result;
            }
            throw new NotSupportedException($"The first parameter must be of type string or LinksValue. ({nameof(__rtfembed).Substring(2)})");
        }

        private object __runtimecontexthaseditorrole(object[] parameterValues)
        {
            if (parameterValues.Length != 0)
                throw new ArgumentException($"The number of arguments must be 0. ({nameof(__runtimecontexthaseditorrole).Substring(2)})");

            // Compares the underlying integer values, so every role whose enum value is at least
            // Editor's counts as having the editor role.
            return (int)_contextToken.Role >= (int)Role.Editor;
        }

        private object __sortedstructureshapes(object[] parameterValues)
        {
            if (parameterValues.Length != 1)
                throw new ArgumentException($"The number of arguments must be 1. ({nameof(__sortedstructureshapes).Substring(2)})");

            var diagram = parameterValues[0] as IDiagram;

            if (diagram == null)
                throw new ArgumentException($"First parameter is null or can't be converted to IDiagram. ({nameof(__sortedstructureshapes).Substring(2)})");

            // Sorts the diagram's graph nodes through __graphnodesort, then hands the sorted
            // result to __listfilter with a predicate that keeps only shapes for which
            // IsStructureBuilding is true.
            object sortedShapes = __graphnodesort(new object[] { diagram, true });            
            sortedShapes = __listfilter(new object[] { sortedShapes, new Predicate<object>(shape => {
                var shape2 = shape as IShape;
                // The type test short-circuits, so IsStructureBuilding is only called on values
                // that really are IShape, which also excludes null.
                return shape is IShape && shape2.IsStructureBuilding();
            })});

            return sortedShapes;
        }

        /// <summary>
        /// Renders the items of a RelatedContext as one RTF Pre, one line per item. Items without
        /// children print their title. Items with children print an italic heading with the child
        /// count, e.g. "Parts (3)", followed by one tab-indented line per child; each text chunk is
        /// RTF-escaped before being appended.
        /// </summary>
        private static object CellContentForRelatedContext(RelatedContext rc)
        {
            var sb = new StringBuilder();

            foreach (var ea in rc.ItemsSource)
            {
                if (ea.ChildAdaptersCount == 0)
                {
                    sb.AppendLine(RtfEscape(ea.Title + Environment.NewLine));
                }
                else
                {
                    sb.Append("\\i ").Append(RtfEscape(String.Format("{0} ({1}){2}", ea.Title, ea.ChildAdaptersCount, Environment.NewLine))).AppendLine("\\i0");

                    foreach (var child in ea.ChildAdapters)
                    {
                        // Line breaks inside child titles become spaces so each child stays on its
                        // own indented line. "\r\n" is replaced first so it turns into one space
                        // rather than two.
                        sb.AppendLine(RtfEscape("\t" + child.Title.Replace("\r\n", " ").Replace("\r", " ").Replace("\n", " ") + Environment.NewLine));
                    }
                }
            }

            return new Pre(sb.ToString());
        }

        /// <summary>
        /// Answer all ProxyBases relevant for Document Generation and it's recursion depth.
        /// </summary>
        /// <remarks>
        /// recursive search for facets in hierarchy for document generation
        /// </remarks>
        /// <param name="proxy">facet element for next detection</param>
        /// <param name="token">current processing context token</param>
        /// <param name="depth">current hierarchy depth (needed for index calculation)</param>
        /// <returns>all components of type ProxyBase and their recursion depth</returns>
        private static IEnumerable<(ProxyBase, float)> DocumentHierarchySearch(
            ProxyBase proxy, //My current document facet
            ContextToken token, //token used for context search
            int depth
            )
        {
            // get all content elements and subfacets of that facet           
            foreach (var contentElement in token.FacetView.DataSource.GetProxies(token, proxy))
            {
                // we have to ignore cover page sections here, because cover pages have a separate
                // search function

                if (contentElement.PrimaryEntityType.Key != "OTX_DOC_CONTENT_COVER_PAGE") //Default: Ignore cover page section.
                {
                    // The element is yielded before its descendants, giving document reading
                    // order, with depth 0 for direct children of the starting proxy. A cover page
                    // element is skipped together with its whole subtree. Being an iterator, the
                    // walk queries the data source only when enumerated and again on every
                    // enumeration.
                    yield return (contentElement, depth);
                    foreach (var child in DocumentHierarchySearch(contentElement, token, depth + 1)) //default: depth + 1
                    {
                        yield return child;
                    }
                }
            }
        }

        // http://msdn.microsoft.com/en-us/library/aa927292.aspx
        // http://msdn.microsoft.com/en-us/library/dd945106.aspx
        private static object __format(object[] parameterValues)
        {
            if (parameterValues.Length > 2)
                throw new ArgumentException("The number of arguments must be 2. (__format)");

            // A format argument that is not a string becomes null through the "as" cast and is
            // passed on to FormatUtility as such.
            var format = parameterValues[0] as string;
            var entity = parameterValues[1] as IEntity;

            if (entity == null)
                throw new ArgumentException("The second parameter is null or can't be converted to IEntity. (__format)");

            // The formatted text is RTF-escaped before the <PAGE> and <NUMPAGES> tokens are
            // swapped for raw RTF field codes, so the braces and backslashes of those codes are
            // not escaped. Each field carries a bold cached result of 1, which is shown until the
            // field is updated.
            return new Pre(RtfEscape(FormatUtility.Format(entity, format, null, null, null, false, null)).Replace("<PAGE>", @"{\field{\*\fldinst {\b PAGE  \\* Arabic  \\* MERGEFORMAT}}{\fldrslt {\b 1}}}").Replace("<NUMPAGES>", @"{\field{\*\fldinst{\b NUMPAGES  \\* Arabic  \\* MERGEFORMAT}}{\fldrslt {\b 1}}}"));
        }

        /// <summary>
        /// Reads the target property name from the snippet's ATX_VALID_FOR_FACETVIEW_PROPERTY
        /// attribute and looks it up in the detail facet view for the related entity's type
        /// hierarchy. It returns the property value as cell content and its localized name through
        /// the out parameter. Every failed step returns an empty string and leaves the name empty,
        /// which makes CreateCellForSnippet omit the label.
        /// </summary>
        private object CreateCellContentForMetaData(
            ProxyBase proxy, //MetaData chunk
            ProxyBase relatedProxy, 
            out string localizedPropertyName
            )
        {
            //init
            localizedPropertyName = String.Empty;
            if (proxy == null)
                return String.Empty;

            var context = proxy.Context;
            var relatedEntity = relatedProxy.PrimaryEntity;

            //Read metadata property name from snippet's attribute
            string propertyName = proxy.PrimaryEntity.GetAttributeValue<string>("ATX_VALID_FOR_FACETVIEW_PROPERTY", System.Globalization.CultureInfo.InvariantCulture);

            if (context.Rules.DetermineFacet(relatedEntity) == null || String.IsNullOrWhiteSpace(propertyName) || relatedProxy == null)
                return String.Empty;

            //for each entry in metadata chunk, search in defined entitytypes for value of property in corresponding entity
            ContextToken detailToken;
            //context token of TargetEntityTypeview (neu)   
            if (!ContextToken.TryCreateDetailViewContextToken(_contextToken, relatedProxy.PrimaryEntityType.InheritanceHierarchy, out detailToken))
                return String.Empty;

            // The search token combines the detail view token with the snippet proxy, and this
            // same token is used both for the property lookup and for the Getter call below.
            var searchToken = ContextToken.CreateContextTokenWithExtendedFilters(detailToken, proxy);

            // search for facetviewproperty with name
            FacetViewProperty property = detailToken.FacetView.DataSource.GetProperty(searchToken, propertyName);

            if (property == null)
                return String.Empty;

            localizedPropertyName = property.GetLocalizedDisplayName(ContextStorage, Culture);

            // Attribute-backed properties are read straight from the related entity. Boolean,
            // single-line text, timestamp, float, integer and Guid types go through
            // __attribute_ext, and all other data types go through __attribute with its extended
            // argument list.
            if (property.IsAttribute(context, out var attributeType))
            {
                switch (attributeType.DataType)
                {
                    case AttributeDataType.Boolean:
                    case AttributeDataType.SingleLineText:
                    case AttributeDataType.Timestamp:
                    case AttributeDataType.Float:
                    case AttributeDataType.Integer:
                    case AttributeDataType.Guid:
                        return __attribute_ext(new object[] { relatedEntity, attributeType.Name });
                    default:
                        return __attribute(new object[] { relatedEntity, attributeType.Name, string.Empty, false, 0, 1 });
                }
            }

            //try to get value of proxy
            var value = property.Getter(relatedProxy, searchToken);

            // handling RelatedContext
            var relatedContext = value as RelatedContext;
            // A RelatedContext value is rendered as an item list. Any other value is formatted
            // with string.Format, which turns null into an empty string before __formatAttribute
            // sees it.
            if (relatedContext != null)
                return CellContentForRelatedContext(relatedContext);
            
            return __formatAttribute(string.Format("{0}", value), attributeType?.Key, 1);
        }

        /// <summary>
        /// creates a single cell in a snippet row of a Pre element
        /// </summary>
        /// <param name="snippetProxy">snippet to represent</param>
        /// <param name="row">table row in Pre-Element</param>
        /// 
        /// <param name="currentColumn">column in row to create</param>
        /// <param name="columnCount">number of columns</param>
        private void CreateCellForSnippet(ProxyBase snippetProxy, object row, int currentColumn, int columnCount)
        {            
            // rightEdge is the cell's right edge, accumulated across the row. For
            // example, with 4 columns, column 2 ends at 10625 / 4 * 2 = 5312, because the integer
            // division gives 2656, which is then doubled. The last column therefore lands up to
            // columnCount-1 units short of 10625.
            int rightEdge = RichTextTableWidthTWIPS / columnCount * currentColumn;

            //Snippet content
            // DocumentContent for search in info content model
            var relatedEntityOriginKey = RelatedEntitiesContext.GetOriginKey(snippetProxy.PrimaryEntity, "application/x-attribute.originkey");

            // A snippet without a stored relationship, or whose target entity can no longer be
            // loaded, still adds an empty cell. This keeps the row's cell count and right edges
            // consistent with columnCount.
            if (relatedEntityOriginKey == null)
            { // no relationship found
                __columnadd(new object[] { row, rightEdge, string.Empty });
                return;
            }

            var relatedEntity = snippetProxy.Context.Storage.LoadByOriginKey<IEntity>(relatedEntityOriginKey);

            if (relatedEntity == null)
            { // if related entity does not exist but the relation to it - e.g. deleted entity, a delete event did not occur
                __columnadd(new object[] { row, rightEdge, string.Empty });
                return;
            }

            var relatedEntityProxy = ProxyBase.Get(snippetProxy.Context, relatedEntity);
            object searchResult = string.Empty;

            // config string for localized property name
            string localizedPropertyString = null;

            // Metadata snippets take their content from a facet view property of the related
            // entity. Other snippets use their AT_DESC text in the current culture as a format
            // template expanded against the related entity; an empty expansion leaves the cell
            // empty.
            if (snippetProxy.PrimaryEntityType.Key == "OTX_DOC_CONTENT_SNIPPET_METADATA")
            {
                searchResult = CreateCellContentForMetaData(snippetProxy, relatedEntityProxy, out localizedPropertyString);
            }
            else
            {
                var searchString = snippetProxy.PrimaryEntity.GetAttributeValue<string>("AT_DESC", Culture);
                searchString = FormatUtility.Format(relatedEntity, searchString, snippetProxy.Context, Culture, null);

                if (!string.IsNullOrEmpty(searchString))
                {
                    searchResult = __formatAttribute(searchString, "AT_DESC", 1);
                }
            }
            // With no localized property name the content fills the cell directly. Otherwise the
            // cell starts with the escaped name as its own paragraph, then a newline is appended
            // to that cell, and then the content.
            if (string.IsNullOrEmpty(localizedPropertyString))
            {
                __columnadd(new object[] { row, rightEdge, searchResult, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, true });
            }
            else
            {
                var cell = new Pre("{" + RtfEscape(localizedPropertyString) + " \\par}");

                var c = __columnadd(new object[] { row, rightEdge, cell, string.Empty, string.Empty, string.Empty, "12", string.Empty, string.Empty, true });
                __appendcolumntext(new object[] { c, Environment.NewLine, string.Empty, 6 });
                __appendcolumntext(new object[] { c, searchResult });
            }            
        }

        /// <summary>
        /// Returns the entity of the first direct child in the item's "DocumentContent" facet view
        /// whose type key is the cover page key, or null when there is none. Only direct children
        /// are searched, not deeper levels.
        /// </summary>
        private object __coverpage(object[] parameterValues)
        {
            if (parameterValues.Length != 1)
            {
                throw new ArgumentException($"The number of arguments must be 1. ({nameof(__coverpage)})");
            }

            var entity = parameterValues[0] as IItem;

            if (entity == null)
            {
                throw new ArgumentException($"First parameter is null or can't be converted to IItem. ({nameof(__coverpage)})");
            }
            var entityFacet = _contextToken.Context.Rules.DetermineFacet(entity);
            var context = ContextToken.CreateContextToken(entityFacet, _contextToken.Context, view: entityFacet.Type.FacetViews["DocumentContent"]);

            var parentProxy = ProxyBase.Get(_contextToken.Context, entity);
            var coverPage = context.FacetView.DataSource.GetProxies(context, parentProxy).FirstOrDefault(x => x.PrimaryEntityType.Key == "OTX_DOC_CONTENT_COVER_PAGE");

            return coverPage?.PrimaryEntity;
        }

        /// <summary>
        /// Finds the cover page among the item's direct children the same way as __coverpage and
        /// then walks the cover page's own subtree. Each element becomes an ArrayList [element type
        /// name, entity, depth], with depth 0 directly under the cover page. The result is an empty
        /// list when no cover page exists.
        /// </summary>
        private object __coverpageelements(object[] parameterValues)
        {
            if (parameterValues.Length != 1)
            {
                throw new ArgumentException($"The number of arguments must be 1. ({nameof(__coverpage)})");
            }

            var entity = parameterValues[0] as IItem;

            if (entity == null)
            {
                throw new ArgumentException($"First parameter is null or can't be converted to IItem. ({nameof(__coverpage)})");
            }

            var entityFacet = _contextToken.Context.Rules.DetermineFacet(entity);
            var context = ContextToken.CreateContextToken(entityFacet, _contextToken.Context, view: entityFacet.Type.FacetViews["DocumentContent"]);
            var entityProxy = ProxyBase.Get(_contextToken.Context, entity);
            
            //return value
            var rootList = new ArrayList();

            //fetch chapter within entity cover page
            var coverPage = context.FacetView.DataSource.GetProxies(context, entityProxy).FirstOrDefault(x => x.PrimaryEntityType.Key == "OTX_DOC_CONTENT_COVER_PAGE");
            if (coverPage == null) 
                return rootList;

            //add all subordinate entities of chapter to rout list with depth info
            foreach(var (proxy, depth) in DocumentHierarchySearch(coverPage, context, 0))
            {
                ArrayList cpList = new ArrayList() { proxy.ElementType.Name, proxy.PrimaryEntity, depth };
                rootList.Add(cpList);
            }

            return rootList;
        }

        /// <summary>
        /// Flattens the item's whole document hierarchy in reading order, except cover page
        /// subtrees, into ArrayLists of [element type name, entity, depth]. For example, a chapter
        /// A holding a section B yields [A-type, A, 0] then [B-type, B, 1].
        /// </summary>
        private object __documentcontent(object[] parameterValues)
        {
            if (parameterValues.Length != 1)
            {
                throw new ArgumentException($"The number of arguments must be 1. ({nameof(__documentcontent)})");
            }

            var entity = parameterValues[0] as IItem;

            if (entity == null)
            {
                throw new ArgumentException($"First parameter is null or can't be converted to IItem. ({nameof(__documentcontent)})");
            }
            var entityFacet = _contextToken.Context.Rules.DetermineFacet(entity);
            var context = ContextToken.CreateContextToken(entityFacet, _contextToken.Context, view: entityFacet.Type.FacetViews["DocumentContent"]);
            var entityProxy = ProxyBase.Get(_contextToken.Context, entity);
            var rootList = new ArrayList();

            foreach (var (proxy, depth) in DocumentHierarchySearch(entityProxy, context, 0))
            {
                ArrayList cpList = new ArrayList() { proxy.ElementType.Name, proxy.PrimaryEntity, depth };
                rootList.Add(cpList);
            }
            return rootList;
        }

        /// <summary>
        /// Builds one table row in which every element of the hierarchy becomes a column. This
        /// includes elements at every depth, not just direct children.
        /// </summary>
        private object __documentsectioncontent(object[] parameterValues)
        {
            if (parameterValues.Length != 1)
            {
                throw new ArgumentException($"The number of arguments must be 1. ({nameof(__documentsectioncontent)})");
            }

            var entity = parameterValues[0] as IItem;

            if (entity == null)
            {
                throw new ArgumentException($"First parameter is null or can't be converted to IItem. ({nameof(__documentsectioncontent)})");
            }

            var entityFacet = _contextToken.Context.Rules.DetermineFacet(entity);
            var context = ContextToken.CreateContextToken(entityFacet, _contextToken.Context, view: entityFacet.Type.FacetViews["DocumentContent"]);
            var entityProxy = ProxyBase.Get(_contextToken.Context, entity);

            var row = __rowcreate(new object[0]);
            // The walk is materialized because its Count sets the column widths. Enumerating the
            // iterator again would also query the data source again.
            var hierarchy = DocumentHierarchySearch(entityProxy, context, 0).ToList();
            // Columns are numbered from 1, so the right edges step evenly up to the last cell.
            // With three elements and a width of 10625 they are 3541, 7082 and 10623.
            int currentColumn = 1;

            //add cells, each represents one snippet
            foreach (var (proxy, depth) in hierarchy)
            {
                CreateCellForSnippet(proxy, row, currentColumn++, hierarchy.Count);
            }
            // write row in table - or: never if no columns
            return __rowwrite(new[] { row });
        }


        /// <summary>
        /// Reads the origin key stored in the root entity's ATX_DOCUMENT_CONTENT relation attribute
        /// and loads that item from storage.
        /// </summary>
        private object __getdocumentcontentroot(object[] parameterValues)
        {
            if (parameterValues.Length != 1)
            {
                throw new ArgumentException($"The number of arguments must be 1. ({nameof(__getdocumentcontentroot)})");
            }

            var rootEntity = parameterValues[0] as IEntity;

            if (rootEntity == null)
            {
                throw new ArgumentException($"First parameter is null or can't be converted to IEntity. ({nameof(__getdocumentcontentroot)})");
            }

            string chapterOriginKey = RelatedEntitiesContext.GetOriginKey(rootEntity, "ATX_DOCUMENT_CONTENT", CultureInfo.InvariantCulture);
            return _contextToken.Context.Storage.LoadByOriginKey<IItem>(chapterOriginKey);
        }

        /// <summary>
        /// Accepts either 2 arguments or 4 arguments, where the extra two are width and height
        /// converted to a SizeF. Only the first link of the attribute is used, and its bytes are
        /// fetched through the resolved file protocol by locator. An empty or missing attribute, or
        /// an unknown protocol, returns an empty string instead of an image.
        /// </summary>
        private object __imagefromlinkattribute(object[] parameterValues)
        {
            if (parameterValues.Length != 2 && parameterValues.Length != 4)
                throw new ArgumentException($"The number of arguments must be 4. ({nameof(__imagefromlinkattribute)})");

            var entity = parameterValues[0] as IEntity;
            if (entity == null)
                throw new ArgumentException($"First parameter is null or can't be converted to IEntity. ({nameof(__imagefromlinkattribute)})");

            var linkAttribute = parameterValues[1] as string;
            if (linkAttribute == null)
                throw new ArgumentException($"Second parameter is null or can't be converted to string. ({nameof(__imagefromlinkattribute)})");

            System.Drawing.SizeF? size = null;
            if (parameterValues.Length == 4)
            {
                float width = Convert.ToSingle(parameterValues[2]);
                float height = Convert.ToSingle(parameterValues[3]);
                size = new System.Drawing.SizeF(width, height);
            }

            var attributeValue = entity.GetAttributeValue<LinksValue>(linkAttribute, CultureInfo.InvariantCulture);

            if (attributeValue == null || attributeValue.Links.IsEmpty())
                return String.Empty;

            var link = attributeValue.Links.First();

            IFileProtocol fileProtocol;
            if (!_contextToken.Context.FileProtocols.TryGetProtocol(link.FileProtocolKey, out fileProtocol))
                return String.Empty;
            
            return GetImagePre(fileProtocol.GetAsBytes(link.Locator), size);
        }

        /// <summary>
        /// Replaces the suffix only when the text ends with it, and only once. For example,
        /// ("report.tmp", ".tmp", ".rtf") gives "report.rtf", while text without the suffix is
        /// returned unchanged.
        /// </summary>
        private static string replaceSuffix(string text, string suffix, string replace)
        {
            if (text.EndsWith(suffix))
            {
                return $"{text.Substring(0, text.Length - suffix.Length)}{replace}";
            }
            return text;
        }

        
        /// <summary>
        /// Returns the folder's child folders as an ArrayList. A null or non-folder argument throws
        /// ArgumentException.
        /// </summary>
        private static object __containedfolder(object[] parameterValues)
        {
            if (parameterValues.Length != 1)
                throw new ArgumentException($"The number of arguments must be 1. ({nameof(__containedfolder).Substring(2)})");

            if (parameterValues.First() is IFolder)
            {
                var folder = (parameterValues.First() as IFolder);

                // Wenn das erste Argument ein Modell oder ein Ordner ist
                return new ArrayList(folder.GetChildFolders().AsReadOnly());
            }
            throw new ArgumentException($"First parameter is null or can't be converted to IFolder. ({nameof(__containedfolder).Substring(2)})");
        }

        /// <summary>
        /// With one argument this returns all shapes of the diagram. A second argument selects
        /// shapes in one of three ways: an IItem matches shapes showing that item, an ArrayList
        /// matches shapes whose Type or custom type equals any listed string, and anything else is
        /// compared through its ToString.
        /// </summary>
        private static object __containedshapes(object[] parameterValues)
        {
            if (parameterValues.Length < 1 || parameterValues.Length > 2)
                throw new ArgumentException($"The number of arguments must be 1 or 2. ({nameof(__containedshapes).Substring(2)})");

            var diagram = parameterValues[0] as IDiagram;

            if (diagram == null)
                throw new ArgumentException($"First parameter is null or can't be converted to IDiagram. ({nameof(__containedshapes).Substring(2)})");

            if (parameterValues.Length == 2)
            {
                if (parameterValues[1] is IItem)
                {
                    var spIds = new ArrayList();
                    foreach (var shape in diagram.GetShapes())
                    {
                        // Matching uses primary key comparison rather than reference equality, so
                        // a different object instance for the same stored item still matches.
                        if (shape.Item.PrimaryKey.CompareTo(((IStorable)(parameterValues[1] as IItem)).PrimaryKey) == 0)
                            spIds.Add(shape);
                    }
                    return spIds;
                }

                if (parameterValues[1] is ArrayList)
                {
                    var argumentArray = parameterValues[1] as ArrayList;
                    var spIds = new ArrayList();

                    // The lists are matched one argument after another, so a shape matching two
                    // entries is added twice. Within one entry, the else-if adds a shape only once
                    // even when both its Type and custom type match.
                    foreach (string arg in argumentArray)
                    {
                        foreach (var shape in diagram.GetShapes())
                        {
                            if (shape.Type == arg)
                                spIds.Add(shape);
                            else
                            if (shape.GetCustomType() == arg)
                                spIds.Add(shape);
                        }
                    }
                    return spIds;
                }

                var spIds2 = new ArrayList();
                foreach (var shape in diagram.GetShapes())
                {
                    if (shape.Type == parameterValues[1].ToString())
                        spIds2.Add(shape);
                    else
                    if (shape.GetCustomType() == parameterValues[1].ToString())
                        spIds2.Add(shape);

                }
                return spIds2;

            }

            return new ArrayList(diagram.GetShapes().AsReadOnly());
        }

        /// <summary>
        /// Returns the entity's origin key. The error message tells null apart from a wrong type by
        /// naming the actual runtime type.
        /// </summary>
        private static object __entitykey(object[] parameterValues)
        {
            if (parameterValues.Length != 1)
            {
                throw new ArgumentException($"The number of arguments must be 1. ({nameof(__entitykey).Substring(2)})");
            }

            if (parameterValues[0] is IEntity)
            {
                return (parameterValues[0] as IEntity).OriginKey;
            }
            throw new ArgumentException($"First parameter {((parameterValues[0] == null) ? "is null" : $"'{parameterValues[0].GetType().Name}' can't be converted to IEntity")}. ({nameof(__entitykey).Substring(2)})");
        }

        /// <summary>
        /// Returns entity.Type unless a second argument converts to true. In that case it returns
        /// the custom type, checking IDiagram first, then IShape, then IItem, so the first matching
        /// interface wins. An entity that is none of these yields an empty string.
        /// </summary>
        private static object __entitytype(object[] parameterValues)
        {
            if (parameterValues.Length < 1 || parameterValues.Length > 2)
                throw new ArgumentException($"The number of arguments must be 1 or 2. ({nameof(__entitytype).Substring(2)})");

            var entity = parameterValues[0] as IEntity;

            if (entity != null)
            {
                if (parameterValues.Length <= 1 || !Convert.ToBoolean(parameterValues[1]))
                    return entity.Type;

                var diagram = parameterValues[0] as IDiagram;
                if (diagram != null)
                    return diagram.GetCustomType();

                var shape = parameterValues[0] as IShape;
                if (shape != null)
                    return shape.GetCustomType();

                var item = parameterValues[0] as IItem;
                if (item != null)
                    return item.GetCustomType();

                return String.Empty;
            }
            throw new ArgumentException($"First parameter is null or can't be converted to IEntity. ({nameof(__entitytype).Substring(2)})");
        }
    }
}
