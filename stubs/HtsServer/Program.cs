// HtsServer: a small stand-in for the trading backend that the HTS client talks to in live mode
// (REST under /api/v1/, login/refresh, JWT bearer tokens). The real backend can't be had here, so
// this one keeps its users, stocks, orders, positions, cash requests, settings, notices and chat in
// memory (seeded from hts-data.json) and answers every call from that state. Start it with
// `dotnet run --project stubs/HtsServer` (default http://127.0.0.1:5080; `--urls` changes it).
using System.Text.Json.Serialization;
using Hts.Server;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.IdentityModel.Tokens;

await HtsServerApp.Build(args).RunAsync();

namespace Hts.Server
{
    /// <summary>
    /// 대역 서버 조립: 상태·토큰·JWT 인증·REST 엔드포인트. 테스트는 <see cref="StartAsync"/>로 빈 루프백 포트에 띄운다.
    /// </summary>
    public static partial class HtsServerApp
    {
        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
            var state = ServerState.Load(Path.Combine(AppContext.BaseDirectory, "hts-data.json"));
            var tokens = new TokenService(builder.Configuration);
            builder.Services.AddSingleton(state);
            builder.Services.AddSingleton(tokens);
            builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddJwtBearer(options =>
            {
                options.MapInboundClaims = false;
                options.TokenValidationParameters = new TokenValidationParameters
                {
                    ValidateIssuer = false,
                    ValidateAudience = false,
                    IssuerSigningKey = tokens.SigningKey,
                    ClockSkew = TimeSpan.Zero,
                };
                // A missing or expired token gets 401 with a {"message"} body like every other failure.
                options.Events = new JwtBearerEvents
                {
                    OnChallenge = async context =>
                    {
                        context.HandleResponse();
                        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                        await context.Response.WriteAsJsonAsync(new ErrorBody("인증이 만료되었습니다. 다시 로그인하세요."));
                    },
                };
            });
            builder.Services.AddAuthorization();

            var app = builder.Build();
            app.UseAuthentication();
            app.UseAuthorization();
            MapSocketEndpoints(app);
            app.MapRestEndpoints();
            return app;
        }

        /// <summary>
        /// Starts the server on a free 127.0.0.1 port; the bound address is <c>app.Urls.First()</c>.
        /// </summary>
        public static async Task<WebApplication> StartAsync(params string[] args)
        {
            var app = Build([.. args, "--urls", "http://127.0.0.1:0"]);
            await app.StartAsync();
            return app;
        }

        /// <summary>The WebSocket endpoints (quotes, order events, chat) live in their own file.</summary>
        static partial void MapSocketEndpoints(WebApplication app);
    }

    /// <summary>
    /// 실패 응답 본문.
    /// </summary>
    public sealed record ErrorBody([property: JsonPropertyName("message")] string Message);
}
