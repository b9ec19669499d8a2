/*
 * An immutable value giving a picture's width, height and depth, and whether it is a key frame.
 */
namespace App.NtfsStreams;

internal readonly record struct PictureInfo(int Width, int Height, int Depth, bool IsKeyFrame);
