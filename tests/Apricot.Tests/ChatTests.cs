/*
 * Runs LLMService against the local server started by StartStandInAsync. That server echoes the
 * question, counts the messages and image bytes it receives, and numbers each sentence as a step.
 * The tests check streaming, history handling, step parsing and the error path for an unknown
 * route, and the constructor gives each test a fresh database.
 */
using System.Net.Http;
using Apricot.Core.Services;
using Apricot.Data;
using Apricot.Data.Repositories;

namespace Apricot.Tests;

public class ChatTests : TempAppData
{
    public ChatTests() => DatabaseInitializer.Initialize();

    [Fact]
    public async Task QuestionWithScreenshot_StreamsReplyBuiltFromHistoryAndImage()
    {
        await StartStandInAsync();
        var repository = new ConversationRepository();
        repository.AddMessage("c1", "user", "My printer is offline.");
        repository.AddMessage("c1", "assistant", "Is it switched on?");
        const string question = "It is on. The light blinks orange!";
        // As MainWindow does: the question is stored before the call.
        repository.AddMessage("c1", "user", question);
        var tokens = new List<string>();

        // Only the screenshot's length matters here, because the server reports the decoded byte
        // count of 1234.
        var response = await new LLMService().GetResponseAsync(question, "c1", new byte[1234], tokens.Add);

        // More than one token shows that the reply arrived in several chunks, and their
        // concatenation must equal the final Message.
        Assert.True(tokens.Count > 1);
        Assert.Equal(response.Message, string.Concat(tokens));
        Assert.Equal(["It is on.", "The light blinks orange!"], response.Steps);
        Assert.Contains($"You asked: \"{question}\"", response.Message);
        Assert.Contains("I received an image of 1234 bytes.", response.Message);
        // system prompt, the two earlier messages and the question once
        Assert.Contains("I received 4 messages.", response.Message);
    }

    [Fact]
    public void Steps_FollowEitherHeading_DropMarkerAndNumber_AndAreEmptyWithoutSection()
    {
        Assert.Equal(["Restart", "Check the **cable**"],
            LLMService.ParseSteps("Try this.\n1. Not a step\nSTEPS:\n1. Restart\r\n▸ 2. Check the **cable**\n"));
        Assert.Equal(["Open settings"], LLMService.ParseSteps("Hi\n  ━━ STEPS: ━━\n▸1.Open settings"));
        Assert.Empty(LLMService.ParseSteps("1. Restart\n2. Check the cable"));
    }

    [Fact]
    public async Task ErrorStatus_Throws()
    {
        await StartStandInAsync();
        // Appending /missing makes the chat address .../missing/v1/chat/completions, which matches
        // no route, so the server answers 404.
        PointServerUrlAt(ConfigService.GetServerUrl() + "/missing");

        var error = await Assert.ThrowsAsync<HttpRequestException>(
            () => new LLMService().GetResponseAsync("Hello", "c1"));
        Assert.Contains("404", error.Message);
    }
}
