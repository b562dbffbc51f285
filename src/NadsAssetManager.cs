/*
 * Downloads one asset with an HTTP GET through the RestManager acquired at registration, and
 * passes the raw bytes to a cache file path, which writes them and completes the caller's
 * operation. DownloadAsset therefore needs OnRegister to have run first.
 */
using NeonPlay;
using NeonPlay.Cache;
using NeonPlay.Networking;

namespace Template
{

    public sealed class NadsAssetManager : Manager
    {

        private RestManager restManager;



        public NadsAssetManager()
            : base()
        {
        }



        protected override void OnRegister()
        {
            base.OnRegister();

            this.restManager = Initialiser.AcquireManager<RestManager>();
        }



        public void DownloadAsset( string url, CacheManager.IFilePath filePath, DefaultAsynchronousOperation operation)
        {
            RestManager.IClient client = this.restManager.CreateClient( url, RestManager.SubSystem.RestSharp, true );
            RestManager.IRequest request = client.CreateRequest( RestManager.RequestMethod.Get );
            request.Send( response => 
            {
                if(response.Status == RestManager.ResponseStatus.Ok)
                {
                    filePath.WriteAndDispose( response.RawBytes, operation );
                }
                else
                {
                    // On a non-Ok status nothing is written: the path is disposed and the
                    // operation fails with the response's error.
                    filePath.Dispose();
                    operation.OnFailed(response.Error);
                }
            }, () => 
            {
               filePath.Dispose();
             }
          );
        }


    }

}
