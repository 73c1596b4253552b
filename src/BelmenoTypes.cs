/*
 * Enums for an item's processing status, its output image format and where output is written.
 */
namespace GalveVan
{
    internal enum BelmenoItemStatus
    {
        Waiting,
        Processing,
        Done,
        Failed,
    }

    internal enum BelmenoOutFormat
    {
        Png,
        Jpeg,
        Webp,
    }

    internal enum BelmenoOutputMode
    {
        OriginalSuffix,
        CustomFolder,
        Overwrite,
    }
}
