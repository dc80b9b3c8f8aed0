using System;
using System.Web;
using System.Web.Hosting;
using System.Globalization;
using System.Security.Principal;
using BRADETO.Titan.Interop;
using System.Runtime.InteropServices;
using Cassini;

namespace BRADETO.Titan.Hosting
{
	/// <summary>
	/// Exposed to COM with a fixed GUID so the native server can create this host; instances also
	/// cross AppDomains, so state lives on the instance created in the app domain by
	/// ApplicationManager.
	/// </summary>
	[Guid("299CEC72-7212-42f7-9E66-61F89CDF53E2")]
    public class ASPNetHost : MarshalByRefObject, IRegisteredObject, BRADETO.Titan.Hosting.IASPNetHost
    {
        #region Private & Protected Properties

        //=============================================================
        private ASPNetHost mHost = null;
        private string _virtualPath;
        private string _lowerCasedVirtualPath;
        private string _lowerCasedVirtualPathWithTrailingSlash;
        private string _physicalPath;
        private string _physicalClientScriptPath;
        private string _lowerCasedClientScriptPathWithTrailingSlash;
        private static string m_appId = null;
        private static string m_physicalPathRaw = null;
        private static string m_virtualPathRaw = null;
        private bool _init = false;

        //=============================================================

        #endregion

        #region Public Methods and Properties

        public override object InitializeLifetimeService() //"Leak-proof" guaranteed lifetime
        {
            // A null lease means the remoting proxy held by the server never expires while the
            // host is in use.
            return null;
        }

        public string PhysicalPath
        {
            get { return _physicalPath; }
            private set { _physicalPath = value; } 
        }


        public string VirtualPath
        {
            get { return _virtualPath; }
            private set { _virtualPath = value; }
        }

        public string NormalizedVirtualPath
        {
            get { return _lowerCasedVirtualPathWithTrailingSlash; }
        }

        public string NormalizedClientScriptPath
        {
            get { return this._lowerCasedClientScriptPathWithTrailingSlash; }
        }

        /// <summary>
        /// Indicates whether the virtual path falls within the boundaries of the app.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public bool IsVirtualPathInApp(string path)
        {
            bool isClientScriptPath;
            return this.IsVirtualPathInApp(path, out isClientScriptPath);
        }

        /// <summary>
        /// Returns the physical path to directory that contains the ASP.NET client script files.
        /// </summary>
        public string PhysicalClientScriptPath { get { return this._physicalClientScriptPath; } }

        /// <summary>
        /// Indicates whether the virtual path is the root path of the app. Doesn't check for default doc.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public bool IsVirtualPathAppPath(string path)
        {
            bool isAppPath = false;
            try
            {
                if (path == null)
                {
                    return false;
                }
                // Lower-cased with the invariant culture to match the stored forms, so "/APP/"
                // equals "/app/".
                path = System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToLower(path);
                isAppPath = (path == this._lowerCasedVirtualPath) || (path == this._lowerCasedVirtualPathWithTrailingSlash);
            }
            catch (Exception)
            {
            }

            return isAppPath;
        }

        /// <summary>
        /// Indicates whether the virtual path falls within the boundaries of the app. Also, provides an out bool to
        /// indicate whether the virtual path is within ASP.NET's ClientScript directory.
        /// </summary>
        /// <param name="path"></param>
        /// <param name="isClientScriptPath"></param>
        /// <returns></returns>
        public bool IsVirtualPathInApp(string path, out bool isClientScriptPath)
        {
            isClientScriptPath = false;
            try
            {
                if (path == null)
                    return false;

                // A root application owns every rooted path, so no lower-casing or prefix test
                // against the app path is needed; only the client script flag is worked out. That
                // test is case-sensitive here, unlike the lower-cased checks below.
                if (this._virtualPath == "/" && path.StartsWith("/", StringComparison.Ordinal))
                {
                    if (path.StartsWith(this._lowerCasedClientScriptPathWithTrailingSlash, StringComparison.Ordinal))
                    {
                        isClientScriptPath = true;
                    }

                    return true;
                }

                path = System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToLower(path);

                // Ordinal prefix test on the lower-cased path; both sides are lower-cased with the
                // invariant culture so the comparison is case-insensitive.
                if (path.StartsWith(this._lowerCasedVirtualPathWithTrailingSlash, StringComparison.Ordinal))
                {
                    return true;
                }

                // The bare path without a trailing slash is also the app itself.
                if (path == this._lowerCasedVirtualPath)
                {
                    return true;
                }

                // Client script files live outside the app's virtual tree but are still served
                // through this host.
                if (path.StartsWith(this._lowerCasedClientScriptPathWithTrailingSlash, StringComparison.Ordinal))
                {
                    isClientScriptPath = true;
                    return true;
                }
            }
            catch (Exception)
            {
            }

            return false;
        }

