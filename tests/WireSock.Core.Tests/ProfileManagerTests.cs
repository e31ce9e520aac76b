using System;
using System.IO;
using System.Linq;
using System.Text;

namespace WireSock.Core.Tests
{
	public class ProfileManagerTests : IDisposable
	{
		public const string Body = "[Interface]\nPrivateKey = cHJpdmF0ZQ==\nAddress = 10.8.0.2/32\n\n[Peer]\n# the server\nPublicKey = cHVibGlj\nAllowedIPs = 0.0.0.0/0\nEndpoint = vpn.example.com:51820\n";

		private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
		private readonly WireSockProfileManager _manager;

		public ProfileManagerTests()
		{
			_manager = new WireSockProfileManager(_folder);
		}

		public void Dispose()
		{
			Directory.Delete(_folder, true);
		}

		private string PathOf(string file) => Path.Combine(_folder, file);

		[Fact]
		public void LoadListsProfilesSortedAndRaisesTheEvent()
		{
			foreach (var file in new[] { "Work.conf", "Home.dapi", "~Home.conf", "notes.txt" })
			{
				File.WriteAllText(PathOf(file), Body);
			}

			var raised = 0;
			_manager.ProfileListChangedEvent += () => raised++;

			Assert.Equal(new[] { "Home", "Work" }, _manager.Load());
			Assert.Equal(1, raised);
			Assert.True(_manager.ProfileExists("work"));
			Assert.False(_manager.ProfileExists("notes"));
		}

		[Fact]
		public void ImportCopiesAFileAndWritesABody()
		{
			var source = Path.Combine(Directory.CreateDirectory(PathOf("import")).FullName, "Office.conf");
			File.WriteAllText(source, Body);

			_manager.ImportProfileFromFile(source);
			_manager.ImportProfileFromString("Home", Body);

			Assert.Equal(Body, File.ReadAllText(PathOf("Office.conf")));
			Assert.Equal("vpn.example.com:51820", _manager.LoadProfile("Home").Endpoint);
		}

		[Theory]
		[InlineData("[Interface]\nPrivateKey = k\nAddress = a\n[Peer]\nPublicKey = p\nAllowedIPs = 0.0.0.0/0\n")]
		[InlineData("[Interface]\nPrivateKey = k\nAddress = a\nUnknown = 1\n[Peer]\nPublicKey = p\nAllowedIPs = 0.0.0.0/0\nEndpoint = e:1\n")]
		[InlineData("PrivateKey = k\n[Interface]\nAddress = a\n[Peer]\nPublicKey = p\nAllowedIPs = 0.0.0.0/0\nEndpoint = e:1\n")]
		[InlineData("[Interface]\nPrivateKey = k\nAddress = a\n[Peer]\nPublicKey = p\nAllowedIPs = 0.0.0.0/0\nEndpoint e:1\n")]
		public void AnInvalidBodyIsRefusedAndNothingIsWritten(string body)
		{
			var source = PathOf("Bad.txt");
			File.WriteAllText(source, body);

			Assert.Throws<FormatException>(() => _manager.ImportProfileFromString("Bad", body));
			Assert.Throws<FormatException>(() => _manager.ImportProfileFromFile(source));
			Assert.Empty(_manager.Load());
		}

