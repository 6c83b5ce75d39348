using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace Postern.App.Views;

/// <summary>
/// Brushes for mailbox tints given in hex, cached by their text so a list does not mint
/// a new one per row; and the date, size and people formats the rows share.
/// </summary>
internal static class Ui
{
    // Keyed by the trimmed text as given; a hit returns the same shared brush.
    private static readonly Dictionary<string, SolidColorBrush> Brushes = new();
    /// <summary>
    /// A single shared brush for rows that show no tint.
    /// </summary>
    public static readonly SolidColorBrush Transparent = new(Colors.Transparent);

    public static SolidColorBrush Brush(string hex)
    {
        // Null counts as empty, and the trimmed text is the cache key, so " #fff" and "#fff" share
        // one brush.
        hex = (hex ?? "").Trim();
        if (Brushes.TryGetValue(hex, out var b)) return b;
        // The fallback grey, kept when the text is neither three nor six hex digits after the '#'
        // is stripped.
        var c = Windows.UI.Color.FromArgb(255, 138, 143, 152);
        var h = hex.TrimStart('#');
        // Three digits widen to six by doubling each one, so "#1af" reads as "11aaff".
        if (h.Length == 3) h = string.Concat(h.Select(ch => $"{ch}{ch}"));
        // A six-digit value holds red in bits 16 to 23, green in 8 to 15 and blue in 0 to 7; the
        // byte casts keep only the low eight bits of each shift. For 0x3366CC that gives 51, 102
        // and 204.
        if (h.Length == 6 && uint.TryParse(h, System.Globalization.NumberStyles.HexNumber,
            System.Globalization.CultureInfo.InvariantCulture, out var rgb))
            c = Windows.UI.Color.FromArgb(255, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
        // Cached under the trimmed text, so a malformed or empty tint also caches its grey
        // fallback and later calls return the same brush.
        return Brushes[hex] = new SolidColorBrush(c);
    }

    /// <summary>A tint at a given opacity, fresh per caller.</summary>
    public static SolidColorBrush Brush(string hex, double opacity)
        => new(Brush(hex).Color) { Opacity = opacity };

    /// <summary>Today reads as a time; the days before it within the week as a weekday;
    /// the rest of this year as a month and day, and anything older as a date.</summary>
    public static string ShortDate(DateTimeOffset when, DateTimeOffset? now = null)
    {
        var local = when.ToLocalTime();
        // Both sides are compared as local calendar dates, so a message from just before midnight
        // elsewhere can still read as today here.
        var today = (now ?? DateTimeOffset.Now).ToLocalTime().Date;
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        if (local.Date == today) return local.ToString("t", culture);
        // Only the six days before today qualify, so no weekday name can stand for two different
        // dates.
        if (local.Date > today.AddDays(-6) && local.Date < today) return local.ToString("ddd", culture);
        if (local.Year == today.Year)
            return local.ToString(culture.DateTimeFormat.MonthDayPattern.Replace("MMMM", "MMM"), culture);
        return local.ToString("d", culture);
    }

    public static string LongDate(DateTimeOffset when)
        => when.ToLocalTime().ToString("f", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// Binary steps: 1023 reads "1023 B", 1536 reads "2 KB" and 1572864 reads "1.5 MB". KB has no
    /// decimals and MB one at most.
    /// </summary>
    public static string Size(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} B",
        < 1024 * 1024 => $"{bytes / 1024.0:0} KB",
        _ => $"{bytes / (1024.0 * 1024.0):0.#} MB",
    };

    public static string People(IEnumerable<Core.Models.Address> list)
        => string.Join(", ", list.Select(a => a.Display));

    /// <summary>The theme's hairline colour, for a divider drawn once (the compose format bar's).</summary>
    public static Brush Divider => (Brush)Application.Current.Resources["DividerStrokeColorDefaultBrush"];
}

/// <summary>
/// A row of the navigation: a folder, a mailbox, a view, or a heading.
///
/// <see cref="System.ComponentModel.INotifyPropertyChanged"/>, so a row can show new text
/// and a new marker without being rebuilt. <see cref="Take"/> copies rather than
/// replaces, so the row keeps its identity.
/// </summary>
public sealed class NavItem : System.ComponentModel.INotifyPropertyChanged
{
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Copy another row's state onto this one and announce that all of it changed.</summary>
    public void Take(NavItem o)
    {
        // Key, Kind, the ids, Indent, Expandable and SectionAction are init-only and keep this
        // row's values.
        Label = o.Label; Title = o.Title; Glyph = o.Glyph; Marker = o.Marker;
        Unread = o.Unread; CountKind = o.CountKind; Tip = o.Tip; Query = o.Query;
        Expanded = o.Expanded;
        // An empty property name tells bindings that every property changed, so each one is read
        // again, including the derived texts and visibilities.
        PropertyChanged?.Invoke(this, new(string.Empty));
    }

