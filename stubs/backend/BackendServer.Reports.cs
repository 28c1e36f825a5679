// The server test's report endpoint of the project's remote servers: POST /report takes one
// result as JSON, keeps it and prints it to the console.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json.Linq;

namespace jalvitix.Backend
{
    public sealed partial class BackendServer
    {
        /// <summary>The server test reports received, in order.</summary>
        public List<JObject> Reports { get; } = new();

        private void AddReportRoutes()
        {
            _routes["POST /report"] = request =>
            {
                using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
                var report = JObject.Parse(reader.ReadToEnd());
                lock (Reports)
                    Reports.Add(report);
                Console.WriteLine($"[backend] report {report.ToString(Newtonsoft.Json.Formatting.None)}");
                return Json(new { ok = true });
            };
        }
    }
}
