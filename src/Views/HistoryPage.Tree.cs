using System.ComponentModel;
using Copyra.Converters;
using Copyra.Models;
using Copyra.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;

namespace Copyra.Views;

/// <summary>
/// 剪贴板历史页面的界面树（在代码中构建）
/// </summary>
public sealed partial class HistoryPage : Page
{
    private readonly Border FolderListBorder = new();
    private readonly Border RightPanelBorder = new();
    private readonly ListView FolderListView = new();
    private readonly ListView ItemListView = new();
    private readonly TextBlock HistoryTitleText = new();
    private readonly Button RefreshButton = new();
    private readonly Button ClearAllButton = new();
    private readonly StackPanel EmptyFolderPanel = new();
    private readonly TextBlock EmptyFolderText = new();
    private readonly TextBlock EmptyFolderHintText = new();
    private readonly TextBlock TextOnlyWarningText = new();

    private static readonly ClipTypeToIconConverter TypeIconConverter = new();

    /// <summary>
    /// 左：标题栏 + 文件夹列表；右：当前文件夹的条目（展开时可见）
    /// </summary>
    private void InitializeComponent()
    {
        FolderListBorder.Width = App.MainWindow?.FolderListWidth ?? 280;
        FolderListBorder.Child = CreateFolderPanel();

        RightPanelBorder.Width = App.MainWindow?.RightPanelWidth ?? 450;
        RightPanelBorder.Padding = new Thickness(8, 0, 0, 0);
        RightPanelBorder.Visibility = Visibility.Collapsed;
        RightPanelBorder.Child = CreateItemPanel();

        var root = new Grid { Padding = new Thickness(16) };
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(RightPanelBorder, 1);
        root.Children.Add(FolderListBorder);
        root.Children.Add(RightPanelBorder);

        Content = root;
    }

    private Grid CreateFolderPanel()
    {
        HistoryTitleText.Style = Application.Current.Resources["SubtitleTextBlockStyle"] as Style;
        HistoryTitleText.VerticalAlignment = VerticalAlignment.Center;
        RefreshButton.Content = new FontIcon { Glyph = "\uE72C", FontSize = 14 };
        ClearAllButton.Content = new FontIcon { Glyph = "\uE74D", FontSize = 14 };

        var header = new Grid { ColumnSpacing = 4, Margin = new Thickness(0, 0, 0, 8) };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(RefreshButton, 1);
        Grid.SetColumn(ClearAllButton, 2);
        header.Children.Add(HistoryTitleText);
        header.Children.Add(RefreshButton);
        header.Children.Add(ClearAllButton);

        // Both lists use an empty Grid template; rows are filled in ContainerContentChanging.
        FolderListView.ItemTemplate = CreateItemTemplate();
        FolderListView.ItemContainerStyle = CreateStretchStyle();
        FolderListView.IsItemClickEnabled = true;
        FolderListView.ContainerContentChanging += OnFolderContainerContentChanging;

        var panel = new Grid();
        panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        panel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        // The header sits in the Auto row and the list takes the remaining height.
        Grid.SetRow(FolderListView, 1);
        panel.Children.Add(header);
        panel.Children.Add(FolderListView);
        return panel;
    }

    private Grid CreateItemPanel()
    {
        ItemListView.ItemTemplate = CreateItemTemplate();
        ItemListView.ItemContainerStyle = CreateStretchStyle();
        ItemListView.IsItemClickEnabled = true;
        ItemListView.ContainerContentChanging += OnItemContainerContentChanging;

        EmptyFolderPanel.HorizontalAlignment = HorizontalAlignment.Center;
        EmptyFolderPanel.VerticalAlignment = VerticalAlignment.Center;
        EmptyFolderPanel.Spacing = 8;
        EmptyFolderText.HorizontalAlignment = HorizontalAlignment.Center;
        EmptyFolderHintText.HorizontalAlignment = HorizontalAlignment.Center;
        EmptyFolderHintText.Opacity = 0.7;
        EmptyFolderPanel.Children.Add(EmptyFolderText);
        EmptyFolderPanel.Children.Add(EmptyFolderHintText);

        TextOnlyWarningText.TextWrapping = TextWrapping.Wrap;
        TextOnlyWarningText.Margin = new Thickness(0, 8, 0, 0);

        // 列表与空状态叠放在同一格
        var panel = new Grid();
        // The list fills the star row, and the text-only warning sits below it in the Auto row.
        panel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(TextOnlyWarningText, 1);
        panel.Children.Add(ItemListView);
        // The empty state is added after the list, so it draws on top of it in the same cell.
        panel.Children.Add(EmptyFolderPanel);
        panel.Children.Add(TextOnlyWarningText);
        return panel;
    }

