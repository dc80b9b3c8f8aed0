using System;
using System.Web;
using System.Security.Permissions;
using System.Web.Hosting;

namespace Cassini {
	/// <summary>
	/// Simple HttpWorkerRequest that works for a single request on a
	/// single connection.  No support for connection pooling or keep-alives
	/// </summary>
	public class Request : SimpleWorkerRequest {                
	    // headers & content
		protected int _contentLength;
		protected int _preloadedContentLength;
		protected byte[] _preloadedContent;

		/// <summary>
		/// Empty virtual and physical paths and no output writer; subclasses supply the real
		/// request data.
		/// </summary>
		public Request() : base(String.Empty, String.Empty, null) {
		}

		/// <summary>
		/// Candidate names tried in this order when a request targets a directory.
		/// </summary>
		protected static string[] defaultFileNames = { "default.aspx", "default.htm", "default.html" };

	} // end of class
} // end of namespace
