/*
 * A search page over clip history and saved snippets. Typing restarts a 200 ms debounce timer, and
 * when it fires PerformSearch takes up to 20 matches from each source, sorts them newest first and
 * keeps 30. It trims each preview around the keyword and fills SearchResults. Each realized list
 * item then gets a number, a type label and a red highlight of the keyword. Enter, a click, or
 * digit keys (one digit, or two digits within 500 ms) pass an item to the paste service and clear
 * the box, which starts a new debounced search. Arriving at the page widens the main window and
 * leaving it restores the window.
 */
using CommunityToolkit.Mvvm.Input;
using Copyra.Models;
using Copyra.Services;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Windows.System;
using DispatcherQueueTimer = Microsoft.UI.Dispatching.DispatcherQueueTimer;
using VirtualKey = Windows.System.VirtualKey;

namespace Copyra.Views;

/// <summary>
/// 搜索页面，支持关键词搜索和快速粘贴
/// </summary>
public sealed partial class SearchPage : Page
{
    /// <summary>
    /// Both services come from the App container in the constructor and are used for the page's
    /// whole life.
    /// </summary>
    private readonly IDataService _dataService;
    private readonly IPasteService _pasteService;

    /// <summary>
    /// Stays null until InitializeTimers runs; each text change restarts it, so the search runs
    /// only 200 ms after the last keystroke.
    /// </summary>
    private DispatcherQueueTimer? _debounceTimer;

    /// <summary>
    /// Bound as the list's ItemsSource in the constructor; only PerformSearch clears and refills
    /// it.
    /// </summary>
    public ObservableCollection<SearchResultItem> SearchResults { get; } = new();

    // 单数字快捷粘贴相关
    private int _firstDigit = -1;
    /// <summary>
    /// _firstDigit is -1 when no digit is pending; otherwise it holds the first key of a possible
    /// two-digit choice, and this field holds when that key was pressed.
    /// </summary>
    private DateTime _firstDigitTime = DateTime.MinValue;
    /// <summary>
    /// Fires 500 ms after a first digit when no second digit followed, so the pending digit is
    /// taken as a single-digit choice.
    /// </summary>
    private DispatcherQueueTimer? _digitTimer;
    /// <summary>
    /// Holds the keyword of the last search, so item highlights match the results even if the text
    /// box has changed since.
    /// </summary>
    private string _currentKeyword = string.Empty;

    public SearchPage()
    {
        InitializeComponent();

        _dataService = App.GetService<IDataService>();
        _pasteService = App.GetService<IPasteService>();

        ResultsListView.ItemsSource = SearchResults;

        // Registered with handledEventsToo so digit, Enter, Up and Escape still reach this handler
        // after an inner control has already marked the key event handled.
        ResultsListView.AddHandler(UIElement.KeyDownEvent,
            new KeyEventHandler(ResultsListView_KeyDown),
            handledEventsToo: true);

        ApplyLocalization();

        // The page's DispatcherQueue runs ApplyLocalization, so the text updates happen on the UI
        // thread whatever thread raised the language change. Each visit makes a new page, so the
        // handler is removed when this one unloads.
        System.ComponentModel.PropertyChangedEventHandler onLanguageChanged = (_, _) =>
            DispatcherQueue?.TryEnqueue(ApplyLocalization);
        Lang.Current.PropertyChanged += onLanguageChanged;
        Unloaded += (_, _) => Lang.Current.PropertyChanged -= onLanguageChanged;
    }

    /// <summary>
    /// 初始化计时器
    /// </summary>
    private void InitializeTimers()
    {
        // Called from both OnLoaded and TextChanged; returning early stops a second set of timers
        // and duplicate Tick handlers from being created.
        if (_debounceTimer != null)
            return;

        // Both timers come from the page's DispatcherQueue, so their Tick handlers run on the UI
        // thread and may touch controls.
        _debounceTimer = DispatcherQueue.CreateTimer();
        _debounceTimer.Interval = TimeSpan.FromMilliseconds(200);
        _debounceTimer.IsRepeating = false;
        _debounceTimer.Tick += (_, _) => PerformSearch();

        _digitTimer = DispatcherQueue.CreateTimer();
        _digitTimer.Interval = TimeSpan.FromMilliseconds(500);
        _digitTimer.IsRepeating = false;
        _digitTimer.Tick += (_, _) => ProcessSingleDigit();
    }

