/*
 * Binds the page's XAML elements to code when markup loads: each numeric connection id passed to
 * Connect either stores the element in a field, subscribes page handlers to its events, or does
 * both. Fields stay null until their id arrives, so any code that reads them before the markup has
 * connected that element sees null. Some ids wire handlers without storing anything, so one
 * handler can serve many elements, and several handlers are shared between controls. The handlers
 * themselves are declared on other parts of this partial class, and Connect only subscribes them.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Shapes;
using Postern.Core.Commands;

namespace Postern.App.Views;

public sealed partial class MailPage : UserControl, ICommandContext, IComponentConnector
{
    /// <summary>
    /// Each field from here down is assigned only when Connect receives its matching id, and stays
    /// null until then.
    /// </summary>
    private Grid RootGrid;
    /// <summary>
    /// ListRow and ReaderRow are RowDefinition objects rather than visual elements, so code holding
    /// them works with the root grid's row sizing, not with a child control.
    /// </summary>
    private RowDefinition ListRow;
    private RowDefinition ReaderRow;
    /// <summary>
    /// ConnectionBar, ReaderErrorBar, WarningBar, ScreenerBar, FailedBanner and UndoBar are all
    /// InfoBar controls kept as separate fields, so each can be shown or hidden on its own.
    /// </summary>
    private InfoBar ConnectionBar;
    private Grid NavPane;
    private Grid ListPane;
    private Grid ReaderPane;
    private Grid Reader;
    private StackPanel ReaderFailed;
    private StackPanel ReaderEmpty;
    private TextBlock ReaderEmptyText;
    private TextBlock ReaderFailedSubject;
    private InfoBar ReaderErrorBar;
    private Button ReaderErrorRetry;
    private ListView MessageList;
    private StackPanel SendingList;
    private Grid ReplyBar;
    private Grid InlineHost;
    private Grid BodyArea;
    private StackPanel BodyMessagePanel;
    private ContentControl BodySkeleton;
    /// <summary>
    /// Body is a WebView2 that Connect only stores; no WebView2 events are subscribed here.
    /// </summary>
    private WebView2 Body;
    private StackPanel BodySkeletonBars;
    private TextBlock BodyMessage;
    private Button BodyRetry;
    private Button ReplyBarMain;
    private Button ReplyBarAlt;
    private Button ReplyBarForward;
    private FontIcon ReplyBarAltIcon;
    private TextBlock ReplyBarAltText;
    private TextBlock ReplyBarText;
    private Border ReplyBarKeys;
    private TextBlock ReplyBarKeysText;
    private InfoBar WarningBar;
    private Border ImagesBar;
    private Grid AttachmentsArea;
    private ListView AttachmentThumbs;
    private TextBlock AttachmentsTitle;
    private HyperlinkButton SaveAllButton;
    private ListView Attachments;
    private ContentPresenter ImagesContent;
    /// <summary>
    /// MsgAvatar and AccountAvatar use the same AvatarView type in two places: the open message's
    /// header and the account button.
    /// </summary>
    private AvatarView MsgAvatar;
    private TextBlock MsgDate;
    private Button MsgReply;
    private Button MsgMore;
    private TextBlock MsgFrom;
    private TextBlock MsgTo;
    private TextBlock ReaderSubject;
    private Button AiSummarize;
    private Border AiSummary;
    private InfoBar ScreenerBar;
    private Border InviteCard;
    private ProgressRing AiSummaryRing;
    private TextBlock AiSummaryText;
    private HyperlinkButton AiSummaryRetry;
    private Border ReaderMailboxChip;
    private TextBlock ReaderCount;
    private ItemsControl ReaderChips;
    private TextBlock ReaderMailbox;
    private Button ReaderBack;
    private CommandBar ReaderBar;
    private TextBlock ReaderPos;
    private Button ReaderNewer;
    private Button ReaderOlder;
    private FontIcon ReaderOlderIcon;
    /// <summary>
    /// ReaderOlderIcon and ReaderOlderRing are stored as a pair next to the ReaderOlder button;
    /// Connect does not decide which of them is visible.
    /// </summary>
    private ProgressRing ReaderOlderRing;
    private Grid ListHeader;
    private InfoBar FailedBanner;
    private Grid BulkHeader;
    private ListView ThreadList;
    private StackPanel ListEmpty;
    private ListView SpecialList;
    /// <summary>
    /// ListBusy, ListEmptyProgress and ListMoreRing are three separate progress indicators for the
    /// list area, each stored in its own field.
    /// </summary>
    private ProgressRing ListBusy;
    private InfoBar UndoBar;
    private Button UndoButton;
    private ProgressBar ListEmptyProgress;
    private FontIcon ListEmptyIcon;
    private TextBlock ListEmptyText;
    private TextBlock ListEmptyBody;
    private Button ListEmptyAction;
    private StackPanel ListMore;
    private ProgressRing ListMoreRing;
    private TextBlock ListMoreText;
    private Button ListMoreRetry;
    private CommandBar BulkBar;
    private TextBlock BulkCount;
    private HyperlinkButton BulkSelectAll;
    private Button FilterChip;
    private StackPanel Spectrum;
    private SelectorBar SplitTabs;
    private Button SelectButton;
    private Button RefreshButton;
    private TextBlock ListTitle;
    private TextBlock ListSubtitle;
    /// <summary>
    /// FilterChipDot is a Shapes.Ellipse, which is why the Microsoft.UI.Xaml.Shapes namespace is
    /// imported.
    /// </summary>
    private Ellipse FilterChipDot;
    private TextBlock FilterChipText;
    private Button NewMessageButton;
    private ListView NavList;
    private Button RuleQueueLink;
    private Button UpdateLink;
    private Grid SyncStatus;
    private Button AccountButton;
    private AvatarView AccountAvatar;
    private TextBlock AccountName;
    private TextBlock AccountHub;
    /// <summary>
    /// SyncStatusBar is a ProgressBar, unlike the ProgressRing fields above.
    /// </summary>
    private ProgressBar SyncStatusBar;
    private TextBlock SyncStatusText;
    private TextBlock SyncStatusPercent;
    private TextBlock RuleQueueCount;

    /// <summary>Binds the page's named controls and hooks their events to the page's handlers.</summary>
    public void Connect(int connectionId, object target)
    {
        // An id with no case here falls through the switch and is ignored. A cast that does not
        // match the element's real type throws InvalidCastException instead of skipping the
        // element.
        switch (connectionId)
        {
            // Ids 35 and 57 are two elements that both get the same hover handlers and are not
            // stored in any field, so nothing in the page can reach them later through a field.
            case 35:
            case 57:
            {
                var row = (Grid)target;
                row.PointerEntered += OnRowPointerEntered;
                row.PointerExited += OnRowPointerExited;
                // PointerCanceled is sent to the exit handler, so a pointer that is cancelled
                // while over the row is treated the same as one that left it.
                row.PointerCanceled += OnRowPointerExited;
                break;
            }
            // These ten ids all share OnRowQuickAction and none is stored. Connect records nothing
            // that tells them apart, so any per-button behaviour has to come from the sender
            // passed to the handler.
            case 42:
            case 43:
            case 44:
            case 45:
            case 46:
            case 60:
            case 61:
            case 62:
            case 63:
            case 64:
                ((Button)target).Click += OnRowQuickAction;
                break;
            // Ids 89 and 97 attach one Click handler each and keep no reference to the button.
            case 89:
                ((Button)target).Click += OnToggleMailbox;
                break;
            case 97:
                ((Button)target).Click += OnNavSectionAction;
                break;
            // Ids 98 to 100 are KeyboardAccelerator objects, not controls, and expose Invoked
            // rather than Click. No reference to them is kept, so the shortcuts can be reached
            // only through their handlers.
            case 98:
                ((KeyboardAccelerator)target).Invoked += OnFindAccelerator;
                break;
            case 99:
                ((KeyboardAccelerator)target).Invoked += OnRefreshAccelerator;
                break;
            case 100:
                ((KeyboardAccelerator)target).Invoked += OnNewMessageAccelerator;
                break;
            // Ids 101 onward mostly store one named element each. Where a case also subscribes a
            // handler, the field is assigned first so the subscription goes through the stored
            // reference.
            case 101:
                RootGrid = (Grid)target;
                break;
            case 102:
                ListRow = (RowDefinition)target;
                break;
            case 103:
                ReaderRow = (RowDefinition)target;
                break;
            case 104:
                ConnectionBar = (InfoBar)target;
                break;
            case 105:
                NavPane = (Grid)target;
                break;
            case 106:
                ListPane = (Grid)target;
                break;
            case 107:
                ReaderPane = (Grid)target;
                break;
            case 108:
                Reader = (Grid)target;
                break;
            case 109:
                ReaderFailed = (StackPanel)target;
                break;
            case 110:
                ReaderEmpty = (StackPanel)target;
                break;
            case 111:
                ReaderEmptyText = (TextBlock)target;
                break;
            case 112:
                ReaderFailedSubject = (TextBlock)target;
                break;
            case 113:
                ReaderErrorBar = (InfoBar)target;
                break;
            // The retry button in the reader's error bar is both stored and wired, so code can
            // change its state and still receive its clicks.
            case 114:
                ReaderErrorRetry = (Button)target;
                ReaderErrorRetry.Click += OnReaderRetry;
                break;
            // MessageList reports selection changes and context-menu requests through separate
            // handlers, and both are subscribed on the same call.
            case 115:
                MessageList = (ListView)target;
                MessageList.SelectionChanged += OnMessageSelectionChanged;
                MessageList.ContextRequested += OnMessageContextRequested;
                break;
            case 116:
                SendingList = (StackPanel)target;
                break;
            case 117:
                ReplyBar = (Grid)target;
                break;
            case 118:
                InlineHost = (Grid)target;
                break;
            // BodyArea's SizeChanged fires whenever its layout size changes, including its first
            // layout, so OnBodySizeChanged may run before any message body is shown.
            case 119:
                BodyArea = (Grid)target;
                BodyArea.SizeChanged += OnBodySizeChanged;
                break;
            case 120:
                BodyMessagePanel = (StackPanel)target;
                break;
            case 121:
                BodySkeleton = (ContentControl)target;
                break;
            case 122:
                // The skeleton placeholder, the WebView2 body and the message panel with its retry
                // button are stored separately, so each of these states of the body area can be
                // toggled on its own.
                Body = (WebView2)target;
                break;
            case 123:
                BodySkeletonBars = (StackPanel)target;
                break;
            case 124:
                BodyMessage = (TextBlock)target;
                break;
            case 125:
                BodyRetry = (Button)target;
                BodyRetry.Click += OnBodyRetry;
                break;
            case 126:
                // The three reply-bar buttons each have their own Click handler. The alternate
                // button's icon and text are stored as well, so its look can change without
                // rewiring the button.
                ReplyBarMain = (Button)target;
                ReplyBarMain.Click += OnReplyBarMain;
                break;
            case 127:
                ReplyBarAlt = (Button)target;
                ReplyBarAlt.Click += OnReplyBarAlt;
                break;
            case 128:
                ReplyBarForward = (Button)target;
                ReplyBarForward.Click += OnReplyBarForward;
                break;
            case 129:
                ReplyBarAltIcon = (FontIcon)target;
                break;
            case 130:
                ReplyBarAltText = (TextBlock)target;
                break;
            case 131:
                ReplyBarText = (TextBlock)target;
                break;
            case 132:
                ReplyBarKeys = (Border)target;
                break;
            case 133:
                ReplyBarKeysText = (TextBlock)target;
                break;
            case 134:
                WarningBar = (InfoBar)target;
                break;
            case 135:
                ImagesBar = (Border)target;
                break;
            case 136:
                AttachmentsArea = (Grid)target;
                break;
            // ItemClick on a ListView fires only when the list has IsItemClickEnabled set, and
            // Connect does not set it, so OnAttachmentClick depends on the markup enabling it.
            case 137:
                AttachmentThumbs = (ListView)target;
                AttachmentThumbs.ItemClick += OnAttachmentClick;
                // DragItemsStarting lets attachments be dragged out of the list, and
                // ContextRequested opens their context menu.
                AttachmentThumbs.DragItemsStarting += OnAttachmentDragStarting;
                AttachmentThumbs.ContextRequested += OnAttachmentContextRequested;
                break;
            case 138:
                AttachmentsTitle = (TextBlock)target;
                break;
            case 139:
                SaveAllButton = (HyperlinkButton)target;
                SaveAllButton.Click += OnSaveAllAttachments;
                break;
            case 140:
                // Attachments gets exactly the same three handlers as AttachmentThumbs, so any
                // change to OnAttachmentClick, OnAttachmentDragStarting or
                // OnAttachmentContextRequested affects both lists.
                Attachments = (ListView)target;
                Attachments.ItemClick += OnAttachmentClick;
                Attachments.DragItemsStarting += OnAttachmentDragStarting;
                Attachments.ContextRequested += OnAttachmentContextRequested;
                break;
            case 141:
                ImagesContent = (ContentPresenter)target;
                break;
            // The images-bar close button is wired but not stored; only the bar itself (ImagesBar)
            // and its content presenter are kept.
            case 142:
                ((Button)target).Click += OnHideImagesBar;
                break;
            case 143:
                MsgAvatar = (AvatarView)target;
                break;
            case 144:
                MsgDate = (TextBlock)target;
                break;
            case 145:
                // MsgReply and MsgMore are stored as well as wired, unlike the anonymous row
                // buttons above, so the page can reach them directly.
                MsgReply = (Button)target;
                MsgReply.Click += OnReplyMessage;
                break;
            case 146:
                MsgMore = (Button)target;
                MsgMore.Click += OnMessageMore;
                break;
            case 147:
                MsgFrom = (TextBlock)target;
                break;
            case 148:
                MsgTo = (TextBlock)target;
                break;
            case 149:
                ReaderSubject = (TextBlock)target;
                break;
            // AiSummarize and AiSummaryRetry both subscribe OnAiSummarize, so retrying after a
            // failed summary runs the same path as the first request.
            case 150:
                AiSummarize = (Button)target;
                AiSummarize.Click += OnAiSummarize;
                break;
            case 151:
                AiSummary = (Border)target;
                break;
            case 152:
                ScreenerBar = (InfoBar)target;
                break;
            case 153:
                InviteCard = (Border)target;
                break;
            // The dismiss button for the summary is wired without a field. AiSummaryRing and
            // AiSummaryText are stored so the summary card can show progress or text.
            case 154:
                ((Button)target).Click += OnAiDismiss;
                break;
            case 155:
                AiSummaryRing = (ProgressRing)target;
                break;
            case 156:
                AiSummaryText = (TextBlock)target;
                break;
            case 157:
                AiSummaryRetry = (HyperlinkButton)target;
                AiSummaryRetry.Click += OnAiSummarize;
                break;
            case 158:
                ReaderMailboxChip = (Border)target;
                break;
            case 159:
                ReaderCount = (TextBlock)target;
                break;
            case 160:
                ReaderChips = (ItemsControl)target;
                // ReaderChips is an ItemsControl, so it shows items without selection and exposes
                // no selection event to subscribe.
                break;
            case 161:
                ReaderMailbox = (TextBlock)target;
                break;
            case 162:
                ReaderBack = (Button)target;
                ReaderBack.Click += OnReaderBack;
                break;
            case 163:
                ReaderBar = (CommandBar)target;
                break;
            case 164:
                ReaderPos = (TextBlock)target;
                break;
            // ReaderNewer and ReaderOlder each get their own handler and move through messages in
            // opposite directions. ReaderPos is stored separately to show the current position.
            case 165:
                ReaderNewer = (Button)target;
                ReaderNewer.Click += OnReaderNewer;
                break;
            case 166:
                ReaderOlder = (Button)target;
                ReaderOlder.Click += OnReaderOlder;
                break;
            case 167:
                ReaderOlderIcon = (FontIcon)target;
                break;
            case 168:
                ReaderOlderRing = (ProgressRing)target;
                break;
            case 169:
                ListHeader = (Grid)target;
                break;
            case 170:
                FailedBanner = (InfoBar)target;
                break;
            case 171:
                BulkHeader = (Grid)target;
                break;
            case 172:
                // ThreadList is the busiest list: it is wired for selection, context menus,
                // dragging items out, and ContainerContentChanging, which fires as item containers
                // are prepared or recycled during virtualization.
                ThreadList = (ListView)target;
                ThreadList.SelectionChanged += OnThreadSelectionChanged;
                ThreadList.ContextRequested += OnThreadContextRequested;
                ThreadList.DragItemsStarting += OnThreadDragStarting;
                ThreadList.ContainerContentChanging += OnThreadContainerChanging;
                break;
            case 173:
                ListEmpty = (StackPanel)target;
                break;
            case 174:
                // Like the attachment lists, SpecialList relies on ItemClick, which needs
                // IsItemClickEnabled from the markup.
                SpecialList = (ListView)target;
                SpecialList.ItemClick += OnSpecialItemClick;
                SpecialList.ContextRequested += OnSpecialContextRequested;
                break;
            case 175:
                ListBusy = (ProgressRing)target;
                break;
            case 176:
                UndoBar = (InfoBar)target;
                break;
            // UndoButton is stored and wired separately from UndoBar, so the bar can be shown or
            // hidden without touching the button's subscription.
            case 177:
                UndoButton = (Button)target;
                UndoButton.Click += OnUndoClick;
                break;
            case 178:
                ListEmptyProgress = (ProgressBar)target;
                break;
            case 179:
                ListEmptyIcon = (FontIcon)target;
                break;
            case 180:
                ListEmptyText = (TextBlock)target;
                break;
            case 181:
                ListEmptyBody = (TextBlock)target;
                break;
            case 182:
                // ListEmptyAction is the one interactive part of the empty-list panel. The icon,
                // title, body text and progress bar next to it are only stored.
                ListEmptyAction = (Button)target;
                ListEmptyAction.Click += OnEmptyAction;
                break;
            case 183:
                ListMore = (StackPanel)target;
                break;
            case 184:
                ListMoreRing = (ProgressRing)target;
                break;
            case 185:
                ListMoreText = (TextBlock)target;
                break;
            // ListMoreRetry calls OnRetryPage, while ListMoreRing and ListMoreText are kept for
            // the loading and failed states of the list footer.
            case 186:
                ListMoreRetry = (Button)target;
                ListMoreRetry.Click += OnRetryPage;
                break;
            case 187:
                BulkBar = (CommandBar)target;
                break;
            // The clear-selection button in the bulk bar is wired without a field, while BulkCount
            // and BulkSelectAll are stored next to it.
            case 188:
                ((Button)target).Click += OnClearSelection;
                break;
            case 189:
                BulkCount = (TextBlock)target;
                break;
            case 190:
                BulkSelectAll = (HyperlinkButton)target;
                BulkSelectAll.Click += OnBulkSelectAll;
                break;
            // The review-failed button gets only a Click handler. FailedBanner, the InfoBar it
            // sits near, was stored under id 170.
            case 191:
                ((Button)target).Click += OnReviewFailed;
                break;
            case 192:
                // A click on FilterChip runs OnClearMailboxFilter. Its dot and text are stored
                // under ids 199 and 200 so the chip's look can be updated.
                FilterChip = (Button)target;
                FilterChip.Click += OnClearMailboxFilter;
                break;
            case 193:
                Spectrum = (StackPanel)target;
                break;
            case 194:
                // SplitTabs is a SelectorBar, whose SelectionChanged fires when the selected tab
                // item changes.
                SplitTabs = (SelectorBar)target;
                SplitTabs.SelectionChanged += OnSplitTabChanged;
                break;
            case 195:
                SelectButton = (Button)target;
                SelectButton.Click += OnSelectMode;
                break;
            case 196:
                RefreshButton = (Button)target;
                RefreshButton.Click += OnRefresh;
                break;
            case 197:
                ListTitle = (TextBlock)target;
                break;
            case 198:
                ListSubtitle = (TextBlock)target;
                break;
            case 199:
                FilterChipDot = (Ellipse)target;
                break;
            case 200:
                FilterChipText = (TextBlock)target;
                break;
            case 201:
                NewMessageButton = (Button)target;
                NewMessageButton.Click += OnNewMessage;
                break;
            case 202:
                // NavList takes drag-over and drop events, so items dragged from ThreadList or
                // elsewhere can be dropped onto navigation entries.
                NavList = (ListView)target;
                NavList.SelectionChanged += OnNavSelectionChanged;
                NavList.DragOver += OnNavDragOver;
                NavList.Drop += OnNavDrop;
                break;
            case 203:
                RuleQueueLink = (Button)target;
                RuleQueueLink.Click += OnRuleQueueLink;
                break;
            case 204:
                UpdateLink = (Button)target;
                UpdateLink.Click += OnRestartToUpdate;
                break;
            // SyncStatus, its progress bar and its two text blocks are only stored, with no
            // events, so sync progress is shown from code that sets them directly.
            case 205:
                SyncStatus = (Grid)target;
                break;
            // AccountButton is stored but has no Click handler here. Ids 210 to 213 are
            // MenuFlyoutItem entries wired one by one to settings, hub, logs and sign-out.
            case 206:
                AccountButton = (Button)target;
                break;
            case 207:
                AccountAvatar = (AvatarView)target;
                break;
            case 208:
                AccountName = (TextBlock)target;
                break;
            case 209:
                AccountHub = (TextBlock)target;
                break;
            case 210:
                ((MenuFlyoutItem)target).Click += OnOpenSettings;
                break;
            case 211:
                ((MenuFlyoutItem)target).Click += OnOpenHub;
                break;
            case 212:
                ((MenuFlyoutItem)target).Click += OnOpenLogs;
                break;
            case 213:
                ((MenuFlyoutItem)target).Click += OnSignOut;
                break;
            case 214:
                SyncStatusBar = (ProgressBar)target;
                break;
            case 215:
                SyncStatusText = (TextBlock)target;
                break;
            case 216:
                SyncStatusPercent = (TextBlock)target;
                break;
            case 217:
                RuleQueueCount = (TextBlock)target;
                break;
            // The pick-a-time panel and the attachment preview (MailPage.g.i.cs holds their fields).
            case 218:
                // Ids 218 to 228 assign fields that are not declared in the list above. PickClose
                // is only stored, with no handler here, while the preview close button under id
                // 228 is wired but not stored.
                PickPanel = (Grid)target;
                break;
            case 219:
                PickTitle = (TextBlock)target;
                break;
            case 220:
                PickRows = (StackPanel)target;
                break;
            case 221:
                PickClose = (Button)target;
                break;
            case 222:
                // WhenPrimary is cast to FilledCircularButton, so the element with id 222 must be
                // of that type or the cast throws.
                WhenPrimary = (FilledCircularButton)target;
                break;
            case 223:
                PreviewPanel = (Grid)target;
                break;
            case 224:
                // PreviewImage, PreviewText, PreviewNote and PreviewFileName are kept as separate
                // fields, so the preview panel can show an image, text or a note, together with
                // the file name.
                PreviewImage = (Image)target;
                break;
            case 225:
                PreviewText = (TextBlock)target;
                break;
            case 226:
                PreviewNote = (TextBlock)target;
                break;
            case 227:
                PreviewFileName = (TextBlock)target;
                break;
            case 228:
                ((Button)target).Click += OnPreviewClose;
                break;
        }
    }
}