    public string Key { get; init; } = "";
    public NavKind Kind { get; init; }
    public string Label { get; set; } = "";
    public string Glyph { get; set; } = "";
    public Brush Marker { get; set; } = Ui.Transparent;
    public string? FolderId { get; init; }
    public Thickness Indent { get; init; }
    public bool Expandable { get; init; }
    public bool Expanded { get; set; }
    public string? MailboxId { get; init; }
    public string? TagId { get; init; }

    /// <summary>The query the row opens, where it has one.</summary>
    public Core.Api.ThreadListQuery? Query { get; set; }
    public string Unread { get; set; } = "";
    public string Title { get; set; } = "";

    /// <summary>What <see cref="Unread"/> counts: "unread", "items" or "failed".</summary>
    public string CountKind { get; set; } = "unread";
    public Visibility GlyphVisibility =>
        Kind is NavKind.View or NavKind.Folder
            ? Visibility.Visible
            : Visibility.Collapsed;

    public Visibility MarkerVisibility =>
        Kind is NavKind.Mailbox or NavKind.Label
            ? Visibility.Visible
            : Visibility.Collapsed;

    public string? Tip { get; set; }

    /// <summary>A heading's action, where it has one.</summary>
    public string? SectionAction { get; init; }
    public Visibility SectionActionVisibility =>
        SectionAction is null ? Visibility.Collapsed : Visibility.Visible;

    public Visibility ChevronVisibility => Expandable ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// The chevron points down when the row is open and right when it is shut.
    /// </summary>
    public string Chevron => Expanded ? "\uE70D" : "\uE76C";
    public Windows.UI.Text.FontWeight Weight =>
        Kind == NavKind.Mailbox ? Microsoft.UI.Text.FontWeights.SemiBold : Microsoft.UI.Text.FontWeights.Normal;
    /// <summary>
    /// Shows only unread counts here; item and failed counts have their own texts below, so each
    /// kind can be styled on its own.
    /// </summary>
    public string UnreadText => CountKind == "unread" ? Unread : "";
    public override string ToString() => AutomationName;

    /// <summary>The count attaches to the name it counts, with the kind of count said
    /// with it: unread by default, items, or not sent.</summary>
    public string AutomationName => string.IsNullOrEmpty(Unread) ? Label :
        CountKind switch
        {
            "items" => $"{Label}, {Unread}",
            "failed" => $"{Label}, {Unread} not sent",
            _ => $"{Label}, {Unread} unread",
        };

