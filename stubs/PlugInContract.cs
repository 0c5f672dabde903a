//Stand-in for the host's plug-in contract (namespace Branonor.SpiraTest.PlugIns): the host that loads
//version control plug-ins is not available, so this holds only the members that the plug-in and the example use.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;

namespace Branonor.SpiraTest.PlugIns
{
	/// <summary>
	/// The calls that the host makes to a version control plug-in
	/// </summary>
	public interface IVersionControlPlugIn
	{
		/// <summary>Connects to the repository and returns the token passed to every other call</summary>
		object Initialize(string connection, NetworkCredential credentials, Dictionary<string, string> parameters, EventLog eventLog, string custom01, string custom02, string custom03, string custom04, string custom05);
		/// <summary>Retrieves the folder that holds a file</summary>
		VersionControlFolder RetrieveFolderByFile(object token, string fileKey);
		/// <summary>Retrieves one file</summary>
		VersionControlFile RetrieveFile(object token, string fileKey);
		/// <summary>Opens a file, current or at a revision</summary>
		VersionControlFileStream OpenFile(object token, string fileKey, string revisionKey);
		/// <summary>Closes a file opened by OpenFile</summary>
		void CloseFile(VersionControlFileStream versionControlFileStream);
		/// <summary>Retrieves one folder</summary>
		VersionControlFolder RetrieveFolder(object token, string folderKey);
		/// <summary>Retrieves the folders under a folder</summary>
		List<VersionControlFolder> RetrieveFolders(object token, string parentFolderKey);
		/// <summary>Retrieves the revisions of a file</summary>
		List<VersionControlRevision> RetrieveRevisionsForFile(object token, string fileKey, string sortProperty, bool sortAscending, Hashtable filters);
		/// <summary>Retrieves the revisions associated with an artifact</summary>
		List<VersionControlRevision> RetrieveRevisionsForArtifact(object token, string artifactPrefix, int artifactId);
		/// <summary>Retrieves the artifacts associated with a revision</summary>
		List<VersionControlRevisionAssociation> RetrieveAssociationsForRevision(object token, string revisionKey);
		/// <summary>Retrieves one revision</summary>
		VersionControlRevision RetrieveRevision(object token, string revisionKey);
		/// <summary>Retrieves the revisions of the repository</summary>
		List<VersionControlRevision> RetrieveRevisions(object token, string sortProperty, bool sortAscending, Hashtable filters);
		/// <summary>Retrieves the files of a revision</summary>
		List<VersionControlFile> RetrieveFilesForRevision(object token, string revisionKey, string sortProperty, bool sortAscending, Hashtable filters);
		/// <summary>Retrieves the files of a folder</summary>
		List<VersionControlFile> RetrieveFilesByFolder(object token, string folderKey, string sortProperty, bool sortAscending, Hashtable filters);
		/// <summary>Retrieves the key of a folder's parent</summary>
		string RetrieveParentFolderKey(object token, string folderKey);
	}

	/// <summary>
	/// A folder in the repository
	/// </summary>
	public class VersionControlFolder
	{
		/// <summary>Creates a folder</summary>
		public VersionControlFolder(string folderKey, string name)
		{
			FolderKey = folderKey;
			Name = name;
		}

		/// <summary>The unique key of the folder</summary>
		public string FolderKey { get; set; }
		/// <summary>The name of the folder</summary>
		public string Name { get; set; }
	}

	/// <summary>
	/// A file in the repository; the default order is by name
	/// </summary>
	public class VersionControlFile : IComparable<VersionControlFile>
	{
		/// <summary>What a revision did to a file</summary>
		public enum VersionControlActionEnum
		{
			Add,
			Modify,
			Delete,
			Other
		}

		/// <summary>Creates an empty file</summary>
		public VersionControlFile()
		{
		}

