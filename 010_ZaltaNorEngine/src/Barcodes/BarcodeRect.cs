/*
 * One barcode rectangle, given by its X and Y position and its width and height.
 */
namespace ZaltaNor.Engine.Barcodes
{
    public sealed record BarcodeRect(double X, double Y, double Width, double Height);
}
