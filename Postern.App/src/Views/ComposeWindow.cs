/*
 * Builds the compose window's whole interface in code and connects it to the draft logic kept in
 * other parts of the class. BuildLayout fills the shared root grid with a title bar, a toolbar, a
 * status area and an edit card, and it sets up drag-and-drop attaching. WireEvents then routes
 * edits, clicks and editor events to draft handlers such as Touch, SendAsync and UploadAsync.
 * Inline mode (IsInline) changes the result: the title bar is hidden, its status text moves into
 * the toolbar, and some padding and margins get smaller. ShowCc and ShowBcc switch the optional
 * recipient rows on and off.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using WinRT.Interop;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Postern.App.Services;
using Postern.App.Views.Compose;
using Postern.App.Views.Settings;
using Windows.ApplicationModel.DataTransfer;
using Windows.System;

namespace Postern.App.Views;

// New message / reply / forward / edit draft: layout and event wiring.
public sealed partial class ComposeWindow
{
    private void BuildLayout()
    {
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });          // title bar
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });          // toolbar
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });          // status
        // The star row gets all height the three auto rows leave over, so only the card grows when
        // the window is resized.
        _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // editing area

        _titleBar.Padding = new Thickness(16, 0, 0, 0);
        _titleBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _titleBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _titleBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var icon = new Image { Width = 16, Height = 16, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
        // A failed image load is swallowed, so the title bar is still built, with an empty
        // 16-pixel icon.
        try { icon.Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri("ms-appx:///Assets/Postern-256.png")); }
        catch { }
        _titleBar.Children.Add(icon);
        _titleText.Style = SettingsUi.StyleRes("CaptionTextBlockStyle");
        _titleText.Text = "New message";
        Id(_titleText, "ComposeTitle");
        Grid.SetColumn(_titleText, 1);
        _titleBar.Children.Add(_titleText);
        Id(_status, "ComposeStatus");
        // Polite means screen readers announce changes to the status text once current speech
        // ends, without cutting it off.
        AutomationProperties.SetLiveSetting(_status, AutomationLiveSetting.Polite);
        _brushes.Set(_status, TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        Grid.SetColumn(_status, 2);
        _titleBar.Children.Add(_status);
        _root.Children.Add(_titleBar);
        if (IsInline) _titleBar.Visibility = Visibility.Collapsed;

        // Inline, the toolbar gets 8 pixels above and below; windowed, it gets none above (the
        // title bar is there) and 10 below.
        var toolbar = new Grid { Padding = new Thickness(12, IsInline ? 8 : 0d, 12, IsInline ? 8 : 10d), ColumnSpacing = 4 };
        toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var sendGroup = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        var accent = SettingsUi.StyleRes("AccentButtonStyle");  // Send and the send-later arrow share the accent style
        _send.Style = accent;
        _send.Content = IconText("\uE724", "Send");
        _send.Padding = new Thickness(14, 6, 14, 6);
        // Send keeps only its left corners rounded and the arrow only its right ones, so the pair
        // reads as one rounded button split by the 1-pixel margin gap.
        _send.CornerRadius = new CornerRadius(4, 0, 0, 4);
        Id(_send, "ComposeSend", "Send");
        ToolTipService.SetToolTip(_send, "Send (Ctrl+Enter)");
        // A split-button look: the arrow segment opens the send-later menu.
        _sendLater.Style = accent;
        _sendLater.Content = Icon("\uE70D", 10);
        _sendLater.Padding = new Thickness(8, 6, 8, 6);
        _sendLater.CornerRadius = new CornerRadius(0, 4, 4, 0);
        _sendLater.Margin = new Thickness(1, 0, 8, 0);
        _sendLater.VerticalAlignment = VerticalAlignment.Stretch; // the arrow segment fills Send's height, like a split button
        Id(_sendLater, "ComposeSendLater", "Send later");
        ToolTipService.SetToolTip(_sendLater, "Send later");
        sendGroup.Children.Add(_send);
        sendGroup.Children.Add(_sendLater);
        var attach = Subtle(IconText("\uE723", "Attach"), "ComposeAttach", "Attach files", "Attach files (Ctrl+Shift+A)");
        // The returned task is not awaited, so the click returns at once while the picker runs.
        attach.Click += (_, _) => PickAttachmentsAsync();
        sendGroup.Children.Add(attach);
        var photo = Subtle(Icon("\uE91B", 14), "ComposePicture", "Insert a picture", "Insert a picture");
        photo.Click += (_, _) => PickPictureAsync();
        sendGroup.Children.Add(photo);
        // Templates: a dropdown of canned messages.
        _templatesButton.Flyout = new MenuFlyout { Placement = FlyoutPlacementMode.BottomEdgeAlignedLeft };
        sendGroup.Children.Add(_templatesButton);
        _aiButton.Click += (_, _) => ShowAiMenu(_aiButton);
        sendGroup.Children.Add(_aiButton);
        _remind.Content = IconText("\uEA8F", "Remind me");
        _remind.Background = Ui.Transparent;
        _remind.BorderThickness = new Thickness(0);
        Id(_remind, "ComposeRemind", "Remind me if nobody replies");
        ToolTipService.SetToolTip(_remind, "Remind me if nobody replies");
        sendGroup.Children.Add(_remind);
        toolbar.Children.Add(sendGroup);
        var right = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        if (IsInline)
        {
            // _status already has the title bar as its parent, and an element can have only one
            // parent, so it must be removed before it goes into the right-hand panel.
            _titleBar.Children.Remove(_status);
            _status.Margin = new Thickness(0, 0, 8, 0);
            right.Children.Add(_status);
        }

        var discard = Subtle(Icon("\uE74D", 14), "ComposeDiscard", "Discard draft", "Discard draft");
        discard.Click += (_, _) => DiscardAsync();
        right.Children.Add(discard);
        var more = Subtle(Icon("\uE712", 14), "ComposeMore", "More options", "More options");
        more.Click += (_, _) => ShowMoreMenu(more);
        right.Children.Add(more);
        Grid.SetColumn(right, 2);
        toolbar.Children.Add(right);
        Grid.SetRow(toolbar, 1);
        _root.Children.Add(toolbar);

        Id(_info, "ComposeInfo");
        Id(_restoredBar, "ComposeRestored");
        _restoredBar.Message = "Picked up where you left off: this message was still open when Postern was last closed.";
        var restoredOk = new Button { Content = "OK" };
        Id(restoredOk, "ComposeRestoredOk", "OK");
        // The bar only closes; nothing else changes.
        restoredOk.Click += (_, _) => _restoredBar.IsOpen = false;
        _restoredBar.ActionButton = restoredOk;
        var statusStack = new StackPanel();
        statusStack.Children.Add(_restoredBar);
        statusStack.Children.Add(_info);
        Grid.SetRow(statusStack, 2);
        _root.Children.Add(statusStack);

        // The edit card: sender, recipients, subject, attachments, format bar and body, one row each.
        var card = new Grid { Margin = new Thickness(12, 0, 12, IsInline ? 8 : 12), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1) };
        _brushes.Set(card, Panel.BackgroundProperty, "SolidBackgroundFillColorQuarternaryBrush");
        _brushes.Set(card, Grid.BorderBrushProperty, "CardStrokeColorDefaultBrush");
        // There are twelve row tags for the twelve Add calls below, in the same order, with "d"
        // marking divider rows. Only "editor" is star-sized, so adding or removing an Add call
        // without changing this list moves the stretching row to the wrong element.
        foreach (var tag in new[] { "from", "d", "to", "d", "cc", "bcc", "subject", "d", "attach", "hint", "format", "editor" })
        {
            card.RowDefinitions.Add(new RowDefinition { Height = tag == "editor" ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
        }

        int row = 0;
        void Add(UIElement element)
        {
            // Row is post-incremented, so the first element gets row 0 and the twelfth gets row
            // 11. Any element that is not a FrameworkElement would throw on the cast.
            Grid.SetRow((FrameworkElement)element, row++);
            card.Children.Add(element);
        }

        var fromRow = new Grid { Padding = new Thickness(16, 6, 8, 6), MinHeight = 44 };
        fromRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });
        fromRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var fromLabel = new TextBlock { Text = "From", VerticalAlignment = VerticalAlignment.Center };
        _brushes.Set(fromLabel, TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        fromRow.Children.Add(fromLabel);
        _from.Background = Ui.Transparent;
        _from.HorizontalAlignment = HorizontalAlignment.Left;
        _from.MaxWidth = 520;
        Id(_from, "ComposeFrom", "From");
        Grid.SetColumn(_from, 1);
        fromRow.Children.Add(_from);
        Add(fromRow);
        Add(Divider());

        Add(_to);
        Add(Divider());
        _ccRow.Children.Add(_cc);
        // The 1-pixel divider sits at the bottom of the cc row, inset 16 on the left, so it
        // disappears along with the row.
        _ccRow.Children.Add(new Border { Height = 1, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(16, 0, 0, 0) });
        // Index 1 is the border added just above; this holds only while _ccRow starts empty, with
        // _cc at index 0.
        _brushes.Set((Border)_ccRow.Children[1], Border.BackgroundProperty, "DividerStrokeColorDefaultBrush");
        _ccRow.Visibility = Visibility.Collapsed;
        Add(_ccRow);
        _bccRow.Children.Add(_bcc);
        _bccRow.Children.Add(new Border { Height = 1, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(16, 0, 0, 0) });
        _brushes.Set((Border)_bccRow.Children[1], Border.BackgroundProperty, "DividerStrokeColorDefaultBrush");
        _bccRow.Visibility = Visibility.Collapsed;
        Add(_bccRow);
        var subjectRow = _subjectRow;
        subjectRow.Padding = new Thickness(8, 4, 8, 4);
        subjectRow.MinHeight = 46;
        ThemeBrushes.Flat(_subject);
        Id(_subject, "ComposeSubject", "Subject");
        subjectRow.Children.Add(_subject);
        Add(subjectRow);
        _subjectDivider = Divider();
        Add(_subjectDivider);
        _attachRow.Padding = new Thickness(16, 8, 16, 8);
        Id(_attachList, "ComposeAttachments", "Attachments");
        _attachRow.Children.Add(_attachScroll);
        Add(_attachRow);
        Add(_originalHint);
        Add(FormatBar());
        var body = new Grid();
        body.Children.Add(_editor);
        // _loading shares the body cell with the editor and is added after it, so it draws on top
        // and covers the editor while it is shown.
        _loading.Children.Add(new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Spacing = 10,
            Children = { new ProgressRing { IsActive = true, Width = 28, Height = 28 }, new TextBlock { Text = "Opening the message…", HorizontalAlignment = HorizontalAlignment.Center } },
        });
        _brushes.Set(_loading, Panel.BackgroundProperty, "SolidBackgroundFillColorQuarternaryBrush");
        Id(_loading, "ComposeLoading");
        body.Children.Add(_loading);
        Add(body);
        Grid.SetRow(card, 3);
        _root.Children.Add(card);

        _root.AllowDrop = true;
        _root.DragOver += (_, e) =>
        {
            // Drags without files or folders are not accepted, so text or link drags get no drop
            // cursor here.
            if (!e.DataView.Contains(StandardDataFormats.StorageItems)) return;
            e.AcceptedOperation = DataPackageOperation.Copy;
            e.DragUIOverride.Caption = "Attach";
        };
        _root.Drop += async (_, e) =>
        {
            if (e.DataView.Contains(StandardDataFormats.StorageItems))
            {
                foreach (var item in await e.DataView.GetStorageItemsAsync())
                {
                    // Folders and files larger than MaxAttachmentBytes are skipped without a
                    // message. Each kept file is read fully into memory and uploaded in turn, each
                    // upload awaited before the next file starts.
                    if (item is not Windows.Storage.StorageFile f || new FileInfo(f.Path).Length > MaxAttachmentBytes) continue;
                    await UploadAsync(f.Name, Mime(f.Name), await File.ReadAllBytesAsync(f.Path), inline: false);
                }
            }
        };
    }

    /// <summary>
    /// Builds a flat toolbar button with a transparent background and no border, plus its
    /// automation id, accessible name and tooltip.
    /// </summary>
    private static Button Subtle(object content, string id, string name, string tip)
    {
        var b = new Button { Content = content, Background = Ui.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(10, 6, 10, 6) };
        Id(b, id, name);
        ToolTipService.SetToolTip(b, tip);
        return b;
    }

    private UIElement FormatBar()
    {
        // The bar holds the styling buttons.
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, Padding = new Thickness(10, 4, 10, 4) };
        Id(bar, "ComposeFormatBar", "Formatting");
        // The local helper adds every button it builds straight to the bar, each with a 15-pixel
        // icon; k is the shortcut text.
        void B(string c, string g, string n, string k, Action a) => bar.Children.Add(FormatButton(c, g, n, k, a, IconSize: 15));
        B("Bold", "\uE8DD", "Bold", "Ctrl+B", () => _editor.Toggle(FormatPen.Strong));
        B("Italic", "\uE8DB", "Italic", "Ctrl+I", () => _editor.Toggle(FormatPen.Em));
        B("Underline", "\uE8DC", "Underline", "Ctrl+U", () => _editor.Toggle(FormatPen.Underline));
        B("Strike", "\uEDE0", "Strikethrough", "", () => _editor.Toggle(FormatPen.Strike));
        bar.Children.Add(new Border { Width = 1, Height = 18, Background = Ui.Divider, Margin = new Thickness(6, 0, 6, 0) });
        B("Bullets", "\uE8FD", "Bulleted list", "", () => _editor.ToggleList(false));
        B("Numbers", "", "Numbered list", "", () => _editor.ToggleList(true));
        // Method groups are bound to the _editor instance present when the bar is built.
        B("Quote", "\uE9B2", "Quote", "", _editor.ToggleQuoteBlock);
        bar.Children.Add(new Border { Width = 1, Height = 18, Background = Ui.Divider, Margin = new Thickness(6, 0, 6, 0) });
        B("Link", "\uE71B", "Link", "Ctrl+K", OnLink);
        bar.Children.Add(FormatButton("Clear", "\uE75C", "Clear formatting", "", _editor.ClearFormatting, IconSize: 15));
        // FormatBar subscribes each time it runs, so calling it twice would run ApplyFormatState
        // twice for every editor state change.
        _editor.StateChanged += ApplyFormatState;
        var host = new Border { Child = bar, BorderThickness = new Thickness(0, 0, 0, 1) };
        _brushes.Set(host, Border.BorderBrushProperty, "DividerStrokeColorDefaultBrush");
        return host;
    }

    // Cc/Bcc rows stay hidden until opened; the matching show button hides while its row is visible.
    private void ShowCc(bool on, bool focus = false)
    {
        _ccRow.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        _showCc.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
        // Focusing is moved to a later dispatcher pass, so it runs after the row's new visibility
        // has been applied.
        if (focus) DispatcherQueue.TryEnqueue(_cc.FocusInput);
    }

    private void ShowBcc(bool on, bool focus = false)
    {
        _bccRow.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        _showBcc.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
        // Same as ShowCc, for the bcc row and its show button.
        if (focus) DispatcherQueue.TryEnqueue(_bcc.FocusInput);
    }

    // Wire up the draft behavior once the layout is built.
    private void WireEvents()
    {
        // Only To changes also start SmartFromAsync, which may change the sender; its task is not
        // awaited.
        _to.Changed += () => { Touch("to"); SmartFromAsync(); };
        _cc.Changed += () => Touch("cc");
        _bcc.Changed += () => Touch("bcc");
        // While _applying is set, code is filling the fields itself, so the change neither marks
        // the draft touched nor updates the title.
        _subject.TextChanged += (_, _) => { if (_applying) return; Touch("subject"); UpdateTitle(); };
        _from.SelectionChanged += (_, _) =>
        {
            // Only a ComboBoxItem whose Tag is a string address switches identity; other
            // selections are ignored, and programmatic ones are skipped through _applying.
            if (!_applying && _from.SelectedItem is ComboBoxItem { Tag: string address }) SwitchIdentity(address, byUser: true);
        };
        _send.Click += async (_, _) => await SendAsync();
        _sendLater.Click += (_, _) => ShowSendLaterMenu();
        _remind.Flyout = new MenuFlyout { Placement = FlyoutPlacementMode.BottomEdgeAlignedLeft };
        ((MenuFlyout)_remind.Flyout).Opening += (_, _) => BuildRemindMenu((MenuFlyout)_remind.Flyout);
        _editor.Changed += () => Touch("body");
        _editor.Command += c => OnEditorCommandAsync(c);
        _editor.FileAdded += f => UploadAsync(f.Name, f.ContentType, f.Data, f.Inline);
        _editor.FileTooLarge += name => ShowInfo($"{name} is too large to attach here (25 MB at most).", InfoBarSeverity.Warning);
        _editor.TemplateApplied += id =>
        {
            // A template id not in _templates is ignored, so no subject is applied for it.
            if (_templates.FirstOrDefault(t => t.Id == id) is { } hit) ApplyTemplateSubject(hit);
        };
        _session.SettingsChanged += OnSettingsChanged;
        // Unsubscribing on close keeps the session from calling OnSettingsChanged on a closed
        // window and from holding a reference to it.
        Closed += (_, _) => _session.SettingsChanged -= OnSettingsChanged;
        // With handledEventsToo set to true, OnKeyDown still sees keys that a child control such
        // as the editor or a TextBox already handled.
        _root.AddHandler(UIElement.KeyDownEvent, new KeyEventHandler(OnKeyDown), true);
    }

    /// <summary>
    /// Reads the live state of a key on the current thread, so a handler can check for example
    /// whether Ctrl is held during another key press.
    /// </summary>
    private static bool Down(VirtualKey k) => InputKeyboardSource.GetKeyStateForCurrentThread(k).HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);
}
