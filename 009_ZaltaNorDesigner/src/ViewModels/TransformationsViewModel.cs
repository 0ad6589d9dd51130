/*
 * Exposes each optional rule of a TransformationSet as an on/off flag and the rule object itself,
 * for binding in a dialog tab. Turning a flag on creates a default rule only when none exists.
 * Turning it off sets the rule to null, or clears the list for search/replace. Each toggle raises
 * change notices for the flag and the rule, then asks the owning dialog view model to refresh its
 * preview. All edits are written straight into the passed model.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZaltaNor.Core.Models;

namespace ZaltaNor.Designer.ViewModels;

/// <summary>
/// ViewModel for the Transformations tab in the DataSource config dialog.
/// </summary>
public sealed class TransformationsViewModel : ObservableObject
{
    /// <summary>
    /// Rules are read and replaced directly on this set, so edits change the caller's object with
    /// no separate commit.
    /// </summary>
    private readonly TransformationSet _model;
    /// <summary>
    /// Used only to trigger the preview refresh after a toggle.
    /// </summary>
    private readonly ContentSourceDialogViewModel _owner;

    public TransformationsViewModel(TransformationSet model, ContentSourceDialogViewModel owner)
    {
        _model = model;
        _owner = owner;
    }

    /// <summary>
    /// Called after notifications, so the preview sees the model already updated.
    /// </summary>
    private void Refresh() => _owner.RefreshPreview();

    public bool IsSuppressionEnabled
    {
        // Reads as on only when a rule exists and its Enabled is true; a null rule or Enabled
        // false both read as off.
        get => _model.Suppression is { Enabled: true };
        set
        {
            if (value)
            {
                // ??= keeps an existing rule with its settings; a new default rule is made only
                // when none exists.
                _model.Suppression ??= new SuppressionRule();
            }
            else
            {
                // Turning off drops the rule and its settings; turning on again starts from a
                // fresh default.
                _model.Suppression = null;
            }
            // Both the flag and the rule are announced, so editors bound to the rule's fields
            // rebind to the new or null object.
            OnPropertyChanged(nameof(IsSuppressionEnabled));
            OnPropertyChanged(nameof(Suppression));
            Refresh();
        }
    }

    /// <summary>
    /// Null while the rule is off; bound editors change fields on the model's rule object.
    /// </summary>
    public SuppressionRule? Suppression => _model.Suppression;

    public bool IsCompressionEnabled
    {
        // Compression and every rule below follow the same get, toggle, notify and refresh pattern
        // as suppression.
        get => _model.Compression is { Enabled: true };
        set
        {
            if (value)
            {
                _model.Compression ??= new CompressionRule();
            }
            else
            {
                _model.Compression = null;
            }
            OnPropertyChanged(nameof(IsCompressionEnabled));
            OnPropertyChanged(nameof(Compression));
            Refresh();
        }
    }

    public CompressionRule? Compression => _model.Compression;

    public bool IsCharacterFilterEnabled
    {
        get => _model.CharacterFilter is { Enabled: true };
        set
        {
            if (value)
            {
                _model.CharacterFilter ??= new CharacterFilterRule();
            }
            else
            {
                _model.CharacterFilter = null;
            }
            OnPropertyChanged(nameof(IsCharacterFilterEnabled));
            OnPropertyChanged(nameof(CharacterFilter));
            Refresh();
        }
    }

    public CharacterFilterRule? CharacterFilter => _model.CharacterFilter;

    public bool IsOffsetEnabled
    {
        get => _model.Offset is { Enabled: true };
        set
        {
            if (value)
            {
                _model.Offset ??= new OffsetRule();
            }
            else
            {
                _model.Offset = null;
            }
            OnPropertyChanged(nameof(IsOffsetEnabled));
            OnPropertyChanged(nameof(Offset));
            Refresh();
        }
    }

    public OffsetRule? Offset => _model.Offset;

    public bool IsRangeCheckEnabled
    {
        // The model member is RangeChecking, but the notice uses the view-model name RangeCheck,
        // which is what bindings see.
        get => _model.RangeChecking is { Enabled: true };
        set
        {
            if (value)
            {
                _model.RangeChecking ??= new RangeCheckRule();
            }
            else
            {
                _model.RangeChecking = null;
            }
            OnPropertyChanged(nameof(IsRangeCheckEnabled));
            OnPropertyChanged(nameof(RangeCheck));
            Refresh();
        }
    }

    public RangeCheckRule? RangeCheck => _model.RangeChecking;

    public bool IsTruncationEnabled
    {
        get => _model.Truncation is { Enabled: true };
        set
        {
            if (value)
            {
                _model.Truncation ??= new TruncationRule();
            }
            else
            {
                _model.Truncation = null;
            }
            OnPropertyChanged(nameof(IsTruncationEnabled));
            OnPropertyChanged(nameof(Truncation));
            Refresh();
        }
    }

    public TruncationRule? Truncation => _model.Truncation;

    public bool IsCharacterCountEnabled
    {
        get => _model.CharacterCount is { Enabled: true };
        set
        {
            if (value)
            {
                _model.CharacterCount ??= new CharacterCountRule();
            }
            else
            {
                _model.CharacterCount = null;
            }
            OnPropertyChanged(nameof(IsCharacterCountEnabled));
            OnPropertyChanged(nameof(CharacterCount));
            Refresh();
        }
    }

    public CharacterCountRule? CharacterCount => _model.CharacterCount;

    public bool IsCharacterTemplateEnabled
    {
        get => _model.CharacterTemplate is { Enabled: true };
        set
        {
            if (value)
            {
                _model.CharacterTemplate ??= new CharacterTemplateRule();
            }
            else
            {
                _model.CharacterTemplate = null;
            }
            OnPropertyChanged(nameof(IsCharacterTemplateEnabled));
            OnPropertyChanged(nameof(CharacterTemplate));
            Refresh();
        }
    }

    public CharacterTemplateRule? CharacterTemplate => _model.CharacterTemplate;

    public bool IsPrefixSuffixEnabled
    {
        get => _model.PrefixSuffix is { Enabled: true };
        set
        {
            if (value)
            {
                _model.PrefixSuffix ??= new PrefixSuffixRule();
            }
            else
            {
                _model.PrefixSuffix = null;
            }
            OnPropertyChanged(nameof(IsPrefixSuffixEnabled));
            OnPropertyChanged(nameof(PrefixSuffix));
            Refresh();
        }
    }

    public PrefixSuffixRule? PrefixSuffix => _model.PrefixSuffix;

    public bool IsSearchReplaceEnabled
    {
        // Only the first list entry's Enabled decides the flag; an empty list reads as off.
        get => _model.SearchReplace.Count > 0 && _model.SearchReplace[0].Enabled;
        set
        {
            // Turning on adds one default rule only when the list is empty, so existing entries
            // are kept.
            if (value && _model.SearchReplace.Count == 0)
            {
                _model.SearchReplace.Add(new SearchReplaceRule());
            }
            else if (!value)
            {
                // Turning off removes every search/replace rule, not only the first.
                _model.SearchReplace.Clear();
            }
            OnPropertyChanged(nameof(IsSearchReplaceEnabled));
            OnPropertyChanged(nameof(SearchReplace));
            Refresh();
        }
    }

    /// <summary>
    /// Returns the model's own list, so changes made through it affect the model directly.
    /// </summary>
    public List<SearchReplaceRule> SearchReplace => _model.SearchReplace;
}
