using System.Collections.Generic;
using System.Linq;
using MibeTec.App.Win.Shared.Processed;
namespace MibeTec.App.Win.Shared
{
    /// <summary>
    /// The work queue shared by every task: one item per file, keyed by the name it was queued
    /// under. Keywords items start Unprocessed (FrmMain reads them); AI and Details items start
    /// New (Processing sends them to the service).
    /// </summary>
    public static class Queue
    {
        public enum ProcessingType
        {
            AI,
            Details,
            Keywords
        }

        private static readonly object Lock = new object();
        private static readonly Dictionary<string, Processed.Image> Images = new Dictionary<string, Processed.Image>();

        public static bool Busy { get; set; }

        private static string KeyOf(Processed.Image image) => image.OrginalFileName ?? image.FileName;

        public static Processed.Image Add(string fileName, ProcessingType type)
        {
            var image = new Processed.Image(fileName, new List<string>())
            {
                ProcessingType = type,
                State = type == ProcessingType.Keywords ? ImageProcessingState.Unprocessed : ImageProcessingState.New
            };
            return Add(image);
        }

        public static Processed.Image Add(Processed.Image image)
        {
            lock (Lock)
            {
                Images[KeyOf(image)] = image;
            }
            return image;
        }

        public static void Update(Processed.Image image) => Add(image);

        public static void RemoveImage(Processed.Image image)
        {
            lock (Lock)
            {
                Images.Remove(KeyOf(image));
            }
        }

        public static void ClearImageQueue()
        {
            lock (Lock)
            {
                Images.Clear();
            }
        }

        public static Processed.Image GetNextImageByState(ImageProcessingState state) => First(i => i.State == state);

        public static Processed.Image GetImageByStateAndType(ImageProcessingState state, ProcessingType type) =>
            First(i => i.State == state && i.ProcessingType == type);

        public static int GetUnprocessedItemCount() =>
            Count(ImageProcessingState.New, ImageProcessingState.Unprocessed);

        public static int GetProcessingItemCount() => Count(ImageProcessingState.Processing);

        public static int GetProcessedItemCount() => Count(ImageProcessingState.UiBeingUpdated);

        /// <summary>
        /// Items whose work has started and not yet ended as Complete, Error or Failed.
        /// </summary>
        public static int GetActiveItemCount() => Count(ImageProcessingState.Processing,
            ImageProcessingState.Processed, ImageProcessingState.UiBeingUpdated, ImageProcessingState.FileRenamed);

        /// <summary>
        /// Items whose work has not started yet.
        /// </summary>
        public static int GetProcessItemCount() => GetUnprocessedItemCount();

        private static Processed.Image First(System.Func<Processed.Image, bool> match)
        {
            lock (Lock)
            {
                return Images.Values.FirstOrDefault(match);
            }
        }

        private static int Count(params ImageProcessingState[] states)
        {
            lock (Lock)
            {
                return Images.Values.Count(i => states.Contains(i.State));
            }
        }
    }
}
