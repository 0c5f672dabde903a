using System;

using Branonor.SpiraTest.PlugIns;

namespace Branonor.SpiraTeam.PlugIns.VersionControl.MercurialProvider
{
	/// <summary>
	/// Helper functions shared by the plug-in's methods
	/// </summary>
	public static class InternalFunctions
	{
		/// <summary>
		/// Verifies that the token passed by the host is one that Initialize returned
		/// </summary>
		/// <param name="token">The token passed by the host</param>
		/// <returns>The token as an authentication token</returns>
		/// <exception cref="VersionControlAuthenticationException">The token is null or of another type</exception>
		public static AuthenticationToken VerifyToken(object token)
		{
			AuthenticationToken authToken = token as AuthenticationToken;
			if (authToken == null)
			{
				throw new VersionControlAuthenticationException("The authentication token is missing or not valid");
			}
			return authToken;
		}
	}
}
