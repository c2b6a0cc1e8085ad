// Stand-in for the CredentialManagement package (a wrapper over the Windows credential store),
// which no package registry serves: the members the PreProcessor calls. Each Target's
// Username and Password are kept in a file under the user's profile
// (.credentials/<target>); unset ones read as "".
using System;
using System.IO;

namespace CredentialManagement
{
	public enum PersistanceType
	{
		Session = 1,
		LocalComputer = 2,
		Enterprise = 3
	}

	public class Credential
	{
		public Credential()
		{
			Username = "";
			Password = "";
		}

		public string Target { get; set; }

		public string Username { get; set; }

		public string Password { get; set; }

		public PersistanceType PersistanceType { get; set; }

		private string StoreFile
		{
			get
			{
				string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
				return Path.Combine(Path.Combine(home, ".credentials"), Target);
			}
		}

		public bool Save()
		{
			Directory.CreateDirectory(Path.GetDirectoryName(StoreFile));
			File.WriteAllLines(StoreFile, new string[] { Username ?? "", Password ?? "" });
			return true;
		}

		public bool Load()
		{
			if (!File.Exists(StoreFile))
			{
				return false;
			}
			string[] lines = File.ReadAllLines(StoreFile);
			Username = lines.Length > 0 ? lines[0] : "";
			Password = lines.Length > 1 ? lines[1] : "";
			return true;
		}
	}
}
