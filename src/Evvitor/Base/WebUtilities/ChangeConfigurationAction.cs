using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageValidator;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage.StorageCreation;
using Evvitor.Base.Framework.Utilities;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Evvitor.Base.WebUtilities
{
  public class ChangeConfigurationAction : IViewContentAction
  {
    private const string CONNECTION_TYPE_USE_TEMPLATE = "CTX_USE_TEMPLATE";

    public OperationDataResult<bool> CanExecute(FacetViewSelection selection)
    {
      //this modification method changes the configuration of the current storage, find out if this action is allowed for the selection
      if (selection?.Token.Role == Role.Administrator) { return false; } //if this is manage, this is not possible

      //get the context and item from the selection
      var context = selection.Token.Context;
      var item = selection.FacetView.DataSource.GetProxy(selection)?.PrimaryEntity;
      StorageMetaData storageMetaData = StorageMetaData.Get(context, item as IItem);
      // Only an item whose storage is already created, inside a storage collection context, can
      // have its configuration changed.
      if (!(context is IStorageCollectionContext) || storageMetaData is null || !storageMetaData.IsCreated)
      { return false; }
      return true;
    }

    public OperationDataResult<ViewContentActionResult> Execute(FacetViewSelection selection, IEnumerable<FacetViewSelection> dialogResult)
    {
      //this modification method changes the configuration of the current storage, find out if this action is allowed for the selection
      var item = selection.FacetView.DataSource.GetProxy(selection).PrimaryEntity;
      var actualSelectionItem = item as IItem;
      // Works on the application's current storage context, not the selection's context; an
      // invalid or non-collection context yields NoChanges.
      if (actualSelectionItem is null || !((WebApplication.Current.StorageContext as IStorageCollectionContext) is IStorageCollectionContext storageCollectionContext && storageCollectionContext.IsValid)) { return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.NoChanges); }


      var proxy = Framework.BusinessObjects.ProxyBase.Get(selection.Token.Context, item);
      var facet = storageCollectionContext.Rules.DetermineFacet(item);

      //get meta data
      StorageCollectionMetaData storageCollectionMetaData = storageCollectionContext.StorageCollectionMetaData;
      var storageContext = storageCollectionContext.GetStorageContext(item);
      // A closed storage cannot take a new template, so nothing is changed.
      if (storageContext is null || storageContext.IsClosed) { return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.NoChanges); }

      var storageSelectionService = ServiceLocator.Current.GetService<IStorageSelectionService>();
      // Requires a non-empty dialog result whose first entry resolves to a proxy, and a storage
      // that the selection service can resolve; otherwise nothing is changed.
      if (dialogResult.FirstOrDefault()?.FacetView.DataSource.GetProxy(dialogResult.FirstOrDefault().Token, dialogResult.FirstOrDefault().ContextKey) is null || !dialogResult.IsNotEmpty() || !storageSelectionService.TryGetStorage(storageCollectionMetaData, storageContext.StorageMetaData, out var newStorage))
      { return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.NoChanges, Resources.ConfigurationWasChanged); }
      // configItem is null when no chosen entry is a configuration template item.
      var templateName = GetNewTemplateName(dialogResult, storageCollectionContext, out IItem configItem);
      if (configItem is null) { return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.NoChanges); }
      var template = new EvvitorConfigurationTemplate(templateName);


      //now use the new template for the selection
      IItem connection = actualSelectionItem.GetTargetItems().FirstOrDefault(x => storageCollectionContext.Method.MethodEntryComparer.Equals(x.Type, CONNECTION_TYPE_USE_TEMPLATE) && x.GetTargetItems().Any(y => storageCollectionContext.Method.MethodEntryComparer.Equals(y.Type, "OTX_CONFIGURATION_TEMPLATE")));
      // Looks for an existing use-template relation from the selected item that already points at
      // a configuration template.
      if (connection is null)
      {
        // A new relation is stored before its type and source are set, so the storage holds it
        // when the template is linked.
        connection = storageCollectionContext.Storage.CreateTransientItem(ItemKind.CXN);
        storageCollectionContext.Storage.StoreWithDependencies(connection);
        connection.Type = CONNECTION_TYPE_USE_TEMPLATE;
        connection.AddSourceItem(actualSelectionItem);
      }
      else
      {
        //there can't be more than one connection between the items, so cleanup some schtuff here
        foreach (var target in connection.GetTargetItems())
        {
          connection.RemoveTargetItem(target);
        }
      }
      connection.AddTargetItem(configItem);

      var userService = ServiceLocator.Current.GetService<IUserService>();
      string currentUserName = userService?.CurrentUserName;
      var currentUserEntity = userService?.CurrentUserEntity;
      OperationDataResult<ViewContentActionResult> opResult = null;
      // The user and context services are registered again inside the new thread from values
      // captured here, because the work there needs the caller's user and this storage context.
      ThreadManager.RunInNewThread(() =>
      {
        ServiceLocator.Current.RegisterInstance<IUserService>(new FixedUserService(currentUserName, currentUserEntity));
        ServiceLocator.Current.RegisterInstance<IContextService>(new FixedContextService(storageContext, () => selection.Token.Role));
        List<OperationDataResult<IValidator>> validationResults = new List<OperationDataResult<IValidator>>();

        //make a change, because the hash is calculated to early!
        storageContext.ResetValidity();
        // IgnoreStorageHash is set because the storage hash would otherwise be computed before the
        // template change is seen.
        if (storageContext.TryApplyTemplate(template, new LoadTemplateContentOptions() { IgnoreStorageHash = true, ValidationResults = validationResults }) != true)
        {
          //in this case the compiled storage is not valid, depending on the result, show the report item
          var templateReportItemEntity = EvvitorConfigurationTemplateUtility.GetReportItem(storageContext.StorageMetaData);
          if (templateReportItemEntity == null) { opResult = new OperationDataResult<ViewContentActionResult>(null, OperationResultType.NoChanges); return; }
          // Links the report to the chosen template only once, so reopening the dialog adds no
          // duplicate connection.
          if (!templateReportItemEntity.IsConnected(configItem, CONNECTION_TYPE_USE_TEMPLATE)) { templateReportItemEntity.Connect(configItem); }

          //and show the dialog
          if (!selection.Token.Context.Facets.TryGetValue("StorageTemplates", out var templateFacet)) { opResult = new OperationDataResult<ViewContentActionResult>(null, OperationResultType.NoChanges); return; }
          if (!templateFacet.Type.FacetViews.TryGetValue("InsertConfigurationValidationReport", out var facetView)) { opResult = new OperationDataResult<ViewContentActionResult>(null, OperationResultType.NoChanges); return; }
          DialogInformation dialogInformation = new DialogInformation(new FacetViewSelection(new ContextToken(storageCollectionContext, selection.Token.Role, selection.Token.User, templateFacet, facetView, selection.Token.CancellationToken), templateReportItemEntity.OriginKey));
          // Naming this action makes the client run it again after the report dialog closes.
          dialogInformation.ActionDefinitionImplementation = typeof(ChangeConfigurationAction).AssemblyQualifiedName; //reload the action after the first dialog has been closed
          opResult = new OperationDataResult<ViewContentActionResult>(new ViewContentActionResult(null, null, null, null, false, null, false, false, dialogInformation), OperationResultType.Success);
          return;
        }
        //the storage can be correctly built, so commit everything
        storageContext.ResetValidity();
        storageContext.Compile();

        //all has been done, return some values
        FacetView defaultView = proxy.ElementType.DefaultView;
        var contextToken = new ContextToken(storageCollectionContext, selection.Token.Role, selection.Token.User, facet, defaultView, selection.Token.CancellationToken);
        // On success the caller is sent back to the item's default view with the
        // changed-configuration message.
        opResult = new OperationDataResult<ViewContentActionResult>(new ViewContentActionResult(null, StorageUtility.YieldThis(new FacetViewSelection(contextToken, proxy.Id)), null, null, false, null, false, false, null), OperationResultType.Success, Resources.ConfigurationWasChanged); //return this selection
      });
      // opResult is set by the thread body, so this relies on RunInNewThread finishing before it
      // returns.
      return opResult;
    }

    private static string GetNewTemplateName(IEnumerable<FacetViewSelection> dialogResult, IContext context, out IItem template)
    {
      //get the proxy
      var proxies = dialogResult.Select(x => x.FacetView.DataSource.GetProxy(x.Token, x.ContextKey));
      // try to find the template for the dialog
      var item = proxies.FirstOrDefault(x => context.Method.MethodEntryComparer.Equals(x.PrimaryEntity.Type, "OTX_CONFIGURATION_TEMPLATE"));
      template = item?.PrimaryEntity as IItem;
      // have we found anything?
      if (template is null) { return null; }
      // If the attribute is set use it. Otherwise fall back to the storage template's link stored in the attribute.
      var templateFilename = StorageUtility.GetAttributeValue<string>(template, "application/x-attribute.system-template-filename", CultureInfo.InvariantCulture);
      // An explicit template file name takes precedence over the storage template link.
      if (!string.IsNullOrWhiteSpace(templateFilename))
      {
        return templateFilename;
      }
      // With no link, the default link value is passed on to build the file name.
      var link = StorageUtility.GetAttributeValue<LinksValue>(template, "ATX_STORAGE_TEMPLATE")?.Links?.FirstOrDefault() ?? default;
      return FileSystemUtility.GetProtocolFilename(context.FileProtocols, link);
    }
  }
}
