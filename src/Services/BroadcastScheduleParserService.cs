/*
 * Downloads a day's broadcast schedule as XML over HTTP and turns it into ScheduleData made of
 * folders and files. GetScheduleForDateAsync builds the dated URL and calls GetScheduleDataAsync.
 * That method first gets a Basic authorization header from GetBroadcastAuthorizationAsync, which
 * is built from a secrets download in FetchDopplerSecretsAsync. Failures fetching or parsing the
 * schedule are logged and give an empty ScheduleData, while failures getting the secrets are
 * thrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml.Linq;
using SatellaviewPlusX5.DataModel;
namespace SatellaviewPlusX5.Services
{
    public class BroadcastScheduleParserService
    {
        /// <summary>
        /// Host of the schedule files and the SatData downloads; SATELLAVIEW_BROADCAST_SERVER
        /// replaces it when set.
        /// </summary>
        public static string BroadcastServer => Environment.GetEnvironmentVariable("SATELLAVIEW_BROADCAST_SERVER") ?? "https://broadcast-data.example";

        public async Task<ScheduleData> GetScheduleDataAsync(string url)
        {
            // A new client is made on every call and disposed when the call ends, also when the
            // secrets fetch throws.
            using HttpClient client = new(new HttpClientHandler
            {
                AllowAutoRedirect = true,
                UseDefaultCredentials = true
            });

            // Fetched on every call, so each schedule request first makes a secrets request.
            // Exceptions from it are not caught by the handlers below.
            client.DefaultRequestHeaders.Authorization = await GetBroadcastAuthorizationAsync();

            string xmlContent;
            try
            {
                xmlContent = await client.GetStringAsync(url);
            }
            catch (Exception ex)
            {
                App.LogUpdate($"Something went wrong when fetching the schedule file: {ex.Message}", ex);
                // Returns an empty ScheduleData rather than throwing, so GetScheduleForDateAsync
                // can try its other date format.
                return new ScheduleData();
            }

            XDocument xmlDoc;
            try
            {
                xmlDoc = XDocument.Parse(xmlContent);
            }
            catch (Exception ex)
            {
                App.LogUpdate($"Something went wrong when reading the schedule file: {ex.Message}", ex);
                return new ScheduleData();
            }

            // Keeps each folder element, at any depth, that has a file with a non-blank path
            // attribute, and keeps only those files; the path value itself is not stored. For
            // example, a folder with one file having path="a" and one having path="" yields one
            // file, and a folder whose files all lack path is skipped. Missing name or time
            // attributes become null through the string casts.
            var folders = xmlDoc.Descendants("folder")
                .Where(folder => folder.Elements("file")
                    .Any(file => !string.IsNullOrWhiteSpace((string)file.Attribute("path"))))
                .Select(folder => new FolderInfo
                {
                    FolderName = (string)folder.Attribute("name"),
                    Files = folder.Elements("file")
                        .Where(file => !string.IsNullOrWhiteSpace((string)file.Attribute("path")))
                        .Select(file => new FileInfoData
                        {
                            FileName = (string)file.Attribute("name"),
                            StartTime = (string)file.Attribute("starttime"),
                            EndTime = (string)file.Attribute("endtime")
                        }).ToList()
                })
                .ToList();

            return new ScheduleData { Folders = folders };
        }

        /// <summary>
        /// Today's schedule for a date: "MM-dd" is tried first, then "M-d" when the first returns
        /// no folders; e.g. March 5 gives "03-05", then "3-5".
        /// </summary>
        public async Task<ScheduleData> GetScheduleForDateAsync(DateTime date)
        {
            // For example, March 5 with format "MM-dd" gives the server root followed by
            // /client/schedule/broadcast/03-05.xml.
            string ScheduleUrl(string format) => BroadcastServer + "/client/schedule/broadcast/" + date.ToString(format) + ".xml";

            var scheduleData = await GetScheduleDataAsync(ScheduleUrl("MM-dd"));
            // A failed fetch, unreadable XML and a file with no qualifying folders all come back
            // empty and lead to the second try.
            if (scheduleData.Folders.Count == 0)
                scheduleData = await GetScheduleDataAsync(ScheduleUrl("M-d"));
            return scheduleData;
        }

        /// <summary>
        /// Basic authentication for the broadcast server, built from the secrets: ASCII bytes of
        /// "username:password", Base64 encoded. Throws KeyNotFoundException if either secret is
        /// absent.
        /// </summary>
        public async Task<AuthenticationHeaderValue> GetBroadcastAuthorizationAsync()
        {
            var dopplerSecrets = await FetchDopplerSecretsAsync();
            string username = dopplerSecrets["SATELLAVIEW_USERNAME"];
            string password = dopplerSecrets["SATELLAVIEW_PASSWORD"];

            // For example, username "a" and password "b" give "a:b" and the header value "Basic
            // YTpi". Characters outside ASCII are encoded as '?'.
            string basicAuth = Convert.ToBase64String(Encoding.ASCII.GetBytes($"{username}:{password}"));
            return new AuthenticationHeaderValue("Basic", basicAuth);
        }

        [UnconditionalSuppressMessage("Trimming", "IL2026:Members annotated with 'RequiresUnreferencedCodeAttribute' require dynamic access otherwise can break functionality when trimming application code", Justification = "<Pending>")]
        public async Task<Dictionary<string, string>> FetchDopplerSecretsAsync()
        {
            using var http = new HttpClient
            {
                DefaultRequestHeaders =
                {
                   
                    Authorization = new AuthenticationHeaderValue("Bearer", "YOUR_DOPPLER_SERVICE_TOKEN")
                }
            };

            // The base address comes from SATELLAVIEW_SECRETS_API when it is set. A non-success
            // status throws HttpRequestException here, and this method does not catch it.
            using var response = await http.GetAsync((Environment.GetEnvironmentVariable("SATELLAVIEW_SECRETS_API") ?? "https://api.doppler.com") + "/v3/configs/config/secrets/download?format=json");
            response.EnsureSuccessStatusCode();

            var json = await response.Content.ReadAsStringAsync();
            try
            {
                // Expects one flat JSON object of string values. A JSON null becomes an
                // InvalidOperationException, which is logged and rethrown. Malformed JSON throws
                // JsonException, which passes through uncaught.
                return JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? throw new InvalidOperationException();
            }
            catch (InvalidOperationException ex)
            {
                App.LogUpdate($"An error has occured while collecting information for download. [0x44504C52]", ex);
                throw;
            }

        }
    }
}
