/*
 * Wraps an RFID tag element so editors can bind to its fields, reading and writing every property
 * straight through to the model. Setters raise a change notification only when the value differs,
 * except the data source setter, which always notifies and also refreshes the summary text derived
 * from it. The two static lists supply the fixed choices for the memory bank and data format
 * pickers.
 */
using System;
using System.Collections.Generic;
using ZaltaNor.Core.Models;
using ZaltaNor.Designer.Resources;

namespace ZaltaNor.Designer.ViewModels;

public sealed class RfidElementViewModel : ElementViewModelBase
{
    public override string TypeIcon => "\uEC05";

    public RfidElementViewModel(RfidElement model) : base(model) { }

    private RfidElement RfidModel => (RfidElement)Model;

    public string Content
    {
        get => RfidModel.Content;
        set
        {
            if (RfidModel.Content == value) return;
            RfidModel.Content = value;
            OnPropertyChanged();
        }
    }

    public ContentSource? DataSource
    {
        get => RfidModel.DataSource;
        set
        {
            // There is no equality check here, so assigning the same source still raises both
            // notifications; DataSourceSummary has no setter and relies on this call to refresh.
            RfidModel.DataSource = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(DataSourceSummary));
        }
    }

    public string DataSourceSummary
    {
        get
        {
            // A null source, or one without segments, gives the "none" text; a source with 3
            // segments formats the count 3 into the segments template.
            var ds = RfidModel.DataSource;
            return ds is null || !ds.HasSegments
                ? Strings.Get("Prop_DataSourceNone")
                : string.Format(Strings.Get("Prop_DataSourceSegments"), ds.Segments.Count);
        }
    }

    public string MemoryBank
    {
        get => RfidModel.MemoryBank;
        set
        {
            if (RfidModel.MemoryBank == value) return;
            RfidModel.MemoryBank = value;
            OnPropertyChanged();
        }
    }

    public string DataFormat
    {
        get => RfidModel.DataFormat;
        set
        {
            if (RfidModel.DataFormat == value) return;
            RfidModel.DataFormat = value;
            OnPropertyChanged();
        }
    }

    public int StartPosition
    {
        get => RfidModel.StartPosition;
        set
        {
            if (RfidModel.StartPosition == value) return;
            RfidModel.StartPosition = value;
            OnPropertyChanged();
        }
    }

    public int ByteCount
    {
        get => RfidModel.ByteCount;
        set
        {
            if (RfidModel.ByteCount == value) return;
            RfidModel.ByteCount = value;
            OnPropertyChanged();
        }
    }

    public int PowerAttenuation
    {
        get => RfidModel.PowerAttenuation;
        set
        {
            if (RfidModel.PowerAttenuation == value) return;
            RfidModel.PowerAttenuation = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// These lists are shared by all instances, and the MemoryBank and DataFormat setters do not
    /// reject values outside them.
    /// </summary>
    public static IReadOnlyList<string> MemoryBankValues { get; } = ["EPC", "User"];
    public static IReadOnlyList<string> DataFormatValues { get; } = ["Hex", "ASCII"];
}
