// The markup glue of MailPage.xaml, written in the form the XAML markup compiler generates (there
// is none in this build), beside what it captured of it (MailPage.Connect.cs: the named elements
// and Connect; MailPage.g.cs and MailPage.ThreadRow.g.cs: the x:Bind code of the templates): the
// component's loading, the elements of the pick-a-time and preview panels, the binding-connector
// members, IMailPage_Bindings, XamlBindingSetters, and the binding classes or parts of them that
// the capture lacks.
#nullable disable
#pragma warning disable CS0169 // The field '...' is never used

namespace Postern.App.Views
{
    public sealed partial class MailPage
    {
        private global::Microsoft.UI.Xaml.Controls.Grid PickPanel;
        private global::Microsoft.UI.Xaml.Controls.TextBlock PickTitle;
        private global::Microsoft.UI.Xaml.Controls.StackPanel PickRows;
        private global::Microsoft.UI.Xaml.Controls.Button PickClose;
        private global::Postern.App.Views.FilledCircularButton WhenPrimary;
        private global::Microsoft.UI.Xaml.Controls.Grid PreviewPanel;
        private global::Microsoft.UI.Xaml.Controls.Image PreviewImage;
        private global::Microsoft.UI.Xaml.Controls.TextBlock PreviewText;
        private global::Microsoft.UI.Xaml.Controls.TextBlock PreviewNote;
        private global::Microsoft.UI.Xaml.Controls.TextBlock PreviewFileName;

        private bool _contentLoaded;

        /// <summary>
        /// InitializeComponent: loads MailPage.xaml onto this page; the loader calls Connect for
        /// each element and GetBindingConnector for each template root it instantiates.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public void InitializeComponent()
        {
            if (_contentLoaded)
                return;

            _contentLoaded = true;

            global::System.Uri resourceLocator = new global::System.Uri("ms-appx:///Views/MailPage.xaml");
            global::Microsoft.UI.Xaml.Application.LoadComponent(this, resourceLocator, global::Microsoft.UI.Xaml.Controls.Primitives.ComponentResourceLocation.Nested);
        }

        private interface IMailPage_Bindings
        {
            void Initialize();
            void Update();
            void StopTracking();
            void DisconnectUnloadedObject(int connectionId);
        }

