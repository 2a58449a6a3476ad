/*
 * Keeps a GridView's sort column and direction between requests and applies them to a List<T> data
 * source. ManageSortingEvent stores the clicked column and flips or resets the direction,
 * ManagePageIndexChangingEvent moves the page, and both rebind; ManageDataBindingEvent<T> then
 * reorders the source by reflection. The state lives in the grid's Attributes collection, so it is
 * also rendered as attributes of the grid's HTML.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI.WebControls;

namespace lorvinix.Web.UI.WebControls
{
    public static class GridViewExtensions
    {
        // This code represents a Helper that sortd DataSource on GridView SortCommand

        private const string SORT_EXPRESSION_ATTRIBUTE = "sortExpression";
        private const string SORT_DIRECTION_ATTRIBUTE = "sortDirection";

        public static void ManageSortingEvent(this GridView grid, GridViewSortEventArgs e)
        {
            if (!grid.AllowSorting) { return; }

            string oldSortExpression = GetSortExpression(grid);
            SetSortExpression(grid, e.SortExpression);

            // Example: clicking Name on a grid with no stored column stores Name as Ascending;
            // clicking Name again finds it stored and flips to Descending; clicking Price then
            // resets to Ascending.
            if (e.SortExpression != oldSortExpression) { SetSortDirection(grid, SortDirection.Ascending); }
            else
            {
                SortDirection currentSortDirection = GetSortDirection(grid);
                if (currentSortDirection == SortDirection.Ascending) { SetSortDirection(grid, SortDirection.Descending); }
                else { SetSortDirection(grid, SortDirection.Ascending); }
            }

            grid.DataBind();
        }

        public static void ManagePageIndexChangingEvent(this GridView grid, GridViewPageEventArgs e)
        {
            if (!grid.AllowPaging) { return; }

            grid.PageIndex = e.NewPageIndex;
            grid.DataBind();
        }

        public static void ManageDataBindingEvent<T>(this GridView grid)
        {
            Sort<T>(grid);
        }

        #region Private Methods

        private static string GetSortExpression(GridView grid)
        {
            return GetAttribute(grid, SORT_EXPRESSION_ATTRIBUTE);
        }

        private static void SetSortExpression(GridView grid, string value)
        {
            SetAttribute(grid, SORT_EXPRESSION_ATTRIBUTE, value);
        }

        /// <summary>
        /// When no direction is stored, Convert.ToInt32 of a null string gives 0, which is
        /// SortDirection.Ascending.
        /// </summary>
        private static SortDirection GetSortDirection(GridView grid)
        {
            return (SortDirection)Convert.ToInt32(GetAttribute(grid, SORT_DIRECTION_ATTRIBUTE));
        }

        private static void SetSortDirection(GridView grid, SortDirection value)
        {
            SetAttribute(grid, SORT_DIRECTION_ATTRIBUTE, Convert.ToString((int)value));
        }

        /// <summary>
        /// Only a DataSource that is a List&lt;T&gt; is sorted; other sources, and a blank stored
        /// sort expression, leave the data as bound.
        /// </summary>
        private static void Sort<T>(GridView grid)
        {
            if (!grid.AllowSorting) { return; }

            var source = grid.DataSource as List<T>;
            if (source == null) { return; }

            string sortExpression = GetSortExpression(grid);

            if (String.IsNullOrWhiteSpace(sortExpression)) { return; }

            SortDirection sortDirection = GetSortDirection(grid);

            // sortExpression must name a public instance property of T, looked up again for each
            // item; the ordered copy replaces DataSource, so the original list keeps its order.
            Func<T, object> keySelector = (p) => { return (typeof(T)).GetProperty(sortExpression).GetValue(p, null); };

            if (sortDirection == SortDirection.Ascending) { source = source.OrderBy(keySelector).ToList(); }
            else { source = source.OrderByDescending(keySelector).ToList(); }

            grid.DataSource = source;
        }

        private static string GetAttribute(GridView grid, string name)
        {
            return grid.Attributes[name];
        }

        private static void SetAttribute(GridView grid, string name, string value)
        {
            if (String.IsNullOrWhiteSpace(GetAttribute(grid, name))) { grid.Attributes.Add(name, value); }
            else { grid.Attributes[name] = value; }
        }

        #endregion
    }
}
