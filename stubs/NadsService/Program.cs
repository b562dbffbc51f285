// A plain stand-in for the cross-promotion service that NadsManager calls at NADS_BASE_URL; it is not the real service.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.FileProviders;

namespace NadsService {
  public class Game {
    public string apiKey { get; set; }
    public string gameBundleId { get; set; }
    public string icon { get; set; }
    public string ios { get; set; }
    public string android { get; set; }
  }

  public class Player {
    public string id { get; set; }
    public DateTime createdDate { get; set; }
    public List<string> deviceIds { get; set; } = new List<string>();
    public SortedSet<DateOnly> startDays { get; set; } = new SortedSet<DateOnly>();
    public Dictionary<string, int> highScores { get; set; } = new Dictionary<string, int>();
  }

  public class State {
    public List<Player> players { get; set; } = new List<Player>();
  }

  public static class Service {
    const string DateFormat = "yyyy-MM-dd HH:mm";

    // args like new[]{"--urls","http://127.0.0.1:0","--state","/tmp/x/state.json"}
    public static WebApplication Build(string[] args) {
      var builder = WebApplication.CreateBuilder(args);
      if (string.IsNullOrEmpty(builder.Configuration["urls"]))
        builder.WebHost.UseUrls("http://127.0.0.1:5080");
      builder.Logging.SetMinimumLevel(LogLevel.Warning);

      string dataDir = Path.Combine(AppContext.BaseDirectory, "data");
      string statePath = builder.Configuration["state"] ?? Path.Combine(AppContext.BaseDirectory, "state.json");
      var games = JsonSerializer.Deserialize<List<Game>>(File.ReadAllText(Path.Combine(dataDir, "games.json")));
      var promotions = JsonNode.Parse(File.ReadAllText(Path.Combine(dataDir, "promotions.json"))).AsArray();
      var state = File.Exists(statePath)
        ? JsonSerializer.Deserialize<State>(File.ReadAllText(statePath)) ?? new State()
        : new State();
      var gate = new object();

      void Save() {
        string dir = Path.GetDirectoryName(Path.GetFullPath(statePath));
        Directory.CreateDirectory(dir);
        string tmp = statePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tmp, statePath, true);
      }

      Game GameOf(HttpRequest req) {
        string key = req.Headers["X-Api-Key"];
        return string.IsNullOrEmpty(key) ? null : games.FirstOrDefault(g => g.apiKey == key);
      }

      Player FindPlayer(HttpRequest req) {
        string playerId = req.Headers["X-Player-Id"];
        string deviceId = req.Headers["X-Device-Id"];
        Player p = null;
        if (!string.IsNullOrEmpty(playerId)) p = state.players.FirstOrDefault(x => x.id == playerId);
        if (p == null && !string.IsNullOrEmpty(deviceId)) p = state.players.FirstOrDefault(x => x.deviceIds.Contains(deviceId));
        return p;
      }

      string Fmt(DateTime d) => d.ToString(DateFormat, CultureInfo.InvariantCulture);
      string FmtDay(DateOnly d) => Fmt(d.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc));

      var app = builder.Build();

      app.UseStaticFiles(new StaticFileOptions {
        FileProvider = new PhysicalFileProvider(Path.Combine(dataDir, "assets")),
        RequestPath = "/assets",
      });

      app.MapGet("/api/1.0/start", (HttpRequest req) => {
        var game = GameOf(req);
        if (game == null) return Results.StatusCode(403);
        if (req.Query["v"] != "2") return Results.BadRequest();
        string deviceId = req.Headers["X-Device-Id"];
        if (string.IsNullOrEmpty(deviceId)) return Results.BadRequest();

        string id, created, streakStart, streakLast;
        List<string> deviceIds;
        Dictionary<string, int> scores;
        lock (gate) {
          var now = DateTime.UtcNow;
          var player = FindPlayer(req);
          if (player == null) {
            player = new Player { id = Guid.NewGuid().ToString("N"), createdDate = now };
            state.players.Add(player);
          }
          if (!player.deviceIds.Contains(deviceId)) player.deviceIds.Add(deviceId);
          player.startDays.Add(DateOnly.FromDateTime(now));
          Save();

          DateOnly last = player.startDays.Max, first = last;
          while (player.startDays.Contains(first.AddDays(-1))) first = first.AddDays(-1);
          id = player.id;
          created = Fmt(player.createdDate);
          streakStart = FmtDay(first);
          streakLast = FmtDay(last);
          deviceIds = new List<string>(player.deviceIds);
          scores = new Dictionary<string, int>(player.highScores);
        }

        var gameModels = games.Select(g => new {
          gameBundleId = g.gameBundleId,
          createdDate = created,
          streakStart,
          streakLastUpdated = streakLast,
          highScore = scores.TryGetValue(g.gameBundleId, out var s) ? s : 0,
          icon = g.icon,
          ios = g.ios,
          android = g.android,
        }).ToList();

        string assetBase = $"{req.Scheme}://{req.Host}/assets/";
        var promo = new JsonObject();
        int n = 0;
        foreach (var p in promotions) {
          if ((string)p["meta"]?["bundle"] == game.gameBundleId) continue;
          var copy = p.DeepClone().AsObject();
          foreach (var asset in copy["assets"]?.AsArray() ?? new JsonArray()) {
            var obj = asset.AsObject();
            foreach (var name in obj.Select(kv => kv.Key).Where(k => k.StartsWith("src", StringComparison.Ordinal)).ToList())
              obj[name] = assetBase + Uri.EscapeDataString((string)obj[name]);
          }
          promo[(n++).ToString(CultureInfo.InvariantCulture)] = copy;
        }

        return Results.Json(new {
          id,
          createdDate = created,
          streakStart,
          streakLastUpdated = streakLast,
          deviceIds,
          playerGameModels = gameModels,
          promo,
        });
      });

      app.MapPost("/api/1.0/score", async (HttpRequest req) => {
        var game = GameOf(req);
        if (game == null) return Results.StatusCode(403);
        Player player;
        lock (gate) player = FindPlayer(req);
        if (player == null) return Results.NotFound();

        int score;
        try {
          using var doc = await JsonDocument.ParseAsync(req.Body);
          if (doc.RootElement.ValueKind != JsonValueKind.Object
              || !doc.RootElement.TryGetProperty("score", out var el)
              || el.ValueKind != JsonValueKind.Number
              || !el.TryGetInt32(out score))
            return Results.BadRequest();
        } catch (JsonException) {
          return Results.BadRequest();
        }

        lock (gate) {
          int kept = player.highScores.TryGetValue(game.gameBundleId, out var s) ? Math.Max(s, score) : score;
          player.highScores[game.gameBundleId] = kept;
          Save();
          return Results.Json(new { highScore = kept });
        }
      });

      return app;
    }

    public static void Main(string[] args) { Build(args).Run(); }
  }
}
