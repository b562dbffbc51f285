// The engine's part (wake the TemplateInitialiser as a scene load would, run the frame loop on this
// thread), then each job's call once, as a game would. Usage: dotnet run --project example -- API_KEY
using System;
using System.Threading;
using NeonPlay;
using Template;
using UnityEngine;

public static class Program
{
    public static void Main(string[] args)
    {
        // Adding the initialiser as a component triggers its Awake, which acquires every template
        // manager, so the two AcquireManager calls below find those same instances by type instead
        // of making new ones.
        var initialiser = new GameObject("Template").AddComponent<TemplateInitialiser>();
        var nads = initialiser.AcquireManager<NadsManager>();
        var promotions = initialiser.AcquireManager<PromotionManager>();

        bool started = false;
        nads.StartSession(args.Length > 0 ? args[0] : "", 1, () => started = true);
        Wait(() => started, 10);
        Console.WriteLine("Session started: " + nads.SessionStarted + ", ready: " + nads.Ready);

        NadsManager.StartResponse.Game[] games = null;
        nads.GetGames(list => games = list);
        Wait(() => games != null, 10);
        // If no list arrived within the ten seconds, games is still null, and the empty array
        // makes the loop print nothing.
        foreach (var game in games ?? new NadsManager.StartResponse.Game[0])
        {
            Console.WriteLine("Game: " + game.gameBundleId + ", high score " + game.highScore + ", store " + game.StoreUrl);
        }

        NadsManager.StartResponse.Promotion promotion = null;
        nads.GetPromotion(found => promotion = found);
        Wait(() => promotion != null, 10);
        // A promotion that never arrived leaves this null, and the whole advert part is skipped.
        if (promotion != null)
        {
            var asset = promotion.GetFirstAsset(NadsManager.StartResponse.Promotion.Asset.ContentType.Image);
            Console.WriteLine("Promotion: " + promotion.meta.name + " (" + promotion.meta.orientation + "), store " + promotion.StoreUrl + ", asset " + asset.id);

            bool built = false;
            promotions.CreateAdvert(asset.AssetMap, asset.id, promotion.StoreUrl, asset.id, () => built = true);
            Wait(() => built, 10);
            Console.WriteLine("Advert built: " + built);

            bool shown = false;
            promotions.DisplayAdvert(promotion.meta.name, asset.AssetMap, asset.id, () => shown = true, RuntimeConfiguration.Orientation.Portrait);
            if (WebView.Current != null)
            {
                Console.WriteLine("Web view: " + WebView.Current.Url);
                // The condition is never true, so this only runs frames for a tenth of a second
                // before the store link is tapped.
                Wait(() => false, 0.1);
                WebView.Current.TapStoreLink();
                WebView.Current.Close();
            }
            Wait(() => shown, 15);
            Console.WriteLine("Advert closed: " + shown);
        }

        // Scores go through today's session: on a later run the same day they are kept here only.
        nads.GameScore = nads.GameScore + 1;
        // Again never true: a full second of frames passes before GameScore is read back.
        Wait(() => false, 1);
        Console.WriteLine("High score: " + nads.GameScore);

        Console.WriteLine("Streak days: " + nads.StreakDays);
        Console.WriteLine("Text for close: " + initialiser.AcquireManager<TemplateDataManager>().ConvertLocalisationText("close"));
    }

    /// <summary>
    /// Runs an engine frame about every 10 ms until done returns true or the time runs out. Done is
    /// checked before each frame, so a condition that is already true runs no frame. A timeout
    /// returns without an error, so each caller tests its own flag afterwards.
    /// </summary>
    private static void Wait(Func<bool> done, double seconds)
    {
        DateTime until = DateTime.UtcNow.AddSeconds(seconds);
        while (!done() && DateTime.UtcNow < until)
        {
            Engine.RunFrame();
            Thread.Sleep(10);
        }
    }
}