    /// <summary>The count, where it counts items or those not sent.</summary>
public string ItemsText => CountKind == "items" ? Unread : "";
/// <summary>
/// Any CountKind other than "items" or "failed" falls back to being spoken as unread.
/// </summary>
public string FailedText => CountKind == "failed" ? Unread : "";
}

/// <summary>
/// Picks the template by kind: a heading gets the section template, every other row the
/// item template.
/// </summary>
public sealed class NavTemplateSelector : Microsoft.UI.Xaml.Controls.DataTemplateSelector
{
    public DataTemplate? Section { get; set; }
    public DataTemplate? Item { get; set; }
    protected override DataTemplate? SelectTemplateCore(object item)
        => ((NavItem)item).Kind == NavKind.Section ? Section : Item;
    protected override DataTemplate? SelectTemplateCore(object item, DependencyObject container)
        => SelectTemplateCore(item);
}

public sealed class ThreadItem
{
    /// <summary>
    /// The leading control character keeps a heading's id from clashing with a real thread id.
    /// </summary>
    private const string HeaderPrefix = "\x01section:";
    public ThreadItem(Core.Models.ThreadSummary t, Brush? marker, string mailboxLabel)
    {Summary = t; Marker = marker; MailboxLabel = mailboxLabel; TagChips = new List<TagChip>();}
    public Core.Models.ThreadSummary Summary { get; }
    public string Id => Summary.Id;

    /// <summary>A sort heading: no thread behind this row, only its name.</summary>
    public static ThreadItem Header(string key, string label)
        => new(new Core.Models.ThreadSummary { Id = HeaderPrefix + key }, Ui.Transparent, "")
            { HeaderLabel = label };

    /// <summary>The label a heading carries, null on a thread row.</summary>
    public string? HeaderLabel { get; private init; }
    public bool IsHeader => HeaderLabel is not null;
    /// <summary>A text of the row's content, computed once, so a reload can tell a
    /// changed row from an unchanged one.</summary>
    private string? _fingerprint;
    /// <summary>
    /// Computed once and cached. The fingerprint does not see later changes to DateOverride or
    /// TagChips, and a heading uses its id alone.
    /// </summary>
    public string Fingerprint => _fingerprint ??= IsHeader
        ? Id
        : System.Text.Json.JsonSerializer.Serialize(Summary, Core.Json.PosternJsonContext.Default.ThreadSummary) +
          "|" + MailboxLabel;
    public Brush? Marker { get; }
    public string MailboxLabel { get; }
    public bool IsUnread => Summary.UnreadCount > 0;
    public string Sender => Summary.Participants.Count > 1
        ? string.Join(", ", Summary.Participants.TakeLast(3).Select(FirstName))
        : Summary.LastFrom.Display;

    /// <summary>The first word of a display name, or the whole of it where it is one
    /// word or holds an address.</summary>
    private static string FirstName(Core.Models.Address a)
    {
        var d = a.Display.Trim();
        var i = d.IndexOf(' ');
        // A name with a leading space after trimming or with no space stays whole, and so does any
        // text holding '@'.
        return i <= 0 || d.Contains('@') ? d : d[..i];
    }

    public string Subject => string.IsNullOrWhiteSpace(Summary.Subject) ? "(no subject)" : Summary.Subject;
    public string Snippet => Summary.Snippet;

    /// <summary>Shown instead of the short date when set.</summary>
    public string? DateOverride { get; set; }
    /// <summary>
    /// SortKey takes precedence over the last message time when it is present.
    /// </summary>
    public string Date => DateOverride ?? Ui.ShortDate(Summary.SortKey ?? Summary.LastMessageAt);

    /// <summary>Blank for a thread of one.</summary>
    public string Count => Summary.MessageCount > 1 ? Summary.MessageCount.ToString(System.Globalization.CultureInfo.CurrentCulture) : "";

