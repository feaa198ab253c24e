using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Storage;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Evvitor.Base.Framework.Services
{
	public abstract partial class ReleaseCycleBehaviourBase : BehaviourBase
	{
		/// <summary>
		/// ermittelt alle löschbaren Release-Cycle Elemente based on der Eingabe im ProxyBase, ob Element Container,
		/// Version Container oder Version (Master) selektiert wurde
		/// </summary>
		/// <param name="token">Der Kontekt Token</param>
		/// <param name="proxy">ProxyBase des Release-Cycle Elements</param>
		public IEnumerable<IEntity> GetDeletableReleaseCycleElementTypeEntities(ContextToken token, ProxyBase proxy)
		{
			// A null proxy gives an empty result without asking which deletion mode applies.
			if (proxy == null) return Enumerable.Empty<IEntity>();

			// A HashSet is used because the same entity can be reached from several paths, such as
			// a container, a version or a linked entity, and it must appear only once in the
			// result.
			var entities = new HashSet<IEntity>();

			// prüfen: löschabstufung = element container, version container etc ..
			var mode = CanDelete(token, proxy.PrimaryEntity);

			// A DeletionMode that matches no case leaves the set empty, so only corona and diagram
			// content of nothing is added and the result is empty.
			switch (mode)
			{
				case DeletionMode.ElementContainer:
					{
						entities.UnionWith(GetDeletableReleaseCycleElementTypeEntitiesForElementContainer(proxy));
					}
					break;
				case DeletionMode.VersionContainer:
					{
						entities.UnionWith(GetDeletableReleaseCycleElementTypeEntitiesForVersionContainer(proxy));
					}
					break;
				case DeletionMode.Version:
					{
						entities.UnionWith(GetDeletableReleaseCycleElementTypeEntitiesForVersion(proxy));
					}
					break;
				// In Single mode the secondary entities of the proxy are removed along with the
				// primary entity, but nothing is followed through links.
				case DeletionMode.Single:
					{
						entities.Add(proxy.PrimaryEntity);
						entities.UnionWith(proxy.SecondaryEntities);
					}
					break;
				case DeletionMode.All:
					{
						entities.Add(proxy.PrimaryEntity);
						entities.UnionWith(proxy.SecondaryEntities);
						// nur die linked entities hinzufügen
						entities.UnionWith(entities.SelectMany(e => e.GetLinkedEntities()).ToList());
						break;
					}
			}

			// add adorner pattern entities
			foreach (var shape in entities.OfType<IItem>().SelectMany(i => i.GetShapes()).ToList())
			{
				entities.UnionWith(ShapeUtility.GetCoronaEntitiesToDelete(shape));
			}

			// This runs after the shape loop, so diagrams added there also have their content
			// collected. The snapshot again keeps the set from being changed during enumeration.
			foreach (var diagram in entities.OfType<IDiagram>().ToList())
			{
				entities.UnionWith(DiagramHelper.GetDiagramContentToDelete(diagram));
			}

			// Helpers and connections may add null entries, and they are removed only here.
			// Callers therefore never see null, but the set itself may hold one until this point.
			return entities.ExcludeNullValues();
		}

		/// <summary>
		/// Ermittelt den aktuell gespeicherten ElementContainer, auf den eine Artefaktversion adressiert. Die Artefaktversion muss entweder der 
		/// ElementContainer selber sein oder im Storage im Attribute (application/x-attribute.release-cycle.element-container-originkey) den OriginKey des ElementContainers
		/// gespeichert haben oder per Relation auf den ElementContainer zeigen. Falls keine Relation verwendet wird, aktualisiert diese Methode das Attribut auf die Artefaktversion mit dem 
		/// aktuellen OriginKey des ElementContainer um diesen performant bei aufeinanderfolgenden Aufrufen ermitteln zu können.
		/// </summary>
		/// <param name="entity">Eine Instanz eines Artefakt</param>
		/// <returns>Den ElementContainer oder null</returns>
		public IItem GetElementContainer(IEntity entity)
		{
			// Each guard returns null rather than throwing, so a missing entity or an unversioned
			// type cannot be told apart from a container that was not found.
			if (entity == null) return null;
			var type = GetReleaseCycleElementType(entity);
			if (type == null) return null;
			if (!type.SupportsVersions) return null;
			if (type.IsElementContainer(entity))
				return (IItem)entity;	// die entity selbst ist der element container
			                            // ermittle den origin key des element containers, wird hier auf der entity gespeichert
			var elementContainerOriginKey = entity.GetAttributeValue<string>("application/x-attribute.release-cycle.element-container-originkey");
			if (!string.IsNullOrWhiteSpace(elementContainerOriginKey))
			{   // falls der origin key 
				var elementContainer = entity.Storage.LoadByOriginKey<IItem>(elementContainerOriginKey);
				// A stale key, whose container no longer loads, does not stop the lookup; the code
				// falls through to the relation search, which rewrites the attribute.
				if (elementContainer != null)
					return elementContainer; // gefunden, das ist das resultat
			}
			// ansonst kann über die relation das Element gesucht werden
			IItem elementContainerResult = null;
			// The version-container check comes before the version check. An entity that counts as
			// both is resolved through the container relation.
			if (type.IsVersionContainer(entity))
			{
				// sei der die Entity der Versionscontainer, dann gibt es nur einen Weg
				var versioncontainerAsItem = (IItem)entity;
				elementContainerResult = versioncontainerAsItem.GetConnectedItem(type.ElementContainerType, ContainerRelationType);
			}
			else if (type.IsVersionEntity(entity))
			{
				elementContainerResult = GetElementContainerFromVersionEntity(entity, type); // die entity ist eine Version
			}

			// konnte der element container bestimmt werden, wird der origin key auf der entität gespeichert
			if (elementContainerResult != null)
				entity.SetAttributeValue("application/x-attribute.release-cycle.element-container-originkey", elementContainerResult.OriginKey);
			return elementContainerResult;
		}

		/// <summary>
		/// Der OriginKey des aktuell gespeicherten ElementContainers, auf den eine Artefaktversion adressiert. Der OriginKey wird auf der Artefaktversion gespeichert.
		/// </summary>
		/// <param name="entity">Die Version eines Artefaktes</param>
		/// <returns>Den origin key des Elementcontainers oder null</returns>
		public string GetElementContainerOriginKey(IEntity entity)
		{
			if (entity == null) return null;
			var type = GetReleaseCycleElementType(entity);
			if (type == null) return null;
			if (!type.SupportsVersions) return null;
			if (type.IsElementContainer(entity))
				return entity.OriginKey;	// die entity selbst ist der element container
			// No relation is walked and nothing is loaded here. If the attribute was never written
			// by GetElementContainer, the result is null even though a container exists.
			return entity.GetAttributeValue<string>("application/x-attribute.release-cycle.element-container-originkey");
		}

		/// <summary>
		/// Die Versionsartefakt im aktuellen OBD (entity.Storage) wird ermittelt, auf die die letzte Facelift Version auf der Artefaktversion entity, ansonst die letzte Release Version gehoben werden kann
		/// </summary>
		/// <param name="entity">Die Artefaktversion</param>
		/// <param name="token">Der eingebettete Arbeitsbereich des Anwenders bzw. der eingesetzte Rolle</param>
		/// <param name="defaultSelector">Eine Funktion, die ein default Standardversionsartefaktobjekt ermittelt wird. Wird es null übergeben, wird das Standardverhalten verwendet. Wird <see cref="e => null"/>wird, null zurückgegeben, falls keine richtige Version gefunden werden kann</param>
		/// <returns>Das Versionsartefakt</returns>
		public IEntity GetExpiredOrDefault(ContextToken token, IEntity entity, Func<IEntity, IEntity> defaultSelector = null)
		{
			if (token == null) throw new ParameterException(nameof(token), nameof(GetExpiredOrDefault));
			if (entity == null) throw new ParameterException(nameof(entity), nameof(GetExpiredOrDefault));
			// The variant is taken from the entity before the lookup, so the expired version is
			// looked for within the entity's own variant or master.
			return GetExpiredOrDefault(token.User, GetVariantOrMaster(entity), entity, defaultSelector);
		}

		/// <summary>
		/// Die Versionsartefakt im aktuellen OBD (entity.Storage) wird ermittelt, auf die die letzte Facelift Version auf der Artefaktversion entity, ansonst die letzte Release Version gehoben werden kann
		/// </summary>
		/// <param name="entity">Die Artefaktversion</param>
		/// <param name="token">Der eingebettete Arbeitsbereich des Anwenders bzw. der eingesetzte Rolle</param>
		/// <param name="defaultSelector">Eine Funktion, die ein default Standardversionsartefaktobjekt ermittelt wird. Wird es null übergeben, wird das Standardverhalten verwendet. Wird <see cref="e => null"/>wird, null zurückgegeben, falls keine richtige Version gefunden werden kann</param>
		/// <returns>Das Versionsartefakt</returns>
		public IEntity GetInProcessOrDefault(ContextToken token, IEntity entity, Func<IEntity, IEntity> defaultSelector = null)
		{
			if (token == null) throw new ParameterException(nameof(token), nameof(GetInProcessOrDefault));
			// The entity is not checked for null here. That check happens in the overload below.
			return GetInProcessOrDefault(token.User, GetVariantOrMaster(entity), entity, defaultSelector);
		}

		/// <summary>
		/// Die Versionsartefakt im aktuellen OBD (entity.Storage) wird ermittelt, auf die die letzte Facelift Version auf der Artefaktversion entity, ansonst die letzte Release Version gehoben werden kann
		/// </summary>
		/// <param name="entity">Die Artefaktversion</param>
		/// <param name="token">Der eingebettete Arbeitsbereich des Anwenders bzw. der eingesetzte Rolle</param>
		/// <param name="defaultSelector">Eine Funktion, die ein default Standardversionsartefaktobjekt ermittelt wird. Wird es null übergeben, wird das Standardverhalten verwendet. Wird <see cref="e => null"/>wird, null zurückgegeben, falls keine richtige Version gefunden werden kann</param>
		/// <returns>Das Versionsartefakt</returns>
		public IEntity GetInProcessOrDefault(IUser user, VariantMetaData variant, IEntity entity, Func<IEntity, IEntity> defaultSelector = null)
		{
			if (user == null) throw new ParameterException(nameof(user), nameof(GetInProcessOrDefault));
			if (entity == null) throw new ParameterException(nameof(entity), nameof(GetInProcessOrDefault));
			// try to get/create a facelift artifact from 
			var facelift = GetVersionEntity(entity, Role.Editor, user);
			if (facelift == null)
			{
				// Without a selector, a missing version gives null rather than the entity itself.
				if (defaultSelector == null) return null;
				facelift = defaultSelector(entity);
			}
			return facelift;
		}

		/// <summary>
		/// Die Versionsartefakt im aktuellen OBD (entity.Storage) wird ermittelt, auf die die letzte Facelift (<see cref="Framework.FrameworkServices.ReleaseCycle.ReleaseCycleWorkflow.StateInProcess"/>) Version auf der Artefaktversion entity, ansonst 
		/// die letzter In Process Version (<see cref="Framework.FrameworkServices.ReleaseCycle.ReleaseCycleWorkflow.StateReadyForRelease"/>), ansonst die letzte Release Version (<see cref="Framework.FrameworkServices.ReleaseCycle.ReleaseCycleWorkflow.StateReleased"/>) und ansonst die Master Version gehoben werden kann
		/// </summary>
		/// <param name="entity">Die Artefaktversion</param>
		/// <param name="user">Der Anwender, für die die richtige Facelift oder zumindest richtige Release-Version (<see cref="Framework.FrameworkServices.ReleaseCycle.ReleaseCycleWorkflow.StateReleased"/>) gefunden werden kann</param>
		/// <returns>Das Versionsartefakt</returns>
		public IEntity GetInProcessOrReadyForReleaseOrReleasedVersionEntity(IUser user, VariantMetaData variant, IEntity entity)
		{
			return GetInProcessOrDefault(user, variant, entity, e =>
			{
				// sei die letzte Version in Prozess
				// das darf aber nicht expired (ready to release änderungsversion sein)
				return GetVersionEntities(e, Role.Editor, user, variant).LastOrDefault(lastEntity => !IsInStateExpired(lastEntity) && !IsInStateReleased(lastEntity))
				// ansonst auf die letzte Release-Version heben
					   ?? GetReleasedOrDefault(user, variant, e);
			});
		}

		/// <summary>
		/// Die Master Version des Artefakts <see cref="entity"/> in der der letzte <see cref="Framework.FrameworkServices.ReleaseCycle.ReleaseCycleWorkflow.StateInProcess"/> oder <see cref="Framework.FrameworkServices.ReleaseCycle.ReleaseCycleWorkflow.StateReleased"/> Version liegt.
		/// Gibt es keine Master Version oder keine der gesuchten Prozesszustände ist dies die Facelift/Release Version selbst
		/// </summary>
		/// <param name="context">Der aktuelle Kontext</param>
		/// <param name="entity">Der Artefakt</param>
		/// <param name="role">Die aktuelle Rolle</param>
		/// <param name="user">Der aktuelle Anwender</param>
		/// <returns>Das Masterartefakt dessen Prozessversion InProcess oder Released ist oder null</returns>
		public ProxyBase GetLastInProcessOrReleasedMaster(Services.ContextService.IContext context, IEntity entity, Role role, IUser user)
		{
			return GetLastMaster(context, entity, role, user, LastVersionStrategy.LastInProcessOrReleased);
		}

		/// <summary>
		/// Die Master Version des Artefakts <see cref="entity"/> in der der letzte <see cref="Framework.FrameworkServices.ReleaseCycle.ReleaseCycleWorkflow.StateReleased"/> Version liegt.
		/// Gibt es keine Master Version oder kein <see cref="Framework.FrameworkServices.ReleaseCycle.ReleaseCycleWorkflow.StateReleased"/> ist dies die Released Version selbst
		/// </summary>
		/// <param name="context">Der aktuelle Kontext</param>
		/// <param name="entity">Der Artefakt</param>
		/// <param name="role">Die aktuelle Rolle</param>
		/// <param name="user">Der aktuelle Anwender</param>
		/// <returns>Das Masterartefakt dessen Prozessversion Released ist oder null</returns>
		public ProxyBase GetLastReleasedMaster(Services.ContextService.IContext context, IEntity entity, Role role, IUser user)
		{
			return GetLastMaster(context, entity, role, user, LastVersionStrategy.Released);
		}

		public ProxyBase GetLastReleasedMaster(ContextToken token, ProxyBase proxy)
		{
			// Here the role and user come from the token, but the context comes from the proxy,
			// not from the token.
			return GetLastReleasedMaster(proxy.Context, proxy.PrimaryEntity, token.Role, token.User);
		}

		/// <summary>
		/// Die Tasks des letzten ERFLOLGREICH getätigten Release-Cycle Workflow Prozesses zu einem Artefakt zurück. Dies sind alle 
		/// Task Shapes des Releaseworkflowdatasets.
		/// </summary>
		/// <param name="entity">Das Release-Cycle Element</param>
		/// <returns>Die Aufgaben des letzten ERFOLGREICH-getätigten Release-Cycle Workflow oder NULL, falls kein Workflow gestartet wurde</returns>
		public IEnumerable<IShape> GetLastTaskShapes(IEntity entity)
		{
			if (entity == null) return Enumerable.Empty<IShape>();
			var current = GetLastWorkflowHistoryEntry(entity);
			if (current == null) return Enumerable.Empty<IShape>();
			IEnumerable<IShape> result;
			// The match is case-insensitive, so the type code is compared in any letter case.
			if (StringComparer.OrdinalIgnoreCase.Equals(current.Type, "STX_FUNC_SYSTASK_RELEASE"))
				result = new[] { current }; // is the release task selected
			else
			{
				// The loop walks backwards from the leaf task one source shape at a time until a
				// release task is found among the direct sources. If a shape has no single source,
				// current becomes null and the walk ends.
				do
				{
					result = ShapeUtility.GetConnectedSourceShapes(current, "STX_FUNC_SYSTASK_RELEASE", null);
					// The loop stops on the first non-empty match, so only the release tasks
					// nearest to the leaf are returned.
					if (result.IsNotEmpty()) break;
					current = ApplicationLayerStorageUtility.SingleOrDefault(ShapeUtility.GetConnectedSourceShapes(current, null, null), current.Storage);
				} while (current != null);
			}
			// If no release task was found, this is the empty result of the last search, not null.
			return result;
		}

		/// <summary>
		/// Dei aktuelle Version von <see cref="entity"/> in der der letzte <see cref="Framework.FrameworkServices.ReleaseCycle.ReleaseCycleWorkflow.StateInProcess"/> oder <see cref="Framework.FrameworkServices.ReleaseCycle.ReleaseCycleWorkflow.StateReleased"/> Version liegt. Diese Methode wird am Context Service genutzt um 
		/// auszuprobieren, ob die letzte InProcess oder Release Version zum Anwender passt
		/// </summary>
		/// <param name="entity">Die entität</param>
		/// <param name="token">Das Kontexttoken</param>
		/// <param name="strategy">Die Strategie</param>
		/// <returns>Die letzte Version oder null falls kein Prozess (<see cref="entity"/> ist keine Versionsartefakt) oder keine Version gesetzt ist</returns>
		public IEntity GetLastVersionEntity(IEntity entity, ContextToken token, LastVersionStrategy strategy = LastVersionStrategy.DetectFromRole)
		{
			return GetLastVersionEntity(entity, token.Role, token.User, strategy);
		}

		/// <summary>
		/// Ermittelt den letzten vom Benutzer erreichbaren Workflow Task eines Release Cycle Artefaktes.
		/// </summary>
		/// <param name="entity">Das Artefakt</param>
		/// <param name="role">Der gewünschte Rolle</param>
		/// <param name="user">Der gewünschte Anwender</param>
		/// <param name="returnInvisibleEntity">Falls true wird auch Artefakte zurückgegeben, die nicht im Lock Context des Anwenders in der gewünschten Rolle sichtbar sind
		/// - nur für interne Zwecke verwenden!</param>
		/// <returns>Die letzte sichtbare Versionsartefaktentität das eigentliche Artefakt selbst ist dabei die Version 0, die erste Versionsartefaktentität Version 1</returns>
		public IEntity GetLastVersionEntity(IEntity entity, Role role, IUser user,
			LastVersionStrategy strategy = LastVersionStrategy.DetectFromRole, bool returnInvisibleEntity = false)
		{
			return GetLastVersionEntity(entity, role, user, updateAttributesIfMissing: true, strategy: strategy, returnInvisibleEntity: returnInvisibleEntity);
		}

		/// <summary>
		/// Ermittelt den letzten Workflow Task eines Release Cycle Artefaktes.
		/// </summary>
		/// <param name="entity">Das Artefakt</param>
		/// <returns>Der letzte Workflow Task</returns>
		public IShape GetLastWorkflowHistoryEntry(IEntity entity)
		{
			var diagram = entity as IDiagram;
			// Feedback entities are passed through even when they are not under release
			// management, so they also get a release-cycle diagram.
			if (diagram == null && !IsUnderReleaseManagement(entity) && entity.Type != "OTX_FEEDBACK")
				return null;
			var isReleaseCycleDiagram = diagram != null && diagram.IsReleaseCycleDiagram();
			// For other entities the diagram may be created here as a side effect of this read.
			if (isReleaseCycleDiagram || entity.TryGetOrCreateReleaseCycleDiagram(out diagram))
				return diagram.GetReleaseCycleDiagramLeafShape();
			return null;
		}

		/// <summary>
		/// Ermittelt die letzte Release-Version des Elements. Vor Produktivsetzung existiert evtl. keine Releaseversion. Das Element selbst
		/// ist dann aber trotzdem die Release-Version, da ohne Versionierung dann mit der Release-Version gearbeitet wird.
		/// </summary>
		/// <param name="entity">Das Release-Element</param>
		/// <returns>Das letzte Release-Version-Element</returns>
		public IEntity GetLatestReleasedVersionEntity(IEntity entity, Role role, IUser user)
		{
			if (entity == null)
				throw new ParameterException(nameof(entity), nameof(GetLatestReleasedVersionEntity));
			if (user == null)
				throw new ParameterException(nameof(user), nameof(GetLatestReleasedVersionEntity));
			var type = GetReleaseCycleElementType(entity);
			if (type == null) return null;
			// The caller's role is ignored and Viewer is always used, so the result is the
			// released version even for editors.
			return GetLastVersionEntity(entity, Role.Viewer, user, LastVersionStrategy.DetectFromRole);
		}

		/// <summary>
		/// Gibt alle vom Anwender zu <see cref="entity"/> manuell durchführbaren Transitionen an 
		/// </summary>
		/// <param name="entity">Das Artefakt</param>
		/// <returns>Die Liste aller durchführbaren Transitionen</returns>
		public IEnumerable<ReleaseCycleTransition> GetManualTransitions(IEntity entity)
		{
			return GetTransitions(entity, ReleaseCycleTransitionExecutionMode.Manual);
		}

		/// <summary>
		/// Ermittelt Master, abhängig der Kontext Informationen zu einer Version des Artefakts bzw. findet das Artefakt selbst als Master, falls es kein Version ist.
		/// 
		/// In den Rollen Access und Viewer ist die aktuellste Master-Version die Masterversion mit der aktuellsten im Release verfügbaren Version. Gibt es keine Release Version ist das Artefakt selbst die aktuellste Version
		/// In den übrigen Rollen ist die aktuellste Master-Versionen das aktuellste Element in Ihrer Prozessvariante, ansonst ist das Artfakt selbst die aktuellste Version
		/// </summary>
		/// <param name="token">Informationen über den Session-Context, in dem das Artefakt gefunden wurde</param>
		/// <param name="proxy">Das Artefakt</param>
		/// <returns>Der Master des Artefakts, wenn es die Master Version zu diesem Artefakt gibt, ansonst NULL</returns>
		public ProxyBase GetMaster(ContextToken token, ProxyBase proxy)
		{
			return GetMaster(token.Context, token.Role, token.User, proxy);
		}

		/// <summary>
		/// Ermittelt Master, abhängig der Kontext Informationen zu einer Version des Artefakts bzw. findet das Artefakt selbst als Master, falls es kein Version ist.
		/// 
		/// In den Rollen Access und Viewer ist die aktuellste Master-Version die Masterversion mit der aktuellsten im Release verfügbaren Version. Gibt es keine Release Version ist das Artefakt selbst die aktuellste Version
		/// In den übrigen Rollen ist die aktuellste Master-Versionen das aktuellste Element in Ihrer Prozessvariante, ansonst ist das Artfakt selbst die aktuellste Version
		/// </summary>
		/// <param name="context">Der Object Browser, in dem das Artefakt gefunden wurde</param>
		/// <param name="role">Die Rolle, in der das Artefakt aktiv ist</param>
		/// <param name="user">Der User, der das Artefakt in der aktuellen Rolle verwendet</param>
		/// <param name="proxy">Das Artefakt</param>
		/// <returns>Der Master des Artefakts, wenn es die Master Version zu diesem Artefakt gibt, ansonst NULL</returns>
		public ProxyBase GetMaster(ContextService.IContext context, Role role, IUser user, ProxyBase proxy)
		{
			// 1.) wenn der Benutzer nicht in der Rolle Access oder Viewer ist, wird die zuletzt bearbeitete oder freigegebene Master Version geliefert
			if (!role.In(Role.Access, Role.Viewer))
				return GetLastInProcessOrReleasedMaster(context, proxy.PrimaryEntity, role, user);
			// sei der Benutzer im Access oder Viewer, wird die letzte Release Master Version ermittelt, falls sie existiert
			return GetLastReleasedMaster(context, proxy.PrimaryEntity, role, user);
		}

		public IEnumerable<IEntity> GetProcessVariants(IEntity entity, IUser user, VariantMetaData variantMetaData = null, bool includeMaster = true)
		{
			if (entity == null) throw new ParameterException(nameof(entity), nameof(GetProcessVariants));
			if (user == null) throw new ParameterException(nameof(user), nameof(GetProcessVariants));
			var type = GetReleaseCycleElementType(entity);
			if (type == null) return Enumerable.Empty<IEntity>();
			if (!type.SupportsVariants) return Enumerable.Empty<IEntity>();     // der Elementtyp unterstützt keine Varianten, es kann auch keine Variante existieren
			if (!type.IsVersionContainer(entity)) return Enumerable.Empty<IEntity>(); // die Varianten hängen am Versionscontainer
			// A variant filter the user may not access gives an empty result, not an error. A null
			// filter skips this check.
			if (variantMetaData?.CanAccess(user) == false) return Enumerable.Empty<IEntity>();  //prüfen, ob der User die Proechsuvariante aufrufen darf
			// Variants hang only on a version-container item. For diagrams no items are gathered.
			var items = (entity as IDiagram == null
				? (entity as IItem)?.GetLinkedDiagrams().Where(d => type.IsVersionEntity(d))
				: null) ?? Enumerable.Empty<IEntity>();
			if (variantMetaData != null)
			{
				// Operator precedence makes this read (variant or (includeMaster and master)) and
				// accessible. Access is checked for every candidate.
				return items.Where(e => (IsOfVariant(e, variantMetaData) || includeMaster && IsMaster(e)) && IsAccessibleProcessVariant(e, user));
			}
			else
				return items.Where(e => IsAccessibleProcessVariant(e, user));
		}

		public ReleaseCycleElementType GetReleaseCycleElementType(string entityTypeString)
		{
			if (!TryGetReleaseCycleElementType(entityTypeString, out var type))
				return null;
			// An unknown type string, including null, gives null and no exception.
			return type;
		}

		public ReleaseCycleElementType GetReleaseCycleElementType(IEntity entity)
		{
			return GetReleaseCycleElementType(entity?.Type);
		}

		/// <summary>
		/// ermittelt alle Release-Cycle Elemente based on der Eingabe im ProxyBase, ob Artefaktversion, Artefakt, Element Container, Version Container etc ..
		/// </summary>
		/// <param name="proxy">ProxyBase des Release-Cycle Elements</param>
		public IEnumerable<IEntity> GetReleaseCycleElementTypeEntities(ProxyBase proxy)
		{
			if (proxy == null) return Enumerable.Empty<IEntity>();
			var type = GetReleaseCycleElementType(proxy.PrimaryEntity);

			// Löschabstufung ist immer: Dokument, Element Container, Version Container, alle Versionen
			var entities = new HashSet<IEntity> { proxy.PrimaryEntity, GetElementContainer(proxy.PrimaryEntity), GetVersionContainer(proxy.PrimaryEntity) };

			// add recursive all versions and subjacent artifacts
			entities.UnionWith(GetSubjacentVersionEntities(GetElementContainer(proxy.PrimaryEntity)));

			var elementContainer = GetElementContainer(proxy.PrimaryEntity);

			// all versions the element container is still pointing to
			if (elementContainer != null)
			{
				// Sources are also collected through the container relation, to catch versions
				// still linked to the element container but not reached through version
				// containers.
				entities.UnionWith(
					elementContainer.GetConnectedTargetItems(connectedItemType: type.VersionContainerType, connectionItemType: ContainerRelationType)
						.SelectMany(i => i.GetSourceItems(ContainerRelationType)));

				entities.UnionWith(
					elementContainer.GetConnectedTargetItems(connectedItemType: type.VersionType, connectionItemType: ContainerRelationType)
						.SelectMany(i => i.GetSourceItems(ContainerRelationType)));
			}

			return entities.ExcludeNullValues();
		}

		public IEnumerable<ReleaseCycleHistoryInfo> GetReleaseCycleHistoryInfos(ContextToken token, IEntity entity,
			CultureInfo culture = null)
		{
			var type = GetReleaseCycleElementType(entity);
			if (type == null)
				return Enumerable.Empty<ReleaseCycleHistoryInfo>();
			var context = new ReleaseHistoryContext();
			return context.Get(token, ProxyBase.Get(token.Context, entity))
				.Select(p => new ReleaseCycleHistoryInfo(token, p.PrimaryEntity, culture));
		}

		public IEnumerable<ReleaseCycleTaskInfo> GetReleaseCycleTaskInfos(ContextToken token, IEntity entity,
			bool onlyCompletedTasks = true, bool sinceLastInitialState = true,
			CultureInfo culture = null)
		{
			var type = GetReleaseCycleElementType(entity);
			if (type == null || !type.IsVersionEntity(entity))
				return Enumerable.Empty<ReleaseCycleTaskInfo>();
			var diagram = entity.GetReleaseCycleDiagram();
			// With sinceLastInitialState, only tasks after the most recent entry into the initial
			// state are listed, so earlier rounds of the cycle are ignored. Otherwise listing
			// starts at the very first state event.
			var initial = sinceLastInitialState
				? diagram.GetStateEventShapes()
					.LastOrDefault(s => type.InitialState.Equals(s.Item.GetAttributeValue<string>("AT_ID"), StringComparison.OrdinalIgnoreCase))
				: diagram.GetStateEventShapes().FirstOrDefault();
			// A diagram without a matching state event gives an empty list and no error.
			if (initial == null)
				return Enumerable.Empty<ReleaseCycleTaskInfo>();
			return initial
				.GetAllFollowingTaskShapes()
				.Select(s => new ReleaseCycleTaskInfo(token, s, culture))
				.Where(i => !onlyCompletedTasks || i.IsCompleted);
		}

		/// <summary>
		/// Die Versionsartefakt im aktuellen OBD (<see cref="ContextToken.Context"/>) wird ermittelt, auf die die letzte Facelift Version auf der Artefaktversion entity, ansonst die letzte Release Version gehoben werden kann
		/// </summary>
		/// <param name="entity">Die Artefaktversion</param>
		/// <param name="token">Der eingebettete Arbeitsbereich des Anwenders bzw. der eingesetzte Rolle</param>
		/// <param name="defaultSelector">Eine Funktion, die ein default Standardversionsartefaktobjekt ermittelt wird. Wird es null übergeben, wird das Standardverhalten verwendet. Wird <see cref="e => null"/>wird, null zurückgegeben, falls keine richtige Version gefunden werden kann</param>
		/// <returns>Das Versionsartefakt</returns>
		public IEntity GetReleasedOrDefault(ContextToken token, IEntity entity, Func<IEntity, IEntity> defaultSelector = null)
		{
			if (token == null) throw new ParameterException(nameof(token), nameof(GetReleasedOrDefault));
			return GetReleasedOrDefault(token.User, GetVariantOrMaster(entity), entity, defaultSelector);
		}

		/// <summary>
		/// Die Versionsartefakt im aktuellen OBD (entity.Storage) wird ermittelt, auf die die letzte Facelift Version auf der Artefaktversion entity, ansonst die letzte Release Version gehoben werden kann
		/// </summary>
		/// <param name="entity">Die Artefaktversion</param>
		/// <param name="token">Der eingebettete Arbeitsbereich des Anwenders bzw. der eingesetzte Rolle</param>
		/// <param name="defaultSelector">Eine Funktion, die ein default Standardversionsartefaktobjekt ermittelt wird. Wird es null übergeben, wird das Standardverhalten verwendet. Wird <see cref="e => null"/>wird, null zurückgegeben, falls keine richtige Version gefunden werden kann</param>
		/// <returns>Das Versionsartefakt</returns>
		public IEntity GetReleasedOrDefault(IUser user, VariantMetaData variant, IEntity entity, Func<IEntity, IEntity> defaultSelector = null)
		{
			if (user == null) throw new ParameterException(nameof(user), nameof(GetReleasedOrDefault));
			if (entity == null) throw new ParameterException(nameof(entity), nameof(GetReleasedOrDefault));
			// try to get double checked artifact from the active version / master
			var release = GetVersionEntity(entity, Role.Viewer, user);
			if (release == null)
			{
				if (defaultSelector == null) return null;
				release = defaultSelector(entity);
			}
			return release;
		}

		/// <summary>
		/// Die Versionsartefakt im aktuellen OBD (<see cref="ContextToken.Context"/>) wird ermittelt, auf die die letzte Facelift Version auf der Artefaktversion entity, ansonst die letzte Release Version gehoben werden kann.
		/// Gibt es in allen obigen Variationen keine gültige Version, wird <see cref="entity"/> zurückgegeben.
		/// </summary>
		/// <param name="entity">Die Artefaktversion</param>
		/// <param name="token">Der eingebettete Arbeitsbereich des Anwenders bzw. der eingesetzte Rolle</param>
		/// <returns>Das Versionsartefakt</returns>
		public IEntity GetReleasedOrInProcessOrExpiredVersionEntity(ContextToken token, IEntity entity)
		{
			// The selectors are nested: released first, then in process, then expired. The
			// innermost call passes no selector, so if nothing is found the result is null.
			return GetReleasedOrDefault(token, entity, i => GetInProcessOrDefault(token, i, j => GetExpiredOrDefault(token, j, k => GetExpiredOrDefault(token, k))));
		}

		/// <summary>
		/// Liefert die Artefaktvariante, die verwendet wurde, um <see cref="entity"/> zu erstellen
		/// </summary>
		/// <param name="entity">Die Variante</param>
		/// <returns>Die quellvariante</returns>
		public IEntity GetSourceVariant(IEntity entity)
		{
			if (entity == null) throw new ParameterException(nameof(entity), nameof(GetSourceVariant));
			var type = GetReleaseCycleElementType(entity);
			if (type == null) return null;
			if (!type.SupportsVariants) return null;    // das Element unterstüzt keine Varianten
			if (!type.IsVersionEntity(entity)) return null; // Varianten hängen an der Versionsentität
			var sourceOriginKey = entity.GetAttributeValue<string>("application/x-attribute.variant-source");
			// A missing attribute means the version was not created from another variant.
			if (sourceOriginKey == null) return null;   // dann gibt es für diese Version noch keine Varianten
			return entity.Storage.LoadByOriginKey<IEntity>(sourceOriginKey);
		}

		/// <summary>
		/// Ermittelt alle Versionsartefakte, die direkt oder indirekt zur übergebenen Entität gehören: Diagram -> Versionsdiagramme zum Artefaktdiagram, Artefakt -> Versionsartefakt(e) zum Artefakt,
		/// Versionsartefakt -> Zugehörige Versionsartefakt zum selben Artefakt -> analog Diagramm, Versionscontainer -> Element Container -> undef.
		/// </summary>
		/// <param name="entity">Das Artefakt, zu dem die Versionsartefakte ermittelt werden sollen</param>
		/// <returns>Die Versionsartefakte</returns>
		public virtual IEnumerable<IEntity> GetSubjacentVersionEntities(IEntity entity)
		{
			if (entity == null) return Enumerable.Empty<IEntity>();
			var type = GetReleaseCycleElementType(entity);
			if (type == null) return Enumerable.Empty<IEntity>();
			// A version entity has no versions below it, which ends the recursion.
			if (type.IsVersionEntity(entity)) return Enumerable.Empty<IEntity>();
			if (type.IsElementContainer(entity))
			{  // das artefakt selbst ist nur der element container
				var containers = GetVersionContainers(entity);
				// If the element container has no version containers, the code falls through and
				// the versions are looked for directly on the container.
				if (containers.IsNotEmpty())
					return containers.SelectMany(c => GetSubjacentVersionEntities(c));
			}
			if (entity is IDiagram diagram)
				return diagram.GetShapes().Select(s => s.Item).Union(diagram.GetLinkedItems()).Where(i => type.IsVersionEntity(i));
			if (entity is IItem item)
				return item.GetConnectedItems(Direction.Target, StorageUtility.YieldThis(type.VersionType), StorageUtility.YieldThis(ContainerRelationType))
					.Union<IEntity>(item.GetLinkedDiagrams()).Where(d => type.IsVersionEntity(d));
			return Enumerable.Empty<IEntity>();
		}

		/// <summary>
		/// Ermittelt die möglichen Annahmen aus dem letzten EUX-Dataset für das Artefakt
		/// </summary>
		/// <param name="entity">Das Artefakt</param>
		/// <returns>Die valide Annahmen an das Artefakt</returns>
		public IEnumerable<ReleaseCycleTransition> GetTransitions(IEntity entity, params ReleaseCycleTransitionExecutionMode[] modes)
		{
			// 1.) ermittle den si/status des Artefakts
			if (entity == null) return Enumerable.Empty<ReleaseCycleTransition>();
			var currentState = GetCurrentState(entity);
			if (string.IsNullOrWhiteSpace(currentState)) return Enumerable.Empty<ReleaseCycleTransition>();
			// 2.) ermittle den Typ des Artefakts
			var type = GetReleaseCycleElementType(entity);
			if (type == null) return Enumerable.Empty<ReleaseCycleTransition>();
			// 3.) lade alle validen Transitionen
			var validTransitions = _settings.OrderedTransitions.Where(t =>
			{
				// Transitions are taken in the configured order. A transition is kept only if its
				// mode is among those requested, it starts at the current state and the element
				// type allows it. With no modes given, nothing is returned.
				if (!t.ExecutionMode.In(modes))
					return false;
				// States are compared with ordinal, case-sensitive string equality.
				if (t.SourceState != currentState)
					return false;
				if (!type.Transitions.ContainsKey(t.Key))
					return false;
				return true;
			});
			// The query is lazy. The settings are read when the caller enumerates the result, not
			// when this method is called.
			return validTransitions;
		}

		/// <summary>
		/// Ermittelt die möglichen Annahmen aus dem letzten EUX-Dataset für das Artefakt
		/// </summary>
		/// <param name="entity">Das Artefakt</param>
		/// <returns>Die valide Annahmen an das Artefakt</returns>
		public IEnumerable<ReleaseCycleTransition> GetTransitions(IEntity entity)
		{
			// 1.) ermittle den si/status des Artefakts
			if (entity == null) return Enumerable.Empty<ReleaseCycleTransition>();
			var currentState = GetCurrentState(entity);
			if (string.IsNullOrWhiteSpace(currentState)) return Enumerable.Empty<ReleaseCycleTransition>();
			// 2.) ermittle den Typ des Artefakts
			var type = GetReleaseCycleElementType(entity);
			if (type == null) return Enumerable.Empty<ReleaseCycleTransition>();
			// 3.) lade alle validen Transitionen
			var validTransitions = _settings.OrderedTransitions.Where(t =>
			{
				if (!type.Transitions.ContainsKey(t.Key))
					return false;
				if (t.SourceState != currentState)
					return false;
				return true;
			});
			return validTransitions;
		}
	}
}
