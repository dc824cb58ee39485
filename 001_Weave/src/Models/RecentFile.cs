/*
 * Observable record of a file's path and last access time; setting FullPath also sets FileName to
 * the path's final segment.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Weave.Models;

public partial class RecentFile : ObservableObject {
    [ObservableProperty] private DateTime _lastAccessTime;

    [ObservableProperty] private string _fullPath = "";

    [ObservableProperty] private string _fileName = "";

    partial void OnFullPathChanged(string value) {
        FileName = Path.GetFileName(value);
    }

}
