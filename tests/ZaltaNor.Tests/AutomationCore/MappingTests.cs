/*
 * Checks how a JobMapping turns one TriggerRow into a print job. It covers constant, column and
 * rule bindings with aliases, then transforms, defaults and {Column} expressions. It then checks
 * the filter, the copy limit and the missing-column failure, the condition text used by rules and
 * filters, and Validate's refusals. Each test builds fresh rows through Row, which gives every row
 * the key "1", and a fresh mapping through Mapping.
 */
using ZaltaNor.Automation.Core.Mapping;
using ZaltaNor.Automation.Core.Triggers;

namespace ZaltaNor.Tests.AutomationCore;

public class MappingTests
{
    private static TriggerRow Row(params (string Column, string Value)[] fields) =>
        new("1", fields.ToDictionary(f => f.Column, f => f.Value));

    /// <summary>
    /// The printer comes from the Line column with L1 aliased to Zebra 1. Copies takes a rule's
    /// Then when its condition holds, and 1 otherwise.
    /// </summary>
    private static JobMapping Mapping() => new()
    {
        Template = new Binding { Const = "box.lpx" },
        Printer = new Binding { Column = "Line", Aliases = new() { ["L1"] = "Zebra 1" } },
        Copies = new Binding
        {
            Rules = [new BindingRule { When = "Kind == 'pallet'", Then = "4" }, new BindingRule { When = "Kind contains 'x'", Then = "2" }],
            Otherwise = "1",
        },
        CounterFrom = null,
    };

    [Fact]
    public void Constant_column_rules_aliases_and_the_remaining_columns_make_the_job()
    {
        // " PALLET " matches Kind == 'pallet' and "l1" matches the alias key L1. So values are
        // trimmed and compared without case, and the row gets 4 copies on Zebra 1.
        var pallet = MappingEngine.Map(Mapping(), Row(("Line", "l1"), ("Kind", " PALLET "), ("Name", "Anna")));
        // L2 has no alias and passes through unchanged. "box" fails the pallet rule but contains
        // x, which gives 2 copies.
        var box = MappingEngine.Map(Mapping(), Row(("Line", "L2"), ("Kind", "box"), ("Name", "Bert")));

        Assert.Equal(("box.lpx", "Zebra 1", 4), (pallet.Job!.TemplateReference, pallet.Job.PrinterName, pallet.Job.Copies));
        Assert.Equal(("L2", 2), (box.Job!.PrinterName, box.Job.Copies));
        // Columns a binding takes are not template data; the others are.
        Assert.Equal(["Kind", "Name"], box.Job.Data.Keys.Order());
    }

    [Fact]
    public void Transforms_defaults_and_expressions_shape_a_value()
    {
        var row = Row(("File", @"C:\in\Box Label.txt"), ("Empty", " "), ("Lot", "7"));

        // Transforms run left to right: fileName gives "Box Label.txt", extension:.lpx gives "Box
        // Label.lpx", and upper gives the result.
        Assert.Equal("BOX LABEL.LPX", new Binding { Column = "File", Transform = ["fileName", "extension:.lpx", "upper"] }.Resolve(row));
        // One space trims to empty, and an empty result falls back to Default, as does a column
        // the row does not have.
        Assert.Equal("fallback", new Binding { Column = "Empty", Transform = ["trim"], Default = "fallback" }.Resolve(row));
        Assert.Equal("fallback", new Binding { Column = "Missing", Default = "fallback" }.Resolve(row));
        // Placeholders allow spaces inside the braces, so both {Lot} and { Lot } read 7.
        Assert.Equal("lot-7/7", new Binding { Expr = "lot-{Lot}/{ Lot }" }.Resolve(row));
    }

    [Fact]
    public void A_missing_column_fails_the_row_and_the_filter_skips_it()
    {
        // This row lacks Line, which the printer binding needs and which has no Default.
        var missing = MappingEngine.Map(Mapping(), Row(("Kind", "box")));
        var mapping = Mapping();
        // The same mapping object is changed step by step, so the copy-limit case below still runs
        // under this filter, which Kind pallet passes.
        mapping.Filter = "Kind != 'box'";
        // "Box" equals 'box' once case is ignored, so the filter is false and the row is skipped
        // rather than failed.
        var filtered = MappingEngine.Map(mapping, Row(("Line", "L1"), ("Kind", "Box")));
        mapping.MaxCopies = 3;
        // A pallet row gets 4 copies, above MaxCopies 3.
        var tooMany = MappingEngine.Map(mapping, Row(("Line", "L1"), ("Kind", "pallet")));

        Assert.Equal((MappingOutcome.Failed, MappingEngine.UnresolvedCode), (missing.Outcome, missing.Error!.Code));
        Assert.Contains("Line", missing.Error.Message);
        Assert.True(missing.Error.Permanent);
        Assert.Equal(MappingOutcome.Skipped, filtered.Outcome);
        Assert.Equal((MappingOutcome.Failed, MappingEngine.TooManyCopiesCode), (tooMany.Outcome, tooMany.Error!.Code));
    }

    /// <summary>
    /// Doubled single quotes stand for one quote inside an operand. "is not empty" takes no
    /// operand, and leading and trailing spaces are ignored.
    /// </summary>
    [Theory]
    [InlineData("Name == 'O''Neil'", "Name", ConditionOperator.Equals, "O'Neil")]
    [InlineData("Name starts 'A'", "Name", ConditionOperator.StartsWith, "A")]
    [InlineData("  Name is not empty ", "Name", ConditionOperator.IsNotEmpty, "")]
    public void Condition_reads_the_editor_grammar(string text, string column, ConditionOperator op, string operand)
    {
        var condition = Condition.Parse(text);

        Assert.Equal((column, op, operand), (condition.Column, condition.Operator, condition.Operand));
    }

    /// <summary>
    /// Refused cases: empty text, no column, an unquoted operand, an unclosed quote, trailing words
    /// and unknown operators.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("== 'x'")]
    [InlineData("Name == x")]
    [InlineData("Name == 'x")]
    [InlineData("Name == 'x' extra")]
    [InlineData("Name like 'x'")]
    [InlineData("Name is full")]
    public void Condition_refuses_malformed_text(string text)
    {
        Assert.Throws<FormatException>(() => Condition.Parse(text));
    }

    [Fact]
    public void Mapping_validation_refuses_an_empty_slot_a_half_counter_range_and_a_bad_filter()
    {
        var emptyTemplate = Mapping();
        emptyTemplate.Template = new Binding();
        var halfRange = Mapping();
        halfRange.CounterFrom = new Binding { Column = "From" };
        var badFilter = Mapping();
        badFilter.Filter = "Kind =";

        // The untouched mapping must validate without throwing, so each refusal below comes from
        // its single change.
        Mapping().Validate();
        Assert.Contains("Template", Assert.Throws<InvalidOperationException>(emptyTemplate.Validate).Message);
        // Only CounterFrom is set, so the counter range has just one end.
        Assert.Throws<InvalidOperationException>(halfRange.Validate);
        // Unparsable filter text comes out of Validate as InvalidOperationException, not the
        // FormatException that Condition.Parse throws.
        Assert.Throws<InvalidOperationException>(badFilter.Validate);
    }
}
