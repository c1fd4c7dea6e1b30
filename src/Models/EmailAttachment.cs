using CommunityToolkit.Mvvm.ComponentModel;

namespace MeridianMail.Models;

/// <summary>An attachment or inline image; the download state is shown by the reading pane.</summary>
public partial class EmailAttachment : ObservableObject
{
    public string FileName { get; set; } = "";
    public string ContentType { get; set; } = "";
    public string? ContentId { get; set; }
    public long Size { get; set; }
    public byte[]? Data { get; set; }
    public string? LocalPath { get; set; }

    [ObservableProperty] private double _downloadProgress;
    [ObservableProperty] private bool _isDownloading;
    [ObservableProperty] private bool _isDownloaded;
}
