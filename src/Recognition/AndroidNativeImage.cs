/*
 * Carries one captured RGBA frame with its strides, orientation, identifier and card-bar edge
 * coordinates.
 */
namespace DorreRio.App.Recognition;

public readonly record struct AndroidNativeImage(
    byte[] RgbaData,
    int Width,
    int Height,
    int RowStride,
    int PixelStride,
    int Orientation,
    string Uid,
    double BarTop,
    double BarBottom,
    double BarLeft,
    double BarRight);
