/*
 * Builds the snippet page's visual tree in code: a title row above a two-column grid, with a
 * folder list on the left and a snippet list on the right, each with an empty-state panel and an
 * add button. Both lists share a bare XAML item template. Their ContainerContentChanging handlers
 * fill each container's Grid with a row view built once, then refresh it from the item each time
 * the container is reused. Selection flows from the lists to the view model through
 * SelectionChanged while the page is loaded, and back through the view model's PropertyChanged.
 * Visibility, brushes and images come from the app's value converters, called directly instead of
 * through bindings.
 */
using System.ComponentModel;
using Copyra.Models;
using Copyra.ViewModels;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;

namespace Copyra.Views;

/// <summary>
/// Displays and manages snippets
/// </summary>
public sealed partial class SnippetPage : Page
{
    /// <summary>
    /// Holds the two bordered panels side by side, one per column, under the title row that
    /// InitializeComponent adds.
    /// </summary>
    private readonly Grid MainContentGrid = new();
    private readonly ColumnDefinition FolderListColumn = new();
    private readonly ColumnDefinition RightPanelColumn = new();
    private readonly Border FolderListBorder = new();
    private readonly Border RightPanelBorder = new();
    private readonly ListView SnippetListView = new();
    private readonly TextBlock EmptySnippetFolderText = new();
    private readonly TextBlock EmptySnippetFolderHintText = new();
    /// <summary>
    /// Its visibility follows the view model's IsTargetTextOnly: it is set when the panel is built
    /// and again on each change of that property.
    /// </summary>
    private readonly TextBlock SnippetTextOnlyWarningText = new();
    private readonly Button AddSnippetButton = new();
    private readonly MenuFlyoutItem AddTextSnippetMenuItem = new();
    private readonly MenuFlyoutItem AddImageSnippetMenuItem = new();
    private readonly MenuFlyoutItem AddFileSnippetMenuItem = new();
    private readonly MenuFlyoutItem AddFolderSnippetMenuItem = new();
    private readonly ListView FolderListView = new();
    private readonly TextBlock NoFoldersText = new();
    private readonly TextBlock NoFoldersHintText = new();
    private readonly Button NewFolderButton = new();
    /// <summary>
    /// The button's content is this separate TextBlock, so its text can be set without replacing
    /// the content.
    /// </summary>
    private readonly TextBlock NewFolderButtonText = new();
    private readonly TextBlock SnippetTitleText = new();

    /// <summary>
    /// The panels are built first because building them attaches the lists to the view model's
    /// collections and sets the initial empty-state visibility. The PropertyChanged subscription
    /// comes last and keeps those values current from then on.
    /// </summary>
    private void InitializeComponent()
    {
        FolderListBorder.Child = CreateFolderPanel();
        RightPanelBorder.Child = CreateSnippetPanel();

        MainContentGrid.ColumnDefinitions.Add(FolderListColumn);
        MainContentGrid.ColumnDefinitions.Add(RightPanelColumn);
        Grid.SetColumn(FolderListBorder, 0);
        Grid.SetColumn(RightPanelBorder, 1);
        MainContentGrid.Children.Add(FolderListBorder);
        MainContentGrid.Children.Add(RightPanelBorder);

        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(SnippetTitleText, 0);
        Grid.SetRow(MainContentGrid, 1);
        root.Children.Add(SnippetTitleText);
        root.Children.Add(MainContentGrid);

        Content = root;
        ViewModel.PropertyChanged += SyncTreeFromViewModel;
    }

    /// <summary>
    /// The tree has no bindings, so the view model's selections and text-only flag are carried to
    /// it here; the lists' SelectionChanged handlers carry the selections back.
    /// </summary>
    private void SyncTreeFromViewModel(object? sender, PropertyChangedEventArgs e)
    {
        // Any other property name is ignored. Setting a list's SelectedItem raises its
        // SelectionChanged, which writes the same object back to the view model while the page is
        // loaded.
        if (e.PropertyName == nameof(SnippetViewModel.SelectedFolder))
            FolderListView.SelectedItem = ViewModel.SelectedFolder;
        else if (e.PropertyName == nameof(SnippetViewModel.SelectedSnippet))
            SnippetListView.SelectedItem = ViewModel.SelectedSnippet;
        else if (e.PropertyName == nameof(SnippetViewModel.IsTargetTextOnly))
            SnippetTextOnlyWarningText.Visibility = ToVisibility(ViewModel.IsTargetTextOnly);
    }

