using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using Branonor.SpiraTest.PlugIns;
using Branonor.SpiraTeam.PlugIns.VersionControl.MercurialProvider;
using Xunit;

namespace Branonor.SpiraTeam.PlugIns.VersionControl.MercurialProvider.Tests
{
	/// <summary>
	/// A repository made with hg in a temporary folder, shared by the tests; its clones are removed at the end
	/// </summary>
	public class RepositoryFixture : IDisposable
	{
		/// <summary>The unique part of every folder and URL that the tests make</summary>
		public readonly string Id = Guid.NewGuid().ToString("N");
		/// <summary>The source repository</summary>
		public readonly string Source;
		/// <summary>The contents of src/lib/a b.bin, which are no UTF-8 text</summary>
		public static readonly byte[] Binary = { 0x89, 0x50, 0x00, 0xFF, 0xFE, 0x80, 0x0A };
		/// <summary>The full hashes of revisions 0 to 3</summary>
		public readonly string[] Hashes;

		/// <summary>Builds the repository: four commits by four authors</summary>
		public RepositoryFixture()
		{
			Source = Path.Combine(Path.GetTempPath(), "repo_" + Id);
			Directory.CreateDirectory(Path.Combine(Source, "src", "lib"));
			Hg(Source, "init");
			File.WriteAllText(Path.Combine(Source, "src", "a.cs"), "one\n");
			File.WriteAllText(Path.Combine(Source, "src", "lib", "l.cs"), "lib\n");
			File.WriteAllText(Path.Combine(Source, "old.txt"), "old\n");
			File.WriteAllText(Path.Combine(Source, "big.txt"), new string('x', 100));
			Commit(Source, "Ann <ann@example.com>", "2026-01-05", "first [RQ:12]", "add");
			File.WriteAllText(Path.Combine(Source, "src", "a.cs"), "one two\n");
			Commit(Source, "Bob <bob@example.com>", "2026-02-05", "fix a [RQ:0012] [tk:5]");
			Commit(Source, "Cy", "2026-03-05", "remove old [RQ:123]", "rm", "old.txt");
			File.WriteAllText(Path.Combine(Source, "notes.txt"), "n\n");
			File.WriteAllBytes(Path.Combine(Source, "src", "lib", "a b.bin"), Binary);
			Commit(Source, "Dee", "2026-04-05", "notes", "add", "notes.txt", "src/lib/a b.bin");
			Hashes = Enumerable.Range(0, 4).Select(revision => Hg(Source, "log", "-r", revision.ToString(), "-T", "{node}")).ToArray();
		}

		/// <summary>Commits in a repository, after running one hg command such as add or rm</summary>
		public static void Commit(string repository, string user, string date, string message, params string[] command)
		{
			if (command.Length > 0)
			{
				Hg(repository, command);
			}
			Hg(repository, "commit", "-u", user, "-d", date + " 12:00 +0000", "-m", message);
		}

		/// <summary>Runs hg in a folder and returns what it printed</summary>
		public static string Hg(string folder, params string[] arguments)
		{
			ProcessStartInfo startInfo = new ProcessStartInfo("hg", String.Join(" ", arguments.Select(argument => "\"" + argument + "\"")));
			startInfo.WorkingDirectory = folder;
			startInfo.UseShellExecute = false;
			startInfo.RedirectStandardOutput = true;
			using (Process process = Process.Start(startInfo))
			{
				string output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				Assert.Equal(0, process.ExitCode);
				return output;
			}
		}

		/// <summary>Removes the source and every clone made from a URL that holds the id</summary>
		public void Dispose()
		{
			Directory.Delete(Source, true);
			string clones = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Branonor\MercurialProvider");
			foreach (string clone in Directory.GetDirectories(clones).Where(clone => clone.Contains(Id)))
			{
				Directory.Delete(clone, true);
			}
		}
	}

	/// <summary>
	/// The plug-in's jobs, each called through IVersionControlPlugIn after Initialize, as the host calls them
	/// </summary>
	public class PlugInTests : IClassFixture<RepositoryFixture>
	{
		private readonly RepositoryFixture repository;
		private readonly IVersionControlPlugIn plugIn = new MercurialVersionControlPlugIn();
		private readonly object token;

