/*
 * Task tile support. TaskTileItem extends DynamicTileItem with status, creator and creation-time
 * values produced by delegates, plus localized labels for them. TaskTileModel holds a header item
 * and a delegate producing these items. Unlike ListTileModel, the model's Items property itself
 * applies the MaxDisplayItems limit.
 */
namespace Evvitor.Web.Interfaces.TileModels
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Web;

    using Evvitor.Base.Framework.Exceptions;

    public class TaskTileItem : DynamicTileItem
    {
        Func<string> _createdBy;
        Func<string> _createdOn;
        Func<string> _statusKey;

        /// <summary>
        /// Only titleKey is needed; every other delegate may be null, which makes its property
        /// return null. Each delegate runs again on every read of its property.
        /// </summary>
        public TaskTileItem(Func<string> titleKey, Func<string> descriptionKey = null, Func<string> statusKey = null, Func<string> createdBy = null, Func<string> createdOn = null, Func<string> url = null, Func<string> imageUrl = null, bool isAlreadyLocalized = false)
            : base(titleKey, descriptionKey, url, imageUrl, isAlreadyLocalized)
        {
            _statusKey = statusKey;
            _createdBy = createdBy;
            _createdOn = createdOn;
        }

        public string CreatedBy
        {
            get
            {
                if (_createdBy != null)
                {
                    return _createdBy();
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// The label texts are localized on every read from fixed keys.
        /// </summary>
        public string CreatedByLabel
        {
            get
            {
                return LocalizationHelpers.Localize("TileTaskCreatedBy");
            }
        }

        public string CreatedOn
        {
            get
            {
                if (_createdOn != null)
                {
                    return _createdOn();
                }
                else
                {
                    return null;
                }
            }
        }

        public string CreatedOnLabel
        {
            get
            {
                return LocalizationHelpers.Localize("TileTaskCreatedOn");
            }
        }

        /// <summary>
        /// This follows the same rule as TileItem.Title: the key is returned unchanged when
        /// IsAlreadyLocalized is set, and localized otherwise. A null StatusKey is passed to
        /// Localize as null.
        /// </summary>
        public string Status
        {
            get
            {
                if (this.IsAlreadyLocalized)
                {
                    return this.StatusKey;
                }
                else
                {
                    return LocalizationHelpers.Localize(this.StatusKey);
                }
            }
        }

        public string StatusKey
        {
            get
            {
                if (_statusKey != null)
                {
                    return _statusKey();
                }
                else
                {
                    return null;
                }
            }
        }
    }

    public class TaskTileModel : ITileModel
    {
        const string _type = "TASK_TILE";
        Func<IEnumerable<TaskTileItem>> _getItems;

        /// <summary>
        /// Throws ParameterException for a null header or delegate. The CSS class defaults to an
        /// empty string, not a size class.
        /// </summary>
        public TaskTileModel(TileItem headerItem, Func<IEnumerable<TaskTileItem>> getItems, int maxDisplayItems = Int32.MaxValue, string cssClass = "")
        {
            if (headerItem == null)
            {
                throw new ParameterException("headerItem", ".ctor");
            }
            if (getItems == null)
            {
                throw new ParameterException("getItems", ".ctor");
            }
            this.HeaderItem = headerItem;
            _getItems = getItems;
            this.MaxDisplayItems = maxDisplayItems;
            this.CssClass = cssClass;
        }

        public string CssClass { get; private set; }

        public TileItem HeaderItem { get; private set; }

        public IEnumerable<TaskTileItem> Items
        {
            get
            {
                if (_getItems != null)
                {
                    // The limit is applied on each read, and the delegate runs again every time.
                    // Example: 12 tasks with MaxDisplayItems 3 give the first 3; the default
                    // Int32.MaxValue keeps all of them.
                    return _getItems().Take(MaxDisplayItems);
                }
                else
                {
                    return Enumerable.Empty<TaskTileItem>();
                }
            }
        }

        public int MaxDisplayItems { get; private set; }

        public string Type
        {
            get
            {
                return _type;
            }
        }
    }
}
