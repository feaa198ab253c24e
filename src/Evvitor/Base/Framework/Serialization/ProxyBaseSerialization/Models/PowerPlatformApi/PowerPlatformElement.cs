/*
 * Turns a proxy's primary entity into a flat record whose fields are emitted in a fixed JSON
 * order, and writes part of such a record back. The constructor fills the top-level fields from
 * attributes and related users, and gets the type and state as an API key plus a localized name
 * through TryGetTypeInfo. It then walks the facet view's API properties, skipping
 * _standardProperties, and AddPropertyValues hands each one to a helper that adds suffixed entries
 * to Properties. WriteToProxy sets description, identifiers, stereotype, responsible, author and
 * state, and changes a reference only when it resolves.
 */
using Newtonsoft.Json;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Linq;

namespace Evvitor.Base.Framework.Serialization.ProxyBaseSerialization.Models.PowerPlatformApi
{
  public class PowerPlatformElement
  {
    /// <summary>
    /// Leaves every field at its default, including a null Properties dictionary.
    /// </summary>
    public PowerPlatformElement () {}
    public PowerPlatformElement (
      ContextToken token,
      ProxyBase proxy,
      bool serializeNullValues):
      this ()
    {
      Id = proxy.Id;
      Name = proxy.Name;
      // Description is read in the current UI culture, while both identifier attributes are read
      // with a null culture.
      Description = StorageUtility.GetAttributeValue<string> (
        proxy.PrimaryEntity,
        "AT_DESC",
        CultureInfo.CurrentUICulture);
      UniqueIdentifier = StorageUtility.GetAttributeValue<string> (
        proxy.PrimaryEntity,
        "ATX_UNIQUE_ID",
        null);   
      Identifier = StorageUtility.GetAttributeValue<string> (
        proxy.PrimaryEntity,
        "AT_ID",
        null);   
      // Stereotype, creator, changer, responsible and author may each be absent; the
      // null-conditional reads then leave that id and name null instead of throwing.
      var stereoType = proxy.GetStereoType ();
      StereotypeId = stereoType?.Id;
      StereotypeName = stereoType?.Name;
      var createdBy = proxy.GetCreatedBy ();
      CreatedById = createdBy?.Id;
      CreatedByName = createdBy?.Name;
      CreatedOn = StorageUtility.GetAttributeValue<DateTime> (
        proxy.PrimaryEntity,
        "ATX_CRT_ON",
        null);
      var changedBy = proxy.GetChangedBy ();
      ChangedById = changedBy?.Id;
      ChangedByName = changedBy?.Name;
      ChangedOn = StorageUtility.GetAttributeValue<DateTime> (
        proxy.PrimaryEntity,
        "ATX_CHNG_ON",
        null);
      var responsible = proxy.GetResponsible ();
      ResponsibleId = responsible?.Id;
      ResponsibleName = responsible?.Name;
      var author = proxy.GetAuthor ();
      AuthorId = author?.Id;
      AuthorName = author?.Name;
      string typeKey;
      string typeName;
      // Type and state fields stay null when TryGetTypeInfo fails, for example when the type has
      // no API name.
      if (TryGetTypeInfo (proxy.Context, proxy.ElementType, out typeKey, out typeName))
      {
        TypeKey = typeKey;
        TypeName = typeName;
      }
      string stateKey;
      string stateName;
      // The state is the release behaviour's current state type for the primary entity, resolved
      // through the token's context rather than the proxy's.
      if (TryGetTypeInfo (token.Context, token.Context.Behaviours.ReleaseBehaviour.GetCurrentStateType (proxy.PrimaryEntity), out stateKey, out stateName))
      {
        StateKey = stateKey;
        StateName = stateName;
      }
      // API properties are listed through a token extended with filters for this proxy, and the
      // same token is passed to each property getter.
      var proxyToken = ContextToken.CreateContextTokenWithExtendedFilters (
        token,
        proxy);
      Properties = new Dictionary<string, object> ();
      // Keys found in _standardProperties are skipped here, so they never reach Properties.
      foreach (var apiProperty in (from x in proxyToken.FacetView.DataSource.GetApiProperties(proxyToken)
                                   where !_standardProperties.Contains (x.Key)
                                   select x))
      {
        AddPropertyValues(apiProperty, proxyToken, proxy, serializeNullValues);            
      }
    }
    /// <summary>
    /// Order values put Id (0) and Name (10) first, then type, stereotype and state (100 to 121),
    /// creation and change data (130 to 160), description and identifiers (200 to 220), author and
    /// responsible (250 to 261), and Properties (300) last.
    /// </summary>
    [Newtonsoft.Json.JsonProperty (Order = 250)]
    public string AuthorId { get; set; }
    [Newtonsoft.Json.JsonProperty (Order = 251)]
    public string AuthorName { get; set; }
    [Newtonsoft.Json.JsonProperty (Order = 150)]
    public string ChangedById { get; set; }
    [Newtonsoft.Json.JsonProperty (Order = 151)]
    public string ChangedByName { get; set; }
    [Newtonsoft.Json.JsonProperty (Order = 160)]
    public DateTime ChangedOn { get; set; }
    [Newtonsoft.Json.JsonProperty (Order = 130)]
    public string CreatedById { get; set; }
    [Newtonsoft.Json.JsonProperty (Order = 131)]
    public string CreatedByName { get; set; }
    [Newtonsoft.Json.JsonProperty (Order = 140)]
    public DateTime CreatedOn { get; set; }
    [Newtonsoft.Json.JsonProperty (Order = 200)]
    public string Description { get; set; }
    [Key]
    [Newtonsoft.Json.JsonProperty (Order = 0)]
    public string Id { get; set; }
    [Newtonsoft.Json.JsonProperty (Order = 210)]
    public string Identifier { get; set; }
    [Newtonsoft.Json.JsonProperty (Order = 10)]
    public string Name { get; set; }
    [Newtonsoft.Json.JsonProperty (Order = 300)]
    public IDictionary<string, object> Properties { get; set; }
    [Newtonsoft.Json.JsonProperty (Order = 260)]
    public string ResponsibleId { get; set; }
    [Newtonsoft.Json.JsonProperty (Order = 261)]
    public string ResponsibleName { get; set; }
    [Newtonsoft.Json.JsonProperty (Order = 120)]
    public string StateKey { get; set; }
    [Newtonsoft.Json.JsonProperty (Order = 121)]
    public string StateName { get; set; }
    [Newtonsoft.Json.JsonProperty (Order = 110)]
    public string StereotypeId { get; set; }
    [Newtonsoft.Json.JsonProperty (Order = 111)]
    public string StereotypeName { get; set; }
    [Newtonsoft.Json.JsonProperty (Order = 100)]
    public string TypeKey { get; set; }
    [Newtonsoft.Json.JsonProperty (Order = 101)]
    public string TypeName { get; set; }
    [Newtonsoft.Json.JsonProperty (Order = 220)]
    public string UniqueIdentifier { get; set; }
    public static PowerPlatformElement FromProxy(
      ContextToken token,
      ProxyBase proxy)
    {
      // Passes serializeNullValues as true, so selection, combined and other attribute properties
      // without a value still appear as null entries.
      return new PowerPlatformElement (token, proxy, true);
    }
    public void WriteToProxy (ContextToken token, ProxyBase proxy)
    {
      // Description is written on every call, even when null or blank, in the current UI culture;
      // the two identifiers below are written only when non-blank, so blank input leaves their
      // stored values unchanged.
      StorageUtility.SetAttributeValue (
        proxy.PrimaryEntity,
        "AT_DESC",
        CultureInfo.CurrentUICulture,
        Description);
      if(!string.IsNullOrWhiteSpace(UniqueIdentifier))
      {
        StorageUtility.SetAttributeValue (
          proxy.PrimaryEntity,
          "ATX_UNIQUE_ID",
          CultureInfo.InvariantCulture,
          UniqueIdentifier);
      }
      if(!string.IsNullOrWhiteSpace(Identifier))
      {
        StorageUtility.SetAttributeValue (
          proxy.PrimaryEntity,
          "AT_ID",
          CultureInfo.InvariantCulture,
          Identifier);
      }
      //Stereotype
      IEntity stereotypeEntity;
      // Stereotype, responsible and author change only when their id loads an entity; an id that
      // matches nothing leaves the current link as it is.
      if (StorageUtility.TryLoadByOriginKey(token.Context.Storage, StereotypeId, out stereotypeEntity))
      {
        proxy.SetStereoType (ProxyBase.Get (token.Context, stereotypeEntity));
      }

      //Responsible
      IUser responsibleEntity;
      if (StorageUtility.TryLoadByOriginKey(token.Context.Storage, ResponsibleId, out responsibleEntity))
      {
        RelatedEntitiesContext.SetOriginKeys (
          proxy.PrimaryEntity,
          "AT_PERS_RESP",
          CultureInfo.InvariantCulture,
          responsibleEntity.OriginKey);
      }
      //Author
      IUser authorEntity;
      if (StorageUtility.TryLoadByOriginKey(token.Context.Storage, AuthorId, out authorEntity))
      {
        RelatedEntitiesContext.SetOriginKeys (
          proxy.PrimaryEntity,
          "ATX_AUTHOR",
          CultureInfo.InvariantCulture,
          authorEntity.OriginKey);
      }

      //State
      ISelectableValue stateEntityApiKey;
      // State is written only if StateKey is non-blank, a value type is registered under that API
      // name, and the entity's type has a release cycle element type; otherwise the stored state
      // is left alone.
      if(!string.IsNullOrWhiteSpace (StateKey) &&
        token.Context.Method.ValueTypesByApiName.TryGetValue (StateKey, out stateEntityApiKey) &&
        token.Context.Behaviours.ReleaseBehaviour.TryGetReleaseCycleElementType(proxy.PrimaryEntity.Type, out var releaseCycleElementType))
      {
        StorageUtility.SetAttributeValue (
          proxy.PrimaryEntity,
          releaseCycleElementType.StateAttribute,
          CultureInfo.InvariantCulture,
          stateEntityApiKey.Name);
        // Reading the state back shows whether the write took effect; a mismatch is only logged as
        // a warning and is not reported to the caller.
        var currentState = StorageUtility.GetAttributeValue<string> (
          proxy.PrimaryEntity,
          releaseCycleElementType.StateAttribute,
          CultureInfo.InvariantCulture);
        if (currentState != stateEntityApiKey.Name)
        {
          LoggingUtility.LogWarning (proxy.EventLog, 0, "The state {State} could not be set on {OriginKey}.", stateEntityApiKey.Name, proxy.Id);
        }
      }

      var proxyToken = ContextToken.CreateContextTokenWithExtendedFilters (
        token,
        proxy);
      // Uses the same token and filtering as the constructor; ToDictionary throws if the source
      // yields the same key twice.
      var apiProperties = (from x in proxyToken.FacetView.DataSource.GetApiProperties(proxyToken)
            where !_standardProperties.Contains (x.Key)
            select x).ToDictionary (x => x.Key, x => x.Value);
      foreach (var property in Properties.CheckNull ())
      {
        FacetViewProperty apiProperty;
        apiProperties.TryGetValue (property.Key, out apiProperty);
      }
    }
    /// <summary>
    /// Adds up to three entries per combined value. Example: key "weight", FloatPart 2.5 and a unit
    /// with API name "kg" give weightValue = 2.5, weightUnitKey = "kg" and weightUnitName set to
    /// the unit's display name.
    /// </summary>
    private void AddCombinedValueProperty(KeyValuePair<string, FacetViewProperty> apiProperty, ContextToken proxyToken, object value, bool serializeNullValues)
    {
      var combinedValue = value as CombinedValue;
      if (combinedValue != null && !CommonUtility.IsDefault (value))
      {
        // A FloatPart of zero or less with no selection part adds no Value entry here.
        if (combinedValue.FloatPart > 0f || combinedValue.SelectionValuePart != null)
        {
          Properties.Add (apiProperty.Key + "Value", combinedValue.FloatPart);
        }

        ISelectableValue unitType;
        string unitKey, unitName;
        if (combinedValue.SelectionValuePart != null && proxyToken.Context.Method.ValueTypes.TryGetValue (combinedValue.SelectionValuePart, out unitType) &&
          TryGetTypeInfo(proxyToken.Context, unitType, out unitKey, out unitName))
        {
          Properties.Add (apiProperty.Key + "UnitKey", unitKey);
          Properties.Add (apiProperty.Key + "UnitName", unitName);
          // Returning here skips the null fill-in below once a unit was resolved.
          return;
        }
      }

      // Reached when the value is missing or default, or when its unit did not resolve.
      // ContainsKey guards the Value key already added above, because Dictionary.Add throws on a
      // duplicate key.
      if (serializeNullValues)
      {
        if (!Properties.ContainsKey (apiProperty.Key + "Value"))
        {
          Properties.Add (apiProperty.Key + "Value", null);
        }
        
        Properties.Add (apiProperty.Key + "UnitKey", null);
        Properties.Add (apiProperty.Key + "UnitName", null);
      }
    }