		/// <summary>Connects to the shared repository</summary>
		public PlugInTests(RepositoryFixture repository)
		{
			this.repository = repository;
			token = Initialize("file://" + repository.Source, "anonymous", null);
		}

		private AuthenticationToken Initialize(string connection, string user, string hgPath, string password = "secret")
		{
			return (AuthenticationToken)plugIn.Initialize(connection, new NetworkCredential(user, password), new Dictionary<string, string>(), new EventLog("Application", ".", "MercurialTests"), hgPath, null, null, null, null);
		}

		private static Hashtable Filter(string property, object value)
		{
			return new Hashtable { { property, value } };
		}

		[Fact]
		public void Initialize_ClonesThenReusesTheClone()
		{
			string clone = ((AuthenticationToken)token).RepositoryPath;
			Assert.True(File.Exists(Path.Combine(clone, "src", "a.cs")));
			File.WriteAllText(Path.Combine(clone, ".hg", "marker"), "");
			Assert.Equal(clone, Initialize("file://" + repository.Source, "anonymous", "/usr/bin").RepositoryPath);
			Assert.True(File.Exists(Path.Combine(clone, ".hg", "marker")));
		}

		[Fact]
		public void Initialize_ReportsBadUrlMissingHgFolderAndFailedClone()
		{
			Assert.Throws<VersionControlGeneralException>(() => Initialize("not a url " + repository.Id, "anonymous", null));
			Assert.Throws<VersionControlAuthenticationException>(() => Initialize("file://" + repository.Source, "anonymous", "/no/such/folder"));
			Assert.Throws<VersionControlAuthenticationException>(() => Initialize("file:///no/such/repo_" + repository.Id, "anonymous", null));
		}

		[Fact]
		public void Initialize_WithUserClonesFromHgServeWithCredentialsInUrl()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			ProcessStartInfo startInfo = new ProcessStartInfo("hg", "serve -a 127.0.0.1 -p " + port);
			startInfo.WorkingDirectory = repository.Source;
			startInfo.UseShellExecute = false;
			startInfo.RedirectStandardOutput = true;
			Process server = Process.Start(startInfo);
			string clone = null;
			try
			{
				for (int attempt = 0; attempt < 100 && !Connects(port); attempt++)
				{
					Thread.Sleep(100);
				}
				AuthenticationToken served = Initialize("http://127.0.0.1:" + port + "/", "ann", null, "se/cr@t");
				clone = served.RepositoryPath;
				Assert.Equal("http://ann:se%2Fcr%40t@127.0.0.1:" + port + "/", served.Connection);
				Assert.Equal(4, plugIn.RetrieveRevisions(served, "", true, null).Count);
			}
			finally
			{
				server.Kill();
				if (clone != null)
				{
					Directory.Delete(clone, true);
				}
			}
		}

		private static bool Connects(int port)
		{
			try
			{
				new TcpClient("127.0.0.1", port).Close();
				return true;
			}
			catch (SocketException)
			{
				return false;
			}
		}

		[Fact]
		public void RetrieveFolders_GivesPseudoRootTopLevelAndSubFolders()
		{
			VersionControlFolder root = Assert.Single(plugIn.RetrieveFolders(token, ""));
			Assert.Equal("/", root.FolderKey);
			Assert.Equal("repo_" + repository.Id + "/", root.Name);
			Assert.Equal(new[] { "src" }, plugIn.RetrieveFolders(token, "/").Select(folder => folder.FolderKey));
			Assert.Equal(new[] { "src/lib" }, plugIn.RetrieveFolders(token, "src").Select(folder => folder.FolderKey));
			Assert.Throws<VersionControlArtifactNotFoundException>(() => plugIn.RetrieveFolders(token, "../x"));
		}

		[Fact]
		public void RetrieveFolders_OfRootPullsNewCommits()
		{
			string source = repository.Source + "_pull";
			RepositoryFixture.Hg(repository.Source, "clone", ".", source);
			object pulling = Initialize("file://" + source, "anonymous", null);
			Directory.CreateDirectory(Path.Combine(source, "docs"));
			File.WriteAllText(Path.Combine(source, "docs", "d.txt"), "d\n");
			RepositoryFixture.Commit(source, "Eve", "2026-05-05", "docs", "add");
			Assert.Equal(new[] { "docs", "src" }, plugIn.RetrieveFolders(pulling, "/").Select(folder => folder.Name).OrderBy(name => name));
			Directory.Delete(source, true);
		}

