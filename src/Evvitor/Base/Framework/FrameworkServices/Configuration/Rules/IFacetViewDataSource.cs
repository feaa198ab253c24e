/*
 * Contract for the data behind a facet view. Most members take a ContextToken and a ProxyBase and
 * answer questions about that proxy: navigation such as parents, roots, root paths, children,
 * versions and variants, its values and properties, and read-only checks. Edits come as pairs of a
 * Can... check and the matching operation, such as CanMove and Move or CanRemove and Remove. A
 * second family of members takes a FacetViewSelection instead, and GetSelection, GetProxy and
 * TryGetProxy convert between the two forms. Initialize receives an IContext and a FacetView.
 */
using System.Collections.Generic;
using System.Linq;


using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Navigation;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Rules
{
	public interface IFacetViewDataSource
	{
		ContentDefinition ContentDefinition { get; }
		IContext Context { get; }
		bool IsHierarchical { get; }
		bool IsServerSideFilteringSupported { get; }
		bool IsServerSideSortingSupported { get; }
		bool MapToEditorMode { get; }

		/// <summary>
		/// Each Can... check mirrors an operation below: CanMove takes the same MoveAction that
		/// Move takes, and CanRemove has both a proxy overload and a selection overload, as Remove
		/// does.
		/// </summary>
		bool CanChangeParent( ContextToken token, ProxyBase proxy );
		bool CanConsolidate( ContextToken token, ProxyBase proxy );
		bool CanCopy( ContextToken token, ProxyBase proxy );
		bool CanInsert( ContextToken token, ProxyBase proxy, string type );
		bool CanMove( ContextToken token, ProxyBase proxy, MoveAction moveAction );
		bool CanNavigate( ContextToken token, ProxyBase proxy );
		bool CanRefreshChildRelations( ContextToken token, ProxyBase proxy );
		bool CanRemove( ContextToken token, ProxyBase proxy );
		bool CanRemove( FacetViewSelection selection );

		bool ChangeParent( ContextToken token, ProxyBase proxy, ProxyBase parentProxy );
		/// <summary>
		/// Consolidate takes a master token and proxy and a slave token with several proxies,
		/// returns a bool, and reports removed proxies as strings through removedProxies.
		/// </summary>
		bool Consolidate( ContextToken masterToken, ProxyBase masterProxy, ContextToken slaveToken, IEnumerable<ProxyBase> slaveProxies, out IEnumerable<string> removedProxies );

		ProxyBase Copy( ContextToken token, ProxyBase proxy, ProxyBase newParentProxy );

		/// <summary>
		/// Filter works on proxies the caller already holds; the ViewFilter may be omitted, in
		/// which case it defaults to null.
		/// </summary>
		IEnumerable<ProxyBase> Filter( IEnumerable<ProxyBase> proxies, ContextToken token, ViewFilter filter = null );

		/// <summary>
		/// FindProxies and the fullest GetProxies overload both default lastVersionStrategy to
		/// LastVersionStrategy.DetectFromRole when it is not passed.
		/// </summary>
		IEnumerable<ProxyBase> FindProxies( ContextToken token, ProxyBase proxy, IEnumerable<string> types, Paging paging, string filterText, LastVersionStrategy lastVersionStrategy = LastVersionStrategy.DetectFromRole );

		IEnumerable<ElementType> GetAllFilterableElementTypes( ContextToken token );

		/// <summary>
		/// GetAllPossibleApiProperties returns an ILookup, which allows several properties under
		/// one key, whereas GetApiProperties returns a dictionary with one property per key.
		/// TryGetApiProperties returns a bool and passes that dictionary through an out parameter.
		/// </summary>
		ILookup<string, FacetViewProperty> GetAllPossibleApiProperties( ContextToken token );

		IDictionary<string, FacetViewProperty> GetApiProperties( ContextToken token );

		IEnumerable<ProxyBase> GetContentProxies( ContextToken token, ProxyBase proxy );

		int GetCount( ContextToken token, ViewFilter filter );

		IEnumerable<ElementType> GetElementTypes( ContextToken token );
		ProxyBase GetFallbackProxy( ContextToken token );
		IEnumerable<ElementType> GetFilterableElementTypes( ContextToken token, string filterText );
		IEnumerable<FacetViewProperty> GetGlobalProperties( ContextToken token );
		FacetViewGroup GetGroup( string key );
		IEnumerable<FacetViewGroup> GetGroups( ContextToken token );
		IEnumerable<HierarchicalElementRelationType> GetHierarchicalElementRelationTypes();
		IEnumerable<ElementType> GetInitialFilterableElementTypes( ContextToken token );

		/// <summary>
		/// Insertable types come in two forms: for one proxy, grouped by CandidateDirection, or
		/// independent of any proxy, grouped by string key.
		/// </summary>
		IDictionary<CandidateDirection, IEnumerable<IType>> GetInsertableDynamicTypes( ContextToken token, ProxyBase proxy );
		IDictionary<string, IEnumerable<IType>> GetInsertableStaticTypes( ContextToken token );

		IEnumerable<ProxyBase> GetNavigationProxies( ContextToken token, ProxyBase proxy );
        IEnumerable<ProxyBase> GetOrphans(ContextToken token);

		ProxyBase GetParentProxy( ContextToken token, ProxyBase proxy );

		/// <summary>
		/// The returned map has the same string-to-IPersonalizable shape that
		/// IPersonalizable.GetViewFilter takes as userPersonizableProperties.
		/// </summary>
		IDictionary<string, IPersonalizable> GetPersonizableProperties( ContextToken token, string groupKey );

		IEnumerable<FacetViewProperty> GetProperties( ContextToken token, string groupKey );

		IEnumerable<FacetViewProperty> GetProperties( ContextToken token );

		FacetViewProperty GetProperty( ContextToken token, string key );
		/// <summary>
		/// The GetProxies overloads grow from proxy only, to paging, to paging with sorting, to
		/// paging with sorting, a ViewFilter and lastVersionStrategy.
		/// </summary>
		IEnumerable<ProxyBase> GetProxies( ContextToken token, ProxyBase proxy );
		IEnumerable<ProxyBase> GetProxies( ContextToken token, ProxyBase proxy, Paging paging );
		IEnumerable<ProxyBase> GetProxies( ContextToken token, ProxyBase proxy, Paging paging, IEnumerable<OrderByAttribute> sorting, ViewFilter filter, LastVersionStrategy lastVersionStrategy = LastVersionStrategy.DetectFromRole );
		IEnumerable<ProxyBase> GetProxies( ContextToken token, ProxyBase proxy, Paging paging, IEnumerable<OrderByAttribute> sorting );
		IEnumerable<ProxyBase> GetProxiesOfRootPaths( ContextToken token, IEnumerable<ProxyBase> proxies );

		/// <summary>
		/// GetProxy resolves either a FacetViewSelection or a token with a string id; TryGetProxy
		/// is the bool-returning form for selections.
		/// </summary>
		ProxyBase GetProxy( FacetViewSelection selection );
		ProxyBase GetProxy( ContextToken token, string id );
		IEnumerable<ProxyBase> GetRootPath( ContextToken token, ProxyBase proxy );

		IEnumerable<ProxyBase> GetRootProxies( ContextToken token, ProxyBase proxy, Paging paging );

		IEnumerable<ProxyBase> GetRootProxies( ContextToken token, ProxyBase proxy, Paging paging, IEnumerable<OrderByAttribute> sorting, ViewFilter filter );

		IEnumerable<IType> GetSelectableTypes( ContextToken token );
		FacetViewSelection GetSelection( ContextToken token, ProxyBase proxy );
		string GetTypeColor( ContextToken token, ProxyBase proxy );
		/// <summary>
		/// groupKey defaults to null and extendedInfo to false; values come back as name-to-object
		/// pairs.
		/// </summary>
		IDictionary<string, object> GetValues( ContextToken token, ProxyBase proxy, string groupKey = null, bool extendedInfo = false );
		IDictionary<string, object> GetValues( FacetViewSelection selection, string groupKey = null, bool extendedInfo = false );
		IEnumerable<ProxyBase> GetVariants( FacetViewSelection selection );

		ProxyBase GetVersion( ContextToken token, ProxyBase proxy );

		IEnumerable<ProxyBase> GetVersions( FacetViewSelection selection );

		bool HasChildren( ContextToken token, ProxyBase proxy );

		void Initialize( IContext context, FacetView facetView );

		ProxyBase Insert( ContextToken token, ProxyBase proxy, string type, string title );

		bool IsAuthor( ContextToken token, ProxyBase proxy );

		bool IsEmpty( ContextToken token, ProxyBase proxy, string groupKey );

		bool IsPropertyAvailable( ContextToken token, ProxyBase proxy, FacetViewProperty property );

		bool IsReadOnly( ContextToken token, ProxyBase proxy );
		/// <summary>
		/// IsReadOnly can be asked at three levels: the whole proxy, one FacetViewGroup, or one
		/// GroupItem.
		/// </summary>
		bool IsReadOnly( ContextToken token, ProxyBase proxy, FacetViewGroup group );
		bool IsReadOnly( ContextToken token, ProxyBase proxy, GroupItem groupItem );

		bool IsReadOnlyCollection( ContextToken token, ProxyBase proxy );

		bool IsRootNode( ContextToken token, ProxyBase proxy );

		/// <summary>
		/// Move reports success as a bool and passes back a root path of string ids and a parent id
		/// through out parameters.
		/// </summary>
		bool Move( ContextToken token, ProxyBase proxy, MoveAction moveAction, out IEnumerable<string> rootPath, out string parentId );

		/// <summary>
		/// RefreshChildRelations returns added and removed children separately;
		/// tryDeleteSecondaryToExpired defaults to true and forceCreation to false.
		/// </summary>
		bool RefreshChildRelations( ContextToken token, ProxyBase proxy, out IEnumerable<ProxyBase> newChildren, out IEnumerable<ProxyBase> removedChildren, bool tryDeleteSecondaryToExpired = true, bool forceCreation = false );

		bool Remove( ContextToken token, ProxyBase proxy );

		bool Remove( FacetViewSelection selection );

		bool TryGetApiProperties( ContextToken token, out IDictionary<string, FacetViewProperty> properties );

		bool TryGetProxy( FacetViewSelection selection, out ProxyBase proxy );

		/// <summary>
		/// ValidateSelection returns a FacetViewSelection rather than a bool.
		/// </summary>
		FacetViewSelection ValidateSelection( FacetViewSelection selection );
	}
}
