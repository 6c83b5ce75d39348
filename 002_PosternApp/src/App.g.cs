// The markup glue of App.xaml, written in the form the XAML markup compiler generates (there is
// none in this build): the application's type provider, through which the markup loader finds the
// WinUI controls (XamlControlsResources, NavigationView, InfoBar ...) that the markup names.
#nullable disable
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.XamlTypeInfo;

namespace Postern.App;

public partial class App : IXamlMetadataProvider
{
    private XamlControlsXamlMetaDataProvider __appProvider;

    private XamlControlsXamlMetaDataProvider _AppProvider => __appProvider ??= new XamlControlsXamlMetaDataProvider();

    public IXamlType GetXamlType(global::System.Type type) => _AppProvider.GetXamlType(type);

    public IXamlType GetXamlType(string fullName) => _AppProvider.GetXamlType(fullName);

    public XmlnsDefinition[] GetXmlnsDefinitions() => _AppProvider.GetXmlnsDefinitions();
}
