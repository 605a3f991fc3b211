// Stand-in for the upstream portal server that src/Program.cs relays POST requests and
// /temp_attachment downloads to. It is not that server: it only echoes what it receives
// (compressed when the request accepts it, as a web server does)
// and serves files from the folder of its setting AttachmentsPath (default: working folder).
using System;
using System.IO;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

public class Program
{
    private static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.PropertyNamingPolicy = null);
        builder.Services.AddResponseCompression();
        var app = builder.Build();
        app.UseResponseCompression();

        // POST 요청: 받은 경로, 본문, 쿠키를 JSON으로 돌려주고 새 세션 쿠키를 발급
        app.MapPost("/{**path}", async (HttpContext context) =>
        {
            using var reader = new StreamReader(context.Request.Body);
            var body = await reader.ReadToEndAsync();
            try
            {
                JsonDocument.Parse(body).Dispose();
            }
            catch (JsonException)
            {
                return Results.Json(new { Error = "Body is not JSON" }, statusCode: 400);
            }
            context.Response.Headers.Append("Set-Cookie", $"UpstreamSession={Guid.NewGuid()}; path=/");
            return Results.Json(new { Path = context.Request.Path.Value, Body = body, Cookie = context.Request.Headers.Cookie.ToString() });
        });

        // 첨부 파일: AttachmentsPath 폴더의 파일을 Content-Type 없이 전송
        app.MapGet("/temp_attachment/{**rest}", async (HttpContext context, string rest) =>
        {
            var file = Path.Combine(app.Configuration.GetValue<string>("AttachmentsPath") ?? Directory.GetCurrentDirectory(), rest);
            if (!File.Exists(file))
                return Results.Json(new { Error = "Attachment not found" }, statusCode: 404);
            await context.Response.Body.WriteAsync(await File.ReadAllBytesAsync(file));
            return Results.Empty;
        });

        app.Run();
    }
}