		/// <summary>Creates a file</summary>
		public VersionControlFile(string fileKey, string name, int size, string author, string revisionKey, string revision, DateTime lastUpdated)
		{
			FileKey = fileKey;
			Name = name;
			Size = size;
			Author = author;
			RevisionKey = revisionKey;
			Revision = revision;
			LastUpdated = lastUpdated;
		}

		/// <summary>The unique key of the file</summary>
		public string FileKey { get; set; }
		/// <summary>The name of the file</summary>
		public string Name { get; set; }
		/// <summary>The size of the file in bytes</summary>
		public int Size { get; set; }
		/// <summary>Who last changed the file</summary>
		public string Author { get; set; }
		/// <summary>The unique key of the revision</summary>
		public string RevisionKey { get; set; }
		/// <summary>The name of the revision</summary>
		public string Revision { get; set; }
		/// <summary>When the file was last changed</summary>
		public DateTime LastUpdated { get; set; }
		/// <summary>What the revision did to the file</summary>
		public VersionControlActionEnum Action { get; set; }

		/// <summary>Orders files by name</summary>
		public int CompareTo(VersionControlFile other)
		{
			return NameAscComparison(this, other);
		}

		/// <summary>Sort comparisons, ascending and descending, of each property</summary>
		public static readonly Comparison<VersionControlFile> NameAscComparison = (x, y) => String.Compare(x.Name, y.Name);
		public static readonly Comparison<VersionControlFile> NameDescComparison = (x, y) => String.Compare(y.Name, x.Name);
		public static readonly Comparison<VersionControlFile> AuthorAscComparison = (x, y) => String.Compare(x.Author, y.Author);
		public static readonly Comparison<VersionControlFile> AuthorDescComparison = (x, y) => String.Compare(y.Author, x.Author);
		public static readonly Comparison<VersionControlFile> RevisionAscComparison = (x, y) => String.Compare(x.Revision, y.Revision);
		public static readonly Comparison<VersionControlFile> RevisionDescComparison = (x, y) => String.Compare(y.Revision, x.Revision);
		public static readonly Comparison<VersionControlFile> SizeAscComparison = (x, y) => x.Size.CompareTo(y.Size);
		public static readonly Comparison<VersionControlFile> SizeDescComparison = (x, y) => y.Size.CompareTo(x.Size);
		public static readonly Comparison<VersionControlFile> LastUpdatedAscComparison = (x, y) => x.LastUpdated.CompareTo(y.LastUpdated);
		public static readonly Comparison<VersionControlFile> LastUpdatedDescComparison = (x, y) => y.LastUpdated.CompareTo(x.LastUpdated);
		public static readonly Comparison<VersionControlFile> ActionAscComparison = (x, y) => x.Action.CompareTo(y.Action);
		public static readonly Comparison<VersionControlFile> ActionDescComparison = (x, y) => y.Action.CompareTo(x.Action);
	}

	/// <summary>
	/// A revision (commit) of the repository; the default order is newest first
	/// </summary>
	public class VersionControlRevision : IComparable<VersionControlRevision>
	{
		/// <summary>The display name of the revision</summary>
		public string Name { get; set; }
		/// <summary>The unique key of the revision</summary>
		public string RevisionKey { get; set; }
		/// <summary>Who made the revision</summary>
		public string Author { get; set; }
		/// <summary>The commit message</summary>
		public string Message { get; set; }
		/// <summary>When the revision was made</summary>
		public DateTime UpdateDate { get; set; }
		/// <summary>Whether content changed</summary>
		public bool ContentChanged { get; set; }
		/// <summary>Whether properties changed</summary>
		public bool PropertiesChanged { get; set; }

		/// <summary>Orders revisions newest first</summary>
		public int CompareTo(VersionControlRevision other)
		{
			return UpdateDateDescComparison(this, other);
		}