    /// <summary>
    /// The flags become visibility through the app's converter, called directly as for the rows.
    /// </summary>
    private Visibility ToVisibility(bool value) =>
        (Visibility)LookupConverter("BoolToVisibilityConverter").Convert(value, typeof(Visibility), null, null);

    private Grid CreateSnippetPanel()
    {
        // The name passed here becomes the x:Name of the number label inside every container of
        // this list.
        SnippetListView.ItemTemplate = CreateItemTemplate("SnippetNumberText");
        SnippetListView.IsItemClickEnabled = true;
        SnippetListView.CanDragItems = true;
        SnippetListView.CanReorderItems = true;
        SnippetListView.AllowDrop = true;
        SnippetListView.DragItemsStarting += SnippetListView_DragItemsStarting;
        SnippetListView.DragItemsCompleted += SnippetListView_DragItemsCompleted;
        SnippetListView.ItemClick += SnippetListView_ItemClick;
        SnippetListView.ContainerContentChanging += SnippetListView_ContainerContentChanging;
        // Two handlers run for each container change, in the order they were added; this one
        // builds and fills the row's view.
        SnippetListView.ContainerContentChanging += OnSnippetItemContainerContentChanging;

        var emptyPanel = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The panel has no row set, so it shares row 0 with the list and covers it when shown.
        emptyPanel.Children.Add(EmptySnippetFolderText);
        emptyPanel.Children.Add(EmptySnippetFolderHintText);

        // Selection is carried back only while the page is loaded: the view model outlives the page.
        SnippetListView.ItemsSource = ViewModel.Snippets;
        SnippetListView.SelectionChanged += (_, _) =>
        {
            // The cast yields null when nothing is selected or the item is not a SnippetItem,
            // which clears the view model's selection.
            if (IsLoaded) ViewModel.SelectedSnippet = SnippetListView.SelectedItem as SnippetItem;
        };
        // Both lambdas run on every collection change, so the empty panel and the number labels
        // follow the collection.
        ViewModel.Snippets.CollectionChanged += (_, _) => emptyPanel.Visibility = ToVisibility(ViewModel.IsSnippetsEmpty);
        ViewModel.Snippets.CollectionChanged += (_, _) => RefreshSnippetNumberLabels();
        // This is set once here because the collection may already hold items before any change
        // event fires.
        emptyPanel.Visibility = ToVisibility(ViewModel.IsSnippetsEmpty);
        SnippetTextOnlyWarningText.Visibility = ToVisibility(ViewModel.IsTargetTextOnly);

        AddTextSnippetMenuItem.Click += AddTextSnippet_Click;
        AddImageSnippetMenuItem.Click += AddImageSnippet_Click;
        AddFileSnippetMenuItem.Click += AddFileSnippet_Click;
        AddFolderSnippetMenuItem.Click += AddFolderSnippet_Click;

        var addSnippetMenu = new MenuFlyout();
        addSnippetMenu.Items.Add(AddTextSnippetMenuItem);
        addSnippetMenu.Items.Add(AddImageSnippetMenuItem);
        addSnippetMenu.Items.Add(AddFileSnippetMenuItem);
        addSnippetMenu.Items.Add(AddFolderSnippetMenuItem);
        // The button opens this flyout rather than acting on its own click. The four items are
        // page fields, so their text can be set outside this method.
        AddSnippetButton.Flyout = addSnippetMenu;
        AddSnippetButton.Content = new SymbolIcon(Symbol.Add);

        var panel = new Grid();
        // Row 0 takes all the height left over after the warning row and the button row, which
        // both size to their content.
        panel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(SnippetTextOnlyWarningText, 1);
        Grid.SetRow(AddSnippetButton, 2);
        panel.Children.Add(SnippetListView);
        panel.Children.Add(emptyPanel);
        panel.Children.Add(SnippetTextOnlyWarningText);
        panel.Children.Add(AddSnippetButton);
        return panel;
    }

