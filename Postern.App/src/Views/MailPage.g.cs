#pragma warning disable CS0169 // The field '...' is never used
#pragma warning disable CS8305 // Type is for evaluation purposes only and is subject to change or removal in future updates.

namespace Postern.App.Views
{
    /// <summary>
    /// MailPage
    /// </summary>
    public sealed partial class MailPage : global::Microsoft.UI.Xaml.Controls.UserControl, global::Postern.Core.Commands.ICommandContext, global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        private partial class MailPage_obj3_Bindings : global::Microsoft.UI.Xaml.IDataTemplateExtension, global::Microsoft.UI.Xaml.Markup.IDataTemplateComponent, global::Microsoft.UI.Xaml.Markup.IComponentConnector, global::Postern.App.Views.MailPage.IMailPage_Bindings
        {
            /// <summary>
            /// DataContextChangedHandler
            /// </summary>
            public void DataContextChangedHandler(global::Microsoft.UI.Xaml.FrameworkElement sender, global::Microsoft.UI.Xaml.DataContextChangedEventArgs args)
            {
                if (this.SetDataRoot(args.NewValue))
                {
                    this.Update();
                }
            }

            /// <summary>
            /// ProcessBindings
            /// </summary>
            public int ProcessBindings(global::Microsoft.UI.Xaml.Controls.ContainerContentChangingEventArgs args)
            {
                int nextPhase = -1;
                ProcessBindings(args.Item, itemIndex: (int)args.ItemIndex, (int)args.Phase, out nextPhase);
                return nextPhase;
            }
            
            /// <summary>
            /// ResetTemplate
            /// </summary>
            public void ResetTemplate()
            {
                this.Recycle();
            }

