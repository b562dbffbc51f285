/*
 * Runs a remote session at most once per UTC day. StartSession creates a REST client, and
 * SendStart's response supplies the player id, the current game's high score, the promotions and
 * the game list, which are also saved to PlayerPrefs. GetGames and GetPromotionList answer from
 * memory or from those saved copies. If a start request is still in flight, they subscribe to
 * readyEvent and retry when it fires. Every request goes through CreateRequest, which adds the
 * version, device, key and player headers. OnRegister and OnInitialise must run before
 * StartSession, since they supply the RestManager, the serialiser and the parsing culture.
 */
using System.Net.Security;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using NeonPlay;
using NeonPlay.Networking;
using System;
using NeonPlay.Collections.Generic;
using UnityEngine;
using NeonPlay.Json;
using System.Globalization;

namespace Template 
{
  public sealed class NadsManager : Manager 
  {
  	// Attributes: Data
	////////////////////////////////////////////////
  	private static readonly string BaseUrl = Environment.GetEnvironmentVariable("NADS_BASE_URL") ?? "https://service.example";

    private const string NadsKey = "NADSv2";
    private const string PlayerIdKey = "PlayerID";
    private const string ConnectDayKey = "ConnectDay";
    private const string StreakDaysKey = "StreakDays";
    private const string PromotionsKey = "Promotions";
    private const string GamesKey = "Games";

    /// <summary>
    /// Every stored value lives under a PlayerPrefs key of the form NADSv2_name, so NadsPlayerIdKey
    /// is NADSv2_PlayerID.
    /// </summary>
    private const string NadsPlayerIdKey      = NadsKey + "_" + PlayerIdKey;
    private const string NadsConnectDayKey    = NadsKey + "_" + ConnectDayKey;
    private const string NadsStreakDaysKey    = NadsKey + "_" + StreakDaysKey;
    private const string NadsPromotionsKey    = NadsKey + "_" + PromotionsKey;
    private const string NadsGamesKey         = NadsKey + "_" + GamesKey;

    private RestManager restManager;
    /// <summary>
    /// Non-null from the moment StartSession creates it; SessionStarted reads this, and a failed
    /// start sets it back to null.
    /// </summary>
    private RestManager.IClient client;

    private StartResponse startResponse;

    private JsonSerialiser jsonSerialiser;

    private string apiKey;
    private string deviceId;
    private int templateVersion;

    private StartResponse.Game currentGameModel;

    private CultureInfo enUsCulture;

    private StartResponse.Promotion[] promotionList;

    /// <summary>
    /// Never filled from the start response directly; GetGames loads it from the JSON that
    /// StoreGames saved.
    /// </summary>
    private StartResponse.Game[] gameList;
	//
	////////////////////////////////////////////////



	// Attributes: Ready Event
	////////////////////////////////////////////////
    public event Action readyEvent;
	//
	////////////////////////////////////////////////



    #region Private Properties

    private TemplateInitialiser TemplateInitialiser
    {
      get { return (TemplateInitialiser)this.Initialiser; }
    }
	#endregion

	// Functions: Startup
	////////////////////////////////////////////////
    protected override void OnRegister()   
    {
      base.OnRegister();
      this.restManager = Initialiser.AcquireManager<RestManager>();
      this.jsonSerialiser = new JsonSerialiser();
    }

    #region Private Properties (Player ID)

    private bool HasPlayerId
    {
      get { return PlayerPrefs.HasKey(NadsPlayerIdKey); }
    }

    #endregion




    // Properties: Day
	////////////////////////////////////////////////
    private int GetDay(DateTime dateTime)
    {
      // Whole UTC days since the Unix epoch: the cast applies to TotalSeconds before the division,
      // so the quotient is truncated, e.g. 183600 seconds divided by 86400 gives day 2.
      return (int) dateTime.Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds / (24 * 60 * 60);
    }

    private int DayNow
    {
      get { return this.GetDay(DateTime.UtcNow); }
    }
	// 
	////////////////////////////////////////////////


