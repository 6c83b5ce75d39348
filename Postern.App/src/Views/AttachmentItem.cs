/*
 * View model for one attachment tile: it derives display text, a type glyph and a colour from the
 * attachment's filename and content type, and tracks thumbnail loading through
 * INotifyPropertyChanged. A new item starts in the loading state, and setting either Thumb or
 * Failed ends it. Each setter also announces the computed properties that depend on it.
 */
using System;
using System.ComponentModel;
using System.IO;
using Postern.Core.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace Postern.App.Views;

/// <summary>An attachment tile: its name, size, type icon and thumbnail state.</summary>
public sealed class AttachmentItem : INotifyPropertyChanged
{
    private ImageSource? _thumb;
    private bool _loading;
    private bool _failed;

    public AttachmentItem(Attachment attachment)
    {
        Attachment = attachment;
        // Loading starts true, so a fresh tile reports Loading until Thumb or Failed is assigned.
        _loading = true;
    }

    public Attachment Attachment { get; }

    /// <summary>
    /// A null, empty or whitespace filename falls back to "attachment", which Kind's extension test
    /// then sees as having no extension.
    /// </summary>
    public string Name => string.IsNullOrWhiteSpace(Attachment.Filename) ? "attachment" : Attachment.Filename;

    public bool IsImage => Attachment.ContentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase);

    public bool IsPreviewable =>
        IsImage || Attachment.ContentType.Equals("application/pdf", StringComparison.OrdinalIgnoreCase);

    public string PreviewName => "Preview " + Name;

    public event PropertyChangedEventHandler? PropertyChanged;

    public ImageSource? Thumb
    {
        get => _thumb;
        set
        {
            _thumb = value;
            _loading = false;
            // Loading has no setter of its own, so its change is announced together with Thumb.
            Changed(nameof(Thumb), nameof(Loading));
        }
    }

    public bool Loading => _loading;

    public bool Failed
    {
        get => _failed;
        set
        {
            _failed = value;
            _loading = false;
            // FailedVisibility and Loading have no setters of their own, so their change is
            // announced here alongside Failed.
            Changed(nameof(Failed), nameof(FailedVisibility), nameof(Loading));
        }
    }

    public Visibility FailedVisibility => _failed ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Raises one PropertyChanged event per name, in the order given; nothing is raised when no
    /// handler is attached.
    /// </summary>
    private void Changed(params string[] names)
    {
        foreach (var name in names)
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// Only a SizeEstimated value of true adds the "about " prefix before the formatted size.
    /// </summary>
    public string SizeText => (Attachment.SizeEstimated == true ? "about " : "") + Ui.Size(Attachment.Size);

    public string AutomationName => Name + ", " + SizeText;

    public string Tooltip => IsPreviewable
        ? Name + "\nClick to preview · right-click to save · drag to a folder"
        : Name + "\nClick to open · right-click to save · drag to a folder";

    /// <summary>
    /// Checks run in order and the first match wins, so an image content type beats any extension.
    /// Other kinds accept either the lowercased extension or a content-type substring. For example,
    /// "report.PDF" sent as application/octet-stream gives extension ".pdf" and becomes "pdf".
    /// Anything unmatched is "file".
    /// </summary>
    private string Kind
    {
        get
        {
            var type = Attachment.ContentType.ToLowerInvariant();
            var ext = Path.GetExtension(Name).ToLowerInvariant();
            if (type.StartsWith("image/", StringComparison.Ordinal)) return "image";
            if (type == "application/pdf" || ext == ".pdf") return "pdf";
            if (ext is ".doc" or ".docx" or ".odt" or ".rtf" || type.Contains("word")) return "doc";
            if (ext is ".xls" or ".xlsx" or ".csv" or ".ods" || type.Contains("sheet") || type.Contains("excel")) return "sheet";
            if (ext is ".ppt" or ".pptx" or ".key" or ".odp" || type.Contains("presentation")) return "slides";
            if (ext is ".zip" or ".7z" or ".rar" or ".gz" or ".tar" || type.Contains("zip") || type.Contains("compressed")) return "archive";
            if (type.StartsWith("audio/", StringComparison.Ordinal)) return "audio";
            if (type.StartsWith("video/", StringComparison.Ordinal)) return "video";
            if (type.StartsWith("text/calendar", StringComparison.Ordinal) || ext == ".ics") return "calendar";
            return "file";
        }
    }

    /// <summary>
    /// Glyph and TypeBrush both switch on Kind, so a new kind needs a case in each or it falls to
    /// the default.
    /// </summary>
    public string Glyph => Kind switch
    {
        "image" => "\uEB9F",
        "pdf" => "\uEA90",
        "doc" => "\uE8A5",
        "sheet" => "\uE80A",
        "slides" => "\uE8A1",
        "archive" => "\uF012",
        "audio" => "\uE8D6",
        "video" => "\uE714",
        "calendar" => "\uE787",
        _ => "\uE7C3",
    };

    public Brush TypeBrush => Ui.Brush(Kind switch
    {
        "image" => "#0e7490",
        "pdf" => "#d13438",
        "doc" => "#2b579a",
        "sheet" => "#217346",
        "slides" => "#c43e1c",
        "archive" => "#8a6d3b",
        "audio" or "video" => "#7a5af8",
        "calendar" => "#2f5fe8",
        _ => "#6b7280",
    });
}
