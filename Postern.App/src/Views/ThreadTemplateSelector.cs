using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Postern.App.Views;

/// <summary>Rows and section headers share one ListView; the selector picks
/// the template per item at realization.</summary>
public sealed class ThreadTemplateSelector : DataTemplateSelector
{
    public DataTemplate? Row { get; set; }
    public DataTemplate? Header { get; set; }

    /// <summary>
    /// Headers and rows are told apart only by IsHeader; anything else, including non-ThreadItem
    /// objects, gets the row template.
    /// </summary>
    protected override DataTemplate? SelectTemplateCore(object item) =>
        item is ThreadItem { IsHeader: true } ? Header : Row;

    /// <summary>
    /// The container overload defers to the item-only one so both realization paths pick the same
    /// template.
    /// </summary>
    protected override DataTemplate? SelectTemplateCore(object item, DependencyObject container) =>
        SelectTemplateCore(item);
}
