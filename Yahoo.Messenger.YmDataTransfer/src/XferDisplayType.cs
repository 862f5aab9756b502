/*
 * Chooses which picture DisplayImageFile returns; NoImage and ImageError both give an empty
 * string.
 */
namespace Yahoo.Messenger.YmDataTransfer
{
    /// <summary>
    /// Display type to use when displaying buddy images.
    /// </summary>
    public enum XferDisplayType : int
    {
        NoImage = 0,
        ShowAvatar,
        ShowImage,
        ImageError
    }
}
