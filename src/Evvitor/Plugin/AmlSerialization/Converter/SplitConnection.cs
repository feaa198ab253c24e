/*
 * Replaces a structure connection shape with a new object shape placed between its two ends. Run
 * first checks the settings and the shape, then creates the new shape through MethodHelper, using
 * the method from application-layer storage. It finds connection item types from the source to the
 * new shape and from the new shape to the target, creates two connection shapes and connects them.
 * It then copies mapped attributes from the old connection onto the new item and finally deletes
 * the old shape and its item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;

namespace Evvitor.Plugin.AmlSerialization.Converter
{
    public class SplitConnection : CustomEntityOperationBase
    {
        /// <summary>
        /// Entries of the form from=to that name the attribute types to copy; see CopyAttributes.
        /// </summary>
        private readonly IEnumerable<string> _attributeMapping;
        private readonly string _newItemType;
        private readonly string _newShapeType;
        private readonly bool _requireDisplayedAttribute;

        public SplitConnection(AmlOperationSetting settings)
        {
            if (settings != null)
            {
                _newShapeType = settings.TryGetValue("NewShapeType", out var setting) ? setting.Value : null;

                _newItemType = settings.TryGetValue("NewItemType", out setting) ? setting.Value : null;

                _attributeMapping = settings.TryGetValue("AttributeMapping", out setting)
                    ? setting.SplitValueToHashSet()
                    : Enumerable.Empty<string>();

                // Off unless the setting exists and reads true.
                _requireDisplayedAttribute = settings.TryGetValue("RequireDisplayedAttribute", out setting)
                                            && setting.GetValue<bool>();
            }
        }

        public override bool Run(IEntity context, ConverterOptions options)
        {
            if (string.IsNullOrWhiteSpace(_newItemType) || string.IsNullOrWhiteSpace(_newShapeType))
            {
                return false;
            }

            if (!(context is IShape shape))
            {
                return false;
            }

            if (shape.Item == null || shape.Item.Kind != ItemKind.CXN)
            {
                return false;
            }

            if (!shape.IsStructureConnection())
            {
                return false;
            }

            // When required, the connection must show at least one attribute display whose type
            // has a value on its item.
            if (_requireDisplayedAttribute)
            {
                if (shape.GetAttributeDisplays().IsEmpty()
                    || !shape.GetAttributeDisplays().Any(x => shape.Item.GetAttributes(x.Type.YieldThis()).IsNotEmpty()))
                {
                    return false;
                }
            }

            var storage = shape.Storage;
            var method = storage.GetFromApplicationLayerStorage(als => als.Context.Method);

            var diagram = shape.Diagram;
            var sourceShape = shape.GetSourceShapes().FirstOrDefault();
            var targetShape = shape.GetTargetShapes().FirstOrDefault();

            if (sourceShape == null || targetShape == null)
            {
                return false;
            }

            var newShape = MethodHelper.CreateNewShape(method, storage, _newShapeType, diagram);
            if (newShape == null)
            {
                return false;
            }

            // When no allowed connection type exists between the two shapes, the CTX_INVALID item
            // type is used instead, so null here means that lookup failed as well.
            var itemInterface = MethodHelper.GetPossibleConnection(
                method,
                diagram,
                shape.GetSourceShapes().First(),
                newShape)
                                ?? MethodHelper.GetItemType(method, "CTX_INVALID");

            var itemInterface2 = MethodHelper.GetPossibleConnection(
                method,
                diagram,
                newShape,
                shape.GetTargetShapes().First())
                                 ?? MethodHelper.GetItemType(method, "CTX_INVALID");

            // The new shape and its item are deleted, so nothing created by this call stays in the
            // diagram.
            if (itemInterface == null || itemInterface2 == null)
            {
                storage.Delete(new IEntity[] { newShape, newShape.Item });
                return false;
            }

            var newShape2 = MethodHelper.CreateNewConnectionShape(method, storage, itemInterface, diagram);
            var newShape3 = MethodHelper.CreateNewConnectionShape(method, storage, itemInterface2, diagram);

            MethodHelper.ConnectShapes(newShape2, sourceShape, newShape);
            MethodHelper.ConnectShapes(newShape3, newShape, targetShape);

            // Attributes are copied before the delete below, while the old shape and its item are
            // still available.
            CopyAttributes(shape.Item, shape, newShape.Item);

            storage.Delete(new IEntity[] { shape, shape.Item });

            return true;
        }

        private void CopyAttributes(IItem source, IShape sourceShape, IItem target)
        {
            foreach (var pair in _attributeMapping)
            {
                var tokens = pair.Split('=');

                if (tokens.Length == 0)
                {
                    continue;
                }

                // An entry without '=' gives a single token, so First and Last are the same and
                // the attribute is copied onto its own type; "Name=Desc" copies Name to Desc.
                var fromAttributeType = tokens.First();

                // [DISPLAYED], in any letter case, picks the type of the first attribute display
                // on the old shape.
                if (fromAttributeType.Equals("[DISPLAYED]", StringComparison.OrdinalIgnoreCase))
                {
                    fromAttributeType = sourceShape.GetAttributeDisplays().FirstOrDefault()?.Type;
                }

                var toAttributeType = tokens.Last();

                // Each culture's value is copied separately and keeps its culture.
                foreach (var attr in source.GetAttributes(fromAttributeType.YieldThis()))
                {
                    try
                    {
                        // A failed write is swallowed, so one bad value does not stop the
                        // remaining copies.
                        target.SetAttributeValue(toAttributeType, attr.Culture, attr.Value);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }
    }
}
