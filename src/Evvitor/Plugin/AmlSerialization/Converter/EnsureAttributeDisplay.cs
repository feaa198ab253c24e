/*
 * Adds an attribute display of a configured type to a shape that has none yet. The constructor
 * reads every setting once into fields. Run turns these into an AttributeDisplay template and
 * passes it to CreateAttributeDisplay, which creates a transient display in the shape's storage
 * and copies the template's values onto it through SetAttributeDisplayFromDefault. It stores the
 * result only for persistent shapes. With null settings _type stays null and Run never changes
 * anything.
 */
using System;
using System.Drawing;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Plugin.AmlSerialization.Converter
{
    /// <summary>
    ///     Ensures the shape has an attribute display according to the input arguments.
    /// </summary>
    public class EnsureAttributeDisplay : CustomEntityOperationBase
    {
        private readonly AttributeDisplayAlignment _alignment;
        private readonly AttributeDisplayFlags _displayFlags;
        private readonly string _fontKey;
        private readonly PointF _offset;
        private readonly AttributeDisplayPort _port;
        private readonly SizeF _size;
        /// <summary>
        /// Null when the Type setting is missing; Run then does nothing.
        /// </summary>
        private readonly string _type;

        #region Constructors

        public EnsureAttributeDisplay(AmlOperationSetting settings)
        {
            if (settings != null)
            {
                // Missing keys fall back to Left alignment, the TypeName flag and no port.
                _alignment = settings.TryGetValue("Alignment", out var setting)
                    ? setting.ValueToEnum<AttributeDisplayAlignment>()
                    : AttributeDisplayAlignment.Left;
                _displayFlags = settings.TryGetValue("DisplayFlags", out setting)
                    ? setting.ValueToEnum<AttributeDisplayFlags>()
                    : AttributeDisplayFlags.TypeName;
                _fontKey = settings.TryGetValue("FontKey", out setting) ? setting.Value : null;
                _port = settings.TryGetValue("Port", out setting)
                    ? setting.ValueToEnum<AttributeDisplayPort>()
                    : AttributeDisplayPort.None;
                _type = settings.TryGetValue("Type", out setting) ? setting.Value : null;

                // The out parameters write straight into the readonly fields, which is allowed
                // inside the constructor.
                GetSizeAndOffset(settings, out _size, out _offset);
            }
        }

        #endregion

        #region Methods

        /// <summary>
        ///     Runs the operation.
        /// </summary>
        /// <param name="entity">The shape.</param>
        /// <param name="options">The converter options. Allows conditional conversions.</param>
        /// <returns>
        ///     True if the operation did any changes, false if nothing did change.
        /// </returns>
        public override bool Run(IEntity entity, ConverterOptions options)
        {
            var shape = entity as IShape;
            // Non-shape entities and a blank display type produce no change.
            if (shape == null || string.IsNullOrWhiteSpace(_type)) return false;

            // An existing display of this type is left untouched, so repeated runs add nothing.
            if (shape.GetAttributeDisplay(_type) != null)
                return false;

            // CreateAttributeDisplay needs the method from the application layer storage to create
            // the font style, and it returns early without it.
            var method = shape.Storage.GetFromApplicationLayerStorage(als => als.Context.Method);
            var defaultAttributeDisplay = new AttributeDisplay
            {
                Alignment = _alignment,
                DisplayFlags = _displayFlags.YieldThis().ToArray(),
                Font = _fontKey,
                Offset = _offset,
                Port = _port,
                Size = _size,
                Type = _type
            };
            CreateAttributeDisplay(method, shape.Storage, shape, defaultAttributeDisplay);
            return true;
        }

        private static void CreateAttributeDisplay(IMethod method, IStorage storage, IShape shape, AttributeDisplay defaultAttributeDisplay)
        {
            if (method == null || shape == null)
            {
                return;
            }

            // Checks again for an existing display, since this helper also handles the case where
            // one is already present.
            var attr = shape.GetAttributeDisplay(defaultAttributeDisplay.Type);
            var isNew = attr == null;
            if (isNew)
            {
                attr = storage.CreateTransientAttributeDisplay(shape, defaultAttributeDisplay.Type);
            }

            if (attr == null)
            {
                return;
            }

            // An existing display is only overwritten when the template's CreationMode is Force;
            // otherwise it is left as it is.
            if (isNew || defaultAttributeDisplay.CreationMode == AttributeDisplayCreationMode.Force)
            {
                SetAttributeDisplayFromDefault(method, storage, defaultAttributeDisplay, attr);

                // The display is stored with its dependencies only for a persistent shape; on
                // other shapes it stays transient.
                if (shape.IsPersistent)
                {
                    storage.StoreWithDependencies(attr);
                }
            }
        }

        #region Setup

        private static void GetSizeAndOffset(AmlOperationSetting settings, out SizeF size, out PointF offset)
        {
            // Missing keys give 0, and the integers become floats. For example, Size.Width=100
            // with no Size.Height gives SizeF(100, 0).
            var width = settings.TryGetValue("Size.Width", out var setting) ? setting.ValueToInt() : 0;
            var height = settings.TryGetValue("Size.Height", out setting) ? setting.ValueToInt() : 0;
            size = new SizeF(width, height);

            var x = settings.TryGetValue("Offset.X", out setting) ? setting.ValueToInt() : 0;
            var y = settings.TryGetValue("Offset.Y", out setting) ? setting.ValueToInt() : 0;
            offset = new PointF(x, y);
        }

        private static void SetAttributeDisplayFromDefault(IMethod method, IStorage storage, AttributeDisplay defaultAttributeDisplay, IAttributeDisplay attr)
        {
            attr.Alignment = defaultAttributeDisplay.Alignment;
            if (defaultAttributeDisplay.DisplayFlags != null)
            {
                // The first flag replaces the display's current flags and each later one is OR-ed
                // in. For example, flags [a, b] give a | b, discarding what was set before.
                for (var i = 0; i < defaultAttributeDisplay.DisplayFlags.Length; i++)
                {
                    attr.DisplayFlags = i == 0
                        ? defaultAttributeDisplay.DisplayFlags[i]
                        : (attr.DisplayFlags | defaultAttributeDisplay.DisplayFlags[i]);
                }
            }

            // The font is only replaced when a style can be created from the key; otherwise the
            // display keeps its current font.
            var fs = MethodHelper.CreateFontStyle(method, storage, defaultAttributeDisplay.Font);
            if (fs != null)
            {
                attr.FontStyle = fs;
            }

            attr.Offset = defaultAttributeDisplay.Offset;
            attr.OrderNum = defaultAttributeDisplay.OrderNum;
            attr.Port = defaultAttributeDisplay.Port;
            // Size and rotation are applied only to displays that implement IAttributeDisplay2.
            if (attr is IAttributeDisplay2 attr2)
            {
                attr2.Size = defaultAttributeDisplay.Size;
                attr2.Rotation = defaultAttributeDisplay.Rotation;
            }
        }

        #endregion

        #endregion
    }
}
