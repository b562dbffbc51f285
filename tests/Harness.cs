/*
 * Starts the service once for the whole run on a loopback port from a seeded state file, records
 * each request it answers, and gives tests helpers to wake the initialiser, start a session and
 * pump frames. Parallel runs are off because environment variables, the coroutine list,
 * PlayerPrefs and Console output are shared by the process.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using NadsService;
using Template;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>The service stand-in on loopback, recording the API requests it answered.</summary>
    public static class Harness
    {
        public const string ApiKey = "template-key";
        /// <summary>
        /// The seeded player owns the streak device; the no-streak device is answered by the second
        /// middleware below.
        /// </summary>
        public const string StreakDevice = "streak-device";
        public const string NoStreakDevice = "no-streak-device";

        public static readonly string BaseUrl;
        /// <summary>"METHOD /path?query" and the request's headers.</summary>
        public static readonly ConcurrentQueue<KeyValuePair<string, Dictionary<string, string>>> Answered = new ConcurrentQueue<KeyValuePair<string, Dictionary<string, string>>>();

        /// <summary>
        /// A static constructor runs once before first use, so every test shares this service and
        /// its state.
        /// </summary>
        static Harness()
        {
            // A player who also started on the two days before today.
            string state = Path.Combine(NewFolder(), "state.json");
            var today = DateOnly.FromDateTime(DateTime.UtcNow);
            // The seeded start days are yesterday and the day before, counted from today in UTC.
            File.WriteAllText(state, "{\"players\":[{\"id\":\"streak-player\",\"createdDate\":\"2026-01-01T00:00:00Z\",\"deviceIds\":[\"" + StreakDevice +
                "\"],\"startDays\":[\"" + today.AddDays(-2).ToString("yyyy-MM-dd") + "\",\"" + today.AddDays(-1).ToString("yyyy-MM-dd") + "\"],\"highScores\":{}}]}");

            // Port 0 lets the system pick a free port; the address actually bound is read from
            // app.Urls after the start.
            var app = Service.Build(new[] { "--urls", "http://127.0.0.1:0", "--state", state });
            // Registered first, this middleware wraps all later ones and records the request after
            // they finish; header names match case-insensitively so tests can index X-Device-Id.
            app.Use(async (context, next) =>
            {
                await next();
                var headers = context.Request.Headers.ToDictionary(header => header.Key, header => header.Value.ToString(), StringComparer.OrdinalIgnoreCase);
                Answered.Enqueue(new KeyValuePair<string, Dictionary<string, string>>(context.Request.Method + " " + context.Request.Path + context.Request.QueryString, headers));
            });
            // A start from this device is answered without streak dates.
            app.Use(async (context, next) =>
            {
                // Other devices pass through; this one gets a fixed start answer with no games and
                // an empty promotion.
                if (context.Request.Headers["X-Device-Id"] != NoStreakDevice)
                {
                    await next();
                    return;
                }
                await context.Response.WriteAsJsonAsync(new { id = "no-streak-player", playerGameModels = new object[0], promo = new { } });
            });
            app.StartAsync().Wait();
            BaseUrl = app.Urls.First();
            Environment.SetEnvironmentVariable("NADS_BASE_URL", BaseUrl);
        }

        public static string NewFolder()
        {
            return Directory.CreateTempSubdirectory("template-test").FullName;
        }

        /// <summary>Wakes the start as the engine does, on the given (else a new) persistent data folder.</summary>
        public static TemplateInitialiser Wake(string dataFolder = null)
        {
            // The Application stub reads this variable, so the device id and PlayerPrefs follow
            // the folder: a fresh folder gives a new device and empty preferences.
            Environment.SetEnvironmentVariable("PERSISTENT_DATA_PATH", dataFolder ?? NewFolder());
            return new GameObject("Template").AddComponent<TemplateInitialiser>();
        }

        public static NadsManager StartSession(TemplateInitialiser initialiser)
        {
            var nads = initialiser.AcquireManager<NadsManager>();
            bool complete = false;
            nads.StartSession(ApiKey, 1, () => complete = true);
            RunUntil(() => complete);
            return nads;
        }

        /// <summary>Runs frames until done (failing when the time runs out), or for the time when done is null.</summary>
        public static void RunUntil(Func<bool> done, double seconds = 10)
        {
            // With done null the loop ends only at the deadline and the assertion passes;
            // otherwise reaching it fails with "timed out". Each pass runs one frame and sleeps 5
            // ms, so RunUntil(null, 0.3) runs roughly sixty frames.
            DateTime until = DateTime.UtcNow.AddSeconds(seconds);
            while (done == null || !done())
            {
                if (DateTime.UtcNow >= until)
                {
                    Assert.True(done == null, "timed out");
                    return;
                }
                Engine.RunFrame();
                Thread.Sleep(5);
            }
        }
    }
}
