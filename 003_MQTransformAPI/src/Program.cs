/*
 * Configures a web host, which can run as a Windows service, and starts it. Its endpoints
 * transform posted XML with an XSL template and list, read, upload and delete template (.xsl) and
 * transform (.xml) files through ISourcesStorageService. The transform endpoint picks its template
 * from an element inside the message and falls back to the default template when that choice
 * fails. Store options come from an HTTP client when first resolved, and the listen scheme and
 * port are taken from them just before the host runs.
 */
using System.Text;
using MQCommonLibrary.Extensions;
using MQCommonLibrary.HttpClients;
using MQCommonLibrary.Options;
using MQCommonLibrary.Services;
using MQCommonLibrary.Services.HealthCheck;
using MQTransformAPI.DTO;
using MQTransformAPI.ErrorHandler;
using MQTransformAPI.Models;
using MQTransformAPI.Options;
using MQTransformAPI.Services;

// Makes code-page encodings, beyond those built into .NET Core, available through
// Encoding.GetEncoding.
Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
// Relative paths such as the default "templates" folder and MQTransformAPI.json resolve against
// the current directory, so it is pinned to the application folder rather than the directory the
// process started in.
Directory.SetCurrentDirectory(AppContext.BaseDirectory);

var builder = WebApplication.CreateBuilder(args);

builder.Host.UseWindowsService();
builder.Configuration.AddJsonFile("MQTransformAPI.json", optional: true, reloadOnChange: true);
builder.Host.AddLoggerService("MQTransformAPI", "mq-transform-api");

builder.Services.AddEndpointsApiExplorer();
builder.Services.AddCors();
builder.Services.AddHttpClient<ICodServiceHttpClient, CodServiceHttpClient>();
builder.Services.AddSingleton<ISourcesStorageService, SourcesStorageService>();
builder.Services.AddSingleton<ITransformerService, TransformerService>();
builder.Services.AddSingleton<IHealthCheckService, HealthCheckService>();
builder.Services.AddScoped<ErrorResponseModel>();
builder.Services.AddScoped<ErrorHandler>();

var environmentVariablesOptions = builder.Configuration.Get<EnvironmentVariablesOptions>();
// The options are bound once here, so a reload of the JSON file does not change the singleton; a
// missing section falls back to the record's defaults.
var transformOptions = builder.Configuration.GetSection("TransformOptions").Get<TransformOptions>() ?? new();
builder.Services.AddSingleton(environmentVariablesOptions);
builder.Services.AddSingleton(transformOptions);
// Blocks on the remote call the first time the options are resolved; as a singleton the result is
// fetched once and reused.
builder.Services.AddSingleton(sp => sp.GetRequiredService<ICodServiceHttpClient>().GetMQStoreOptionsAsync().Result);

var app = builder.Build();

app.UseCors(x => x.AllowAnyHeader().AllowAnyMethod().AllowAnyOrigin());
app.UseStatusCodePages();
app.UseMiddleware<ErrorHandlerMiddleware>();

app.MapGet(
    pattern: "healthcheck",
    handler: (IHealthCheckService healthCheckService, TransformOptions transformOptions) =>
    {
        var currentDirectory = healthCheckService.GetCurrentDirectoryPath();
        var templatesSourcePath = transformOptions.TemplatesSourcePath;
        // Health is judged only by whether the templates folder, taken relative to the current
        // directory, can be listed.
        var namesOfTemplatesResult = healthCheckService.GetFileNames(currentDirectory, templatesSourcePath);

        var healthCheckDto = new HealthCheckDto
        {
            IsHealth = namesOfTemplatesResult.IsSuccess,
            OSPlatformName = OSPlatformExtensions.GetOSPlatformName(),
            ErrorMessage = namesOfTemplatesResult.IsFailure ? namesOfTemplatesResult.Error : null,
            NamesOfTemplates = namesOfTemplatesResult.IsSuccess ? namesOfTemplatesResult.Value.ToList() : null,
        };

        if (namesOfTemplatesResult.IsFailure)
        {
            return Results.NotFound(healthCheckDto);
        }

        return Results.Ok(healthCheckDto);
    });

