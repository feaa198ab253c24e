using System.ComponentModel.DataAnnotations;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    /// <summary>
    /// Represents the data source component responsible for providing the shape data for a favorites diagram.
    /// </summary>
    /// <seealso cref="Evvitor.Base.Framework.FrameworkServices.BusinessObjects.DiagramShapesDataSource" />
    public class FavoritesDiagramShapesDataSource : DiagramShapesDataSource
    {
        /// <summary>Initializes a new instance of the <see cref="FavoritesDiagramShapesDataSource" /> class.</summary>
        /// <param name="settings">The settings.</param>
        public FavoritesDiagramShapesDataSource(SettingsBase settings) : base(settings)
        { }

        /// <summary>Determines whether this instance can copy the specified token and proxy.</summary>
        /// <param name="token">The token.</param>
        /// <param name="proxy">The proxy.</param>
        /// <returns>
        ///   <c>true</c> if this instance can copy the specified token; otherwise, <c>false</c>.
        /// </returns>
        protected override bool CanCopyInternal(ContextToken token, ProxyBase proxy)
        {
            // The creator check runs only after the base check allows the copy. Unlike the detail
            // data source, a proxy without a defining shape passes a null diagram to IsCreator.
            return base.CanCopyInternal(token, proxy) && IsCreator(token, proxy.DefiningShape?.Diagram);
        }

        /// <summary>Determines whether this instance can insert the specified token and proxy.</summary>
        /// <param name="token">The token.</param>
        /// <param name="proxy">The proxy.</param>
        /// <param name="type">The type.</param>
        /// <returns>
        ///   <c>true</c> if this instance can insert the specified token; otherwise, <c>false</c>.
        /// </returns>
        protected override bool CanInsertInternal(ContextToken token, ProxyBase proxy, string type)
        {
            // Inserting into a favourites diagram also requires the current user to be the creator
            // of the diagram that defines the shape.
            return base.CanInsertInternal(token, proxy, type) && IsCreator(token, proxy.DefiningShape?.Diagram);
        }

        /// <summary>Determines whether this instance can move the specified token.</summary>
        /// <param name="token">The token.</param>
        /// <param name="proxy">The proxy.</param>
        /// <param name="moveAction">The move action.</param>
        /// <returns>
        ///   <c>true</c> if this instance can move the specified token; otherwise, <c>false</c>.
        /// </returns>
        protected override bool CanMoveInternal(ContextToken token, ProxyBase proxy, MoveAction moveAction)
        {
            // Moving shapes follows the same creator rule as copy and insert.
            return base.CanMoveInternal(token, proxy, moveAction) && IsCreator(token, proxy.DefiningShape?.Diagram);
        }

        /// <summary>Tries to remove the shape from its data source</summary>
        /// <param name="token">ContextToken</param>
        /// <param name="proxy">Proxy of the shape to remove</param>
        /// <returns>True if the shape could be removed from its data source</returns>
        protected override bool? CanRemoveInternal(ContextToken token, ProxyBase proxy)
        {
            // The base result is nullable; anything other than an explicit true, including null,
            // is treated as not removable before the creator is checked.
            return base.CanRemoveInternal(token, proxy) == true && IsCreator(token, proxy.DefiningShape?.Diagram);
        }
    }
}
