// Stand-in for the product's server (see Program.cs). The licence and trial routes always refuse:
// it makes no key and no trial. The chat route builds its reply from the request alone, and
// /update/ serves a folder named on the command line.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Extensions.FileProviders;

namespace ApricotServer;

public static class StandInServer
{
    private const string Refusal = "This stand-in server issues no licences or trials.";

    public static WebApplication Create(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();

        // /update/ serves the files of the folder named by --UpdateFolder (latest.json, installers).
        if (app.Configuration["UpdateFolder"] is { } updateFolder)
        {
            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = new PhysicalFileProvider(Path.GetFullPath(updateFolder)),
                RequestPath = "/update",
                ServeUnknownFileTypes = true
            });
        }

        app.MapPost("/license/validate", () => Results.Json(new { isValid = false, message = Refusal }));
        app.MapPost("/trial/start", () => Results.Json(new { success = false, message = Refusal }));
        app.MapPost("/trial/use", () => Results.Json(new { allowed = false, questionsRemaining = 0, message = Refusal }));
        app.MapPost("/v1/chat/completions", StreamChatReplyAsync);

        return app;
    }

    /// <summary>
    /// Streams, as server-sent events in several chunks, a reply that echoes the last user message,
    /// counts the messages and the bytes of any image, and turns each sentence of the question
    /// into a numbered step.
    /// </summary>
    private static async Task StreamChatReplyAsync(HttpContext context)
    {
        var request = await JsonNode.ParseAsync(context.Request.Body);
        var messages = request?["messages"]?.AsArray() ?? [];
        var content = messages.LastOrDefault(m => (string?)m?["role"] == "user")?["content"];

        var question = "";
        var imageBytes = new List<int>();
        if (content is JsonArray parts)
        {
            foreach (var part in parts)
            {
                if ((string?)part?["type"] == "text")
                    question += (string?)part["text"];
                else if ((string?)part?["image_url"]?["url"] is { } url)
                    imageBytes.Add(Convert.FromBase64String(url[(url.IndexOf(',') + 1)..]).Length);
            }
        }
        else
        {
            question = (string?)content ?? "";
        }

        var lines = new List<string> { $"You asked: \"{question}\"", $"I received {messages.Count} messages." };
        lines.AddRange(imageBytes.Select(size => $"I received an image of {size} bytes."));
        lines.Add("");
        lines.Add("STEPS:");
        var sentences = Regex.Split(question.Trim(), @"(?<=[.!?])\s+").Where(s => s.Length > 0).ToList();
        lines.AddRange(sentences.Select((sentence, i) => $"{i + 1}. {sentence}"));

        context.Response.ContentType = "text/event-stream";
        foreach (var line in lines)
        {
            var chunk = new JsonObject
            {
                ["choices"] = new JsonArray { new JsonObject { ["delta"] = new JsonObject { ["content"] = line + "\n" } } }
            };
            await context.Response.WriteAsync($"data: {chunk.ToJsonString()}\n\n");
            await context.Response.Body.FlushAsync();
        }
        await context.Response.WriteAsync("data: [DONE]\n\n");
    }
}
