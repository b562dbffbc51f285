/*
 * Tests the session manager against the loopback service. It covers the start request and its
 * headers, and skipping a start on the same day or without a key. It also covers recovery from a
 * failed start, games and promotions from a live session or from storage, scores, and the streak.
 * A later run is simulated by waking a new initialiser on the same persistent data folder.
 */
using System;
using System.IO;
using System.Linq;
using Template;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class SessionTests
    {
        [Fact]
        public void StartSendsHeadersStoresPlayerAndIsReady()
        {
            var initialiser = Harness.Wake();
            var nads = initialiser.AcquireManager<NadsManager>();
            bool readyFired = false;
            nads.readyEvent += () => readyFired = true;
            // Answered is shared by every test in the run, so requests are counted from this
            // point.
            int before = Harness.Answered.Count;

            Harness.StartSession(initialiser);

            var start = Harness.Answered.Skip(before).Single();
            Assert.Equal("GET /api/1.0/start?v=2", start.Key);
            Assert.Equal(initialiser.DeviceId, start.Value["X-Device-Id"]);
            Assert.Equal(Harness.ApiKey, start.Value["X-Api-Key"]);
            Assert.Equal("1", start.Value["X-Tmpl-V"]);
            // No player id is stored yet, so none is sent.
            Assert.False(start.Value.ContainsKey("X-Player-Id"));
            Assert.True(readyFired && nads.Ready);
            Assert.Equal(32, PlayerPrefs.GetString("NADSv2_PlayerID").Length);
        }

        [Fact]
        public void NoSecondStartTheSameDayAndNoneWithoutKey()
        {
            string folder = Harness.NewFolder();
            Harness.StartSession(Harness.Wake(folder));
            int before = Harness.Answered.Count;

            bool sameDay = false, noKey = false;
            // This folder has already started today, so the start completes during the call
            // without a request; an empty key does the same.
            Harness.Wake(folder).AcquireManager<NadsManager>().StartSession(Harness.ApiKey, 1, () => sameDay = true);
            Harness.Wake().AcquireManager<NadsManager>().StartSession("", 1, () => noKey = true);

            Assert.True(sameDay && noKey);
            // Frames run for 0.3 seconds so that a late request would still be counted.
            Harness.RunUntil(null, 0.3);
            Assert.Equal(before, Harness.Answered.Count);
        }

        [Fact]
        public void AFailedStartCompletesAnswersQueuedCallsAndCanBeTriedAgain()
        {
            var initialiser = Harness.Wake();
            var nads = initialiser.AcquireManager<NadsManager>();
            bool complete = false, failed = false;
            // The wrong key makes the start fail; the promotion request queued meanwhile gets its
            // failure callback, and the same initialiser can start again afterwards.
            nads.StartSession("wrong-key", 1, () => complete = true);
            nads.GetPromotionList(list => Assert.Fail("none stored"), () => failed = true);

            Harness.RunUntil(() => complete && failed);
            Assert.False(nads.Ready || nads.SessionStarted);
            Assert.True(Harness.StartSession(initialiser).Ready);
        }

        [Fact]
        public void GamesAnsweredWhenReadyAndFromStorageInALaterRun()
        {
            string folder = Harness.NewFolder();
            var initialiser = Harness.Wake(folder);
            var nads = initialiser.AcquireManager<NadsManager>();
            NadsManager.StartResponse.Game[] games = null;
            // Started with no completion callback; GetGames asked before the session is ready
            // holds its callback until the answer arrives.
            nads.StartSession(Harness.ApiKey, 1, null);
            nads.GetGames(list => games = list);
            Assert.Null(games);

            Harness.RunUntil(() => games != null);
            Assert.Equal(new[] { "com.example.template", "com.example.other" }, games.Select(game => game.gameBundleId));

            NadsManager.StartResponse.Game[] stored = null;
            // A later run that starts no session answers from storage during the call.
            Harness.Wake(folder).AcquireManager<NadsManager>().GetGames(list => stored = list);
            Assert.Equal("market://details?id=com.example.other", stored[1].StoreUrl);
        }

        [Fact]
        public void PromotionsKeepTheirAssetsInALaterRunAndFailWhenNoneStored()
        {
            string folder = Harness.NewFolder();
            Harness.StartSession(Harness.Wake(folder));

            NadsManager.StartResponse.Promotion[] promotions = null;
            Harness.Wake(folder).AcquireManager<NadsManager>().GetPromotionList(list => promotions = list);
            var promotion = Assert.Single(promotions);
            Assert.Equal(NadsManager.StartResponse.Promotion.Meta.Orienation.Portrait, promotion.meta.orientation);
            Assert.Equal("market://details?id=com.example.other", promotion.StoreUrl);
            var assetMap = promotion.GetFirstAsset(NadsManager.StartResponse.Promotion.Asset.ContentType.Image).AssetMap;
            Assert.Equal(Harness.BaseUrl + "/assets/template.html", assetMap[NadsManager.AssetType.Template]);
            Assert.Equal(Harness.BaseUrl + "/assets/bg.png", assetMap[NadsManager.AssetType.Bg]);
            // The map holds a Video key whose value is null; a missing key would make the indexer
            // throw.
            Assert.Null(assetMap[NadsManager.AssetType.Video]);

            bool failed = false;
            // A fresh folder has nothing stored, so the failure callback runs during the call.
            Harness.Wake().AcquireManager<NadsManager>().GetPromotionList(list => Assert.Fail("none stored"), () => failed = true);
            Assert.True(failed);
        }

        [Fact]
        public void HigherScoreIsKeptByTheServiceAndAnEqualOneThrows()
        {
            string folder = Harness.NewFolder();
            var nads = Harness.StartSession(Harness.Wake(folder));
            int before = Harness.Answered.Count;

            nads.GameScore = 7;
            Harness.RunUntil(() => Harness.Answered.Count > before);
            var score = Harness.Answered.Skip(before).Single();
            Assert.Equal("POST /api/1.0/score?v=2", score.Key);
            Assert.Equal(PlayerPrefs.GetString("NADSv2_PlayerID"), score.Value["X-Player-Id"]);
            // A score equal to the kept 7 throws instead of posting.
            Assert.Throws<InvalidOperationException>(() => nads.GameScore = 7);

            // A later run the same day starts no session: the score is kept here and not sent.
            Harness.Wake(folder).AcquireManager<NadsManager>().GameScore = 9;

            // A later start of the same player (the day's start mark removed) returns the kept score.
            PlayerPrefs.SetInt("NADSv2_ConnectDay", 0);
            // The unsaved ConnectDay change still holds for this Wake because the folder is
            // unchanged and PlayerPrefs keeps its loaded values; the restarted player gets 7 back,
            // as 9 was never sent.
            Assert.Equal(7, Harness.StartSession(Harness.Wake(folder)).GameScore);
        }

        [Fact]
        public void StreakIsTheDaysBetweenTheStartDatesThenTheStoredValue()
        {
            string folder = Harness.NewFolder();
            // The stub's device id is read from this file, so the service sees the seeded streak
            // player.
            File.WriteAllText(Path.Combine(folder, "device-id"), Harness.StreakDevice);

            // Start dates two days ago and yesterday, plus today, give 2; a later same-day run
            // reads the stored 2.
            Assert.Equal(2, Harness.StartSession(Harness.Wake(folder)).StreakDays);
            Assert.Equal(2, Harness.Wake(folder).AcquireManager<NadsManager>().StreakDays);

            // A start response without streak dates gives the stored value.
            File.WriteAllText(Path.Combine(folder, "device-id"), Harness.NoStreakDevice);
            // Clearing the day mark in the unchanged folder lets this run start again.
            PlayerPrefs.SetInt("NADSv2_ConnectDay", 0);
            Assert.Equal(2, Harness.StartSession(Harness.Wake(folder)).StreakDays);
        }
    }
}
