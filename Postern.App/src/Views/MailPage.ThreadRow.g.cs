#pragma warning disable 1591

namespace Postern.App.Views
{
    partial class MailPage : 
        global::Microsoft.UI.Xaml.Controls.UserControl, 
        global::Postern.Core.Commands.ICommandContext,
        global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        private partial class MailPage_obj56_Bindings :
            global::Microsoft.UI.Xaml.IDataTemplateExtension,
            global::Microsoft.UI.Xaml.Markup.IDataTemplateComponent,
            global::Microsoft.UI.Xaml.Markup.IComponentConnector,
            global::Postern.App.Views.MailPage.IMailPage_Bindings
        {
            public void Connect(int connectionId, object target)
            {
                switch(connectionId)
                {
                    case 56:
                        {
                            obj56 = new global::System.WeakReference(target as global::Microsoft.UI.Xaml.Controls.SwipeControl);
                            break;
                        }
                    case 57:
                        {
                            obj57 = (global::Microsoft.UI.Xaml.Controls.Grid)target;
                            break;
                        }
                    case 58:
                        {
                            obj58 = (global::Microsoft.UI.Xaml.Shapes.Rectangle)target;
                            break;
                        }
                    case 62:
                        {
                            obj62 = (global::Microsoft.UI.Xaml.Controls.Button)target;
                            break;
                        }
                    case 64:
                        {
                            obj64 = (global::Microsoft.UI.Xaml.Controls.Button)target;
                            break;
                        }
                    case 65:
                        {
                            obj65 = (global::Microsoft.UI.Xaml.Controls.FontIcon)target;
                            break;
                        }
                    case 66:
                        {
                            obj66 = (global::Microsoft.UI.Xaml.Controls.FontIcon)target;
                            break;
                        }
                    case 67:
                        {
                            obj67 = (global::Microsoft.UI.Xaml.Controls.TextBlock)target;
                            break;
                        }
                    case 68:
                        {
                            obj68 = (global::Microsoft.UI.Xaml.Controls.ItemsControl)target;
                            break;
                        }
                    case 72:
                        {
                            obj72 = (global::Microsoft.UI.Xaml.Controls.TextBlock)target;
                            break;
                        }
                    case 73:
                        {
                            obj73 = (global::Microsoft.UI.Xaml.Controls.Border)target;
                            break;
                        }
                    case 74:
                        {
                            obj74 = (global::Microsoft.UI.Xaml.Controls.FontIcon)target;
                            break;
                        }
                    case 75:
                        {
                            obj75 = (global::Microsoft.UI.Xaml.Controls.FontIcon)target;
                            break;
                        }
                    case 76:
                        {
                            obj76 = (global::Microsoft.UI.Xaml.Controls.FontIcon)target;
                            break;
                        }
                    case 77:
                        {
                            obj77 = (global::Microsoft.UI.Xaml.Controls.FontIcon)target;
                            break;
                        }
                    case 78:
                        {
                            obj78 = (global::Microsoft.UI.Xaml.Controls.FontIcon)target;
                            break;
                        }
                    case 79:
                        {
                            obj79 = (global::Microsoft.UI.Xaml.Shapes.Ellipse)target;
                            break;
                        }
                    case 80:
                        {
                            obj80 = (global::Microsoft.UI.Xaml.Controls.TextBlock)target;
                            break;
                        }
                    case 81:
                        {
                            obj81 = (global::Microsoft.UI.Xaml.Controls.Border)target;
                            break;
                        }
                    case 82:
                        {
                            obj82 = (global::Microsoft.UI.Xaml.Controls.TextBlock)target;
                            break;
                        }
                    case 83:
                        {
                            obj83 = (global::Microsoft.UI.Xaml.Controls.TextBlock)target;
                            break;
                        }
                }
            }

            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
            {
                global::Microsoft.UI.Xaml.Markup.IComponentConnector returnValue = null;
                return returnValue;
            }

            public void DataContextChangedHandler(global::Microsoft.UI.Xaml.FrameworkElement sender, global::Microsoft.UI.Xaml.DataContextChangedEventArgs args)
            {
                if(SetDataRoot(args.NewValue))
                {
                    Update();
                }
            }
            public bool ProcessBinding(uint phase)
            {
                throw new global::System.NotSupportedException();
            }
            public int ProcessBindings(global::Microsoft.UI.Xaml.Controls.ContainerContentChangingEventArgs args)
            {
                int nextPhase = -1;
                ProcessBindings(args.Item, args.ItemIndex, (int)args.Phase, out nextPhase);
                return nextPhase;
            }
            public void ResetTemplate()
            {
                Recycle();
            }

            public void ProcessBindings(object item, int itemIndex, int phase, out int nextPhase)
            {
                nextPhase = -1;
                if (phase == 0)
                {
                    nextPhase = -1;
                    SetDataRoot(item);
                    if (!removedDataContextHandler)
                    {
                        removedDataContextHandler = true;
                        if (obj56.Target is global::Microsoft.UI.Xaml.Controls.SwipeControl element56)
                        {
                            element56.DataContextChanged -= DataContextChangedHandler;
                        }
                    }
                    initialized = true;
                }
                Update_((global::Postern.App.Views.ThreadItem) item, 1 << (int)phase);
            }

            public void Recycle()
            {
            }

            public void Initialize()
            {
                if(!initialized)
                {
                    Update();
                }
            }
            
            public void Update()
            {
                Update_(dataRoot, NOT_PHASED);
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
                    dataRoot = (global::Postern.App.Views.ThreadItem) newDataRoot;
                    return true;
                }
                return false;
            }