    private Grid CreateFolderPanel()
    {
        // This is the same bare template as the snippet list, but its number label is named for
        // folders.
        FolderListView.ItemTemplate = CreateItemTemplate("FolderNumberText");
        FolderListView.IsItemClickEnabled = true;
        FolderListView.CanDragItems = true;
        FolderListView.CanReorderItems = true;
        FolderListView.AllowDrop = true;
        FolderListView.DragItemsCompleted += FolderListView_DragItemsCompleted;
        FolderListView.ItemClick += FolderListView_ItemClick;
        FolderListView.ContainerContentChanging += FolderListView_ContainerContentChanging;
        // As with snippets, both handlers run in the order they were added; this one builds and
        // refreshes the folder row.
        FolderListView.ContainerContentChanging += OnFolderItemContainerContentChanging;

        NewFolderButton.Content = NewFolderButtonText;
        NewFolderButton.Click += CreateFolder_Click;

        var noFoldersPanel = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        noFoldersPanel.Children.Add(NoFoldersText);
        noFoldersPanel.Children.Add(NoFoldersHintText);

        // This follows the same order as the snippet panel: the source first, then the selection
        // write-back, guarded by IsLoaded.
        FolderListView.ItemsSource = ViewModel.Folders;
        FolderListView.SelectionChanged += (_, _) =>
        {
            // A null selection, or an item that is not a SnippetFolder, clears the view model's
            // folder.
            if (IsLoaded) ViewModel.SelectedFolder = FolderListView.SelectedItem as SnippetFolder;
        };
        ViewModel.Folders.CollectionChanged += (_, _) => noFoldersPanel.Visibility = ToVisibility(ViewModel.IsFoldersEmpty);
        ViewModel.Folders.CollectionChanged += (_, _) => RefreshFolderNumberLabels();
        // This is set once here because the folders may already exist before any change event
        // fires.
        noFoldersPanel.Visibility = ToVisibility(ViewModel.IsFoldersEmpty);

        // The list and the no-folders panel are overlaid in the same cell; the New-folder button
        // sits below them, so it stays reachable once folders exist.
        var panel = new Grid();
        panel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(NewFolderButton, 1);
        panel.Children.Add(FolderListView);
        panel.Children.Add(noFoldersPanel);
        panel.Children.Add(NewFolderButton);
        return panel;
    }

    /// <summary>
    /// Both lists use this bare template, and each container gets its own Grid that the
    /// ContainerContentChanging handlers fill in code. WinUI has no code-only DataTemplate builder,
    /// so it is parsed from XAML. The Grid holds only the row number label, in column 2, declared
    /// here so that FindName finds it by its name in the template's namescope.
    /// </summary>
    private static DataTemplate CreateItemTemplate(string numberTextName) =>
        (DataTemplate)XamlReader.Load(
            "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\"><Grid>"
                + "<TextBlock x:Name=\"" + numberTextName + "\" Grid.Column=\"2\" VerticalAlignment=\"Center\" Margin=\"8,0,0,0\" />"
                + "</Grid></DataTemplate>"
        );

    /// <summary>
    /// The item gets only its text and its click handler here.
    /// </summary>
    private static MenuFlyoutItem CreateMenuItem(string textKey, RoutedEventHandler click)
    {
        // Lang.Get is called once, when the item is created.
        var item = new MenuFlyoutItem { Text = Copyra.Services.Lang.Get(textKey) };
        item.Click += click;
        return item;
    }

    /// <summary>
    /// The page's own resources are checked first, so a page entry with the same key wins over the
    /// application's.
    /// </summary>
    private IValueConverter LookupConverter(string key) =>
        (IValueConverter)(
            Resources.ContainsKey(key) ? Resources[key] : Application.Current.Resources[key]
        );

