/*
 * Computes ids for proxies outside Element. GetId returns null for a null proxy, the defining or
 * else the hierarchical shape key when useShapeId is set, proxy.Id when there is no release
 * behaviour, and otherwise the same container-aware origin key as Element.GetId. GetVersionId
 * returns null for types outside the release cycle and otherwise resolves the version entity the
 * same way ElementProperties does.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.Services;

namespace Evvitor.Base.Framework.Serialization.ProxyBaseSerialization.Models
{
	public static class ModelUtility
	{
		internal static string GetId(this ProxyBase proxy, ReleaseCycleBehaviourBase releaseBehaviour, bool useShapeId)
		{
			if (proxy == null)
			{
				return null;
			}
			if (useShapeId)
			{
				// Null when the proxy has neither shape.
				return (proxy.DefiningShape ?? proxy.HierarchicalShape)?.OriginKey;
			}
			if (releaseBehaviour == null)
			{
				return proxy.Id;
			}
			if (!releaseBehaviour.TryGetReleaseCycleElementType(proxy.PrimaryEntityType.Name, out var value))
			{
				return proxy.PrimaryEntity.OriginKey;
			}
			if (!value.HasElementContainerType)
			{
				return proxy.PrimaryEntity.OriginKey;
			}
			if (!value.IsElementContainer(proxy.PrimaryEntity))
			{
				return releaseBehaviour.GetElementContainerOriginKey(proxy.PrimaryEntity);
			}
			return proxy.PrimaryEntity.OriginKey;
		}

		internal static string GetVersionId(ProxyBase proxy, Role role, IUser user)
		{
			ReleaseCycleBehaviourBase releaseBehaviour = proxy.Context.Behaviours.ReleaseBehaviour;
			if (releaseBehaviour == null || !releaseBehaviour.TryGetReleaseCycleElementType(proxy.PrimaryEntityType.Name, out var value))
			{
				return null;
			}
			if (value.IsVersionEntity(proxy.PrimaryEntity))
			{
				return proxy.PrimaryEntity.OriginKey;
			}
			IEntity versionEntity = releaseBehaviour.GetVersionEntity(proxy.PrimaryEntity, role, user);
			if (versionEntity == null)
			{
				// A release-managed entity with no version entity for the role and user is an
				// error.
				throw new System.InvalidOperationException();
			}
			return versionEntity.OriginKey;
		}
	}
}