		[Fact]
		public void RetrieveFolder_ParentAndFolderOfFile()
		{
			Assert.Equal("lib", plugIn.RetrieveFolder(token, "/src/lib").Name);
			Assert.Equal("src", plugIn.RetrieveParentFolderKey(token, "src/lib"));
			Assert.Equal("", plugIn.RetrieveParentFolderKey(token, "/"));
			VersionControlFolder folder = plugIn.RetrieveFolderByFile(token, "/src/lib/l.cs");
			Assert.Equal("src/lib", folder.FolderKey);
			Assert.Equal("lib", folder.Name);
		}

		[Fact]
		public void RetrieveFilesByFolder_FiltersAndSorts()
		{
			Assert.Equal(new[] { "big.txt", "notes.txt" }, plugIn.RetrieveFilesByFolder(token, "/", "", true, null).Select(file => file.Name));
			Assert.Equal(new[] { "notes.txt", "big.txt" }, plugIn.RetrieveFilesByFolder(token, "", "Size", true, null).Select(file => file.Name));
			Assert.Equal("big.txt", Assert.Single(plugIn.RetrieveFilesByFolder(token, "", "", true, Filter("Author", "Ann"))).Name);
			Assert.Equal("big.txt", Assert.Single(plugIn.RetrieveFilesByFolder(token, "", "", true, Filter("Size", 100))).Name);
			DateRange range = new DateRange { StartDate = new DateTime(2026, 3, 1), EndDate = new DateTime(2026, 5, 1) };
			Assert.Equal("notes.txt", Assert.Single(plugIn.RetrieveFilesByFolder(token, "", "", true, Filter("LastUpdated", range))).Name);
			VersionControlFile a = Assert.Single(plugIn.RetrieveFilesByFolder(token, "src", "", true, null));
			Assert.Equal(new object[] { "src/a.cs", 8, "Bob" }, new object[] { a.FileKey, a.Size, a.Author });
			//A key with a space comes unescaped, so it can be passed back
			string spaced = plugIn.RetrieveFilesByFolder(token, "src/lib", "Name", true, null)[0].FileKey;
			Assert.Equal("src/lib/a b.bin", spaced);
			Assert.Equal("Dee", plugIn.RetrieveFile(token, spaced).Author);
		}

		[Fact]
		public void RetrieveFile_GivesLastAuthorAndShortRevision()
		{
			VersionControlFile file = plugIn.RetrieveFile(token, "src/a.cs");
			Assert.Equal(new object[] { "src/a.cs", "a.cs", 8, "Bob" }, new object[] { file.FileKey, file.Name, file.Size, file.Author });
			Assert.Equal(repository.Hashes[1], file.RevisionKey);
			Assert.Equal(repository.Hashes[1].Substring(0, 12), file.Revision);
		}

		[Fact]
		public void OpenFile_GivesCurrentOrOlderText()
		{
			foreach (var expected in new[] { new { Revision = (string)null, Text = "one two\n" }, new { Revision = repository.Hashes[0], Text = "one\n" } })
			{
				VersionControlFileStream stream = plugIn.OpenFile(token, "src/a.cs", expected.Revision);
				Assert.Equal(expected.Text, new StreamReader(stream.DataStream).ReadToEnd());
				plugIn.CloseFile(stream);
			}
			MemoryStream binary = new MemoryStream();
			plugIn.OpenFile(token, "src/lib/a b.bin", null).DataStream.CopyTo(binary);
			Assert.Equal(RepositoryFixture.Binary, binary.ToArray());
		}