		/// <summary>Sort comparisons, ascending and descending, of each property</summary>
		public static readonly Comparison<VersionControlRevision> NameAscComparison = (x, y) => String.Compare(x.Name, y.Name);
		public static readonly Comparison<VersionControlRevision> NameDescComparison = (x, y) => String.Compare(y.Name, x.Name);
		public static readonly Comparison<VersionControlRevision> AuthorAscComparison = (x, y) => String.Compare(x.Author, y.Author);
		public static readonly Comparison<VersionControlRevision> AuthorDescComparison = (x, y) => String.Compare(y.Author, x.Author);
		public static readonly Comparison<VersionControlRevision> MessageAscComparison = (x, y) => String.Compare(x.Message, y.Message);
		public static readonly Comparison<VersionControlRevision> MessageDescComparison = (x, y) => String.Compare(y.Message, x.Message);
		public static readonly Comparison<VersionControlRevision> UpdateDateAscComparison = (x, y) => x.UpdateDate.CompareTo(y.UpdateDate);
		public static readonly Comparison<VersionControlRevision> UpdateDateDescComparison = (x, y) => y.UpdateDate.CompareTo(x.UpdateDate);
		public static readonly Comparison<VersionControlRevision> ContentChangedAscComparison = (x, y) => x.ContentChanged.CompareTo(y.ContentChanged);
		public static readonly Comparison<VersionControlRevision> ContentChangedDescComparison = (x, y) => y.ContentChanged.CompareTo(x.ContentChanged);
		public static readonly Comparison<VersionControlRevision> PropertiesChangedAscComparison = (x, y) => x.PropertiesChanged.CompareTo(y.PropertiesChanged);
		public static readonly Comparison<VersionControlRevision> PropertiesChangedDescComparison = (x, y) => y.PropertiesChanged.CompareTo(x.PropertiesChanged);
	}

	/// <summary>
	/// The contents of a file at a revision
	/// </summary>
	public class VersionControlFileStream
	{
		/// <summary>The unique key of the file</summary>
		public string FileKey { get; set; }
		/// <summary>The unique key of the revision</summary>
		public string RevisionKey { get; set; }
		/// <summary>The local path of the file, if any</summary>
		public string LocalPath { get; set; }
		/// <summary>The contents</summary>
		public Stream DataStream { get; set; }
	}

	/// <summary>
	/// An artifact named by a revision
	/// </summary>
	public class VersionControlRevisionAssociation
	{
		/// <summary>The artifact's type prefix, e.g. RQ</summary>
		public string ArtifactTypePrefix { get; set; }
		/// <summary>The artifact's id</summary>
		public int ArtifactId { get; set; }
		/// <summary>The unique key of the revision</summary>
		public string RevisionKey { get; set; }
		/// <summary>When the association was made</summary>
		public DateTime AssociationDate { get; set; }
		/// <summary>A comment</summary>
		public string Comment { get; set; }
	}

	/// <summary>
	/// A range of dates used as a filter; either end may be missing
	/// </summary>
	public class DateRange
	{
		/// <summary>The first date</summary>
		public DateTime? StartDate { get; set; }
		/// <summary>The last date</summary>
		public DateTime? EndDate { get; set; }
	}

	/// <summary>
	/// A general failure talking to the repository
	/// </summary>
	public class VersionControlGeneralException : Exception
	{
		/// <summary>Creates the exception</summary>
		public VersionControlGeneralException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}

	/// <summary>
	/// A failure to log in to the repository
	/// </summary>
	public class VersionControlAuthenticationException : Exception
	{
		/// <summary>Creates the exception</summary>
		public VersionControlAuthenticationException(string message) : base(message)
		{
		}

		/// <summary>Creates the exception</summary>
		public VersionControlAuthenticationException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}

	/// <summary>
	/// A requested artifact (file, folder, revision) that could not be found
	/// </summary>
	public class VersionControlArtifactNotFoundException : Exception
	{
		/// <summary>Creates the exception</summary>
		public VersionControlArtifactNotFoundException(string message) : base(message)
		{
		}

		/// <summary>Creates the exception</summary>
		public VersionControlArtifactNotFoundException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}
