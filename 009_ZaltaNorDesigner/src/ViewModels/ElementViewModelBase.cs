/*
 * Wraps an ElementBase so canvas bindings read and write its geometry and flags directly on the
 * model. Every setter writes through to the model and raises a change notice only when the value
 * actually differs. Selection is the one piece of state kept on the view model itself. Concrete
 * subclasses override the type icon glyph and its rotation.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZaltaNor.Core.Models;

namespace ZaltaNor.Designer.ViewModels;

/// <summary>
/// Base MVVM wrapper that exposes geometry and common properties for Canvas binding.
/// </summary>
public abstract class ElementViewModelBase : ObservableObject
{
    /// <summary>
    /// Held here rather than on Model, so toggling selection never changes the model.
    /// </summary>
    private bool _isSelected;

    /// <summary>
    /// Design-time placeholder dictionary shared by all element view models.
    /// </summary>
    public static IReadOnlyDictionary<string, string>? DesignTimePlaceholders { get; set; }

    /// <summary>The backing model object.</summary>
    public ElementBase Model { get; protected set; }

    protected ElementViewModelBase(ElementBase model)
    {
        // Rejecting null here lets every property below read Model without null checks.
        ArgumentNullException.ThrowIfNull(model);
        Model = model;
    }

    public Guid Id => Model.Id;

    public string Name
    {
        get => Model.Name;
        // The equality guard means assigning the same name writes nothing and raises no
        // PropertyChanged, which keeps two-way bindings from looping.
        set { if (Model.Name == value) return; Model.Name = value; OnPropertyChanged(); }
    }

    public double X
    {
        get => Model.X;
        // Doubles are compared exactly, so even a 0.0001 shift writes to the model and notifies.
        set { if (Model.X == value) return; Model.X = value; OnPropertyChanged(); }
    }

    public double Y
    {
        get => Model.Y;
        set { if (Model.Y == value) return; Model.Y = value; OnPropertyChanged(); }
    }

    public double Width
    {
        get => Model.Width;
        set { if (Model.Width == value) return; Model.Width = value; OnPropertyChanged(); }
    }

    public double Height
    {
        get => Model.Height;
        set { if (Model.Height == value) return; Model.Height = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Stored in whole degrees exactly as given. No range is enforced, so values such as 450 or -90
    /// pass through unchanged.
    /// </summary>
    public int Rotation
    {
        get => Model.Rotation;
        set { if (Model.Rotation == value) return; Model.Rotation = value; OnPropertyChanged(); }
    }

    public bool IsLocked
    {
        get => Model.IsLocked;
        set { if (Model.IsLocked == value) return; Model.IsLocked = value; OnPropertyChanged(); }
    }

    public bool IsVisible
    {
        get => Model.IsVisible;
        set { if (Model.IsVisible == value) return; Model.IsVisible = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Copied to the model without normalising. Duplicate values across elements are not prevented
    /// here.
    /// </summary>
    public int ZIndex
    {
        get => Model.ZIndex;
        set { if (Model.ZIndex == value) return; Model.ZIndex = value; OnPropertyChanged(); }
    }

    public bool ExcludeFromPrint
    {
        get => Model.ExcludeFromPrint;
        set { if (Model.ExcludeFromPrint == value) return; Model.ExcludeFromPrint = value; OnPropertyChanged(); }
    }

    /// <summary>Icon glyph for this element type. Overridden by concrete VMs.</summary>
    public virtual string TypeIcon => "\uE7C3";

    /// <summary>Icon rotation angle (defaults to 0). Override for icons requiring rotation.</summary>
    public virtual double TypeIconRotation => 0;

    /// <summary>True when this element is part of the active selection.</summary>
    public bool IsSelected
    {
        get => _isSelected;
        // Uses the same guard as the model-backed properties, so reselecting an already selected
        // element raises no event.
        set { if (_isSelected == value) return; _isSelected = value; OnPropertyChanged(); }
    }
}
