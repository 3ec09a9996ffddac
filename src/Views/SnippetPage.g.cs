#pragma warning disable 108 // new keyword hiding
#pragma warning disable 114 // new keyword hiding
#pragma warning disable 169 // field is never used
#pragma warning disable 414 // Suppress a "is assigned but its value is never used" warning.
#pragma warning disable 649 // Suppress a "is never assigned" warning.
namespace Copyra.Views
{
    public sealed partial class SnippetPage : global::Microsoft.UI.Xaml.Controls.Page, global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        
        private partial class SnippetPage_obj38_Bindings : global::Microsoft.UI.Xaml.IDataTemplateExtension, global::Microsoft.UI.Xaml.Markup.IDataTemplateComponent, global::Microsoft.UI.Xaml.Markup.IComponentConnector, ISnippetPage_Bindings
        {
            /// <summary>
            /// Keeps track of the bindings that have event handlers, so they can be refreshed on demand.
            /// </summary>
            private partial class SnippetPage_obj38_BindingsTracking
            {
                public SnippetPage_obj38_Bindings TryGetBindingObject()
                {
                    SnippetPage_obj38_Bindings bindingObject = null;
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

                public void PropertyChanged_(global::System.Object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    if (TryGetBindingObject() is { } bindingObject)
                    {
                        string propName = e.PropertyName;
                        Copyra.Models.SnippetFolder data = sender as Copyra.Models.SnippetFolder;
                        if (global::System.String.IsNullOrEmpty(propName))
                        {
                            // An empty name is used to indicate that all non-primitive properties should be refreshed.
                            if (data != null)
                            {
                                bindingObject.Update_Title((string) data.Title, DATA_CHANGED);
                                bindingObject.Update_SnippetCount((int) data.SnippetCount, DATA_CHANGED);
                            }
                        }
                        else
                        {
                            switch (propName)
                            {
                                case "Title":
                                    if (data != null)
                                    {
                                        bindingObject.Update_Title((string) data.Title, DATA_CHANGED);
                                        break;
                                    }
                                    break;
                                case "SnippetCount":
                                    if (data != null)
                                    {
                                        bindingObject.Update_SnippetCount((int) data.SnippetCount, DATA_CHANGED);
                                    }
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                }

                /// <summary>
                /// Update child event listeners.
                /// </summary>
                public void UpdateChildListeners_(global::Copyra.Models.SnippetFolder obj)
                {
                    if (TryGetBindingObject() is { } bindingObject)
                    {
                        if (bindingObject.dataRoot != null)
                        {
                            ((global::System.ComponentModel.INotifyPropertyChanged) bindingObject.dataRoot).PropertyChanged -= PropertyChanged_;
                        }
                        if (obj != null)
                        {
                            bindingObject.dataRoot = obj;
                            ((global::System.ComponentModel.INotifyPropertyChanged) obj).PropertyChanged += PropertyChanged_;
                        }
                    }
                }
            }
        }

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::WinRT.WinRTRuntimeClassName("Microsoft.UI.Xaml.Markup.IComponentConnector")]
        [global::WinRT.WinRTExposedType(typeof(global::WinRT.CopyraVtableClasses.Copyra_Views_HistoryPage_HistoryPage_obj1_BindingsWinRTTypeDetails))]
        private class SnippetPage_obj1_Bindings : global::Microsoft.UI.Xaml.Markup.IComponentConnector, ISnippetPage_Bindings
        {
            private global::Copyra.Views.SnippetPage dataRoot;
            private bool initialized = false;
            private const int NOT_PHASED = (1 << 31);
            private const int DATA_CHANGED = (1 << 30);

            private global::Microsoft.UI.Xaml.ResourceDictionary localResources;
            private global::System.WeakReference<global::Microsoft.UI.Xaml.FrameworkElement> converterLookupRoot;


            // Fields for each control that has bindings.
            private global::Microsoft.UI.Xaml.Controls.Border obj7; 
            private global::Microsoft.UI.Xaml.Controls.ListView obj8; 
            private global::Microsoft.UI.Xaml.Controls.StackPanel obj9; 
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj25; 
            private global::Microsoft.UI.Xaml.Controls.ListView obj31; 
            private global::Microsoft.UI.Xaml.Controls.StackPanel obj32; 

            private SnippetPage_obj1_BindingsTracking bindingsTracking;
            
            public SnippetPage_obj1_Bindings()
            {
                this.bindingsTracking = new SnippetPage_obj1_BindingsTracking(this);
            }

            public void Connect(int connectionId, global::System.Object target)
            {
                switch(connectionId)
                {
                    case 7:
                        this.obj7 = (global::Microsoft.UI.Xaml.Controls.Border)target;
                        break;
                    case 8:
                        this.obj8 = (global::Microsoft.UI.Xaml.Controls.ListView)target;
                        this.bindingsTracking.RegisterTwoWayListener_8(obj8);
                        break;
                    case 9:
                        this.obj9 = (global::Microsoft.UI.Xaml.Controls.StackPanel)target;
                        break;
                    case 25:
                        this.obj25 = (global::Microsoft.UI.Xaml.Controls.TextBlock)target;
                        break;
                    case 31:
                        this.obj31 = (global::Microsoft.UI.Xaml.Controls.ListView)target;
                        this.bindingsTracking.RegisterTwoWayListener_31(obj31);
                        break;
                    case 32:
                        this.obj32 = (global::Microsoft.UI.Xaml.Controls.StackPanel)target;
                        break;
                    default:
                        break;
                }
            }
            
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, global::System.Object target)
            {
                global::Microsoft.UI.Xaml.Markup.IComponentConnector returnValue = null;
                return returnValue;
            }

            /// <summary>
            /// Initialize will update all of the bindings that are setup as
            /// Binding.OneTime or Binding.OneWay. OneTime bindings will only
            /// be updated when Initialize is called. OneWay bindings will
            /// be updated when Initialize and Update are called.
            /// </summary>
            public void Initialize()
            {
                if (!initialized)
                {
                    Update();
                }
            }
            
            /// <summary>
            /// Update will update any bindings that were set as OneWay. Typically this is called from another 
            /// function in your code. 
            /// </summary>
            public void Update()
            {
                this.Update_(this.dataRoot, NOT_PHASED);
                initialized = true;
            }

            public void StopTracking()
            {
                this.bindingsTracking.ReleaseAllListeners();
                initialized = false;
            }

            public void DisconnectUnloadedObject(int connectionId)
            {
                throw new global::System.ArgumentException("No unloadable elements to disconnect.");
            }

            public bool SetDataRoot(global::System.Object newDataRoot)
            {
                this.bindingsTracking.ReleaseAllListeners();
                if (newDataRoot != null)
                {
                    this.dataRoot = (global::Copyra.Views.SnippetPage)newDataRoot;
                    return true;
                }
                return false;
            }
            public void Activated(object obj, global::Microsoft.UI.Xaml.WindowActivatedEventArgs data)
            {
                Initialize();
            }
            public void Loading(global::Microsoft.UI.Xaml.FrameworkElement src, object data)
            {
                Initialize();
            }
            public void SetConverterLookupRoot(global::Microsoft.UI.Xaml.FrameworkElement rootElement)
            {
                this.converterLookupRoot = new global::System.WeakReference<global::Microsoft.UI.Xaml.FrameworkElement>(rootElement);
            }
            public global::Microsoft.UI.Xaml.Data.IValueConverter LookupConverter(string key)
            {
                if (this.localResources == null)
                {
                    global::Microsoft.UI.Xaml.FrameworkElement root;
                    this.converterLookupRoot.TryGetTarget(out root);
                    this.localResources = root.Resources;
                    this.converterLookupRoot = null;
                }
                return (global::Microsoft.UI.Xaml.Data.IValueConverter)(this.localResources.ContainsKey(key) ? this.localResources[key] : global::Microsoft.UI.Xaml.Application.Current.Resources[key]);
            }

            /// <summary>
            /// Update_ (called from Update)
            /// This code will update non-primitive properties. 
            /// </summary>
            // Update_(global::Copyra.Views.SnippetPage obj, int phase)
            private void Update_(global::Copyra.Views.SnippetPage obj, int phase)
            {

                if (obj != null)
                {
                    if ((phase & (DATA_CHANGED | (NOT_PHASED) | (1 << 0))) != 0)
                    {

                        this.Update_ViewModel(obj.ViewModel, phase);

                    }
                }
            }
            // Update_ViewModel(global::Copyra.ViewModels.SnippetViewModel obj, int phase)
            private void Update_ViewModel(global::Copyra.ViewModels.SnippetViewModel obj, int phase)
            {

                this.bindingsTracking.UpdateChildListeners_ViewModel(obj);
                if (obj != null)
                {

                    if ((phase & (DATA_CHANGED | (NOT_PHASED) | (1 << 0))) != 0)
                    {
                        this.Update_ViewModel_IsTargetTextOnly((bool) obj.IsTargetTextOnly, phase);

                        this.Update_ViewModel_Snippets((global::System.Collections.ObjectModel.ObservableCollection<global::Copyra.Models.SnippetItem>) obj.Snippets, phase);

                        this.Update_ViewModel_SelectedSnippet((global::Copyra.Models.SnippetItem) obj.SelectedSnippet, phase);

                        this.Update_ViewModel_IsSnippetsEmpty((bool) obj.IsSnippetsEmpty, phase);

                        this.Update_ViewModel_SelectedFolder((global::Copyra.Models.SnippetFolder) obj.SelectedFolder, phase);

                        this.Update_ViewModel_Folders((global::System.Collections.ObjectModel.ObservableCollection<global::Copyra.Models.SnippetFolder>) obj.Folders, phase);

                        this.Update_ViewModel_IsFoldersEmpty((bool) obj.IsFoldersEmpty, phase);
                    }
                }
            }
            // Update_ViewModel_IsTargetTextOnly(bool obj, int phase)
            private void Update_ViewModel_IsTargetTextOnly(bool obj, int phase)
            {
                if ((phase & (DATA_CHANGED | (NOT_PHASED) | (1 << 0))) != 0)
                {
                    SnippetPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj7, (global::Microsoft.UI.Xaml.Visibility)this.LookupConverter("BoolToVisibilityConverter").Convert(obj, typeof(global::Microsoft.UI.Xaml.Visibility), null, null));
                }
            }
            // Update_ViewModel_Snippets(global::System.Collections.ObjectModel.ObservableCollection<global::Copyra.Models.SnippetItem> obj, int phase)
            private void Update_ViewModel_Snippets(global::System.Collections.ObjectModel.ObservableCollection<global::Copyra.Models.SnippetItem> obj, int phase)
            {
                this.bindingsTracking.UpdateChildListeners_ViewModel_Snippets(obj);
                if ((phase & (DATA_CHANGED | (NOT_PHASED) | (1 << 0))) != 0)
                {
                    SnippetPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(obj8, obj, null);
                }
            }
            // Update_ViewModel_SelectedSnippet(global::Copyra.Models.SnippetItem obj, int phase)
            private void Update_ViewModel_SelectedSnippet(global::Copyra.Models.SnippetItem obj, int phase)
            {
                if ((phase & (DATA_CHANGED | (NOT_PHASED) | (1 << 0))) != 0)
                {
                    SnippetPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_Selector_SelectedItem(obj8, obj, null);
                }
            }
            // Update_ViewModel_IsSnippetsEmpty(bool obj, int phase)
            private void Update_ViewModel_IsSnippetsEmpty(bool obj, int phase)
            {
                if ((phase & (DATA_CHANGED | (NOT_PHASED) | (1 << 0))) != 0)
                {
                    SnippetPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj9, (global::Microsoft.UI.Xaml.Visibility)this.LookupConverter("BoolToVisibilityConverter").Convert(obj, typeof(global::Microsoft.UI.Xaml.Visibility), null, null));
                }
            }
            // Update_ViewModel_SelectedFolder(global::Copyra.Models.SnippetFolder obj, int phase)
            private void Update_ViewModel_SelectedFolder(global::Copyra.Models.SnippetFolder obj, int phase)
            {
                this.bindingsTracking.UpdateChildListeners_ViewModel_SelectedFolder(obj);
                if (obj != null)
                {
                    if ((phase & (DATA_CHANGED | (NOT_PHASED) | (1 << 0))) != 0)
                    {
                        this.Update_ViewModel_SelectedFolder_Title((string) obj.Title, phase);
                    }
                }
                if ((phase & (DATA_CHANGED | (NOT_PHASED) | (1 << 0))) != 0)
                {
                    SnippetPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_Selector_SelectedItem(obj31, obj, null);
                }
            }
            // Update_ViewModel_SelectedFolder_Title(string obj, int phase)
            private void Update_ViewModel_SelectedFolder_Title(string obj, int phase)
            {
                if ((phase & (DATA_CHANGED | (NOT_PHASED) | (1 << 0))) != 0)
                {
                    SnippetPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj25, obj, null);
                }
            }
            // Update_ViewModel_Folders(global::System.Collections.ObjectModel.ObservableCollection<global::Copyra.Models.SnippetFolder> obj, int phase)
            private void Update_ViewModel_Folders(global::System.Collections.ObjectModel.ObservableCollection<global::Copyra.Models.SnippetFolder> obj, int phase)
            {
                this.bindingsTracking.UpdateChildListeners_ViewModel_Folders(obj);
                if ((phase & (DATA_CHANGED | (NOT_PHASED) | (1 << 0))) != 0)
                {
                    SnippetPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(obj31, obj, null);
                }
            }
            // Update_ViewModel_IsFoldersEmpty(bool obj, int phase)
            private void Update_ViewModel_IsFoldersEmpty(bool obj, int phase)
            {
                if ((phase & (DATA_CHANGED | (NOT_PHASED) | (1 << 0))) != 0)
                {
                    SnippetPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj32, (global::Microsoft.UI.Xaml.Visibility)this.LookupConverter("BoolToVisibilityConverter").Convert(obj, typeof(global::Microsoft.UI.Xaml.Visibility), null, null));
                }
            }
            private void UpdateTwoWay_8_SelectedItem()
            {
                if(this.initialized)
                {
                    if (this.dataRoot != null)
                    {
                        if (this.dataRoot.ViewModel != null)
                        {
                            this.dataRoot.ViewModel.SelectedSnippet = (global::Copyra.Models.SnippetItem) ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector) obj8).SelectedItem;
                        }
                    }
                }
            }
            private void UpdateTwoWay_31_SelectedItem()
            {
                if(this.initialized)
                {
                    if (this.dataRoot != null)
                    {
                        if (this.dataRoot.ViewModel != null)
                        {
                            this.dataRoot.ViewModel.SelectedFolder = (global::Copyra.Models.SnippetFolder) ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector) obj31).SelectedItem;
                        }
                    }
                }
            }
            /// <summary>
            /// Keeps track of the bindings that have event handlers, so they can be refreshed on demand.
            /// </summary>
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            private class SnippetPage_obj1_BindingsTracking
            {
                global::System.WeakReference<SnippetPage_obj1_Bindings> weakRefToBindingObj; 
                global::Copyra.ViewModels.SnippetViewModel cache_ViewModel = null;
                global::System.Collections.ObjectModel.ObservableCollection<global::Copyra.Models.SnippetItem> cache_ViewModel_Snippets = null;
                global::Copyra.Models.SnippetFolder cache_ViewModel_SelectedFolder = null;
                global::System.Collections.ObjectModel.ObservableCollection<global::Copyra.Models.SnippetFolder> cache_ViewModel_Folders = null;
                
                public SnippetPage_obj1_BindingsTracking(SnippetPage_obj1_Bindings obj)
                {
                    weakRefToBindingObj = new global::System.WeakReference<SnippetPage_obj1_Bindings>(obj);
                }

                public SnippetPage_obj1_Bindings TryGetBindingObject()
                {
                    SnippetPage_obj1_Bindings bindingObject = null;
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
                       UpdateChildListeners_ViewModel(null);
                       UpdateChildListeners_ViewModel_Snippets(null);
                       UpdateChildListeners_ViewModel_SelectedFolder(null);
                       UpdateChildListeners_ViewModel_Folders(null);
                }

                public void PropertyChanged_ViewModel(global::System.Object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    if (TryGetBindingObject() is { } bindingObject)
                    {
                        string propName = e.PropertyName;
                        global::Copyra.ViewModels.SnippetViewModel data = sender as global::Copyra.ViewModels.SnippetViewModel;
                        if (global::System.String.IsNullOrEmpty(propName))
                        {
                            // An empty name is used to indicate that all non-primitive properties should be refreshed.
                            if (data != null)
                            {
                                bindingObject.Update_ViewModel_IsTargetTextOnly((bool) data.IsTargetTextOnly, DATA_CHANGED);
                                bindingObject.Update_ViewModel_Snippets((global::System.Collections.ObjectModel.ObservableCollection<global::Copyra.Models.SnippetItem>) data.Snippets, DATA_CHANGED);
                                bindingObject.Update_ViewModel_SelectedSnippet((global::Copyra.Models.SnippetItem) data.SelectedSnippet, DATA_CHANGED);
                                bindingObject.Update_ViewModel_IsSnippetsEmpty((bool) data.IsSnippetsEmpty, DATA_CHANGED);
                                bindingObject.Update_ViewModel_SelectedFolder((global::Copyra.Models.SnippetFolder) data.SelectedFolder, DATA_CHANGED);
                                bindingObject.Update_ViewModel_Folders((global::System.Collections.ObjectModel.ObservableCollection<global::Copyra.Models.SnippetFolder>) data.Folders, DATA_CHANGED);
                                bindingObject.Update_ViewModel_IsFoldersEmpty((bool) data.IsFoldersEmpty, DATA_CHANGED);
                            }
                        }
                        else
                        {
                            switch (propName)
                            {
                                case "IsTargetTextOnly":
                                    if (data != null)
                                    {
                                        bindingObject.Update_ViewModel_IsTargetTextOnly((bool) data.IsTargetTextOnly, DATA_CHANGED);
                                        break;
                                    }
                                    break;
                                case "Snippets":
                                    if (data != null)
                                    {
                                        bindingObject.Update_ViewModel_Snippets((global::System.Collections.ObjectModel.ObservableCollection<global::Copyra.Models.SnippetItem>) data.Snippets, DATA_CHANGED);
                                        break;
                                    }
                                    break;
                                case "SelectedSnippet":
                                    if (data != null)
                                    {
                                        bindingObject.Update_ViewModel_SelectedSnippet((global::Copyra.Models.SnippetItem) data.SelectedSnippet, DATA_CHANGED);
                                        break;
                                    }
                                    break;
                                case "IsSnippetsEmpty":
                                    if (data != null)
                                    {
                                        bindingObject.Update_ViewModel_IsSnippetsEmpty((bool) data.IsSnippetsEmpty, DATA_CHANGED);
                                        break;
                                    }
                                    break;
                                case "SelectedFolder":
                                    if (data != null)
                                    {
                                        bindingObject.Update_ViewModel_SelectedFolder((global::Copyra.Models.SnippetFolder) data.SelectedFolder, DATA_CHANGED);
                                        break;
                                    }
                                    break;
                                case "Folders":
                                    if (data != null)
                                    {
                                        bindingObject.Update_ViewModel_Folders((global::System.Collections.ObjectModel.ObservableCollection<global::Copyra.Models.SnippetFolder>) data.Folders, DATA_CHANGED);
                                        break;
                                    }
                                    break;
                                case "IsFoldersEmpty":
                                    if (data != null)
                                    {
                                        bindingObject.Update_ViewModel_IsFoldersEmpty((bool) data.IsFoldersEmpty, DATA_CHANGED);
                                    }
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                }

                /// <summary>
                /// Update child event listeners.
                /// </summary>
                public void UpdateChildListeners_ViewModel(global::Copyra.ViewModels.SnippetViewModel obj)
                {
                    if (obj != this.cache_ViewModel)
                    {
                        if (this.cache_ViewModel != null)
                        {
                            ((global::System.ComponentModel.INotifyPropertyChanged)this.cache_ViewModel).PropertyChanged -= PropertyChanged_ViewModel;
                            this.cache_ViewModel = null;
                        }
                        if (obj != null)
                        {
                            this.cache_ViewModel = obj;
                            ((global::System.ComponentModel.INotifyPropertyChanged)obj).PropertyChanged += PropertyChanged_ViewModel;
                        }
                    }
                }
                public void PropertyChanged_ViewModel_Snippets(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    if (TryGetBindingObject() is { } bindingObject)
                    {
                        string propName = e.PropertyName;
                        switch (propName)
                        {
                            default:
                                break;
                        }
                    }
                }

                public void CollectionChanged_ViewModel_Snippets(object sender, global::System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
                {
                    if (TryGetBindingObject() is { } bindingObject)
                    {
                        // No-op
                    }
                }
                public void UpdateChildListeners_ViewModel_Snippets(global::System.Collections.ObjectModel.ObservableCollection<global::Copyra.Models.SnippetItem> obj)
                {
                    if (obj != this.cache_ViewModel_Snippets)
                    {
                        if (this.cache_ViewModel_Snippets != null)
                        {
                            ((global::System.ComponentModel.INotifyPropertyChanged)this.cache_ViewModel_Snippets).PropertyChanged -= PropertyChanged_ViewModel_Snippets;
                            ((global::System.Collections.Specialized.INotifyCollectionChanged)this.cache_ViewModel_Snippets).CollectionChanged -= CollectionChanged_ViewModel_Snippets;
                            this.cache_ViewModel_Snippets = null;
                        }
                        if (obj != null)
                        {
                            this.cache_ViewModel_Snippets = obj;
                            ((global::System.ComponentModel.INotifyPropertyChanged)obj).PropertyChanged += PropertyChanged_ViewModel_Snippets;
                            ((global::System.Collections.Specialized.INotifyCollectionChanged)obj).CollectionChanged += CollectionChanged_ViewModel_Snippets;
                        }
                    }
                }
                public void PropertyChanged_ViewModel_SelectedFolder(global::System.Object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    if (TryGetBindingObject() is { } bindingObject)
                    {
                        string propName = e.PropertyName;
                        global::Copyra.Models.SnippetFolder data = sender as global::Copyra.Models.SnippetFolder;
                        if (global::System.String.IsNullOrEmpty(propName))
                        {
                            // An empty name is used to indicate that all non-primitive properties should be refreshed.
                            if (data != null)
                            {
                                bindingObject.Update_ViewModel_SelectedFolder_Title((string) data.Title, DATA_CHANGED);
                            }
                        }
                        else
                        {
                            switch (propName)
                            {
                                case "Title":
                                    if (data != null)
                                    {
                                        bindingObject.Update_ViewModel_SelectedFolder_Title((string) data.Title, DATA_CHANGED);
                                    }
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                }

                /// <summary>
                /// Update child event listeners.
                /// </summary>
                public void UpdateChildListeners_ViewModel_SelectedFolder(global::Copyra.Models.SnippetFolder obj)
                {
                    if (obj != this.cache_ViewModel_SelectedFolder)
                    {
                        if (this.cache_ViewModel_SelectedFolder != null)
                        {
                            ((global::System.ComponentModel.INotifyPropertyChanged)this.cache_ViewModel_SelectedFolder).PropertyChanged -= PropertyChanged_ViewModel_SelectedFolder;
                            this.cache_ViewModel_SelectedFolder = null;
                        }
                        if (obj != null)
                        {
                            this.cache_ViewModel_SelectedFolder = obj;
                            ((global::System.ComponentModel.INotifyPropertyChanged)obj).PropertyChanged += PropertyChanged_ViewModel_SelectedFolder;
                        }
                    }
                }
                public void PropertyChanged_ViewModel_Folders(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    if (TryGetBindingObject() is { } bindingObject)
                    {
                        string propName = e.PropertyName;
                        switch (propName)
                        {
                            default:
                                break;
                        }
                    }
                }

                public void CollectionChanged_ViewModel_Folders(object sender, global::System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
                {
                    if (TryGetBindingObject() is { } bindingObject)
                    {
                        // No-op
                    }
                }
                public void UpdateChildListeners_ViewModel_Folders(global::System.Collections.ObjectModel.ObservableCollection<global::Copyra.Models.SnippetFolder> obj)
                {
                    if (obj != this.cache_ViewModel_Folders)
                    {
                        if (this.cache_ViewModel_Folders != null)
                        {
                            ((global::System.ComponentModel.INotifyPropertyChanged)this.cache_ViewModel_Folders).PropertyChanged -= PropertyChanged_ViewModel_Folders;
                            ((global::System.Collections.Specialized.INotifyCollectionChanged)this.cache_ViewModel_Folders).CollectionChanged -= CollectionChanged_ViewModel_Folders;
                            this.cache_ViewModel_Folders = null;
                        }
                        if (obj != null)
                        {
                            this.cache_ViewModel_Folders = obj;
                            ((global::System.ComponentModel.INotifyPropertyChanged)obj).PropertyChanged += PropertyChanged_ViewModel_Folders;
                            ((global::System.Collections.Specialized.INotifyCollectionChanged)obj).CollectionChanged += CollectionChanged_ViewModel_Folders;
                        }
                    }
                }
                public void RegisterTwoWayListener_8(global::Microsoft.UI.Xaml.Controls.ListView sourceObject)
                {
                    ((global::Microsoft.UI.Xaml.DependencyObject)sourceObject).RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.Primitives.Selector.SelectedItemProperty, (sender, prop) =>
                    {
                        if (this.TryGetBindingObject() is { } bindingObject)
                        {
                            bindingObject.UpdateTwoWay_8_SelectedItem();
                        }
                    });
                }
                public void RegisterTwoWayListener_31(global::Microsoft.UI.Xaml.Controls.ListView sourceObject)
                {
                    ((global::Microsoft.UI.Xaml.DependencyObject)sourceObject).RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.Primitives.Selector.SelectedItemProperty, (sender, prop) =>
                    {
                        if (this.TryGetBindingObject() is { } bindingObject)
                        {
                            bindingObject.UpdateTwoWay_31_SelectedItem();
                        }
                    });
                }
            }
        }
    }
}

#pragma warning restore 108
#pragma warning restore 114
#pragma warning restore 169
#pragma warning restore 414
#pragma warning restore 649
