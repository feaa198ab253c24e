namespace Evvitor.Base.Framework
{
    /// <summary>
    /// Defines a feature id of an entity.
    /// </summary>
    public interface IFeatured
    {
        /// <summary>
        /// Gets the feature id.
        /// </summary>
        /// <value>
        /// The feature id.
        /// </value>
        string FeatureId { get; }
    }
}
