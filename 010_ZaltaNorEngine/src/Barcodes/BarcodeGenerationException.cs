/*
 * Sealed exception that carries a message, and optionally the inner exception that caused it.
 */
using System;

namespace ZaltaNor.Engine.Barcodes;

public sealed class BarcodeGenerationException : Exception
{
    public BarcodeGenerationException(string message) : base(message) { }
    public BarcodeGenerationException(string message, Exception innerException) : base(message, innerException) { }
}