app.MapPost(
    pattern: "transform/result",
    async Task<IResult> (
    TransformOptions transformOptions,
    ISourcesStorageService sourcesStorage,
    ITransformerService transformerService,
    ErrorHandler errorHandler,
    HttpContext httpContext) =>
{
    using (var reader = new StreamReader(httpContext.Request.Body))
    {
        // A malformed body throws here, outside the try below, so no fallback template is tried.
        var xmlMessage = System.Xml.Linq.XDocument.Parse(await reader.ReadToEndAsync());

        var tagName = transformOptions.TemplateNameXmlTag;
        var defaultTemplatePath = Path.Combine(sourcesStorage.GetTemplatesSourcePath(), transformOptions.DefaultTemplateName + ".xsl");

        string? transformResult = null;
        try
        {
            // Uses the value of the first matching element, e.g. <notiname>Order</notiname> gives
            // templates/Order.xsl; if no such element exists, First() throws and the default
            // template is used.
            var rootTemplatePath = Path.Combine(sourcesStorage.GetTemplatesSourcePath(), xmlMessage.Descendants(tagName).First().Value + ".xsl");
            var templatesFullPath = Path.GetFullPath(sourcesStorage.GetTemplatesSourcePath());
            // The trailing separator stops a sibling folder from passing the prefix check, e.g.
            // /app/templates2/a.xsl against /app/templates/.
            if (!Path.EndsInDirectorySeparator(templatesFullPath))
            {
                templatesFullPath += Path.DirectorySeparatorChar;
            }

            if (!Path.GetFullPath(rootTemplatePath).StartsWith(templatesFullPath, StringComparison.Ordinal))
            {
                // Caught just below, so a name that escapes the folder also leads to the default
                // template.
                throw new ArgumentException("Template name must refer to a file inside the templates folder", tagName);
            }

            transformResult = transformerService.TransformXmlMessage(xmlMessage.ToString(), rootTemplatePath);
        }
        catch (Exception exception)
        {
            // The error is handed to the per-request handler, and the request then goes on to the
            // fallback instead of failing.
            errorHandler.HandleError(exception);
        }

        if (transformResult == null)
        {
            // Runs outside the try, so an error from the default template propagates out of the
            // endpoint.
            transformResult = transformerService.TransformXmlMessage(xmlMessage.ToString(), defaultTemplatePath);
        }

        return Results.Content(transformResult, "application/xml");
    }
});

app.MapGet(
    "template/list",
    (ISourcesStorageService sourcesStorage) =>
    {
        return Results.Ok(sourcesStorage.GetTemplatesFilesNames());
    });

app.MapGet(
    "template/getcontent",
    async (ISourcesStorageService sourcesStorage, string fileName) =>
    {
        string result = await sourcesStorage.GetTemplateAsStringAsync(fileName);
        return Results.Content(result, "application/xml");
    });

app.MapPut(
    pattern: "template/create",
    async (ISourcesStorageService sourcesStorage, HttpContext httpContext) =>
    {
        var form = await httpContext.Request.ReadFormAsync();
        // Files are written in order under their client-supplied names; a name rejected by the
        // service throws midway, and files written before it stay on disk.
        foreach (var file in form.Files)
        {
            var fileName = file.FileName;
            await sourcesStorage.CreateOrRewriteTemplateAsync(fileName, file.OpenReadStream());
        }

        return Results.Ok("Template has been created or rewritten");
    }).Accepts<IFormFile>("multipart/form-data");

app.MapDelete(
    "template/delete",
    (ISourcesStorageService sourcesStorage, string fileName) =>
    {
        // A missing file surfaces as FileNotFoundException from the service.
        sourcesStorage.DeleteTemplate(fileName);
        return Results.Ok("Template has been removed");
    });

app.MapGet(
    "transform/list",
    (ISourcesStorageService sourcesStorage) =>
    {
        return Results.Ok(sourcesStorage.GetTransformsFilesNames());
    });

app.MapGet(
    "transform/getcontent",
    async (ISourcesStorageService sourcesStorage, string fileName) =>
    {
        string result = await sourcesStorage.GetTransformAsStringAsync(fileName);
        return Results.Content(result, "application/xml");
    });

app.MapPut(
    pattern: "transform/create",
    async (ISourcesStorageService sourcesStorage, HttpContext httpContext) =>
    {
        var form = await httpContext.Request.ReadFormAsync();
        foreach (var file in form.Files)
        {
            var fileName = file.FileName;
            await sourcesStorage.CreateOrRewriteTransformAsync(fileName, file.OpenReadStream());
        }

        return Results.Ok("Transform has been created or rewritten");
    }).Accepts<IFormFile>("multipart/form-data");

app.MapDelete(
    "transform/delete",
    (ISourcesStorageService sourcesStorage, string fileName) =>
    {
        sourcesStorage.DeleteTransform(fileName);
        return Results.Ok("Transform has been removed");
    });

// Resolving here triggers the remote options fetch before the server starts, so a failing fetch
// stops startup.
var mqStoreOptions = app.Services.GetRequiredService<MQStoreOptions>();
app.Run(mqStoreOptions.MQ_SERVICES_SCHEME + "://*:" + mqStoreOptions.MQ_TRANSFORM_API_PORT);