    /// <summary>
    /// 空 Grid 模板，行内容由 ContainerContentChanging 在代码中填充
    /// </summary>
    private static DataTemplate CreateItemTemplate() =>
        (DataTemplate)XamlReader.Load(
            "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"><Grid /></DataTemplate>"
        );

    private static Style CreateStretchStyle()
    {
        // Stretching lets the row's star column take the full item width, which keeps counts and
        // previews right-aligned.
        var style = new Style(typeof(ListViewItem));
        style.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
        return style;
    }

    /// <summary>
    /// The key must name an IValueConverter in the application resources.
    /// </summary>
    private static IValueConverter LookupConverter(string key) =>
        (IValueConverter)Application.Current.Resources[key];

    private static MenuFlyoutItem CreateMenuItem(string textKey, RoutedEventHandler click)
    {
        var item = new MenuFlyoutItem { Text = Lang.Get(textKey) };
        item.Click += click;
        return item;
    }

    #region Folder rows

    private void OnFolderContainerContentChanging(ListViewBase sender, ContainerContentChangingEventArgs args)
    {
        // Recycled containers are skipped. The template root is always a Grid, from
        // CreateItemTemplate.
        if (args.InRecycleQueue
            || args.ItemContainer.ContentTemplateRoot is not Grid root
            || args.Item is not ClipFolder folder)
            return;

        // 每个容器只构建一次子元素，复用时仅重新绑定
        if (root.Tag is not FolderRowView view)
        {
            // The row view is kept in the Grid's Tag, so a reused container finds its existing
            // children.
            view = CreateFolderRowView(root);
            root.Tag = view;
        }

        // Unsubscribing from the previous folder keeps its changes from rewriting a row that now
        // shows another folder.
        if (view.Folder != folder)
        {
            if (view.Folder != null)
                view.Folder.PropertyChanged -= view.OnChanged;
            view.Folder = folder;
            folder.PropertyChanged += view.OnChanged;
        }
        // The row is refreshed on every bind, also when the folder is unchanged.
        UpdateFolderRow(view);
    }

    private FolderRowView CreateFolderRowView(Grid root)
    {
        var view = new FolderRowView();
        // The handler captures the view, not a folder, so it always updates whatever folder the
        // row currently shows.
        view.OnChanged = (_, _) => UpdateFolderRow(view);

        var menu = new MenuFlyout();
        // Menu actions read view.Folder at click time, so they act on the folder bound now, not
        // the one present when the menu was built.
        menu.Items.Add(CreateMenuItem("History_SetActiveFolder", (_, _) => ViewModel.SwitchActiveFolderCommand.Execute(view.Folder)));
        menu.Items.Add(CreateMenuItem("History_ClearFolder", (_, _) => ClearFolder(view.Folder)));
        root.ContextFlyout = menu;

        view.ActiveIcon.Glyph = "\uE73E";
        view.ActiveIcon.FontSize = 12;
        ToolTipService.SetToolTip(view.ActiveIcon, Lang.Get("History_ActiveFolderTooltip"));
        view.CountText.Opacity = 0.6;
        view.NameText.TextTrimming = TextTrimming.CharacterEllipsis;

        root.ColumnSpacing = 8;
        // The fixed 16-wide first column keeps names aligned whether or not the active icon is
        // visible.
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(view.NameText, 1);
        Grid.SetColumn(view.CountText, 2);
        root.Children.Add(view.ActiveIcon);
        root.Children.Add(view.NameText);
        root.Children.Add(view.CountText);
        return view;
    }

    private void UpdateFolderRow(FolderRowView view)
    {
        // A row that has not been bound to a folder yet is left as is.
        if (view.Folder is not { } folder) return;
        view.ActiveIcon.Visibility = folder.IsActive ? Visibility.Visible : Visibility.Collapsed;
        view.NameText.Text = folder.Name;
        view.CountText.Text = $"{folder.ItemCount} {Lang.Get("History_ItemCount_Unit")}";
    }

    private sealed class FolderRowView
    {
        public ClipFolder? Folder { get; set; }
        /// <summary>
        /// This is assigned right after construction in CreateFolderRowView.
        /// </summary>
        public PropertyChangedEventHandler OnChanged { get; set; } = null!;
        public FontIcon ActiveIcon { get; } = new();
        public TextBlock NameText { get; } = new();
        public TextBlock CountText { get; } = new();
    }