            // Update_ methods
            private void Update_(global::Postern.App.Views.ThreadItem obj, int phase)
            {
                if((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    if (obj != null)
                    {
                        Update_AutomationName( obj.AutomationName, phase);
                        Update_Marker( obj.Marker, phase);
                        Update_MailboxLabel( obj.MailboxLabel, phase);
                        Update_ReadLabel( obj.ReadLabel, phase);
                        Update_StarLabel( obj.StarLabel, phase);
                        Update_StarGlyph( obj.StarGlyph, phase);
                        Update_ReadGlyph( obj.ReadGlyph, phase);
                        Update_Snippet( obj.Snippet, phase);
                        Update_TagChips( obj.TagChips, phase);
                        Update_TagVisibility( obj.TagVisibility, phase);
                        Update_Subject( obj.Subject, phase);
                        Update_SubjectWeight( obj.SubjectWeight, phase);
                        Update_DraftChip( obj.DraftChip, phase);
                        Update_PinIcon( obj.PinIcon, phase);
                        Update_MuteIcon( obj.MuteIcon, phase);
                        Update_FollowUpIcon( obj.FollowUpIcon, phase);
                        Update_AttachmentIcon( obj.AttachmentIcon, phase);
                        Update_FlagIcon( obj.FlagIcon, phase);
                        Update_UnreadDot( obj.UnreadDot, phase);
                        Update_Sender( obj.Sender, phase);
                        Update_SenderWeight( obj.SenderWeight, phase);
                        Update_VipChip( obj.VipChip, phase);
                        Update_Count( obj.Count, phase);
                        Update_Date( obj.Date, phase);
                    }
                }
            }
            private void Update_AutomationName(global::System.String obj, int phase)
            {
                if((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    global::Postern.App.Views.MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Automation_AutomationProperties_Name(this.obj57, obj, null);
                }
            }
            private void Update_Marker(global::Microsoft.UI.Xaml.Media.Brush obj, int phase)
            {
                if((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    global::Postern.App.Views.MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Shapes_Shape_Fill(this.obj58, obj, null);
                }
            }
            private void Update_MailboxLabel(global::System.String obj, int phase)
            {
                if((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    global::Postern.App.Views.MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(this.obj58, obj, null);
                }
            }
            private void Update_ReadLabel(global::System.String obj, int phase)
            {
                if((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    global::Postern.App.Views.MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Automation_AutomationProperties_Name(this.obj62, obj, null);
                }
            }
            private void Update_StarLabel(global::System.String obj, int phase)
            {
                if((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    global::Postern.App.Views.MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Automation_AutomationProperties_Name(this.obj64, obj, null);
                }
            }
            private void Update_StarGlyph(global::System.String obj, int phase)
            {
                if((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    global::Postern.App.Views.MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_FontIcon_Glyph(this.obj65, obj, null);
                }
            }
            private void Update_ReadGlyph(global::System.String obj, int phase)
            {
                if((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    global::Postern.App.Views.MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_FontIcon_Glyph(this.obj66, obj, null);
                }
            }
            private void Update_Snippet(global::System.String obj, int phase)
            {
                if((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    global::Postern.App.Views.MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj67, obj, null);
                }
            }
            private void Update_TagChips(global::System.Collections.Generic.List<global::Postern.App.Views.TagChip> obj, int phase)
            {
                if((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    global::Postern.App.Views.MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(this.obj68, obj, null);
                }
            }
            private void Update_TagVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    global::Postern.App.Views.MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj68, obj);
                }
            }
            private void Update_Subject(global::System.String obj, int phase)
            {
                if((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    global::Postern.App.Views.MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj72, obj, null);
                }
            }
            private void Update_SubjectWeight(global::Windows.UI.Text.FontWeight obj, int phase)
            {
                if((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    global::Postern.App.Views.MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_FontWeight(this.obj72, obj);
                }
            }
            private void Update_DraftChip(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    global::Postern.App.Views.MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj73, obj);
                }
            }
            private void Update_PinIcon(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    global::Postern.App.Views.MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj74, obj);
                }
            }
            private void Update_MuteIcon(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    global::Postern.App.Views.MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj75, obj);
                }
            }
            private void Update_FollowUpIcon(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    global::Postern.App.Views.MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj76, obj);
                }
            }
            private void Update_AttachmentIcon(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    global::Postern.App.Views.MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj77, obj);
                }
            }
            private void Update_FlagIcon(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    global::Postern.App.Views.MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj78, obj);
                }
            }
            private void Update_UnreadDot(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    global::Postern.App.Views.MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj79, obj);
                }
            }
            private void Update_Sender(global::System.String obj, int phase)
            {
                if((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    global::Postern.App.Views.MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj80, obj, null);
                }
            }
            private void Update_SenderWeight(global::Windows.UI.Text.FontWeight obj, int phase)
            {
                if((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    global::Postern.App.Views.MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_FontWeight(this.obj80, obj);
                }
            }
            private void Update_VipChip(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    global::Postern.App.Views.MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj81, obj);
                }
            }
            private void Update_Count(global::System.String obj, int phase)
            {
                if((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    global::Postern.App.Views.MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj82, obj, null);
                }
            }
            private void Update_Date(global::System.String obj, int phase)
            {
                if((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    global::Postern.App.Views.MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj83, obj, null);
                }
            }
        }
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::WinRT.WinRTExposedTypeAttribute(typeof(WinRT.PosternVtableClasses.Postern_App_Views_MailPage_MailPage_obj32_BindingsWinRTTypeDetails))]
        private class MailPage_obj85_Bindings :
            global::Microsoft.UI.Xaml.IDataTemplateExtension,
            global::Microsoft.UI.Xaml.Markup.IDataTemplateComponent,
            global::Microsoft.UI.Xaml.Markup.IComponentConnector,
            global::Postern.App.Views.MailPage.IMailPage_Bindings
        {
            private global::Postern.App.Views.NavItem dataRoot;
            private bool initialized = false;
            private const int NOT_PHASED = (1 << 31);
            private const int DATA_CHANGED = (1 << 30);
            private bool removedDataContextHandler = false;
            private global::System.WeakReference obj85;
            private global::Microsoft.UI.Xaml.Controls.FontIcon obj86;
            private global::Microsoft.UI.Xaml.Shapes.Ellipse obj87;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj88;
            private global::Microsoft.UI.Xaml.Controls.Button obj89;
            private global::Microsoft.UI.Xaml.Controls.FontIcon obj90;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj91;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj92;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj93;

            private MailPage_obj85_BindingsTracking bindingsTracking;

            public MailPage_obj85_Bindings()
            {
                bindingsTracking = new MailPage_obj85_BindingsTracking(this);
            }

            public void Connect(int connectionId, object target)
            {
                switch(connectionId)
                {
                    case 85:
                        {
                            obj85 = new global::System.WeakReference(target as global::Microsoft.UI.Xaml.Controls.Grid);
                            break;
                        }
                    case 86:
                        {
                            obj86 = (global::Microsoft.UI.Xaml.Controls.FontIcon)target;
                            break;
                        }
                    case 87:
                        {
                            obj87 = (global::Microsoft.UI.Xaml.Shapes.Ellipse)target;
                            break;
                        }
                    case 88:
                        {
                            obj88 = (global::Microsoft.UI.Xaml.Controls.TextBlock)target;
                            break;
                        }
                    case 89:
                        {
                            obj89 = (global::Microsoft.UI.Xaml.Controls.Button)target;
                            break;
                        }
                    case 90:
                        {
                            obj90 = (global::Microsoft.UI.Xaml.Controls.FontIcon)target;
                            break;
                        }
                    case 91:
                        {
                            obj91 = (global::Microsoft.UI.Xaml.Controls.TextBlock)target;
                            break;
                        }
                    case 92:
                        {
                            obj92 = (global::Microsoft.UI.Xaml.Controls.TextBlock)target;
                            break;
                        }
                    case 93:
                        {
                            obj93 = (global::Microsoft.UI.Xaml.Controls.TextBlock)target;
                            break;
                        }
                }
            }

            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
            {
                global::Microsoft.UI.Xaml.Markup.IComponentConnector returnValue = null;
                return returnValue;
            }

            public void DataContextChangedHandler(global::Microsoft.UI.Xaml.FrameworkElement sender, global::Microsoft.UI.Xaml.DataContextChangedEventArgs args)
            {
                if(SetDataRoot(args.NewValue))
                {
                    Update();
                }
            }
            public bool ProcessBinding(uint phase)
            {
                throw new global::System.NotSupportedException();
            }
            public int ProcessBindings(global::Microsoft.UI.Xaml.Controls.ContainerContentChangingEventArgs args)
            {
                int nextPhase = -1;
                ProcessBindings(args.Item, args.ItemIndex, (int)args.Phase, out nextPhase);
                return nextPhase;
            }
            public void ResetTemplate()
            {
                Recycle();
            }

            public void ProcessBindings(object item, int itemIndex, int phase, out int nextPhase)
            {
                nextPhase = -1;
                if (phase == 0)
                {
                    nextPhase = -1;
                    SetDataRoot(item);
                    if (!removedDataContextHandler)
                    {
                        removedDataContextHandler = true;
                        if (obj85.Target is global::Microsoft.UI.Xaml.Controls.Grid element85)
                        {
                            element85.DataContextChanged -= DataContextChangedHandler;
                        }
                    }
                    initialized = true;
                }
                Update_((global::Postern.App.Views.NavItem) item, 1 << (int)phase);
            }

            public void Recycle()
            {
                bindingsTracking.ReleaseAllListeners();
            }

            public void Initialize()
            {
                if(!initialized)
                {
                    Update();
                }
            }
            
            public void Update()
            {
                Update_(dataRoot, NOT_PHASED);
                initialized = true;
            }

            public void StopTracking()
            {
                bindingsTracking.ReleaseAllListeners();
                initialized = false;
            }

            public void DisconnectUnloadedObject(int connectionId)
            {
                throw new global::System.ArgumentException("No unloadable elements to disconnect.");
            }

            public bool SetDataRoot(object newDataRoot)
            {
                bindingsTracking.ReleaseAllListeners();
                if (newDataRoot != null)
                {
                    dataRoot = (global::Postern.App.Views.NavItem) newDataRoot;
                    return true;
                }
                return false;
            }

            // Update_ methods
            private void Update_(global::Postern.App.Views.NavItem obj, int phase)
            {
                bindingsTracking.UpdateChildListeners_(obj);
                if (obj != null)
                {
                    if((phase & (NOT_PHASED | (1 << 0))) != 0)
                    {
                        Update_Indent( obj.Indent, phase);
                    }
                    if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                    {
                        Update_AutomationName( obj.AutomationName, phase);
                        Update_Tip( obj.Tip, phase);
                        Update_Glyph( obj.Glyph, phase);
                    }
                    if((phase & (NOT_PHASED | (1 << 0))) != 0)
                    {
                        Update_GlyphVisibility( obj.GlyphVisibility, phase);
                    }
                    if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                    {
                        Update_Marker( obj.Marker, phase);
                    }
                    if((phase & (NOT_PHASED | (1 << 0))) != 0)
                    {
                        Update_MarkerVisibility( obj.MarkerVisibility, phase);
                    }
                    if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                    {
                        Update_Label( obj.Label, phase);
                    }
                    if((phase & (NOT_PHASED | (1 << 0))) != 0)
                    {
                        Update_Weight( obj.Weight, phase);
                        Update_ChevronVisibility( obj.ChevronVisibility, phase);
                    }
                    if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                    {
                        Update_Chevron( obj.Chevron, phase);
                        Update_UnreadText( obj.UnreadText, phase);
                        Update_ItemsText( obj.ItemsText, phase);
                        Update_FailedText( obj.FailedText, phase);
                    }
                }
            }
            private void Update_Indent(global::Microsoft.UI.Xaml.Thickness obj, int phase)
            {
                if((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    if (obj85.Target is global::Microsoft.UI.Xaml.Controls.Grid element85)
                    global::Postern.App.Views.MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Grid_Padding(element85, obj);
                }
            }
            private void Update_AutomationName(global::System.String obj, int phase)
            {
                if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    if (obj85.Target is global::Microsoft.UI.Xaml.Controls.Grid element85)
                    global::Postern.App.Views.MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Automation_AutomationProperties_Name(element85, obj, null);
                }
            }
            private void Update_Tip(global::System.String obj, int phase)
            {
                if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    if (obj85.Target is global::Microsoft.UI.Xaml.Controls.Grid element85)
                    global::Postern.App.Views.MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(element85, obj, null);
                }
            }
            private void Update_Glyph(global::System.String obj, int phase)
            {
                if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    global::Postern.App.Views.MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_FontIcon_Glyph(this.obj86, obj, null);
                }
            }
            private void Update_GlyphVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    global::Postern.App.Views.MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj86, obj);
                }
            }
            private void Update_Marker(global::Microsoft.UI.Xaml.Media.Brush obj, int phase)
            {
                if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    global::Postern.App.Views.MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Shapes_Shape_Fill(this.obj87, obj, null);
                }
            }
            private void Update_MarkerVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    global::Postern.App.Views.MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj87, obj);
                }
            }
            private void Update_Label(global::System.String obj, int phase)
            {
                if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    global::Postern.App.Views.MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj88, obj, null);
                }
            }
            private void Update_Weight(global::Windows.UI.Text.FontWeight obj, int phase)
            {
                if((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    global::Postern.App.Views.MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_FontWeight(this.obj88, obj);
                }
            }
            private void Update_ChevronVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    global::Postern.App.Views.MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj89, obj);
                }
            }
            private void Update_Chevron(global::System.String obj, int phase)
            {
                if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    global::Postern.App.Views.MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_FontIcon_Glyph(this.obj90, obj, null);
                }
            }
            private void Update_UnreadText(global::System.String obj, int phase)
            {
                if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    global::Postern.App.Views.MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj91, obj, null);
                }
            }
            private void Update_ItemsText(global::System.String obj, int phase)
            {
                if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    global::Postern.App.Views.MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj92, obj, null);
                }
            }
            private void Update_FailedText(global::System.String obj, int phase)
            {
                if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    global::Postern.App.Views.MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj93, obj, null);
                }
            }
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            private class MailPage_obj85_BindingsTracking
            {
                global::System.WeakReference<MailPage_obj85_Bindings> weakRefToBindingObj;

                public MailPage_obj85_BindingsTracking(MailPage_obj85_Bindings obj)
                {
                    weakRefToBindingObj = new global::System.WeakReference<MailPage_obj85_Bindings>(obj);
                }

                public MailPage_obj85_Bindings TryGetBindingObject()
                {
                    MailPage_obj85_Bindings bindingObject = null;
                    if(weakRefToBindingObj != null)
                    {
                        weakRefToBindingObj.TryGetTarget(out bindingObject);
                        if (bindingObject == null)
                        {
                            weakRefToBindingObj = null;
                            ReleaseAllListeners();
                        }
                    }
                    return bindingObject;
                }

                public void ReleaseAllListeners()
                {
                    UpdateChildListeners_(null);
                }

                public void PropertyChanged_(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    MailPage_obj85_Bindings bindings = TryGetBindingObject();
                    if (bindings != null)
                    {
                        string propertyName = e.PropertyName;
                        global::Postern.App.Views.NavItem obj = sender as global::Postern.App.Views.NavItem;
                        if (string.IsNullOrEmpty(propertyName))
                        {
                            if(obj != null)
                            {
                                bindings.Update_AutomationName( obj.AutomationName, DATA_CHANGED );
                                bindings.Update_Tip( obj.Tip, DATA_CHANGED );
                                bindings.Update_Glyph( obj.Glyph, DATA_CHANGED );
                                bindings.Update_Marker( obj.Marker, DATA_CHANGED );
                                bindings.Update_Label( obj.Label, DATA_CHANGED );
                                bindings.Update_Chevron( obj.Chevron, DATA_CHANGED );
                                bindings.Update_UnreadText( obj.UnreadText, DATA_CHANGED );
                                bindings.Update_ItemsText( obj.ItemsText, DATA_CHANGED );
                                bindings.Update_FailedText( obj.FailedText, DATA_CHANGED );
                            }
                        }
                        else
                        {
                            switch(propertyName)
                            {
                                case "AutomationName":
                                    {
                                        if(obj != null) { bindings.Update_AutomationName( obj.AutomationName, DATA_CHANGED ); }
                                        break;
                                    }
                                case "Tip":
                                    {
                                        if(obj != null) { bindings.Update_Tip( obj.Tip, DATA_CHANGED ); }
                                        break;
                                    }
                                case "Glyph":
                                    {
                                        if(obj != null) { bindings.Update_Glyph( obj.Glyph, DATA_CHANGED ); }
                                        break;
                                    }
                                case "Marker":
                                    {
                                        if(obj != null) { bindings.Update_Marker( obj.Marker, DATA_CHANGED ); }
                                        break;
                                    }
                                case "Label":
                                    {
                                        if(obj != null) { bindings.Update_Label( obj.Label, DATA_CHANGED ); }
                                        break;
                                    }
                                case "Chevron":
                                    {
                                        if(obj != null) { bindings.Update_Chevron( obj.Chevron, DATA_CHANGED ); }
                                        break;
                                    }
                                case "UnreadText":
                                    {
                                        if(obj != null) { bindings.Update_UnreadText( obj.UnreadText, DATA_CHANGED ); }
                                        break;
                                    }
                                case "ItemsText":
                                    {
                                        if(obj != null) { bindings.Update_ItemsText( obj.ItemsText, DATA_CHANGED ); }
                                        break;
                                    }
                                case "FailedText":
                                    {
                                        if(obj != null) { bindings.Update_FailedText( obj.FailedText, DATA_CHANGED ); }
                                        break;
                                    }
                            }
                        }
                    }
                }

                public void UpdateChildListeners_(global::Postern.App.Views.NavItem obj)
                {
                    MailPage_obj85_Bindings bindings = TryGetBindingObject();
                    if (bindings != null)
                    {
                        if (bindings.dataRoot != null)
                        {
                            bindings.dataRoot.PropertyChanged -= this.PropertyChanged_;
                        }
                        if (obj != null)
                        {
                            bindings.dataRoot = obj;
                            obj.PropertyChanged += this.PropertyChanged_;
                        }
                    }
                }
            }
        }
    }
}

#pragma warning restore 1591
