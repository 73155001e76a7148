using System;
using System.Linq;
using System.Text;
using RestSharp.Authenticators;

namespace RestSharp
{
	/// <summary>
	/// Encodes username and password and passes in "Basic" Authorization header on login attempt.
	/// </summary>
	public class HttpBasicAuthenticator : IAuthenticator
	{
		readonly string _authHeader;

		/// <summary>
		/// Creates an HttpBasicAuthenticator using the specified username and password
		/// </summary>
		/// <param name="username">Username to authenticate with</param>
		/// <param name="password">Password to authenticate with</param>
		public HttpBasicAuthenticator(string username, string password)
		{
			// The credentials are joined as "user:pass", UTF-8 encoded, then Base64 encoded.
			// Example: "a" and "b" give "YTpi". A colon inside the username makes the split
			// ambiguous.
			var authInfo = Convert.ToBase64String(Encoding.UTF8.GetBytes(String.Format("{0}:{1}", username, password)));
			_authHeader = String.Format("Basic {0}", authInfo);
		}

		public void Authenticate(IRestClient client, IRestRequest request)
		{
			// An Authorization parameter already on the request, in any letter case, is left as it
			// is and wins.
			if (!request.Parameters.Any(p=>p.Name.Equals("Authorization", StringComparison.OrdinalIgnoreCase)))
				request.AddParameter("Authorization", _authHeader, ParameterType.HttpHeader);
		}
	}
}