    /// <summary>
    /// 应用本地化
    /// </summary>
    private void ApplyLocalization()
    {
        // Only these four texts are set here; the type labels inside list items are written when
        // containers are filled, so they show a new language on the next refill.
        SearchTextBox.PlaceholderText = Lang.Get("Search_Placeholder");
        EmptyStateText.Text = Lang.Get("Search_EmptyState");
        EmptyStateHintText.Text = Lang.Get("Search_EmptyStateHint");
        NoResultsText.Text = Lang.Get("Search_NoResults");
    }

    /// <summary>
    /// 页面导航时的处理
    /// </summary>
    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);

        // 通知 MainWindow 扩展窗口宽度以显示输入框和列表
        RequestWindowResize(true);
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        // Leaving the page takes the window out of expanded mode, undoing what OnNavigatedTo asked
        // for.
        RequestWindowResize(false);
    }

    /// <summary>
    /// 内容区域宽度
    /// </summary>
    private const int SearchContentWidth = 500;

    /// <summary>
    /// 通知主窗口调整宽度
    /// </summary>
    private void RequestWindowResize(bool expanded)
    {
        var mainWindow = App.MainWindow;
        // Without a main window, no resize is requested.
        if (mainWindow != null)
        {
            if (expanded)
            {
                // For example, a nav pane width of 48 gives 48 + 500 + 32 = 580.
                int expandedWidth = mainWindow.NavPaneWidth + SearchContentWidth + 32;
                mainWindow.SetExpandedMode(true, expandedWidth);
            }
            else
            {
                mainWindow.SetExpandedMode(false);
            }
        }
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        InitializeTimers();
        SearchTextBox.Focus(FocusState.Programmatic);
    }

    private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        InitializeTimers();

        // Stop then Start restarts the countdown; three keystrokes 100 ms apart lead to a single
        // search 200 ms after the last one.
        _debounceTimer?.Stop();
        _debounceTimer?.Start();
    }

    /// <summary>
    /// 执行搜索
    /// </summary>
    private void PerformSearch()
    {
        // The keyword is trimmed before both the search and the highlight, so leading or trailing
        // spaces never take part in matching.
        var keyword = SearchTextBox.Text?.Trim() ?? string.Empty;
        _currentKeyword = keyword;

        SearchResults.Clear();

        // A blank keyword shows the empty-state panel rather than "no results", and no search is
        // run.
        if (string.IsNullOrWhiteSpace(keyword))
        {
            EmptyStatePanel.Visibility = Visibility.Visible;
            NoResultsPanel.Visibility = Visibility.Collapsed;
            ResultsListBorder.Visibility = Visibility.Collapsed;
            return;
        }

        // 搜索剪贴板历史
        var clipResults = _dataService.SearchClips(keyword).Take(20);
        foreach (var clip in clipResults)
        {
            SearchResults.Add(SearchResultItem.FromClip(clip));
        }

        // 搜索片段
        var snippets = _dataService.SearchSnippets(keyword).Take(20);
        foreach (var snippet in snippets)
        {
            SearchResults.Add(SearchResultItem.FromSnippet(snippet));
        }

        // 按更新时间排序，限制最多30条
        var sortedResults = SearchResults
            .OrderByDescending(x => x.UpdatedAt)
            .ToList();
        // ToList above copied the sorted items before this Clear, so the refill does not read from
        // the collection it empties.
        SearchResults.Clear();
        foreach (var result in sortedResults.Take(30))
        {
            var preview = result.Preview ?? "";
            // When the stored preview lacks the keyword, the clip's full text is cut around the
            // match instead. If that still lacks it and the title matches, the title excerpt is
            // put in front, e.g. "Title - preview".
            if (preview.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) < 0)
            {
                var sourceText = result.ClipItem?.TextContent;
                if (!string.IsNullOrEmpty(sourceText) &&
                    sourceText.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    preview = TrimPreviewAroundKeyword(sourceText, keyword, 120);
                }
                if (preview.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) < 0 &&
                    !string.IsNullOrEmpty(result.Title) &&
                    result.Title.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    var titlePreview = TrimPreviewAroundKeyword(result.Title, keyword, 80);
                    preview = string.IsNullOrEmpty(preview) ? titlePreview : $"{titlePreview} - {preview}";
                }
            }
            // A final trim is needed because the title plus " - " plus the preview can go past 120
            // characters.
            result.Preview = TrimPreviewAroundKeyword(preview, keyword, 120);
            SearchResults.Add(result);
        }

        if (SearchResults.Count == 0)
        {
            EmptyStatePanel.Visibility = Visibility.Collapsed;
            NoResultsPanel.Visibility = Visibility.Visible;
            ResultsListBorder.Visibility = Visibility.Collapsed;
        }
        else
        {
            EmptyStatePanel.Visibility = Visibility.Collapsed;
            NoResultsPanel.Visibility = Visibility.Collapsed;
            ResultsListBorder.Visibility = Visibility.Visible;

            // Only containers that already exist are numbered here; items realized later are
            // numbered in ContainerContentChanging.
            UpdateItemNumbers();
            // Selecting the top result lets Enter in the text box paste it at once.
            if (ResultsListView.Items.Count > 0)
                ResultsListView.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// 更新列表项的数字显示
    /// </summary>
    private void UpdateItemNumbers()
    {
        // ContainerFromIndex returns null for items without a container yet, and those are
        // skipped; the 30 limit matches the result cap.
        for (int i = 0; i < ResultsListView.Items.Count && i < 30; i++)
        {
            var container = ResultsListView.ContainerFromIndex(i) as ListViewItem;
            if (container != null)
            {
                var itemNumberText = FindDescendant<TextBlock>(container, "ItemNumberText");
                var typeLabelText = FindDescendant<TextBlock>(container, "TypeLabelText");
                if (itemNumberText != null)
                {
                    itemNumberText.Text = (i + 1).ToString();
                }
                if (typeLabelText != null)
                {
                    if (ResultsListView.Items[i] is SearchResultItem result)
                    {
                        typeLabelText.Text = result.ResultType == SearchResultType.Clip
                            ? Lang.Get("Search_TypeClip")
                            : Lang.Get("Search_TypeSnippet");
                    }
                }
            }
        }
    }

    /// <summary>
    /// ListView 容器内容变更时更新数字、类型和高亮
    /// </summary>
    private void ResultsListView_ContainerContentChanging(ListViewBase sender, ContainerContentChangingEventArgs args)
    {
        // Containers going to the recycle queue hold no item to show, so they are left alone.
        if (args.InRecycleQueue)
            return;

        if (args.Item is SearchResultItem item)
        {
            var container = args.ItemContainer;
            // The container and index are captured now and used by the deferred callback below.
            var index = args.ItemIndex;

            // 使用 TryEnqueue 延迟执行，确保容器树已完全构建
            DispatcherQueue.TryEnqueue(() =>
            {
                var itemNumberText = FindDescendant<TextBlock>(container, "ItemNumberText");
                if (itemNumberText != null)
                {
                    itemNumberText.Text = (index + 1).ToString();
                }
                var typeLabelText = FindDescendant<TextBlock>(container, "TypeLabelText");
                if (typeLabelText != null)
                {
                    typeLabelText.Text = item.ResultType == SearchResultType.Clip
                        ? Lang.Get("Search_TypeClip")
                        : Lang.Get("Search_TypeSnippet");
                }
                var contentPreviewText = FindDescendant<RichTextBlock>(container, "ContentPreviewText");
                if (contentPreviewText != null)
                {
                    // Reads _currentKeyword when the callback runs, not when the container was
                    // requested.
                    ApplyHighlight(contentPreviewText, item.Preview, _currentKeyword);
                }
            });
        }
    }

    /// <summary>
    /// 将关键词周围的内容截取到指定长度
    /// </summary>
    private static string TrimPreviewAroundKeyword(string text, string keyword, int maxLen)
    {
        // Null, empty or short text comes back unchanged.
        if (string.IsNullOrEmpty(text) || text.Length <= maxLen)
            return text;

        int matchIndex = text.IndexOf(keyword, StringComparison.OrdinalIgnoreCase);
        // A missing keyword, or a match ending before maxLen, keeps the head of the text. With
        // maxLen 120 and a 5-character keyword, a match at 100 gives text[..120], while a match at
        // 115 falls through to the window below.
        if (matchIndex < 0 || matchIndex < maxLen - keyword.Length)
            return text[..maxLen];

        // The window starts 30 characters before the match. For a match at 200 in 500 characters:
        // start 170, end 290, giving "..." + 120 characters + "...". The result can exceed maxLen
        // by the two ellipses.
        int start = Math.Max(0, matchIndex - 30);
        int end = Math.Min(text.Length, start + maxLen);
        string prefixEllipsis = start > 0 ? "..." : "";
        string suffixEllipsis = end < text.Length ? "..." : "";
        return prefixEllipsis + text[start..end] + suffixEllipsis;
    }

    /// <summary>
    /// 将文本中的关键词标红显示
    /// </summary>
    private void ApplyHighlight(
        RichTextBlock richTextBlock,
        string text,
        string keyword)
    {
        // Old blocks are cleared first because containers are reused for other items.
        richTextBlock.Blocks.Clear();
        if (string.IsNullOrEmpty(text))
            return;

        var paragraph = new Paragraph();
        // An empty keyword must not reach the loop: it would match at the same index every time
        // and start would never advance.
        if (string.IsNullOrWhiteSpace(keyword))
        {
            paragraph.Inlines.Add(new Run { Text = text });
        }
        else
        {
            // Matches are found in lower-cased copies, but every Run takes its text from the
            // original, so the shown casing is kept. For "Abc abc" and "ab" the runs are "Ab"
            // (red), "c ", "ab" (red), "c".
            var lowerText = text.ToLowerInvariant();
            var lowerKeyword = keyword.ToLowerInvariant();
            var start = 0;
            while (true)
            {
                var idx = lowerText.IndexOf(lowerKeyword, start, StringComparison.Ordinal);
                if (idx < 0)
                {
                    if (start < text.Length)
                        paragraph.Inlines.Add(new Run { Text = text[start..] });
                    break;
                }
                if (idx > start)
                    paragraph.Inlines.Add(new Run { Text = text.Substring(start, idx - start) });
                var matchText = text.Substring(idx, keyword.Length);
                paragraph.Inlines.Add(new Run
                {
                    Text = matchText,
                    Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 80, 80))
                });
                // Searching resumes after the whole match, so matches never overlap: in "aaa",
                // "aa" highlights only the first two letters.
                start = idx + keyword.Length;
            }
        }

        richTextBlock.Blocks.Add(paragraph);
    }

    /// <summary>
    /// 在可视树中查找指定名称的子元素
    /// </summary>
    private T? FindDescendant<T>(DependencyObject parent, string name) where T : FrameworkElement
    {
        // Depth-first search that returns the first element in tree order with the given type and
        // name, or null if there is none.
        int count = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < count; i++)
        {
            var child = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(parent, i);
            if (child is T typedChild && typedChild.Name == name)
                return typedChild;
            var result = FindDescendant<T>(child, name);
            if (result != null)
                return result;
        }
        return null;
    }

    /// <summary>
    /// 处理搜索文本框的键盘
    /// </summary>
    private void SearchTextBox_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        switch (e.Key)
        {
            case VirtualKey.Enter:
                // Enter pastes the selected result even while focus stays in the text box.
                var selectedEnter = ResultsListView.SelectedItem as SearchResultItem;
                if (selectedEnter != null)
                    PasteItem(selectedEnter);
                e.Handled = true;
                break;

            case VirtualKey.Escape:
                // Clearing the text raises TextChanged, so the debounced search then shows the
                // empty state.
                SearchTextBox.Text = string.Empty;
                e.Handled = true;
                break;

            case VirtualKey.Down:
                if (ResultsListView.Items.Count > 0)
                {
                    if (ResultsListView.SelectedIndex < 0)
                        ResultsListView.SelectedIndex = 0;

                    // Deferred so the selection change above has taken effect and its container
                    // can be found; the whole list gets focus when that item has no container.
                    DispatcherQueue.TryEnqueue(() =>
                    {
                        if (ResultsListView.ContainerFromIndex(ResultsListView.SelectedIndex) is ListViewItem container)
                            container.Focus(FocusState.Keyboard);
                        else
                            ResultsListView.Focus(FocusState.Keyboard);
                    });
                }
                e.Handled = true;
                break;

            case VirtualKey.Left:
                // 光标在文本开头时，← 返回导航栏
                if (SearchTextBox.SelectionStart == 0 && SearchTextBox.SelectionLength == 0)
                {
                    ReturnToNavView();
                    e.Handled = true;
                }
                break;
        }
    }

    /// <summary>
    /// 处理结果列表的键盘
    /// </summary>
    private void ResultsListView_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        // 数字键 1-9 快捷选择
        if (e.Key >= VirtualKey.Number1 && e.Key <= VirtualKey.Number9)
        {
            // Number0 through Number9 are consecutive key values, so Number3 minus Number0 gives
            // 3.
            int digit = e.Key - VirtualKey.Number0;
            HandleDigitKey(digit);
            e.Handled = true;
            return;
        }

        // 0 键
        if (e.Key == VirtualKey.Number0)
        {
            // A lone 0 maps to index -1 and selects nothing, but it can be the second digit, as in
            // 1 then 0 for item 10.
            HandleDigitKey(0);
            e.Handled = true;
            return;
        }

        // 小键盘数字键 0-9
        if (e.Key >= VirtualKey.NumberPad0 && e.Key <= VirtualKey.NumberPad9)
        {
            int padDigit = e.Key - VirtualKey.NumberPad0;
            HandleDigitKey(padDigit);
            e.Handled = true;
            return;
        }

        switch (e.Key)
        {
            case VirtualKey.Enter:
                var selected = ResultsListView.SelectedItem as SearchResultItem;
                if (selected != null)
                    PasteItem(selected);
                e.Handled = true;
                break;

            case VirtualKey.Up:
                // Up on the first item returns to the text box; on other items the key is left to
                // the list's own navigation.
                if (ResultsListView.SelectedIndex == 0)
                {
                    SearchTextBox.Focus(FocusState.Keyboard);
                    e.Handled = true;
                }
                break;

            case VirtualKey.Escape:
                SearchTextBox.Focus(FocusState.Keyboard);
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// 处理数字键输入
    /// </summary>
    private void HandleDigitKey(int digit)
    {
        var now = DateTime.Now;

        // A second digit within 500 ms forms a two-digit number: 1 then 2 gives 12, which is index
        // 11.
        if (_firstDigit >= 0 && (now - _firstDigitTime).TotalMilliseconds < 500)
        {
            // Stopping the timer keeps the first digit from also being handled as a single-digit
            // choice.
            _digitTimer?.Stop();

            var doubleDigitValue = _firstDigit * 10 + digit;
            var index = doubleDigitValue - 1;

            // A number beyond the result count is ignored, but the pending digit is still reset.
            if (index >= 0 && index < SearchResults.Count)
            {
                SelectItemByIndex(index);
            }

            _firstDigit = -1;
        }
        else
        {
            _firstDigit = digit;
            _firstDigitTime = now;

            // Restarting the timer lets ProcessSingleDigit take this digit alone if nothing
            // follows in 500 ms.
            _digitTimer?.Stop();
            _digitTimer?.Start();
        }
    }

    /// <summary>
    /// 处理单数字粘贴
    /// </summary>
    private void ProcessSingleDigit()
    {
        if (_firstDigit >= 0)
        {
            // Digit 0 gives index -1, which SelectItemByIndex ignores.
            int index = _firstDigit - 1;
            SelectItemByIndex(index);
            _firstDigit = -1;
        }
    }

    /// <summary>
    /// 根据索引选择项目
    /// </summary>
    private void SelectItemByIndex(int index)
    {
        if (index >= 0 && index < SearchResults.Count)
        {
            ResultsListView.SelectedIndex = index;

            // Auto-paste defaults to on when no settings service is available.
            if (App.GetService<ISettingsService>()?.Settings.AutoPasteOnNumberKey ?? true)
            {
                PasteItem(SearchResults[index]);
            }
        }
    }

    /// <summary>
    /// 列表项点击
    /// </summary>
    private void ResultsListView_ItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is SearchResultItem item)
        {
            PasteItem(item);
        }
    }

    /// <summary>
    /// 从导航栏进入搜索页面时聚焦文本框
    /// </summary>
    public void EnterFromNavigation()
    {
        SearchTextBox.Focus(FocusState.Programmatic);

        // 进入二级导航：搜索页面有自己的左右键管理
        var mainWindow = App.MainWindow;
        if (mainWindow != null)
        {
            mainWindow.SetNavigationLevel(1);
        }
    }

    /// <summary>
    /// 由MainWindow调用，判断TextBox是否应处理箭头键
    /// </summary>
    public bool ShouldTextBoxHandleArrowKey(VirtualKey key)
    {
        var text = SearchTextBox.Text ?? string.Empty;
        // With empty text there is nothing for the caret to move over, so the arrow key is left to
        // the window.
        if (string.IsNullOrEmpty(text))
            return false;
        if (key == VirtualKey.Left)
            return SearchTextBox.SelectionStart > 0 || SearchTextBox.SelectionLength > 0;
        if (key == VirtualKey.Right)
            return SearchTextBox.SelectionStart + SearchTextBox.SelectionLength < text.Length;
        return false;
    }

    /// <summary>
    /// 由MainWindow调用，处理从 RootGrid 冒泡上来的 ← 键
    /// </summary>
    public void HandleKeyFromWindow(VirtualKey key)
    {
        if (key == VirtualKey.Left)
        {
            // The same caret-at-start test as in SearchTextBox_KeyDown, so Left leaves the page
            // only when the caret cannot move further left.
            if (SearchTextBox.SelectionStart == 0 && SearchTextBox.SelectionLength == 0)
            {
                ReturnToNavView();
            }
        }
    }

    private void ReturnToNavView()
    {
        var mainWindow = App.MainWindow;
        if (mainWindow != null)
        {
            mainWindow.ReturnToNavViewLevel();
        }
    }

    /// <summary>
    /// 选择并粘贴项目
    /// </summary>
    private void PasteItem(SearchResultItem item)
    {
        // An item whose matching source object is null pastes nothing, though the text is still
        // cleared below.
        if (item.ResultType == SearchResultType.Clip && item.ClipItem != null)
        {
            _pasteService.CopyAndPaste(item.ClipItem);
        }
        else if (item.ResultType == SearchResultType.Snippet && item.SnippetItem != null)
        {
            _pasteService.CopyAndPaste(item.SnippetItem);
        }

        // Clearing the text restarts the debounce, so the list resets to the empty state after a
        // paste.
        SearchTextBox.Text = string.Empty;
    }
}
