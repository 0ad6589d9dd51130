/*
 * Chooses the data template for a designer element from its view-model type, drawing on the
 * templates assigned to its properties.
 */
using System.Windows;
using System.Windows.Controls;
using ZaltaNor.Designer.ViewModels;

namespace ZaltaNor.Designer.Views;

public sealed class ElementTemplateSelector : DataTemplateSelector
{
    public DataTemplate? TextTemplate { get; set; }
    public DataTemplate? RichTextTemplate { get; set; }
    public DataTemplate? BarcodeTemplate { get; set; }
    public DataTemplate? ShapeTemplate { get; set; }
    public DataTemplate? ImageTemplate { get; set; }
    public DataTemplate? RfidTemplate { get; set; }

    /// <summary>
    /// Cases are matched in the order listed. A null or unlisted item falls back to the base
    /// selector, and a template property left unset yields null.
    /// </summary>
    public override DataTemplate? SelectTemplate(object item, DependencyObject container) => item switch
    {
        TextElementViewModel => TextTemplate,
        RichTextElementViewModel => RichTextTemplate,
        BarcodeElementViewModel => BarcodeTemplate,
        ShapeElementViewModel => ShapeTemplate,
        ImageElementViewModel => ImageTemplate,
        RfidElementViewModel => RfidTemplate,
        _ => base.SelectTemplate(item, container)
    };
}