		[Fact]
		public void RetrieveRevisions_NewestFirstFilteredAndSorted()
		{
			Assert.Equal(repository.Hashes.Reverse(), plugIn.RetrieveRevisions(token, "", true, null).Select(revision => revision.RevisionKey));
			Assert.Equal(new[] { "Ann", "Bob", "Cy", "Dee" }, plugIn.RetrieveRevisions(token, "Author", true, null).Select(revision => revision.Author));
			Assert.Equal("Bob", Assert.Single(plugIn.RetrieveRevisions(token, "", true, Filter("Message", "fix"))).Author);
			DateRange range = new DateRange { StartDate = new DateTime(2026, 2, 1), EndDate = new DateTime(2026, 3, 1) };
			Assert.Equal("Bob", Assert.Single(plugIn.RetrieveRevisions(token, "", true, Filter("UpdateDate", range))).Author);
			Assert.Empty(plugIn.RetrieveRevisions(token, "", true, Filter("ContentChanged", "N")));
			Assert.Equal(4, plugIn.RetrieveRevisions(token, "", true, Filter("ContentChanged", "Y")).Count);
		}

		[Fact]
		public void RetrieveRevisionsForFile_GivesTheFileHistory()
		{
			Assert.Equal(new[] { "Bob", "Ann" }, plugIn.RetrieveRevisionsForFile(token, "src/a.cs", "", true, null).Select(revision => revision.Author));
		}

		[Fact]
		public void RetrieveRevision_ByFullOrShortHash()
		{
			Assert.Equal("remove old [RQ:123]", plugIn.RetrieveRevision(token, repository.Hashes[2]).Message);
			Assert.Equal(repository.Hashes[2], plugIn.RetrieveRevision(token, repository.Hashes[2].Substring(0, 12)).RevisionKey);
		}

		[Fact]
		public void UnknownRevision_IsNotFound()
		{
			Assert.Throws<VersionControlArtifactNotFoundException>(() => plugIn.RetrieveRevision(token, "deadbeef"));
			Assert.Throws<VersionControlArtifactNotFoundException>(() => plugIn.RetrieveFilesForRevision(token, "deadbeef", "", true, null));
			Assert.Null(plugIn.RetrieveAssociationsForRevision(token, "deadbeef"));
		}

		[Fact]
		public void RetrieveFilesForRevision_GivesActionsAndTheRevisionsAuthor()
		{
			List<VersionControlFile> added = plugIn.RetrieveFilesForRevision(token, repository.Hashes[0], "Name", false, Filter("Action", "Add"));
			Assert.Equal(new[] { "old.txt", "l.cs", "big.txt", "a.cs" }, added.Select(file => file.Name));
			Assert.All(added, file => Assert.Equal("Ann", file.Author));
			VersionControlFile modified = Assert.Single(plugIn.RetrieveFilesForRevision(token, repository.Hashes[1], "", true, null));
			Assert.Equal(VersionControlFile.VersionControlActionEnum.Modify, modified.Action);
			VersionControlFile removed = Assert.Single(plugIn.RetrieveFilesForRevision(token, repository.Hashes[2], "", true, null));
			Assert.Equal(new object[] { "old.txt", VersionControlFile.VersionControlActionEnum.Delete, 0, "Cy" }, new object[] { removed.FileKey, removed.Action, removed.Size, removed.Author });
		}

		[Fact]
		public void RetrieveRevisionsForArtifact_MatchesLeadingZerosOnly()
		{
			Assert.Equal(new[] { repository.Hashes[1], repository.Hashes[0] }, plugIn.RetrieveRevisionsForArtifact(token, "RQ", 12).Select(revision => revision.RevisionKey));
		}

		[Fact]
		public void RetrieveAssociationsForRevision_GivesTokensAsWritten()
		{
			List<VersionControlRevisionAssociation> associations = plugIn.RetrieveAssociationsForRevision(token, repository.Hashes[1]);
			Assert.Equal(new[] { "RQ:12", "tk:5" }, associations.Select(association => association.ArtifactTypePrefix + ":" + association.ArtifactId));
			Assert.Empty(plugIn.RetrieveAssociationsForRevision(token, repository.Hashes[3]));
		}

		[Fact]
		public void Calls_RefuseNullOrForeignToken()
		{
			Assert.Throws<VersionControlAuthenticationException>(() => plugIn.RetrieveRevisions(null, "", true, null));
			Assert.Throws<VersionControlAuthenticationException>(() => plugIn.RetrieveFolders("token", ""));
		}
	}
}
