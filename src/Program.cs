/*
 * Sets up an ASP.NET Core host that serves a static front end and relays its API calls to an
 * upstream server. A catch-all POST endpoint copies the browser's body and headers to the
 * configured upstream address and returns the reply as JSON, along with any Set-Cookie headers. A
 * GET endpoint streams attachments from that same upstream. All of these endpoints share one
 * registered HttpClient, so cookies reach the upstream only as forwarded Cookie headers. Other
 * endpoints decode a Base64 login payload and expose selected settings, and unmatched paths fall
 * back to index.html.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

public class Program
{
    private static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);

        builder.Services.AddMemoryCache();
        // [추가] 세션 서비스 설정 (세션을 사용하려면 필수)
        builder.Services.AddSession(options =>
        {
            // The session ends after 60 minutes without a request, and IsEssential lets the cookie
            // be written even when cookie-consent rules would withhold non-essential cookies.
            options.IdleTimeout = TimeSpan.FromMinutes(60);
            options.Cookie.HttpOnly = true;
            options.Cookie.IsEssential = true;
            options.Cookie.SameSite = SameSiteMode.Strict;
        });

        builder.Services.Configure<FormOptions>(options =>
        {
            // Every form and multipart limit is raised to its type's maximum, so form parsing
            // itself never rejects a body for its size or count.
            options.ValueLengthLimit = int.MaxValue;
            options.ValueCountLimit = int.MaxValue;
            options.KeyLengthLimit = int.MaxValue;
            options.MultipartBodyLengthLimit = long.MaxValue; // 파일 크기 제한 해제
            options.MultipartHeadersLengthLimit = int.MaxValue;
            options.MultipartBoundaryLengthLimit = int.MaxValue;
            options.MultipartHeadersCountLimit = int.MaxValue;
        });
        builder.Services.AddRazorPages(option =>
        {
            // Applying this filter as a convention makes every Razor Page accept posts that carry
            // no antiforgery token.
            option.Conventions.ConfigureFilter(new IgnoreAntiforgeryTokenAttribute());
        }).AddJsonOptions(options =>
        {
            options.JsonSerializerOptions.PropertyNamingPolicy = null;
        }).ConfigureApiBehaviorOptions(options =>
        { //ModelState 검증 실패시 자동 반환값을 수동처리로 바꿈
            // With this factory, an invalid model state returns 400 with the ModelState dictionary
            // itself as the body.
            options.InvalidModelStateResponseFactory = context =>
            {
                return new BadRequestObjectResult(context.ModelState);
            };
        });
        builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.PropertyNamingPolicy = null);

        builder.Services.AddCors(options =>
        {
            // 기본값 설정
            var allowedOrigins = new List<string>
    {
        "http://localhost:65423",
        "http://localhost:65424"
    };
            // appsettings.json (또는 환경 설정) 등에 추가된 origin을 분리해서 리스트에 합치기
            var appOrigins = builder.Configuration.GetSection("AllowedOrigins").Get<string>()?.Split(',');
            // The setting is a single comma-separated string, and its pieces are added exactly as
            // split, with no trimming.
            if (appOrigins != null)
            {
                allowedOrigins.AddRange(appOrigins);
            }

            options.AddPolicy("AllowLocalhost", policy =>
            {
                // AllowCredentials cannot be combined with a wildcard origin, so only the listed
                // origins get credentialed CORS responses.
                policy.WithOrigins(allowedOrigins.ToArray())  // allowedOrigins 리스트 사용
                      .AllowAnyHeader()
                      .AllowAnyMethod()
                      .AllowCredentials();
            });
        });

        builder.Services.AddHttpContextAccessor();
        // 외부 서버 호출용 HttpClient
        builder.Services.AddHttpClient(Options.DefaultName, client =>
        {
            // 60000 seconds is about 16.7 hours. The handler is built with UseCookies off, so it
            // keeps no shared cookie jar, and a Cookie header copied from the browser is sent
            // exactly as given.
            client.Timeout = TimeSpan.FromSeconds(60000);
        }).ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler { UseCookies = false });
        var app = builder.Build();

        // 요청을 보낼 상위 서버 주소 (SsoAddress → BaseUrl → 기본값 순)
        string GetUpstreamAddress()
        {
            // SsoAddress wins whenever it is non-blank and is used untrimmed. Otherwise BaseUrl is
            // used with trailing slashes removed, so "x/" becomes "x" before the path is appended.
            // Otherwise a fixed default applies. The settings are read again on every call.
            var ssoAddress = app.Configuration.GetSection("SsoAddress").Get<string>();
            var baseUrl = app.Configuration.GetSection("BaseUrl").Get<string>();
            if (string.IsNullOrWhiteSpace(ssoAddress) && !string.IsNullOrWhiteSpace(baseUrl))
            {
                return baseUrl.TrimEnd('/');
            }
            if (!string.IsNullOrWhiteSpace(ssoAddress)) return ssoAddress;
            return "https://web.portal.example";
        }

        // [로그인 엔드포인트] Base64로 인코딩된 Info를 디코딩해서 반환
        app.MapPost("/api/v1/app/login", ([FromBody] LoginParamModel model) =>
        {
            // Invalid Base64 throws FormatException and a null Info throws ArgumentNullException,
            // and neither is caught here. On success the decoded string is returned as a
            // plain-text body.
            var bytes = System.Convert.FromBase64String(model.Info);
            var decoded = System.Text.Encoding.UTF8.GetString(bytes);
            return decoded;
        });

        // This matches any POST path not claimed by a more specific route, such as the login route
        // above. Only the path is appended to the upstream address, so the query string is not
        // forwarded.
        app.MapPost("/{**catchAll}", async (HttpContext context, HttpClient httpClient) =>
        {
            // 1. 요청을 보낼 목적지 주소 설정 (상위 서버 주소 + 요청 경로)
            var upstreamAddress = GetUpstreamAddress();
            var targetUrl = $"{upstreamAddress}{context.Request.Path}";

            // 2. 백엔드로 보낼 요청 메시지 생성
            using var reader = new StreamReader(context.Request.Body);
            var bodyContent = await reader.ReadToEndAsync();
            // An empty or whitespace body becomes "{}", and the body is always resent as UTF-8
            // application/json, whatever the incoming content type.
            if (string.IsNullOrWhiteSpace(bodyContent)) bodyContent = "{}";

            var forwardRequest = new HttpRequestMessage(HttpMethod.Post, targetUrl)
            {
                Content = new StringContent(bodyContent, System.Text.Encoding.UTF8, "application/json")
            };

            // 3. 브라우저의 헤더(Cookie, User-Agent 등)를 그대로 전달 (쿠키 전달의 핵심)
            foreach (var header in context.Request.Headers)
            {
                // Header names are compared in lowercase because HTTP treats them
                // case-insensitively. TryAddWithoutValidation returns false rather than throwing
                // for a header that request headers cannot hold, so such a header is silently
                // dropped.
                var headerName = header.Key.ToLower();

                // 이 세 가지는 HttpClient가 자동으로 처리하므로 건너뜁니다.
                if (headerName == "host" || headerName == "content-type" || headerName == "content-length")
                {
                    continue;
                }
                // 응답 본문을 UTF-8 문자열로 읽으므로 압축된 응답을 받지 않도록 accept-encoding은 넘기지 않음
                if (headerName == "accept-encoding") continue;

                forwardRequest.Headers.TryAddWithoutValidation(header.Key, header.Value.ToArray());
            }

            // 4. 실제 상위 서버로 요청 전송
            using var response = await httpClient.SendAsync(forwardRequest, HttpCompletionOption.ResponseHeadersRead, context.RequestAborted);

            // 5. 상위 서버의 응답을 브라우저로 전달
            context.Response.StatusCode = (int)response.StatusCode;

            // Set-Cookie는 상위 서버가 준 쿠키를 브라우저에 저장하기 위해 반드시 복사해야 함
            if (response.Headers.TryGetValues("Set-Cookie", out var cookies))
            {
                // Each cookie is appended as its own Set-Cookie header because several cookies
                // cannot be folded into one. No other upstream response header is copied.
                foreach (var cookie in cookies)
                {
                    context.Response.Headers.Append("Set-Cookie", cookie);
                }
            }

            // The upstream status is already set at this point. Both branches buffer the whole
            // body as a string and label it application/json.
            if (!response.IsSuccessStatusCode)
            {
                var errorStr = await response.Content.ReadAsStringAsync();
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync(errorStr);
                return;
            }

            var responseContent = await response.Content.ReadAsStringAsync();

            context.Response.ContentType = "application/json";
            await context.Response.WriteAsync(responseContent);
        });

        //[첨부 파일] /temp_attachment/{id} 요청을 상위 서버의 동일 경로로 프록시
        app.MapGet("/temp_attachment/{**rest}", async (HttpContext context, HttpClient httpClient, string rest) =>
        {
            // The catch-all rest keeps embedded slashes, and the query string is appended. For
            // example, rest "a/b" with "?v=1" yields "/temp_attachment/a/b?v=1".
            var targetUrl = $"{GetUpstreamAddress()}/temp_attachment/{rest}{context.Request.QueryString}";

            using var response = await httpClient.GetAsync(targetUrl, HttpCompletionOption.ResponseHeadersRead, context.RequestAborted);

            context.Response.StatusCode = (int)response.StatusCode;
            // The upstream Content-Type wins. Without one, a success is labelled PDF and a failure
            // JSON.
            if (response.Content.Headers.ContentType != null)
                context.Response.ContentType = response.Content.Headers.ContentType.ToString();
            else if (response.IsSuccessStatusCode)
                context.Response.ContentType = "application/pdf";
            else
                context.Response.ContentType = "application/json";
            if (!response.IsSuccessStatusCode)
            {
                var errorStr = await response.Content.ReadAsStringAsync();
                await context.Response.WriteAsync(errorStr);
                return;
            }
            // With ResponseHeadersRead, the copy streams the body to the client as it arrives
            // instead of buffering it first.
            await response.Content.CopyToAsync(context.Response.Body);
        });

        app.UseCors("AllowLocalhost");
        app.UseSession();
        app.UseStaticFiles();
        app.UseCookiePolicy();
        app.UseAuthentication();
        app.MapControllers();

        //[appsettings.json 설정내용 response]
        app.MapGet("/appsettings.json", () =>
        {
            var clientId = app.Configuration.GetSection("SsoClientId").Get<string>();
            var address = app.Configuration.GetSection("SsoAddress").Get<string>();
            var launcherAddress = app.Configuration.GetSection("LauncherAddress").Get<string>();
            var baseUrl = app.Configuration.GetSection("BaseUrl").Get<string>();
            return new
            {
                SsoClientId = clientId,
                SsoAddress = address,
                LauncherAddress = launcherAddress,
                BaseUrl = baseUrl
            };
        });

        // The fallback has the lowest priority and skips paths that look like files, such as those
        // ending in an extension, so only route-like paths receive index.html.
        app.MapFallbackToFile("index.html");
        app.Run();
    }
}

/// <summary>
/// Bound from the JSON body of the login endpoint, where Info holds the Base64 text to decode.
/// </summary>
public class LoginParamModel
{
    public string Info { get; set; }
}