    // Properties: Session
	////////////////////////////////////////////////
    public bool SessionStarted
    {
      get { return this.client != null; }
    }

    private bool CanStartSession
    {
      get
      {

		  // A start is allowed at most once per UTC day, and never while a client exists; the
		  // default of 0 is day zero, so a device with no stored day can start.
		  if(!this.SessionStarted)
          {
            int lastStartDay = PlayerPrefs.GetInt(NadsConnectDayKey, 0);
            return this.DayNow != lastStartDay;
          }

          return false;
      }
    }

    private void DidStartSession()
    {
      // Recording today's day number makes CanStartSession refuse until the next UTC day; it is
      // written only after a successful start, so a failed one can be retried.
      PlayerPrefs.SetInt(NadsConnectDayKey, this.DayNow);
      PlayerPrefs.Save();
    }
	// 
	////////////////////////////////////////////////



    #region Private Properties (Player ID)

    private string PlayerId
    {
      get { return PlayerPrefs.GetString(NadsPlayerIdKey); }
      set 
      {
        PlayerPrefs.SetString(NadsPlayerIdKey, value);
        PlayerPrefs.Save();
      }
    }

    #endregion


    // Properties: Streak
	////////////////////////////////////////////////
    private int? cachedStreakDays = null;


    public int StreakDays
    {
      get
      {
        // The first read fixes the value for the life of this object: it is computed from the
        // start response if one exists, otherwise taken from PlayerPrefs (0 when never stored).
        if(!this.cachedStreakDays.HasValue)
        {
          if(this.startResponse != null)
          {
            DateTime streakStart;
            DateTime streakLastUpdated;

            // If either date fails to parse, nothing is cached and the stored value is given.
            if(this.TryParseDate(this.startResponse.streakStart, out streakStart) && 
               this.TryParseDate( this.startResponse.streakLastUpdated, out streakLastUpdated ))
            {
              int startDay = this.GetDay(streakStart);
              int lastUpdatedDay = this.GetDay(streakLastUpdated);

              // The streak is the gap in day numbers, e.g. a start on day 100 and a last update on
              // day 105 give 5; the result is also saved for runs without a response.
              this.cachedStreakDays = lastUpdatedDay - startDay;

              PlayerPrefs.SetInt(NadsStreakDaysKey, this.cachedStreakDays.Value);
              PlayerPrefs.Save();
            }
          }
          else
          {
            this.cachedStreakDays = PlayerPrefs.GetInt(NadsStreakDaysKey);
          }
        }

        // Falls back to the stored value when parsing failed and nothing was cached, so the next
        // read tries parsing again.
        return this.cachedStreakDays ?? PlayerPrefs.GetInt(NadsStreakDaysKey);
      }
    }
	// 
	////////////////////////////////////////////////


    #region Private Initialise

    protected override void OnInitialise()
    {
      base.OnInitialise();
      this.enUsCulture = new CultureInfo("en-US");

      // The callback is set on the process-wide ServicePointManager, so it covers every connection
      // using that stack; it accepts a certificate only when there are no policy errors.
      ServicePointManager.ServerCertificateValidationCallback = NadsManager.Validator;
    }

    private bool TryParseDate(string dateString, out DateTime dateTime)
    {
      string[] formats = new [] 
      {
        "yyyy-MM-dd HH:mm",
        "yyyy-MM-ddTHH:mm:ss.ffffff"
      };

      // Both formats are read as UTC and returned as UTC, so GetDay measures them against the UTC
      // epoch; any other layout, or null, makes the parse fail.
      if(DateTime.TryParseExact( dateString, formats, this.enUsCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out dateTime ))
      {
        return true;
      }

      return false;
    }

    private static bool Validator( object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors )
    {

      return sslPolicyErrors == SslPolicyErrors.None;
    }

    #endregion

