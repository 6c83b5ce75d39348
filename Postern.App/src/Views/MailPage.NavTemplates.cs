using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Postern.Core.Commands;

namespace Postern.App.Views;

/// <summary>
/// The whole mail UI on one page: nav sidebar, thread list and reading pane.
/// </summary>
public sealed partial class MailPage : UserControl, ICommandContext, IComponentConnector
{
    // Nav section header: the section label plus an optional section action button.
    private static DataTemplate NavSectionHeaderTemplate => (DataTemplate)XamlReader.Load(
        """
        <DataTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation">
            <Grid>
                <TextBlock Text="{Binding Label}" />
                <Button Visibility="{Binding SectionActionVisibility}"
                        AutomationProperties.Name="{Binding SectionAction}"
                        ToolTipService.ToolTip="{Binding SectionAction}" />
            </Grid>
        </DataTemplate>
        """);
}
