/*
 * Identifies objects created for rendering, either wrapping the primary key of an original entity
 * or standing alone with its own Guid. Keys compare first by Guid and then, on a tie, by their
 * originals, and equality follows from that comparison. A key can resolve itself through Load to a
 * shape in a shared map or to the font style or attribute it was built for.
 */
using System;
using System.Collections.Generic;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Rendering
{
    internal class RenderPrimaryKey : IPrimaryKey
    {
        /// <summary>
        /// Prefix for the key strings of keys without an original, followed by the Guid.
        /// </summary>
        internal const string RENDER_INTERN_KEY = "RenderInternKey_";

        private readonly VirtualStorage.VirtualAttribute _attribute;
        private readonly VirtualStorage.VirtualFontStyle _fontStyle;
        private readonly Guid _guid;
        /// <summary>
        /// Map from keys to temporary shapes; the third constructor can share one map among many
        /// keys, the others each start an empty one.
        /// </summary>
        private readonly Dictionary<IPrimaryKey, RenderShape> _temporaryShapeMap;

        public RenderPrimaryKey(VirtualStorage.VirtualFontStyle fontStyle)
        {
            OriginalPrimaryKey = null;
            _temporaryShapeMap = new Dictionary<IPrimaryKey, RenderShape>();
            _guid = Guid.NewGuid();
            _fontStyle = fontStyle;
        }

        public RenderPrimaryKey(VirtualStorage.VirtualAttribute attribute)
        {
            OriginalPrimaryKey = null;
            _temporaryShapeMap = new Dictionary<IPrimaryKey, RenderShape>();
            _guid = Guid.NewGuid();
            _attribute = attribute;
        }

        /// <summary>
        /// A new Guid is made when there is no original, or when the original is a shape on a
        /// diagram other than the diagram proxy's original. Otherwise _guid keeps its default
        /// value, so two keys wrapping the same shape of the same diagram tie on Guid and compare
        /// equal through their originals.
        /// </summary>
        public RenderPrimaryKey(IEntity originalEntity, RenderDiagram diagramProxy, Dictionary<IPrimaryKey, RenderShape> temporaryShapeMap)
        {
            OriginalPrimaryKey = originalEntity != null ? originalEntity.PrimaryKey : null;
            if (temporaryShapeMap != null)
            {
                _temporaryShapeMap = temporaryShapeMap;
            }
            else
            {
                _temporaryShapeMap = new Dictionary<IPrimaryKey, RenderShape>();
            }
            if (OriginalPrimaryKey == null)
            {
                this._guid = Guid.NewGuid();
            }
            else
            {
                IShape originalShape = originalEntity as IShape;
                if (originalShape != null && !(originalShape.Diagram.PrimaryKey.Equals(diagramProxy?.OriginalDiagram?.PrimaryKey)))
                {
                    this._guid = Guid.NewGuid();
                }
            }
            _fontStyle = null;
            _attribute = null;
        }

        public bool IsNewCreated
        {
            get { return OriginalPrimaryKey == null; }
        }

        public IPrimaryKey OriginalPrimaryKey { get; }

        public IStorage Storage
        {
            // Render keys have no backing storage; reading this property throws.
            get { throw new InvalidOperationException(); }
        }

        /// <summary>
        /// Example: two keys with different Guids differ even if they wrap the same original.
        /// Against a key of another type only the original is compared; with no original the result
        /// is -1, so such a key equals no key of another type.
        /// </summary>
        public int CompareTo(IPrimaryKey other)
        {
            var key = other as RenderPrimaryKey;
            if (key != null)
            {
                var result = _guid.CompareTo(key._guid);
                if ((result == 0) && (OriginalPrimaryKey != null))
                {
                    return OriginalPrimaryKey.CompareTo(key.OriginalPrimaryKey);
                }
                return result;
            }
            if (OriginalPrimaryKey != null)
            {
                return OriginalPrimaryKey.CompareTo(other);
            }
            return -1;
        }

        public int CompareTo(object obj)
        {
            var key = obj as RenderPrimaryKey;
            if (key != null)
            {
                int result = _guid.CompareTo(key._guid);
                if ((result == 0) && (OriginalPrimaryKey != null))
                {
                    return OriginalPrimaryKey.CompareTo(key.OriginalPrimaryKey);
                }
                return result;
            }
            if (OriginalPrimaryKey != null)
            {
                return OriginalPrimaryKey.CompareTo(obj);
            }
            return -1;
        }

        public bool Equals(IPrimaryKey other)
        {
            return CompareTo(other) == 0;
        }

        public override bool Equals(object obj)
        {
            return CompareTo(obj) == 0;
        }

        /// <summary>
        /// A key with an original hashes as that original, so keys that are equal by original,
        /// including the persistent key itself, also hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            if (OriginalPrimaryKey != null)
            {
                return OriginalPrimaryKey.GetHashCode();
            }
            return _guid.GetHashCode();
        }

        public IStorable Load()
        {
            // The lookup uses this key's Equals and GetHashCode, so an equal key stored in the
            // shared map resolves here too; without a map entry the font style is returned if set,
            // else the attribute, else null.
            if (_temporaryShapeMap.ContainsKey(this))
            {
                return _temporaryShapeMap[this];
            }
            else
            {
                return (IStorable)_fontStyle ?? _attribute;
            }
        }

        public string ToKeyString()
        {
            // Keys with an original share its key string, so the prefix marks only keys that stand
            // alone.
            if (this.OriginalPrimaryKey != null)
            {
                return OriginalPrimaryKey.ToKeyString();
            }
            return RENDER_INTERN_KEY + _guid.ToString();

        }
    }
}
