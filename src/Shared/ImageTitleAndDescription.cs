/*
 * Holds a file name together with a title and a description.
 */
namespace MibeTec.App.Win.Shared
{
    public class ImageTitleAndDescription
    {
        public string Filename { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
    }
}
