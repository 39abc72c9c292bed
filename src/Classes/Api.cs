/*
 * Wraps the backend web API for the desktop app, so that every request goes through one HttpClient
 * that carries the API key header from Globals. GetAsync sends plain GETs. PostAsync and PutAsync
 * send JSON bodies and also set a bearer token from Globals.userLogin.Jwt. The three typed helpers
 * serialize their input with Newtonsoft.Json, call PostAsync with a fixed resource path, and turn
 * the HTTP reply into a ServiceResponse. They differ in failure handling: the blog-text call
 * returns failures as a message, while the other two log and rethrow.
 */
using MibeTec.App.Win.Shared;
using MibeTec.App.Win.Shared.Processed;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace MibeTec.App.Win.Classes
{
    /// <summary>
    /// Owns one HttpClient for its lifetime, so headers set on it persist across every request made
    /// through the same instance.
    /// </summary>
    internal class Api
    {
        private readonly HttpClient _httpClient;


        public Api()
        {
            _httpClient = new HttpClient();

            // The API key header is added once, here, and is then sent with every GET, POST and
            // PUT from this instance.
            if (!_httpClient.DefaultRequestHeaders.Contains(Globals.ApikeyName))
            {
                _httpClient.DefaultRequestHeaders.Add(Globals.ApikeyName, Globals.ApikeyValue);
            }
        }

        /// <summary>
        /// Returns a JSON string object
        /// </summary>
        /// <param name="resourcePath"></param>
        /// <returns></returns>
        public async Task<string> GetAsync(string resourcePath)
        {
            // No status check is made, so an error response still returns its body text. Any
            // Authorization header set earlier by PostAsync or PutAsync on this instance is sent
            // here too.
            var response = await _httpClient.GetAsync(Globals.MainWebUrl + "/" + resourcePath).ConfigureAwait(false);
            if (response.Content == null)
            {
                return null;
            }

            return await response.Content.ReadAsStringAsync();
        }

        /// <summary>
        /// Builds a filename/title/description list from the processed images and posts it for blog
        /// text. Every exception, including a null list hitting the dereference below, is caught
        /// and comes back as Success false with the exception message, so callers never see a
        /// throw.
        /// </summary>
        public async Task<ServiceResponse<string>> GetBlogTextFromImagesProcessedAsync(List<MibeTec.App.Win.Shared.Processed.Image>? inImageProcessList)
        {
            ServiceResponse<string> outResponse = new() { Success = false, Message = "" };
            try
            {
                // Create a list of file names, titles and descriptions
                List<ImageTitleAndDescription> titleAndDescriptionList = new List<ImageTitleAndDescription>();

                foreach (var file in inImageProcessList!)
                {
                    ImageTitleAndDescription image = new ImageTitleAndDescription { Filename = file.FileName, Title = file.Title, Description = file.Description };
                    titleAndDescriptionList.Add(image);
                }

                // Serialize the list to a JSON string
                string jsonString = JsonConvert.SerializeObject(titleAndDescriptionList);

                // If PostAsync returns null, the IsSuccessStatusCode check below throws and ends
                // in the catch block.
                HttpResponseMessage response = await PostAsync("OpenAI/generate-blog-text", jsonString);

                if (!response.IsSuccessStatusCode)
                {
                    outResponse = new ServiceResponse<string> { Success = false, Message = response.ReasonPhrase };
                    return outResponse;
                }
                // Only the data field of the reply is used. Success is set from the HTTP status
                // alone, not from the reply's own success flag.
                var r = JsonConvert.DeserializeObject<Blogobject>(await response.Content.ReadAsStringAsync());

                outResponse.Success = true;
                outResponse.Data = r.data;
                return outResponse;
            }
            catch (Exception ex)
            {

                Console.WriteLine(ex);
                outResponse.Message = ex.Message;
                return outResponse;
            }
        }
        /// <summary>
        /// Shape of the generate-blog-text reply body, with property names matching its JSON
        /// fields.
        /// </summary>
        public class Blogobject
        {
            public string data { get; set; }
            public bool success { get; set; }
            public int errorCode { get; set; }
            public string message { get; set; }
        }

        /// <summary>
        /// A null keyword list serializes to the JSON literal null and is still posted. Errors are
        /// logged and rethrown instead of being wrapped.
        /// </summary>
        public async Task<ServiceResponse<ImageTitleAndDescription>> GetImageTitleAndDescriptionAsync(List<string>? inKeywordsList)
        {
            try
            {
                // Serialize the list of keywords to a JSON string
                string jsonString = JsonConvert.SerializeObject(inKeywordsList);

                ServiceResponse<ImageTitleAndDescription> outResponse = new() { Success = false, Message = "" };

                HttpResponseMessage response = await PostAsync("OpenAI/generate-title-description", jsonString);

                if (!response.IsSuccessStatusCode)
                {
                    outResponse = new ServiceResponse<ImageTitleAndDescription>
                        { Success = false, Message = response.ReasonPhrase };
                    return outResponse;
                }
                // Only Data is copied from the server's ServiceResponse, so its Success and
                // Message are replaced by the values set here.
                ServiceResponse<ImageTitleAndDescription> t = JsonConvert.DeserializeObject<ServiceResponse<ImageTitleAndDescription>>(await response.Content!.ReadAsStringAsync());

                outResponse.Success = true;
                outResponse.Data = t.Data;
                return outResponse;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }

        /// <summary>
        /// Unlike the other helpers, this returns the server's deserialized ServiceResponse as is.
        /// The result can be null if the body deserializes to null.
        /// </summary>
        public async Task<ServiceResponse<List<string>>?> GetKeywords(AppPayLoad request)
        {
            try
            {
                // Serialize the object to a JSON string
                string jsonString = JsonConvert.SerializeObject(request);

                HttpResponseMessage response = await PostAsync("Image/keywords", jsonString);

                if (!response.IsSuccessStatusCode)
                {
                    return new ServiceResponse<List<string>> { Success = false, Message = response.ReasonPhrase };
                }
                var ret = JsonConvert.DeserializeObject<ServiceResponse<List<string>>>(await response.Content.ReadAsStringAsync()) ;
                return ret;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }

        /// <summary>
        /// Serves the typed helpers and can also be called directly. It returns the raw response
        /// without checking status, or null when the response has no content.
        /// </summary>
        public async Task<HttpResponseMessage> PostAsync(string resourcePath, string inPayload)
        {
            HttpResponseMessage httpResponse;
            try
            {

                // Create an HttpContent object from the JSON string
                var httpContent = new StringContent(inPayload, Encoding.UTF8, "application/json");

                // Assigned on the shared default headers on each call, so the latest Jwt is also
                // sent by later requests of any kind from this instance.
                _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Globals.userLogin.Jwt);
                // Send the POST request
                httpResponse = await _httpClient.PostAsync(Globals.MainWebUrl + "/" + resourcePath, httpContent).ConfigureAwait(false);


                if (httpResponse.Content == null)
                {
                    return null;
                }

                var r = await httpResponse.Content.ReadAsStringAsync();
            }

            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }

            return httpResponse;
        }

        public async Task<HttpResponseMessage> PutAsync(string resourcePath, string inPayload)
        {
            HttpResponseMessage httpResponse;
            try
            {

                // Create an HttpContent object from the JSON string
                var httpContent = new StringContent(inPayload, Encoding.UTF8, "application/json");

                // Same shared-header token assignment as in PostAsync.
                _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Globals.userLogin.Jwt);
                // Send the PUT request
                httpResponse = await _httpClient.PutAsync(Globals.MainWebUrl + "/" + resourcePath, httpContent).ConfigureAwait(false);
               


                if (httpResponse.Content == null)
                {
                    return null;
                }

                var r = await httpResponse.Content.ReadAsStringAsync();
            }

            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }

            return httpResponse;
        }
    }
}
