/*
 * Writes a diagram's path into a configured attribute, once for each configured culture. The
 * constructor reads the attribute type and a list of LCIDs from the settings. Run then applies
 * them to diagram entities and reports whether it acted.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using static Evvitor.LinqUtility;

namespace Evvitor.Plugin.AmlSerialization.Converter
{
    internal class CopyPathToAttribute : CustomEntityOperationBase
    {
        public const string GROUP__COPY_PATH_TO_ATTRIBUTE = "Copy diagram path to attribute";

        /// <summary>
        /// Stays at the invariant culture when no settings are passed.
        /// </summary>
        private readonly IEnumerable<CultureInfo> _cultures = new[] { CultureInfo.InvariantCulture };

        private readonly string _to = string.Empty;

        public CopyPathToAttribute(IContext context, AmlOperationSetting settings) : this(context, (OperationSetting)settings) { }

        public CopyPathToAttribute(IContext context, OperationSetting settings)
        {
            if (settings != null)
            {
                _to = settings.TryGetValue("AttributeType", out var setting1) ? setting1.Value : string.Empty;

                if (!settings.TryGetValue("AttributeLcids", out var setting2)) setting2 = null; var names = setting2?.SplitValueToHashSet();

                // Entries that don't parse as integers are dropped, so "1031,x" yields only
                // culture 1031.
                _cultures = names != null ? names.Select(s => int.TryParse(s, out var lcid) ? lcid : default(int?)).OfType<int>().Select(CultureInfo.GetCultureInfo) : null;

                // When no usable LCID remains, the invariant culture is used on its own.
                if (_cultures.IsEmpty()) { _cultures = _cultures.CheckNull().AppendUnique(CultureInfo.InvariantCulture); }
            }
        }

        public override bool Run(IEntity entity, ConverterOptions options)
        {
            if (entity is IDiagram)
            {
                // The path is computed again for each culture, so every culture gets the same
                // value.
                foreach (var culture in _cultures) entity.SetAttributeValue(_to, culture, MountUnallocatedProcess.Path(entity as IDiagram));

                return true;
            }

            // Entities that are not diagrams are left unchanged.
            return false;
        }
    }
}