    /// <summary>
    /// Reads the value through the property's getter and chooses the output by what the property
    /// is. Attributes are handled by data type, and relations only when they allow a single related
    /// element; any other property adds nothing.
    /// </summary>
    private void AddPropertyValues(KeyValuePair<string, FacetViewProperty> apiProperty, ContextToken proxyToken, ProxyBase proxy, bool serializeNullValues)
    {
      // A property without a getter yields null, which the helpers treat as a missing value.
      var value = apiProperty.Value.Getter?.Invoke (proxy, proxyToken);
      IAttributeType attributeType;
      if (apiProperty.Value.IsAttribute (proxyToken.Context, out attributeType))
      {
        switch (attributeType.DataType)
        {
          case AttributeDataType.SelectionValue:
            AddSelectionValueProperty (apiProperty, proxyToken, proxy, value, attributeType, serializeNullValues);
            break;
          case AttributeDataType.CombinedValue:
            AddCombinedValueProperty (apiProperty, proxyToken, value, serializeNullValues);
            break;
          // Multi-selection values add nothing, even when serializeNullValues is set.
          case AttributeDataType.MultiSelectionValue: break;
          default:
            // Every other data type is stored under the plain key with its raw value, and a null
            // value is kept only when serializeNullValues is set.
            if (value != null || serializeNullValues)
            {
              Properties.Add (apiProperty.Key, value);
            }

            break;
        }
      }
      else
      {
        RelatedContextBase relationType;
        // Only relations with MaxOccurrence 1 are flattened. Example: key "supplier" with a
        // related element adds supplierId and supplierName; an empty relation adds nothing,
        // whatever serializeNullValues says.
        if (apiProperty.Value.IsRelatedContext (proxyToken.Context, out relationType) && relationType.MaxOccurrence == 1)
        {
          var relatedContext = value as RelatedContext;
          if (relatedContext != null && relatedContext.ItemsSource.IsNotEmpty ())
          {
            var relatedElement = relatedContext.ItemsSource.First().Proxy;
            Properties.Add(apiProperty.Key + "Id", relatedElement.Id);
            Properties.Add(apiProperty.Key + "Name", relatedElement.Name);
          }
        }
      }
    }

