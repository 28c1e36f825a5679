// Stand-in for the core's release server (the GitHub "latest release" API and its downloads) and
// for the geo-file downloads: the release lookup, the release's archive (a core binary stand-in
// plus geo files) and the geo files on their own, all made here.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace jalvitix.Backend
{
    public sealed partial class BackendServer
    {
        private static readonly string[] ArchiveNames =
            (from os in new[] { "linux", "windows", "macos", "android" }
             from arch in new[] { "64", "32", "arm64-v8a", "arm32-v7a" }
             select $"Xray-{os}-{arch}.zip").ToArray();

        /// <summary>The tag GET /releases/latest answers.</summary>
        public string ReleaseTag { get; set; } = "v26.2.6";

        /// <summary>Generated geo files (at least 10 KB each), served alone and in the archive.</summary>
        public byte[] GeoIp { get; } = Generate(1, 24 * 1024);
        public byte[] GeoSite { get; } = Generate(2, 16 * 1024);

        /// <summary>
        /// GET /releases/latest (GitHub-like JSON), GET /releases/download/Xray-{os}-{arch}.zip,
        /// GET /geo/geoip.dat, /geo/geosite.dat and /geo/small.dat (too small to be a geo file).
        /// </summary>
        private void RegisterReleaseRoutes()
        {
            _routes["GET /releases/latest"] = _ => Json(new
            {
                tag_name = ReleaseTag,
                assets = ArchiveNames.Select(name => new
                {
                    name,
                    browser_download_url = $"{Url}/releases/download/{name}",
                    size = 0
                })
            });
            foreach (var name in ArchiveNames)
                _routes[$"GET /releases/download/{name}"] = _ => (200, "application/zip", BuildArchive());
            _routes["GET /geo/geoip.dat"] = _ => (200, "application/octet-stream", GeoIp);
            _routes["GET /geo/geosite.dat"] = _ => (200, "application/octet-stream", GeoSite);
            _routes["GET /geo/small.dat"] = _ => (200, "application/octet-stream", new byte[512]);
        }

        /// <summary>A zip like a core release's: "xray" (a shell script), geoip.dat, geosite.dat.</summary>
        private byte[] BuildArchive()
        {
            using var buffer = new MemoryStream();
            using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create))
            {
                Add(zip, "xray", Encoding.UTF8.GetBytes($"#!/bin/sh\necho \"Xray {ReleaseTag} (stand-in)\"\n"));
                Add(zip, "geoip.dat", GeoIp);
                Add(zip, "geosite.dat", GeoSite);
            }
            return buffer.ToArray();
        }

        private static void Add(ZipArchive zip, string name, byte[] content)
        {
            using var entry = zip.CreateEntry(name).Open();
            entry.Write(content);
        }

        private static byte[] Generate(int seed, int length)
        {
            var bytes = new byte[length];
            new Random(seed).NextBytes(bytes);
            return bytes;
        }
    }
}
