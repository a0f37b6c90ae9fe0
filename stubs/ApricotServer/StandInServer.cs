// Stand-in for the product's server (see Program.cs). The licence and trial routes always refuse:
// it makes no key and no trial.
namespace ApricotServer;

public static class StandInServer
{
    private const string Refusal = "This stand-in server issues no licences or trials.";

    public static WebApplication Create(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();

        app.MapPost("/license/validate", () => Results.Json(new { isValid = false, message = Refusal }));
        app.MapPost("/trial/start", () => Results.Json(new { success = false, message = Refusal }));
        app.MapPost("/trial/use", () => Results.Json(new { allowed = false, questionsRemaining = 0, message = Refusal }));

        return app;
    }
}
