using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;

using Branonor.SpiraTest.PlugIns;
using Branonor.SpiraTeam.PlugIns.VersionControl.MercurialProvider;

namespace Example
{
	/// <summary>
	/// Does the host's part: loads the plug-in, initializes it and makes the one call that the command names
	/// </summary>
	public static class Program
	{
		private const string USAGE = "Usage: [--hg-path DIR] CONNECTION USER PASSWORD COMMAND [ARGS] [sort=PROPERTY[:desc]] [PROPERTY=VALUE ...]\n" +
			"Commands: folders [KEY], folder KEY, parent KEY, folder-of FILEKEY, files [KEY], file FILEKEY, open FILEKEY [REVISION],\n" +
			"revisions, file-revisions FILEKEY, revision REVISION, revision-files REVISION, artifact PREFIX ID, associations REVISION";

		/// <summary>
		/// Runs the command line
		/// </summary>
		/// <param name="args">The command line</param>
		/// <returns>0 on success, 1 when the plug-in failed, 2 for a wrong command line</returns>
		public static int Main(string[] args)
		{
			List<string> words = args.ToList();
			string hgPath = null;
			if (words.Count > 1 && words[0] == "--hg-path")
			{
				hgPath = words[1];
				words.RemoveRange(0, 2);
			}

			//Split the arguments after the command into plain ones, the sort and the filters
			List<string> plain = new List<string>();
			string sortProperty = "";
			bool sortAscending = true;
			Hashtable filters = null;
			try
			{
				foreach (string word in words.Skip(4))
				{
					int equals = word.IndexOf('=');
					string property = equals > 0 ? word.Substring(0, equals) : null;
					string value = equals > 0 ? word.Substring(equals + 1) : null;
					if (property == "sort")
					{
						sortProperty = value.Split(':')[0];
						sortAscending = !value.EndsWith(":desc");
					}
					else if (new[] { "Name", "Author", "Revision", "Action", "Message", "ContentChanged", "PropertiesChanged", "Size", "LastUpdated", "UpdateDate" }.Contains(property))
					{
						//Size is a number, the dates a range FROM..TO whose either side may be empty, the rest text
						string[] dates = value.Split(new[] { ".." }, StringSplitOptions.None);
						filters = filters ?? new Hashtable();
						filters[property] = property == "Size" ? int.Parse(value)
							: property == "LastUpdated" || property == "UpdateDate" ? new DateRange { StartDate = ParseDate(dates[0]), EndDate = ParseDate(dates[1]) }
							: (object)value;
					}
					else
					{
						plain.Add(word);
					}
				}
			}
			catch (Exception)
			{
				return Usage();
			}
			string[] commands = { "folders", "folder", "parent", "folder-of", "files", "file", "open", "revisions", "file-revisions", "revision", "revision-files", "artifact", "associations" };
			int artifactId = 0;
			if (words.Count < 4 || !commands.Contains(words[3]) || (words[3] == "artifact" && (plain.Count < 2 || !int.TryParse(plain[1], out artifactId)))
				|| (plain.Count == 0 && !new[] { "folders", "files", "revisions" }.Contains(words[3])))
			{
				return Usage();
			}
			string key = plain.FirstOrDefault() ?? "";

			IVersionControlPlugIn plugIn = new MercurialVersionControlPlugIn();
			try
			{
				EventLog eventLog = new EventLog("Application", ".", "MercurialExample");
				object token = plugIn.Initialize(words[0], new NetworkCredential(words[1], words[2]), new Dictionary<string, string>(), eventLog, hgPath, null, null, null, null);
				switch (words[3])
				{
					case "folders":
						Print(plugIn.RetrieveFolders(token, key));
						break;
					case "folder":
						Print(plugIn.RetrieveFolder(token, key));
						break;
					case "parent":
						Console.WriteLine(plugIn.RetrieveParentFolderKey(token, key));
						break;
					case "folder-of":
						Print(plugIn.RetrieveFolderByFile(token, key));
						break;
					case "files":
						Print(plugIn.RetrieveFilesByFolder(token, key, sortProperty, sortAscending, filters));
						break;
					case "file":
						Print(plugIn.RetrieveFile(token, key));
						break;
					case "open":
						VersionControlFileStream stream = plugIn.OpenFile(token, key, plain.Count > 1 ? plain[1] : null);
						stream.DataStream.CopyTo(Console.OpenStandardOutput());
						plugIn.CloseFile(stream);
						break;
					case "revisions":
						Print(plugIn.RetrieveRevisions(token, sortProperty, sortAscending, filters));
						break;
					case "file-revisions":
						Print(plugIn.RetrieveRevisionsForFile(token, key, sortProperty, sortAscending, filters));
						break;
					case "revision":
						Print(plugIn.RetrieveRevision(token, key));
						break;
					case "revision-files":
						Print(plugIn.RetrieveFilesForRevision(token, key, sortProperty, sortAscending, filters));
						break;
					case "artifact":
						Print(plugIn.RetrieveRevisionsForArtifact(token, key, artifactId));
						break;
					case "associations":
						Print(plugIn.RetrieveAssociationsForRevision(token, key));
						break;
				}
				return 0;
			}
			catch (Exception exception)
			{
				Console.WriteLine(exception.GetType().Name + ": " + exception.Message);
				return 1;
			}
		}

		/// <summary>
		/// Prints every field of a result, or of each result of a list, one a line
		/// </summary>
		private static void Print(object result)
		{
			if (result == null)
			{
				Console.WriteLine("(no result: null)");
			}
			else if (result is IEnumerable)
			{
				foreach (object item in (IEnumerable)result)
				{
					Print(item);
				}
			}
			else
			{
				Console.WriteLine(String.Join("\t", result.GetType().GetProperties().Select(property => property.Name + "=" + property.GetValue(result))));
			}
		}

		private static DateTime? ParseDate(string text)
		{
			return text == "" ? (DateTime?)null : DateTime.Parse(text);
		}

		private static int Usage()
		{
			Console.Error.WriteLine(USAGE);
			return 2;
		}
	}
}
