namespace Evvitor.Base.Framework
{
    /// <summary>
    /// The part of PenInfo that reads the method configuration (compiled with it).
    /// </summary>
    public partial struct PenInfo
    {
        /// <summary>
        /// A pen that names a global pen and has no colour of its own takes that pen's colour,
        /// style and width.
        /// </summary>
        public void Init(FrameworkServices.Configuration.Method.Method method)
        {
            if (method == null || string.IsNullOrEmpty(PenKey) || !Color.IsEmpty)
            {
                return;
            }

            if (method.GlobalPens.TryGetValue(PenKey, out var global))
            {
                Color = global.Color;
                Style = global.Style;
                Width = global.Width;
            }
        }
    }
}
