/*
 * Tags queued images with keywords from the Api service and writes them into each file's metadata.
 * ProcessImageQueue pulls New items of AI or Details type, marks each Processing and starts a task
 * that waits on a semaphore capped at Globals.MaxNumberOfProcesses before running
 * ProcessImageAsync and passing its result to the callback. That method reads keywords and GPS
 * with the ExifTool executable at Globals.ExifToolPath and stops early on files holding
 * Globals.AllReadyProcessedTag. Otherwise it sends a resized, hash-cached copy of the image for
 * labelling, merges the keywords, optionally fills title and description, and saves back with
 * ExifTool. Item states are shared through the static Queue.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MibeTec.App.Win.Shared;
using MibeTec.App.Win.Shared.Processed;
using ImageMagick;
using Newtonsoft.Json;
using File = System.IO.File;
using Processed = MibeTec.App.Win.Shared.Processed;

namespace MibeTec.App.Win.Classes.Image
{
    /// <summary>
    /// Selects what ProcessImageAsync asks the services for: Keywords runs only the keyword
    /// request, TitleAndDescription only the title and description step, and
    /// TitleDescriptionAndKeywords both. In each case the marker tag is added to a non-null keyword
    /// list, and the save step runs once the image reaches it.
    /// </summary>
    public enum ProcessingType
    {
        Keywords,
        TitleAndDescription,
        TitleDescriptionAndKeywords
    }

    public class Processing
    {
        /// <summary>
        /// Called once for each item whose task gets past the semaphore, with the image as
        /// ProcessImageAsync left it, whether it was saved, skipped or failed.
        /// </summary>
        public delegate void WorkCompletedCallBack(Processed.Image imageProcessed);


        // Define a semaphore to limit the number of concurrent tasks
        private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(Globals.MaxNumberOfProcesses);

        // Process queue and track workers
        public async Task<bool> ProcessImageQueue(bool ignoreAllReadyProcessed, WorkCompletedCallBack callBack,
            ProcessingType getTitleAndDescription)
        {
            var tasks = new List<Task>();
            var cancellationTokenSource = new CancellationTokenSource();

            // The loop ends only when the queue reports no unprocessed items. A null from
            // GetNextImageByState just goes round and re-checks the count.
            while (Queue.GetUnprocessedItemCount() > 0 && !cancellationTokenSource.IsCancellationRequested)
            {
                Processed.Image nextImageToProcessState = Queue.GetNextImageByState(ImageProcessingState.New);

                if (nextImageToProcessState == null)
                {
                    continue;
                }
                
                // AI and Details items are started by this loop.
                if (nextImageToProcessState.ProcessingType is Queue.ProcessingType.AI or Queue.ProcessingType.Details)
                {
                    Console.WriteLine(nextImageToProcessState.FileName);
                    // The item is set to Processing and saved to the queue before its task starts,
                    // so it no longer carries the New state this loop selects on.
                    nextImageToProcessState.State = ImageProcessingState.Processing;
                    Queue.Update(nextImageToProcessState);


                    // The task starts at once but waits on the semaphore inside. Every selected
                    // item therefore gets a task straight away, while at most MaxNumberOfProcesses
                    // of them run ProcessImageAsync together.
                    var task = LimitConcurrencyAndProcessImage(nextImageToProcessState, ignoreAllReadyProcessed,
                        getTitleAndDescription, callBack, cancellationTokenSource.Token);
                    
                    tasks.Add(task);
                }
            }

            try
            {
                // A cancellation in any task is swallowed here. Any other exception from a task
                // propagates out of this method once all tasks have finished.
                await Task.WhenAll(tasks);
            }
            catch (OperationCanceledException)
            {
            }

            return !cancellationTokenSource.IsCancellationRequested; // Indicate success unless canceled
        }

        private async Task LimitConcurrencyAndProcessImage(Processed.Image nextImageToProcessState,
            bool ignoreAllReadyProcessed, ProcessingType getTitleAndDescription, WorkCompletedCallBack callBack,
            CancellationToken cancellationToken)
        {
            // The wait sits outside the try so that Release runs only after a slot was actually
            // taken. A cancelled wait throws OperationCanceledException and never reaches the
            // callback.
            await _semaphore.WaitAsync(cancellationToken);
            try
            {
                // ProcessImageAsync returns the image on its handled paths instead of throwing.
                // The callback therefore also receives error and skip outcomes, not just
                // successes.
                callBack(await ProcessImageAsync(nextImageToProcessState, ignoreAllReadyProcessed, getTitleAndDescription,
                    cancellationToken));
            }
            finally
            {
                _semaphore.Release();
            }
        }
        
        /// <summary>
        /// The Tag is a semicolon-separated list. The result is true only when an entry equals the
        /// marker exactly and ignoreAllReadyProcessed is false. A null Tag gives false.
        /// </summary>
        public static bool HasImageAlreadyBeenProcessed(TreeNode inNode, bool ignoreAllReadyProcessed)
        {
            if (inNode.Tag == null)
            {
                return false;
            }

            var splits = inNode.Tag.ToString().Split(';').ToList();
            // Exact, case-sensitive match. "mibetec - ai" or extra spaces do not count.
            splits = splits.Where(x => x.Equals(Globals.AllReadyProcessedTag)).ToList();
            if (ignoreAllReadyProcessed)
            {
                return false;
            }

            return splits.Count > 0;
        }

        /// <summary>
        /// Drives one image through the read, the skip check, the keyword request, the title and
        /// description lookup and the write, recording the outcome on the image and in Queue. A
        /// missing file gives Processed and removal from the queue, and an already-tagged file
        /// gives Processed. A read or request failure gives Error, a completed or failed write
        /// gives Processed with Success and ErrorMessage describing it, and a cancellation returns
        /// the image in whatever state it had reached.
        /// </summary>
        public async Task<Processed.Image> ProcessImageAsync(Processed.Image inImage,
            bool ignoreAllReadyProcessed, ProcessingType getImageTitleAndDescription, CancellationToken cancellationToken)
        {
            try
            {
                // Check for cancellation at the beginning of the task
                cancellationToken.ThrowIfCancellationRequested();

                // Check if the file path is a directory
                if (inImage.IsFile == false)
                {
                    // Busy is cleared here and at the already-processed return. The file is also
                    // removed from Queue, so the callback still sees it but the queue no longer
                    // tracks it.
                    Queue.Busy = false;
                    inImage.ErrorMessage = "File does not exist";
                    inImage.State = ImageProcessingState.Processed;
                    Queue.RemoveImage(inImage);
                    return inImage;
                }

                // After a successful read, Keywords holds the file's keywords (an empty list when
                // it has none) and Coordinates holds any GPS data. An ExifTool failure sets
                // Success false with an ErrorMessage, and the Success check further down acts on
                // that.
                inImage = await GetTagsAndGpsFromFileAsync(inImage);

                inImage.State = ImageProcessingState.Processing;
                Queue.Update(inImage);

                if (inImage.Keywords != null)
                {
                    // Equals is exact and case-sensitive, the same rule as
                    // HasImageAlreadyBeenProcessed. ProcessingType is set to AI, so the queue
                    // entry reads AI even if it was queued as Details.
                    if (inImage.Keywords.Any(x => x.Equals(Globals.AllReadyProcessedTag)) && ignoreAllReadyProcessed == false)
                    {
                        Queue.Busy = false;
                        inImage.State = ImageProcessingState.Processed;
                        inImage.ProcessingType = Queue.ProcessingType.AI;
                        Queue.Update(inImage);
                        return inImage;
                    }
                }

                // Check for cancellation before processing further
                cancellationToken.ThrowIfCancellationRequested();

                // GetKeyWordsTask replaces Keywords with a new list, so this reference keeps the
                // file's own keywords for the merge below. With ProcessingType.TitleAndDescription
                // no request is made, and both names point at the same list.
                var originalKeywords = inImage.Keywords;
                if (getImageTitleAndDescription is ProcessingType.Keywords
                    or ProcessingType.TitleDescriptionAndKeywords)
                {
                    inImage = await GetKeyWordsTask(inImage);
                }

                // A failed metadata read or keyword request stops here, marked Error. Nothing is
                // written to the file.
                if (inImage.Success == false)
                {
                    inImage.State = ImageProcessingState.Error;
                    Queue.Update(inImage);
                    return inImage;
                }

                if (inImage != null && inImage.Success)
                {
                    if (inImage.Keywords != null)
                    {
                        // Adding the marker to the saved keywords means the next read of this file
                        // finds it, and the file is skipped unless ignoreAllReadyProcessed is
                        // true.
                        inImage.Keywords.Add(Globals.AllReadyProcessedTag);
                        if (originalKeywords != null)
                        {
                            // Service keywords come first, then the file's keywords; Distinct is
                            // case-sensitive and keeps the first occurrence. Example: [Tree, Sky,
                            // MibeTec - AI] merged with [Sky, Family] gives [Tree, Sky, MibeTec
                            // - AI, Family].
                            inImage.Keywords = inImage.Keywords.Concat(originalKeywords).Distinct().ToList();
                        }

                        if (getImageTitleAndDescription is ProcessingType.TitleDescriptionAndKeywords
                            or ProcessingType.TitleAndDescription)
                        {
                            // The file's existing Title and Description are read first.
                            // ReadTitleAndDescriptionFromFileAsync sets each to null when ExifTool
                            // prints no such line, which is what makes the emptiness test below
                            // true.
                            inImage = await ReadTitleAndDescriptionFromFileAsync(Globals.ExifToolPath, inImage);

                            // If no description or title then hit the server to get one
                            if (string.IsNullOrEmpty(inImage.Title) && string.IsNullOrEmpty(inImage.Description))
                            {
                                // Check for cancellation before making another HTTP request
                                cancellationToken.ThrowIfCancellationRequested();

                                Api api = new Api();
                                // The request is made only when both fields are empty, and it
                                // sends the merged keywords with the marker included. A failed or
                                // data-less reply leaves both fields as they were read, and the
                                // save then goes ahead without them.
                                var result = await api.GetImageTitleAndDescriptionAsync(inImage.Keywords);
                                if (result.Success && result.Data != null)
                                {
                                    if (string.IsNullOrEmpty(inImage.Title))
                                    {
                                        inImage.Title = result.Data.Title;
                                    }

                                    if (string.IsNullOrEmpty(inImage.Description))
                                    {
                                        inImage.Description = result.Data.Description;
                                    }
                                }
                            }
                        }
                    }

                    // Check for cancellation before writing to the file
                    cancellationToken.ThrowIfCancellationRequested();

                    try
                    {
                        // SaveKeywordsToFileAsync reports most ExifTool failures through Success
                        // and ErrorMessage instead of throwing, and the catch below records a throw
                        // the same way. Either way the image is then marked Processed.
                        inImage = await SaveKeywordsToFileAsync(Globals.ExifToolPath, inImage);
                        Console.WriteLine(@"Keywords saved to: " + inImage.FileName);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(@"Error writing metadata to file: " + e.Message);
                        inImage.Success = false;
                        inImage.ErrorMessage = @"Error writing metadata to file: " + e.Message;
                    }

                    // Processed is set whatever the save outcome, replacing the Failed state that
                    // SaveKeywordsToFileAsync sets after renaming a file. Callers tell success
                    // from failure by Success and ErrorMessage.
                    inImage.State = ImageProcessingState.Processed;
                    Queue.Update(inImage);
                    return inImage;
                }
            }
            catch (OperationCanceledException)
            {
                // A cancellation lands here and returns the image unchanged, still Processing if
                // it got past the first update. This includes a TaskCanceledException that
                // GetKeyWordsTask rethrows when its token was not cancelled.
                return inImage;
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                // Any other exception marks the image Error, while Success and ErrorMessage are
                // left as they were.
                inImage.State = ImageProcessingState.Error;
                Queue.Update(inImage);
            }

            return inImage;
        }

        /// <summary>
        /// Turns the image file into a base64 request for label, landmark and text detection, sends
        /// it with the file name through Api.GetKeywords, and replaces Keywords with the returned
        /// list. Failures are reported through Success false, which ProcessImageAsync turns into
        /// the Error state.
        /// </summary>
        private static async Task<Processed.Image> GetKeyWordsTask(Processed.Image inImageProcessed)
        {
            var outKeywords = new List<string>();

            // GcsImageUri stays empty, and the image is supplied inline through content further
            // down.
            Shared.Image newImage = new Shared.Image
            {
                source = new Source
                {
                    GcsImageUri = "",
                }
            };


            // Bytes come from the cache or from a fresh resize. Null and zero-length results both
            // give an empty base64 string, so the method stops before any request is sent.
            byte[] bytesOut = await GetImageAsync(inImageProcessed.FileName);

            string base64String = bytesOut == null ? "" : Convert.ToBase64String(bytesOut);
            if (base64String.Length == 0)
            {
                inImageProcessed.Success = false;
                inImageProcessed.ErrorMessage = "No bytes returned from get image";
                return inImageProcessed;
            }

            newImage.content = base64String;

            Feature classificationRequest = new Feature { type = "LABEL_DETECTION" };
            Feature landmarkRequest = new Feature { type = "LANDMARK_DETECTION" };
            Feature textDetectionRequest = new Feature { type = "TEXT_DETECTION" };

            var featuresNew = new List<Feature>
            {
                classificationRequest,
                landmarkRequest,
                textDetectionRequest
            };

            Request requests = new Request
            {
                features = featuresNew,
                image = newImage
            };
            List<Request> listOfRequests = new List<Request>
            {
                requests
            };
            PayLoad payLoad = new PayLoad
            {
                requests = listOfRequests
            };
            try
            {
                // The serialized text is discarded. A serialization failure is logged and
                // rethrown, and it reaches ProcessImageAsync's general catch, which marks the
                // image Error.
                JsonConvert.SerializeObject(payLoad); //Use for debugging
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                throw;
            }

            AppPayLoad appPayLoad = new AppPayLoad
            {
                PayLoad = payLoad,
                FileName = inImageProcessed.FileName
            };

            try
            {
                Console.WriteLine(
                    @"GetKeyWordsTask File in = " + inImageProcessed.FileName); //Use for troubleshooting

                Api api = new Api();
                // A reply with Success false returns with the service's Message as ErrorMessage
                // and leaves Keywords as read from the file.
                var getKeywords = await api.GetKeywords(appPayLoad);
                if (getKeywords.Success == false)
                {
                    inImageProcessed.Success = false;
                    inImageProcessed.ErrorMessage = getKeywords.Message;
                    return inImageProcessed;
                }

                Console.WriteLine(
                    @"GetKeyWordsTask File out = " + inImageProcessed.FileName); //Use for troubleshooting
                if (getKeywords.Data != null && getKeywords.Success)
                {
                    outKeywords.AddRange(getKeywords.Data);
                }

                // Keywords is replaced, not extended: a successful reply with null Data leaves an
                // empty list. The file's own keywords survive only through originalKeywords in
                // ProcessImageAsync.
                inImageProcessed.Keywords = outKeywords;

                if (getKeywords.Success == false && getKeywords.Message == "Bad Gateway")
                {
                    Queue.ClearImageQueue();
                    MessageBox.Show(
                        @"There was an issue with the server and your processing has been stopped.  Please try again in a few minutes");
                    inImageProcessed.Success = false;
                    inImageProcessed.ErrorMessage = "Unable to reach server";
                    return inImageProcessed;
                }


                return inImageProcessed;
            }
            catch (TaskCanceledException ex)
            {
                // Check if it was a cancellation
                if (ex.CancellationToken.IsCancellationRequested)
                {
                    inImageProcessed.Success = false;
                    // The Failed state set here is overwritten with Error by ProcessImageAsync,
                    // because Success is false.
                    inImageProcessed.State = ImageProcessingState.Failed;
                    inImageProcessed.ErrorMessage = "Request was canceled";
                    return inImageProcessed;
                }

                // Otherwise, handle the timeout exception
                throw;
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                inImageProcessed.Success = false;
                inImageProcessed.State = ImageProcessingState.Failed;
                return inImageProcessed;
            }
        }

        /// <summary>
        /// Returns ExifTool's raw standard output for the two GPS tags, in its default "Tag Name :
        /// value" form that ParseGpsData reads. The exit code is not checked. Output is read to the
        /// end before WaitForExit, so a full output pipe cannot stall the child process.
        /// </summary>
        public static async Task<string> GetGpsDataFromImage(string exifToolPath, string imagePath)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = exifToolPath,
                Arguments = $"-GPSLatitude -GPSLongitude \"{imagePath}\"",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using (Process process = new Process())
            {
                process.StartInfo = startInfo;
                process.Start();
                string output = await process.StandardOutput.ReadToEndAsync();
                process.WaitForExit();
                return output;
            }
        }

        public static async Task<Processed.Image> GetTagsAndGpsFromFileAsync(Processed.Image inImage)
        {
            // Check if the file path is a directory
            if (inImage.IsFile == false)
            {
                inImage.Success = false;
                inImage.ErrorMessage = "File does not exist";
                return inImage;
            }

            try
            {
                inImage = await ReadKeywordsFromFileAsync(Globals.ExifToolPath, inImage);

                string strGpsData = await GetGpsDataFromImage(Globals.ExifToolPath, inImage.FileName);

                // Only non-empty output is parsed; otherwise Coordinates keeps whatever value it
                // already had.
                if (strGpsData != "")
                {
                    inImage.Coordinates = ParseGpsData(strGpsData);
                }
            }
            catch (Exception e)
            {
                // Exceptions are recorded as Success false rather than thrown, including ExifTool
                // failing to start and a FormatException from GPS parsing. ProcessImageAsync then
                // marks the image Error.
                inImage.Success = false;
                inImage.ErrorMessage = @"Error reading metadata from file: " + e.Message;
                Console.WriteLine(inImage.ErrorMessage);
            }

            return inImage;
        }

        /// <summary>
        /// Lines are matched by their "GPS Latitude" or "GPS Longitude" prefix, and the text after
        /// the first colon is converted. A tag that is absent leaves that field at its default.
        /// Example: GPS Latitude : 51 deg 30' 26.00" N gives 51.50722.
        /// </summary>
        public static GpsCoordinates ParseGpsData(string exifData)
        {
            GpsCoordinates coordinates = new GpsCoordinates();

            string[] lines = exifData.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);

            foreach (var line in lines)
            {
                if (line.StartsWith("GPS Latitude"))
                {
                    coordinates.Latitude = ConvertDmsToDecimal(line.Split(':')[1].Trim());
                }
                else if (line.StartsWith("GPS Longitude"))
                {
                    coordinates.Longitude = ConvertDmsToDecimal(line.Split(':')[1].Trim());
                }
            }

            return coordinates;
        }

        /// <summary>
        /// Strips "deg", splits on spaces and the minute and second marks, and needs at least three
        /// parts, otherwise it returns 0. Example: 0 deg 7' 39.00" W splits into 0, 7, 39.00 and W,
        /// giving 0 + 7/60 + 39/3600 = 0.1275, and the W makes it -0.1275. Invariant culture keeps
        /// '.' as the decimal point on every locale, and non-numeric parts throw FormatException.
        /// </summary>
        private static double ConvertDmsToDecimal(string dms)
        {
            if (string.IsNullOrEmpty(dms))
            {
                return 0.0;
            }

            var parts = dms.Replace("deg", "").Trim()
                .Split(new[] { ' ', '\'', '"' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 3)
            {
                return 0.0;
            }

            double degrees = double.Parse(parts[0], CultureInfo.InvariantCulture);
            double minutes = double.Parse(parts[1], CultureInfo.InvariantCulture);
            double seconds = double.Parse(parts[2], CultureInfo.InvariantCulture);

            bool isSouthOrWest = dms.Contains("S") || dms.Contains("W");
            double result = degrees + (minutes / 60.0) + (seconds / 3600.0);

            return isSouthOrWest ? -result : result;
        }


        /// <summary>
        /// SHA-256 over the UTF-8 bytes of the input, which always gives 32 bytes.
        /// </summary>
        public static byte[] GetHash(string inputString)
        {
            using (HashAlgorithm algorithm = System.Security.Cryptography.SHA256.Create())
                return algorithm.ComputeHash(Encoding.UTF8.GetBytes(inputString));
        }

        /// <summary>
        /// Two upper-case hex characters per byte, so the result is always 64 characters. It serves
        /// as the cache file name for an image path.
        /// </summary>
        public static string GetHashString(string inputString)
        {
            StringBuilder sb = new StringBuilder();
            foreach (byte b in GetHash(inputString))
                sb.Append(b.ToString("X2"));

            return sb.ToString();
        }

        /// <summary>
        /// The cache key depends only on the path string, not the file contents. On a miss,
        /// ConvertImageToJpegAsync both writes the cache file and returns the bytes. Any exception
        /// yields null, which GetKeyWordsTask reports as no bytes.
        /// </summary>
        public static async Task<byte[]> GetImageAsync(string inFileLocation)
        {
            try
            {
                string hashFileLocation = Path.Combine(Globals.AppCachePath, GetHashString(inFileLocation));


                if (File.Exists(hashFileLocation))
                {
                    return await ReadFileToBytesAsync(hashFileLocation);
                }

                // If there is no cached file then lets run ImageMagick

                return await Task.Run(() => ConvertImageToJpegAsync(inFileLocation, hashFileLocation));
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                return null;
            }
        }

        /// <summary>
        /// The MemoryStream is pre-sized to the file length. Errors are logged and give null.
        /// </summary>
        private static async Task<byte[]> ReadFileToBytesAsync(string filePath)
        {
            try
            {
                using (FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096,
                           useAsync: true))
                using (MemoryStream memoryStream = new MemoryStream((int)stream.Length))
                {
                    await stream.CopyToAsync(memoryStream);
                    return memoryStream.ToArray();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                return null;
            }
        }

        /// <summary>
        /// Output is split on CRLF only, and each value is taken after the first colon, so colons
        /// inside a title survive. Both fields are assigned even when not found, so an earlier
        /// value is replaced with null, and a later Description or ImageDescription line overwrites
        /// an earlier one. On a non-zero exit code neither field is touched and Success is set
        /// false.
        /// </summary>
        public static async Task<Processed.Image> ReadTitleAndDescriptionFromFileAsync(string exifToolPath,
            Processed.Image inImageProcessed)
        {
            var arguments = $"-Title -Description \"{inImageProcessed.FileName}\"";

            var startInfo = new ProcessStartInfo
            {
                FileName = exifToolPath,
                Arguments = arguments,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            string title = null;
            string description = null;

            // The closure sets fields on inImageProcessed on a pool thread, and the same image is
            // returned after the await.
            await Task.Run(() =>
            {
                using (var process = new Process())
                {
                    process.StartInfo = startInfo;
                    process.Start();

                    using (var outputReader = process.StandardOutput)
                    {
                        var outputLines = outputReader.ReadToEnd()
                            .Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                        process.WaitForExit();

                        if (process.ExitCode != 0)
                        {
                            using (StreamReader errorReader = process.StandardError)
                            {
                                string errorMessage = errorReader.ReadToEnd();
                                inImageProcessed.Success = false;
                                inImageProcessed.ErrorMessage = "ExifTool returned an error: " + errorMessage;
                                return;
                            }
                        }

                        foreach (var line in outputLines)
                        {
                            if (line.StartsWith("Title"))
                            {
                                title = line.Split(new[] { ':' }, 2)[1].Trim();
                            }
                            else if (line.StartsWith("Description") || line.StartsWith("ImageDescription"))
                            {
                                description = line.Split(new[] { ':' }, 2)[1].Trim();
                            }
                        }

                        inImageProcessed.Title = title;
                        inImageProcessed.Description = description;
                    }
                }
            });

            return inImageProcessed;
        }

        /// <summary>
        /// With -s -s -s, ExifTool prints only the value, with Subject list items joined by ", ".
        /// Line breaks are removed and the text is split on that separator. Example: Tree, Sky
        /// becomes [Tree, Sky], and a file without Subject yields an empty list, not null.
        /// </summary>
        public static async Task<Processed.Image> ReadKeywordsFromFileAsync(string exifToolPath,
            Processed.Image inImageProcessed)
        {
            var arguments = $"-s -s -s -Subject \"{inImageProcessed.FileName}\"";
            var startInfo = new ProcessStartInfo
            {
                FileName = exifToolPath,
                Arguments = arguments,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            var keywords = new List<string>();
            // The lambda's return value is discarded; the result reaches the caller through the
            // changes made to inImageProcessed.
            await Task.Run(() =>
            {
                using (var process = new Process())
                {
                    process.StartInfo = startInfo;
                    process.Start();

                    using (StreamReader outputReader = process.StandardOutput)
                    {
                        var output = outputReader.ReadToEnd().Replace("\r", "").Replace("\n", "");
                        process.WaitForExit();

                        // On a non-zero exit, Keywords is left unchanged and Success is set false.
                        // The binary-zeros message is replaced with a shorter text.
                        if (process.ExitCode != 0)
                        {
                            using (StreamReader errorReader = process.StandardError)
                            {
                                string errorMessage = errorReader.ReadToEnd();

                                if (errorMessage.Contains("Error: First ") &&
                                    errorMessage.Contains("of file is binary zeros"))
                                {
                                    errorMessage = "Error: Reading keywords from file.";
                                }

                                inImageProcessed.Success = false;
                                inImageProcessed.ErrorMessage = "ExifTool returned an error: " + errorMessage;
                                return inImageProcessed;
                            }
                        }

                        var newKeywords = output.Split(new string[] { ", " }, StringSplitOptions.RemoveEmptyEntries);
                        keywords.AddRange(newKeywords);
                        inImageProcessed.Keywords = keywords;
                        return inImageProcessed;
                    }
                }
            });

            return inImageProcessed;
        }

        /// <summary>
        /// Escapes a value for use inside double quotes on a Windows command line. A run of
        /// backslashes before a quote is doubled and the quote gets its own backslash, other
        /// backslashes stay as they are, and trailing backslashes are doubled so they do not escape
        /// the closing quote the caller adds. Example: say "hi" becomes say \"hi\", and C:\dir\
        /// becomes C:\dir\\. Null and empty are returned as given.
        /// </summary>
        private static string EscapeArgument(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            var sb = new StringBuilder();
            int backslashes = 0;
            foreach (char c in value)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }

                if (c == '"')
                {
                    sb.Append('\\', backslashes * 2 + 1);
                }
                else
                {
                    sb.Append('\\', backslashes);
                }

                backslashes = 0;
                sb.Append(c);
            }

            sb.Append('\\', backslashes * 2);
            return sb.ToString();
        }

        /// <summary>
        /// Builds one ExifTool command that sets Subject and Keywords to the keyword list, adds
        /// Title and Description when they are not null, and overwrites the file in place. A
        /// non-zero exit can lead to a retry of this method with replayOnError true, either after
        /// deleting a leftover temporary file or after renaming a file whose content does not match
        /// its extension. Other failures set Success false with a generic message.
        /// </summary>
        public static async Task<Processed.Image> SaveKeywordsToFileAsync(string exifToolPath,
            Processed.Image inImageProcessed, bool replayOnError = false)
        {
            // Each keyword adds a -Subject and a -keywords assignment, and repeated assignments to
            // an ExifTool list tag build the list, so [Tree, Sky] writes both items to both tags.
            // A null or empty list produces the empty assignments, which remove both tags.
            string arguments = inImageProcessed.Keywords != null ? inImageProcessed.Keywords.Aggregate("", (current, singleKeyword) => current + (" -Subject=\"" + EscapeArgument(singleKeyword) + "\" -keywords=\"" + EscapeArgument(singleKeyword) + "\"")) : "-Subject=\"\" -Keywords=\"\"";

            if (arguments == "")
            {
                arguments = "-Subject=\"\" -Keywords=\"\"";
            }

            string strTitleArgs = "";
            if (inImageProcessed.Title != null)
            {
                strTitleArgs = " -Title=\"" + EscapeArgument(inImageProcessed.Title) + "\"";
            }

            string strDescriptionArgs = "";
            if (inImageProcessed.Description != null)
            {
                strDescriptionArgs = " -Description=\"" + EscapeArgument(inImageProcessed.Description) + "\"";
            }


            // -overwrite_original makes ExifTool replace the file without leaving a backup copy.
            arguments = arguments + " " + strTitleArgs + " " + strDescriptionArgs + " -overwrite_original \"" +
                        inImageProcessed.FileName + "\"";

            var startInfo = new ProcessStartInfo
            {
                FileName = exifToolPath,
                Arguments = arguments,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            await Task.Run(async () =>
            {
                using (var process = new Process())
                {
                    process.StartInfo = startInfo;
                    process.Start();

                    process.WaitForExit();

                    if (process.ExitCode != 0)
                    {
                        string errorMessage = await process.StandardError.ReadToEndAsync();
                        Console.Write(errorMessage);

                        // With replayOnError true, any error enters this branch. The path is taken
                        // as the message with the prefix and CRLFs removed, and nothing happens
                        // unless that path exists.
                        if (errorMessage.Contains("Error: Temporary file already exists:") | replayOnError)
                        {
                            string filename = errorMessage.Replace("Error: Temporary file already exists:", "");
                            filename = filename.Replace("\r\n", "");

                            if (File.Exists(filename))
                            {
                                var tempFile = new FileInfo(filename);
                                tempFile.Delete();
                                inImageProcessed =
                                    await SaveKeywordsToFileAsync(exifToolPath, inImageProcessed, true);
                                return inImageProcessed;
                            }
                        }


                        // Only a first attempt renames: the file gets .jpg when ExifTool says the
                        // PNG looks like a JPEG, otherwise .png. Example: photo.png holding JPEG
                        // data is moved to photo.jpg and saved again.
                        if (errorMessage.Contains("Error: Not a valid ") & !replayOnError)
                        {
                            string extension = ".png";

                            if (errorMessage.Contains("Error: Not a valid PNG (looks more like a JPEG)"))
                            {
                                extension = ".jpg";
                            }


                            var newFileName = Path.ChangeExtension(inImageProcessed.FileName, extension);

                            if (inImageProcessed.FileName is null)
                            {
                                inImageProcessed.Success = false;
                                inImageProcessed.ErrorMessage = "No file name supplied";
                                return inImageProcessed;
                            }


                            if (newFileName is null)
                            {
                                inImageProcessed.Success = false;
                                inImageProcessed.ErrorMessage = "Tried to rename to " + extension +
                                                                " as it looks like a " + extension +
                                                                " but was unable  to get the new file name";
                                return inImageProcessed;
                            }

                            try
                            {
                                // Move the file to a new location with the new extension
                                File.Move(inImageProcessed.FileName, newFileName);
                                // The item now points at the renamed file and keeps Success true
                                // and ErrorMessage "File name was changed" unless the retry fails.
                                // The Failed state is later replaced by Processed in
                                // ProcessImageAsync. A Move failure, such as an existing target,
                                // is logged and rethrown to ProcessImageAsync's write catch.
                                inImageProcessed.FileName = newFileName;
                                inImageProcessed.ErrorMessage = "File name was changed";
                                inImageProcessed.Success = true;
                                inImageProcessed.State = ImageProcessingState.Failed;
                                inImageProcessed =
                                    await SaveKeywordsToFileAsync(exifToolPath, inImageProcessed, true);
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine(e);
                                throw;
                            }

                            return inImageProcessed;
                        }

                        inImageProcessed.Success = false;
                        inImageProcessed.ErrorMessage = "Unable to save keywords to file";
                        return inImageProcessed;
                    }

                    return inImageProcessed;
                }
            });

            return inImageProcessed;
        }

        /// <summary>
        /// Loads the file with ImageMagick, and with Greater set it shrinks only images larger than
        /// 1600 on a side, keeping the aspect ratio: 4000x3000 becomes 1600x1200, while 1200x800 is
        /// left as is. The cache file gets the resized image written as BMP, or a copy of the
        /// original if the result still exceeds 1600. The returned bytes always come from the
        /// in-memory image, and errors are logged and give null.
        /// </summary>
        public static async Task<byte[]> ConvertImageToJpegAsync(string inputFilePath, string outputFilePath)
        {
            try
            {
                // Load the image using ImageMagick
                using (var image = new MagickImage(inputFilePath))
                {
                    // Shrink the image to fit within 1600x1600
                    var geometry = new MagickGeometry(1600, 1600)
                    {
                        IgnoreAspectRatio = false,
                        Greater = true
                    };
                    image.Resize(geometry);


                    // If the resized image is still larger than 1600x1600, copy the original file instead
                    if (image.Height > 1600 || image.Width > 1600)
                    {
                        File.Copy(inputFilePath, outputFilePath, true);
                    }
                    else
                    {
                        // Set the output format
                        image.Format = MagickFormat.Bmp;
                        // Save the converted image
                        await image.WriteAsync(outputFilePath);
                    }

                    Console.WriteLine(@"Image converted and resized successfully from " +
                                      inputFilePath + " to " + outputFilePath);
                    return image.ToByteArray();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(@"Error converting and resizing image: " + e.Message);
                return null;
            }
        }


        /// <summary>
        /// Copies the file into inDir, creating the directory first. A name without an extension
        /// gets .jpg appended, and an existing target is overwritten. Exceptions are logged and
        /// rethrown.
        /// </summary>
        private static void CopyFile(FileSystemInfo inDir, FileSystemInfo filename)
        {
            string dir = inDir.FullName;

            try
            {
                if (Directory.Exists(dir) == false)
                {
                    Directory.CreateDirectory(dir);
                }

                var extension = "";
                if (filename.Extension == "")
                {
                    extension = ".jpg";
                }

                string outputFilePath = Path.Combine(dir, filename.Name + extension);

                File.Copy(filename.FullName, outputFilePath, true);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                throw;
            }
        }

        /// <summary>
        /// Adds the node's file to Queue as an AI item, using node.Name as the path, and reads its
        /// metadata right away. A read failure colours the node red and clears Queue.Busy. A file
        /// already holding the marker is set to Error unless ignoreAllReadyProcessed is true;
        /// otherwise the read metadata is saved to the queue entry.
        /// </summary>
        public static async Task<Processed.Image> ProcessSingleNodeAndAddItToTheImageProcessingQueAsync(
            TreeNode node,
            bool ignoreAllReadyProcessed)
        {
            Processed.Image processedImage = Queue.Add(node.Name, Queue.ProcessingType.AI);
            processedImage = await GetTagsAndGpsFromFileAsync(processedImage);

            if (!processedImage.Success)
            {
                node.BackColor = Color.Red;
                Queue.Busy = false;
            }
            else
            {
                if (processedImage.Keywords != null)
                {
                    // An already-tagged file is set to Error here, so it is skipped, unless
                    // ignoreAllReadyProcessed is true.
                    if (processedImage.Keywords.Any(x => x.Equals(Globals.AllReadyProcessedTag)) & !ignoreAllReadyProcessed)
                    {
                        processedImage.State = ImageProcessingState.Error;
                        Queue.Update(processedImage);
                        return processedImage;
                    }
                }

                Queue.Update(processedImage);
            }

            return processedImage;
        }
        
    }
}
