namespace Evvitor.Base.Framework
{
    /// <summary>
    /// The part of BrushInfo that reads the method configuration (compiled with it).
    /// </summary>
    public partial struct BrushInfo
    {
        /// <summary>
        /// A brush that names a global brush and has no colour of its own takes that brush's
        /// values.
        /// </summary>
        public void Init(FrameworkServices.Configuration.Method.Method method)
        {
            if (method == null || string.IsNullOrEmpty(BrushKey) || !Color.IsEmpty)
            {
                return;
            }

            if (method.GlobalBrushes.TryGetValue(BrushKey, out var global))
            {
                Color = global.Color;
                Type = global.Type;
                Hatch = global.Hatch;
                Style = global.Style;
                Data = global.Data;
            }
        }
    }
}
