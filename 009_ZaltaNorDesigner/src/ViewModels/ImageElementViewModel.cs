/*
 * Wraps an image element model for the designer, exposing its file name and stretch mode as
 * bindable properties that write through to the model and raise change notifications. Loading an
 * image, either from the browse dialog or from a given path, reads the file's bytes, records the
 * bare file name, decodes a preview bitmap and, when an asset provider was supplied, stores the
 * bytes under that file name. Read failures are swallowed and leave the element unchanged, while
 * decode failures just leave the preview null.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using ZaltaNor.Core.Models;
using ZaltaNor.Printing.Windows;

namespace ZaltaNor.Designer.ViewModels;

/// <summary>
/// ViewModel for an image element. Holds the image model, handles file browse,
/// and stores image bytes in the asset provider.
/// </summary>
public sealed partial class ImageElementViewModel : ElementViewModelBase
{
    /// <summary>
    /// Null when the single-argument constructor is used, in which case loaded bytes are kept here
    /// but never stored in a provider.
    /// </summary>
    private readonly InMemoryImageAssetProvider? _assetProvider;
    private byte[]? _assetBytes;

    public ImageElementViewModel(ImageElement model) : base(model) { }

    public override string TypeIcon => "\uEB9F";
    private ImageElement ImageModel => (ImageElement)Model;

    public ImageElementViewModel(ImageElement model, InMemoryImageAssetProvider assetProvider) : base(model)
    {
        _assetProvider = assetProvider;
    }

    public string AssetFileName
    {
        get => ImageModel.AssetFileName;
        set
        {
            // Skipping equal values avoids raising change notifications when nothing changed.
            if (ImageModel.AssetFileName == value) return;
            ImageModel.AssetFileName = value;
            OnPropertyChanged(nameof(AssetFileName));
        }
    }

    public string Stretch
    {
        get => ImageModel.Stretch;
        set
        {
            if (ImageModel.Stretch == value) return;
            ImageModel.Stretch = value;
            OnPropertyChanged(nameof(Stretch));
        }
    }

    /// <summary>Available stretch options for the dropdown.</summary>
    public static IReadOnlyList<string> StretchValues { get; } = ["None", "Fill", "Uniform", "UniformToFill"];

    private BitmapSource? _previewImage;

    /// <summary>Preview bitmap for the canvas (null when no image loaded).</summary>
    public BitmapSource? PreviewImage
    {
        get => _previewImage;
        private set
        {
            if (_previewImage == value) return;
            _previewImage = value;
            OnPropertyChanged(nameof(PreviewImage));
            // HasPreviewImage is computed from this field, so bindings to it need their own
            // notification.
            OnPropertyChanged(nameof(HasPreviewImage));
        }
    }

    /// <summary>Whether a preview image is loaded.</summary>
    public bool HasPreviewImage => _previewImage is not null;

    /// <summary>
    /// Load preview from a file path directly.
    /// </summary>
    public void LoadPreviewFromFile(string filePath)
    {
        try
        {
            _assetBytes = File.ReadAllBytes(filePath);
            // The file name must be set before StoreAsset so the stored asset is keyed by the same
            // name the model now holds.
            AssetFileName = Path.GetFileName(filePath);
            PreviewImage = LoadBitmapFromBytes(_assetBytes);
            // Runs even when decoding failed and the preview is null, so undecodable bytes are
            // still stored.
            _assetProvider?.StoreAsset(AssetFileName, _assetBytes);
        }
        catch { /* non-critical */ }
    }

    [RelayCommand]
    private void BrowseImage()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Vyberte obrázek",
            Filter = "Obrázky (*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tiff;*.webp)|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tiff;*.webp|Všechny soubory (*.*)|*.*",
            CheckFileExists = true,
            CheckPathExists = true,
            Multiselect = false
        };

        // ShowDialog returns a nullable bool, so both cancel (false) and null leave the element
        // untouched.
        if (dialog.ShowDialog() != true) return;

        try
        {
            _assetBytes = File.ReadAllBytes(dialog.FileName);
            AssetFileName = Path.GetFileName(dialog.FileName);
            PreviewImage = LoadBitmapFromBytes(_assetBytes);
            _assetProvider?.StoreAsset(AssetFileName, _assetBytes);
        }
        catch { /* file read error is non-critical for UI */ }
    }

    private static BitmapSource? LoadBitmapFromBytes(byte[] bytes)
    {
        try
        {
            using var stream = new MemoryStream(bytes);
            // OnLoad decodes all pixels immediately, which is required because the stream is
            // disposed when this method returns.
            var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat,
                BitmapCacheOption.OnLoad);
            // Only the first frame is previewed; an image with no frames throws here and yields
            // null.
            var frame = decoder.Frames[0];
            // Freezing makes the bitmap immutable so it can be shared with the UI regardless of
            // which thread loaded it.
            frame.Freeze();
            return frame;
        }
        catch
        {
            return null;
        }
    }
}