    #region Public Methods (Session)
    public void StartSession( string gameApiKey, int templateVersionNumber, Action onComplete )
    {
      // An empty key, or a session that cannot start today, skips the network entirely and reports
      // completion at once.
      if(!string.IsNullOrEmpty(gameApiKey) && this.CanStartSession)
      {
        this.apiKey = gameApiKey;
        this.deviceId = this.TemplateInitialiser.DeviceId;
        this.templateVersion = templateVersionNumber;

        // The client exists before the request is sent, so SessionStarted is true and Ready false
        // while the start is in flight, which makes the getters queue on readyEvent.
        this.client = this.restManager.CreateClient( NadsManager.BaseUrl, RestManager.SubSystem.RestSharp, true );
        this.client.AddResponseSerialiser( this.jsonSerialiser );

        // onComplete is also passed as the failure callback, so the caller hears back either way;
        // only success records the day through DidStartSession.
        this.SendStart(() => 
        {
          this.DidStartSession();

          if(onComplete != null)
          {
            onComplete();
          }
        }, onComplete);
      }
      else
      {
        if(onComplete != null)
        {
          onComplete();
        }
      }
    }


    #region Private Start Session

    private void StoreGames()
    {
      StartResponse.Game[] gameArray = this.startResponse.playerGameList;

      const bool includeType = false;
      const bool fullTypeDefinition = false;
      string gameArrayJson = JsonDotNetHelper.SerialiseObject( gameArray, fullTypeDefinition, JsonTypeHandling.Auto, includeType );

      PlayerPrefs.SetString(NadsGamesKey, gameArrayJson);
      PlayerPrefs.Save();
    }

    private void StorePromotions()
    {
        // Each key is read as an array index; a key that is not a number, or falls outside 0 to
        // count-1, is dropped and leaves a null slot.
        int promotionCount = this.startResponse.promotionMap.Count;
        StartResponse.Promotion[] promoArray = new StartResponse.Promotion[promotionCount];

        foreach(string key in this.startResponse.promotionMap.Keys)
        {
          int index;
          if(int.TryParse( key, out index ))
          {
            if(index >= 0 && index < promotionCount)
            {
              promoArray[index] = this.startResponse.promotionMap[key];
            }
          }
		}

        // Ensure that all models are valid otherwise cancel 
        // the caching operation and wait for better data this session

        for(int i = 0; i < promoArray.Length; i++)
        {
          // For example, a map with keys 0 and 2 has a count of 2, so key 2 is dropped, slot 1
          // stays null and the loop returns before anything is saved or assigned.
          StartResponse.Promotion promo = promoArray[i];
          if(promo != null && promo.assetList != null && promo.meta != null)
          {
            continue;
		  }

          return;
        }

        const bool includeType = false;
        const bool fullTypeDefinition = false;
    

        string promoArrayJson = JsonDotNetHelper.SerialiseObject( promoArray, fullTypeDefinition, JsonTypeHandling.Auto, includeType );

        PlayerPrefs.SetString(NadsPromotionsKey, promoArrayJson);
        PlayerPrefs.Save();

        // Only a complete set replaces the in-memory list, so a bad response leaves whatever was
        // loaded before.
        this.promotionList = promoArray;
    }

    private void SendStart( Action onComplete, Action onFailed )   
    {
      this.SendRequest<StartResponse>
      ( 
        "api/1.0/start", RestManager.RequestMethod.Get, null, 
        (data) =>
        {
          this.startResponse = data;
          this.PlayerId = this.startResponse.id;

          this.StoreCurrentGameModel();
          this.StorePromotions();
          this.StoreGames();

          if(onComplete != null)
          {
            onComplete();
          }

          // Ready is true here whenever data was non-null, so queued GetGames and GetPromotionList
          // calls rerun and answer from the newly stored data.
          if(this.Ready && this.readyEvent != null)
          {
            this.readyEvent();
          }
        },
        () =>
        {
          // A failed start ends the session, so it can be tried again; readyEvent still fires, with
          // Ready false, so the requests queued for it are answered from what is stored.
          this.client = null;

          if(onFailed != null)
          {
            onFailed();
          }

          if(this.readyEvent != null)
          {
            this.readyEvent();
          }
        }
      );
    }

