/*
 * Returns DriveItemTemplate for a ListItem whose item type is "drive" and DefaultItemTemplate for
 * every other object, including objects that are not ListItem.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace home_file_manager
{
    public class ListViewItemTemplateSelector : DataTemplateSelector
    {
        public DataTemplate? DriveItemTemplate { get; set; }
        public DataTemplate? DefaultItemTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            return item is ListItem v && v.Item.Type == "drive" ? DriveItemTemplate : DefaultItemTemplate;
        }
    }
}