    private void OnSnippetItemContainerContentChanging(
        ListViewBase sender,
        ContainerContentChangingEventArgs args
    )
    {
        // Containers in the recycle queue are skipped, and so are roots or items of any other
        // type; nothing is built for them.
        if (
            args.InRecycleQueue
            || args.ItemContainer.ContentTemplateRoot is not Grid root
            || args.Item is not SnippetItem item
        )
            return;

        // The view is cached in the Grid's Tag, so its controls and context menu are created once
        // per container. For example, if ten containers are realized while a long list scrolls,
        // only ten views are built and each one only gets new values.
        if (root.Tag is not SnippetItemView view)
        {
            view = CreateSnippetItemView(root);
            root.Tag = view;
        }

        UpdateSnippetItemView(view, item);
    }

    private SnippetItemView CreateSnippetItemView(Grid root)
    {
        var contextMenu = new MenuFlyout();
        // Each container gets its own menu, but the same handler delegates are attached to every
        // row's items.
        contextMenu.Items.Add(CreateMenuItem("Snippet_CopyAndPaste", UseSnippet_Click));
        contextMenu.Items.Add(CreateMenuItem("Snippet_CopyOnly", CopySnippet_Click));
        contextMenu.Items.Add(CreateMenuItem("Snippet_Edit", EditSnippet_Click));
        contextMenu.Items.Add(CreateMenuItem("Snippet_Delete", SnippetDeleteSnippet_Click));
        root.ContextFlyout = contextMenu;

        var view = new SnippetItemView();

        // Column 0 is sized to its content and holds the swatch, thumbnail and icon in the same
        // cell. Column 1 takes the remaining width for the texts. Column 2 holds the template's
        // row number.
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // The swatch, thumbnail and icon get no column, so all three overlap in column 0 and their
        // visibilities decide which ones show.
        var texts = new StackPanel();
        Grid.SetColumn(texts, 1);
        texts.Children.Add(view.TitleText);
        texts.Children.Add(view.PreviewText);

        root.Children.Add(texts);
        root.Children.Add(view.ColorSwatch);
        root.Children.Add(view.Thumbnail);
        root.Children.Add(view.TypeIcon);
        return view;
    }

    private void UpdateSnippetItemView(SnippetItemView view, SnippetItem item)
    {
        // A null title or preview becomes an empty string, so a reused container never keeps the
        // previous item's text.
        view.TitleText.Text = item.Title ?? string.Empty;
        view.PreviewText.Text = item.Preview ?? string.Empty;
        view.ColorSwatch.Background = (Brush)LookupConverter("StringToColorBrushConverter")
            .Convert(item.ColorValue, typeof(Brush), null, null);
        // The swatch shows according to IsColorCode, and its brush comes from the converter
        // applied to ColorValue.
        view.ColorSwatch.Visibility = (Visibility)LookupConverter("BoolToVisibilityConverter")
            .Convert(item.IsColorCode, typeof(Visibility), null, null);
        view.Thumbnail.Source = (ImageSource)LookupConverter("FilePathToImageSourceConverter")
            .Convert(item.ThumbnailPath, typeof(ImageSource), null, null);
        view.Thumbnail.Visibility = (Visibility)LookupConverter("StringToVisibilityConverter")
            .Convert(item.ThumbnailPath, typeof(Visibility), null, null);
        // This uses the same converter and the same ThumbnailPath as the thumbnail's visibility;
        // "Inverse" as the parameter is the only difference.
        view.TypeIcon.Visibility = (Visibility)LookupConverter("StringToVisibilityConverter")
            .Convert(item.ThumbnailPath, typeof(Visibility), "Inverse", null);
        // A null result from the converter falls back to an empty glyph.
        view.TypeIcon.Glyph =
            (string)LookupConverter("SnippetTypeToIconConverter")
                .Convert(item.SnippetType, typeof(string), null, null) ?? string.Empty;
    }

