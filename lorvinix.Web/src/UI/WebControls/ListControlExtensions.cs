using System.Collections.Generic;
using System.Web.UI.WebControls;

namespace lorvinix.Web.UI.WebControls
{
    public static class ListControlExtensions
    {
        public static void Load<T>(this ListControl control, IEnumerable<T> items, string textPropertyName, string valuePropetyName, bool hasEmptyItem, string emptyItemText)
        {
            // This code represents a Helper that load items in a list control binding using DataBind
            control.Items.Clear();
            control.DataSource = items;
            control.DataTextField = textPropertyName;
            control.DataValueField = valuePropetyName;
            control.DataBind();

            if (hasEmptyItem)
            {
                // The empty item is inserted after DataBind because binding would otherwise
                // replace it; its value is an empty string.
                control.Items.Insert(0, new ListItem(emptyItemText, string.Empty));
            }
        }
    }
}
