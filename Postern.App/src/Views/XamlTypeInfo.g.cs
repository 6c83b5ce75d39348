// The XAML type information the markup compiler generates for the app (there is none in this
// build): what the markup loader asks the App (as IXamlMetadataProvider) about each type a .xaml
// file names. The WinUI controls are answered by XamlControlsXamlMetaDataProvider; the app's own
// types that MailPage.xaml creates (AvatarView, FilledCircularButton and the two template
// selectors) are described here, with the members the markup sets on them.
#nullable disable

namespace Postern.Postern_XamlTypeInfo
{
    /// <summary>
    /// Main class for providing metadata for the app: the App's IXamlMetadataProvider answers
    /// through it.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public sealed partial class XamlMetaDataProvider : global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider
    {
        private global::Postern.Postern_XamlTypeInfo.XamlTypeInfoProvider _provider = null;

        private global::Postern.Postern_XamlTypeInfo.XamlTypeInfoProvider Provider
        {
            get
            {
                if (_provider == null)
                {
                    _provider = new global::Postern.Postern_XamlTypeInfo.XamlTypeInfoProvider();
                }
                return _provider;
            }
        }

        public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(global::System.Type type)
        {
            return Provider.GetXamlTypeByType(type);
        }

        public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(string fullName)
        {
            return Provider.GetXamlTypeByName(fullName);
        }

        public global::Microsoft.UI.Xaml.Markup.XmlnsDefinition[] GetXmlnsDefinitions()
        {
            return new global::Microsoft.UI.Xaml.Markup.XmlnsDefinition[0];
        }
    }

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal partial class XamlTypeInfoProvider
    {
        private readonly global::System.Collections.Generic.Dictionary<string, global::Microsoft.UI.Xaml.Markup.IXamlType> _xamlTypeCacheByName = new();
        private readonly global::System.Collections.Generic.Dictionary<global::System.Type, global::Microsoft.UI.Xaml.Markup.IXamlType> _xamlTypeCacheByType = new();
        private global::System.Collections.Generic.List<global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider> _otherProviders;

        public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlTypeByType(global::System.Type type)
        {
            global::Microsoft.UI.Xaml.Markup.IXamlType xamlType;
            lock (_xamlTypeCacheByType)
            {
                if (_xamlTypeCacheByType.TryGetValue(type, out xamlType))
                {
                    return xamlType;
                }
                xamlType = CreateXamlType(type.FullName) ?? CheckOtherMetadataProvidersForType(type);
                if (xamlType != null)
                {
                    _xamlTypeCacheByType.Add(type, xamlType);
                }
            }
            return xamlType;
        }

        public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlTypeByName(string typeName)
        {
            if (string.IsNullOrEmpty(typeName))
            {
                return null;
            }
            global::Microsoft.UI.Xaml.Markup.IXamlType xamlType;
            lock (_xamlTypeCacheByName)
            {
                if (_xamlTypeCacheByName.TryGetValue(typeName, out xamlType))
                {
                    return xamlType;
                }
                xamlType = CreateXamlType(typeName) ?? CheckOtherMetadataProvidersForName(typeName);
                if (xamlType != null)
                {
                    _xamlTypeCacheByName.Add(typeName, xamlType);
                }
            }
            return xamlType;
        }

        private global::Microsoft.UI.Xaml.Markup.IXamlType CreateXamlType(string typeName)
        {
            switch (typeName)
            {
                case "Double":
                    return new global::Postern.Postern_XamlTypeInfo.XamlSystemBaseType(typeName, typeof(global::System.Double));
                case "Microsoft.UI.Xaml.DataTemplate":
                    return new global::Postern.Postern_XamlTypeInfo.XamlSystemBaseType(typeName, typeof(global::Microsoft.UI.Xaml.DataTemplate));
                case "Microsoft.UI.Xaml.Controls.Grid":
                    return new global::Postern.Postern_XamlTypeInfo.XamlSystemBaseType(typeName, typeof(global::Microsoft.UI.Xaml.Controls.Grid));
                case "Microsoft.UI.Xaml.Controls.StackPanel":
                    return new global::Postern.Postern_XamlTypeInfo.XamlSystemBaseType(typeName, typeof(global::Microsoft.UI.Xaml.Controls.StackPanel));
                case "Microsoft.UI.Xaml.Controls.DataTemplateSelector":
                    return new global::Postern.Postern_XamlTypeInfo.XamlSystemBaseType(typeName, typeof(global::Microsoft.UI.Xaml.Controls.DataTemplateSelector));

                case "Postern.App.Views.AvatarView":
                    return new global::Postern.Postern_XamlTypeInfo.XamlUserType(this, typeName, typeof(global::Postern.App.Views.AvatarView), GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Grid"))
                    {
                        Activator = () => new global::Postern.App.Views.AvatarView(),
                        Members =
                        {
                            ["Size"] = new global::Postern.Postern_XamlTypeInfo.XamlMember(this, "Size", "Double",
                                instance => ((global::Postern.App.Views.AvatarView)instance).Size,
                                (instance, value) => ((global::Postern.App.Views.AvatarView)instance).Size = (global::System.Double)value),
                        },
                    };
                case "Postern.App.Views.FilledCircularButton":
                    return new global::Postern.Postern_XamlTypeInfo.XamlUserType(this, typeName, typeof(global::Postern.App.Views.FilledCircularButton), GetXamlTypeByName("Microsoft.UI.Xaml.Controls.StackPanel"))
                    {
                        Activator = () => new global::Postern.App.Views.FilledCircularButton(),
                    };
                case "Postern.App.Views.MessageTemplateSelector":
                    return new global::Postern.Postern_XamlTypeInfo.XamlUserType(this, typeName, typeof(global::Postern.App.Views.MessageTemplateSelector), GetXamlTypeByName("Microsoft.UI.Xaml.Controls.DataTemplateSelector"))
                    {
                        Activator = () => new global::Postern.App.Views.MessageTemplateSelector(),
                        Members =
                        {
                            ["Message"] = new global::Postern.Postern_XamlTypeInfo.XamlMember(this, "Message", "Microsoft.UI.Xaml.DataTemplate",
                                instance => ((global::Postern.App.Views.MessageTemplateSelector)instance).Message,
                                (instance, value) => ((global::Postern.App.Views.MessageTemplateSelector)instance).Message = (global::Microsoft.UI.Xaml.DataTemplate)value),
                            ["Fold"] = new global::Postern.Postern_XamlTypeInfo.XamlMember(this, "Fold", "Microsoft.UI.Xaml.DataTemplate",
                                instance => ((global::Postern.App.Views.MessageTemplateSelector)instance).Fold,
                                (instance, value) => ((global::Postern.App.Views.MessageTemplateSelector)instance).Fold = (global::Microsoft.UI.Xaml.DataTemplate)value),
                        },
                    };
                case "Postern.App.Views.NavTemplateSelector":
                    return new global::Postern.Postern_XamlTypeInfo.XamlUserType(this, typeName, typeof(global::Postern.App.Views.NavTemplateSelector), GetXamlTypeByName("Microsoft.UI.Xaml.Controls.DataTemplateSelector"))
                    {
                        Activator = () => new global::Postern.App.Views.NavTemplateSelector(),
                        Members =
                        {
                            ["Section"] = new global::Postern.Postern_XamlTypeInfo.XamlMember(this, "Section", "Microsoft.UI.Xaml.DataTemplate",
                                instance => ((global::Postern.App.Views.NavTemplateSelector)instance).Section,
                                (instance, value) => ((global::Postern.App.Views.NavTemplateSelector)instance).Section = (global::Microsoft.UI.Xaml.DataTemplate)value),
                            ["Item"] = new global::Postern.Postern_XamlTypeInfo.XamlMember(this, "Item", "Microsoft.UI.Xaml.DataTemplate",
                                instance => ((global::Postern.App.Views.NavTemplateSelector)instance).Item,
                                (instance, value) => ((global::Postern.App.Views.NavTemplateSelector)instance).Item = (global::Microsoft.UI.Xaml.DataTemplate)value),
                        },
                    };
            }
            return null;
        }

        private global::System.Collections.Generic.List<global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider> OtherProviders
        {
            get
            {
                if (_otherProviders == null)
                {
                    _otherProviders = new global::System.Collections.Generic.List<global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider>
                    {
                        new global::Microsoft.UI.Xaml.XamlTypeInfo.XamlControlsXamlMetaDataProvider(),
                    };
                }
                return _otherProviders;
            }
        }

        private global::Microsoft.UI.Xaml.Markup.IXamlType CheckOtherMetadataProvidersForName(string typeName)
        {
            foreach (global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider xmp in OtherProviders)
            {
                if (xmp.GetXamlType(typeName) is { } xamlType)
                {
                    return xamlType;
                }
            }
            return null;
        }

        private global::Microsoft.UI.Xaml.Markup.IXamlType CheckOtherMetadataProvidersForType(global::System.Type type)
        {
            foreach (global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider xmp in OtherProviders)
            {
                if (xmp.GetXamlType(type) is { } xamlType)
                {
                    return xamlType;
                }
            }
            return null;
        }
    }

    /// <summary>A framework type the markup names: the framework knows its members itself.</summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal partial class XamlSystemBaseType : global::Microsoft.UI.Xaml.Markup.IXamlType
    {
        private readonly string _fullName;
        private readonly global::System.Type _underlyingType;

        public XamlSystemBaseType(string fullName, global::System.Type underlyingType)
        {
            _fullName = fullName;
            _underlyingType = underlyingType;
        }

        public string FullName { get { return _fullName; } }

        public global::System.Type UnderlyingType { get { return _underlyingType; } }

        public virtual global::Microsoft.UI.Xaml.Markup.IXamlType BaseType { get { throw new global::System.NotImplementedException(); } }
        public virtual global::Microsoft.UI.Xaml.Markup.IXamlMember ContentProperty { get { throw new global::System.NotImplementedException(); } }
        public virtual global::Microsoft.UI.Xaml.Markup.IXamlMember GetMember(string name) { throw new global::System.NotImplementedException(); }
        public virtual bool IsArray { get { throw new global::System.NotImplementedException(); } }
        public virtual bool IsCollection { get { throw new global::System.NotImplementedException(); } }
        public virtual bool IsConstructible { get { throw new global::System.NotImplementedException(); } }
        public virtual bool IsDictionary { get { throw new global::System.NotImplementedException(); } }
        public virtual bool IsMarkupExtension { get { throw new global::System.NotImplementedException(); } }
        public virtual bool IsBindable { get { throw new global::System.NotImplementedException(); } }
        public virtual bool IsReturnTypeStub { get { throw new global::System.NotImplementedException(); } }
        public virtual bool IsLocalType { get { throw new global::System.NotImplementedException(); } }
        public virtual global::Microsoft.UI.Xaml.Markup.IXamlType ItemType { get { throw new global::System.NotImplementedException(); } }
        public virtual global::Microsoft.UI.Xaml.Markup.IXamlType KeyType { get { throw new global::System.NotImplementedException(); } }
        public virtual global::Microsoft.UI.Xaml.Markup.IXamlType BoxedType { get { throw new global::System.NotImplementedException(); } }
        public virtual object ActivateInstance() { throw new global::System.NotImplementedException(); }
        public virtual void AddToMap(object instance, object key, object item) { throw new global::System.NotImplementedException(); }
        public virtual void AddToVector(object instance, object item) { throw new global::System.NotImplementedException(); }
        public virtual void RunInitializer() { throw new global::System.NotImplementedException(); }
        public virtual object CreateFromString(string input) { throw new global::System.NotImplementedException(); }
    }

    /// <summary>One of the app's own types: created by its activator, with the members the markup sets.</summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal partial class XamlUserType : global::Postern.Postern_XamlTypeInfo.XamlSystemBaseType
    {
        private readonly global::Postern.Postern_XamlTypeInfo.XamlTypeInfoProvider _provider;
        private readonly global::Microsoft.UI.Xaml.Markup.IXamlType _baseType;

        public XamlUserType(global::Postern.Postern_XamlTypeInfo.XamlTypeInfoProvider provider, string fullName, global::System.Type fullType, global::Microsoft.UI.Xaml.Markup.IXamlType baseType)
            : base(fullName, fullType)
        {
            _provider = provider;
            _baseType = baseType;
        }

        public global::System.Func<object> Activator { get; set; }

        public global::System.Collections.Generic.Dictionary<string, global::Microsoft.UI.Xaml.Markup.IXamlMember> Members { get; } = new();

        override public global::Microsoft.UI.Xaml.Markup.IXamlType BaseType { get { return _baseType; } }
        override public bool IsArray { get { return false; } }
        override public bool IsCollection { get { return false; } }
        override public bool IsConstructible { get { return Activator != null; } }
        override public bool IsDictionary { get { return false; } }
        override public bool IsMarkupExtension { get { return false; } }
        override public bool IsBindable { get { return false; } }
        override public bool IsReturnTypeStub { get { return false; } }
        override public bool IsLocalType { get { return true; } }
        override public global::Microsoft.UI.Xaml.Markup.IXamlMember ContentProperty { get { return null; } }
        override public global::Microsoft.UI.Xaml.Markup.IXamlType ItemType { get { return null; } }
        override public global::Microsoft.UI.Xaml.Markup.IXamlType KeyType { get { return null; } }
        override public global::Microsoft.UI.Xaml.Markup.IXamlType BoxedType { get { return null; } }

        override public global::Microsoft.UI.Xaml.Markup.IXamlMember GetMember(string name)
        {
            return Members.TryGetValue(name, out var member) ? member : null;
        }

        override public object ActivateInstance()
        {
            return Activator();
        }

        override public void RunInitializer()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(UnderlyingType.TypeHandle);
        }

        override public object CreateFromString(string input)
        {
            throw new global::System.ArgumentException("No creation from a string for " + FullName);
        }
    }

