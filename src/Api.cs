using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace Pritanex.RhinoPlugin
{
    /// <summary>
    /// Calls to the vr-tecture service. Each returns the service's JSON object; an unreachable service
    /// gives {ok:false, code:"network"}. Blocking: commands call these through Ui.Wait.
    /// </summary>
    internal static class Api
    {
        static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };

        /// <summary>VRTECTURE_HOST points the plug-in at another service, such as the stand-in.</summary>
        public static string Host { get { return (Environment.GetEnvironmentVariable("VRTECTURE_HOST") ?? "https://vr-tecture.com").TrimEnd('/'); } }

        public static Dictionary<string, object> LinkStart(string name, string lang)
        {
            return Send("/api/link", Body(new Dictionary<string, object> { { "name", name }, { "lang", lang } }), null);
        }

        public static Dictionary<string, object> LinkPoll(string device)
        {
            return Send("/api/link/poll", Body(new Dictionary<string, object> { { "device", device } }), null);
        }

        public static Dictionary<string, object> SignOut() { return SignOut(Store.Token); }

        public static Dictionary<string, object> SignOut(string token) { return Send("/api/signout", Body(new Dictionary<string, object>()), token); }

        public static Dictionary<string, object> Catalog() { return Send("/api/catalog", null, null); }

        public static Dictionary<string, object> Tours() { return Send("/api/tours", null, Store.Token); }

        /// <summary>Uploads the GLB, then publishes it with the body, which gains the model id.</summary>
        public static Dictionary<string, object> UploadAndPublish(string glbPath, string fileName, Dictionary<string, object> body)
        {
            var glb = new ByteArrayContent(File.ReadAllBytes(glbPath));
            glb.Headers.ContentType = new MediaTypeHeaderValue("model/gltf-binary");
            var uploaded = Send("/api/models?name=" + Uri.EscapeDataString(fileName), glb, Store.Token);
            if (!Json.Bool(uploaded, "ok")) return uploaded;
            body["model"] = Json.Str(uploaded, "model", "");
            return Send("/api/publish", Body(body), Store.Token);
        }

        static HttpContent Body(Dictionary<string, object> body) { return new StringContent(Json.Write(body), Encoding.UTF8, "application/json"); }

        /// <summary>A GET without content, else a POST.</summary>
        static Dictionary<string, object> Send(string path, HttpContent content, string token)
        {
            var request = new HttpRequestMessage(content == null ? HttpMethod.Get : HttpMethod.Post, Host + path) { Content = content };
            if (token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            try
            {
                using (HttpResponseMessage response = http.SendAsync(request).GetAwaiter().GetResult())
                {
                    string text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    // An answer that is not a JSON object is reported with its HTTP status.
                    return Json.Obj(Json.Read(text)) ?? Failure("http_" + (int)response.StatusCode);
                }
            }
            catch (HttpRequestException) { return Failure("network"); }
            catch (TaskCanceledException) { return Failure("network"); }
        }

        static Dictionary<string, object> Failure(string code) { return new Dictionary<string, object> { { "ok", false }, { "code", code } }; }
    }
}