        /// <summary>
        /// GetBindingConnector: a template root with x:Bind expressions gets its binding object,
        /// which the template's elements are then connected to.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
        {
            global::Microsoft.UI.Xaml.Markup.IComponentConnector returnValue = null;
            switch(connectionId)
            {
                case 3: // MailPage.xaml, MessageTemplate
                    {
                        global::Microsoft.UI.Xaml.Controls.Grid element3 = (global::Microsoft.UI.Xaml.Controls.Grid)target;
                        MailPage_obj3_Bindings bindings = new MailPage_obj3_Bindings();
                        returnValue = bindings;
                        bindings.SetDataRoot(element3.DataContext);
                        element3.DataContextChanged += bindings.DataContextChangedHandler;
                        global::Microsoft.UI.Xaml.DataTemplate.SetExtensionInstance(element3, bindings);
                        global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.SetDataTemplateComponent(element3, bindings);
                    }
                    break;
                case 11: // MailPage.xaml, FoldTemplate
                    {
                        global::Microsoft.UI.Xaml.Controls.Grid element11 = (global::Microsoft.UI.Xaml.Controls.Grid)target;
                        MailPage_obj11_Bindings bindings = new MailPage_obj11_Bindings();
                        returnValue = bindings;
                        bindings.SetDataRoot(element11.DataContext);
                        element11.DataContextChanged += bindings.DataContextChangedHandler;
                        global::Microsoft.UI.Xaml.DataTemplate.SetExtensionInstance(element11, bindings);
                        global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.SetDataTemplateComponent(element11, bindings);
                    }
                    break;
                case 14: // MailPage.xaml, AttachmentThumbTemplate
                    {
                        global::Microsoft.UI.Xaml.Controls.Grid element14 = (global::Microsoft.UI.Xaml.Controls.Grid)target;
                        MailPage_obj14_Bindings bindings = new MailPage_obj14_Bindings();
                        returnValue = bindings;
                        bindings.SetDataRoot(element14.DataContext);
                        element14.DataContextChanged += bindings.DataContextChangedHandler;
                        global::Microsoft.UI.Xaml.DataTemplate.SetExtensionInstance(element14, bindings);
                        global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.SetDataTemplateComponent(element14, bindings);
                    }
                    break;
                case 19: // MailPage.xaml, SpecialRowTemplate
                    {
                        global::Microsoft.UI.Xaml.Controls.Grid element19 = (global::Microsoft.UI.Xaml.Controls.Grid)target;
                        MailPage_obj19_Bindings bindings = new MailPage_obj19_Bindings();
                        returnValue = bindings;
                        bindings.SetDataRoot(element19.DataContext);
                        element19.DataContextChanged += bindings.DataContextChangedHandler;
                        global::Microsoft.UI.Xaml.DataTemplate.SetExtensionInstance(element19, bindings);
                        global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.SetDataTemplateComponent(element19, bindings);
                    }
                    break;
                case 26: // MailPage.xaml, AttachmentItemTemplate
                    {
                        global::Microsoft.UI.Xaml.Controls.Grid element26 = (global::Microsoft.UI.Xaml.Controls.Grid)target;
                        MailPage_obj26_Bindings bindings = new MailPage_obj26_Bindings();
                        returnValue = bindings;
                        bindings.SetDataRoot(element26.DataContext);
                        element26.DataContextChanged += bindings.DataContextChangedHandler;
                        global::Microsoft.UI.Xaml.DataTemplate.SetExtensionInstance(element26, bindings);
                        global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.SetDataTemplateComponent(element26, bindings);
                    }
                    break;
                case 32: // MailPage.xaml, ThreadTemplate
                    {
                        global::Microsoft.UI.Xaml.Controls.SwipeControl element32 = (global::Microsoft.UI.Xaml.Controls.SwipeControl)target;
                        MailPage_obj32_Bindings bindings = new MailPage_obj32_Bindings();
                        returnValue = bindings;
                        bindings.SetDataRoot(element32.DataContext);
                        element32.DataContextChanged += bindings.DataContextChangedHandler;
                        global::Microsoft.UI.Xaml.DataTemplate.SetExtensionInstance(element32, bindings);
                        global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.SetDataTemplateComponent(element32, bindings);
                    }
                    break;
                case 56: // MailPage.xaml, ThreadTemplateCompact
                    {
                        global::Microsoft.UI.Xaml.Controls.SwipeControl element56 = (global::Microsoft.UI.Xaml.Controls.SwipeControl)target;
                        MailPage_obj56_Bindings bindings = new MailPage_obj56_Bindings();
                        returnValue = bindings;
                        bindings.SetDataRoot(element56.DataContext);
                        element56.DataContextChanged += bindings.DataContextChangedHandler;
                        global::Microsoft.UI.Xaml.DataTemplate.SetExtensionInstance(element56, bindings);
                        global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.SetDataTemplateComponent(element56, bindings);
                    }
                    break;
                case 69: // MailPage.xaml, TagChipTemplate
                    {
                        global::Microsoft.UI.Xaml.Controls.Border element69 = (global::Microsoft.UI.Xaml.Controls.Border)target;
                        MailPage_obj69_Bindings bindings = new MailPage_obj69_Bindings();
                        returnValue = bindings;
                        bindings.SetDataRoot(element69.DataContext);
                        element69.DataContextChanged += bindings.DataContextChangedHandler;
                        global::Microsoft.UI.Xaml.DataTemplate.SetExtensionInstance(element69, bindings);
                        global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.SetDataTemplateComponent(element69, bindings);
                    }
                    break;
                case 84: // MailPage.xaml, ThreadHeaderTemplate
                    {
                        global::Microsoft.UI.Xaml.Controls.TextBlock element84 = (global::Microsoft.UI.Xaml.Controls.TextBlock)target;
                        MailPage_obj84_Bindings bindings = new MailPage_obj84_Bindings();
                        returnValue = bindings;
                        bindings.SetDataRoot(element84.DataContext);
                        element84.DataContextChanged += bindings.DataContextChangedHandler;
                        global::Microsoft.UI.Xaml.DataTemplate.SetExtensionInstance(element84, bindings);
                        global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.SetDataTemplateComponent(element84, bindings);
                    }
                    break;
                case 85: // MailPage.xaml, NavItemTemplate
                    {
                        global::Microsoft.UI.Xaml.Controls.Grid element85 = (global::Microsoft.UI.Xaml.Controls.Grid)target;
                        MailPage_obj85_Bindings bindings = new MailPage_obj85_Bindings();
                        returnValue = bindings;
                        bindings.SetDataRoot(element85.DataContext);
                        element85.DataContextChanged += bindings.DataContextChangedHandler;
                        global::Microsoft.UI.Xaml.DataTemplate.SetExtensionInstance(element85, bindings);
                        global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.SetDataTemplateComponent(element85, bindings);
                    }
                    break;
                case 94: // MailPage.xaml, NavSectionTemplate
                    {
                        global::Microsoft.UI.Xaml.Controls.Grid element94 = (global::Microsoft.UI.Xaml.Controls.Grid)target;
                        MailPage_obj94_Bindings bindings = new MailPage_obj94_Bindings();
                        returnValue = bindings;
                        bindings.SetDataRoot(element94.DataContext);
                        element94.DataContextChanged += bindings.DataContextChangedHandler;
                        global::Microsoft.UI.Xaml.DataTemplate.SetExtensionInstance(element94, bindings);
                        global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.SetDataTemplateComponent(element94, bindings);
                    }
                    break;
            }
            return returnValue;
        }

