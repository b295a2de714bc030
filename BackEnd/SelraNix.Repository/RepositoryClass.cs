using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;

namespace SelraNix.Repository
{
	public interface IRepository
	{
		void Publish(string repId, IPropertyBag bag);
	}

	/// <summary>
	/// The engines' repository: the folder &lt;RepositoryPath&gt;\&lt;repId&gt; holds the files an
	/// engine runs on, &lt;repId&gt;.erplevel the ERP level last published for it. RepositoryPath is
	/// the host's appSetting, else Repository beside the program.
	/// </summary>
	public class RepositoryClass : IRepository
	{
		private const string CATEGORY = "Repository";
		private const string SCHEMA = "http://schemas.landetro.com/selranix/repository/";

		public RepositoryClass()
		{
		}

		private static string RootPath()
		{
			string root = ConfigurationManager.AppSettings["RepositoryPath"];
			if (root == null || root.Length == 0)
				root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Repository");
			return root;
		}

		/// <summary>
		/// Puts the bag's srcfolder in place as the repository's content for repId, records the
		/// bag's erpcounter as its ERP level, and hands the ERP level back as erplevel.
		/// </summary>
		public void Publish(string repId, IPropertyBag bag)
		{
			object val = null;
			bag.RemoteRead(SCHEMA + "srcfolder", ref val, null, 0, null);
			string srcfolder = (string)val;
			if (!Directory.Exists(srcfolder))
				throw new DirectoryNotFoundException("update folder not found: " + srcfolder);

			string root = RootPath();
			string target = Path.Combine(root, repId);
			string staging = target + ".new";
			Trace.WriteLine("Repository::Publish(" + repId + ") " + srcfolder + " -> " + target, CATEGORY);

			if (Directory.Exists(staging))
				Directory.Delete(staging, true);
			CopyFolder(srcfolder, staging);
			if (Directory.Exists(target))
				Directory.Delete(target, true);
			Directory.Move(staging, target);

			string levelfile = Path.Combine(root, repId + ".erplevel");
			try
			{
				bag.RemoteRead(SCHEMA + "erpcounter", ref val, null, 0, null);
				File.WriteAllText(levelfile, Convert.ToInt32(val).ToString());
			}
			catch (ArgumentException)
			{
				// no ERP in this update: the level recorded before stays
			}
			if (File.Exists(levelfile))
			{
				val = Int32.Parse(File.ReadAllText(levelfile).Trim());
				bag.Write(SCHEMA + "erplevel", ref val);
			}
		}

		private static void CopyFolder(string from, string to)
		{
			Directory.CreateDirectory(to);
			foreach (string file in Directory.GetFiles(from))
				File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
			foreach (string dir in Directory.GetDirectories(from))
				CopyFolder(dir, Path.Combine(to, Path.GetFileName(dir)));
		}
	}
}
