// Stand-in for the site's game-actions server: keeps the scores it is sent while it runs, prints the plays,
// and answers the highscore list as the game reads it. Listens on localhost:5080 unless --urls says otherwise.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
if (builder.Configuration["urls"] == null)
{
    builder.WebHost.UseUrls("http://localhost:5080");
}
builder.Logging.SetMinimumLevel(LogLevel.Warning);
WebApplication app = builder.Build();

List<Score> scores = new List<Score>();

// Every kept score of that game page, or of that level only, best first
string Highscores(string gamePageID, int level)
{
    IEnumerable<XElement> rows = scores.Where(s => s.GamePageID == gamePageID && (level == -1 || s.Level == level))
        .OrderByDescending(s => s.Value)
        .Select(s => new XElement("s", new XAttribute("user", s.User), new XAttribute("date", s.Date.ToString("s", CultureInfo.InvariantCulture)),
            new XAttribute("score", s.Value), new XAttribute("level", s.Level)));
    return new XElement("highscores", rows).ToString();
}

app.MapPost("/game-actions/GetHighscores", (HttpRequest request) =>
{
    IFormCollection form = request.Form;
    lock (scores)
    {
        return Results.Content(Highscores(form["gamePageID"], int.Parse(form["level"])), "text/xml");
    }
});

app.MapPost("/game-actions/RegisterHighscore", (HttpRequest request) =>
{
    IFormCollection form = request.Form;
    lock (scores)
    {
        scores.Add(new Score(form["username"], form["gamePageID"], int.Parse(form["score"]), int.Parse(form["level"]), DateTime.Now));
        return Results.Content(Highscores(form["gamePageID"], -1), "text/xml");
    }
});

app.MapPost("/game-actions/RegisterGamePlay", (HttpRequest request) =>
{
    IFormCollection form = request.Form;
    string play = "RegisterGamePlay username=" + form["username"] + " gamePageID=" + form["gamePageID"] + " instanceID=" + form["instanceID"];
    Console.WriteLine(play);
    return Results.Content("");
});

app.Run();

record Score(string User, string GamePageID, int Value, int Level, DateTime Date);
