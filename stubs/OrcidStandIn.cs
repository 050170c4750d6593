// Stand-in for the ORCID public API, not the registry: it answers GET /v3.0/{iD}/works,
// /v3.0/{iD}/work/{put-code} and /v3.0/{iD}/peer-reviews with the JSON record that it holds under
// orcid/{iD}/ (works.json, work-{put-code}.json, peer-reviews.json), and 404 for anything else.
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Stubs
{
    internal class OrcidStandIn
    {
        public static void Start(string prefix, string folder)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                    Answer(await listener.GetContextAsync(), folder);
            });
        }

        private static void Answer(HttpListenerContext context, string folder)
        {
            Match path = Regex.Match(context.Request.Url.AbsolutePath, @"^/v3\.0/([0-9X-]+)/(works|work/(\d+)|peer-reviews)$");
            string file = path.Success && context.Request.HttpMethod == "GET"
                ? Path.Combine(folder, path.Groups[1].Value, path.Groups[3].Success ? $"work-{path.Groups[3].Value}.json" : path.Groups[2].Value + ".json")
                : null;
            using (HttpListenerResponse response = context.Response)
            {
                if (file != null && File.Exists(file))
                {
                    response.ContentType = "application/json";
                    response.OutputStream.Write(File.ReadAllBytes(file));
                }
                else
                {
                    response.StatusCode = 404;
                }
            }
        }
    }
}
