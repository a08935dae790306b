/*
 * Holds one sampled pixel's red, blue and brightness values as integers.
 */
namespace DorreRio.App.Recognition;

public sealed record PixelColor(int Red, int Blue, int Brightness);
