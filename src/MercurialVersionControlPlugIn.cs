using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net;
using System.Text;
using System.Diagnostics;
using System.Text.RegularExpressions;

using Branonor.SpiraTest.PlugIns;
using Mercurial;

namespace Branonor.SpiraTeam.PlugIns.VersionControl.MercurialProvider
{
	/// <summary>
	/// A plug-in that allows SpiraTeam to retrieve and manipulate artifacts stored within a HG repository
	/// </summary>
	/// <remarks>
	/// Makes calls to the command line HG.exe wrapped using mercurial.net wrapper DLL.
	/// </remarks>
	public class MercurialVersionControlPlugIn : IVersionControlPlugIn
	{
		// Variable declarations
		protected static EventLog applicationEventLog = null;
        private const string ANONYMOUS_USER = "anonymous";
        /// <summary>
        /// Per-command timeout applied to every clone, pull, log and cat call made by this plug-in.
        /// </summary>
        private const int HG_TIMEOUT = 240;

		/// <summary>
		/// Initializes the plug-in
		/// </summary>
		/// <param name="connection">The connection string string to be used (for Mercurial its hg://hostname/repository</param>
		/// <param name="credentials">The user credentials to login with (for Mercurial its a username and password</param>
		/// <param name="parameters">Any additional parameters defined in the plugin configuration file</param>
		/// <param name="eventLog">The application event log to write to</param>
		/// <returns>The session token (or null if cannot login). This will be passed to all further requests</returns>
        /// <param name="hgPath">Optional folder to look in for the HG.exe executable that overrides the built-in path</param>
        /// <param name="custom02">Not Used</param>
		/// <param name="custom03">Not Used</param>
		/// <param name="custom04">Not Used</param>
		/// <param name="custom05">Not Used</param>
		/// <remarks>Mercurial does not have session-base authentication, so it doesn't return a token. All the parameters
		/// are stored in the authentication token -- with the password stored as is since it's encrypted by Spira</remarks>
		/// <exception cref="VersionControlGeneralException">Any problems with the connection uri or problems talking to Mercurial server</exception>
		/// <exception cref="VersionControlAuthenticationException">Can't login to the Mercurial server</exception>
        public object Initialize(string connection, NetworkCredential credentials, Dictionary<string, string> parameters, EventLog eventLog, string hgPath, string custom02, string custom03, string custom04, string custom05)
		{
			// UriFormatException is caught first so a malformed connection string becomes a
			// general error; every other failure, including clone or HG path problems, is reported
			// as an authentication error.
			try
            {
                //Get the connection URI
                Uri uri = new Uri(connection);

                //See if we have been passed an optional updated HG Path, if so we have to use the non-default executable
                if (!String.IsNullOrWhiteSpace(hgPath))
                {
                    //Verify it exists
                    if (!Directory.Exists(hgPath))
                    {
                        throw new Exception("Unable to find the HG.exe executable in the specified folder ('" + hgPath + "')");
                    }
                    else
                    {
                        //Set the path
                        Client.SetClientPath(hgPath);
                    }
                }

                //Build the URL string
                if (credentials.UserName.ToLowerInvariant().Trim() != ANONYMOUS_USER)
                {
                    //Reserved characters such as @, : or / are escaped so they stay inside the user name and password
                    string loginCreds = Uri.EscapeDataString(credentials.UserName.Trim()) + ":" + Uri.EscapeDataString(credentials.Password.Trim()) + "@";
                    connection = connection.Replace(uri.Scheme + "://", uri.Scheme + "://" + loginCreds);
                }

                //Next we need to create the local folder where we store the files
                string localFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                string localBasePath = Path.Combine(localFolder, @"Branonor\MercurialProvider");
                //Now the repository sub-folder. We need to escape any special characters in the sub-directory name
                string directoryName = uri.ToString();
                string repositoryName = uri.Segments[uri.Segments.Length - 1];
                directoryName = Regex.Replace(directoryName, @"\W|_", "_", RegexOptions.CultureInvariant);
                string localPath = Path.Combine(localBasePath, directoryName);

                //Flag used for cloning
                bool doCloneOperation = true;

                //Create the directory if it doesn't exist
                if (Directory.Exists(localPath))
                {
                    //Verify that it is actually a valid HG repository
                    if (Directory.Exists(Path.Combine(localPath, ".hg")))
                    {
                        // An existing folder that holds a ".hg" directory is reused as is. It is
                        // brought up to date later by a pull, not by a fresh clone.
                        doCloneOperation = false;
                    }
                    else
                    {
                        //Delete and start again
                        Directory.Delete(localPath, true);
                    }
                }

                // A clone happens only when the folder was missing or had no ".hg" directory and
                // has just been deleted.
                if (doCloneOperation)
                {
                    //Create the directory and clone the repository
                    Directory.CreateDirectory(localPath);
                    // The Repository object points at the empty folder that the clone below fills.
                    Repository repository = new Repository(localPath);

                    //Create the clone command
                    CloneCommand cloneCommand = new CloneCommand();
                    cloneCommand.Timeout = HG_TIMEOUT;
                    // Update after cloning so the working files exist on disk; folder and file
                    // listings read the disk, not the history.
                    cloneCommand.WithUpdate(true);

                    // The clone uses the connection string with the credentials added, not the
                    // bare URI.
                    repository.Clone(connection, cloneCommand);
                }

                //Create the authentication token
                AuthenticationToken token = new AuthenticationToken();
                // The token holds the credential-bearing connection string and the local clone
                // path; every later call relies on RepositoryPath.
                token.Connection = connection;
                token.UserName = credentials.UserName;
                token.Password = credentials.Password;
                token.RepositoryPath = localPath;
                token.HgPath = hgPath;
                token.RepositoryName = repositoryName;

                // Static and shared by all instances. The error handlers in the other methods
                // write to it, so it must be set before any of them fail.
                applicationEventLog = eventLog;

                return token;
			}
			catch (UriFormatException exception)
			{
				throw new VersionControlGeneralException("The specified HG repository '" + connection + "' does not have a valid URI ('" + exception.Message + "')", exception);
			}
			catch (Exception exception)
			{
				throw new VersionControlAuthenticationException("Unable to access and authenticate with HG repository ('" + exception.Message + "')", exception);
			}
		}

        #region Private Methods

        /// <summary>
        /// Updates the local copy of the repository
        /// </summary>
        /// <param name="repository">The repository</param>
        private void UpdateRepository(Repository repository)
        {
            //Create the pull command
            PullCommand pullCommand = new PullCommand();
            // Update after pulling keeps the working files current, since listings and sizes are
            // read from the working copy.
            pullCommand.Update = true;
            pullCommand.Timeout = HG_TIMEOUT;
            repository.Pull(pullCommand);
        }

