using System.Collections.Generic;
using System.IO;

namespace MibeTec.App.Win.Shared.Processed
{
    public enum ImageProcessingState
    {
        New,
        Unprocessed,
        Processing,
        Processed,
        UiBeingUpdated,
        Complete,
        Error,
        Failed,
        FileRenamed
    }

    /// <summary>
    /// One image file as it moves through the queue. Success stays true until a step fails.
    /// </summary>
    public class Image
    {
        public Image()
        {
        }

        public Image(string fileName, List<string> keywords)
        {
            FileName = fileName;
            OrginalFileName = fileName;
            IsFile = File.Exists(fileName);
            Keywords = keywords;
        }

        public string FileName { get; set; }

        /// <summary>
        /// The name the image was queued under; kept when the file is renamed.
        /// </summary>
        public string OrginalFileName { get; set; }

        public bool IsFile { get; set; }
        public List<string> Keywords { get; set; } = new List<string>();
        public string Title { get; set; }
        public string Description { get; set; }
        public bool Success { get; set; } = true;
        public string ErrorMessage { get; set; }
        public ImageProcessingState State { get; set; } = ImageProcessingState.Unprocessed;
        public Queue.ProcessingType ProcessingType { get; set; }
        public GpsCoordinates Coordinates { get; set; }
    }
}
