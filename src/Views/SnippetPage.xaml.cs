/*
 * Code-behind for a keyboard-driven snippet picker with a folder list on the left and a snippet
 * list in a right panel that expands. On load it subscribes to view-model events once, waits for
 * the view model to initialize, sizes the folder column from measured folder titles, and collapses
 * the right panel. Enter or Right moves from the folder list into snippet-selection mode. Left and
 * Escape go to handlers that take the same focus flags. Digit keys pick items by position, and two
 * digits typed quickly in the same list combine into one number. The page reports its navigation
 * level (1 for folders, 2 for snippets) to the main window.
 */
using Copyra.Models;
using Copyra.Services;
using Copyra.ViewModels;
using System;
using System.ComponentModel;
using System.Linq;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Media.Animation;
using VirtualKey = Windows.System.VirtualKey;
using Windows.UI.Core;
using Microsoft.UI.Input;

namespace Copyra.Views
{
    public sealed partial class SnippetPage : Page
    {
        /// <summary>
        /// Guards the one-time subscriptions in OnLoaded, because Loaded can fire again each time
        /// the page re-enters the visual tree.
        /// </summary>
        private bool _isEventSubscribed;
        /// <summary>
        /// True after Enter or Right has moved the user into the snippet list, and cleared by
        /// ResetUIState. It decides whether Enter and digit keys act on folders or on snippets.
        /// </summary>
        private bool _isSnippetSelectionMode;
        /// <summary>
        /// Records which list had focus when the pending first digit was typed, so a second digit
        /// only combines with it if typed in the same list.
        /// </summary>
        private bool _firstDigitIsFolderList;
        private bool _firstDigitIsSnippetList;
        /// <summary>
        /// One-shot timer that commits a lone pending digit once the double-digit interval passes
        /// without a second key.
        /// </summary>
        private DispatcherQueueTimer _digitTimer;

        public SnippetViewModel ViewModel { get; }
        public Lang Lang => Lang.Current;

        
        /// <summary>
        /// Used when App.MainWindow is null: a right panel width of 400 and a folder list width of
        /// 200.
        /// </summary>
        private double RightPanelWidth => App.MainWindow?.RightPanelWidth ?? 400;
        private double FolderListWidth => App.MainWindow?.FolderListWidth ?? 200;

        
        /// <summary>
        /// Starting values, replaced by CalculateOptimalWidths. Of the three, only the folder width
        /// is written to an element here.
        /// </summary>
        private double _dynamicRightPanelWidth = 450;
        private double _dynamicFolderListWidth = 220;
        private double _dynamicRightPanelHeight = 500;

        
        /// <summary>
        /// -1 means no digit is pending. Otherwise it holds 0–9, together with the time it was
        /// typed.
        /// </summary>
        private int _firstDigit = -1;
        private DateTime _firstDigitTime = DateTime.MinValue;

        public SnippetPage()
        {
            ViewModel = App.GetService<SnippetViewModel>();
            InitializeComponent();

            // OnLoaded runs on every load, but its subscriptions are gated by _isEventSubscribed.
            Loaded += OnLoaded;

            // The handler is queued on the dispatcher because the language change may be raised
            // off the UI thread, and removed when the page unloads.
            PropertyChangedEventHandler onLanguageChanged = (_, _) => DispatcherQueue.TryEnqueue(ApplyLocalization);
            Lang.Current.PropertyChanged += onLanguageChanged;
            Unloaded += (_, _) => Lang.Current.PropertyChanged -= onLanguageChanged;
        }