    public Windows.UI.Text.FontWeight SenderWeight => IsUnread ? Microsoft.UI.Text.FontWeights.Bold : Microsoft.UI.Text.FontWeights.Normal;
    public Windows.UI.Text.FontWeight SubjectWeight => IsUnread ? Microsoft.UI.Text.FontWeights.SemiBold : Microsoft.UI.Text.FontWeights.Normal;
    public Visibility UnreadDot => IsUnread ? Visibility.Visible : Visibility.Collapsed;
    public Visibility AttachmentIcon => Summary.HasAttachments ? Visibility.Visible : Visibility.Collapsed;
    public Visibility FlagIcon => Summary.Flagged ? Visibility.Visible : Visibility.Collapsed;
    public Visibility PinIcon => Summary.Pinned ? Visibility.Visible : Visibility.Collapsed;
    public Visibility MuteIcon => Summary.Muted ? Visibility.Visible : Visibility.Collapsed;
    public Visibility FollowUpIcon => Summary.FollowUpAt.HasValue ? Visibility.Visible : Visibility.Collapsed;
    public Visibility DraftChip => Summary.DraftCount <= 0 ? Visibility.Collapsed : Visibility.Visible;
    public Visibility VipChip => Summary.IsVip ? Visibility.Visible : Visibility.Collapsed;
    public List<TagChip> TagChips { get; init; }
    public Visibility TagVisibility => TagChips.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// The spoken label uses only the last sender, not the joined participant list that Sender
    /// shows.
    /// </summary>
    public string AutomationName => IsHeader ? HeaderLabel ! :
        $"{(IsUnread ? "Unread, " : "")}{Summary.LastFrom.Display}{(Summary.IsVip ? ", VIP" : "")}, {Subject}, {Date}{(Summary.HasAttachments ? ", has attachments" : "")}";
    public string ReadLabel => IsUnread ? "Mark as read" : "Mark as unread";
    public string ReadGlyph => IsUnread ? "\uE8C3" : "\uE715";
    public string StarLabel => Summary.Flagged ? "Remove star" : "Star";
    public string StarGlyph => Summary.Flagged ? "\uE735" : "\uE734";
    public override string ToString() => AutomationName;
}

public sealed record TagChip(string Name, Brush Background, Brush Foreground);

public sealed class MessageItem
{
    public MessageItem(Core.Models.Message m, Brush? marker) {Message = m; Marker = marker;}
    public Core.Models.Message Message { get; }
    public Brush? Marker { get; }
    public string From => Message.From.Display;
    public string FromAddress => Message.From.Email;
    public Core.Models.Address FromPerson => Message.From;
    /// <summary>
    /// Cc is listed only when To has someone; with an empty To the line stays blank even when Cc
    /// has people.
    /// </summary>
    public string To => Message.To.Count == 0 ? "" : "To " + Ui.People(Message.To) +
                      (Message.Cc.Count > 0 ? "; Cc " + Ui.People(Message.Cc) : "");
    public string Date => Ui.ShortDate(Message.Date);
    public string LongDate => Ui.LongDate(Message.Date);
    public string Snippet => Message.Snippet;
    public Windows.UI.Text.FontWeight Weight => Message.Seen ? Microsoft.UI.Text.FontWeights.Normal : Microsoft.UI.Text.FontWeights.SemiBold;
    /// <summary>
    /// Inline attachments do not count toward the icon.
    /// </summary>
    public Visibility AttachmentIcon => Message.Attachments.Any(a => !a.Inline)
        ? Visibility.Visible : Visibility.Collapsed;
    public override string ToString() => $"{(Message.Seen ? "" : "Unread, ")}{From}, {Date}, {Snippet}";
}

/// <summary>
/// A row that says how many have been left out of the list below it.
/// </summary>
public sealed class FoldItem
{
    public FoldItem(int count) => Count = count;
    public int Count { get; }

    /// <summary>What it reads, as the list model words it.</summary>
    public string Text => Core.State.ListModel.EarlierText(Count);
    public override string ToString() => Text;
}

/// <summary>
/// Picks the fold template for a fold row and the message template for every other row.
/// </summary>
public sealed class MessageTemplateSelector : Microsoft.UI.Xaml.Controls.DataTemplateSelector
{
    public DataTemplate? Message { get; set; }
    public DataTemplate? Fold { get; set; }
    protected override DataTemplate? SelectTemplateCore(object item)
        => item is FoldItem ? Fold : Message;
    protected override DataTemplate? SelectTemplateCore(object item, DependencyObject container)
        => SelectTemplateCore(item);
}
