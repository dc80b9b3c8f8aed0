namespace BRADETO.Titan.Hosting
{
    /// <summary>
    /// The members through which the native server drives an ASPNetHost.
    /// </summary>
    public interface IASPNetHost
    {
        #region Public Methods

        bool Start(string appId, string virtualPath, string physicalPath, object serverObject);

        bool Execute(object context);

        void Stop(string appID, object serverObject);

        void Cleanup(object serverObject);

        #endregion
    }
}