    private void StoreCurrentGameModel()
    {
      // Takes the first game whose bundle id equals this app's; if none matches, the previous
      // model, if any, is kept.
      foreach(StartResponse.Game game in this.startResponse.playerGameList)
      {
        if( game.gameBundleId == ApplicationHelper.BundleIdentifier )
        {
          this.currentGameModel = game;
          break;
        }
      }
    }
    #endregion

	#endregion


	#region properties

	public bool Ready
    {
      get { return this.startResponse != null; }
    }
	#endregion



    #region Template Methods
    public enum AssetType
    {
      Template,
      PlayNow,
      Header,
      Free,
      Video,
      Bg
    }

    #region Public Static Methods (Paths and URL)

    public static string GetFileExtention(AssetType assetType)
    {
      // Only video assets have a known extension, mp4; every other type returns null.
      switch (assetType)
      {
        case AssetType.Video:
          return "mp4";
        default: break;
      }

      return null;
    }

    #endregion

    public void GetGames( Action<StartResponse.Game[]> onComplete )
    {
      // While a start is in flight, the call is parked on readyEvent; by the time it fires the
      // session has either succeeded or been cleared, so the retry takes the other branch.
      if(this.SessionStarted && !this.Ready)
      {
        Action onReady = null;
          onReady = () => 
          {
            this.GetGames( onComplete );

            this.readyEvent -= onReady;
          };

          this.readyEvent += onReady;
        }
        else
        {


          // Games come only from the JSON saved by StoreGames, loaded once; an empty or unreadable
          // array is not kept, so a later call tries again, and with no games onComplete is never
          // called.
          if(this.gameList == null && PlayerPrefs.HasKey(NadsGamesKey))
          {
            string gamesJson = PlayerPrefs.GetString(NadsGamesKey);
            StartResponse.Game[] games = JsonDotNetHelper.DeserialiseObject<StartResponse.Game[]>(gamesJson, false, JsonTypeHandling.Auto);

            if(games != null && games.Length > 0)
            {
              this.gameList = games;
            }
          }

          if(this.gameList != null)
          {
			onComplete( this.gameList );
          }
        }    
	}
    #region Public Get Promotion

    public void GetPromotion(Action<StartResponse.Promotion> onComplete)
    {
      this.GetPromotionList( 
        promotionList =>
        {
          // An empty or unavailable list means onComplete is never called, since no failure
          // callback is passed.
          if(promotionList.Length > 0)
          {
            onComplete(promotionList[0]);
          }
        },
          null
      );
    }

    public void GetPromotionList( Action<StartResponse.Promotion[]> onComplete, Action onFailed = null )
    {
      if(this.SessionStarted && !this.Ready)
      {
        Action onReady = null;
          onReady = () => 
          {
            this.GetPromotionList( onComplete, onFailed );

            this.readyEvent -= onReady;
          };

          this.readyEvent += onReady;
      }
      else
      {
        // Loaded from PlayerPrefs only while nothing is in memory; StorePromotions saves only
        // complete sets, so a stored list has no null entries.
        if(this.promotionList == null && PlayerPrefs.HasKey(NadsPromotionsKey))
        {
          string promoArrayJson = PlayerPrefs.GetString(NadsPromotionsKey);
          this.promotionList = JsonDotNetHelper.DeserialiseObject<StartResponse.Promotion[]>(promoArrayJson, false, JsonTypeHandling.Auto);
        }

        if(this.promotionList != null)
        {
          onComplete( this.promotionList );
        }
        else if(onFailed != null)
        {
          onFailed();
        }
      }    
    }
    #endregion