        /// <summary>
        /// Combines a folder or file key with the repository path, making sure the result stays inside the repository
        /// </summary>
        /// <param name="repoPath">The repository root</param>
        /// <param name="key">The folder or file key</param>
        /// <returns>The combined local path</returns>
        private string CombineRepositoryPath(string repoPath, string key)
        {
            // A rooted key would make Path.Combine drop repoPath, and ".." parts could climb out.
            // Both are caught by the full-path check below.
            string localPath = Path.Combine(repoPath, key);
            // Trailing separators are trimmed from both paths so "C:\r\" and "C:\r" compare equal.
            // GetFullPath resolves any ".." first.
            string fullRoot = GetFullPathWithoutTrailingSeparator(repoPath);
            string fullPath = GetFullPathWithoutTrailingSeparator(localPath);
            // The key may name the root itself or something under it. Requiring a separator after
            // the root stops a sibling such as "C:\repo2" from passing for root "C:\repo". The
            // comparison ignores case, like Windows paths.
            if (!fullPath.Equals(fullRoot, StringComparison.OrdinalIgnoreCase) &&
                !fullPath.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("The path '" + key + "' is not within the repository");
            }
            return localPath;
        }

        /// <summary>
        /// Returns the full form of a local path without any trailing separator, so two forms of one folder compare equal
        /// </summary>
        /// <param name="path">The local path</param>
        /// <returns>The full path</returns>
        private string GetFullPathWithoutTrailingSeparator(string path)
        {
            return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        #endregion

        /// <summary>
        /// Retrieves the data about a specific folder within a repository using the unique identifier of a file within the folder
        /// </summary>
        /// <param name="token">The authentication token</param>
        /// <param name="fileKey">The key of the file within the folder</param>
        /// <returns>The folder object, including the repository path (key)</returns>
        public VersionControlFolder RetrieveFolderByFile(object token, string fileKey)
        {
            //Verify token is valid
            AuthenticationToken authToken = InternalFunctions.VerifyToken(token);

            try
            {
                //Create the client to use
                ConfigureClient(authToken);
 
                //Get the repository using the URL the user provided
                Repository repository = new Repository(authToken.RepositoryPath);

                //Remove leading / from fileKey
                if (fileKey.Length > 0 && fileKey[0] == '/')
                {
                    fileKey = fileKey.Substring(1);
                }

                //Converts uri to local path and works out parent directory
                string localPath = CombineRepositoryPath(authToken.RepositoryPath, fileKey);
                FileInfo localFileInfo = new FileInfo(localPath);
                // The parent of the file's path is used whether or not the file exists on disk.
                DirectoryInfo parentDir = localFileInfo.Directory;

                //Create the folder
                VersionControlFolder vcFolder = new VersionControlFolder(ConvertPathToUri(authToken.RepositoryPath, parentDir.FullName), parentDir.Name);
                return vcFolder;
            }
            catch (Exception exception)
            {
                //Wrap in fault exception
                throw new VersionControlArtifactNotFoundException("Unable to retrieve folder from file '" + fileKey + "'", exception);
            }
        }
        
        /// <summary>
		/// Retrieves the data about a specific file within a repository
		/// </summary>
		/// <param name="token">The authentication token</param>
		/// <param name="fileKey">The unique filepath of the file</param>
		/// <returns>The file object</returns>
		public VersionControlFile RetrieveFile(object token, string fileKey)
		{
			//Verify token is valid
			AuthenticationToken authToken = InternalFunctions.VerifyToken(token);

			try
			{
				//Create the client to use
				ConfigureClient(authToken);

				//Get the repository using the URL the user provided
				Repository repository = new Repository(authToken.RepositoryPath);

				//Convert key to local path
				string localPath = CombineRepositoryPath(authToken.RepositoryPath, fileKey);
				FileInfo fileInfo = new FileInfo(localPath);
				// The key is normalized to the forward-slash form relative to the repository, e.g.
				// "src/a.cs".
				fileKey = ConvertPathToUri(authToken.RepositoryPath, fileInfo.FullName);

				//Calculate size
				int size = (int)fileInfo.Length;

                //Get the last-updated date and author
                LogCommand logCommand = new LogCommand();
                logCommand.Timeout = HG_TIMEOUT;
                logCommand.AddArgument(fileInfo.FullName);
                // Limits the log to the single most recent changeset that touched this file.
                logCommand.AddArgument("-l 1");
                Changeset changeset = repository.Log(logCommand).FirstOrDefault();

                //Handle missing values
                string author = "Unknown";
                // A file with no history, such as an untracked one, gets "Unknown", empty revision
                // values and the current time.
                string revision = "";
                string revisionKey = "";
                DateTime lastUpdated = DateTime.Now;
                if (changeset != null)
                {
                    author = changeset.AuthorName;
                    // The first 12 hex characters, the usual short form of a Mercurial changeset
                    // hash.
                    revision = changeset.Hash.Substring(0, 12);
                    revisionKey = changeset.Hash;
                    lastUpdated = changeset.Timestamp;
                }

                //Create the commit ID (using first 12-char of the HG hash)
                VersionControlFile vcFile = new VersionControlFile(fileKey, fileInfo.Name, size, author, revisionKey, revision, lastUpdated);

				return vcFile;
			}
			catch (Exception exception)
			{
                // This relies on Initialize having set the shared event log.
                applicationEventLog.WriteEntry(exception.Message, EventLogEntryType.Error);
				//Wrap in fault exception
				throw new VersionControlArtifactNotFoundException("Could not find file '" + fileKey + "'", exception);
			}
		}

		/// <summary>
		/// Returns the specified revision of a given file
		/// </summary>
		/// <param name="token">The authentication token</param>
		/// <param name="fileKey">The unique filepath of the file</param>
		/// <param name="revisionKey">The unique ID of the revision</param>
		/// <returns>The file stream object</returns>
		public VersionControlFileStream OpenFile(object token, string fileKey, string revisionKey)
		{
			//Verify token is valid
			AuthenticationToken authToken = InternalFunctions.VerifyToken(token);

			try
			{
				//Create the client to use
				ConfigureClient(authToken);

				//Get the repository using the URL the user provided
				Repository repository = new Repository(authToken.RepositoryPath);

				//Convert key to local path
				string localPath = CombineRepositoryPath(authToken.RepositoryPath, fileKey);

                //Now we can get the HG assets
                CatCommand catCommand = new CatCommand();
                catCommand.Timeout = HG_TIMEOUT;
                // With no revision given, the -r option is left out and hg cat returns the working
                // directory's parent revision.
                if (!String.IsNullOrEmpty(revisionKey))
                {
                    catCommand.AddArgument("-r " + revisionKey);
                }
                // The key is passed as given, relative to the repository the command runs in.
                catCommand.Files.Add(fileKey);
                // hg cat writes the file's bytes unchanged to a temporary file, since its printed text would not keep
                // binary contents; the stream holds those bytes.
                string tempPath = Path.GetTempFileName();
                byte[] fileBytes;
                try
                {
                    catCommand.AddArgument("-o" + tempPath);
                    repository.Cat(catCommand);
                    fileBytes = File.ReadAllBytes(tempPath);
                }
                finally
                {
                    File.Delete(tempPath);
                }
                MemoryStream ms = new MemoryStream(fileBytes);

                //Package up into stream object
                VersionControlFileStream vcStream = new VersionControlFileStream();
                vcStream.FileKey = fileKey;
                vcStream.RevisionKey = revisionKey;
                vcStream.LocalPath = "";
                // This MemoryStream is owned by the caller and is released through CloseFile.
                vcStream.DataStream = ms;
                return vcStream;
			}
			catch (Exception exception)
			{
                applicationEventLog.WriteEntry(exception.Message, EventLogEntryType.Error);
				//Wrap in fault exception
				throw new VersionControlArtifactNotFoundException("Could not find file '" + fileKey + "'", exception);
			}
		}

		/// <summary>
		/// Closes the file stream opened by the OpenFile method
		/// </summary>
		/// <param name="versionControlFileStream">The file stream object</param>
		public void CloseFile(VersionControlFileStream versionControlFileStream)
		{
			//We just close the memory-stream
            versionControlFileStream.DataStream.Close();
		}


		/// <summary>
		/// Retrieves the information of a specific folder
		/// </summary>
		/// <param name="token">The authentication token</param>
		/// <param name="folderKey">The unique id of the repository</param>
		/// <returns>The repository object</returns>
		public VersionControlFolder RetrieveFolder(object token, string folderKey)
		{
			//Verify token is valid
			AuthenticationToken authToken = InternalFunctions.VerifyToken(token);

			try
			{
				//Create the client to use
				ConfigureClient(authToken);

				//Get the repository using the URL the user provided
				Repository repository = new Repository(authToken.RepositoryPath);

				//Remove leading / from folderKey
				if (folderKey.Length > 0 && folderKey[0] == '/')
				{
					folderKey = folderKey.Substring(1);
				}

				//Converts uri to local path
				string localPath = CombineRepositoryPath(authToken.RepositoryPath, folderKey);
				DirectoryInfo directoryInfo = new DirectoryInfo(localPath);

				//Create the folder details
				VersionControlFolder versionControlFolder = new VersionControlFolder(ConvertPathToUri(authToken.RepositoryPath, directoryInfo.FullName), directoryInfo.Name);
				return versionControlFolder;
			}
			catch (Exception exception)
			{
				//Wrap in fault exception
				throw new VersionControlArtifactNotFoundException("Unable to retrieve folder '" + folderKey + "'", exception);
			}
		}

        /// <summary>
        /// Configures the client based on the authentication token
        /// </summary>
        /// <param name="authToken">The authentication token</param>
        private void ConfigureClient(AuthenticationToken authToken)
        {
            //Set the path, but only if HG path set
            if (!String.IsNullOrWhiteSpace(authToken.HgPath))
            {
                //Verify it exists
                if (!Directory.Exists(authToken.HgPath))
                {
                    throw new Exception("Unable to find the HG.exe executable in the specified folder ('" + authToken.HgPath + "')");
                }
                else
                {
                    //Set the path
                    Client.SetClientPath(authToken.HgPath);
                }
            }
        }


        /// <summary>
        /// Returns the uri of a windows path relative to the repository URL
        /// </summary>
        /// <param name="repoPath">The repository root</param>
        /// <param name="windowsPath">The windows path to convert</param>
        /// <returns>The relative path uri</returns>
        private string ConvertPathToUri(string repoPath, string windowsPath)
        {
            //The root itself gives ""; without a trailing slash MakeRelativeUri would make it "../<name>"
            if (GetFullPathWithoutTrailingSeparator(windowsPath) == GetFullPathWithoutTrailingSeparator(repoPath))
            {
                return "";
            }
            //Add any missing trailing slash so it interprets it as a directory
            if (repoPath.Length > 0 && repoPath[repoPath.Length - 1] != '/')
            {
                // MakeRelativeUri treats a base without a trailing slash as a file and would drop
                // its last folder. Local paths end without '/', so one is always added here.
                // Example: base "C:\data\repo" and "C:\data\repo\src\a.cs" give "src/a.cs".
                repoPath = repoPath + "/";
            }
            Uri repoUri = new Uri(repoPath);
            Uri pathUri = new Uri(windowsPath);
            Uri relativeUri = repoUri.MakeRelativeUri(pathUri);
            // The result is URI-escaped, so it is unescaped to the plain path that the other calls combine with the root.
            return Uri.UnescapeDataString(relativeUri.ToString());
        }

		/// <summary>
		/// Retrieves all folders relative to a specific folder
		/// </summary>
		/// <param name="token">The authentication token</param>
		/// <param name="parentFolderKey">The parentFolderKey. Empty string for root folder, repositoryKey for top level</param>
		/// <returns>The list of folders</returns>
		public List<VersionControlFolder> RetrieveFolders(object token, string parentFolderKey)
		{
			//Verify token is valid
			AuthenticationToken authToken = InternalFunctions.VerifyToken(token);

			try
			{
				//Create the client to use
                ConfigureClient(authToken);

				//Get the repository using the URL the user provided
				Repository repository = new Repository(authToken.RepositoryPath);

				//Update the local repo
				if (String.IsNullOrEmpty(parentFolderKey) || parentFolderKey == "/")
				{
					// A pull runs only when the root is requested, so browsing subfolders never
					// contacts the remote.
					UpdateRepository(repository);
				}

				//Get top-level directory
				List<VersionControlFolder> folders = new List<VersionControlFolder>();

				//Next, convert the string folder key into a local directory path and use it to get all the sub-entries
				string localPath = authToken.RepositoryPath;
				// An empty key returns a single pseudo-root "/" named after the repository. A key
				// of "/" lists the real top-level folders.
				if (String.IsNullOrEmpty(parentFolderKey))
				{
					//Retrieve top level entries
					folders.Add(new VersionControlFolder("/", authToken.RepositoryName + "/"));
					return folders;
				}
                else
                {
                    if (parentFolderKey.Length > 0 && parentFolderKey[0] == '/')
                    {
                        parentFolderKey = parentFolderKey.Substring(1);
                    }
                }
				localPath = CombineRepositoryPath(authToken.RepositoryPath, parentFolderKey);
				DirectoryInfo directoryInfo = new DirectoryInfo(localPath);

				//Create the list of folders
				foreach (DirectoryInfo subDirectory in directoryInfo.GetDirectories())
				{
                    // Mercurial's own metadata folder is hidden from the listing. The check
                    // ignores case.
                    if (subDirectory.Name.ToLowerInvariant() != ".hg")
                    {
                        string directoryUri = ConvertPathToUri(authToken.RepositoryPath, subDirectory.FullName);
                        folders.Add(new VersionControlFolder(directoryUri, subDirectory.Name));
                    }
				}

				//Return to caller
				return folders;
			}
			catch (Exception exception)
			{
				//Wrap in fault exception
				throw new VersionControlArtifactNotFoundException("Unable to retrieve folders for parent folder '" + parentFolderKey + "'", exception);
			}
		}

		/// <summary>
		/// Retrieves all the revisions that a file was included in as of the specified branch
		/// </summary>
		/// <param name="token">The authentication token</param>
		/// <param name="fileKey">The id of the file</param>
		/// <param name="sortProperty">The name of the property to sort by (or empty string) for default</param>
		/// <param name="sortAscending">Should we sort ascending</param>
		/// <param name="filters">The hash table of filters to apply</param>
		/// <returns>The list of revisions</returns>
		public List<VersionControlRevision> RetrieveRevisionsForFile(object token, string fileKey, string sortProperty, bool sortAscending, Hashtable filters)
		{
			//Verify token is valid
			AuthenticationToken authToken = InternalFunctions.VerifyToken(token);

			try
			{
				//Create the client to use
                ConfigureClient(authToken);

				//Get the repository using the URL the user provided
				Repository repository = new Repository(authToken.RepositoryPath);

				//Convert key to local path
				string localPath = CombineRepositoryPath(authToken.RepositoryPath, fileKey);

				//Now we can get the revisions relating to the file or project

                LogCommand logCommand = new LogCommand();
                logCommand.Timeout = HG_TIMEOUT;
                // The full local path is passed; hg accepts paths inside the repository.
                logCommand.AddArgument(localPath);
                IEnumerable<Changeset> changesets = repository.Log(logCommand);

                //Store in List data structure
                List<VersionControlRevision> revisions = new List<VersionControlRevision>();
                foreach (Changeset changeset in changesets)
                {
                    VersionControlRevision versionControlCommit = new VersionControlRevision();
                    versionControlCommit.Author = changeset.AuthorName;
                    versionControlCommit.Name = changeset.Hash.Substring(0, 12);
                    versionControlCommit.RevisionKey = changeset.Hash;
                    versionControlCommit.UpdateDate = changeset.Timestamp;
                    versionControlCommit.Message = changeset.CommitMessage;
                    // The flags are constant, so a ContentChanged or PropertiesChanged filter of
                    // "N" removes every revision and "Y" keeps all.
                    versionControlCommit.ContentChanged = true; //Always return true since HG changes are content based
                    versionControlCommit.PropertiesChanged = true; //Always return true since HG changes affect properties
                    revisions.Add(versionControlCommit);
                }

				//Handle filtering - we need to do this on a post-retrieval basis
				if (filters != null)
				{
					List<VersionControlRevision> filteredRevisions = new List<VersionControlRevision>();
					foreach (VersionControlRevision revision in revisions)
					{
						//Name
						bool addRevision = true;
						// Filters are combined with AND, and text filters are case-sensitive
						// substring matches.
						if (filters["Name"] != null)
						{
							string filter = (string)filters["Name"];
							if (!revision.Name.Contains(filter)) addRevision = false;
						}

						//Author
						if (filters["Author"] != null)
						{
							string filter = (string)filters["Author"];
							if (!revision.Author.Contains(filter)) addRevision = false;
						}

						//Message
						if (filters["Message"] != null)
						{
							string filter = (string)filters["Message"];
							if (!revision.Message.Contains(filter)) addRevision = false;
						}
						
						//UpdateDate
						if (filters["UpdateDate"] != null)
						{
							DateRange range = (DateRange)filters["UpdateDate"];
							// The bounds are compared with midnight of each date. A commit later
							// on the end date itself is after EndDate.Value.Date and is excluded;
							// e.g. end 5 May drops a commit at 5 May 10:00.
							if (range.StartDate != null && revision.UpdateDate < range.StartDate.Value.Date) addRevision = false;
							if (range.EndDate != null && revision.UpdateDate > range.EndDate.Value.Date) addRevision = false;
						}

						//ContentChanged
						if (filters["ContentChanged"] != null)
						{
							string filter = (string)filters["ContentChanged"];
							if ((revision.ContentChanged && filter == "N") || (!revision.ContentChanged && filter == "Y")) addRevision = false;
						}

						//PropertiesChanged
						if (filters["PropertiesChanged"] != null)
						{
							string filter = (string)filters["PropertiesChanged"];
							if ((revision.PropertiesChanged && filter == "N") || (!revision.PropertiesChanged && filter == "Y")) addRevision = false;
						}

						if (addRevision) filteredRevisions.Add(revision);
					}
					// The filtered list replaces the original before sorting.
					revisions = filteredRevisions;
				}

                //Handle sorting - we need to do this on a post-retrieval basis
                if (String.IsNullOrEmpty(sortProperty))
                {
                    //Use the default sort order (most recent commit first)
                    revisions.Sort();
                }
                else
                {
                    //See which property we're sorting by
                    if (sortProperty == "Name")
                    {
                        // An unknown sortProperty matches none of these branches and leaves the
                        // order unsorted.
                        revisions.Sort(sortAscending ? VersionControlRevision.NameAscComparison : VersionControlRevision.NameDescComparison);
                    }
                    if (sortProperty == "Author")
                    {
                        revisions.Sort(sortAscending ? VersionControlRevision.AuthorAscComparison : VersionControlRevision.AuthorDescComparison);
                    }
                    if (sortProperty == "Message")
                    {
                        revisions.Sort(sortAscending ? VersionControlRevision.MessageAscComparison : VersionControlRevision.MessageDescComparison);
                    }
                    if (sortProperty == "UpdateDate")
                    {
                        revisions.Sort(sortAscending ? VersionControlRevision.UpdateDateAscComparison : VersionControlRevision.UpdateDateDescComparison);
                    }
                    if (sortProperty == "ContentChanged")
                    {
                        revisions.Sort(sortAscending ? VersionControlRevision.ContentChangedAscComparison : VersionControlRevision.ContentChangedDescComparison);
                    }
                    if (sortProperty == "PropertiesChanged")
                    {
                        revisions.Sort(sortAscending ? VersionControlRevision.PropertiesChangedAscComparison : VersionControlRevision.PropertiesChangedDescComparison);
                    }
                }

				return revisions;
			}
			catch (Exception exception)
			{
                applicationEventLog.WriteEntry(exception.Message, EventLogEntryType.Error);
				//Wrap in fault exception
				throw new VersionControlArtifactNotFoundException("Could not find file '" + fileKey + "'", exception);
			}
		}

		/// <summary>
		/// Retrieves all the revisions associated with an internal Spira artifact
		/// </summary>
		/// <param name="token">The authentication token</param>
		/// <param name="artifactPrefix">The three letter artifact code</param>
		/// <param name="artifactId">The id of the artifact</param>
		/// <returns>The list of files</returns>
		/// <remarks>HG has no persistent storage of this information, but we access the description field of each
		/// commit and see if it contains a valid token reference</remarks>
		public List<VersionControlRevision> RetrieveRevisionsForArtifact(object token, string artifactPrefix, int artifactId)
		{
            // Fetches the whole history, unfiltered, with the default sort; matching happens below
            // in memory.
            List<VersionControlRevision> allRevisions = RetrieveRevisions(token, "", true, null);

            // Matches "[PREFIX:id]" with any leading zeros. For prefix "RQ" and id 12 this accepts
            // "[RQ:12]" and "[RQ:0012]" but not "[RQ:123]", because the closing bracket must
            // follow.
            Regex regex = new Regex(@"\[" + artifactPrefix + @":[0]*" + artifactId.ToString() + @"\]");
            List<VersionControlRevision> matchingRevisions = new List<VersionControlRevision>();

            foreach (VersionControlRevision revision in allRevisions)
            {
                // Commits with empty messages are skipped before matching.
                if (!String.IsNullOrEmpty(revision.Message) && regex.Match(revision.Message).Success)
                {
                    matchingRevisions.Add(revision);
                }
            }

            return matchingRevisions;
		}

        /// <summary>
        /// Retrieves a list of artifacts that are associated with a revision
        /// </summary>
        /// <param name="token">The authentication token</param>
        /// <param name="revisionKey">Identifies the revision</param>
        /// <returns>Array of artifact associations from the revision</returns>
        /// <remarks>
        /// Parses the revision comment looking for artifact tokens
        /// </remarks>
        public List<VersionControlRevisionAssociation> RetrieveAssociationsForRevision(object token, string revisionKey)
        {
            try
            {
                VersionControlRevision revision = RetrieveRevision(token, revisionKey);

                //See if we have a valid revision
                if (revision == null)
                {
                    // A null return means no revision was found; an empty list means a revision
                    // was found with no tokens in its message.
                    return null;
                }

                //See if we have any tokens in the description
                string description = revision.Message;
                List<VersionControlRevisionAssociation> associations = new List<VersionControlRevisionAssociation>();
                if (!String.IsNullOrEmpty(description))
                {
                    // Two or more letters, in any case, then a colon and digits inside brackets.
                    // Group 1 is the prefix as written and group 2 the id, e.g. "[tk:5]" gives
                    // "tk" and 5.
                    Regex regex = new Regex(@"\[([A-Z]{2,}):([0-9]+)\]", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    MatchCollection matches = regex.Matches(description);
                    foreach (Match match in matches)
                    {
                        //Extract the details from the matched token
                        VersionControlRevisionAssociation association = new VersionControlRevisionAssociation();
                        association.ArtifactId = int.Parse(match.Groups[2].Value);
                        association.ArtifactTypePrefix = match.Groups[1].Value;
                        // Each association takes the commit time, since no separate association
                        // time is stored.
                        association.AssociationDate = revision.UpdateDate;
                        association.Comment = "";
                        // The caller's key is stored, not the full hash from the revision.
                        association.RevisionKey = revisionKey;
                        associations.Add(association);
                    }
                }

                return associations;
            }
            catch (VersionControlArtifactNotFoundException)
            {
                //File was not found
                return null;
            }
        }

		/// <summary>
		/// Retrieves the revision information about a specified changeset
		/// </summary>
		/// <param name="token">The authentication token</param>
		/// <param name="revisionKey">The unique ID of the revision</param>
		/// <returns>The revision object</returns>
		/// <remarks>This is used mainly to retrieve info about a changeset where the commit details
		/// are not needed (i.e. getting files for a changeset)</remarks>
		public VersionControlRevision RetrieveRevision(object token, string revisionKey)
		{
			//Verify token is valid
			AuthenticationToken authToken = InternalFunctions.VerifyToken(token);

			try
			{
				//Create the client to use
				ConfigureClient(authToken);

				//Get the repository using the URL the user provided
				Repository repository = new Repository(authToken.RepositoryPath);

                LogCommand logCommand = new LogCommand();
                logCommand.Timeout = HG_TIMEOUT;
                // RevSpec takes the key as given, so a full or short hash both resolve.
                logCommand.Revisions.Add(new RevSpec(revisionKey));
                Changeset changeset = repository.Log(logCommand).FirstOrDefault();

                if (changeset == null)
                {
                    // Thrown inside the try block, then rethrown unchanged by the first catch so
                    // the general handler does not wrap it again.
                    throw new VersionControlArtifactNotFoundException("Could not find revision '" + revisionKey + "'");
                }

                VersionControlRevision versionControlRevision = new VersionControlRevision();
                versionControlRevision.Author = changeset.AuthorName;
                versionControlRevision.Name = changeset.Hash.Substring(0, 12);
                versionControlRevision.RevisionKey = changeset.Hash;
                versionControlRevision.UpdateDate = changeset.Timestamp;
                versionControlRevision.Message = changeset.CommitMessage;
                versionControlRevision.ContentChanged = true; //Always return true since HG changes are content based
                versionControlRevision.PropertiesChanged = true; //Always return true since HG changes affect properties
                return versionControlRevision;
			}
			catch (VersionControlArtifactNotFoundException)
			{
				throw;
			}
			catch (Exception exception)
			{
                // Other failures are logged and then reported as not found.
                applicationEventLog.WriteEntry(exception.Message, EventLogEntryType.Error);
				//Wrap in fault exception
				throw new VersionControlArtifactNotFoundException("Could not find revision '" + revisionKey + "'");
			}
		}


		/// <summary>
		/// Retrieves all revision history onthe repository
		/// </summary>
		/// <param name="token">The authentication token</param>
		/// <param name="sortProperty">The name of the property to sort by (or empty string) for default</param>
		/// <param name="sortAscending">Should we sort ascending</param>
		/// <param name="filters">The hash table of filters to apply</param>
		/// <returns>The list of revisions</returns>
		public List<VersionControlRevision> RetrieveRevisions(object token, string sortProperty, bool sortAscending, Hashtable filters)
		{
			//Verify token is valid
			AuthenticationToken authToken = InternalFunctions.VerifyToken(token);

			try
			{
				//Create the client to use
                ConfigureClient(authToken);

				//Get the repository using the URL the user provided
				Repository repository = new Repository(authToken.RepositoryPath);

                LogCommand logCommand = new LogCommand();
                logCommand.Timeout = HG_TIMEOUT;
                // Log with no arguments returns every changeset in the local clone. No pull
                // happens here, so results reflect the last pull or clone.
                IEnumerable<Changeset> changesets = repository.Log(logCommand);

                //Store in List data structure
                List<VersionControlRevision> revisions = new List<VersionControlRevision>();
                foreach (Changeset changeset in changesets)
                {
                    VersionControlRevision versionControlCommit = new VersionControlRevision();
                    versionControlCommit.Author = changeset.AuthorName;
                    versionControlCommit.Name = changeset.Hash.Substring(0, 12);
                    versionControlCommit.RevisionKey = changeset.Hash;
                    versionControlCommit.UpdateDate = changeset.Timestamp;
                    versionControlCommit.Message = changeset.CommitMessage;
                    versionControlCommit.ContentChanged = true; //Always return true since HG changes are content based
                    versionControlCommit.PropertiesChanged = true; //Always return true since HG changes affect properties
                    revisions.Add(versionControlCommit);
                }

				//Handle filtering - we need to do this on a post-retrieval basis
				if (filters != null)
				{
					List<VersionControlRevision> filteredRevisions = new List<VersionControlRevision>();
					foreach (VersionControlRevision revision in revisions)
					{
						//Name
						bool addRevision = true;
						if (filters["Name"] != null)
						{
							string filter = (string)filters["Name"];
							if (!revision.Name.Contains(filter)) addRevision = false;
						}

						//Author
						if (filters["Author"] != null)
						{
							string filter = (string)filters["Author"];
							if (!revision.Author.Contains(filter)) addRevision = false;
						}

						//Message
						if (filters["Message"] != null)
						{
							string filter = (string)filters["Message"];
							if (!revision.Message.Contains(filter)) addRevision = false;
						}
						
						//UpdateDate
						if (filters["UpdateDate"] != null)
						{
							DateRange range = (DateRange)filters["UpdateDate"];
							if (range.StartDate != null && revision.UpdateDate < range.StartDate.Value.Date) addRevision = false;
							if (range.EndDate != null && revision.UpdateDate > range.EndDate.Value.Date) addRevision = false;
						}

						//ContentChanged
						if (filters["ContentChanged"] != null)
						{
							string filter = (string)filters["ContentChanged"];
							if ((revision.ContentChanged && filter == "N") || (!revision.ContentChanged && filter == "Y")) addRevision = false;
						}

						//PropertiesChanged
						if (filters["PropertiesChanged"] != null)
						{
							string filter = (string)filters["PropertiesChanged"];
							if ((revision.PropertiesChanged && filter == "N") || (!revision.PropertiesChanged && filter == "Y")) addRevision = false;
						}

						if (addRevision) filteredRevisions.Add(revision);
					}
					revisions = filteredRevisions;
				}

                //Handle sorting - we need to do this on a post-retrieval basis
                if (String.IsNullOrEmpty(sortProperty))
                {
                    //Use the default sort order (most recent commit first)
                    revisions.Sort();
                }
                else
                {
                    //See which property we're sorting by
                    if (sortProperty == "Name")
                    {
                        revisions.Sort(sortAscending ? VersionControlRevision.NameAscComparison : VersionControlRevision.NameDescComparison);
                    }
                    if (sortProperty == "Author")
                    {
                        revisions.Sort(sortAscending ? VersionControlRevision.AuthorAscComparison : VersionControlRevision.AuthorDescComparison);
                    }
                    if (sortProperty == "Message")
                    {
                        revisions.Sort(sortAscending ? VersionControlRevision.MessageAscComparison : VersionControlRevision.MessageDescComparison);
                    }
                    if (sortProperty == "UpdateDate")
                    {
                        revisions.Sort(sortAscending ? VersionControlRevision.UpdateDateAscComparison : VersionControlRevision.UpdateDateDescComparison);
                    }
                    if (sortProperty == "ContentChanged")
                    {
                        revisions.Sort(sortAscending ? VersionControlRevision.ContentChangedAscComparison : VersionControlRevision.ContentChangedDescComparison);
                    }
                    if (sortProperty == "PropertiesChanged")
                    {
                        revisions.Sort(sortAscending ? VersionControlRevision.PropertiesChangedAscComparison : VersionControlRevision.PropertiesChangedDescComparison);
                    }
                }
				
				return revisions;
			}
			catch (Exception exception)
			{
                // This relies on Initialize having set the shared event log.
                applicationEventLog.WriteEntry(exception.Message, EventLogEntryType.Error);
				//Wrap in fault exception
                throw new VersionControlArtifactNotFoundException("Unable to retrieve revisions for repository '" + authToken.RepositoryPath + "'", exception);
			}
		}

		/// <summary>
		/// Retrieves the files associated within a revision
		/// </summary>
		/// <param name="token">The authentication token</param>
		/// <param name="revisionKey">The unique ID of the revision</param>
		/// <param name="sortProperty">The name of the property to sort by (or empty string) for default</param>
		/// <param name="sortAscending">Should we sort ascending</param>
		/// <param name="filters">The hash table of filters to apply</param>
		/// <returns>The list of files</returns>
		public List<VersionControlFile> RetrieveFilesForRevision(object token, string revisionKey, string sortProperty, bool sortAscending, Hashtable filters)
		{
			//Verify token is valid
			AuthenticationToken authToken = InternalFunctions.VerifyToken(token);

			try
			{
				//Create the client to use
                ConfigureClient(authToken);

				//Get the repository using the URL the user provided
				Repository repository = new Repository(authToken.RepositoryPath);

                //First get the commit and its modified files
                LogCommand logCommand = new LogCommand();
                logCommand.Timeout = HG_TIMEOUT;
                logCommand.Revisions.Add(new RevSpec(revisionKey));
                Changeset changeset = repository.Log(logCommand).FirstOrDefault();

                if (changeset == null)
                {
                    throw new VersionControlArtifactNotFoundException("Could not find revision '" + revisionKey + "'");
                }

                //Store in List data structure
                List<VersionControlFile> files = new List<VersionControlFile>();

                // PathActions may be null, in which case the revision yields an empty file list.
                if (changeset.PathActions != null)
                {
                    foreach (ChangesetPathAction pathAction in changeset.PathActions)
                    {
                        //Convert the path to the file's path
                        string localPath = Path.Combine(authToken.RepositoryPath, pathAction.Path);
                        FileInfo fileInfo = new FileInfo(localPath);

                        //Get the last commit this file was updated as of
                        LogCommand fileLogCommand = new LogCommand();
                        fileLogCommand.AddArgument(fileInfo.FullName);
                        // Per file, the latest changeset touching it supplies the revision and
                        // date, while Author comes from the requested changeset.
                        fileLogCommand.AddArgument("-l 1");
                        fileLogCommand.Timeout = HG_TIMEOUT;

                        Changeset lastFileChangeset = repository.Log(fileLogCommand).FirstOrDefault();

                        //Now the VC file
                        VersionControlFile file = new VersionControlFile();
                        file.FileKey = pathAction.Path;
                        file.Name = fileInfo.Name;
                        file.Author = changeset.AuthorName;
                        file.RevisionKey = lastFileChangeset.Hash;
                        file.Revision = lastFileChangeset.Hash.Substring(0, 12);
                        file.LastUpdated = lastFileChangeset.Timestamp;
                        //A file that the revision or a later one removed is no longer on disk: it is listed with size 0
                        file.Size = fileInfo.Exists ? (int)fileInfo.Length : 0;
                        // Mercurial actions are mapped to the tracker's action set; see
                        // ConvertAction.
                        file.Action = ConvertAction(pathAction.Action);
                        files.Add(file);
                    }
                }

				//Handle filtering - we need to do this on a post-retrieval basis
				if (filters != null)
				{
					List<VersionControlFile> filteredFiles = new List<VersionControlFile>();
					foreach (VersionControlFile file in files)
					{
						//Name
						bool addFile = true;
						if (filters["Name"] != null)
						{
							string filter = (string)filters["Name"];
							if (!file.Name.Contains(filter)) addFile = false;
						}

						//Size
						if (filters["Size"] != null)
						{
							// The Size filter is an exact match, unlike the substring text
							// filters.
							int filter = (int)filters["Size"];
							if (file.Size != filter) addFile = false;
						}

						//Author
						if (filters["Author"] != null)
						{
							string filter = (string)filters["Author"];
							if (!file.Author.Contains(filter)) addFile = false;
						}

						//LastCommitId
						if (filters["Revision"] != null)
						{
							string filter = (string)filters["Revision"];
							if (!file.Revision.Contains(filter)) addFile = false;
						}

						//Action
						if (filters["Action"] != null)
						{
							// The Action filter is matched against the enum name, e.g. "Mod"
							// matches Modify.
							string filter = (string)filters["Action"];
							if (!file.Action.ToString().Contains(filter)) addFile = false;
						}

						//LastUpdated
						if (filters["LastUpdated"] != null)
						{
							DateRange range = (DateRange)filters["LastUpdated"];
							if (range.StartDate != null && file.LastUpdated < range.StartDate.Value.Date) addFile = false;
							if (range.EndDate != null && file.LastUpdated > range.EndDate.Value.Date) addFile = false;
						}

						if (addFile) filteredFiles.Add(file);
					}
					files = filteredFiles;
				}

                //Handle sorting - we need to do this on a post-retrieval basis
                if (String.IsNullOrEmpty(sortProperty))
                {
                    //Use the default sort order
                    files.Sort();
                }
                else
                {
                    //See which property we're sorting by
                    if (sortProperty == "Name")
                    {
                        files.Sort(sortAscending ? VersionControlFile.NameAscComparison : VersionControlFile.NameDescComparison);
                    }
                    if (sortProperty == "Author")
                    {
                        files.Sort(sortAscending ? VersionControlFile.AuthorAscComparison : VersionControlFile.AuthorDescComparison);
                    }
                    if (sortProperty == "Revision")
                    {
                        files.Sort(sortAscending ? VersionControlFile.RevisionAscComparison : VersionControlFile.RevisionDescComparison);
                    }
                    if (sortProperty == "Size")
                    {
                        files.Sort(sortAscending ? VersionControlFile.SizeAscComparison : VersionControlFile.SizeDescComparison);
                    }
                    if (sortProperty == "LastUpdated")
                    {
                        files.Sort(sortAscending ? VersionControlFile.LastUpdatedAscComparison : VersionControlFile.LastUpdatedDescComparison);
                    }
                    if (sortProperty == "Action")
                    {
                        files.Sort(sortAscending ? VersionControlFile.ActionAscComparison : VersionControlFile.ActionDescComparison);
                    }
                }

				return files;
			}
            catch (VersionControlArtifactNotFoundException)
            {
                // Not-found errors pass through unchanged so their message is kept.
                throw;
            }
			catch (Exception exception)
			{
                applicationEventLog.WriteEntry(exception.Message, EventLogEntryType.Error);
				//Wrap in fault exception
				throw new VersionControlArtifactNotFoundException("Could not find revision '" + revisionKey + "'");
			}
		}

        /// <summary>
        /// Convert the HG action
        /// </summary>
        /// <param name="type">The Mercurial path action type</param>
        /// <returns>The Spira path action</returns>
        private VersionControlFile.VersionControlActionEnum ConvertAction(ChangesetPathActionType type)
        {
            // Add, Remove and Modify map directly, with Remove becoming Delete. Every other
            // Mercurial action becomes Other.
            switch (type)
            {
                case ChangesetPathActionType.Add:
                    return VersionControlFile.VersionControlActionEnum.Add;

                case ChangesetPathActionType.Remove:
                    return VersionControlFile.VersionControlActionEnum.Delete;

                case ChangesetPathActionType.Modify:
                    return VersionControlFile.VersionControlActionEnum.Modify;

                default:
                    return VersionControlFile.VersionControlActionEnum.Other;
            }
        }

		/// <summary>
		/// Retrieves a list of files in a specific folder
		/// </summary>
		/// <param name="token">The authentication token</param>
		/// <param name="folderKey">The unique path of the folder</param>
		/// <param name="sortProperty">The name of the property to sort by (or empty string) for default</param>
		/// <param name="sortAscending">Should we sort ascending</param>
		/// <param name="filters">The hash table of filters to apply</param>
		/// <returns>The list of files</returns>
		public List<VersionControlFile> RetrieveFilesByFolder(object token, string folderKey, string sortProperty, bool sortAscending, Hashtable filters)
		{
			//Verify token is valid
			AuthenticationToken authToken = InternalFunctions.VerifyToken(token);

			try
			{
				//Create the client to use
                ConfigureClient(authToken);

				//Get the repository using the URL the user provided
				Repository repository = new Repository(authToken.RepositoryPath);

				//Convert key to local path
				List<VersionControlFile> files = new List<VersionControlFile>();

                //Next, convert the string folder key into a local directory path and use it to get all the sub-entries
                string localPath = authToken.RepositoryPath;
                // An empty key and "/" both mean the repository root.
                if (!String.IsNullOrEmpty(folderKey) && folderKey != "/")
                {
                    localPath = CombineRepositoryPath(authToken.RepositoryPath, folderKey);
                }
                DirectoryInfo directoryInfo = new DirectoryInfo(localPath);

				//Create the list of files
				foreach (FileInfo fileInfo in directoryInfo.GetFiles())
				{
                    string fileUri = ConvertPathToUri(authToken.RepositoryPath, fileInfo.FullName);
					// The length is cast to int, so sizes are meant to fit in that range.
					int size = (int)fileInfo.Length;
                    //Get the last-updated date and author
                    LogCommand logCommand = new LogCommand();
                    logCommand.AddArgument(fileInfo.FullName);
                    logCommand.Timeout = HG_TIMEOUT;
                    logCommand.AddArgument("-l 1");
                    Changeset changeset = repository.Log(logCommand).FirstOrDefault();

                    //Handle missing values
                    string author = "Unknown";
                    string revision = "";
                    string revisionKey = "";
                    DateTime lastUpdated = DateTime.Now;
                    if (changeset != null)
                    {
                        author = changeset.AuthorName;
                        revision = changeset.Hash.Substring(0, 12);
                        revisionKey = changeset.Hash;
                        lastUpdated = changeset.Timestamp;
                    }
                    files.Add(new VersionControlFile(fileUri, fileInfo.Name, size, author, revisionKey, revision, lastUpdated));
				}

				//Handle filtering - we need to do this on a post-retrieval basis
				if (filters != null)
				{
					List<VersionControlFile> filteredFiles = new List<VersionControlFile>();
					foreach (VersionControlFile file in files)
					{
						//Name
						bool addFile = true;
						if (filters["Name"] != null)
						{
							string filter = (string)filters["Name"];
							if (!file.Name.Contains(filter)) addFile = false;
						}

						//Size
						if (filters["Size"] != null)
						{
							int filter = (int)filters["Size"];
							if (file.Size != filter) addFile = false;
						}

						//Author
						if (filters["Author"] != null)
						{
							string filter = (string)filters["Author"];
							if (!file.Author.Contains(filter)) addFile = false;
						}

						//LastCommitId
						if (filters["Revision"] != null)
						{
							string filter = (string)filters["Revision"];
							if (!file.Revision.Contains(filter)) addFile = false;
						}

						//Action
						if (filters["Action"] != null)
						{
							string filter = (string)filters["Action"];
							if (!file.Action.ToString().Contains(filter)) addFile = false;
						}

						//LastUpdated
						if (filters["LastUpdated"] != null)
						{
							DateRange range = (DateRange)filters["LastUpdated"];
							if (range.StartDate != null && file.LastUpdated < range.StartDate.Value.Date) addFile = false;
							if (range.EndDate != null && file.LastUpdated > range.EndDate.Value.Date) addFile = false;
						}

						if (addFile) filteredFiles.Add(file);
					}
					files = filteredFiles;
				}

                //Handle sorting - we need to do this on a post-retrieval basis
                if (String.IsNullOrEmpty(sortProperty))
                {
                    //Use the default sort order
                    files.Sort();
                }
                else
                {
                    //See which property we're sorting by
                    if (sortProperty == "Name")
                    {
                        files.Sort(sortAscending ? VersionControlFile.NameAscComparison : VersionControlFile.NameDescComparison);
                    }
                    if (sortProperty == "Author")
                    {
                        files.Sort(sortAscending ? VersionControlFile.AuthorAscComparison : VersionControlFile.AuthorDescComparison);
                    }
                    if (sortProperty == "Revision")
                    {
                        files.Sort(sortAscending ? VersionControlFile.RevisionAscComparison : VersionControlFile.RevisionDescComparison);
                    }
                    if (sortProperty == "Size")
                    {
                        files.Sort(sortAscending ? VersionControlFile.SizeAscComparison : VersionControlFile.SizeDescComparison);
                    }
                    if (sortProperty == "LastUpdated")
                    {
                        files.Sort(sortAscending ? VersionControlFile.LastUpdatedAscComparison : VersionControlFile.LastUpdatedDescComparison);
                    }
                    if (sortProperty == "Action")
                    {
                        files.Sort(sortAscending ? VersionControlFile.ActionAscComparison : VersionControlFile.ActionDescComparison);
                    }
                }

				return files;
			}
			catch (Exception exception)
			{
				//Wrap in fault exception
				throw new VersionControlArtifactNotFoundException("Unable to retrieve files for folder '" + folderKey + "'", exception);
			}
		}

		/// <summary>
		/// Retrieves the parent folder given the unique identifier of its child
		/// </summary>
		/// <param name="token">The authentication token we were given when we logged in</param>
		/// <param name="folderKey">The folder key of the child we want to find the parent of</param>
		/// <returns>A string containg the unique key of the folder that is the parent of the child folder specified</returns>
		/// <remarks>
		/// The values are different as to whether we're at the root level of the repository, of at the top-level of a subproject
		/// </remarks>		
		public string RetrieveParentFolderKey(object token, string folderKey)
		{
			//Verify token is valid
			AuthenticationToken authToken = InternalFunctions.VerifyToken(token);

			try
			{
				//Create the client to use
				ConfigureClient(authToken);

				//Get the repository using the URL the user provided
				Repository repository = new Repository(authToken.RepositoryPath);

				//Get the parent directory

				//Remove leading / from folderKey so that we can merge it with local repository file system
				if (folderKey.Length > 0 && folderKey[0] == '/')
				{
					// The slash is stripped for the same reason as in RetrieveFolder, so
					// Path.Combine keeps the repository path.
					folderKey = folderKey.Substring(1);
				}
				string localPath = CombineRepositoryPath(authToken.RepositoryPath, folderKey);
				DirectoryInfo directoryInfo = new DirectoryInfo(localPath);
				// Parent is null only at a drive root. The repository root's parent lies outside
				// the repository, so the root has none either.
				if (directoryInfo.Parent == null || ConvertPathToUri(authToken.RepositoryPath, directoryInfo.FullName) == "")
				{
					//We're at the root
					return "";
				}
				return ConvertPathToUri(authToken.RepositoryPath, directoryInfo.Parent.FullName);
			}
			catch (Exception exception)
			{
				//Wrap in fault exception
				throw new VersionControlArtifactNotFoundException("Unable to retrieve parent folder for '" + folderKey + "'", exception);
			}
		}
	}
}