    private void OnFolderItemContainerContentChanging(
        ListViewBase sender,
        ContainerContentChangingEventArgs args
    )
    {
        if (
            args.InRecycleQueue
            || args.ItemContainer.ContentTemplateRoot is not Grid root
            || args.Item is not SnippetFolder folder
        )
            return;

        // This uses the same Tag cache as the snippet rows, so each container builds its folder
        // view once.
        if (root.Tag is not FolderItemView view)
        {
            view = CreateFolderItemView(root);
            root.Tag = view;
        }

        // The row follows its folder, so a rename or a new snippet count shows at once.
        if (view.Folder != null) view.Folder.PropertyChanged -= view.ShowFolder;
        // Unsubscribing first means a reused container stops following the folder it showed
        // before. Only then does the view point at the new folder and subscribe to it.
        view.Folder = folder;
        folder.PropertyChanged += view.ShowFolder;
        // This is called directly once so the row shows current values without waiting for a
        // change. Null is passed as the event args, which ShowFolder does not read.
        view.ShowFolder(folder, null);
    }

    private FolderItemView CreateFolderItemView(Grid root)
    {
        // A transparent brush, unlike no brush, makes the whole row hit-testable, so pointer and
        // drag events fire over its empty areas as well.
        root.Background = new SolidColorBrush(Colors.Transparent);
        // Each row is a drop target of its own, with DragOver, DragLeave and Drop handlers
        // separate from the list's reordering.
        root.AllowDrop = true;
        root.PointerEntered += FolderListItem_PointerEntered;
        root.DragOver += FolderListItem_DragOver;
        root.DragLeave += FolderListItem_DragLeave;
        root.Drop += SnippetRow_Drop;

        var contextMenu = new MenuFlyout();
        contextMenu.Items.Add(CreateMenuItem("Snippet_Rename", RenameFolderMenuItem_Click));
        contextMenu.Items.Add(CreateMenuItem("Snippet_AddText", CtxAddTextSnippet_Click));
        contextMenu.Items.Add(CreateMenuItem("Snippet_AddImage", CtxAddImageSnippet_Click));
        contextMenu.Items.Add(CreateMenuItem("Snippet_AddFile", CtxAddFileSnippet_Click));
        contextMenu.Items.Add(CreateMenuItem("Snippet_AddFolder", CtxAddFolderSnippet_Click));
        contextMenu.Items.Add(CreateMenuItem("Snippet_DeleteFolder", SnippetDeleteFolder_Click));
        root.ContextFlyout = contextMenu;

        var view = new FolderItemView();

        // The title fills the remaining width and the count stays right-aligned at its natural
        // width, followed by the template's row number.
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(view.SnippetCountText, 1);
        root.Children.Add(view.TitleText);
        root.Children.Add(view.SnippetCountText);
        return view;
    }

    /// <summary>
    /// Holds the controls built once per snippet container; the instance lives in that container
    /// Grid's Tag.
    /// </summary>
    private sealed class SnippetItemView
    {
        public TextBlock TitleText { get; } = new();
        public TextBlock PreviewText { get; } = new();
        public Border ColorSwatch { get; } = new();
        public Image Thumbnail { get; } = new();
        public FontIcon TypeIcon { get; } = new();
    }

    /// <summary>
    /// Holds one folder row's two texts and the folder whose PropertyChanged the row currently
    /// follows.
    /// </summary>
    private sealed class FolderItemView
    {
        public TextBlock TitleText { get; } = new();
        public TextBlock SnippetCountText { get; } = new();
        public SnippetFolder? Folder { get; set; }

        /// <summary>
        /// Sender and args are ignored and both texts are reread from Folder, so a change to any
        /// folder property refreshes the whole row. With Folder null, both texts become empty.
        /// </summary>
        public void ShowFolder(object? sender, PropertyChangedEventArgs? e)
        {
            TitleText.Text = Folder?.Title ?? string.Empty;
            SnippetCountText.Text = Folder?.SnippetCount.ToString() ?? string.Empty;
        }
    }
}