    #region Private Send Score
    public int GameScore
    {
      get 
      { 
        // Without a matching game model the score counts as 0, so the first score set must be at
        // least 1.
        if(currentGameModel != null)
        {
          return this.currentGameModel.highScore;
        }

        return 0;
      }
      set 
      {
        // Only strictly higher scores are accepted, e.g. with a high score of 10, setting 10
        // throws and setting 11 sends and stores 11.
        if(value <= this.GameScore)
        {
          throw new InvalidOperationException("Cannot set the score to less than or equal to the previous score");
        }

        // The score is sent before the local model is updated, and the local high score changes
        // even if the request later fails. Without a session in this run there is no client to
        // send it, and it is kept here only.
        if(this.SessionStarted)
        {
          this.SendScore(value);
        }

        if(this.currentGameModel == null)
        {
          this.currentGameModel = new StartResponse.Game();
        }

        this.currentGameModel.highScore = value;
      }
    }

    private void SendScore( int score )
    {
      ScoreRequest scoreRequest = new ScoreRequest(score);
      this.SendRequest("api/1.0/score", RestManager.RequestMethod.Post, scoreRequest );
    }
    #endregion


    // Networking
    #region Networking Requests

    private RestManager.IRequest CreateRequest( string resource, RestManager.RequestMethod method, object body )
    {
      // client is null until StartSession runs, so every request path must come after a started
      // session; GameScore checks SessionStarted for this reason.
      RestManager.IRequest request = this.client.CreateRequest( resource, method );
      request.JsonSerialiser = this.jsonSerialiser;

      request.AddQueryParameter( "v", "2" );
      request.AddHeader( "X-Device-Id", this.deviceId );
      request.AddHeader( "X-Api-Key", this.apiKey );
      request.AddHeader( "X-Tmpl-V", this.templateVersion.ToString() );

      if(this.HasPlayerId)
      {
        request.AddHeader( "X-Player-Id", this.PlayerId );
      }


      if(body != null)
      {
        request.AddBody(body);
      }

      return request;

    }

    private void SendRequest( string resource, RestManager.RequestMethod method, object body = null, Action onSuccess = null )
    {
      RestManager.IRequest request = this.CreateRequest( resource, method, body );
      request.Send( 
        response =>
        {
          // Non-Ok statuses are logged through HandleRequestError and never reach the caller; the
          // second callback does nothing.
          if(response.Status == RestManager.ResponseStatus.Ok)
          {
            if(onSuccess != null)
            {
              onSuccess();
            }
          }
          else
          {
            this.HandleRequestError( resource, response );
          }
        },
        () => 
          {

          }
        );
    }

    private void SendRequest<TData>( string resource, RestManager.RequestMethod method, object body = null, Action<TData> onSuccess = null, Action onFailed = null ) where TData : new()
    {
      RestManager.IRequest request = this.CreateRequest( resource, method, body );
      request.Send<TData>
        ( 
          response =>
          {
            // onFailed runs once on a non-Ok status, after the error is logged, and also from the
            // second callback, which logs nothing.
            if(response.Status == RestManager.ResponseStatus.Ok)
            {
              if(onSuccess != null)
              {
                onSuccess(response.Data);
              }
            }
            else
            {
              this.HandleRequestError( resource, response );

              if(onFailed != null)
              {
                onFailed();
              }
            }
          },
          () => 
          {
            if(onFailed != null)
            {
              onFailed();
            }
          }
        );
    }

    private void HandleRequestError( string resource, RestManager.IResponse response )
    {
      NeonPlay.Debug.LogError(resource + " failed: " + response.Status + " " + response.Error);

      switch (response.Status)
      {
        case RestManager.ResponseStatus.Error:
          break;

        case RestManager.ResponseStatus.Exception:
          break;

        case RestManager.ResponseStatus.TimedOut:
          break;
      }
    }

    #endregion







    #region Response Classes
    /// <summary>
    /// Shape of the start response, filled by JsonSerialiser; SerialiseName maps the JSON names
    /// deviceIds, playerGameModels and promo onto these fields.
    /// </summary>
    public class StartResponse 
    {

      public string id;
      public string createdDate;
      public string streakStart;
      public string streakLastUpdated;

      [SerialiseName("deviceIds")]
      public string[] deviceIdList;

