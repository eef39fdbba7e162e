/// <summary>
/// Marks the pixel stores that read image frames as they arrive (FragmentReaderBase,
/// FrameIndexReader, PixelDataExtractor).
/// </summary>
internal interface IImageReceiver
{
}