        public bool Initialized
        {
            get { return _init; }
            set { _init = value; }

        }

        public void InitPaths()
        {
            try
            {
                this._lowerCasedVirtualPath = System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToLower(this._virtualPath);

                // The trailing-slash form lets a prefix test match "/app/x" without also matching
                // "/apple". For virtual path "/App" this gives "/app/".
                this._lowerCasedVirtualPathWithTrailingSlash = this._virtualPath.EndsWith("/", StringComparison.Ordinal) ? this._virtualPath : this._virtualPath + "/";
                this._lowerCasedVirtualPathWithTrailingSlash = System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToLower(this._lowerCasedVirtualPathWithTrailingSlash);

                // HttpRuntime.AspClientScriptPhysicalPath ==> C:\WINDOWS\Microsoft.NET\Framework\v2.0.50727\ASP.NETClientFiles
                this._physicalClientScriptPath = HttpRuntime.AspClientScriptPhysicalPath + "\\";
                // Built from the ASP.NET client script virtual path plus "/", lower-cased, so it
                // can be prefix-compared against request paths.
                this._lowerCasedClientScriptPathWithTrailingSlash = System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToLower(System.Web.HttpRuntime.AspClientScriptVirtualPath + "/");
            }
            catch (Exception)
            {
            }
        }


