namespace Evvitor.Base.Framework
{
    /// <summary>
    /// A diagram that carries a layout calculated for it, standing in for the original diagram
    /// while it is rendered. Renderers and layouters hand it back as the layouted diagram; it is
    /// not to be persisted back to storage.
    /// </summary>
    public interface IDiagramLayoutControlling : IDiagram
    {
        /// <summary>
        /// True once the shapes carry the calculated layout.
        /// </summary>
        bool IsLayouted { get; set; }
    }
}
