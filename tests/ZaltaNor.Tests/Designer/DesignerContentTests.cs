/*
 * Tests three Designer view models. The content dialog builds a segment chain whose live preview
 * and built model follow its segments and transformations. The barcode view model changes its
 * module width, keeping the module count as it resizes the box. Switching a barcode to GS1 and
 * back swaps the model, parsing the content into validated AI fields and writing it back.
 */
using ZaltaNor.Core.Models;
using ZaltaNor.Designer.ViewModels;

namespace ZaltaNor.Tests.Designer;

public class DesignerContentTests
{
    [Fact]
    public void A_content_chain_previews_its_text_and_a_transformation_changes_it()
    {
        var vm = new ContentSourceDialogViewModel(null, ["Lot"], []);
        vm.AddStaticCommand.Execute(null);
        // Each Add command selects the segment it creates, so SelectedSegment here and below edits
        // the newest segment.
        vm.SelectedSegment!.StaticText = "LOT 7-";
        vm.AddDataFieldCommand.Execute(null);
        vm.AddCounterCommand.Execute(null);
        vm.SelectedSegment!.CounterInitialValue = "41";
        vm.AddDateTimeCommand.Execute(null);
        vm.SelectedSegment!.DateFormat = "yyyy";
        var year = DateTime.Now.ToString("yyyy");

        // The data field previews as its name in angle brackets, the counter as its initial value
        // 41 and the date as the current year.
        Assert.Equal($"LOT 7-<Lot>41{year}", vm.LivePreview);

        vm.Segments[0].Transformations.IsCharacterFilterEnabled = true; // digits only by default
        // Only the static segment carries the filter, so "LOT 7-" shrinks to "7" while the other
        // segments stay as they were.
        Assert.Equal($"7<Lot>41{year}", vm.LivePreview);
        Assert.Equal(
            [ContentSegmentKind.Static, ContentSegmentKind.DataField, ContentSegmentKind.Counter, ContentSegmentKind.Date],
            vm.BuildModel().Segments.Select(s => s.Kind));
    }

    [Fact]
    public void Module_width_steps_resize_the_barcode_and_fitting_picks_the_module()
    {
        var model = new BarcodeElement { BarcodeType = BarcodeType.Code128, Content = "ABC123", ModuleWidth = 0.25, Width = 40, Height = 15 };
        var vm = new BarcodeElementViewModel(model);

        vm.IncreaseModuleWidth();
        // Width divided by module width is the module count. The later asserts expect this count
        // to stay fixed through the steps and the fitting.
        var modules = model.Width / model.ModuleWidth;
        Assert.True(model.ModuleWidth > 0.25);
        Assert.True(modules > 20);

        vm.DecreaseModuleWidth();
        // Stepping back down restores the module width 0.25 and scales the box to the same module
        // count.
        Assert.Equal(0.25, model.ModuleWidth, 6);
        Assert.Equal(modules * 0.25, model.Width, 6);

        // Fitting to 50 mm picks the module width at which the unchanged module count spans
        // exactly 50 mm.
        vm.AdjustModuleToFitWidth(50);
        Assert.Equal(50, modules * model.ModuleWidth, 6);

        // Ten decreases go past the smallest module width. The width then equals GetMinimumWidth,
        // and the height stays at 15 throughout.
        for (var i = 0; i < 10; i++) vm.DecreaseModuleWidth();
        Assert.Equal(vm.GetMinimumWidth(), model.Width, 6);
        Assert.Equal(15, model.Height);
    }

    [Fact]
    public void Gs1_fields_validate_build_the_content_and_switch_the_model()
    {
        var vm = new BarcodeElementViewModel(new BarcodeElement { Name = "GTIN", BarcodeType = BarcodeType.Code128, Content = "(01)09506000134352(10)ABC" });
        ElementBase? replaced = null;
        vm.ModelReplaced += (_, old) => replaced = old;

        // Turning GS1 on replaces the model with a Gs1BarcodeElement. ModelReplaced passes out the
        // old plain element, whose name and id the new model keeps.
        vm.IsGs1 = true;

        var gs1 = Assert.IsType<Gs1BarcodeElement>(vm.Model);
        Assert.IsNotType<Gs1BarcodeElement>(replaced);
        Assert.Equal(("GTIN", replaced!.Id), (gs1.Name, gs1.Id));
        Assert.Equal(["01", "10"], vm.Gs1Fields.Select(f => f.AI));
        Assert.All(vm.Gs1Fields, f => Assert.False(f.HasValidationError));
        // The parenthesised content is split into AI 01 with its 14 digits and AI 10 with ABC,
        // then joined without parentheses.
        Assert.Equal("010950600013435210ABC", vm.Content);

        vm.Gs1Fields[0].Value = "09506000134353";   // wrong check digit
        Assert.True(vm.Gs1Fields[0].HasValidationError);
        // The GS1 model's content still takes the invalid value.
        Assert.Equal("010950600013435310ABC", gs1.Content);

        vm.IsGs1 = false;
        // Turning GS1 off rebuilds a plain barcode whose content puts each AI back in parentheses,
        // and the event hands over the GS1 model it replaced.
        Assert.Equal("(01)09506000134353(10)ABC", Assert.IsType<BarcodeElement>(vm.Model).Content);
        Assert.Same(gs1, replaced);
    }
}
