/*
 * Moves favorites from the old per-user favorites diagram into a new favorite group owned by the
 * user. Users are restricted to four user types. Each user's favorites diagram is found through an
 * origin key stored in a user attribute. For each such diagram, a group is inserted through the
 * Favorites grid as the system user. Its creator and changer are then set to the owning user, and
 * it is named in every data culture. The group receives a copy of every favorite link. Finally the
 * old diagram and links are deleted and the user attribute is cleared. Everything is committed in
 * one transaction.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Web;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    /// <summary>
    /// Ensures that users based on new architecture (and old favorites architecture)
    /// get an own user group containing the links the have had before.
    /// </summary>
    class EnsureNewFavorites : CustomStorageOperationBase
    {
        private readonly IContext _context;
        private readonly bool _isRepair;
        /// <summary>
        /// These attributes are pointed at the owning user on each new group, so the group counts
        /// as the user's rather than the system user's.
        /// </summary>
        private readonly IEnumerable<string> _userSpecificAttributes = new List<string> {"AT_CRT_BY", "AT_CHNG_BY"};
        private readonly IEnumerable<string> _userTypes = new List<string> {"UTX_SAML_USER", "UTX_WebUser", "UTX_OAUTH_USER", "UTX_AUTH_USER"};

        public EnsureNewFavorites(IContext context, OperationSetting settings)
        {
            _context = context;
            if (settings != null)
            {
                // The repair setting only switches on the event log messages for users that are
                // skipped.
                _isRepair = settings.TryGetValue("IsRepair", out var repair) && repair.ValueToBool();
            }
        }

        public override bool Run(IStorage storage, ConverterOptions options)
        {
            var users = storage.GetAllUsers().Where(u => u.Type.In(_userTypes));
            // The system user comes from the application layer storage when available. Otherwise
            // it is looked up by a fixed origin key among the filtered users. Without one, nothing
            // is converted and Run returns false.
            var systemUser = (storage as ApplicationLayer.ApplicationLayerStorage)?.GetSystemUser();
            if (systemUser == null)
            {
                systemUser = users.FirstOrDefault(u => u.OriginKey == "a364f30b-a126-4a74-9e1a-1df87f2a6074");
            }

            if (systemUser == null)
            {
                return false;
            }

            using (var transaction = new TransactionScope(storage))
            {
                foreach (var user in users)
                {
                    // The origin key of the user's old favorites diagram. Users without one have
                    // nothing to migrate.
                    var attributeValue = RelatedEntitiesContext.GetOriginKey(user, FavoriteLinkGroup.UserRelatedEntitiesAttributeType);
                    if (string.IsNullOrEmpty(attributeValue))
                    {
                        if (_isRepair && options?.EventLog is { } eventLogEntry)
                        {
                            eventLogEntry.LogInformation(0, $"The user {user.Name} (Origin Key: {user.OriginKey}) has no favorite attribute information. No repair necessary.");
                        }
                        continue;
                    }

                    var diagram = storage.LoadByOriginKey<IDiagram>(attributeValue);
                    if (diagram == null)
                    {
                        if (_isRepair && options?.EventLog is { } eventLogEntry)
                        {
                            eventLogEntry.LogWarning(0, $"The user {user.Name} (Origin Key: {user.OriginKey}) has faulty favorite attribute information: Origin Key: {attributeValue} No repair possible.");
                        }
                        continue;
                    }

                    // A diagram of another type is left alone, and the user's attribute keeps
                    // pointing at it.
                    if (diagram.Type != FavoriteLinkGroup.DiagramType)
                    {
                        continue;
                    }


                    var favoritesFacet = _context.Rules.Facets["Favorites"];
                    // The group is inserted under an Administrator role token for the system user.
                    // That is why the ownership attributes are overwritten afterwards.
                    var contextToken = new ContextToken(_context, Configuration.Rules.Role.Administrator, systemUser, favoritesFacet, favoritesFacet.Type.FacetViews["Grid"], default);
                    // The initial name uses the current UI culture. The loop at 274 then sets the
                    // name for each data culture.
                    var favoriteGroup = contextToken.FacetView.DataSource.Insert(contextToken, null, "FavoriteGroup", "MyFavorites".AsLocalizable().GetLocalizedDisplayName(storage, CultureInfo.CurrentUICulture));
                    if (favoriteGroup == null)
                        continue;

                    if (!(favoriteGroup.PrimaryEntity is IDiagram newDiagram)) continue;

                    foreach (var userSpecificAttribute in _userSpecificAttributes)
                    {
                        RelatedEntitiesContext.SetOriginKeys(favoriteGroup.PrimaryEntity, userSpecificAttribute, new[] {user.OriginKey});
                    }

                    foreach (var cultureInfo in storage.GetDataCultures())
                    {
                        favoriteGroup.SetAttributeValue("AT_NAME", cultureInfo, "MyFavorites".AsLocalizable().GetLocalizedDisplayName(storage, cultureInfo));
                    }

                    // Only FavoriteLink shapes are carried over. For each one, a new shape of the
                    // same type pointing at the same item is created on the new diagram.
                    var oldFavoriteLinks = diagram.GetShapes().Where(s => s.Type == FavoriteLink.ShapeType).ToList();
                    var newFavoriteLinks = new List<IEntity>();
                    var createdFavoriteLinks = new List<IEntity>(); 
                    foreach (var oldFavoriteLink in oldFavoriteLinks.ToList())
                    {
                        var favoriteShape = storage.CreateTransientShape().EnsureOriginKey();
                        favoriteShape.Type = FavoriteLink.ShapeType;
                        _context.Method.SetShapeFromShapeType(favoriteShape);
                        favoriteShape.Diagram = newDiagram;
                        favoriteShape.Item = oldFavoriteLink.Item;

                        newFavoriteLinks.Add(oldFavoriteLink);
                        createdFavoriteLinks.Add(favoriteShape);
                    }

                    // The new shapes are stored before the old diagram and the collected old
                    // shapes are passed to Delete.
                    storage.StoreWithDependencies(createdFavoriteLinks);
                    storage.Delete(diagram.Yield<IEntity>(newFavoriteLinks));

                    // Clearing the attribute detaches the user from the diagram that was just
                    // deleted.
                    user.SetAttributeValue(FavoriteLinkGroup.UserRelatedEntitiesAttributeType, CultureInfo.InvariantCulture, (object)null);
                }

                // Returns true once a system user exists, even when no user needed migration.
                transaction.Commit();
                return true;
            }
        }
    }
}
