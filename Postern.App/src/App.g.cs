// The markup glue of App.xaml, written in the form the XAML markup compiler generates (there is
// none in this build): the application's type provider, through which the markup loader finds the
// WinUI controls (XamlControlsResources, NavigationView, InfoBar ...) and the app's own types that
// the markup names (Views/XamlTypeInfo.g.cs).
#nullable disable

namespace Postern.App;

public partial class App : global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider
{
    private global::Postern.Postern_XamlTypeInfo.XamlMetaDataProvider __appProvider;

    private global::Postern.Postern_XamlTypeInfo.XamlMetaDataProvider _AppProvider
    {
        get
        {
            if (__appProvider == null)
            {
                __appProvider = new global::Postern.Postern_XamlTypeInfo.XamlMetaDataProvider();
            }
            return __appProvider;
        }
    }

    public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(global::System.Type type)
    {
        return _AppProvider.GetXamlType(type);
    }

    public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(string fullName)
    {
        return _AppProvider.GetXamlType(fullName);
    }

    public global::Microsoft.UI.Xaml.Markup.XmlnsDefinition[] GetXmlnsDefinitions()
    {
        return _AppProvider.GetXmlnsDefinitions();
    }
}
