/*
 * Checks the transform API over HTTP. It covers the healthcheck, choosing a template by notiname
 * with a fallback to the default, and creating, listing, reading and deleting template and
 * transform files. It also calls ErrorHandler directly to check the status each exception type
 * gets. Tests that change the program's output folder restore it in finally.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging.Abstractions;
using MQTransformAPI.ErrorHandler;
using MQTransformAPI.Models;
using Xunit;

namespace MQServices.Tests;

[Collection(nameof(Programs))]
public class TransformApiTests(Programs programs)
{
    /// <summary>
    /// An XSL page whose body is filled by {0} through string.Format. It has no other braces, so
    /// formatting fills only that slot.
    /// </summary>
    public const string PageTemplate = """
        <xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
          <xsl:template match="/"><html><body>{0}</body></html></xsl:template>
        </xsl:stylesheet>
        """;

    private static readonly string OutputFolder = Programs.OutputFolder("003_MQTransformAPI");

    [Fact]
    public async Task Healthcheck_NamesTemplates_And404WithoutTemplatesFolder()
    {
        var health = await programs.Http.GetFromJsonAsync<JsonObject>(Programs.TransformApi + "healthcheck");
        Assert.Contains("MNS_SimpleMessage.xsl", health!["namesOfTemplates"]!.AsArray().Select(n => (string?)n));

        var templates = Path.Combine(OutputFolder, "templates");
        // With the templates folder moved away, the healthcheck is expected to answer 404. The
        // finally block moves the folder back for later tests.
        Directory.Move(templates, templates + ".moved");
        try
        {
            Assert.Equal(HttpStatusCode.NotFound, (await programs.Http.GetAsync(Programs.TransformApi + "healthcheck")).StatusCode);
        }
        finally
        {
            Directory.Move(templates + ".moved", templates);
        }
    }

    [Fact]
    public async Task TransformResult_UsesTemplateOfNotiname()
    {
        var html = await Transform("<message><notiname>MNS_SimpleMessage</notiname><subject>Тема</subject><text>Текст</text></message>");

        Assert.Contains("<h3>Тема</h3>", html);
        Assert.Contains("<p>Текст</p>", html);
    }

    [Fact]
    public async Task TransformResult_FallsBackToDefault_ForMissingOrUnknownTemplateOrOneOutsideItsFolder()
    {
        // This file is placed one level above templates, where ../outside in a notiname would
        // reach.
        await File.WriteAllTextAsync(Path.Combine(OutputFolder, "outside.xsl"), string.Format(PageTemplate, "outside"));
        try
        {
            Assert.Contains("<h3>untagged</h3>", await Transform("<message><subject>untagged</subject></message>"));
            Assert.Contains("<h3>unknown</h3>", await Transform("<message><notiname>NoSuchTemplate</notiname><subject>unknown</subject></message>"));
            // An h3 holding the subject comes from the default template. outside.xsl would give a
            // body of just "outside", so this shows the default template was used.
            Assert.Contains("<h3>outside</h3>", await Transform("<message><notiname>../outside</notiname><subject>outside</subject></message>"));
            // Reading the same file through getcontent is expected to be refused with 400.
            Assert.Equal(HttpStatusCode.BadRequest,
                (await programs.Http.GetAsync(Programs.TransformApi + "template/getcontent?fileName=../outside.xsl")).StatusCode);
        }
        finally
        {
            File.Delete(Path.Combine(OutputFolder, "outside.xsl"));
        }
    }

    [Theory]
    [InlineData("template", "job.xsl")]
    [InlineData("transform", "job.xml")]
    public async Task Files_CreateListGetContentDelete(string kind, string fileName)
    {
        var content = string.Format(PageTemplate, fileName);

        // The file is created, listed, read back unchanged and deleted, and the list must then no
        // longer show it.
        Assert.True((await programs.CreateFile(kind, fileName, content)).IsSuccessStatusCode);
        Assert.Contains(fileName, await programs.Http.GetFromJsonAsync<string[]>(Programs.TransformApi + kind + "/list"));
        Assert.Equal(content, await programs.Http.GetStringAsync(Programs.TransformApi + kind + "/getcontent?fileName=" + fileName));
        Assert.True((await programs.Http.DeleteAsync(Programs.TransformApi + kind + "/delete?fileName=" + fileName)).IsSuccessStatusCode);
        Assert.DoesNotContain(fileName, await programs.Http.GetFromJsonAsync<string[]>(Programs.TransformApi + kind + "/list"));
    }

    [Theory]
    [InlineData("template", "wrong.xml")]
    [InlineData("transform", "wrong.xsl")]
    public async Task Files_CreateRefusesOtherExtension_DeleteOfMissingIs404(string kind, string fileName)
    {
        // Each kind is expected to accept only its own extension: .xsl for templates and .xml for
        // transforms.
        Assert.Equal(HttpStatusCode.BadRequest, (await programs.CreateFile(kind, fileName, "<x/>")).StatusCode);
        // The refused file was never written, so deleting it gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await programs.Http.DeleteAsync(Programs.TransformApi + kind + "/delete?fileName=" + fileName)).StatusCode);
    }

    /// <summary>
    /// Each case pairs a type with a base it derives from. FileNotFoundException and
    /// PathTooLongException derive from IOException, and ObjectDisposedException derives from
    /// InvalidOperationException. The handler must therefore test a derived type before its base
    /// for the codes to differ.
    /// </summary>
    [Theory]
    [InlineData(typeof(FileNotFoundException), StatusCodes.Status404NotFound)]
    [InlineData(typeof(PathTooLongException), StatusCodes.Status400BadRequest)]
    [InlineData(typeof(IOException), StatusCodes.Status500InternalServerError)]
    [InlineData(typeof(ObjectDisposedException), StatusCodes.Status500InternalServerError)]
    [InlineData(typeof(InvalidOperationException), StatusCodes.Status400BadRequest)]
    public void ErrorHandler_MapsMostDerivedExceptionFirst(Type exceptionType, int status)
    {
        var model = new ErrorResponseModel();

        // Every listed type has a constructor that takes a message string.
        new ErrorHandler(model, NullLogger<ErrorHandler>.Instance).HandleError((Exception)Activator.CreateInstance(exceptionType, "error")!);

        Assert.Equal(status, model.StatusCode);
    }

    private async Task<string> Transform(string message)
    {
        var response = await programs.Http.PostAsync(Programs.TransformApi + "transform/result", new StringContent(message));
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync();
    }
}
