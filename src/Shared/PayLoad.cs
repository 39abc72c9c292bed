using System.Collections.Generic;

namespace MibeTec.App.Win.Shared
{
    /// <summary>
    /// Body of the Image/keywords request: the image annotation payload and the file it came from.
    /// </summary>
    public class AppPayLoad
    {
        public PayLoad PayLoad { get; set; }
        public string FileName { get; set; }
    }

    public class PayLoad
    {
        public List<Request> requests { get; set; }
    }

    public class Request
    {
        public List<Feature> features { get; set; }
        public Image image { get; set; }
    }

    public class Feature
    {
        public string type { get; set; }
    }

    /// <summary>
    /// The picture as base64 content, or a reference to where it is stored.
    /// </summary>
    public class Image
    {
        public string content { get; set; }
        public Source source { get; set; }
    }

    public class Source
    {
        public string GcsImageUri { get; set; }
    }
}
