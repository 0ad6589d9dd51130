using System.Collections.Generic;
using System.Linq;
using ZaltaNor.Engine.Pictograms;
using System.Windows;
using System.Windows.Controls;
using ZaltaNor.Designer.Services;
using ZaltaNor.Designer.Resources;
using BuiltinPictogramService = ZaltaNor.Designer.Services.BuiltinPictogramService;

namespace ZaltaNor.Designer.Views;

/// <summary>
/// Modal picker of built-in pictograms. User chooses a category (or "All"),
/// searches by a query, toggles the monochrome preview and selects a tile.
/// On selection the <see cref="SelectedEntry"/> and
/// <see cref="SelectedIsMonochrome"/> get filled in, caller reads them.
/// </summary>
public partial class PictogramPickerDialog : Window
{
    private readonly BuiltinPictogramService _service;
    private readonly string _locale;
    /// <summary>
    /// Index 0 is always the synthetic "All" entry, and its empty Id means no category filter.
    /// </summary>
    private readonly List<PictogramCategory> _categoriesWithAll;

    public PictogramEntry? SelectedEntry { get; private set; }
    public bool SelectedIsMonochrome { get; private set; }

    private sealed class CategoryRow
    {
        public PictogramCategory Category { get; init; } = null!;
        public string Label { get; init; } = "";
    }

    private sealed class PictogramTile
    {
        public PictogramEntry Entry { get; init; } = null!;
        public string Label { get; init; } = "";
        public System.Windows.Media.Imaging.BitmapSource? Thumbnail { get; init; }
    }

    public PictogramPickerDialog(BuiltinPictogramService service)
    {
        _service = service;
        // Only the two-letter language code is used for labels and search.
        _locale = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;

        InitializeComponent();

        _categoriesWithAll = new List<PictogramCategory>
        {
            new PictogramCategory
            {
                Id = "",
                LabelCs = ZaltaNor.Designer.Resources.Strings.Get("Pictogram_All"),
                LabelEn = ZaltaNor.Designer.Resources.Strings.Get("Pictogram_All"),
            },
        };
        _categoriesWithAll.AddRange(_service.Catalog.Categories);

        CategoryList.ItemsSource = _categoriesWithAll
            .Select(c => new CategoryRow
            {
                Category = c,
                Label = c.DisplayLabel(_locale),
            })
            .ToList();
        CategoryList.DisplayMemberPath = nameof(CategoryRow.Label);

        // Default to "Všechny" (top of the list) and render all.
        CategoryList.SelectedIndex = 0;
    }

    private void CategoryList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => RefreshGrid();

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        => RefreshGrid();

    private void MonochromeToggle_Changed(object sender, RoutedEventArgs e)
        => RefreshGrid();

    private void RefreshGrid()
    {
        var selectedRow = CategoryList.SelectedItem as CategoryRow;
        var category = selectedRow?.Category;
        // An empty Id stands for "All", and so does no selection at all.
        var categoryId = category is null || string.IsNullOrEmpty(category.Id) ? "" : category.Id;
        var query = SearchBox.Text ?? "";
        var monochrome = MonochromeToggle.IsChecked == true;

        // Every matching entry is rasterized on the UI thread on each keystroke or toggle.
        var matches = _service.Catalog
            .Search(query, categoryId, _locale)
            .Select(entry => new PictogramTile
            {
                Entry = entry,
                Label = entry.DisplayLabel(_locale),
                Thumbnail = _service.Rasterize(entry.BuiltinUri!, pixelSize: 96, monochrome: monochrome),
            })
            .Where(t => t.Thumbnail is not null)
            .ToList();

        PictogramGrid.ItemsSource = matches;
        StatusText.Text = string.Format(ZaltaNor.Designer.Resources.Strings.Get("Pictogram_Status"),
            matches.Count, _service.Catalog.Pictograms.Count);
    }

    private void PictogramTile_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: PictogramEntry entry })
        {
            SelectedEntry = entry;
            // The monochrome state is read at click time, which is what the visible tiles reflect.
            SelectedIsMonochrome = MonochromeToggle.IsChecked == true;
            DialogResult = true;
        }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        SelectedEntry = null;
        DialogResult = false;
    }
}
