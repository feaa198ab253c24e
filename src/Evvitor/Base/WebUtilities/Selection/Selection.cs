/*
 * Builds the set of diagrams and object items to export and turns it, with the web export
 * configuration, into page requests. ReadSelection is the only way to create a Selection. It takes
 * cultures from the lcids parameter and origin keys from a stream, optionally expanded by a
 * configured ISelectionProvider. When no key list results, it takes every diagram and object item
 * passing a configured ISelectionFilter or the ignored-type settings. The result lives in
 * ExpandedSelection, keyed by origin key. WriteSelectionRequests then expands page patterns per
 * selected entity and per culture and writes one tab-separated line per request.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using static Evvitor.Base.Framework.FrameworkServices.ExternalServices;

namespace Evvitor.Base.WebUtilities.Selection
{
  public sealed class Selection
  {
    /// <summary>
    /// These placeholders are substituted in page names, query strings and rewrite paths by
    /// WriteSelectionRequests. {data} is only replaced in rewrite paths.
    /// </summary>
    internal const string DataPlaceholder = "{data}";
    internal const string GuidPlaceholder = "{guid}";
    internal const string LcidPlaceholder = "{lcid}";
    internal const string SubstitutionGuidPlaceholder = "{substitutionGuid}";

    /// <summary>
    /// This is the kind of a selected entity. Its member names are also matched against task ids,
    /// so a task id of Diagram or Diagram_ followed by anything targets diagrams.
    /// </summary>
    internal enum EntityType
    {
      Diagram,
      Object
    }

    /// <summary>
    /// Holds one page pattern (request name, query string, rewrite path) plus the filters that
    /// decide which selected entities it is resolved for. Only the unresolved pattern carries
    /// filters. Resolved copies hold just the three strings.
    /// </summary>
    internal sealed class PatternInfo
    {
      internal string[] MaintainedAttributeFilter { get; set; }
      internal string NamePattern { get; set; }
      internal string QueryPattern { get; set; }
      internal string RewritePattern { get; set; }
      internal string SubstitutionGuidFilter { get; set; }
      internal string[] TypeFilter { get; set; }
      /// <summary>
      /// Loads the entity by origin key. It returns true when no attribute filter is set. Otherwise
      /// it returns true as soon as any listed attribute exists in the current UI culture or,
      /// failing that, in the invariant culture, and false when none does.
      /// </summary>
      internal bool IsMaintainedAttributeValid(string entitiyKey, EntityType? entityType)
      {
        bool isMaintained = false;
        var primaryKey = WebApplication.Current.StorageContext.Storage.GetPrimaryKeyByOriginKey(entitiyKey.ToString());
        IEntity loadedEntity = null;

        if (primaryKey != null)
        {
          loadedEntity = primaryKey.Load() as IEntity;
        }

        if (MaintainedAttributeFilter == null || MaintainedAttributeFilter.Length < 1)
        {
          return true;
        }

        foreach (string maintainedAttribute in MaintainedAttributeFilter)
        {
          IAttribute localizedName = loadedEntity.GetAttribute(maintainedAttribute, CultureInfo.CurrentUICulture);

          if (localizedName == null)
          {
            localizedName = loadedEntity.GetAttribute(maintainedAttribute, CultureInfo.InvariantCulture);
          }

          if (localizedName != null)
          {
            isMaintained = true;
            return isMaintained;
          }
        }

        return isMaintained;
      }

      /// <summary>
      /// Splits the value of the attribute named by SubstitutionGuidFilter on spaces and keeps
      /// distinct values in first-seen order, so "a b a" gives [a, b]. It returns false with an
      /// empty list when no filter is set, the key does not resolve or the entity lacks the
      /// attribute. The caller then resolves the pattern once without a substitution value.
      /// </summary>
      internal bool IsSubstitutionGuidValid(string entitiyKey, EntityType? entityType, out List<string> substitutionGuids)
      {
        bool IsValid = false;
        substitutionGuids = new List<string>();
        if (SubstitutionGuidFilter == null || SubstitutionGuidFilter.Length < 1)
        {
          return false;
        }

        var primaryKey = WebApplication.Current.StorageContext.Storage.GetPrimaryKeyByOriginKey(entitiyKey.ToString());
        IEntity loadedEntity = null;
        if (primaryKey != null)
        {
          loadedEntity = primaryKey.Load() as IEntity;
          if (loadedEntity != null)
          {
            IAttribute substitutionGuidAttribute = loadedEntity.GetAttribute(SubstitutionGuidFilter, CultureInfo.InvariantCulture);
            if (substitutionGuidAttribute != null)
            {
              string[] guids = substitutionGuidAttribute.Value.ToString().Trim().Split(' ');
              if (guids != null)
              {
                for (int i = 0; i < guids.Length; i++)
                {
                  if (!substitutionGuids.Contains(guids[i]))
                  {
                    substitutionGuids.Add(guids[i]);
                  }
                }

                IsValid = true;
              }
            }
          }
        }

        return IsValid;
      }

      /// <summary>
      /// An unset or empty type filter accepts every type. Otherwise the type must equal one entry
      /// exactly, with case sensitivity.
      /// </summary>
      internal bool IsTypeValid(string type)
      {
        if (this.TypeFilter == null || this.TypeFilter.Length < 1)
        {
          return true;
        }

        return Array.Exists(this.TypeFilter, t => t == type);
      }
    }

    /// <summary>
    /// One output line holds the request URL, the target file path relative to the export folder,
    /// and an optional flag written as a third column.
    /// </summary>
    internal sealed class RequestInfo
    {
      /// <summary>
      /// A null URL throws. A null path becomes empty, and the flag starts empty, so no third
      /// column is written unless it is set later.
      /// </summary>
      internal RequestInfo(string requestUrl, string relativeFilePath)
      {
        if (requestUrl == null)
        {
          throw new ArgumentNullException();
        }

        RequestUrl = requestUrl;
        RelativeFilePath = (relativeFilePath ?? string.Empty);
        RequestFlag = string.Empty;
      }

      internal string RelativeFilePath { get; private set; }
      internal string RequestFlag { get; set; }
      internal string RequestUrl { get; private set; }
    }

    /// <summary>
    /// Instances come only from ReadSelection, which fills ExpandedSelection after construction.
    /// </summary>
    private Selection(NameValueCollection requestParams)
    {
      Cultures = new ReadOnlyCollection<CultureInfo>(GetSelectedCultures(requestParams));
      ExpandedSelection = new Dictionary<string, Tuple<EntityType, string>>();
    }

    public ReadOnlyCollection<CultureInfo> Cultures { get; private set; }

    public bool IsEmpty => this.ExpandedSelection.Count > 0;

    /// <summary>
    /// Entries are keyed by entity origin key, so an entity added twice keeps one entry holding the
    /// last kind and type. The type string is what page type filters compare against.
    /// </summary>
    internal Dictionary<string, Tuple<EntityType, string>> ExpandedSelection { get; private set; }

    public static Selection ReadSelection(NameValueCollection requestParams, Stream stream, bool expandSelection = true)
    {
      Selection selection = new Selection(requestParams);

      // The first selection read fixes the application's SelectedCultures. Later calls leave an
      // already set list untouched, even when their lcids differ.
      if (selection != null && selection.Cultures != null)
      {
        if (WebApplication.Current.SelectedCultures == null)
        {
          WebApplication.Current.SelectedCultures = selection.Cultures.ToList();
        }
      }

      // Without a readable stream or a valid storage, the selection keeps only its cultures and
      // ExpandedSelection stays empty.
      if (stream != null && stream.CanRead && WebApplication.Current.StorageContext.IsValid)
      {
        List<string> expandedSelection = null;

        // With BeforeExportRemoveEmptyDiagrams, diagrams without shapes are deleted from storage
        // before anything is selected. Otherwise, with HideEmptyDiagrams, they are kept but get
        // the configured hide attribute set to true.
        if (WebApplication.Current.Properties.BeforeExportRemoveEmptyDiagrams)
        {
          IEnumerable<IDiagram> diagrams = WebApplication.Current.StorageContext.Storage.GetAllDiagrams().OfType<IDiagram>();
          foreach (var diagram in diagrams)
          {
            if (diagram.GetShapes().IsEmpty())
            {
              diagram.Storage.Delete(diagram.PrimaryKey);
            }
          }
        }
        else
        {
          if (WebApplication.Current.Properties.HideEmptyDiagrams)
          {
            IEnumerable<IDiagram> diagrams = WebApplication.Current.StorageContext.Storage.GetAllDiagrams().OfType<IDiagram>();
            foreach (var diagram in diagrams)
            {
              if (diagram.GetShapes().IsEmpty())
              {
                diagram.SetAttributeValue(WebApplication.Current.Properties.HideEmptyDiagramsAttribute, true);
              }
            }
          }
        }
        

        try
        {
          List<string> simpleSelection = new List<string>();
          // Each non-empty line of the stream is one origin key. Disposing the reader also closes
          // the caller's stream.
          using (StreamReader reader = new StreamReader(stream))
          {
            while (!reader.EndOfStream)
            {
              string line = reader.ReadLine();
              if (!string.IsNullOrEmpty(line))
              {
                simpleSelection.Add(line);
              }
            }
          }

          // When expansion is requested but no provider can be created, expandedSelection stays
          // null and the all-entities branch below runs. Without expansion the raw keys are used
          // as they are, so an empty stream then selects nothing.
          if (expandSelection)
          {
            ISelectionProvider selectionProvider = CreateSelectionProvider();
            if (selectionProvider != null)
            {
              expandedSelection = new List<string>();
              // A null result from the provider counts as an empty list, which selects nothing
              // rather than everything.
              expandedSelection.AddRange(selectionProvider.ExpandSelection(simpleSelection) ?? new string[0]);
            }
          }
          else
          {
            expandedSelection = simpleSelection;
          }
        }
        catch (Exception e)
        {
          // A failure is logged and does not propagate. If it happened before a list was assigned,
          // expandedSelection is still null, which also leads to the all-entities branch.
          WebApplication.Current.EventLog.LogEvent(typeof(Selection), TraceEventType.Warning, 0, "{0}", e.Message);
          WebApplication.Current.EventLog.LogEvent(typeof(Selection), TraceEventType.Verbose, 0, "{0}", e.StackTrace);
        }

        // Keys that do not resolve to an entity are dropped, as are entities that are neither
        // diagrams nor object items. Entries are keyed by the loaded entity's own origin key.
        if (expandedSelection != null)
        {
          foreach (string key in expandedSelection)
          {
            IPrimaryKey pk = WebApplication.Current.StorageContext.Storage.GetPrimaryKeyByOriginKey(key);
            IEntity entity = pk != null ? pk.Load() as IEntity : null;

            if (entity != null)
            {
              if (entity is IDiagram)
              {
                selection.ExpandedSelection[entity.OriginKey] = new Tuple<EntityType, string>(EntityType.Diagram, entity.Type);
              }
              else
                if (entity is IItem && (entity as IItem).IsObjectItem())
                {
                  selection.ExpandedSelection[entity.OriginKey] = new Tuple<EntityType, string>(EntityType.Object, entity.Type);
                }
            }
          }
        }
        else
        {
          // With no key list, every diagram and object item that has an origin key is a candidate.
          // A configured ISelectionFilter decides per origin key, and only when none could be
          // created do the ignored-type lists apply.
          ISelectionFilter selectionFilter = null;

          try
          {
            selectionFilter = CreateSelectionFilter();
          }
          catch (Exception e)
          {
            WebApplication.Current.EventLog.LogEvent(typeof(Selection), TraceEventType.Warning, 0, "{0}", e.Message);
            WebApplication.Current.EventLog.LogEvent(typeof(Selection), TraceEventType.Verbose, 0, "{0}", e.StackTrace);
          }

          // WebExport:IgnoredDiagramTypes is split on commas and spaces, so "A, B" gives [A, B]. A
          // missing property ignores nothing.
          var ignoredDiagramTypes = new List<string>(WebApplication.Current.Properties.GetProperty("WebExport:IgnoredDiagramTypes", string.Empty).Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries));
          Predicate<IDiagram> defaultDiagramPredicate = delegate (IDiagram diagram)
          {
            return diagram != null && !ignoredDiagramTypes.Contains(diagram.Type);
          };

          IEnumerable<IEntity> diagramEntities = WebApplication.Current.StorageContext.Storage.GetAllDiagrams();
          foreach (IEntity diagramEnity in diagramEntities)
          {
            if (!string.IsNullOrEmpty(diagramEnity.OriginKey))
            {
              // && binds tighter than ||, so this reads as (no filter and the default predicate
              // passes) or (a filter exists and includes the key).
              if (selectionFilter == null && defaultDiagramPredicate(diagramEnity as IDiagram) || selectionFilter != null && selectionFilter.Include(diagramEnity.OriginKey))
              {
                selection.ExpandedSelection[diagramEnity.OriginKey] = new Tuple<EntityType, string>(EntityType.Diagram, (diagramEnity as IDiagram).Type);
              }
            }            
          }

          // WebExport:IgnoredItemTypes is parsed the same way and applies to object items.
          var ignoredItemTypes = new List<string>(WebApplication.Current.Properties.GetProperty("WebExport:IgnoredItemTypes", string.Empty).Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries));
          Predicate<IItem> defaultItemPredicate = delegate (IItem item)
          {
            return item != null && !ignoredItemTypes.Contains(item.Type);
          };

          IEnumerable<IEntity> objectEntities = WebApplication.Current.StorageContext.Storage.GetAllObjectItems();
          foreach (IEntity objectEntity in objectEntities)
          {
            if (!string.IsNullOrEmpty(objectEntity.OriginKey))
            {
              if ((selectionFilter == null && defaultItemPredicate(objectEntity as IItem)) || (selectionFilter != null && selectionFilter.Include(objectEntity.OriginKey)))
              {
                selection.ExpandedSelection[objectEntity.OriginKey] = new Tuple<EntityType, string>(EntityType.Object, (objectEntity as IItem).Type);
              }
            }
          }

          // Configured SelectionFilterElements are added regardless of the filter result. An
          // element that is neither a diagram nor an item is stored as Object with an empty type.
          if ((WebApplication.Current.Properties.SelectionFilterElements != null) && (WebApplication.Current.Properties.SelectionFilterElements.Count() > 0))
          {
            foreach (IEntity filterElement in WebApplication.Current.Properties.SelectionFilterElements)
            {
              EntityType entityType = filterElement is IDiagram ? EntityType.Diagram : EntityType.Object;
              string type = filterElement is IDiagram ? (filterElement as IDiagram).Type :
                            filterElement is IItem ? (filterElement as IItem).Type : string.Empty;
              selection.ExpandedSelection[filterElement.OriginKey] = new Tuple<EntityType, string>(entityType, type);
            }
          }
        }
      }
      
      return selection;
    }

    /// <summary>
    /// Creates the filter from the type name in the SelectionFilter property through its
    /// parameterless constructor. It returns null when the property is empty, the type cannot be
    /// resolved, the type does not implement ISelectionFilter, or construction throws; a throw is
    /// also logged.
    /// </summary>
    private static ISelectionFilter CreateSelectionFilter()
    {
      try
      {
        string typeString = WebApplication.Current.Properties.GetProperty("SelectionFilter", null);
        if (!string.IsNullOrEmpty(typeString))
        {
          Type type = Type.GetType(typeString);
          if (type != null)
          {
            return Activator.CreateInstance(type) as ISelectionFilter;
          }
        }
      }
      catch (Exception e)
      {
        SystemEventLog.LogEvent(typeof(Selection), TraceEventType.Warning, 0, "Error creating selection filter: {0}", e.Message);
        SystemEventLog.LogEvent(typeof(Selection), TraceEventType.Verbose, 0, "{0}", e.StackTrace);
      }

      return null;
    }

    /// <summary>
    /// Uses the same lookup as CreateSelectionFilter, reading the SelectionProvider property and
    /// casting to ISelectionProvider.
    /// </summary>
    private static ISelectionProvider CreateSelectionProvider()
    {
      try
      {
        string typeString = WebApplication.Current.Properties.GetProperty("SelectionProvider", null);
        if (!string.IsNullOrEmpty(typeString))
        {
          Type type = Type.GetType(typeString);
          if (type != null)
          {
            return Activator.CreateInstance(type) as ISelectionProvider;
          }
        }
      }
      catch (Exception e)
      {
        SystemEventLog.LogEvent(typeof(Selection), TraceEventType.Warning, 0, "Error creating selection provider: {0}", e.Message);
        SystemEventLog.LogEvent(typeof(Selection), TraceEventType.Verbose, 0, "{0}", e.StackTrace);
      }

      return null;
    }

    /// <summary>
    /// Parses lcids as numbers separated by '+' or a space, so "1031+1033" gives two cultures.
    /// Empty parts, non-numbers and 0 are skipped, and a missing parameter gives an empty list. A
    /// non-zero number with no matching culture makes GetCultureInfo throw, which escapes through
    /// the constructor out of ReadSelection.
    /// </summary>
    private static List<CultureInfo> GetSelectedCultures(NameValueCollection requestParams)
    {
      List<CultureInfo> cultures = new List<CultureInfo>();
      if (requestParams != null)
      {
        string lcids = requestParams["lcids"];

        if (!string.IsNullOrEmpty(lcids))
        {
          foreach (string key in lcids.Split(new char[] { '+', ' ' }))
          {
            int lcid = 0;
            if (int.TryParse(key, out lcid) && (lcid != 0))
            {
              cultures.Add(CultureInfo.GetCultureInfo(lcid));
            }
          }
        }
      }

      return cultures;
    }

    private static List<string> ResolveResourcePattern(string pattern)
    {
      List<string> resolvedFiles = new List<string>();
      try
      {
        // Searches the application root and all subfolders for files matching the pattern. Hidden
        // files are skipped, and each path is made relative to the root by cutting off the root's
        // length, so a file css\a.css under the root comes back as css\a.css. If an error occurs,
        // it is logged and the files collected before it are still returned.
        string[] pathNames = Directory.GetFiles(HttpRuntime.AppDomainAppPath, pattern, SearchOption.AllDirectories);
        for (int i = 0; i < pathNames.Length; ++i)
        {
          if ((File.GetAttributes(pathNames[i]) & FileAttributes.Hidden) != FileAttributes.Hidden)
          {
            resolvedFiles.Add(pathNames[i].Remove(0, HttpRuntime.AppDomainAppPath.Length));
          }
        }
      }
      catch (Exception e)
      {
        WebApplication.Current.EventLog.LogEvent(typeof(Selection), TraceEventType.Warning, 0, "{0}", e.Message);
        WebApplication.Current.EventLog.LogEvent(typeof(Selection), TraceEventType.Verbose, 0, "{0}", e.StackTrace);
      }
      return resolvedFiles;
    }

    public bool IsInSelection(string originKey)
    {
      // This is an exact, case-sensitive dictionary lookup on the origin key.
      return this.ExpandedSelection.ContainsKey(originKey);
    }

    /// <summary>
    /// Nothing is written when writer is null. No requests are produced when the selection is empty
    /// or no web export configuration exists. Requests come in this order: copy tasks, then rename
    /// copy tasks, then each task's pages.
    /// </summary>
    public void WriteSelectionRequests(TextWriter writer, string rawDataRequestUrlPattern = null, string exportSubFolderName = null)
    {
      List<RequestInfo> requests = new List<RequestInfo>();
      // Normalizes the subfolder to backslashes with one trailing backslash, so "out/web" becomes
      // out\web\ and can be prefixed directly to relative paths. An empty value stays empty.
      exportSubFolderName = (exportSubFolderName ?? string.Empty).Trim();
      exportSubFolderName = exportSubFolderName.Replace('/', '\\');
      if (!string.IsNullOrEmpty(exportSubFolderName) && !exportSubFolderName.EndsWith(@"\"))
      {
        exportSubFolderName += @"\";
      }

      if ((this.ExpandedSelection.Count > 0) && (WebApplication.Current.WebExport != null))
      {
        //CopyTask
        foreach (WebUtilities.Configuration.RawDataElement copyTask in WebApplication.Current.WebExport.CopyTask)
        {
          foreach (string pathName in ResolveResourcePattern(copyTask.Pattern))
          {
            // File paths become URLs with forward slashes. With a raw-data pattern, the path is
            // made app-relative and escaped into the pattern's {path} slot. For example, css\a.css
            // becomes ~/css/a.css and is inserted as ~%2Fcss%2Fa.css.
            string requestUrl = pathName.Replace("\\", "/");
            if (!string.IsNullOrEmpty(rawDataRequestUrlPattern))
            {
              if (!(requestUrl.StartsWith(@"/") || requestUrl.StartsWith(@"~")))
              {
                requestUrl = @"~/" + requestUrl;
              }

              requestUrl = rawDataRequestUrlPattern.Replace("{path}", Uri.EscapeDataString(requestUrl));
            }

            // Copied files keep their relative path under the subfolder and are flagged PRIO.
            var resource = new RequestInfo(requestUrl, exportSubFolderName + pathName)
            {
              RequestFlag = "PRIO"
            };

            requests.Add(resource);
          }
        }

        //RenameCopyTask
        foreach (WebUtilities.Configuration.RenameRawDataElement copyTask in WebApplication.Current.WebExport.RenameCopyTask)
        {
          foreach (string pathName in ResolveResourcePattern(copyTask.Source))
          {
            string requestUrl = pathName.Replace("\\", "/");
            if (!string.IsNullOrEmpty(rawDataRequestUrlPattern))
            {
              if (!(requestUrl.StartsWith(@"/") || requestUrl.StartsWith(@"~")))
              {
                requestUrl = @"~/" + requestUrl;
              }

              requestUrl = rawDataRequestUrlPattern.Replace("{path}", Uri.EscapeDataString(requestUrl));
            }

            // Renamed copies are written to the configured target instead of their own relative
            // path.
            var resource = new RequestInfo(requestUrl, exportSubFolderName + copyTask.Target)
            {
              RequestFlag = "PRIO"
            };

            requests.Add(resource);

            // Only the first file matching the source pattern is used, since every match would map
            // to the same target.
            break;
          }
        }

        foreach (WebUtilities.Configuration.TaskElement task in WebApplication.Current.WebExport.Tasks)
        {
          EntityType? entityType = null;

          // A task id equal to an EntityType name, or starting with that name and an underscore
          // such as Object_Details, binds the task to that kind. Other tasks get null, and their
          // pages are not resolved per entity.
          foreach (string entityName in Enum.GetNames(typeof(EntityType)))
          {
            if (task.Id == entityName || task.Id.StartsWith(string.Format("{0}_", entityName)))
            {
              entityType = (EntityType)Enum.Parse(typeof(EntityType), entityName);
            }
          }

          foreach (WebUtilities.Configuration.PageElement page in task.Pages)
          {
            // A conditional page is skipped unless the property it names parses as true. A missing
            // or unparsable value counts as false.
            if (!string.IsNullOrEmpty(page.Conditional))
            {
              bool conditional = false;
              string boolStr = WebApplication.Current.Properties.GetProperty(page.Conditional, null);
              if (boolStr != null)
              {
                bool.TryParse(boolStr, out conditional);
              }

              if (!conditional)
              {
                continue;
              }
            }

            StringBuilder query = new StringBuilder();
            foreach (WebUtilities.Configuration.ParamElement param in page.Params)
            {
              // Params written as {id} inside the page name stay out of the query and are filled
              // in later by value. The rest are appended, so guid and lcid with empty values give
              // ?guid={guid}&lcid={lcid} for an entity-bound task.
              if (!page.Name.Contains("{" + param.Id + "}"))
              {
                if (query.Length == 0)
                {
                  query.Append("?");
                }
                else
                {
                  query.Append("&");
                }

                query.Append(param.Id);
                query.Append("=");

                //PLACEHOLDERS
                switch (param.Id)
                {
                  case "guid":
                    // An empty guid gets the placeholder only for entity-bound tasks. Otherwise
                    // the configured value, possibly empty, is appended as it is.
                    if (entityType != null && string.IsNullOrEmpty(param.Value))
                    {
                      query.Append(GuidPlaceholder);
                    }
                    else
                    {
                      query.Append(param.Value);
                    }
                    break;
                  case "lcid":
                    if (string.IsNullOrEmpty(param.Value))
                    {
                      query.Append(LcidPlaceholder);
                    }
                    else
                    {
                      query.Append(param.Value);
                    }
                    break;
                  case "substitutionGuid":
                    if (string.IsNullOrEmpty(param.Value))
                    {
                      query.Append(SubstitutionGuidPlaceholder);
                    }
                    else
                    {
                      query.Append(param.Value);
                    }
                    break;
                  default:
                    query.Append(param.Value);
                    break;
                }
              }
            }

            // This list starts with the page's unresolved pattern and its filters. Each stage
            // below replaces the list with its expansion.
            var preResolvePatternInfos = new List<PatternInfo>();
            preResolvePatternInfos.Add(new PatternInfo
            {
              NamePattern = page.Name,
              QueryPattern = query.ToString(),
              RewritePattern = page.Rewrite.Pattern,
              TypeFilter = page.GetTypeConditionals(),
              MaintainedAttributeFilter = page.GetMaintainedAttributeConditionalConditionals(),
              SubstitutionGuidFilter = page.GetSubstitutionGuidAttribute()
            });

            //프리 해소
            if (entityType != null)
            {
              // In this entity stage, a pattern mentioning {guid} in any part yields one copy per
              // selected entity of the task's kind that passes the type and maintained-attribute
              // filters. An entity with substitution values yields one copy per value instead. If
              // no entity qualifies, the page produces no request. Patterns without {guid} pass
              // through unchanged.
              List<PatternInfo> resolvedePatternInfos = new List<PatternInfo>();

              foreach (PatternInfo patternInfo in preResolvePatternInfos)
              {
                if (patternInfo.QueryPattern.Contains(GuidPlaceholder)
                 || patternInfo.NamePattern.Contains(GuidPlaceholder)
                 || patternInfo.RewritePattern.Contains(GuidPlaceholder))
                {
                  foreach (KeyValuePair<string, Tuple<EntityType, string>> pair in this.ExpandedSelection)
                  {
                    if (entityType == pair.Value.Item1 && patternInfo.IsTypeValid(pair.Value.Item2) && patternInfo.IsMaintainedAttributeValid(pair.Key, entityType))
                    {
                      List<string> substitutionGuids = new List<string>();
                      if (patternInfo.IsSubstitutionGuidValid(pair.Key, entityType, out substitutionGuids) && substitutionGuids.Count > 0)
                      {
                        foreach (string substitutionGuid in substitutionGuids)
                        {
                          PatternInfo resolvedPatternInfo = new PatternInfo();
                          // Name and query take the origin key in place of {guid}, while the
                          // rewrite path takes the substitution value for both placeholders.
                          resolvedPatternInfo.NamePattern = patternInfo.NamePattern.Replace(GuidPlaceholder, pair.Key).Replace(SubstitutionGuidPlaceholder, substitutionGuid);
                          resolvedPatternInfo.QueryPattern = patternInfo.QueryPattern.Replace(GuidPlaceholder, pair.Key).Replace(SubstitutionGuidPlaceholder, substitutionGuid);
                          resolvedPatternInfo.RewritePattern = patternInfo.RewritePattern.Replace(GuidPlaceholder, substitutionGuid).Replace(SubstitutionGuidPlaceholder, substitutionGuid);
                          resolvedePatternInfos.Add(resolvedPatternInfo);
                        }
                      }
                      else
                      {
                        // Without substitution values, {substitutionGuid} is removed from all
                        // three parts.
                        PatternInfo resolvedPatternInfo = new PatternInfo();
                        resolvedPatternInfo.NamePattern = patternInfo.NamePattern.Replace(GuidPlaceholder, pair.Key).Replace(SubstitutionGuidPlaceholder, string.Empty);
                        resolvedPatternInfo.QueryPattern = patternInfo.QueryPattern.Replace(GuidPlaceholder, pair.Key).Replace(SubstitutionGuidPlaceholder, string.Empty);
                        resolvedPatternInfo.RewritePattern = patternInfo.RewritePattern.Replace(GuidPlaceholder, pair.Key).Replace(SubstitutionGuidPlaceholder, string.Empty);
                        resolvedePatternInfos.Add(resolvedPatternInfo);
                      }
                    }
                  }
                }
                else
                {
                  resolvedePatternInfos.Add(patternInfo);
                }
              }

              preResolvePatternInfos = resolvedePatternInfos;
            }

            {
              // In this culture stage, patterns mentioning {lcid} are multiplied by the selected
              // cultures, so 2 entity copies with cultures 1031 and 1033 give 4 patterns. With no
              // cultures selected, such a pattern yields nothing.
              List<PatternInfo> resolvedePatternInfos = new List<PatternInfo>();

              foreach (PatternInfo patternInfo in preResolvePatternInfos)
              {
                if (patternInfo.QueryPattern.Contains(LcidPlaceholder)
                 || patternInfo.NamePattern.Contains(LcidPlaceholder)
                 || patternInfo.RewritePattern.Contains(LcidPlaceholder))
                {
                  foreach (CultureInfo culture in this.Cultures)
                  {
                    resolvedePatternInfos.Add(new PatternInfo
                    {
                      NamePattern = patternInfo.NamePattern.Replace(LcidPlaceholder, culture.LCID.ToString()),
                      QueryPattern = patternInfo.QueryPattern.Replace(LcidPlaceholder, culture.LCID.ToString()),
                      RewritePattern = patternInfo.RewritePattern.Replace(LcidPlaceholder, culture.LCID.ToString())
                    });
                  }
                }
                else
                {
                  resolvedePatternInfos.Add(patternInfo);
                }
              }

              preResolvePatternInfos = resolvedePatternInfos;
            }

            foreach (PatternInfo patternInfo in preResolvePatternInfos)
            {
              // Params with a non-blank value replace their {id} everywhere, which fills in the
              // params kept out of the query.
              foreach (WebUtilities.Configuration.ParamElement param in page.Params.Where(p => !string.IsNullOrWhiteSpace(p.Value)))
              {
                patternInfo.NamePattern = patternInfo.NamePattern.Replace("{" + param.Id + "}", param.Value);
                patternInfo.QueryPattern = patternInfo.QueryPattern.Replace("{" + param.Id + "}", param.Value);
                patternInfo.RewritePattern = patternInfo.RewritePattern.Replace("{" + param.Id + "}", param.Value);
              }

              // A rewrite path that starts with a slash or backslash is used as given, minus that
              // character. Otherwise {data} becomes the export subfolder name, and one leading
              // separator is then stripped again so the path stays relative.
              if (patternInfo.RewritePattern.StartsWith(@"/") || patternInfo.RewritePattern.StartsWith(@"\"))
              {
                patternInfo.RewritePattern = patternInfo.RewritePattern.Substring(1);
              }
              else
              {
                patternInfo.RewritePattern = patternInfo.RewritePattern.Replace(DataPlaceholder, WebApplication.ExportSubFolderName);
              }

              if (patternInfo.RewritePattern.StartsWith(@"/") || patternInfo.RewritePattern.StartsWith(@"\"))
              {
                patternInfo.RewritePattern = patternInfo.RewritePattern.Substring(1);
              }

              // The request URL is the resolved name followed by the query string. The page flag
              // decides whether a third column is written.
              var request = new RequestInfo(patternInfo.NamePattern + patternInfo.QueryPattern, patternInfo.RewritePattern)
              {
                RequestFlag = page.Flag
              };

              requests.Add(request);
            }
          }
        }
      }

      if (writer != null)
      {
        foreach (RequestInfo request in requests)
        {
          // Each line is the URL and the relative path separated by a tab, followed by a tab and
          // the flag when a flag is set.
          writer.WriteLine(string.IsNullOrEmpty(request.RequestFlag) ? "{0}\t{1}" : "{0}\t{1}\t{2}", request.RequestUrl, request.RelativeFilePath, request.RequestFlag);
        }
      }
    }
  }
}
