using RestSharp.Authenticators;

namespace RestSharp
{
	/// <summary>
	/// Handles an OAuth2 authenticated API request
	/// </summary>
	public abstract class OAuth2Authenticator : IAuthenticator
	{
		private readonly string _accessToken;

		/// <summary>
		/// The Access Token used to authenticate
		/// </summary>
		public string AccessToken { get { return _accessToken; } }

		/// <summary>
		/// Default constructor
		/// </summary>
		/// <param name="accessToken"></param>
		protected OAuth2Authenticator(string accessToken)
		{
			// The token is stored as given, with no null check. Subclasses decide in Authenticate
			// how it is attached to the request.
			_accessToken = accessToken;
		}

		/// <summary>
		/// Gets the access token
		/// </summary>
		/// <param name="client"></param>
		/// <param name="request"></param>
		public abstract void Authenticate(IRestClient client, IRestRequest request);
	}
}
