using System;
using System.Net;
using RestSharp.Authenticators;

namespace RestSharp
{
	/// <summary>
	/// Authenticator for NTLM and Kerberos authentication
	/// </summary>
	public class NtlmAuthenticator : IAuthenticator
	{
		readonly ICredentials credentials;

		/// <summary>
		/// Creates an NtlmAuthenticator using the default credentials.
		/// </summary>
		public NtlmAuthenticator() : this(CredentialCache.DefaultCredentials)
		{
		}

		/// <summary>
		/// Creates an NtlmAuthenticator with the supplied credentials.
		/// </summary>
		/// <param name="username">Username to authenticate with</param>
		/// <param name="password">Password to authenticate with</param>
		public NtlmAuthenticator(string username, string password) : this(new NetworkCredential(username, password))
		{
		}

		/// <summary>
		/// Creates an NtlmAuthenticator with the given credentials.
		/// </summary>
		/// <param name="credentials">A <see cref="ICredentials"/> object containing credentials amenable to NTLM or Kerberos authentication</param>
		public NtlmAuthenticator(ICredentials credentials)
		{
			// Null is rejected here, so Authenticate never assigns null credentials.
			if (credentials == null)
			{
				throw new ArgumentNullException("credentials");
			}
			this.credentials = credentials;
		}

		public void Authenticate(IRestClient client, IRestRequest request)
		{
			// This replaces any credentials already on the request, unlike the basic
			// authenticator, which keeps an existing header.
			request.Credentials = credentials;
		}
	}
}
