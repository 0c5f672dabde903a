//Stand-in for the Mercurial wrapper library (namespace Mercurial), which no package registry here serves:
//a small replacement that runs the real hg command line and parses what it prints.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace Mercurial
{
	/// <summary>
	/// Runs the hg executable
	/// </summary>
	public static class Client
	{
		private static string clientPath = null;

		/// <summary>
		/// Sets the folder that holds the hg executable; until then hg is looked up on the PATH
		/// </summary>
		/// <param name="path">The folder</param>
		public static void SetClientPath(string path)
		{
			clientPath = path;
		}

		/// <summary>
		/// Runs hg in a folder, each argument passed as one, and returns what it printed
		/// </summary>
		internal static string Execute(string workingDirectory, IEnumerable<string> arguments, int timeout)
		{
			ProcessStartInfo startInfo = new ProcessStartInfo(clientPath == null ? "hg" : Path.Combine(clientPath, "hg"));
			//Each argument is quoted, so spaces stay inside it; hg changes to the folder itself, since Mono cannot start
			//a process in a folder whose name holds a backslash
			startInfo.Arguments = String.Join(" ", new[] { "--noninteractive", "--cwd", workingDirectory }.Concat(arguments).Select(argument => "\"" + argument.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""));
			startInfo.UseShellExecute = false;
			startInfo.RedirectStandardOutput = true;
			startInfo.RedirectStandardError = true;
			startInfo.StandardOutputEncoding = Encoding.UTF8;
			startInfo.EnvironmentVariables["HGPLAIN"] = "1";
			startInfo.EnvironmentVariables["HGENCODING"] = "utf-8";
			using (Process process = Process.Start(startInfo))
			{
				var output = process.StandardOutput.ReadToEndAsync();
				var error = process.StandardError.ReadToEndAsync();
				if (!process.WaitForExit(timeout * 1000))
				{
					process.Kill();
					throw new TimeoutException("hg did not finish within " + timeout + " seconds");
				}
				process.WaitForExit();
				if (process.ExitCode != 0)
				{
					throw new InvalidOperationException("hg exited with code " + process.ExitCode + ": " + error.Result.Trim());
				}
				return output.Result;
			}
		}
	}

	/// <summary>
	/// The options shared by all hg commands
	/// </summary>
	public abstract class MercurialCommand
	{
		/// <summary>The arguments passed to hg after the command's own</summary>
		protected readonly List<string> arguments = new List<string>();

		/// <summary>Seconds before hg is stopped and the command fails</summary>
		public int Timeout { get; set; } = 60;

		/// <summary>Adds one argument for hg</summary>
		public void AddArgument(string argument)
		{
			arguments.Add(argument);
		}

		/// <summary>The whole command line after hg</summary>
		internal abstract IEnumerable<string> Arguments { get; }
	}

	/// <summary>
	/// hg clone
	/// </summary>
	public class CloneCommand : MercurialCommand
	{
		private bool update = false;

		/// <summary>The clone source, set by Repository.Clone</summary>
		internal string Source { get; set; }

		/// <summary>The clone destination, set by Repository.Clone</summary>
		internal string Destination { get; set; }

		/// <summary>Sets whether the working files are written after cloning</summary>
		public CloneCommand WithUpdate(bool value)
		{
			update = value;
			return this;
		}

		internal override IEnumerable<string> Arguments
		{
			get { return new[] { "clone" }.Concat(update ? new string[0] : new[] { "--noupdate" }).Concat(arguments).Concat(new[] { Source, Destination }); }
		}
	}

	/// <summary>
	/// hg pull
	/// </summary>
	public class PullCommand : MercurialCommand
	{
		/// <summary>Whether the working files are updated after pulling</summary>
		public bool Update { get; set; }

		internal override IEnumerable<string> Arguments
		{
			get { return new[] { "pull" }.Concat(Update ? new[] { "--update" } : new string[0]).Concat(arguments); }
		}
	}

	/// <summary>
	/// hg log
	/// </summary>
	public class LogCommand : MercurialCommand
	{
		/// <summary>The revisions to list; all when empty</summary>
		public List<RevSpec> Revisions { get; } = new List<RevSpec>();

		internal override IEnumerable<string> Arguments
		{
			get { return new[] { "log", "--style", "xml", "-v" }.Concat(Revisions.Select(revision => "-r" + revision)).Concat(arguments); }
		}
	}

	/// <summary>
	/// hg cat
	/// </summary>
	public class CatCommand : MercurialCommand
	{
		/// <summary>The files to print</summary>
		public List<string> Files { get; } = new List<string>();

		internal override IEnumerable<string> Arguments
		{
			get { return new[] { "cat" }.Concat(arguments).Concat(Files); }
		}
	}

	/// <summary>
	/// A revision specification, such as a hash
	/// </summary>
	public class RevSpec
	{
		private readonly string value;

		/// <summary>Creates the specification</summary>
		public RevSpec(string value)
		{
			this.value = value;
		}

		/// <summary>The specification as hg takes it</summary>
		public override string ToString()
		{
			return value;
		}
	}

	/// <summary>
	/// What a changeset did to a path
	/// </summary>
	public enum ChangesetPathActionType
	{
		Add,
		Modify,
		Remove
	}

	/// <summary>
	/// A path changed by a changeset
	/// </summary>
	public class ChangesetPathAction
	{
		/// <summary>The path, relative to the repository</summary>
		public string Path { get; set; }
		/// <summary>What the changeset did to it</summary>
		public ChangesetPathActionType Action { get; set; }
	}

	/// <summary>
	/// A changeset from the log
	/// </summary>
	public class Changeset
	{
		/// <summary>The full node hash</summary>
		public string Hash { get; set; }
		/// <summary>The name part of the author</summary>
		public string AuthorName { get; set; }
		/// <summary>When it was committed, in local time</summary>
		public DateTime Timestamp { get; set; }
		/// <summary>The commit message</summary>
		public string CommitMessage { get; set; }
		/// <summary>The paths it changed</summary>
		public List<ChangesetPathAction> PathActions { get; set; }
	}

	/// <summary>
	/// A repository in a local folder
	/// </summary>
	public class Repository
	{
		private readonly string path;

		/// <summary>Opens the repository in a folder</summary>
		public Repository(string path)
		{
			this.path = path;
		}

		/// <summary>Clones a repository into this folder</summary>
		public void Clone(string source, CloneCommand command)
		{
			command.Source = source;
			command.Destination = path;
			Execute(command);
		}

		/// <summary>Pulls from the default path</summary>
		public void Pull(PullCommand command)
		{
			Execute(command);
		}

		/// <summary>Lists changesets, newest first</summary>
		public IEnumerable<Changeset> Log(LogCommand command)
		{
			return XDocument.Parse(Execute(command)).Root.Elements("logentry").Select(entry => new Changeset
			{
				Hash = (string)entry.Attribute("node"),
				AuthorName = (string)entry.Element("author"),
				Timestamp = DateTimeOffset.Parse((string)entry.Element("date")).LocalDateTime,
				CommitMessage = (string)entry.Element("msg"),
				PathActions = entry.Elements("paths").Elements("path").Select(element => new ChangesetPathAction
				{
					Path = element.Value,
					Action = (string)element.Attribute("action") == "A" ? ChangesetPathActionType.Add : (string)element.Attribute("action") == "R" ? ChangesetPathActionType.Remove : ChangesetPathActionType.Modify
				}).ToList()
			}).ToList();
		}

		/// <summary>Returns the text of files at a revision</summary>
		public string Cat(CatCommand command)
		{
			return Execute(command);
		}

		private string Execute(MercurialCommand command)
		{
			return Client.Execute(path, command.Arguments, command.Timeout);
		}
	}
}