		[Fact]
		public void ReadFillsEveryFieldFromItsKey()
		{
			// Each key's value is the name of the property it must fill.
			const string body = "[interface]\nprivatekey = PrivateKey\nAddress = Address\nDNS = Dns\nMTU = Mtu\nListenPort = ListenPort\n" +
			                    "ScriptExecTimeout = ScriptExecTimeout\nPreUp = PreUpScript\nPostUp = PostUpScript\nPreDown = PreDownScript\n" +
			                    "PostDown = PostDownScript\nJc = Jc\nJmin = Jmin\nJmax = Jmax\nJd = Jd\nId = Id\nIp = Ip\nIb = Ib\nS1 = S1\n" +
			                    "S2 = S2\nS3 = S3\nS4 = S4\nH1 = H1\nH2 = H2\nH3 = H3\nH4 = H4\nBypassLanTraffic = BypassLanTraffic\n" +
			                    "[Peer]\nPublicKey = PeerKey\nPresharedKey = PresharedKey\nAllowedIPs = AllowedIPs\nEndpoint = Endpoint\n" +
			                    "PersistentKeepalive = PersistentKeepAlive\nAllowedApps = AllowedApps\nDisallowedIPs = DisallowedIPs\n" +
			                    "DisallowedApps = DisallowedApps\nSocks5Proxy = Socks5Proxy\nSocks5ProxyUsername = Socks5ProxyUsername\n" +
			                    "Socks5ProxyPassword = Socks5ProxyPassword\nSocks5ProxyAllTraffic = Socks5ProxyAllTraffic\n";
			File.WriteAllText(PathOf("All.conf"), body);

			foreach (var profile in new[] { _manager.LoadProfile("All"), _manager.LoadProfileFromFile("All", PathOf("All.conf")), _manager.LoadProfileFromString("All", body) })
			{
				Assert.Equal("All", profile.ProfileName);
				foreach (var property in typeof(WireSockProfile).GetProperties().Where(p => p.Name != nameof(WireSockProfile.ProfileName)))
				{
					Assert.Equal(property.Name, property.GetValue(profile));
				}
			}

			Assert.Equal(body, _manager.LoadProfileToString("All"));
		}

		[Fact]
		public void SaveWritesAConfigThatReadsBack()
		{
			var profile = _manager.LoadProfileFromString("Home", Body);
			profile.Dns = "1.1.1.1";
			profile.Socks5Proxy = "proxy:1080";

			_manager.SaveProfile(profile);
			_manager.SaveProfileToFile(profile, PathOf("Copy.conf"));

			foreach (var saved in new[] { _manager.LoadProfile("Home"), _manager.LoadProfile("Copy") })
			{
				Assert.Equal(("cHJpdmF0ZQ==", "10.8.0.2/32", "1.1.1.1", "cHVibGlj", "0.0.0.0/0", "vpn.example.com:51820", "proxy:1080", null),
					(saved.PrivateKey, saved.Address, saved.Dns, saved.PeerKey, saved.AllowedIPs, saved.Endpoint, saved.Socks5Proxy, saved.Mtu));
			}
		}

		[Fact]
		public void RenameDuplicateAndRemove()
		{
			_manager.ImportProfileFromString("Home", Body);

			_manager.RenameProfile("Home", "Flat");
			_manager.Load();
			Assert.True(_manager.DuplicateProfile("Flat"));
			_manager.Load();
			Assert.True(_manager.DuplicateProfile("Flat"));
			_manager.Load();
			Assert.True(_manager.DuplicateProfile("Flat(1)"));
			Assert.Equal(new[] { "Flat", "Flat(1)", "Flat(2)", "Flat(3)" }, _manager.Load());

			_manager.RemoveProfile("Flat(2)");
			Assert.Equal(new[] { "Flat", "Flat(1)", "Flat(3)" }, _manager.Load());
			Assert.Throws<FileNotFoundException>(() => _manager.RemoveProfile("Flat(2)"));
		}

		[Fact]
		public void EncryptedProfilesAreNotTextAndWorkLikePlainOnes()
		{
			_manager.ImportProfileFromString("Home", Body);
			var text = File.ReadAllText(PathOf("Home.conf"));

			_manager.EncryptDecryptProfiles(true);
			Assert.False(File.Exists(PathOf("Home.conf")));
			Assert.DoesNotContain("PrivateKey", Encoding.UTF8.GetString(File.ReadAllBytes(PathOf("Home.dapi"))));

			_manager.EncryptionEnabled = true;
			Assert.Equal(new[] { "Home" }, _manager.Load());
			var profile = _manager.LoadProfile("Home");
			profile.ProfileName = "Work";
			_manager.SaveProfile(profile);
			Assert.Equal(text, _manager.LoadProfileToString("Work"));
			_manager.RemoveProfile("Work");
			var source = Path.Combine(Directory.CreateDirectory(PathOf("import")).FullName, "Office.conf");
			File.WriteAllText(source, Body);
			_manager.ImportProfileFromFile(source);
			Assert.Equal(Body, _manager.LoadProfileToString("Office"));

			_manager.EncryptDecryptProfiles(false);
			Assert.Equal(text, File.ReadAllText(PathOf("Home.conf")));
			Assert.False(File.Exists(PathOf("Home.dapi")));
		}
	}
}