    /// <summary>A member the markup sets on one of the app's types.</summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal partial class XamlMember : global::Microsoft.UI.Xaml.Markup.IXamlMember
    {
        private readonly global::Postern.Postern_XamlTypeInfo.XamlTypeInfoProvider _provider;
        private readonly string _typeName;
        private readonly global::System.Func<object, object> _getter;
        private readonly global::System.Action<object, object> _setter;

        public XamlMember(global::Postern.Postern_XamlTypeInfo.XamlTypeInfoProvider provider, string name, string typeName,
            global::System.Func<object, object> getter, global::System.Action<object, object> setter)
        {
            _provider = provider;
            Name = name;
            _typeName = typeName;
            _getter = getter;
            _setter = setter;
        }

        public string Name { get; }

        public global::Microsoft.UI.Xaml.Markup.IXamlType Type { get { return _provider.GetXamlTypeByName(_typeName); } }

        public global::Microsoft.UI.Xaml.Markup.IXamlType TargetType { get { return null; } }

        public bool IsAttachable { get { return false; } }

        public bool IsDependencyProperty { get { return false; } }

        public bool IsReadOnly { get { return _setter == null; } }

        public object GetValue(object instance)
        {
            return _getter(instance);
        }

        public void SetValue(object instance, object value)
        {
            _setter(instance, value);
        }
    }
}