      [SerialiseName("playerGameModels")]
      public Game[] playerGameList;

      [SerialiseName("promo")]
      public Dictionary<string, Promotion> promotionMap;


      public class Game
      {
        public string gameBundleId;
        public string createdDate;
        public string streakStart;
        public string streakLastUpdated;

        public int highScore;

        public string icon;
        public string ios;
        public string android;

        /// <summary>
        /// This is the android link whatever the platform; SerialiseIgnore keeps it out of the JSON
        /// stored in PlayerPrefs.
        /// </summary>
        [SerialiseIgnore]
        public string StoreUrl 
        { 
          get { return this.android; }
        }
      }

      public class Promotion 
      {
        public Meta meta;

        [SerialiseName("assets")]
        public Asset[] assetList;

        #region Functions
        /// <summary>
        /// Returns the first asset of the given type, or null; assetList must be non-null, which
        /// StorePromotions checks for every promotion it keeps.
        /// </summary>
        public Asset GetFirstAsset(Asset.ContentType type)
        {
          for(int i = 0; i < this.assetList.Length; i++)
          {
            Asset asset = this.assetList[i];
            if(asset.type == type)
              return asset;
          }
  
          return null;
        }

        #endregion



        #region Properties

        /// <summary>
        /// Reads meta.android, so meta must be set, as it is for every promotion StorePromotions
        /// keeps.
        /// </summary>
        [SerialiseIgnore]
        public string StoreUrl
        {
          get
          {
            return this.meta.android;
          }
        }

        #endregion

        public class Meta 
        {
          public string android;

          [SerialiseEnumerationAsString("orientation", true)]
          public Orienation orientation;
          public string twitter;
          public string icon;
          public string instagram;
          public string bundle;
          public string name;
          public string ios;
          public string facebook;

          public enum Orienation
          {
            Portrait,
            Landscape
          }
        }

        public class Asset 
        {
          public string id;
          public ContentType type;

          [SerialiseInclude]
          private string srcTemplate;
          [SerialiseInclude]
          private string srcPlayNow;
          [SerialiseInclude]
          private string srcHeader;
          [SerialiseInclude]
          private string srcFree;
          [SerialiseInclude]
          private string srcVideo;
          [SerialiseInclude]
          private string srcBg;



          #region Properties

          [SerialiseIgnore]
          public Dictionary<AssetType, string> AssetMap
          {
            get 
            { 
              // A new dictionary is built on each read, with one entry per AssetType; an entry's
              // value is null when that source was absent.
              return new Dictionary<AssetType, string>
              {
                { AssetType.Template, this.srcTemplate },
                { AssetType.PlayNow,  this.srcPlayNow  },
                { AssetType.Header,   this.srcHeader   },
                { AssetType.Free,     this.srcFree     },
                { AssetType.Video,    this.srcVideo    },
                { AssetType.Bg,       this.srcBg       },
              }; 
            }
          }

          #endregion





          public enum ContentType
          {
            /// <summary>
            /// Numbered from 1, so an Asset whose type was never set holds 0, which matches neither
            /// member, and GetFirstAsset never returns it.
            /// </summary>
            Image = 1,
            Video = 2,
          }
        }
      }
    }

    private class ScoreRequest
    {
      public readonly int score;

      public ScoreRequest( int requestScore )
      {
        this.score = requestScore;
      }
    }

    /// <summary>
    /// Used for all REST traffic with type handling Off, while StoreGames and StorePromotions
    /// persist with Auto handling.
    /// </summary>
    public class JsonSerialiser : RestManager.JsonSerialiserCommon
    {
      public override string Serialise( object jsonObject )
      {
        return JsonDotNetHelper.SerialiseObject(jsonObject, false, JsonTypeHandling.Off, false);
      }

      public override TData Deserialise<TData>( string json )
      {
        return JsonDotNetHelper.DeserialiseObject<TData>(json, false, JsonTypeHandling.Off);
      }
    }
    #endregion

    #endregion
  }
}
