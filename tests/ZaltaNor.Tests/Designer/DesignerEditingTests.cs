/*
 * Builds tab state without MainViewModel and drives undoable editing commands through the tab's
 * UndoRedoService. Each step is checked by comparing JSON snapshots of the whole document before
 * and after undo and redo. The same setup checks the positions each alignment command gives three
 * shapes. It also checks how the new-label dialog turns a sheet preset into label metadata and a
 * SheetLayout.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using ZaltaNor.Core.Models;
using ZaltaNor.Designer.Services;
using ZaltaNor.Designer.Services.Commands;
using ZaltaNor.Designer.ViewModels;

namespace ZaltaNor.Tests.Designer;

/// <summary>
/// Editing as MainViewModel joins it: each tab's UndoRedoService runs the add, remove, alignment
/// and property commands over the document and its element view models. (MainViewModel itself
/// reaches for the WPF Application and cannot be built on Linux.)
/// </summary>
public class DesignerEditingTests
{
    /// <summary>
    /// A fresh DocumentTab supplies the document and undo service. The element view model list
    /// starts empty, and the add and remove commands keep it in step with the document.
    /// </summary>
    private static (LabelDocument Doc, ObservableCollection<ElementViewModelBase> Elements, UndoRedoService Undo) NewTab()
    {
        var tab = new DocumentTab();
        return (tab.Document, new ObservableCollection<ElementViewModelBase>(), tab.UndoRedo);
    }

    private static ShapeElementViewModel Add(LabelDocument doc, ObservableCollection<ElementViewModelBase> elements,
        UndoRedoService undo, double x, double y, double w, double h)
    {
        // The name follows the current count, so the first shape is Shape_1.
        var model = new ShapeElement { Name = $"Shape_{elements.Count + 1}", X = x, Y = y, Width = w, Height = h };
        var vm = new ShapeElementViewModel(model);
        // Going through undo.Execute makes each add a separate undo step.
        undo.Execute(new AddElementCommand(doc, elements, model, vm));
        return vm;
    }

    /// <summary>
    /// The serialized document compares equal only when every serialized property matches, so undo
    /// and redo can be checked by plain string equality.
    /// </summary>
    private static string Snapshot(LabelDocument doc) => JsonSerializer.Serialize(doc);

    [Fact]
    public void Add_align_property_change_and_remove_undo_and_redo_to_the_same_document()
    {
        var (doc, elements, undo) = NewTab();
        // states[0] is the empty document. Later snapshots are taken after the three adds, the
        // alignment, the rotation and the removal, giving five states in all.
        var states = new List<string> { Snapshot(doc) };

        var a = Add(doc, elements, undo, 10, 5, 20, 10);
        Add(doc, elements, undo, 30, 15, 10, 10);
        var c = Add(doc, elements, undo, 50, 25, 30, 10);
        states.Add(Snapshot(doc));

        // AlignLeft moves all three shapes to the leftmost X, 10, in one command.
        undo.Execute(AlignmentService.AlignLeft(elements.ToList(), 100, 50));
        Assert.All(elements, e => Assert.Equal(10, e.X));
        states.Add(Snapshot(doc));

        // The rotation is set through the view model and must reach the model: doc.Elements[0] is
        // shape a.
        undo.Execute(new PropertyChangeCommand(a, nameof(ElementViewModelBase.Rotation), 0, 90, a.Name));
        Assert.Equal(90, doc.Elements[0].Rotation);
        states.Add(Snapshot(doc));

        undo.Execute(new RemoveElementCommand(doc, elements, c.Model, c));
        Assert.Equal(2, elements.Count);
        states.Add(Snapshot(doc));

        // Three adds were three steps; the alignment of all three elements is one.
        for (var i = states.Count - 2; i >= 1; i--)
        {
            // i runs 3, 2, 1, so these undos revert the removal, the rotation and the alignment,
            // one snapshot each.
            undo.Undo();
            Assert.Equal(states[i], Snapshot(doc));
        }
        // The three undos left drop the adds one at a time, ending at the empty document with
        // nothing left to undo.
        undo.Undo(); undo.Undo(); undo.Undo();
        Assert.Equal(states[0], Snapshot(doc));
        Assert.Empty(elements);
        Assert.False(undo.CanUndo);

        // Redoing the three adds restores state 1. The loop then redoes states 2 to 4 in order
        // until nothing is left to redo.
        undo.Redo(); undo.Redo(); undo.Redo();
        for (var i = 2; i < states.Count; i++)
        {
            undo.Redo();
            Assert.Equal(states[i], Snapshot(doc));
        }
        Assert.Equal(2, elements.Count);
        Assert.False(undo.CanRedo);
    }

    /// <summary>
    /// The shapes span x 10 to 80 and y 5 to 35. Center puts every middle at x 45 (35 + 20/2, 40 +
    /// 10/2, 30 + 30/2), Right every right edge at 80, Top at y 5, Middle centres at y 20 and
    /// Bottom edges at y 35.
    /// </summary>
    [Theory]
    [InlineData("Center", new[] { 35.0, 40, 30 }, new[] { 5.0, 15, 25 })]
    [InlineData("Right", new[] { 60.0, 70, 50 }, new[] { 5.0, 15, 25 })]
    [InlineData("Top", new[] { 10.0, 30, 50 }, new[] { 5.0, 5, 5 })]
    [InlineData("Middle", new[] { 10.0, 30, 50 }, new[] { 15.0, 15, 15 })]
    [InlineData("Bottom", new[] { 10.0, 30, 50 }, new[] { 25.0, 25, 25 })]
    [InlineData("DistributeH", new[] { 10.0, 37.5, 50 }, new[] { 5.0, 15, 25 })]
    [InlineData("DistributeV", new[] { 10.0, 30, 50 }, new[] { 5.0, 15, 25 })]
    public void Alignment_of_three_elements_gives_the_expected_positions(string how, double[] xs, double[] ys)
    {
        var (doc, elements, undo) = NewTab();
        Add(doc, elements, undo, 10, 5, 20, 10);
        Add(doc, elements, undo, 30, 15, 10, 10);
        Add(doc, elements, undo, 50, 25, 30, 10);
        var targets = elements.ToList();

        // The distribute commands keep the outer shapes in place and space the centres evenly.
        // Centres 20 and 65 put the middle one's centre at 42.5, so its x is 37.5. The vertical
        // centres 10, 20, 30 are already even.
        undo.Execute(how switch
        {
            "Center" => AlignmentService.AlignCenter(targets, 100, 50),
            "Right" => AlignmentService.AlignRight(targets, 100, 50),
            "Top" => AlignmentService.AlignTop(targets, 100, 50),
            "Middle" => AlignmentService.AlignMiddle(targets, 100, 50),
            "Bottom" => AlignmentService.AlignBottom(targets, 100, 50),
            "DistributeH" => AlignmentService.DistributeHorizontally(targets),
            _ => AlignmentService.DistributeVertically(targets),
        });

        Assert.Equal(xs, doc.Elements.Select(e => e.X));
        Assert.Equal(ys, doc.Elements.Select(e => e.Y));
    }

    [Fact]
    public void New_label_dialog_builds_the_metadata_and_sheet_from_a_preset()
    {
        var vm = new NewLabelDialogViewModel { Name = "  Shelf  ", DetectedDpi = 300, UseSheetLayout = true };
        // The test expects the Letter preset to give a 216 × 279 mm sheet with 8 rows. The test
        // sets the columns and gap but not the rows.
        vm.SheetPreset = "Letter";
        vm.SheetColumns = 2;
        vm.SheetGapH = 4;

        var meta = vm.BuildMetadata();
        var sheet = vm.BuildSheetLayout()!;

        // The name comes back trimmed, and the DPI comes from DetectedDpi.
        Assert.Equal("Shelf", meta.Name);
        Assert.Equal(300, meta.DPI);
        Assert.Equal((216.0, 279.0, 2, 8), (sheet.SheetWidthMm, sheet.SheetHeightMm, sheet.Columns, sheet.Rows));
        Assert.Equal(101.0, meta.Width);          // (216 - 2 × 5 - 4) / 2
        Assert.Equal(33.6, meta.Height);          // (279 - 2 × 5) / 8, to 0.1 mm
        // The dialog's label width agrees with what the built layout computes, 101 mm.
        Assert.Equal(sheet.ComputeLabelWidthMm(), meta.Width, 6);
        // 2 columns × 8 rows give 16 labels per sheet.
        Assert.Equal(16, vm.LabelsPerSheet);

        vm.UseSheetLayout = false;
        // With the sheet option off, the dialog builds no layout.
        Assert.Null(vm.BuildSheetLayout());
    }
}