        /// <summary>
        /// XamlBindingSetters: each target property the templates' x:Bind expressions set.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        private static class XamlBindingSetters
        {
            public static void Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(global::Microsoft.UI.Xaml.Controls.TextBlock obj, global::System.String value, string targetNullValue)
            {
                if (value == null && targetNullValue != null)
                {
                    value = targetNullValue;
                }
                obj.Text = value ?? global::System.String.Empty;
            }
            public static void Set_Microsoft_UI_Xaml_Documents_Run_Text(global::Microsoft.UI.Xaml.Documents.Run obj, global::System.String value, string targetNullValue)
            {
                if (value == null && targetNullValue != null)
                {
                    value = targetNullValue;
                }
                obj.Text = value ?? global::System.String.Empty;
            }
            public static void Set_Microsoft_UI_Xaml_Controls_FontIcon_Glyph(global::Microsoft.UI.Xaml.Controls.FontIcon obj, global::System.String value, string targetNullValue)
            {
                if (value == null && targetNullValue != null)
                {
                    value = targetNullValue;
                }
                obj.Glyph = value ?? global::System.String.Empty;
            }
            public static void Set_Microsoft_UI_Xaml_Automation_AutomationProperties_Name(global::Microsoft.UI.Xaml.DependencyObject obj, global::System.String value, string targetNullValue)
            {
                if (value == null && targetNullValue != null)
                {
                    value = targetNullValue;
                }
                global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(obj, value);
            }
            public static void Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(global::Microsoft.UI.Xaml.DependencyObject obj, global::System.Object value, string targetNullValue)
            {
                if (value == null && targetNullValue != null)
                {
                    value = (global::System.Object) global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(typeof(global::System.Object), targetNullValue);
                }
                global::Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(obj, value);
            }
            public static void Set_Microsoft_UI_Xaml_UIElement_Visibility(global::Microsoft.UI.Xaml.UIElement obj, global::Microsoft.UI.Xaml.Visibility value)
            {
                obj.Visibility = value;
            }
            public static void Set_Microsoft_UI_Xaml_Controls_TextBlock_FontWeight(global::Microsoft.UI.Xaml.Controls.TextBlock obj, global::Windows.UI.Text.FontWeight value)
            {
                obj.FontWeight = value;
            }
            public static void Set_Microsoft_UI_Xaml_Documents_TextElement_FontWeight(global::Microsoft.UI.Xaml.Documents.TextElement obj, global::Windows.UI.Text.FontWeight value)
            {
                obj.FontWeight = value;
            }
            public static void Set_Microsoft_UI_Xaml_Shapes_Shape_Fill(global::Microsoft.UI.Xaml.Shapes.Shape obj, global::Microsoft.UI.Xaml.Media.Brush value, string targetNullValue)
            {
                if (value == null && targetNullValue != null)
                {
                    value = (global::Microsoft.UI.Xaml.Media.Brush) global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(typeof(global::Microsoft.UI.Xaml.Media.Brush), targetNullValue);
                }
                obj.Fill = value;
            }
            public static void Set_Microsoft_UI_Xaml_Controls_Border_Background(global::Microsoft.UI.Xaml.Controls.Border obj, global::Microsoft.UI.Xaml.Media.Brush value, string targetNullValue)
            {
                if (value == null && targetNullValue != null)
                {
                    value = (global::Microsoft.UI.Xaml.Media.Brush) global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(typeof(global::Microsoft.UI.Xaml.Media.Brush), targetNullValue);
                }
                obj.Background = value;
            }
            public static void Set_Microsoft_UI_Xaml_Controls_TextBlock_Foreground(global::Microsoft.UI.Xaml.Controls.TextBlock obj, global::Microsoft.UI.Xaml.Media.Brush value, string targetNullValue)
            {
                if (value == null && targetNullValue != null)
                {
                    value = (global::Microsoft.UI.Xaml.Media.Brush) global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(typeof(global::Microsoft.UI.Xaml.Media.Brush), targetNullValue);
                }
                obj.Foreground = value;
            }
            public static void Set_Microsoft_UI_Xaml_Controls_Image_Source(global::Microsoft.UI.Xaml.Controls.Image obj, global::Microsoft.UI.Xaml.Media.ImageSource value, string targetNullValue)
            {
                if (value == null && targetNullValue != null)
                {
                    value = (global::Microsoft.UI.Xaml.Media.ImageSource) global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(typeof(global::Microsoft.UI.Xaml.Media.ImageSource), targetNullValue);
                }
                obj.Source = value;
            }
            public static void Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(global::Microsoft.UI.Xaml.Controls.ItemsControl obj, global::System.Object value, string targetNullValue)
            {
                if (value == null && targetNullValue != null)
                {
                    value = (global::System.Object) global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(typeof(global::System.Object), targetNullValue);
                }
                obj.ItemsSource = value;
            }
            public static void Set_Microsoft_UI_Xaml_Controls_ProgressRing_IsActive(global::Microsoft.UI.Xaml.Controls.ProgressRing obj, global::System.Boolean value)
            {
                obj.IsActive = value;
            }
            public static void Set_Microsoft_UI_Xaml_Controls_Grid_Padding(global::Microsoft.UI.Xaml.Controls.Grid obj, global::Microsoft.UI.Xaml.Thickness value)
            {
                obj.Padding = value;
            }
            public static void Set_Postern_App_Views_AvatarView_Address(global::Postern.App.Views.AvatarView obj, global::Postern.Core.Models.Address value, string targetNullValue)
            {
                obj.Address = value;
            }
        };

        // MailPage_obj3_Bindings (MessageTemplate): the part MailPage.g.cs lacks.
        private partial class MailPage_obj3_Bindings
        {
            private global::Postern.App.Views.MessageItem dataRoot;
            private bool initialized = false;
            private const int NOT_PHASED = unchecked((int)0x80000000);
            private bool removedDataContextHandler = false;

            private global::System.WeakReference obj3;
            private global::Microsoft.UI.Xaml.Shapes.Shape obj4;
            private global::Postern.App.Views.AvatarView obj5;
            private global::Microsoft.UI.Xaml.Controls.FontIcon obj6;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj7;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj8;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj9;