        /// <summary>
        /// Re-reads each visible string and tooltip from Lang. It runs at the end of OnLoaded and
        /// again after each language change, queued onto the UI thread.
        /// </summary>
        private void ApplyLocalization()
        {
            SnippetTitleText.Text = Lang.Get("Snippet_Title");
            NewFolderButtonText.Text = Lang.Get("Snippet_NewFolder");
            NewFolderButton.SetValue(ToolTipService.ToolTipProperty, Lang.Get("Snippet_NewFolder"));
            AddSnippetButton.SetValue(ToolTipService.ToolTipProperty, Lang.Get("Snippet_AddSnippet"));
            AddTextSnippetMenuItem.Text = Lang.Get("Snippet_AddText");
            AddImageSnippetMenuItem.Text = Lang.Get("Snippet_AddImage");
            AddFileSnippetMenuItem.Text = Lang.Get("Snippet_AddFile");
            AddFolderSnippetMenuItem.Text = Lang.Get("Snippet_AddFolder");
            SnippetTextOnlyWarningText.Text = Lang.Get("Snippet_TextOnlyWarning");
            EmptySnippetFolderText.Text = Lang.Get("Snippet_EmptyFolder");
            EmptySnippetFolderHintText.Text = Lang.Get("Snippet_EmptyFolderHint");
            NoFoldersText.Text = Lang.Get("Snippet_NoFolders");
            NoFoldersHintText.Text = Lang.Get("Snippet_NoFoldersHint");
        }

        /// <summary>
        /// Order matters: the data must be initialized before widths are measured from folder and
        /// snippet titles, and the panel is reset before the final width pass.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {

                if (!_isEventSubscribed)
                {
                    ViewModel.ExpandedStateChanged += OnExpandedStateChanged;


                    // Passing true for handledEventsToo still delivers keys such as the arrows and
                    // Enter that the ListView marks as handled itself, so this handler sees them.
                    FolderListView.AddHandler(KeyDownEvent, new KeyEventHandler(ListView_KeyDown), true);
                    SnippetListView.AddHandler(KeyDownEvent, new KeyEventHandler(ListView_KeyDown), true);


                    ViewModel.PropertyChanged += OnViewModelPropertyChanged;

                    _isEventSubscribed = true;
                }


                // Awaited before any sizing, since the width and height calculations read Folders
                // and Snippets.
                await ViewModel.InitializeAsync();



                UpdateFolderListWidth();


                ResetUIState();


                CalculateOptimalWidths();

