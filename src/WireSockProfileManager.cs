/*
 * Keeps WireSock profiles as files in one directory. It lists profile names from files ending in
 * .conf or .dapi, and resolves each name to a path using the extension that EncryptionEnabled
 * selects. Load refreshes the sorted Profiles list and raises ProfileListChangedEvent.
 * ProfileExists and DuplicateProfile read that cached list, so Load should run first. Import,
 * save, rename, remove and duplicate act on files through GetProfilePath, with WireSockProfile
 * parsing and writing content, and EncryptDecryptProfiles converts files between the two formats.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WireSock.Core.Native;

namespace WireSock.Core
{
	/// <summary>
	/// WireSock Manager class for interfacing with WireSock Profiles  
	/// </summary>
	public class WireSockProfileManager
	{
		/// <summary>
		/// Only Load raises this, so changes made on disk by the other methods are not announced.
		/// </summary>
		public event ProfileListChangedEvent ProfileListChangedEvent;


		private const string ProfileExtension = ".conf";
		private const string ProfileExtensionEncrypted = ".dapi";
		/// <summary>
		/// With the default constructor this is empty, so Directory.Exists reports false and
		/// Path.Combine yields a bare file name resolved against the working directory.
		/// </summary>
		private readonly string _profileDirectory;

		/// <summary>
		/// default constructor
		/// </summary>
		public WireSockProfileManager()
		{
			_profileDirectory = string.Empty;
		}

		//custom constructor
		public WireSockProfileManager(string profileDirectory)
		{
			_profileDirectory = profileDirectory;
		}

		/// <summary>
		/// Picks the extension for every path GetProfilePath builds; changing it converts no files.
		/// </summary>
		public bool EncryptionEnabled { get; set; }

		public string GetCurrentProfileExtension()
		{
			if (!EncryptionEnabled)
			{
				return ProfileExtension;
			}

			return ProfileExtensionEncrypted;
		}

		/// <summary>
		/// Lazy: the directory is read only on enumeration. Matching is case-sensitive and accepts
		/// both extensions, so a name stored as both .conf and .dapi is yielded twice.
		/// </summary>
		private IEnumerable<string> GetProfiles()
		{
			if (!Directory.Exists(_profileDirectory))
			{
				yield break;
			}

			var arrFiles = Directory.GetFiles(_profileDirectory);

			foreach (var file in arrFiles)
			{
				if (file.EndsWith(ProfileExtension) || file.EndsWith(ProfileExtensionEncrypted))
				{
					var fileName = Path.GetFileNameWithoutExtension(file);
					// Skip backup files
					if (!fileName.StartsWith("~"))
					{
						yield return fileName;
					}
				}
			}
		}



		public List<string> Load()
		{
			Profiles = GetProfiles().ToList();

			// sort them alphanumerically
			Profiles.Sort();

			OnProfileListChangedEvent();
			return Profiles;
		}

		public List<string> Profiles { get; private set; }

		protected virtual void OnProfileListChangedEvent()
		{
			ProfileListChangedEvent?.Invoke();
		}

		public string GetProfilePath(string profileName)
		{
			return Path.Combine(_profileDirectory, profileName + GetCurrentProfileExtension());
		}

		/// <summary>
		/// Removes only the file with the current extension and throws FileNotFoundException if it
		/// is missing.
		/// </summary>
		public void RemoveProfile(string strProfileName)
		{
			var strProfilePath = GetProfilePath(strProfileName);

			if (!File.Exists(strProfilePath))
			{
				throw new FileNotFoundException("Profile file not found", strProfilePath);
			}

			File.Delete(strProfilePath);
		}

		/// <summary>
		/// Name comes from the source file name. If LoadFromFile throws, nothing is copied; the
		/// stored file is the raw source bytes. File.Copy does not overwrite, so an existing name
		/// throws.
		/// </summary>
		public void ImportProfileFromFile(string strFullPathToProfile)
		{
			var strProfileName = Path.GetFileNameWithoutExtension(strFullPathToProfile);
			var wr = new WireSockProfile { ProfileName = strProfileName };

			// Validate the profile body
			wr.LoadFromFile(strFullPathToProfile);

			var strNewProfilePath = GetProfilePath(strProfileName);

			// Should copy to WireSock profiles directory, encrypted when encryption is enabled
			if (EncryptionEnabled)
			{
				EncryptedFile.WriteAllBytes(strNewProfilePath, File.ReadAllBytes(strFullPathToProfile));
			}
			else
			{
				File.Copy(strFullPathToProfile, strNewProfilePath);
			}
		}

		/// <summary>
		/// Unlike ImportProfileFromFile, the body is parsed and re-serialized through SaveToFile.
		/// </summary>
		public void ImportProfileFromString(string profileName, string profileBody)
		{
			var strProfilePath = GetProfilePath(profileName);

			var wr = new WireSockProfile { ProfileName = profileName };

			wr.LoadFromString(profileBody);
			wr.SaveToFile(strProfilePath);
		}

		/// <summary>
		/// Reads the cached list, ignoring case; Profiles is null until Load runs.
		/// </summary>
		public bool ProfileExists(string strProfileName)
		{
			return Profiles.Any(p => p.Equals(strProfileName, StringComparison.InvariantCultureIgnoreCase));
		}

		/// <summary>
		/// Strips a trailing (n), then uses one more than the highest (n) among cached names
		/// starting with that base. Example: Home(2) gives base Home; with Home(2) and Home(3)
		/// listed, Home(2)'s file is copied to Home(4). Any name with the prefix counts, so
		/// Homework(7) would give 8.
		/// </summary>
		public bool DuplicateProfile(string currentProfileName)
		{
			var oldName = currentProfileName;
			// Needs at least one character between the brackets that parses as int; otherwise the
			// full name stays the base.
			if (currentProfileName.Length > 3 &&
			    currentProfileName.EndsWith(')'))
			{
				var indexOfOpeningBracket = currentProfileName.LastIndexOf('(');
				if (indexOfOpeningBracket > -1 &&
				    indexOfOpeningBracket < currentProfileName.Length &&
				    indexOfOpeningBracket <= currentProfileName.Length - 3 &&
				    int.TryParse(currentProfileName.Substring(indexOfOpeningBracket + 1, currentProfileName.Length - indexOfOpeningBracket - 2), out _))
				{
					oldName = currentProfileName.Substring(0, indexOfOpeningBracket);
				}
			}

			// With Profiles null the counter stays 1, so Work becomes Work(1).
			var profileNames = Profiles?.Where(p => p.StartsWith(oldName));

			var counter = 1;
			if (profileNames != null)
			{
				foreach (var p in profileNames)
				{
					var indexOfOpeningBracket = p.LastIndexOf('(');
					if (indexOfOpeningBracket > -1 &&
					    indexOfOpeningBracket < p.Length &&
					    indexOfOpeningBracket <= p.Length - 3 &&
					    int.TryParse(p.Substring(indexOfOpeningBracket + 1, p.Length - indexOfOpeningBracket - 2), out var number))
					{
						if (number >= counter)
						{
							counter = number + 1;
						}
					}
				}
			}

			var newName = $"{oldName}({counter})";
			var success = false;
			var strProfilePath = GetProfilePath(currentProfileName);
			// GetDirectoryName returns empty, not null, for a bare file name, so the copy still
			// runs; File.Copy throws if the target exists.
			if (Path.GetDirectoryName(strProfilePath) != null)
			{
				var newProfilePath = GetProfilePath(newName);
				File.Copy(strProfilePath, newProfilePath);
				success = true;
			}

			return success;
		}

		/// <summary>
		/// File.Move throws when the new name is taken; Profiles is not updated.
		/// </summary>
		public void RenameProfile(string strProfileName, string newProfileName)
		{
			var strProfilePath = GetProfilePath(strProfileName);
			var strNewProfilePath = GetProfilePath(newProfileName);

			File.Move(strProfilePath, strNewProfilePath);
		}

		public WireSockProfile LoadProfile(string profileName)
		{
			return LoadProfileFromFile(profileName, GetProfilePath(profileName));
		}

		public WireSockProfile LoadProfileFromFile(string profileName, string fileName)
		{
			var wr = new WireSockProfile {ProfileName = profileName};

			wr.LoadFromFile(fileName);
			return wr;
		}

		public string LoadProfileToString(string profileName)
		{
			return WireSockProfile.LoadToString(GetProfilePath(profileName));
		}

		public WireSockProfile LoadProfileFromString(string profileName, string profileBody)
		{
			var wr = new WireSockProfile {ProfileName = profileName};

			wr.LoadFromString(profileBody);
			return wr;
		}

		public void SaveProfileToFile(WireSockProfile wr, string fileName)
		{
			wr.SaveToFile(fileName);
		}

		public void SaveProfileToFile(WireSockProfile wr)
		{
			wr.SaveToFile(GetProfilePath(wr.ProfileName));
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="wr">WireSockProfile wr</param>
		public void SaveProfile(WireSockProfile wr)
		{
			SaveProfileToFile(wr);
		}

		/// <summary>
		/// Converts using the fixed extensions whatever EncryptionEnabled says, including ~ backup
		/// files. Each new file is written before the old one is deleted, so a failed write keeps
		/// the original; Profiles is not refreshed.
		/// </summary>
		public void EncryptDecryptProfiles(bool encrypt)
		{
			if (!Directory.Exists(_profileDirectory))
			{
				return;
			}

			var files = Directory.GetFiles(_profileDirectory);
			// A profile that fails keeps its old file while the others go on; the first failure is
			// thrown at the end.
			Exception failure = null;
			if (encrypt)
			{
				foreach (var file in files)
				{
					if (file.EndsWith(ProfileExtension))
					{
						var fileName = Path.GetFileNameWithoutExtension(file);
						try
						{
							var bytes = File.ReadAllBytes(file);
							EncryptedFile.WriteAllBytes(Path.Combine(_profileDirectory, fileName + ProfileExtensionEncrypted), bytes);
							File.Delete(file);
						}
						catch (Exception e)
						{
							failure ??= e;
						}
					}
				}
			}
			else
			{
				foreach (var file in files)
				{
					if (file.EndsWith(ProfileExtensionEncrypted))
					{
						var fileName = Path.GetFileNameWithoutExtension(file);
						try
						{
							var bytes = EncryptedFile.ReadAllBytes(file);
							File.WriteAllBytes(Path.Combine(_profileDirectory, fileName + ProfileExtension), bytes);
							File.Delete(file);
						}
						catch (Exception e)
						{
							failure ??= e;
						}
					}
				}
			}

			if (failure != null)
			{
				throw failure;
			}
		}
	}
}