        /// <summary>
        /// Only the first call creates the hosted object; later calls return true while mHost is
        /// set. Paths are trimmed before CreateObject so "C:\site\" becomes "C:\site" and "/app/"
        /// becomes "/app", while "/" is kept as is.
        /// </summary>
        public bool Start(string appId, string virtualPath, string physicalPath, object serverObject)
        {
        	IServer server = serverObject as IServer;
        		
            try
            {
                if (mHost == null)
                {
                    ApplicationManager appManager = ApplicationManager.GetApplicationManager();
                    if (appManager != null)
                    {
                        if (physicalPath.EndsWith("\\"))
                        {
                            physicalPath = physicalPath.Remove(physicalPath.Length - 1);
                        }

                        if (virtualPath.EndsWith("/") && virtualPath.Length > 1)
                        {
                            virtualPath = virtualPath.Remove(virtualPath.Length - 1);
                        }

                        mHost = (ASPNetHost)appManager.CreateObject(appId, typeof(ASPNetHost), virtualPath, physicalPath, false);

                        // The created object may already have been set up by an earlier Start in
                        // the same app domain, so its paths are set only once.
                        if (!mHost.Initialized)
                        {
                            // The physical path goes back to a trailing backslash for the hosted
                            // object, e.g. "C:\site\".
                            if (!physicalPath.EndsWith("\\"))
                            {
                                physicalPath = physicalPath + "\\";
                            }

                            mHost.VirtualPath = virtualPath;
                            mHost.PhysicalPath = physicalPath;
                            mHost.InitPaths();

                            // The raw values are static so Execute can restart the host after Stop
                            // has cleared mHost.
                            m_appId = appId;
                            m_physicalPathRaw = physicalPath;
                            m_virtualPathRaw = virtualPath;

                            mHost.Initialized = true;
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                if (server != null)
                {
                    server.LogException(exc.ToString());
                }
            }
            finally
            {
                if (server != null)
                {                    
                	// Releases the caller's COM reference on every path, success or failure;
                	// callers must not use serverObject after this returns.
                	Marshal.ReleaseComObject(serverObject);
                }                
            }
            
            return mHost != null;
        }  
        
        /// <summary>
        /// Stops this.  Really, we just need to release any remaining reference to mHost.
        /// </summary>
        /// <param name="immediate"></param>
        public void Stop(bool immediate)
        {
            try
            {
                mHost = null;
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// Stops the Application Host.
        /// </summary>
        /// <param name="appID"></param>
        public void Stop(string appID, object serverObject)
        {
        	IServer server = serverObject as IServer;
        	
            try
            {
                ApplicationManager appManager = ApplicationManager.GetApplicationManager();
                if (appManager != null)
                {
                    // Shuts the application down before unloading the app domain; mHost is cleared
                    // afterward, even when the application was already gone, so the next Execute
                    // starts a fresh host.
                    appManager.ShutdownApplication(appID);
                    // Unload the AppDomain...
                    HttpRuntime.UnloadAppDomain();
                }
            }
            catch (Exception exc)
            {
                if (server != null)
                {
                    server.LogException(exc.ToString());
                }
            }
            finally
            {
                if (mHost != null)
                {
                    mHost = null;
                }

                if (server != null)
                {                    
                	Marshal.ReleaseComObject(serverObject);
                }                
            }
        }

        /// <summary>
        /// Launches the workerRequest for processing by the HttpRuntime.  Will
        /// start the host if the ASP.NET app hasn't yet been started, or restart it if it had been stopped.
        /// </summary>
        /// <param name="context"></param> JScript.NET cannot accept IContext as a type
        /// <returns></returns>
        public bool Execute(object context)
        {
            ConnectionContext connection = context as ConnectionContext;

            bool processed = false;

			try
			{
				// Lazily restarts from the stored static start arguments when the host was stopped
				// or never started here.
				if (mHost == null)
				{
					// Passes null for the server so Start does not release a COM object it was not
					// given.
					this.Start(m_appId, m_virtualPathRaw, m_physicalPathRaw, null);                   
				}

				if (mHost != null)
				{
					// True only when the request was processed; a failure goes to the catch below.
					processed = mHost.ProcessRequest(context);
				}
			}
			catch (Exception err)
			{
				if(connection != null)
				{
					((IServer)connection.Server).LogException(err.ToString());
				}

                // Any failure tears the application down; the next Execute then recreates it.
                this.Stop(ASPNetHost.m_appId, null);
			}

            return processed;
        } // end func

        /// <summary>
        /// Processes the ASP.NET app virtual path [Executes HttpRuntime with the BRADETOWorkerRequest]
        /// </summary>
        /// <param name="context"></param> JScript.NET cannot accept IContext as a type
        /// <returns></returns>
        private bool ProcessRequest(object context)
        {
            // A wrapper that has an entry point for processing ASP.NET pages
            BRADETOWorkerRequest bradetoReq = new BRADETOWorkerRequest(context, this);            
		
			try
			{
                // Begin processing the request for delivery to the client...
				bradetoReq.Process();
			}
			catch (Exception)
			{
				// Errors from processing go on to Execute, which reports them to the connection's
				// server and restarts the host.
				throw;
			}

            return true;
        } // ProcessRequest()
        
        
                        
        public void Cleanup(object serverObject)
        {
        	IServer server = serverObject as IServer;
        	
			try
			{
				// Passing true forces a full collection before the memory total is read.
				GC.GetTotalMemory(true);
			}
			catch (Exception err)
			{                
				if (server != null)
				{
					server.LogException(_strDebugPrefix + "Cleanup(), error: " + err.ToString());
				}
			}
            finally
            {
                if (server != null)
                {                    
                	Marshal.ReleaseComObject(serverObject);
                }                
            }            
        }
   

		//=============================================================

		#endregion
		
		#region Private & Protected Fields
		static private string _strDebugPrefix = "### BRADETO.Titan.Hosting::ASPNetHost::";
		#endregion

    } // end of class ASPNetHost
} // end of namespace