            public MailPage_obj3_Bindings()
            {
            }

            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.0")]
            public void Connect(int connectionId, global::System.Object target)
            {
                switch(connectionId)
                {
                    case 3:
                        this.obj3 = new global::System.WeakReference((global::Microsoft.UI.Xaml.Controls.Grid)target);
                        break;
                    case 4:
                        this.obj4 = (global::Microsoft.UI.Xaml.Shapes.Shape)target;
                        break;
                    case 5:
                        this.obj5 = (global::Postern.App.Views.AvatarView)target;
                        break;
                    case 6:
                        this.obj6 = (global::Microsoft.UI.Xaml.Controls.FontIcon)target;
                        break;
                    case 7:
                        this.obj7 = (global::Microsoft.UI.Xaml.Controls.TextBlock)target;
                        break;
                    case 8:
                        this.obj8 = (global::Microsoft.UI.Xaml.Controls.TextBlock)target;
                        break;
                    case 9:
                        this.obj9 = (global::Microsoft.UI.Xaml.Controls.TextBlock)target;
                        break;
                    default:
                        break;
                }
            }

            public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, global::System.Object target) => null;

            // IDataTemplateExtension
            public bool ProcessBinding(uint phase) => throw new global::System.NotImplementedException();
        }

        // MailPage_obj26_Bindings (AttachmentItemTemplate): the part MailPage.g.cs lacks.
        private partial class MailPage_obj26_Bindings
        {
            public bool ProcessBinding(uint phase) => throw new global::System.NotImplementedException();

            public void ProcessBindings(global::System.Object item, int itemIndex, int phase, out int nextPhase)
            {
                nextPhase = -1;
                if (phase == (0))
                {
                    nextPhase = -1;
                    SetDataRoot(item);
                    if (!removedDataContextHandler)
                    {
                        removedDataContextHandler = true;
                        if ((global::Microsoft.UI.Xaml.Controls.Grid)obj26.Target is global::Microsoft.UI.Xaml.Controls.Grid element49)
                        {
                            element49.DataContextChanged -= DataContextChangedHandler;
                        }
                    }
                    initialized = true;
                }
                Update_((global::Postern.App.Views.AttachmentItem) item, 1 << phase);
            }

            public void Recycle()
            {
            }

            public void Initialize()
            {
                if (!initialized)
                {
                    Update();
                }
            }

            public void Update()
            {
                this.Update_(dataRoot, NOT_PHASED);
                initialized = true;
            }

            public void StopTracking()
            {
            }

            public void DisconnectUnloadedObject(int connectionId)
            {
                throw new global::System.ArgumentException("No unloadable elements to disconnect.");
            }

            public bool SetDataRoot(object newDataRoot)
            {
                if (newDataRoot != null)
                {
                    dataRoot = (global::Postern.App.Views.AttachmentItem)newDataRoot;
                    return true;
                }
                return false;
            }

            // Update_ methods
            private void Update_(global::Postern.App.Views.AttachmentItem obj, int phase)
            {
                if (obj != null)
                {
                    if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                    {
                        Update_AutomationName(obj.AutomationName, phase);
                        Update_Tooltip(obj.Tooltip, phase);
                        Update_TypeBrush(obj.TypeBrush, phase);
                        Update_Name(obj.Name, phase);
                        Update_SizeText(obj.SizeText, phase);
                        Update_Glyph(obj.Glyph, phase);
                    }
                }
            }

