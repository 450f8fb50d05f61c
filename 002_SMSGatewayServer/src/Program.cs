/*
 * Builds and runs the web host. Init.Start first loads the shared SMS settings, before the builder
 * exists. The host then registers Razor Pages from /src/Pages, server-side Blazor, controllers and
 * cookie authentication. The EF context, data access layers and services are all registered as
 * transient.
 */
using Microsoft.AspNetCore.Authentication.Cookies;
using SMSGatewayServer.Data;
using SMSGatewayServer.DataAccess;
using SMSGatewayServer.Interface;
using SMSGatewayServer.Models;

// Start catches its own exceptions, so the host still starts when the database cannot be reached.
// Init.DBConnected and Init.ErrorMessage show the outcome.
await Init.Start();

WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseStaticWebAssets();

builder.Services.AddRazorPages(options => options.RootDirectory = "/src/Pages");
builder.Services.AddServerSideBlazor();
builder.Services.AddControllers();
builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme).AddCookie();

// Transient lifetime gives each resolved data access layer its own context instance.
builder.Services.AddDbContext<SMSGatewayServerContext>(ServiceLifetime.Transient);
builder.Services.AddTransient<IGateway, GatewayDataAccessLayer>();
builder.Services.AddTransient<IFrontendsUrl, FrontendsUrlDataAccessLayer>();
builder.Services.AddTransient<IMailAccount, MailAccountDataAccessLayer>();
builder.Services.AddTransient<IWebServicesSettings, WebServicesSettingsDataAccessLayer>();
builder.Services.AddTransient<IDatabaseInformation, DatabaseInformationDataAccessLayer>();
builder.Services.AddTransient<GatewayService>();
builder.Services.AddTransient<FrontendsUrlService>();
builder.Services.AddTransient<MailAccountService>();
builder.Services.AddTransient<WebServicesSettingsService>();
builder.Services.AddTransient<DatabaseInformationService>();

WebApplication app = builder.Build();

app.UseExceptionHandler("/Error");
app.UseStaticFiles();
app.UseRouting();
// Authentication has to run before authorization, so the user from the cookie is known when
// authorization checks run.
app.UseAuthentication();
app.UseAuthorization();

app.MapControllers();
app.MapRazorPages();
app.MapBlazorHub();
// Any route not matched above renders the _Host page.
app.MapFallbackToPage("/_Host");

app.Run();