    #endregion

    #region Item rows

    private void OnItemContainerContentChanging(ListViewBase sender, ContainerContentChangingEventArgs args)
    {
        if (args.InRecycleQueue
            || args.ItemContainer.ContentTemplateRoot is not Grid root
            || args.Item is not ClipItem item)
            return;

        // The row view is reused from the Tag exactly as for folder rows.
        if (root.Tag is not ItemRowView view)
        {
            view = CreateItemRowView(root);
            root.Tag = view;
        }

        // 缩略图和来源图标在显示后才加载完成，所以监听条目的属性变化
        if (view.Item != item)
        {
            if (view.Item != null)
                view.Item.PropertyChanged -= view.OnChanged;
            view.Item = item;
            item.PropertyChanged += view.OnChanged;
        }
        // The index is taken on every bind, because a reused container can show a different
        // position.
        view.Index = args.ItemIndex;
        UpdateItemRow(view);
    }

    private ItemRowView CreateItemRowView(Grid root)
    {
        // Root is kept so UpdateItemRow can dim the whole row and set its tooltip.
        var view = new ItemRowView { Root = root };
        view.OnChanged = (_, _) => UpdateItemRow(view);

        var menu = new MenuFlyout();
        menu.Items.Add(CreateMenuItem("History_CopyAndPaste", (_, _) => ViewModel.SelectAndPasteCommand.Execute(view.Item)));
        menu.Items.Add(CreateMenuItem("History_CopyOnly", (_, _) => ViewModel.CopyOnlyCommand.Execute(view.Item)));
        menu.Items.Add(CreateMenuItem("History_PastePlainText", (_, _) => ViewModel.PastePlainTextCommand.Execute(view.Item)));
        menu.Items.Add(CreateMenuItem("History_Delete", (_, _) => ViewModel.DeleteItemCommand.Execute(view.Item)));
        root.ContextFlyout = menu;

        // A MinWidth of 20 keeps one- and two-digit numbers the same width.
        view.NumberText.MinWidth = 20;
        view.NumberText.Opacity = 0.6;
        view.NumberText.VerticalAlignment = VerticalAlignment.Center;
        view.AppIcon.Width = 16;
        view.AppIcon.Height = 16;
        view.TypeIcon.FontSize = 16;
        view.TitleText.VerticalAlignment = VerticalAlignment.Center;
        view.TitleText.TextTrimming = TextTrimming.CharacterEllipsis;
        view.TitleText.TextWrapping = TextWrapping.NoWrap;
        view.ColorSwatch.CornerRadius = new CornerRadius(4);
        view.Thumbnail.Stretch = Stretch.UniformToFill;
        view.LoadingRing.Width = 20;
        view.LoadingRing.Height = 20;

        // 颜色块、缩略图和加载占位叠放在同一格
        var iconCell = new Grid { VerticalAlignment = VerticalAlignment.Center };
        // Both icons share one cell; UpdateItemRow shows at most one of them.
        iconCell.Children.Add(view.AppIcon);
        iconCell.Children.Add(view.TypeIcon);
        // The 32x32 cell, together with UniformToFill, crops thumbnails to a square.
        view.PreviewCell.Width = 32;
        view.PreviewCell.Height = 32;
        view.PreviewCell.Children.Add(view.ColorSwatch);
        view.PreviewCell.Children.Add(view.Thumbnail);
        view.PreviewCell.Children.Add(view.LoadingRing);

        root.Padding = new Thickness(0, 6, 0, 6);
        root.ColumnSpacing = 8;
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(iconCell, 1);
        Grid.SetColumn(view.TitleText, 2);
        Grid.SetColumn(view.PreviewCell, 3);
        root.Children.Add(view.NumberText);
        root.Children.Add(iconCell);
        root.Children.Add(view.TitleText);
        root.Children.Add(view.PreviewCell);
        return view;
    }

