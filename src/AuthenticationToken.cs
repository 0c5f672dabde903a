using System;

namespace Branonor.SpiraTeam.PlugIns.VersionControl.MercurialProvider
{
	/// <summary>
	/// The session token returned by Initialize and passed back to every other call of the plug-in
	/// </summary>
	public class AuthenticationToken
	{
		/// <summary>
		/// The repository URL, with any credentials added to it
		/// </summary>
		public string Connection { get; set; }

		/// <summary>
		/// The login of the user
		/// </summary>
		public string UserName { get; set; }

		/// <summary>
		/// The password of the user
		/// </summary>
		public string Password { get; set; }

		/// <summary>
		/// The local folder that holds the clone of the repository
		/// </summary>
		public string RepositoryPath { get; set; }

		/// <summary>
		/// The optional folder that holds the HG executable
		/// </summary>
		public string HgPath { get; set; }

		/// <summary>
		/// The name of the repository (the last segment of its URL)
		/// </summary>
		public string RepositoryName { get; set; }
	}
}