            /// <summary>
            /// ProcessBindings
            /// </summary>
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
                        if ((global::Microsoft.UI.Xaml.Controls.Grid)obj3.Target is global::Microsoft.UI.Xaml.Controls.Grid element19)
                        {
                            element19.DataContextChanged -= DataContextChangedHandler;
                        }
                    }
                    initialized = true;
                }
                Update_((global::Postern.App.Views.MessageItem) item, 1 << phase);
            }

            /// <summary>
            /// Recycle
            /// </summary>
            public void Recycle()
            {
            }

            /// <summary>
            /// Initialize
            /// </summary>
            public void Initialize()
            {
                if (!initialized)
                {
                    Update();
                }
            }

            /// <summary>
            /// Update
            /// </summary>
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

            /// <summary>
            /// SetDataRoot
            /// </summary>
            public bool SetDataRoot(object newDataRoot)
            {
                if (newDataRoot != null)
                {
                    dataRoot = (global::Postern.App.Views.MessageItem)newDataRoot;
                    return true;
                }
                return false;
            }
            
            // Update_ methods
            private void Update_(global::Postern.App.Views.MessageItem obj, int phase)
            {
                if (obj != null)
                {
                    if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                    {
                        Update_Marker(obj.Marker, phase);
                        Update_FromPerson(obj.FromPerson, phase);
                        Update_AttachmentIcon(obj.AttachmentIcon, phase);
                        Update_Date(obj.Date, phase);
                        Update_LongDate(obj.LongDate, phase);
                        Update_From(obj.From, phase);
                        Update_Weight(obj.Weight, phase);
                        Update_Snippet(obj.Snippet, phase);
                    }
                }
            }
            
            // Update_ helpers.
            private void Update_Marker(global::Microsoft.UI.Xaml.Media.Brush obj, int phase)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    // Marker
                    MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Shapes_Shape_Fill(obj4, obj, null);
                    
                }
            }

            private void Update_FromPerson(global::Postern.Core.Models.Address obj, int phase)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    // FromPerson
                    MailPage.XamlBindingSetters.Set_Postern_App_Views_AvatarView_Address(obj5, obj, null);
                    
                }
            }

            private void Update_AttachmentIcon(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    // AttachmentIcon
                    MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj6, obj);
                    
                }
            }

            private void Update_Date(global::System.String obj, int phase)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    // Date
                    MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj7, obj, null);
                    
                }
            }

            private void Update_LongDate(global::System.String obj, int phase)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    // LongDate
                    MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(obj7, obj, null);
                    
                }
            }

            private void Update_From(global::System.String obj, int phase)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    // From
                    MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj8, obj, null);
                    
                }
            }

            private void Update_Weight(global::Windows.UI.Text.FontWeight obj, int phase)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    // Weight
                    MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_FontWeight(obj8, obj);
                    
                }
            }

            private void Update_Snippet(global::System.String obj, int phase)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    // Snippet
                    MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj9, obj, null);
                    
                }
            }

        }
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::WinRT.WinRTRuntimeClassNameAttribute("Microsoft.UI.Xaml.IDataTemplateExtension")]
        [global::WinRT.WinRTExposedTypeAttribute(typeof(global::WinRT.PosternVtableClasses.Postern_App_Views_MailPage_MailPage_obj32_BindingsWinRTTypeDetails))]
        private class MailPage_obj11_Bindings : global::Microsoft.UI.Xaml.IDataTemplateExtension, global::Microsoft.UI.Xaml.Markup.IDataTemplateComponent, global::Microsoft.UI.Xaml.Markup.IComponentConnector, global::Postern.App.Views.MailPage.IMailPage_Bindings
        {
            private global::Postern.App.Views.FoldItem dataRoot;
            
            private bool initialized = false;
            
            private const int NOT_PHASED = unchecked((int)0x80000000);

            private const int DATA_CHANGED = (int)0x40000000;
            
            // Events
            private bool removedDataContextHandler = false;
            
            private global::System.WeakReference obj11;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj12;

            public MailPage_obj11_Bindings()
            {
            }

            /// <summary>
            /// Connect
            /// </summary>
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.0")]
            public void Connect(int connectionId, global::System.Object target)
            {
                switch(connectionId)
                {
                    case 11:
                        {
                            this.obj11 = new global::System.WeakReference((global::Microsoft.UI.Xaml.Controls.Grid)target);

                        }
                        break;
                    case 12:
                        {
                            this.obj12 = (global::Microsoft.UI.Xaml.Controls.TextBlock)target;
                        }
                        break;
                    default:
                        break;
                }
            }
            
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, global::System.Object target)
            {
                return null;
            }

            /// <summary>
            /// DataContextChangedHandler
            /// </summary>
            public void DataContextChangedHandler(global::Microsoft.UI.Xaml.FrameworkElement sender, global::Microsoft.UI.Xaml.DataContextChangedEventArgs args)
            {
                if (this.SetDataRoot(args.NewValue))
                {
                    this.Update();
                }
            }

            /// <summary>
            /// ProcessBindings
            /// </summary>
            public int ProcessBindings(global::Microsoft.UI.Xaml.Controls.ContainerContentChangingEventArgs args)
            {
                int nextPhase = -1;
                ProcessBindings(args.Item, itemIndex: (int)args.ItemIndex, (int)args.Phase, out nextPhase);
                return nextPhase;
            }
            
            /// <summary>
            /// ResetTemplate
            /// </summary>
            public void ResetTemplate()
            {
                this.Recycle();
            }

            /// <summary>
            /// ProcessBinding
            /// </summary>
            public bool ProcessBinding(uint phase)
            {
                throw new global::System.NotImplementedException();
            }

            /// <summary>
            /// ProcessBindings
            /// </summary>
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
                        if ((global::Microsoft.UI.Xaml.Controls.Grid)obj11.Target is global::Microsoft.UI.Xaml.Controls.Grid element34)
                        {
                            element34.DataContextChanged -= DataContextChangedHandler;
                        }
                    }
                    initialized = true;
                }
                Update_((global::Postern.App.Views.FoldItem) item, 1 << phase);
            }

            /// <summary>
            /// Recycle
            /// </summary>
            public void Recycle()
            {
            }

            /// <summary>
            /// Initialize
            /// </summary>
            public void Initialize()
            {
                if (!initialized)
                {
                    Update();
                }
            }

            /// <summary>
            /// Update
            /// </summary>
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

            /// <summary>
            /// SetDataRoot
            /// </summary>
            public bool SetDataRoot(object newDataRoot)
            {
                if (newDataRoot != null)
                {
                    dataRoot = (global::Postern.App.Views.FoldItem)newDataRoot;
                    return true;
                }
                return false;
            }
            
            // Update_ methods
            private void Update_(global::Postern.App.Views.FoldItem obj, int phase)
            {
                if (obj != null)
                {
                    if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                    {
                        Update_Text(obj.Text, phase);
                    }
                }
            }
            
            // Update_ helpers.
            private void Update_Text(global::System.String obj, int phase)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    // AutomationProperties.Name
                    if ((global::Microsoft.UI.Xaml.Controls.Grid)this.obj11.Target is global::Microsoft.UI.Xaml.Controls.Grid element35)
                    {
                        MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Automation_AutomationProperties_Name(element35, obj, null);
                    }
                    // Text
                    MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj12, obj, null);
                    
                }
            }

        }
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::WinRT.WinRTRuntimeClassNameAttribute("Microsoft.UI.Xaml.IDataTemplateExtension")]
        [global::WinRT.WinRTExposedTypeAttribute(typeof(global::WinRT.PosternVtableClasses.Postern_App_Views_MailPage_MailPage_obj32_BindingsWinRTTypeDetails))]
        private class MailPage_obj14_Bindings : global::Microsoft.UI.Xaml.IDataTemplateExtension, global::Microsoft.UI.Xaml.Markup.IDataTemplateComponent, global::Microsoft.UI.Xaml.Markup.IComponentConnector, global::Postern.App.Views.MailPage.IMailPage_Bindings
        {
            private global::Postern.App.Views.AttachmentItem dataRoot;
            
            private bool initialized = false;
            
            private const int NOT_PHASED = unchecked((int)0x80000000);

            private const int DATA_CHANGED = (int)0x40000000;
            
            // Events
            private bool removedDataContextHandler = false;
            
            private global::System.WeakReference obj14;
            private global::Microsoft.UI.Xaml.Controls.Image obj15;
            private global::Microsoft.UI.Xaml.Controls.FontIcon obj16;
            private global::Microsoft.UI.Xaml.Controls.ProgressRing obj17;

            private MailPage.MailPage_obj14_Bindings.MailPage_obj14_BindingsTracking bindingsTracking;
            public MailPage_obj14_Bindings()
            {
                this.bindingsTracking = new MailPage.MailPage_obj14_Bindings.MailPage_obj14_BindingsTracking(this);
            }

            /// <summary>
            /// Connect
            /// </summary>
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.0")]
            public void Connect(int connectionId, global::System.Object target)
            {
                switch(connectionId)
                {
                    case 14:
                        {
                            this.obj14 = new global::System.WeakReference((global::Microsoft.UI.Xaml.Controls.Grid)target);

                        }
                        break;
                    case 15:
                        {
                            this.obj15 = (global::Microsoft.UI.Xaml.Controls.Image)target;
                        }
                        break;
                    case 16:
                        {
                            this.obj16 = (global::Microsoft.UI.Xaml.Controls.FontIcon)target;
                        }
                        break;
                    case 17:
                        {
                            this.obj17 = (global::Microsoft.UI.Xaml.Controls.ProgressRing)target;
                        }
                        break;
                    default:
                        break;
                }
            }
            
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, global::System.Object target)
            {
                return null;
            }

            /// <summary>
            /// DataContextChangedHandler
            /// </summary>
            public void DataContextChangedHandler(global::Microsoft.UI.Xaml.FrameworkElement sender, global::Microsoft.UI.Xaml.DataContextChangedEventArgs args)
            {
                if (this.SetDataRoot(args.NewValue))
                {
                    this.Update();
                }
            }

            /// <summary>
            /// ProcessBindings
            /// </summary>
            public int ProcessBindings(global::Microsoft.UI.Xaml.Controls.ContainerContentChangingEventArgs args)
            {
                int nextPhase = -1;
                ProcessBindings(args.Item, itemIndex: (int)args.ItemIndex, (int)args.Phase, out nextPhase);
                return nextPhase;
            }
            
            /// <summary>
            /// ResetTemplate
            /// </summary>
            public void ResetTemplate()
            {
                this.Recycle();
            }

            /// <summary>
            /// ProcessBinding
            /// </summary>
            public bool ProcessBinding(uint phase)
            {
                throw new global::System.NotImplementedException();
            }

            /// <summary>
            /// ProcessBindings
            /// </summary>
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
                        if ((global::Microsoft.UI.Xaml.Controls.Grid)obj14.Target is global::Microsoft.UI.Xaml.Controls.Grid element37)
                        {
                            element37.DataContextChanged -= DataContextChangedHandler;
                        }
                    }
                    initialized = true;
                }
                Update_((global::Postern.App.Views.AttachmentItem) item, 1 << phase);
            }

            /// <summary>
            /// Recycle
            /// </summary>
            public void Recycle()
            {
                bindingsTracking.ReleaseAllListeners();
            }

            /// <summary>
            /// Initialize
            /// </summary>
            public void Initialize()
            {
                if (!initialized)
                {
                    Update();
                }
            }

            /// <summary>
            /// Update
            /// </summary>
            public void Update()
            {
                this.Update_(dataRoot, NOT_PHASED);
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

            /// <summary>
            /// SetDataRoot
            /// </summary>
            public bool SetDataRoot(object newDataRoot)
            {
                bindingsTracking.ReleaseAllListeners();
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
                bindingsTracking.UpdateChildListeners_(obj);
                if (obj != null)
                {
                    if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                    {
                        Update_PreviewName(obj.PreviewName, phase);
                        Update_Name(obj.Name, phase);
                    }
                    if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                    {
                        Update_Thumb(obj.Thumb, phase);
                        Update_FailedVisibility(obj.FailedVisibility, phase);
                        Update_Loading(obj.Loading, phase);
                    }
                }
            }
            
            // Update_ helpers.
            private void Update_PreviewName(global::System.String obj, int phase)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    // AutomationProperties.Name
                    if ((global::Microsoft.UI.Xaml.Controls.Grid)this.obj14.Target is global::Microsoft.UI.Xaml.Controls.Grid element38)
                    {
                        MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Automation_AutomationProperties_Name(element38, obj, null);
                    }
                    
                }
            }

            private void Update_Name(global::System.String obj, int phase)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    // ToolTipService.ToolTip
                    if ((global::Microsoft.UI.Xaml.Controls.Grid)this.obj14.Target is global::Microsoft.UI.Xaml.Controls.Grid element39)
                    {
                        MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(element39, obj, null);
                    }
                    
                }
            }

            private void Update_Thumb(global::Microsoft.UI.Xaml.Media.ImageSource obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    // Thumb
                    MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Image_Source(obj15, obj, null);
                    
                }
            }

            private void Update_FailedVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    // FailedVisibility
                    MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj16, obj);
                    
                }
            }

            private void Update_Loading(bool obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    // Loading
                    MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ProgressRing_IsActive(obj17, obj);
                    
                }
            }

            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            private class MailPage_obj14_BindingsTracking 
            {
                private global::System.WeakReference<MailPage.MailPage_obj14_Bindings> weakRefToBindingObj; 

                public MailPage_obj14_BindingsTracking(MailPage.MailPage_obj14_Bindings obj)
                {
                    weakRefToBindingObj = new global::System.WeakReference<MailPage.MailPage_obj14_Bindings>(obj);
                }

                public MailPage.MailPage_obj14_Bindings TryGetBindingObject()
                {
                    MailPage.MailPage_obj14_Bindings bindingObject = null;
                    if (weakRefToBindingObj != null)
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
                    MailPage.MailPage_obj14_Bindings bindingObj = TryGetBindingObject();
                    if (bindingObj != null)
                    {
                        string propName = e.PropertyName;
                        if (string.IsNullOrEmpty(propName))
                        {
                            if (sender is global::Postern.App.Views.AttachmentItem sender_obj31)
                            {
                                bindingObj.Update_Thumb(sender_obj31.Thumb, DATA_CHANGED);
                                bindingObj.Update_FailedVisibility(sender_obj31.FailedVisibility, DATA_CHANGED);
                                bindingObj.Update_Loading(sender_obj31.Loading, DATA_CHANGED);
                            }
                        }
                        else if (propName == "Thumb")
                        {
                            if (sender is global::Postern.App.Views.AttachmentItem Sender_Thumb)
                            {
                                bindingObj.Update_Thumb(Sender_Thumb.Thumb, DATA_CHANGED);
                            }
                        }
                        else if (propName == "FailedVisibility")
                        {
                            if (sender is global::Postern.App.Views.AttachmentItem Sender_FailedVisibility)
                            {
                                bindingObj.Update_FailedVisibility(Sender_FailedVisibility.FailedVisibility, DATA_CHANGED);
                            }
                        }
                        else if (propName == "Loading")
                        {
                            if (sender is global::Postern.App.Views.AttachmentItem Sender_Loading)
                            {
                                bindingObj.Update_Loading(Sender_Loading.Loading, DATA_CHANGED);
                            }
                        }
                    }
                }

                public void UpdateChildListeners_(global::Postern.App.Views.AttachmentItem obj)
                {
                    MailPage.MailPage_obj14_Bindings bindingObj = TryGetBindingObject();
                    if (bindingObj != null)
                    {
                        if (bindingObj.dataRoot != null)
                        {
                            ((global::System.ComponentModel.INotifyPropertyChanged)bindingObj.dataRoot).PropertyChanged -= PropertyChanged_;
                        }
                        if (obj != null)
                        {
                            bindingObj.dataRoot = obj;
                            ((global::System.ComponentModel.INotifyPropertyChanged)obj).PropertyChanged += PropertyChanged_;
                        }
                    }
                }

            }

        }
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::WinRT.WinRTRuntimeClassNameAttribute("Microsoft.UI.Xaml.IDataTemplateExtension")]
        [global::WinRT.WinRTExposedTypeAttribute(typeof(global::WinRT.PosternVtableClasses.Postern_App_Views_MailPage_MailPage_obj32_BindingsWinRTTypeDetails))]
        private class MailPage_obj19_Bindings : global::Microsoft.UI.Xaml.IDataTemplateExtension, global::Microsoft.UI.Xaml.Markup.IDataTemplateComponent, global::Microsoft.UI.Xaml.Markup.IComponentConnector, global::Postern.App.Views.MailPage.IMailPage_Bindings
        {
            private global::Postern.App.Views.SpecialRow dataRoot;
            
            private bool initialized = false;
            
            private const int NOT_PHASED = unchecked((int)0x80000000);

            private const int DATA_CHANGED = (int)0x40000000;
            
            // Events
            private bool removedDataContextHandler = false;
            
            private global::System.WeakReference obj19;
            private global::Microsoft.UI.Xaml.Controls.FontIcon obj20;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj21;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj22;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj23;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj24;

            public MailPage_obj19_Bindings()
            {
            }

            /// <summary>
            /// Connect
            /// </summary>
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.0")]
            public void Connect(int connectionId, global::System.Object target)
            {
                switch(connectionId)
                {
                    case 19:
                        {
                            this.obj19 = new global::System.WeakReference((global::Microsoft.UI.Xaml.Controls.Grid)target);

                        }
                        break;
                    case 20:
                        {
                            this.obj20 = (global::Microsoft.UI.Xaml.Controls.FontIcon)target;
                        }
                        break;
                    case 21:
                        {
                            this.obj21 = (global::Microsoft.UI.Xaml.Controls.TextBlock)target;
                        }
                        break;
                    case 22:
                        {
                            this.obj22 = (global::Microsoft.UI.Xaml.Controls.TextBlock)target;
                        }
                        break;
                    case 23:
                        {
                            this.obj23 = (global::Microsoft.UI.Xaml.Controls.TextBlock)target;
                        }
                        break;
                    case 24:
                        {
                            this.obj24 = (global::Microsoft.UI.Xaml.Controls.TextBlock)target;
                        }
                        break;
                    default:
                        break;
                }
            }
            
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, global::System.Object target)
            {
                return null;
            }

            /// <summary>
            /// DataContextChangedHandler
            /// </summary>
            public void DataContextChangedHandler(global::Microsoft.UI.Xaml.FrameworkElement sender, global::Microsoft.UI.Xaml.DataContextChangedEventArgs args)
            {
                if (this.SetDataRoot(args.NewValue))
                {
                    this.Update();
                }
            }

            /// <summary>
            /// ProcessBindings
            /// </summary>
            public int ProcessBindings(global::Microsoft.UI.Xaml.Controls.ContainerContentChangingEventArgs args)
            {
                int nextPhase = -1;
                ProcessBindings(args.Item, itemIndex: (int)args.ItemIndex, (int)args.Phase, out nextPhase);
                return nextPhase;
            }
            
            /// <summary>
            /// ResetTemplate
            /// </summary>
            public void ResetTemplate()
            {
                this.Recycle();
            }

            /// <summary>
            /// ProcessBinding
            /// </summary>
            public bool ProcessBinding(uint phase)
            {
                throw new global::System.NotImplementedException();
            }

            /// <summary>
            /// ProcessBindings
            /// </summary>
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
                        if ((global::Microsoft.UI.Xaml.Controls.Grid)obj19.Target is global::Microsoft.UI.Xaml.Controls.Grid element42)
                        {
                            element42.DataContextChanged -= DataContextChangedHandler;
                        }
                    }
                    initialized = true;
                }
                Update_((global::Postern.App.Views.SpecialRow) item, 1 << phase);
            }

            /// <summary>
            /// Recycle
            /// </summary>
            public void Recycle()
            {
            }

            /// <summary>
            /// Initialize
            /// </summary>
            public void Initialize()
            {
                if (!initialized)
                {
                    Update();
                }
            }

            /// <summary>
            /// Update
            /// </summary>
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

            /// <summary>
            /// SetDataRoot
            /// </summary>
            public bool SetDataRoot(object newDataRoot)
            {
                if (newDataRoot != null)
                {
                    dataRoot = (global::Postern.App.Views.SpecialRow)newDataRoot;
                    return true;
                }
                return false;
            }
            
            // Update_ methods
            private void Update_(global::Postern.App.Views.SpecialRow obj, int phase)
            {
                if (obj != null)
                {
                    if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                    {
                        Update_AutomationName(obj.AutomationName, phase);
                        Update_Glyph(obj.Glyph, phase);
                        Update_Meta(obj.Meta, phase);
                        Update_Title(obj.Title, phase);
                        Update_Subtitle(obj.Subtitle, phase);
                        Update_Error(obj.Error, phase);
                        Update_DetailVisibility(obj.DetailVisibility, phase);
                    }
                }
            }
            
            // Update_ helpers.
            private void Update_AutomationName(global::System.String obj, int phase)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    // AutomationProperties.Name
                    if ((global::Microsoft.UI.Xaml.Controls.Grid)this.obj19.Target is global::Microsoft.UI.Xaml.Controls.Grid element46)
                    {
                        MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Automation_AutomationProperties_Name(element46, obj, null);
                    }
                    
                }
            }

            private void Update_Glyph(global::System.String obj, int phase)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    // Glyph
                    MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_FontIcon_Glyph(obj20, obj, null);
                    
                }
            }

            private void Update_Meta(global::System.String obj, int phase)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    // Meta
                    MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj21, obj, null);
                    
                }
            }

            private void Update_Title(global::System.String obj, int phase)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    // Title
                    MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj22, obj, null);
                    
                }
            }

            private void Update_Subtitle(global::System.String obj, int phase)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    // Subtitle
                    MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj23, obj, null);
                    
                }
            }

            private void Update_Error(global::System.String obj, int phase)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    // Error
                    MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj24, obj, null);
                    
                }
            }

            private void Update_DetailVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    // DetailVisibility
                    MailPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj24, obj);
                    
                }
            }

        }
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::WinRT.WinRTRuntimeClassNameAttribute("Microsoft.UI.Xaml.IDataTemplateExtension")]
        private partial class MailPage_obj26_Bindings : global::Microsoft.UI.Xaml.IDataTemplateExtension, global::Microsoft.UI.Xaml.Markup.IDataTemplateComponent, global::Microsoft.UI.Xaml.Markup.IComponentConnector, global::Postern.App.Views.MailPage.IMailPage_Bindings
        {
            private global::Postern.App.Views.AttachmentItem dataRoot;
            
            private bool initialized = false;
            
            private const int NOT_PHASED = unchecked((int)0x80000000);

            private const int DATA_CHANGED = (int)0x40000000;
            
            // Events
            private bool removedDataContextHandler = false;
            
            private global::System.WeakReference obj26;
            private global::Microsoft.UI.Xaml.Controls.Border obj27;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj28;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj29;
            private global::Microsoft.UI.Xaml.Controls.FontIcon obj30;

            public MailPage_obj26_Bindings()
            {
            }

            /// <summary>
            /// Connect
            /// </summary>
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.0")]
            public void Connect(int connectionId, global::System.Object target)
            {
                switch(connectionId)
                {
                    case 26:
                        {
                            this.obj26 = new global::System.WeakReference((global::Microsoft.UI.Xaml.Controls.Grid)target);

                        }
                        break;
                    case 27:
                        {
                            this.obj27 = (global::Microsoft.UI.Xaml.Controls.Border)target;
                        }
                        break;
                    case 28:
                        {
                            this.obj28 = (global::Microsoft.UI.Xaml.Controls.TextBlock)target;
                        }
                        break;
                    case 29:
                        {
                            this.obj29 = (global::Microsoft.UI.Xaml.Controls.TextBlock)target;
                        }
                        break;
                    case 30:
                        {
                            this.obj30 = (global::Microsoft.UI.Xaml.Controls.FontIcon)target;
                        }
                        break;
                    default:
                        break;
                }
            }
            
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, global::System.Object target)
            {
                return null;
            }

            /// <summary>
            /// DataContextChangedHandler
            /// </summary>
            public void DataContextChangedHandler(global::Microsoft.UI.Xaml.FrameworkElement sender, global::Microsoft.UI.Xaml.DataContextChangedEventArgs args)
            {
                if (this.SetDataRoot(args.NewValue))
                {
                    this.Update();
                }
            }

            /// <summary>
            /// ProcessBindings
            /// </summary>
            public int ProcessBindings(global::Microsoft.UI.Xaml.Controls.ContainerContentChangingEventArgs args)
            {
                int nextPhase = -1;
                ProcessBindings(args.Item, itemIndex: (int)args.ItemIndex, (int)args.Phase, out nextPhase);
                return nextPhase;
            }
            
            /// <summary>
            /// ResetTemplate
            /// </summary>
            public void ResetTemplate()
            {
                this.Recycle();
            }
        }
    }
}
