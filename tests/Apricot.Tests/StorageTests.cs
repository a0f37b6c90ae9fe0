/*
 * Checks that conversation history survives a second Initialize and stays separate per
 * conversation, and that settings use their defaults until SetShowSteps writes settings.json.
 */
using Apricot.Core.Services;
using Apricot.Data;
using Apricot.Data.Repositories;

namespace Apricot.Tests;

public class StorageTests : TempAppData
{
    [Fact]
    public void History_KeepsNewestOfItsConversation_OldestFirst_AcrossInitialize()
    {
        DatabaseInitializer.Initialize();
        var repository = new ConversationRepository();
        repository.AddMessage("a", "user", "first");
        repository.AddMessage("b", "user", "other conversation");
        repository.AddMessage("a", "assistant", "second");
        repository.AddMessage("a", "user", "third");

        DatabaseInitializer.Initialize();
        // Limit 2 over conversation a's three messages keeps the newest two, second and third, in
        // oldest-first order; conversation b is filtered out.
        var history = new ConversationRepository().GetConversationHistory("a", 2);

        Assert.Equal(["assistant:second", "user:third"], history.Select(m => $"{m.Role}:{m.Content}"));
        Assert.True(File.Exists(Path.Combine(AppFolder, "apricot.db")));
    }

    [Fact]
    public void Settings_DefaultWithoutFile_AndWrittenValueReadsBack()
    {
        Assert.Equal("https://api.product-site.example", ConfigService.GetServerUrl());
        Assert.Equal("gpt-4o-mini", ConfigService.GetModel());
        Assert.True(ConfigService.GetShowSteps());

        ConfigService.SetShowSteps(false);

        Assert.False(ConfigService.GetShowSteps());
        // Writing one setting leaves the others at their defaults, because SetShowSteps saves the
        // whole loaded settings object.
        Assert.Equal("gpt-4o-mini", ConfigService.GetModel());
        Assert.True(File.Exists(Path.Combine(AppFolder, "settings.json")));
    }
}
