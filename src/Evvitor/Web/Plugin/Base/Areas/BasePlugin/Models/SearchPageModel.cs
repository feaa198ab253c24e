/*
 * Plain data holders for a search page: a Category tree with nested SubCategories, and a
 * SearchModel holding the categories, UI texts and submitted search parameters. Both constructors
 * start their lists empty, so views can iterate without null checks.
 */
using System.Collections.Generic;

using Evvitor.Base.WebUtilities;

namespace Evvitor.Web.Plugin.Base.Areas.BasePlugin.Models
{
    public class Category
    {
        public Category()
        {
            SubCategories = new List<Category>();
        }

        public string Id { get; set; }
        public List<Category> SubCategories { get; set; }
        public string Title { get; set; }
    }

    public class SearchModel
    {
        public SearchModel()
        {
            Categories = new List<Category>();
        }

        public List<Category> Categories { get; set; }

        /// <summary>
        /// Read from the application properties on every access instead of being stored in the
        /// model.
        /// </summary>
        public string ProcessObjectsWithoutDiagramsSubCategory
            => WebApplication.Current.Properties.ProcessObjectsWithoutDiagramsSubCategory;

        public string SearchCategoryTitle { get; set; }

        public string SearchCategoryTitleText { get; set; }

        public string SearchData { get; set; }

        public string SearchDataMissingMessageText { get; set; }

        public string SearchDescriptionDisplayLength { get; set; }

        public bool SearchReleasedOnly { get; set; }

        public string SearchSubCategoryIds { get; set; }

        public string SearchSubmitTitle { get; set; }

        public string SearchTerm { get; set; }

        public string SearchTermTitle { get; set; }

        public string SearchTitle { get; set; }
    }
}