    /// <summary>
    /// Resolves the stored string among the selectable values that are complete for this entity
    /// type and entity. Example: key "priority" yields priorityKey and priorityName, or both as
    /// null when the value cannot be resolved and serializeNullValues is set.
    /// </summary>
    private void AddSelectionValueProperty(KeyValuePair<string, FacetViewProperty> apiProperty, ContextToken proxyToken, ProxyBase proxy, object value, IAttributeType attributeType, bool serializeNullValues)
    {
      var selectionValue = value as string;
      ISelectableValue unitType;
      string unitKey, unitName;
      if (selectionValue != null && attributeType.CompleteSelectableValues (proxy.PrimaryEntityType, proxy.PrimaryEntity).TryGetValue (selectionValue, out unitType) &&
        TryGetTypeInfo(proxyToken.Context, unitType, out unitKey, out unitName))
      {
        Properties.Add (apiProperty.Key + "Key", unitKey);
        Properties.Add (apiProperty.Key + "Name", unitName);
      }
      else if (serializeNullValues)
      {
        Properties.Add (apiProperty.Key + "Key", null);
        Properties.Add (apiProperty.Key + "Name", null);
      }
    }

    /// <summary>
    /// Gives an API key and a localized display name for a type. It returns false with both outputs
    /// null when the context or type is null or the type has no API name in storage.
    /// </summary>
    private bool TryGetTypeInfo(IContext context, IType type, out string key, out string name)
    {
      key = null;
      name = null;
      if (context == null || type == null)
      {
        return false;
      }

      if (!type.TryGetApiName (context.Storage, out key))
      {
        return false;
      }
      // The display name uses the standard culture variant.
      name = ((ILocalizedDisplayName)type).GetLocalizedDisplayName(context.Storage, null, CultureVariant.Standard, null);
      return true;
    }

    /// <summary>
    /// API property keys kept out of Properties both when reading and when building the write-side
    /// lookup. Matching uses the default comparer, so it is case-sensitive: "createdOn" is skipped
    /// but "CreatedOn" is not.
    /// </summary>
    private static readonly HashSet<string> _standardProperties = new HashSet<string> ()
    {
      "name",
      "description",
      "uniqueid",
      "id",
      "state1",
      "stereotype",
      "createdOn",
      "changedOn",
      "owner",
      "author",
      "createdBy",
      "changedBy"
    };
  }
}