            private void Update_AutomationName(global::System.String obj, int phase)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    if ((global::Microsoft.UI.Xaml.Controls.Grid)this.obj26.Target is global::Microsoft.UI.Xaml.Controls.Grid element50)
                    {
                        MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Automation_AutomationProperties_Name(element50, obj, null);
                    }
                }
            }

            private void Update_Tooltip(global::System.String obj, int phase)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    if ((global::Microsoft.UI.Xaml.Controls.Grid)this.obj26.Target is global::Microsoft.UI.Xaml.Controls.Grid element51)
                    {
                        MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(element51, obj, null);
                    }
                }
            }

            private void Update_TypeBrush(global::Microsoft.UI.Xaml.Media.Brush obj, int phase)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Border_Background(obj27, obj, null);
                }
            }

            private void Update_Name(global::System.String obj, int phase)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj28, obj, null);
                }
            }

            private void Update_SizeText(global::System.String obj, int phase)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj29, obj, null);
                }
            }

            private void Update_Glyph(global::System.String obj, int phase)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_FontIcon_Glyph(obj30, obj, null);
                }
            }
        }

        // MailPage_obj56_Bindings (ThreadTemplateCompact): the fields MailPage.ThreadRow.g.cs lacks.
        private partial class MailPage_obj56_Bindings
        {
            private global::Postern.App.Views.ThreadItem dataRoot;
            private bool initialized = false;
            private const int NOT_PHASED = unchecked((int)0x80000000);
            private bool removedDataContextHandler = false;

            private global::System.WeakReference obj56;
            private global::Microsoft.UI.Xaml.Controls.Grid obj57;
            private global::Microsoft.UI.Xaml.Shapes.Rectangle obj58;
            private global::Microsoft.UI.Xaml.Controls.Button obj62;
            private global::Microsoft.UI.Xaml.Controls.Button obj64;
            private global::Microsoft.UI.Xaml.Controls.FontIcon obj65;
            private global::Microsoft.UI.Xaml.Controls.FontIcon obj66;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj67;
            private global::Microsoft.UI.Xaml.Controls.ItemsControl obj68;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj72;
            private global::Microsoft.UI.Xaml.Controls.Border obj73;
            private global::Microsoft.UI.Xaml.Controls.FontIcon obj74;
            private global::Microsoft.UI.Xaml.Controls.FontIcon obj75;
            private global::Microsoft.UI.Xaml.Controls.FontIcon obj76;
            private global::Microsoft.UI.Xaml.Controls.FontIcon obj77;
            private global::Microsoft.UI.Xaml.Controls.FontIcon obj78;
            private global::Microsoft.UI.Xaml.Shapes.Ellipse obj79;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj80;
            private global::Microsoft.UI.Xaml.Controls.Border obj81;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj82;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj83;
        }

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::WinRT.WinRTExposedTypeAttribute(typeof(global::WinRT.PosternVtableClasses.Postern_App_Views_MailPage_MailPage_obj32_BindingsWinRTTypeDetails))]
        private class MailPage_obj32_Bindings : global::Microsoft.UI.Xaml.IDataTemplateExtension, global::Microsoft.UI.Xaml.Markup.IDataTemplateComponent, global::Microsoft.UI.Xaml.Markup.IComponentConnector, global::Postern.App.Views.MailPage.IMailPage_Bindings
        {
            private global::Postern.App.Views.ThreadItem dataRoot;
            private bool initialized = false;
            private const int NOT_PHASED = unchecked((int)0x80000000);
            private bool removedDataContextHandler = false;

            private global::System.WeakReference obj32;
            private global::Microsoft.UI.Xaml.Controls.Grid obj35;
            private global::Microsoft.UI.Xaml.Shapes.Rectangle obj36;
            private global::Microsoft.UI.Xaml.Shapes.Ellipse obj37;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj38;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj39;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj40;
            private global::Microsoft.UI.Xaml.Controls.FontIcon obj41;
            private global::Microsoft.UI.Xaml.Controls.Button obj44;
            private global::Microsoft.UI.Xaml.Controls.Button obj46;
            private global::Microsoft.UI.Xaml.Controls.FontIcon obj47;
            private global::Microsoft.UI.Xaml.Controls.FontIcon obj48;
            private global::Microsoft.UI.Xaml.Documents.Run obj49;
            private global::Microsoft.UI.Xaml.Documents.Run obj50;
            private global::Microsoft.UI.Xaml.Controls.FontIcon obj51;
            private global::Microsoft.UI.Xaml.Controls.FontIcon obj52;

            public void Connect(int connectionId, global::System.Object target)
            {
                switch(connectionId)
                {
                    case 32:
                        this.obj32 = new global::System.WeakReference((global::Microsoft.UI.Xaml.Controls.SwipeControl)target);
                        break;
                    case 35:
                        this.obj35 = (global::Microsoft.UI.Xaml.Controls.Grid)target;
                        break;
                    case 36:
                        this.obj36 = (global::Microsoft.UI.Xaml.Shapes.Rectangle)target;
                        break;
                    case 37:
                        this.obj37 = (global::Microsoft.UI.Xaml.Shapes.Ellipse)target;
                        break;
                    case 38:
                        this.obj38 = (global::Microsoft.UI.Xaml.Controls.TextBlock)target;
                        break;
                    case 39:
                        this.obj39 = (global::Microsoft.UI.Xaml.Controls.TextBlock)target;
                        break;
                    case 40:
                        this.obj40 = (global::Microsoft.UI.Xaml.Controls.TextBlock)target;
                        break;
                    case 41:
                        this.obj41 = (global::Microsoft.UI.Xaml.Controls.FontIcon)target;
                        break;
                    case 44:
                        this.obj44 = (global::Microsoft.UI.Xaml.Controls.Button)target;
                        break;
                    case 46:
                        this.obj46 = (global::Microsoft.UI.Xaml.Controls.Button)target;
                        break;
                    case 47:
                        this.obj47 = (global::Microsoft.UI.Xaml.Controls.FontIcon)target;
                        break;
                    case 48:
                        this.obj48 = (global::Microsoft.UI.Xaml.Controls.FontIcon)target;
                        break;
                    case 49:
                        this.obj49 = (global::Microsoft.UI.Xaml.Documents.Run)target;
                        break;
                    case 50:
                        this.obj50 = (global::Microsoft.UI.Xaml.Documents.Run)target;
                        break;
                    case 51:
                        this.obj51 = (global::Microsoft.UI.Xaml.Controls.FontIcon)target;
                        break;
                    case 52:
                        this.obj52 = (global::Microsoft.UI.Xaml.Controls.FontIcon)target;
                        break;
                    default:
                        break;
                }
            }

            public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, global::System.Object target) => null;

            public void DataContextChangedHandler(global::Microsoft.UI.Xaml.FrameworkElement sender, global::Microsoft.UI.Xaml.DataContextChangedEventArgs args)
            {
                if (this.SetDataRoot(args.NewValue))
                {
                    this.Update();
                }
            }

            // IDataTemplateExtension
            public bool ProcessBinding(uint phase) => throw new global::System.NotImplementedException();

            public int ProcessBindings(global::Microsoft.UI.Xaml.Controls.ContainerContentChangingEventArgs args)
            {
                int nextPhase = -1;
                ProcessBindings(args.Item, (int)args.ItemIndex, (int)args.Phase, out nextPhase);
                return nextPhase;
            }

            public void ResetTemplate() => this.Recycle();

            // IDataTemplateComponent
            public void ProcessBindings(global::System.Object item, int itemIndex, int phase, out int nextPhase)
            {
                nextPhase = -1;
                if (phase == 0)
                {
                    SetDataRoot(item);
                    if (!removedDataContextHandler)
                    {
                        removedDataContextHandler = true;
                        if (this.obj32.Target is global::Microsoft.UI.Xaml.Controls.SwipeControl rootElement)
                        {
                            rootElement.DataContextChanged -= DataContextChangedHandler;
                        }
                    }
                    initialized = true;
                }
                Update_((global::Postern.App.Views.ThreadItem)item, 1 << phase);
            }

            public void Recycle()
            {
            }

            // IMailPage_Bindings
            public void Initialize()
            {
                if (!initialized)
                {
                    Update();
                }
            }

            public void Update()
            {
                this.Update_(dataRoot, NOT_PHASED);
                initialized = true;
            }

            public void StopTracking()
            {
            }

            public void DisconnectUnloadedObject(int connectionId) => throw new global::System.ArgumentException("No unloadable elements to disconnect.");

            public bool SetDataRoot(global::System.Object newDataRoot)
            {
                if (newDataRoot != null)
                {
                    dataRoot = (global::Postern.App.Views.ThreadItem)newDataRoot;
                    return true;
                }
                return false;
            }

            // Update_ methods
            private void Update_(global::Postern.App.Views.ThreadItem obj, int phase)
            {
                if (obj != null)
                {
                    if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                    {
                        Update_AutomationName(obj.AutomationName, phase);
                        Update_Marker(obj.Marker, phase);
                        Update_MailboxLabel(obj.MailboxLabel, phase);
                        Update_UnreadDot(obj.UnreadDot, phase);
                        Update_Sender(obj.Sender, phase);
                        Update_SenderWeight(obj.SenderWeight, phase);
                        Update_Date(obj.Date, phase);
                        Update_VipChip(obj.VipChip, phase);
                        Update_PinIcon(obj.PinIcon, phase);
                        Update_AttachmentIcon(obj.AttachmentIcon, phase);
                        Update_FlagIcon(obj.FlagIcon, phase);
                        Update_Subject(obj.Subject, phase);
                        Update_SubjectWeight(obj.SubjectWeight, phase);
                        Update_Snippet(obj.Snippet, phase);
                        Update_ReadLabel(obj.ReadLabel, phase);
                        Update_ReadGlyph(obj.ReadGlyph, phase);
                        Update_StarLabel(obj.StarLabel, phase);
                        Update_StarGlyph(obj.StarGlyph, phase);
                    }
                }
            }

            private void Update_AutomationName(global::System.String obj, int phase)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Automation_AutomationProperties_Name(this.obj35, obj, null);
                }
            }

            private void Update_Marker(global::Microsoft.UI.Xaml.Media.Brush obj, int phase)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Shapes_Shape_Fill(this.obj36, obj, null);
                }
            }

            private void Update_MailboxLabel(global::System.String obj, int phase)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(this.obj36, obj, null);
                }
            }

            private void Update_UnreadDot(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj37, obj);
                }
            }

            private void Update_Sender(global::System.String obj, int phase)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj38, obj, null);
                }
            }

            private void Update_SenderWeight(global::Windows.UI.Text.FontWeight obj, int phase)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_FontWeight(this.obj38, obj);
                }
            }

            private void Update_Date(global::System.String obj, int phase)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj39, obj, null);
                }
            }

            private void Update_VipChip(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj40, obj);
                }
            }

            private void Update_PinIcon(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj41, obj);
                }
            }

            private void Update_AttachmentIcon(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj47, obj);
                }
            }

            private void Update_FlagIcon(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj48, obj);
                }
            }

            private void Update_Subject(global::System.String obj, int phase)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Documents_Run_Text(this.obj49, obj, null);
                }
            }

            private void Update_SubjectWeight(global::Windows.UI.Text.FontWeight obj, int phase)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Documents_TextElement_FontWeight(this.obj49, obj);
                }
            }

            private void Update_Snippet(global::System.String obj, int phase)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Documents_Run_Text(this.obj50, obj, null);
                }
            }

            private void Update_ReadLabel(global::System.String obj, int phase)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Automation_AutomationProperties_Name(this.obj44, obj, null);
                }
            }

            private void Update_ReadGlyph(global::System.String obj, int phase)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_FontIcon_Glyph(this.obj51, obj, null);
                }
            }

            private void Update_StarLabel(global::System.String obj, int phase)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Automation_AutomationProperties_Name(this.obj46, obj, null);
                }
            }

            private void Update_StarGlyph(global::System.String obj, int phase)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_FontIcon_Glyph(this.obj52, obj, null);
                }
            }
        }

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        private partial class MailPage_obj69_Bindings : global::Microsoft.UI.Xaml.IDataTemplateExtension, global::Microsoft.UI.Xaml.Markup.IDataTemplateComponent, global::Microsoft.UI.Xaml.Markup.IComponentConnector, global::Postern.App.Views.MailPage.IMailPage_Bindings
        {
            private global::Postern.App.Views.TagChip dataRoot;
            private bool initialized = false;
            private const int NOT_PHASED = unchecked((int)0x80000000);
            private bool removedDataContextHandler = false;

            private global::System.WeakReference obj69;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj70;

            public void Connect(int connectionId, global::System.Object target)
            {
                switch(connectionId)
                {
                    case 69:
                        this.obj69 = new global::System.WeakReference((global::Microsoft.UI.Xaml.Controls.Border)target);
                        break;
                    case 70:
                        this.obj70 = (global::Microsoft.UI.Xaml.Controls.TextBlock)target;
                        break;
                    default:
                        break;
                }
            }

            public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, global::System.Object target) => null;

            public void DataContextChangedHandler(global::Microsoft.UI.Xaml.FrameworkElement sender, global::Microsoft.UI.Xaml.DataContextChangedEventArgs args)
            {
                if (this.SetDataRoot(args.NewValue))
                {
                    this.Update();
                }
            }

            // IDataTemplateExtension
            public bool ProcessBinding(uint phase) => throw new global::System.NotImplementedException();

            public int ProcessBindings(global::Microsoft.UI.Xaml.Controls.ContainerContentChangingEventArgs args)
            {
                int nextPhase = -1;
                ProcessBindings(args.Item, (int)args.ItemIndex, (int)args.Phase, out nextPhase);
                return nextPhase;
            }

            public void ResetTemplate() => this.Recycle();

            // IDataTemplateComponent
            public void ProcessBindings(global::System.Object item, int itemIndex, int phase, out int nextPhase)
            {
                nextPhase = -1;
                if (phase == 0)
                {
                    SetDataRoot(item);
                    if (!removedDataContextHandler)
                    {
                        removedDataContextHandler = true;
                        if (this.obj69.Target is global::Microsoft.UI.Xaml.Controls.Border rootElement)
                        {
                            rootElement.DataContextChanged -= DataContextChangedHandler;
                        }
                    }
                    initialized = true;
                }
                Update_((global::Postern.App.Views.TagChip)item, 1 << phase);
            }

            public void Recycle()
            {
            }

            // IMailPage_Bindings
            public void Initialize()
            {
                if (!initialized)
                {
                    Update();
                }
            }

            public void Update()
            {
                this.Update_(dataRoot, NOT_PHASED);
                initialized = true;
            }

            public void StopTracking()
            {
            }

            public void DisconnectUnloadedObject(int connectionId) => throw new global::System.ArgumentException("No unloadable elements to disconnect.");

            public bool SetDataRoot(global::System.Object newDataRoot)
            {
                if (newDataRoot != null)
                {
                    dataRoot = (global::Postern.App.Views.TagChip)newDataRoot;
                    return true;
                }
                return false;
            }

            // Update_ methods
            private void Update_(global::Postern.App.Views.TagChip obj, int phase)
            {
                if (obj != null)
                {
                    if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                    {
                        Update_Background(obj.Background, phase);
                        Update_Name(obj.Name, phase);
                        Update_Foreground(obj.Foreground, phase);
                    }
                }
            }

            private void Update_Background(global::Microsoft.UI.Xaml.Media.Brush obj, int phase)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    if (this.obj69.Target is global::Microsoft.UI.Xaml.Controls.Border element69)
                        MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Border_Background(element69, obj, null);
                }
            }

            private void Update_Name(global::System.String obj, int phase)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj70, obj, null);
                }
            }

            private void Update_Foreground(global::Microsoft.UI.Xaml.Media.Brush obj, int phase)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Foreground(this.obj70, obj, null);
                }
            }
        }

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        private partial class MailPage_obj84_Bindings : global::Microsoft.UI.Xaml.IDataTemplateExtension, global::Microsoft.UI.Xaml.Markup.IDataTemplateComponent, global::Microsoft.UI.Xaml.Markup.IComponentConnector, global::Postern.App.Views.MailPage.IMailPage_Bindings
        {
            private global::Postern.App.Views.ThreadItem dataRoot;
            private bool initialized = false;
            private const int NOT_PHASED = unchecked((int)0x80000000);
            private bool removedDataContextHandler = false;

            private global::System.WeakReference obj84;

            public void Connect(int connectionId, global::System.Object target)
            {
                switch(connectionId)
                {
                    case 84:
                        this.obj84 = new global::System.WeakReference((global::Microsoft.UI.Xaml.Controls.TextBlock)target);
                        break;
                    default:
                        break;
                }
            }

            public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, global::System.Object target) => null;

            public void DataContextChangedHandler(global::Microsoft.UI.Xaml.FrameworkElement sender, global::Microsoft.UI.Xaml.DataContextChangedEventArgs args)
            {
                if (this.SetDataRoot(args.NewValue))
                {
                    this.Update();
                }
            }

            // IDataTemplateExtension
            public bool ProcessBinding(uint phase) => throw new global::System.NotImplementedException();

            public int ProcessBindings(global::Microsoft.UI.Xaml.Controls.ContainerContentChangingEventArgs args)
            {
                int nextPhase = -1;
                ProcessBindings(args.Item, (int)args.ItemIndex, (int)args.Phase, out nextPhase);
                return nextPhase;
            }

            public void ResetTemplate() => this.Recycle();

            // IDataTemplateComponent
            public void ProcessBindings(global::System.Object item, int itemIndex, int phase, out int nextPhase)
            {
                nextPhase = -1;
                if (phase == 0)
                {
                    SetDataRoot(item);
                    if (!removedDataContextHandler)
                    {
                        removedDataContextHandler = true;
                        if (this.obj84.Target is global::Microsoft.UI.Xaml.Controls.TextBlock rootElement)
                        {
                            rootElement.DataContextChanged -= DataContextChangedHandler;
                        }
                    }
                    initialized = true;
                }
                Update_((global::Postern.App.Views.ThreadItem)item, 1 << phase);
            }

            public void Recycle()
            {
            }

            // IMailPage_Bindings
            public void Initialize()
            {
                if (!initialized)
                {
                    Update();
                }
            }

            public void Update()
            {
                this.Update_(dataRoot, NOT_PHASED);
                initialized = true;
            }

            public void StopTracking()
            {
            }

            public void DisconnectUnloadedObject(int connectionId) => throw new global::System.ArgumentException("No unloadable elements to disconnect.");

            public bool SetDataRoot(global::System.Object newDataRoot)
            {
                if (newDataRoot != null)
                {
                    dataRoot = (global::Postern.App.Views.ThreadItem)newDataRoot;
                    return true;
                }
                return false;
            }

            // Update_ methods
            private void Update_(global::Postern.App.Views.ThreadItem obj, int phase)
            {
                if (obj != null)
                {
                    if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                    {
                        Update_HeaderLabel(obj.HeaderLabel, phase);
                    }
                }
            }

            private void Update_HeaderLabel(global::System.String obj, int phase)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    if (this.obj84.Target is global::Microsoft.UI.Xaml.Controls.TextBlock element84)
                        MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(element84, obj, null);
                }
            }
        }

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        private partial class MailPage_obj94_Bindings : global::Microsoft.UI.Xaml.IDataTemplateExtension, global::Microsoft.UI.Xaml.Markup.IDataTemplateComponent, global::Microsoft.UI.Xaml.Markup.IComponentConnector, global::Postern.App.Views.MailPage.IMailPage_Bindings
        {
            private global::Postern.App.Views.NavItem dataRoot;
            private bool initialized = false;
            private const int NOT_PHASED = unchecked((int)0x80000000);
            private bool removedDataContextHandler = false;

            private global::System.WeakReference obj94;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj95;
            private global::Microsoft.UI.Xaml.Controls.Button obj97;

            public void Connect(int connectionId, global::System.Object target)
            {
                switch(connectionId)
                {
                    case 94:
                        this.obj94 = new global::System.WeakReference((global::Microsoft.UI.Xaml.Controls.Grid)target);
                        break;
                    case 95:
                        this.obj95 = (global::Microsoft.UI.Xaml.Controls.TextBlock)target;
                        break;
                    case 97:
                        this.obj97 = (global::Microsoft.UI.Xaml.Controls.Button)target;
                        break;
                    default:
                        break;
                }
            }

            public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, global::System.Object target) => null;

            public void DataContextChangedHandler(global::Microsoft.UI.Xaml.FrameworkElement sender, global::Microsoft.UI.Xaml.DataContextChangedEventArgs args)
            {
                if (this.SetDataRoot(args.NewValue))
                {
                    this.Update();
                }
            }

            // IDataTemplateExtension
            public bool ProcessBinding(uint phase) => throw new global::System.NotImplementedException();

            public int ProcessBindings(global::Microsoft.UI.Xaml.Controls.ContainerContentChangingEventArgs args)
            {
                int nextPhase = -1;
                ProcessBindings(args.Item, (int)args.ItemIndex, (int)args.Phase, out nextPhase);
                return nextPhase;
            }

            public void ResetTemplate() => this.Recycle();

            // IDataTemplateComponent
            public void ProcessBindings(global::System.Object item, int itemIndex, int phase, out int nextPhase)
            {
                nextPhase = -1;
                if (phase == 0)
                {
                    SetDataRoot(item);
                    if (!removedDataContextHandler)
                    {
                        removedDataContextHandler = true;
                        if (this.obj94.Target is global::Microsoft.UI.Xaml.Controls.Grid rootElement)
                        {
                            rootElement.DataContextChanged -= DataContextChangedHandler;
                        }
                    }
                    initialized = true;
                }
                Update_((global::Postern.App.Views.NavItem)item, 1 << phase);
            }

            public void Recycle()
            {
            }

            // IMailPage_Bindings
            public void Initialize()
            {
                if (!initialized)
                {
                    Update();
                }
            }

            public void Update()
            {
                this.Update_(dataRoot, NOT_PHASED);
                initialized = true;
            }

            public void StopTracking()
            {
            }

            public void DisconnectUnloadedObject(int connectionId) => throw new global::System.ArgumentException("No unloadable elements to disconnect.");

            public bool SetDataRoot(global::System.Object newDataRoot)
            {
                if (newDataRoot != null)
                {
                    dataRoot = (global::Postern.App.Views.NavItem)newDataRoot;
                    return true;
                }
                return false;
            }

            // Update_ methods
            private void Update_(global::Postern.App.Views.NavItem obj, int phase)
            {
                if (obj != null)
                {
                    if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                    {
                        Update_Label(obj.Label, phase);
                        Update_SectionActionVisibility(obj.SectionActionVisibility, phase);
                        Update_SectionAction(obj.SectionAction, phase);
                    }
                }
            }

            private void Update_Label(global::System.String obj, int phase)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj95, obj, null);
                }
            }

            private void Update_SectionActionVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj97, obj);
                }
            }

            private void Update_SectionAction(global::System.String obj, int phase)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Automation_AutomationProperties_Name(this.obj97, obj, null);
                    MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(this.obj97, obj, null);
                }
            }
        }
    }
}

namespace WinRT.PosternVtableClasses
{
    /// <summary>
    /// The interfaces the template binding classes expose to WinRT (IDataTemplateExtension,
    /// IDataTemplateComponent, IComponentConnector), under the name the captured binding classes'
    /// WinRTExposedType attributes give it.
    /// </summary>
    internal sealed class Postern_App_Views_MailPage_MailPage_obj32_BindingsWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
            {
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.IDataTemplateExtensionMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.IDataTemplateExtensionMethods.AbiToProjectionVftablePtr
                },
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.Markup.IDataTemplateComponentMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IDataTemplateComponentMethods.AbiToProjectionVftablePtr
                },
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.AbiToProjectionVftablePtr
                },
            };
        }
    }
}
