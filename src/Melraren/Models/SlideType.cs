/*
 * Lists the two media kinds a SlideItem can be: image or video.
 */
namespace Melraren.Models;

public enum SlideType
{
    Image,

    Video
}
