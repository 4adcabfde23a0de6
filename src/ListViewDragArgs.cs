/*
 * Bundles the state of a list-view drag: the ListViewItem involved, the ListItem entries, a UI
 * element and a data template, all set once at construction.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace home_file_manager;

public class ListViewDragArgs
{
    public ListViewItem ListViewItem { get; }
    public List<ListItem> Items { get; }
    public UIElement Element { get; }
    public DataTemplate Template { get; }

    public ListViewDragArgs(ListViewItem listViewItem, List<ListItem> items, UIElement element, DataTemplate template)
    {
        ListViewItem = listViewItem;
        Items = items;
        Element = element;
        Template = template;
    }
}
