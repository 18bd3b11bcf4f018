/*
 * Stand-in for the PitchContour web site that served the xap. It listens where the setting urls
 * says (default http://localhost:51188) and answers under /PitchContour.Web: the SOAP service
 * Webservice/WebService.asmx and the upload handler WebService/FileUpload.ashx, which takes the
 * chunks FileUpload posts (?file=NAME&offset=N) and puts the whole file into the Files folder
 * (the setting Files; by default beside the program).
 */
using System;
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SoapCore;

namespace PitchContour.Web
{
    public static class Site
    {
        public static WebApplication Create(string[] args)
        {
            WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
            builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://localhost:51188");
            string files = builder.Configuration["Files"] ?? Path.Combine(AppContext.BaseDirectory, "Files");
            Directory.CreateDirectory(files);
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            builder.Services.AddSoapCore();
            builder.Services.AddSingleton<IWebService>(new WebService(files));

            WebApplication app = builder.Build();
            ((IApplicationBuilder)app).UseSoapEndpoint<IWebService>("/PitchContour.Web/Webservice/WebService.asmx", new SoapEncoderOptions(), SoapSerializer.XmlSerializer);
            app.MapPost("/PitchContour.Web/WebService/FileUpload.ashx", async (HttpRequest request, string file, long offset) =>
            {
                using (FileStream stream = new FileStream(Path.Combine(files, Path.GetFileName(file)), offset == 0 ? FileMode.Create : FileMode.Append))
                    await request.Body.CopyToAsync(stream);
            });
            return app;
        }

        public static void Main(string[] args)
        {
            Create(args).Run();
        }
    }
}