    /// <summary>
    /// 按菜单设置（编号、图标、标题长度、图片/颜色预览）和纯文本目标状态刷新一行
    /// </summary>
    private void UpdateItemRow(ItemRowView view)
    {
        if (view.Item is not { } item) return;
        // Settings are read on every refresh, so changed menu options apply the next time a row
        // updates.
        var settings = App.GetService<ISettingsService>().Settings;

        view.NumberText.Visibility = settings.ShowNumbersInMenu ? Visibility.Visible : Visibility.Collapsed;
        // For index 0, the row shows "0" when numbering starts from zero and "1" otherwise.
        view.NumberText.Text = (settings.NumbersStartFromZero ? view.Index : view.Index + 1).ToString();

        var hasAppIcon = item.SourceAppIconSource != null;
        view.AppIcon.Source = item.SourceAppIconSource;
        // The source-app icon takes precedence; the type glyph appears only when there is no app
        // icon.
        view.AppIcon.Visibility = settings.ShowIconsInMenu && hasAppIcon ? Visibility.Visible : Visibility.Collapsed;
        view.TypeIcon.Glyph = (string)TypeIconConverter.Convert(item.PrimaryType, typeof(string), null!, null!);
        view.TypeIcon.Visibility = settings.ShowIconsInMenu && !hasAppIcon ? Visibility.Visible : Visibility.Collapsed;

        view.TitleText.Text = GetItemText(item, settings.MaxMenuItemTitleLength);

        var showColor = settings.ShowColorPreview && item.IsColorCode;
        view.ColorSwatch.Background = showColor
            ? (Brush)LookupConverter("StringToColorBrushConverter").Convert(item.ColorValue, typeof(Brush), null!, null!)
            : null;
        view.ColorSwatch.Visibility = showColor ? Visibility.Visible : Visibility.Collapsed;

        // The thumbnail path is preferred; the full image path is used only when there is no
        // thumbnail.
        var imagePath = string.IsNullOrEmpty(item.ThumbnailPath) ? item.ImagePath : item.ThumbnailPath;
        // No image is shown while the thumbnail loads; the ring shows instead.
        var showImage = settings.ShowImagePreview && !string.IsNullOrEmpty(imagePath) && !item.IsLoadingThumbnail;
        view.Thumbnail.Source = showImage
            ? (ImageSource)LookupConverter("FilePathToImageSourceConverter").Convert(imagePath, typeof(ImageSource), null!, null!)
            : null;
        view.Thumbnail.Visibility = showImage ? Visibility.Visible : Visibility.Collapsed;

        view.LoadingRing.IsActive = item.IsLoadingThumbnail;
        view.LoadingRing.Visibility = item.IsLoadingThumbnail ? Visibility.Visible : Visibility.Collapsed;
        // The cell collapses when there is nothing to preview, leaving the width to the title.
        view.PreviewCell.Visibility = showColor || showImage || item.IsLoadingThumbnail
            ? Visibility.Visible : Visibility.Collapsed;

        // 目标仅支持文本时，图片和文件条目变暗；容器会被复用，所以两种情况都要设置
        var dimmed = ViewModel.IsTargetTextOnly
            && item.PrimaryType is ClipDataType.Image or ClipDataType.Files or ClipDataType.Folder;
        view.Root.Opacity = dimmed ? 0.4 : 1.0;
        ToolTipService.SetToolTip(view.Root, dimmed ? Lang.Get("History_TextOnlyTooltip") : null);
    }

    /// <summary>
    /// 文本条目显示单行预览，其它条目显示标题；超过 MaxMenuItemTitleLength 时截断
    /// </summary>
    private static string GetItemText(ClipItem item, int maxLength)
    {
        // Falls back to Title when there is no text content.
        var text = string.IsNullOrEmpty(item.TextContent) ? item.Title : item.TextContent;
        // "\r\n" is replaced first, so it becomes one space, not two: "a\r\nb" becomes "a b".
        text = text.Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ').Trim();
        // A limit of 0 or less disables truncation. With a limit of 5, "abcdefg" becomes "abcde…".
        if (maxLength > 0 && text.Length > maxLength)
            text = text[..maxLength] + "…";
        return text;
    }

    private sealed class ItemRowView
    {
        public Grid Root { get; set; } = null!;
        public ClipItem? Item { get; set; }
        public int Index { get; set; }
        public PropertyChangedEventHandler OnChanged { get; set; } = null!;
        public TextBlock NumberText { get; } = new();
        public Image AppIcon { get; } = new();
        public FontIcon TypeIcon { get; } = new();
        public TextBlock TitleText { get; } = new();
        public Grid PreviewCell { get; } = new();
        public Border ColorSwatch { get; } = new();
        public Image Thumbnail { get; } = new();
        public ProgressRing LoadingRing { get; } = new();
    }

    #endregion
}
