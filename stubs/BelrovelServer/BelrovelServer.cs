// A stand-in for the vendor's usage-data and licence servers, for tries and tests on this machine.
// It keeps the log files that LogSystem sends it, and refuses every licence request: it never hands
// out a key. Point the code at it with BELROVEL_SERVER_URL.
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace BelrovelServer
{
    public static class Server
    {
        public static void Main(string[] args)
        {
            Build(args, Path.Combine(Environment.CurrentDirectory, "received")).Run();
        }

        /// <summary>
        /// The app, not yet started, for the --urls in args; what it receives goes under folder, a
        /// folder per BelrovelSessionId holding each part of the form by its name, and its
        /// Belrovel* headers beside it as NAME.headers.
        /// </summary>
        public static WebApplication Build(string[] args, string folder)
        {
            WebApplication app = WebApplication.CreateBuilder(args).Build();

            app.MapPost("/api/SubmitLogs", async (HttpRequest request) =>
            {
                if (request.Headers.ContainsKey("BelrovelKeepAlive")) { return Results.Ok(); }

                string sessionDir = Path.Combine(folder, Path.GetFileName(request.Headers["BelrovelSessionId"].ToString()));
                Directory.CreateDirectory(sessionDir);
                string[] headers = request.Headers.Where(h => h.Key.StartsWith("Belrovel")).Select(h => $"{h.Key}: {h.Value}").ToArray();
                foreach (IFormFile part in (await request.ReadFormAsync()).Files)
                {
                    string path = Path.Combine(sessionDir, Path.GetFileName(part.Name));
                    using (FileStream file = File.Create(path)) { await part.CopyToAsync(file); }
                    await File.WriteAllLinesAsync(path + ".headers", headers);
                }
                return Results.Ok();
            });

            app.MapPost("/api/v1/{service:regex(^(activatedKeys|subscription)$)}", () =>
                Results.Json(new { errorCode = "403", errorMsg = "This stand-in server refuses every licence request." }, statusCode: 403));

            return app;
        }
    }
}
