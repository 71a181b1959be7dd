// SKELETON: replaced by the Animate tab work.
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FontIcon2Image.Animation;
using FontIcon2Image.Services;

namespace FontIcon2Image.ViewModels;

public sealed partial class AnimationViewModel : ObservableObject
{
    public AnimationViewModel(MainViewModel main, AppSettings settings) { }
    public Scene Scene { get; } = new();
    [ObservableProperty] public partial bool IsVisible { get; set; }
    public void OpenDroppedFile(string path) { }
    public void AddImageFile(string path) { }
    [RelayCommand] private void CancelExport() { }
    public void SaveTo(AppSettings settings) { }
}