                ApplyLocalization();
            }
            catch (Exception)
            {

            }
        }

        private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Widths are recomputed when the Snippets or Folders property itself is reported as
            // changed. Raised notifications for other names are ignored here.
            if (e.PropertyName == nameof(ViewModel.Snippets) || e.PropertyName == nameof(ViewModel.Folders))
            {
                CalculateOptimalWidths();
            }
            // When the target's text-only state changes, already-rendered snippet items must be
            // re-dimmed.
            if (e.PropertyName == nameof(ViewModel.IsTargetTextOnly))
            {
                RefreshSnippetDisabledState();
            }
        }

        /// <summary>
        /// Stores all three computed sizes, but only the folder width is applied to
        /// FolderListBorder.
        /// </summary>
        private void CalculateOptimalWidths()
        {


            _dynamicFolderListWidth = CalculateFolderListWidth();


            _dynamicRightPanelWidth = CalculateRightPanelWidth();


            _dynamicRightPanelHeight = CalculateRightPanelHeight();


            if (FolderListBorder != null)
            {
                FolderListBorder.Width = _dynamicFolderListWidth;
            }
        }

        /// <summary>
        /// Measures every folder title in a detached TextBlock with unbounded size, adds 120 to get
        /// a row width, takes the widest, and clamps it to 280–500. For example, titles measuring
        /// 150 and 420 give 270 and 540, so the result is clamped to 500. A single title measuring
        /// 100 gives 220, which is raised to 280.
        /// </summary>
        private double CalculateFolderListWidth()
        {
            double minWidth = 280;
            double maxWidth = 500;

            if (ViewModel.Folders == null || ViewModel.Folders.Count == 0)
            {
                return minWidth;
            }

            try
            {

                // A single off-tree TextBlock is reused for every title. Measuring with infinite
                // space and no trimming yields each title's natural width in the body style.
                var textBlock = new TextBlock
                {
                    Style = Application.Current.Resources["BodyTextBlockStyle"] as Style,
                    TextTrimming = TextTrimming.None
                };

                double maxTextWidth = 0;
                foreach (var folder in ViewModel.Folders)
                {
                    textBlock.Text = folder.Title;
                    textBlock.Measure(new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
                    double textWidth = textBlock.DesiredSize.Width;


                    double fullWidth = textWidth + 120;

                    if (fullWidth > maxTextWidth)
                    {
                        maxTextWidth = fullWidth;
                    }
                }


                if (maxTextWidth > maxWidth) maxTextWidth = maxWidth;
                if (maxTextWidth < minWidth) maxTextWidth = minWidth;

                return maxTextWidth;
            }
            catch (Exception)
            {

                return minWidth;
            }
        }

        /// <summary>
        /// Like the folder calculation, but only the first 10 snippets are measured and the padding
        /// is 80. Because the running maximum starts at 400, the result is never below 400, and it
        /// is capped at 600. A title measuring 350 gives 430. An exception yields 450 rather than
        /// the minimum.
        /// </summary>
        private double CalculateRightPanelWidth()
        {
            double minWidth = 400;
            double maxWidth = 600;

            if (ViewModel.Snippets == null || ViewModel.Snippets.Count == 0)
            {
                return minWidth;
            }

            try
            {

                var textBlock = new TextBlock
                {
                    Style = Application.Current.Resources["BodyTextBlockStyle"] as Style,
                    TextTrimming = TextTrimming.None
                };

                double maxTextWidth = minWidth;


                foreach (var snippet in ViewModel.Snippets.Take(10))
                {
                    textBlock.Text = snippet.Title;
                    textBlock.Measure(new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
                    double textWidth = textBlock.DesiredSize.Width;


                    double fullWidth = textWidth + 80;

                    if (fullWidth > maxTextWidth)
                    {
                        maxTextWidth = fullWidth;
                    }
                }


                if (maxTextWidth > maxWidth) maxTextWidth = maxWidth;
                if (maxTextWidth < minWidth) maxTextWidth = minWidth;

                return maxTextWidth;
            }
            catch (Exception)
            {

                return 450;
            }
        }

        /// <summary>
        /// Estimates the height as 172 fixed pixels (96 + 44 + 32) plus 64 per snippet, capped at
        /// 900, but never below the configured window height (600 when the setting is unavailable).
        /// With a 600 default, 5 items give 492, raised to 600, and 12 items give 940, capped at
        /// 900. If the default exceeds 900, the default wins.
        /// </summary>
        private double CalculateRightPanelHeight()
        {
            double defaultHeight = App.GetService<ISettingsService>()?.Settings.WindowHeight ?? 600;

            if (ViewModel.Snippets == null || ViewModel.Snippets.Count == 0)
            {
                return defaultHeight;
            }

            try
            {

                int itemCount = ViewModel.Snippets.Count;




                double estimatedNeededHeight = 96 + 44 + 32 + (itemCount * 64);


                estimatedNeededHeight = Math.Max(defaultHeight, Math.Min(900, estimatedNeededHeight));

                return estimatedNeededHeight;
            }
            catch (Exception)
            {
                return defaultHeight;
            }
        }

        /// <summary>
        /// Resets synchronously, then defers selection at low priority so the folder ListView has
        /// its items before SelectedItem is set.
        /// </summary>
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);


            ResetUIState();




            DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
            {
                // Picks the first folder only when nothing is selected, which keeps an earlier
                // choice across navigations.
                if (ViewModel.Folders.Count > 0 && ViewModel.SelectedFolder == null)
                {
                    ViewModel.SelectedFolder = ViewModel.Folders[0];
                }

                if (ViewModel.SelectedFolder != null)
                {


                    FolderListView.SelectedItem = ViewModel.SelectedFolder;
                }
            });
        }

        /// <summary>
        /// Leaves snippet-selection mode, clears the view model's expand state, hides the right
        /// panel at zero width, and asks for the collapsed window size. The disabled-state refresh
        /// is queued at low priority so it runs after this layout pass.
        /// </summary>
        private void ResetUIState()
        {
            _isSnippetSelectionMode = false;
            ViewModel.ResetExpandState();


            RightPanelBorder.Width = 0;


            RightPanelBorder.Visibility = Visibility.Collapsed;





            RequestWindowResize(expanded: false);


            DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, RefreshSnippetDisabledState);
        }

        /// <summary>
        /// Applies the computed folder width to both the border and the grid's first column so the
        /// two stay the same width. CalculateOptimalWidths already sets the border, so the second
        /// assignment writes the same value.
        /// </summary>
        private void UpdateFolderListWidth()
        {



            CalculateOptimalWidths();


            double adjustedFolderWidth = _dynamicFolderListWidth;


            if (FolderListBorder != null)
            {
                FolderListBorder.Width = adjustedFolderWidth;
            }


            if (MainContentGrid != null)
            {
                var columnDefinitions = MainContentGrid.ColumnDefinitions;
                if (columnDefinitions.Count > 0)
                {
                    columnDefinitions[0].Width = new GridLength(adjustedFolderWidth);
                }
            }
        }




        /// <summary>
        /// Entry point called from outside the page. It resets the UI, ensures a folder is
        /// selected, and after a 50 ms delay for layout it selects the folder in the list, focuses
        /// it, sets navigation level 1, loads that folder's snippets, and expands the panel when
        /// there are any.
        /// </summary>
        public void EnterFromNavigation()
        {


            UpdateFolderListWidth();


            ResetUIState();


            if (ViewModel.Folders.Count > 0 && ViewModel.SelectedFolder == null)
            {
                ViewModel.SelectedFolder = ViewModel.Folders[0];
            }


            // A new timer is made on each call and stopped in its own first tick, so it fires
            // once.
            var timer = DispatcherQueue.CreateTimer();
            timer.Interval = TimeSpan.FromMilliseconds(50);
            timer.Tick += (s, e) =>
            {
                timer.Stop();


                if (ViewModel.Folders.Count > 0)
                {
                    if (ViewModel.SelectedFolder == null)
                    {
                        ViewModel.SelectedFolder = ViewModel.Folders[0];
                    }


                    // Re-applied here because the ListView may not have had its items when the
                    // selection was made synchronously above.
                    FolderListView.SelectedItem = ViewModel.SelectedFolder;
                }


                FolderListView.Focus(FocusState.Programmatic);


                App.MainWindow?.SetNavigationLevel(1);






                // Loaded after the selection is pushed so the snippets match the current
                // SelectedFolder.
                ViewModel.LoadSnippets();


                if (ViewModel.Snippets.Count > 0 && !ViewModel.IsExpanded)
                {
                    ViewModel.ExpandPanel();
                }




                // If focus did not take and the user has not already entered the snippet list,
                // focus is retried once after another 50 ms.
                if (FolderListView.FocusState == FocusState.Unfocused && !_isSnippetSelectionMode)
                {
                    var retryTimer = DispatcherQueue.CreateTimer();
                    retryTimer.Interval = TimeSpan.FromMilliseconds(50);
                    retryTimer.Tick += (s2, e2) =>
                    {
                        retryTimer.Stop();

                        FolderListView.Focus(FocusState.Programmatic);




                        App.MainWindow?.SetNavigationLevel(1);
                    };
                    retryTimer.Start();
                }
            };
            timer.Start();
        }

        public void ResetForNewSession()
        {
            ResetUIState();
        }





        /// <summary>
        /// Writes a 1-based position badge into each folder row, so row 0 shows "1". Containers
        /// going into the recycle queue are skipped. The text is rewritten every time a container
        /// is bound to an item, because recycled containers keep their old number.
        /// </summary>
        private void FolderListView_ContainerContentChanging(ListViewBase sender, ContainerContentChangingEventArgs args)
        {
            if (args.InRecycleQueue)
            {
                return;
            }

            int index = args.ItemIndex;



            if (args.ItemContainer.ContentTemplateRoot is Grid rootGrid)
            {

                if (rootGrid.FindName("FolderNumberText") is TextBlock numberText)
                {


                    numberText.Text = (index + 1).ToString();
                }
            }
        }




        private void SnippetListView_ContainerContentChanging(ListViewBase sender, ContainerContentChangingEventArgs args)
        {
            if (args.InRecycleQueue)
            {
                return;
            }

            int index = args.ItemIndex;



            if (args.ItemContainer.ContentTemplateRoot is Grid rootGrid)
            {

                if (rootGrid.FindName("SnippetNumberText") is TextBlock numberText)
                {


                    numberText.Text = (index + 1).ToString();
                }


                // Image, File and Folder snippets are dimmed to 0.4 opacity and given a tooltip
                // when the target accepts text only.
                if (args.Item is SnippetItem snippet
                    && ViewModel.IsTargetTextOnly
                    && snippet.SnippetType is SnippetType.Image or SnippetType.File or SnippetType.Folder)
                {

                    rootGrid.Opacity = 0.4;
                    ToolTipService.SetToolTip(args.ItemContainer, Lang.Get("History_TextOnlyTooltip"));
                }
                else
                {
                    // The reset is needed because a recycled container may still carry the dimming
                    // from a previous item.
                    rootGrid.Opacity = 1.0;
                    ToolTipService.SetToolTip(args.ItemContainer, null);
                }
            }
        }


        /// <summary>
        /// Shared by both lists. Focus is resolved by walking the visual tree rather than trusting
        /// the sender, because the key may come from a child element inside either list.
        /// </summary>
        private void ListView_KeyDown(object sender, KeyRoutedEventArgs e)
        {


            bool isFolderListFocused = IsFocusWithin(FolderListView);
            bool isSnippetListFocused = IsFocusWithin(SnippetListView);





            // Ctrl+C only copies when the snippet list has focus and a snippet is selected. In
            // every other case it returns without marking the key handled, so other copy behavior
            // can still run.
            var ctrlState = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control);
            if (ctrlState.HasFlag(CoreVirtualKeyStates.Down) && e.Key == VirtualKey.C)
            {
                if (isSnippetListFocused && ViewModel.SelectedSnippet != null)
                {
                    ViewModel.CopySnippetCommand.Execute(ViewModel.SelectedSnippet);
                    e.Handled = true;
                }
                return;
            }



            switch (e.Key)
            {
                // From the folder list, Enter syncs the folder and enters snippet mode. In snippet
                // mode it uses the selected snippet, except a non-text snippet aimed at a
                // text-only target, which returns before e.Handled is set.
                case VirtualKey.Enter:


                    if (isFolderListFocused && !_isSnippetSelectionMode)
                    {
                        SyncFolderSelection();
                        EnterSnippetSelectionMode();
                    }
                    else if (isSnippetListFocused
                             && _isSnippetSelectionMode
                             && ViewModel.SelectedSnippet != null)
                    {





                        bool isTargetTextOnly = ViewModel.IsTargetTextOnly;

                        bool isNonTextSnippet = isTargetTextOnly
                            && ViewModel.SelectedSnippet.SnippetType
                                is SnippetType.Image or SnippetType.File or SnippetType.Folder;

                        if (isNonTextSnippet)
                        {
                            return;
                        }

                        // The list is disabled while the command runs so repeated Enter presses
                        // cannot act on it, and the finally block re-enables it even if the
                        // command throws.
                        SnippetListView.IsEnabled = false;
                        try
                        {
                            ViewModel.UseSnippetCommand.Execute(ViewModel.SelectedSnippet);
                        }
                        finally
                        {
                            SnippetListView.IsEnabled = true;
                        }
                    }
                    e.Handled = true;
                    break;

                case VirtualKey.Right:


                    if (!_isSnippetSelectionMode)
                    {

                        SyncFolderSelection();



                        // Snippets must be loaded first, because EnterSnippetSelectionMode does
                        // nothing when the snippet count is 0.
                        ViewModel.LoadSnippets();

                        EnterSnippetSelectionMode();
                    }
                    else if (!isSnippetListFocused)
                    {
                        SnippetListView.Focus(FocusState.Programmatic);
                    }
                    e.Handled = true;
                    break;

                case VirtualKey.Left:
                    HandleLeftKey(isFolderListFocused, isSnippetListFocused);
                    e.Handled = true;
                    break;


                // Every digit key is marked handled, even when no item exists at that position.
                case VirtualKey.Number0:
                case VirtualKey.NumberPad0:
                case VirtualKey.Number1:
                case VirtualKey.NumberPad1:
                case VirtualKey.Number2:
                case VirtualKey.NumberPad2:
                case VirtualKey.Number3:
                case VirtualKey.NumberPad3:
                case VirtualKey.Number4:
                case VirtualKey.NumberPad4:
                case VirtualKey.Number5:
                case VirtualKey.NumberPad5:
                case VirtualKey.Number6:
                case VirtualKey.NumberPad6:
                case VirtualKey.Number7:
                case VirtualKey.NumberPad7:
                case VirtualKey.Number8:
                case VirtualKey.NumberPad8:
                case VirtualKey.Number9:
                case VirtualKey.NumberPad9:
                    HandleNumberKey(e.Key, isFolderListFocused, isSnippetListFocused);
                    e.Handled = true;
                    break;

                case VirtualKey.Escape:
                    HandleEscapeKey();
                    e.Handled = true;
                    break;
            }
        }









        /// <summary>
        /// Combines two digits typed in the same list within the interval (settings value, default
        /// 300 ms, clamped to 100–1000). Typing 1 then 2 quickly selects 12, which is index 11.
        /// Typing 1 and waiting lets the timer commit 1, which is index 0. A digit typed in the
        /// other list within the interval stops the timer, so the earlier pending digit is dropped
        /// and the new one becomes pending.
        /// </summary>
        private void HandleNumberKey(VirtualKey key, bool isFolderListFocused, bool isSnippetListFocused)
        {
            int digit = KeyToDigit(key);
            if (digit < 0) return;

            var setting = App.GetService<ISettingsService>();
            int intervalMs = Math.Clamp(setting?.Settings.DoubleDigitInputInterval ?? 300, 100, 1000);

            var now = DateTime.Now;


            if (_firstDigit >= 0
                && (now - _firstDigitTime).TotalMilliseconds <= intervalMs
                && _firstDigitIsFolderList == isFolderListFocused
                && _firstDigitIsSnippetList == isSnippetListFocused)
            {

                _digitTimer?.Stop();

                // For example, a pending 3 followed by 5 gives 35. The pending digit is cleared
                // before applying, so a third key starts a new number.
                int doubleDigit = _firstDigit * 10 + digit;
                _firstDigit = -1;


                ApplyNumberSelection(doubleDigit, isFolderListFocused, isSnippetListFocused);
            }
            else
            {

                _firstDigit = digit;
                _firstDigitTime = now;
                _firstDigitIsFolderList = isFolderListFocused;
                _firstDigitIsSnippetList = isSnippetListFocused;




                _digitTimer?.Stop();
                _digitTimer = DispatcherQueue.CreateTimer();
                _digitTimer.Interval = TimeSpan.FromMilliseconds(intervalMs);
                _digitTimer.IsRepeating = false;
                _digitTimer.Tick += (s, e) =>
                {
                    if (_firstDigit >= 0)
                    {
                        // The pending state is copied and cleared before applying, so the
                        // selection runs with the focus context from when the digit was typed.
                        int savedDigit = _firstDigit;
                        bool savedFolder = _firstDigitIsFolderList;
                        bool savedSnippet = _firstDigitIsSnippetList;
                        _firstDigit = -1;

                        ApplyNumberSelection(savedDigit, savedFolder, savedSnippet);
                    }
                };
                _digitTimer.Start();
            }
        }




        /// <summary>
        /// Maps 0 to index 9, so 0 is the tenth item, and any other number n to index n - 1. Both
        /// 10 and a lone 0 reach index 9, and 00 combines to 0, which also reaches index 9.
        /// Out-of-range numbers do nothing. The list must match the mode: folders outside snippet
        /// mode, snippets inside it.
        /// </summary>
        private void ApplyNumberSelection(int number, bool isFolderListFocused, bool isSnippetListFocused)
        {

            int targetIndex = (number == 0) ? 9 : (number - 1);

            if (isFolderListFocused && !_isSnippetSelectionMode)
            {
                if (targetIndex >= 0 && targetIndex < ViewModel.Folders.Count)
                {
                    FolderListView.SelectedIndex = targetIndex;
                    ViewModel.SelectedFolder = ViewModel.Folders[targetIndex];
                }
            }
            else if (isSnippetListFocused && _isSnippetSelectionMode)
            {
                if (targetIndex >= 0 && targetIndex < ViewModel.Snippets.Count)
                {
                    var snippet = ViewModel.Snippets[targetIndex];
                    SnippetListView.SelectedIndex = targetIndex;
                    ViewModel.SelectedSnippet = snippet;


                    var autoPasteSetting = App.GetService<ISettingsService>();
                    // Without a settings service, auto-paste defaults to on, so a digit both
                    // selects and uses the snippet.
                    bool autoPaste = autoPasteSetting?.Settings.AutoPasteOnNumberKey ?? true;
                    if (autoPaste)
                    {
                        ViewModel.UseSnippetCommand.Execute(snippet);
                    }
                }
            }
        }

        /// <summary>
        /// Top-row and numpad keys map to the same digit. Any other key gives -1, which
        /// HandleNumberKey rejects.
        /// </summary>
        private static int KeyToDigit(VirtualKey key) => key switch
        {
            VirtualKey.Number0 or VirtualKey.NumberPad0 => 0,
            VirtualKey.Number1 or VirtualKey.NumberPad1 => 1,
            VirtualKey.Number2 or VirtualKey.NumberPad2 => 2,
            VirtualKey.Number3 or VirtualKey.NumberPad3 => 3,
            VirtualKey.Number4 or VirtualKey.NumberPad4 => 4,
            VirtualKey.Number5 or VirtualKey.NumberPad5 => 5,
            VirtualKey.Number6 or VirtualKey.NumberPad6 => 6,
            VirtualKey.Number7 or VirtualKey.NumberPad7 => 7,
            VirtualKey.Number8 or VirtualKey.NumberPad8 => 8,
            VirtualKey.Number9 or VirtualKey.NumberPad9 => 9,
            _ => -1
        };

        /// <summary>
        /// Does nothing without a selected folder or with an empty snippet list. Otherwise it
        /// clears the snippet selection so no item starts selected, expands the panel, reports
        /// level 2, and moves keyboard focus to the snippet list after 100 ms so the expanded panel
        /// can lay out first.
        /// </summary>
        private void EnterSnippetSelectionMode()
        {
            try
            {

                if (ViewModel.SelectedFolder == null)
                {

                    return;
                }

                if (ViewModel.Snippets.Count == 0)
                {

                    return;
                }

                _isSnippetSelectionMode = true;


                ViewModel.SelectedSnippet = null;
                SnippetListView.SelectedIndex = -1;



                ViewModel.ExpandPanel();


                App.MainWindow?.SetNavigationLevel(2);



                var timer = DispatcherQueue.CreateTimer();
                timer.Interval = TimeSpan.FromMilliseconds(100);
                timer.Tick += (s, e) =>
                {
                    timer.Stop();


                    SnippetListView.Focus(FocusState.Keyboard);
                };
                timer.Start();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// True when the focused element is the given element or has it among its visual ancestors.
        /// The walk stops after about 100 parents and then reports false.
        /// </summary>
        private bool IsFocusWithin(UIElement element)
        {
            var focusedElement = FocusManager.GetFocusedElement(XamlRoot);
            if (focusedElement == null)
                return false;


            if (focusedElement == element)
                return true;


            if (focusedElement is DependencyObject depObj)
            {
                DependencyObject current = VisualTreeHelper.GetParent(depObj);
                int depth = 0;
                while (current != null)
                {
                    if (current == element)
                        return true;

                    current = VisualTreeHelper.GetParent(current);
                    depth++;


                    if (depth > 100) break;
                }
            }

            return false;
        }
    }
}
