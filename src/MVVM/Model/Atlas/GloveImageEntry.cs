using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace Spine.MVVM.Model.Atlas;

/// <summary>
/// 글러브 이미지 항목 (정상 + 하이라이트 이미지 쌍)
/// Single glove-image entry holding the normal image and its highlighted variant.
///
/// 데이터 바인딩용 INPC 모델로, IsHighlighted 토글만으로 두 이미지 사이를 오갑니다.
/// This is an INPC binding model that switches between the two images
/// with only the IsHighlighted flag.
/// </summary>
public class GloveImageEntry : INotifyPropertyChanged
{
    /// <summary>
    /// UI에 표시할 실제 이미지 소스 (IsHighlighted에 따라 정상/하이라이트 이미지 선택)
    /// Actually-displayed image source (picks the normal or highlighted image by IsHighlighted).
    /// </summary>
    public IImage? Source => LoadImage(IsHighlighted ? HighlightImagePath : NormalImagePath);

    /// <summary>
    /// 활성화(하이라이트) 여부: Source가 정상/하이라이트 중 어느 이미지를 쓸지 결정
    /// Whether this entry is highlighted (activated); Source picks the image by this flag.
    /// </summary>
    private bool _isHighlighted;
    public bool IsHighlighted
    {
        get => _isHighlighted;
        set
        {
            if (_isHighlighted != value)
            {
                _isHighlighted = value;
                OnPropertyChanged(nameof(IsHighlighted));
                // Source is not cached, so this makes bindings read it again and decode the image
                // anew. Changing either path raises nothing, so a new path shows only after the
                // next toggle.
                OnPropertyChanged(nameof(Source));
            }
        }
    }

    // 활성화되지 않은 상태(정상 글러브)의 이미지 경로
    // Image path for the not-activated (normal) state.
    public string NormalImagePath { get; set; } = string.Empty;

    // 활성화된 상태(진동하는 글러브)의 이미지 경로
    // Image path for the activated (highlighted) state.
    public string HighlightImagePath { get; set; } = string.Empty;

    // INotifyPropertyChanged 구현: 바인딩 대상(Image.Source 등)에 변경을 알림
    // INotifyPropertyChanged implementation; notifies bindings (e.g. Image.Source) of changes.
    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged(string name)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    // 주어진 경로의 이미지를 로딩. 경로가 비었거나 로딩에 실패하면 null 반환
    // Loads the image at the given path. Returns null when the path is empty
    // or the image cannot be loaded.
    private static IImage? LoadImage(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        try
        {
            // The path must be an absolute asset URI. A relative path or a missing asset throws,
            // and the catch below turns that into null.
            using var stream = AssetLoader.Open(new Uri(path));
            return new Bitmap(stream);
        }
        catch
        {
            // Every failure ends here, so the image just disappears without an error.
            return null;
        }
    }
}
