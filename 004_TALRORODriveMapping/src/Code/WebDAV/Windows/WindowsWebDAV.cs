/*
 * Maps a WebDAV URL to a Windows drive letter and keeps Explorer's registry entries in step with
 * that mapping. A drive is mapped either as a persistent network drive or, in subst mode, as a
 * subst letter over the WebDAV UNC path. Each instance holds one URL and an optional extension
 * string, and every per-drive operation finds the drive's current letter by matching that URL
 * against the RemotePath values under HKCU\Network. ScanDrive rebuilds the list of managed drives
 * from that registry tree plus the live subst mappings, and the bulk operations walk that list
 * using fresh instances. Writes under HKLM are sent as pipe-joined REG commands through
 * RunCMDAsAdmin.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using System.Diagnostics;
using System.Security.Permissions;
using System.ServiceProcess;
using System.Reflection;
using System.Text.RegularExpressions;
using TALRORO.Common.Util;

namespace TALRORO.DriveMapping.Code.WebDAV.Windows
{
	/// <summary>
	/// Instance operations read _webDAVURL, so SetupWebDAVURL, or a direct field assignment inside
	/// the class, must run before Install, Uninstall, Repair, CheckDrive or OpenDrive.
	/// </summary>
	[PermissionSet(SecurityAction.LinkDemand, Name = "FullTrust")]
	[PermissionSet(SecurityAction.InheritanceDemand, Name="FullTrust")]
	public class WindowsWebDAV : IWebDAV
	{
		/// <summary>
		/// {0} is the drive letter and {1} the icon file path; MapDrive joins this with a second
		/// REG ADD using '|' and sends both in one RunCMDAsAdmin call.
		/// </summary>
		public const string AddIconForDrive = @"REG ADD ""HKLM\SOFTWARE\MICROSOFT\WINDOWS\CURRENTVERSION\EXPLORER\DRIVEICONS\{0}\defaulticon"" /v """" /d ""{1}"" /t REG_SZ /f";
		/// <summary>
		/// Removes the whole per-letter icon key; UninstallAll formats it only for letters whose
		/// key holds the marker subkey.
		/// </summary>
		public const string DeleteIconOfDrive = @"REG delete ""HKLM\SOFTWARE\MICROSOFT\WINDOWS\CURRENTVERSION\EXPLORER\DRIVEICONS\{0}"" /f";
		/// <summary>
		/// Label keys under HKCU, one per mount point; MapDrive, DeleteExpiredWebDAVReg,
		/// DeleteLabelInReg and ChangeLabelInReg all enumerate its subkeys.
		/// </summary>
		public const string DRIVELABELROOTKEY = @"SOFTWARE\MICROSOFT\WINDOWS\CURRENTVERSION\EXPLORER\MOUNTPOINTS2\";
		/// <summary>
		/// Per-letter icon keys, always read under HKLM.
		/// </summary>
		public const string ICONROOTKEY = @"SOFTWARE\MICROSOFT\WINDOWS\CURRENTVERSION\EXPLORER\DRIVEICONS\";
		static int maxFileSize = int.MaxValue;
		/// <summary>
		/// Static, so it is shared by every instance in the process; only the two-argument Install
		/// reads and sets it.
		/// </summary>
		static bool svcChecked = false; // CheckWebClientService only need to be called once

		public WindowsWebDAV()
		{
		}

		/// <summary>
		/// Matched against RemotePath values after Uri normalisation, so the stored text need not
		/// match byte for byte.
		/// </summary>
		string _webDAVURL;
		/// <summary>
		/// A non-subst MapDrive writes this as the ExtensionStr value of
		/// HKCU\Network\&lt;letter&gt;; ScanDrive reads the text before the first ';' back as the
		/// customer ID.
		/// </summary>
		string _extensionStr;

		public void SetupWebDAVURL(string webDavURL)
		{
			_webDAVURL = webDavURL;
		}

		public string GetWebDAVURL()
		{
			return _webDAVURL;
		}

		public void SetupExtensionStr(string extensionStr)
		{
			_extensionStr = extensionStr;
		}

		/// <summary>
		/// Install by Name without specifying drive letter
		/// </summary>
		/// <returns></returns>
		public bool Install(string name)
		{
			// '\0' makes MapDrive choose the first free letter from D onward.
			return Install(name, '\0');
		}

		public bool Install(string name, char driveLetter)
		{
			// CheckDrive returns '\0' when the URL has no reachable letter; any other character
			// means the drive is already usable.
			if (CheckDrive() != 0)
				return true; // If Drive already ready, skip the drive mapping

			if (!svcChecked)
			{
				CheckWebClientService();
				svcChecked = true;
			}

			// Mapping failures surface as exceptions from MapDrive, so this method never returns
			// false.
			MapDrive(_webDAVURL, name, driveLetter, false);

			#region Config Debug Mode
			WebDAVConfigHelper.Singleleton.SetValue("WebDAVURL", _webDAVURL);
			#endregion

			return true;
		}

		/// <summary>
		/// Unlike the two-argument overload, this one skips the WebClient service check.
		/// </summary>
		public bool Install(string name, char driveLetter, bool isEnableSubst)
		{
			if (CheckDrive() != 0)
				return true; // If Drive already ready, skip the drive mapping

			MapDrive(_webDAVURL, name, driveLetter, isEnableSubst);

			#region Config Debug Mode
			WebDAVConfigHelper.Singleleton.SetValue("WebDAVURL", _webDAVURL);
			#endregion

			return true;
		}

		/// <summary>
		/// The names are ignored; only the service check runs.
		/// </summary>
		public bool Rename(string oldName, string newName)
		{
			return CheckWebClientService();
		}

		public bool Start()
		{
			return CheckWebClientService();
		}

		public bool Restart()
		{
			return CheckWebClientService();
		}

		public bool UninstallByLetter(string driveLetter)
		{
			// Exceptions from unmapping or registry deletion are swallowed by the outer catch, so
			// the method reports true either way.
			RegistryHelper reg = new RegistryHelper();

			try
			{
				// A null, empty or multi-character letter skips all cleanup, but the config value
				// is still cleared.
				if (!string.IsNullOrEmpty(driveLetter) && driveLetter.Length == 1)
				{
					try
					{
						NetworkDriveHelper _myMapper = new NetworkDriveHelper();
						// Force and Persistent are set as in MapDrive, so the remembered
						// connection is removed as well.
						_myMapper.LocalDrive = driveLetter; // Local drive to map
						_myMapper.Force = true;
						_myMapper.Persistent = true;
						_myMapper.UnMapDrive(); // Unmap the drive
					}
					catch (Exception e)
					{
						throw e;
					}

					// Delete virtual drive label entries from points2 registry
					// MapDrive derived these keys from the URL with "%20" turned into spaces.
					string[] Kies = GetDriveMountPoints(_webDAVURL.Replace("%20", " "));

					// Deletes every label-key variant built for the URL, then the hash-tag key
					// holding _DriveLetter, then the HKCU\Network entry that holds _DriveName and
					// ExtensionStr.
					foreach (string key in Kies)
						reg.DeleteSubKeyTree(Registry.CurrentUser, "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\MountPoints2\\" + key);

					reg.DeleteSubKeyTree(Registry.CurrentUser, "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\MountPoints2\\" + GetURLTag(_webDAVURL.Replace("%20", " ")));
					reg.DeleteSubKeyTree(Registry.CurrentUser, "Network\\" + driveLetter);
				}

				#region Config Debug Mode
				WebDAVConfigHelper.Singleleton.SetValue("WebDAVURL", "");
				#endregion
			}
			catch (Exception)
			{
			}

			return true;
		}

		public bool Uninstall()
		{
			try
			{
				// When no letter matches, currentLetter is "" and UninstallByLetter only clears
				// the config value.
				string currentLetter = GetDriveLetterByURL(_webDAVURL); // Find the drive letter that has been registered to WebDAV URL _webDAVURL

				UninstallByLetter(currentLetter);

				#region Config Debug Mode
				WebDAVConfigHelper.Singleleton.SetValue("WebDAVURL", "");
				#endregion
			}
			catch (Exception)
			{
				// Reached only on exceptions outside the letter lookup and UninstallByLetter,
				// since both catch their own.
				return false;
			}

			return true;
		}

		public bool OpenDrive()
		{
			try
			{
				string currentLetter = GetDriveLetterByURL(_webDAVURL); // Find the drive letter that has been registered to WebDAV URL _webDAVURL

				if (!string.IsNullOrEmpty(currentLetter))
				{
					// IsReady must be true before Process.Start opens "X:" in the shell; an
					// unreachable drive returns false.
					DriveInfo dInfo = new DriveInfo(currentLetter + ":");

					if (dInfo.IsReady)
					{
						Process.Start(currentLetter + ":");
						return true;
					}
				}

				return false;
			}
			catch (Exception)
			{
				return false;
			}
		}

		// Check if the mapped drive is ready, return the drive letter if ready
		public char CheckDrive()
		{
			string currentLetter = GetDriveLetterByURL(_webDAVURL);

			// Directory.Exists on the root confirms that the letter actually answers, not just
			// that the registry lists it.
			if (!string.IsNullOrEmpty(currentLetter) && Directory.Exists(currentLetter + @":\"))
				return currentLetter[0];

			return '\0';
		}

		public bool UninstallAll()
		{
			// Removes every drive ScanDrive reports and then sweeps leftover label keys; label and
			// icon entries are cleared only when a subst drive was among the drives.
			List<DirInfo> mappingList = ScanDrive();
			string cmdline = "";
			bool isFoundSubstDrive = false;

			foreach (DirInfo dir in mappingList)
			{
				try
				{
					if (dir.driveType == DirInfo.DirType.WebDAV)
					{
						// A fresh instance is used so this instance's own URL stays unchanged.
						WindowsWebDAV web = new WindowsWebDAV();
						web._webDAVURL = dir.driveURL;
						web.Uninstall();
					}
					else
					{
						// char.Parse needs a one-character string; subst letters come from drive
						// names with ':' and '\' stripped.
						Subst.UnmapDrive(char.Parse(dir.driveLetter));
						isFoundSubstDrive = true;
					}
				}
				catch (Exception e)
				{
					// The first failure stops the loop, so later drives and the registry sweep are
					// left as they are.
					return false;
				}
			}

			RegistryHelper reg = new RegistryHelper();

			string[] mountPoints = reg.GetSubEntries(Registry.CurrentUser, "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\MountPoints2\\");

			if (mountPoints != null && mountPoints.Length > 0)
			{ 
				foreach (string key in mountPoints)
				{
					// Any label key whose lowercased name contains the fixed host fragment or
					// "127." is deleted, whether or not ScanDrive listed it.
					if (key.ToLower().Contains(".wellano.") || key.ToLower().Contains("127."))
						reg.DeleteSubKeyTree(Registry.CurrentUser, "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\MountPoints2\\" + key);
				}
			}

			#region Fix Win10 BUG
			if (isFoundSubstDrive)
			{
				DeleteLabelInReg();

				string[] iconRegStores = reg.GetSubEntries(Registry.LocalMachine, ICONROOTKEY);

				foreach (string iconRegStore in iconRegStores)
				{
					// Only keys holding the marker subkey are touched, so icons set by other
					// software remain.
					string[] keys = reg.GetSubEntries(Registry.LocalMachine, ICONROOTKEY + @"\" + iconRegStore);

					if (!keys.Contains("WellaNo")) // only remove icon set for wellaNo
						continue;

					string currentcmdline = string.Format(DeleteIconOfDrive, iconRegStore);

					// Commands are joined with '|' so that one RunCMDAsAdmin call carries them
					// all; letters X and Y give "REG delete …\X /f|REG delete …\Y /f".
					if (string.IsNullOrEmpty(cmdline))
						cmdline += currentcmdline;
					else
						cmdline = cmdline + "|" + currentcmdline;
				}

				if (!string.IsNullOrEmpty(cmdline))
					WindowsWebDAV.RunCMDAsAdmin(cmdline);
			}
			#endregion

			return true;
		}

		public bool RepairAll()
		{
			// Remaps each managed drive at its existing letter. WebDAV drives get the current
			// customer ID plus ';' as their extension string, which ScanDrive later splits back
			// out.
			List<DirInfo> mappingList = ScanDrive();

			foreach (DirInfo dir in mappingList)
			{
				try
				{
					if (dir.driveType == DirInfo.DirType.WebDAV)
					{
						string currentLetter = GetDriveLetterByURL(dir.driveURL); // update driveLetter from machine drive setting

						WindowsWebDAV web = new WindowsWebDAV();
						web._webDAVURL = dir.driveURL;

						web.SetupExtensionStr(Singleton<WebDAVSystem>.Instance.CurrentCustomer.CustomerID.ToString() + ";");

						if (web.Uninstall())
						{
							// The letter is the first character of the HKCU\Network key name.
							web.Install(dir.driveName, dir.driveLetter[0], false);
						}
					}
					else
					{
						// The old subst letter is removed first so that Install in subst mode can
						// claim the same letter again.
						Subst.UnmapDrive(char.Parse(dir.driveLetter));

						WindowsWebDAV web = new WindowsWebDAV();
						web._webDAVURL = dir.driveURL;
						web.Install(dir.driveName, char.Parse(dir.driveLetter), true);
					}
				}
				catch (Exception e)
				{
					// Logs the first failure and stops, leaving the remaining drives untouched.
					LogUtil.LogError(e.Message + "\r" + e.StackTrace);
					return false;
				}
			}

			return true;
		}

		public bool Repair()
		{
			// Only the ScanDrive entry whose letter equals this URL's letter, compared
			// case-insensitively, is remapped; with no letter currentLetter is "", nothing matches
			// and true is returned without work.
			string currentLetter = GetDriveLetterByURL(_webDAVURL);
			List<DirInfo> mappingList = ScanDrive();

			foreach (DirInfo dir in mappingList)
			{
				try
				{
					string mapLetter = dir.driveLetter;

					if (string.Compare(currentLetter, mapLetter, true) == 0)
					{
						WindowsWebDAV web = new WindowsWebDAV();
						web._webDAVURL = dir.driveURL;

						web.SetupExtensionStr(_extensionStr);

						if (web.Uninstall())
						{
							web.Install(dir.driveName, dir.driveLetter[0]);
						}
						break;
					}
				}
				catch (Exception e)
				{
					return false;
				}
			}

			return true;
		}

		public bool Repair(char dLetter)
		{
			// A subst mapping writes no HKCU\Network entry for the URL, so currentLetter is "" for
			// subst drives and the second branch matches on dLetter instead.
			string currentLetter = GetDriveLetterByURL(_webDAVURL);
			List<DirInfo> mappingList = ScanDrive();

			foreach (DirInfo dir in mappingList)
			{
				try
				{
					string mapLetter = dir.driveLetter;

					if (string.Compare(currentLetter, mapLetter, true) == 0)
					{
						WindowsWebDAV web = new WindowsWebDAV();
						web._webDAVURL = dir.driveURL;

						web.SetupExtensionStr(_extensionStr);

						if (web.Uninstall())
						{
							web.Install(dir.driveName, dir.driveLetter[0], false);
						}
						break;
					}
					else if (currentLetter == "" && string.Compare(dLetter.ToString(), mapLetter, true) == 0)
					{
						Subst.UnmapDrive(dLetter);

						WindowsWebDAV web = new WindowsWebDAV();
						web._webDAVURL = dir.driveURL;

						web.Install(dir.driveName, dLetter, true);
						break;
					}
				}
				catch (Exception e)
				{
					LogUtil.LogError(e.Message + "\r" + e.StackTrace);
					return false;
				}
			}

			return true;
		}

		public List<DirInfo> ScanDrive()
		{
			// First pass: network drives listed under HKCU\Network. Second pass: subst drives
			// whose target is a UNC path. Only drives reporting IsReady are returned.
			List<DirInfo> driveList = new List<DirInfo>();

			RegistryHelper reg = new RegistryHelper();
			// Each subkey name of HKCU\Network is a drive letter.
			string[] driveKeys = reg.GetSubEntries(Registry.CurrentUser, "Network");

			if (driveKeys != null)
			{
				foreach (string key in driveKeys)
				{
					string remotePath = reg.GetStringValue(Registry.CurrentUser, "Network\\" + key, "RemotePath");

					if (!string.IsNullOrEmpty(remotePath))
					{
						bool isValid = true;
						string basicHost = string.Empty;
						if (Config.IsResellerVersion)
							basicHost = Config.BasicHostVosibiz;
						else
							basicHost = Config.BasicHost;

						if (isValid && !string.IsNullOrEmpty(remotePath) && (remotePath.IndexOf(basicHost, StringComparison.CurrentCultureIgnoreCase) > 0 || remotePath.IndexOf("127.", StringComparison.CurrentCultureIgnoreCase) > 0))
						{
							DirInfo dInfo = new DirInfo();
							dInfo.driveName = reg.GetStringValue(Registry.CurrentUser, "Network\\" + key, "_DriveName");
							dInfo.driveLetter = key;
							dInfo.driveURL = remotePath;
							dInfo.driveType = DirInfo.DirType.WebDAV;

							string extensionStr = reg.GetStringValue(Registry.CurrentUser, "Network\\" + key, "ExtensionStr");

							if (!string.IsNullOrEmpty(extensionStr))
							{
								string[] extensionArray = extensionStr.Split(';');
								dInfo.customerID = extensionArray[0];
							}

							if (string.IsNullOrEmpty(dInfo.cloudPath))
							{
								string[] arrayURL = dInfo.driveURL.Replace(@"\", "/").Split('/');

								if (arrayURL.Count() > 2)
								{
									string webDAVDomain = arrayURL[2];
									string customerID = webDAVDomain.Split('.')[0];

									int tID = 0;
									int.TryParse(customerID, out tID);

									if (tID == 0 && customerID.Length > 1)
										continue;
								}


								// Segments from index 3 onward rebuild "/dir/sub/"; after
								// unescaping, the trailing '/' is cut to give "/dir/sub", while a
								// root URL keeps "/".
								if (arrayURL.Count() > 3)
								{
									for (int i = 3; i < arrayURL.Count(); i++)
										dInfo.cloudPath += "/" + arrayURL[i];

									dInfo.cloudPath = Uri.UnescapeDataString(dInfo.cloudPath);

									if (dInfo.cloudPath.Length > 1 && dInfo.cloudPath.LastIndexOf("/") == dInfo.cloudPath.Length - 1)
										dInfo.cloudPath = dInfo.cloudPath.Substring(0, dInfo.cloudPath.LastIndexOf("/"));
								}
							}

							try
							{
								DriveInfo dInfo2 = new DriveInfo(dInfo.driveLetter + ":");

								// Drives that are not ready are left out of the result.
								if (dInfo2.IsReady && !driveList.Contains(dInfo))
								{
									driveList.Add(dInfo);
								}
							}
							catch (Exception ex)
							{
								LogUtil.LogError(ex);
							}
						}
					}
				}
			}
			// Stored subst entries supply the existing DirInfo for a live subst drive, matched by
			// cloud path.
			List<DirInfo> dataList = XMLHelper.ReadXML();

			foreach (DriveInfo info in DriveInfo.GetDrives())
			{
				try
				{
					string dLetter = info.Name.Replace(":", "").Replace(@"\", "");

					// Letters already found in the registry pass are not examined again as subst
					// drives.
					bool isRegDrive = driveList.Count(va => va.driveLetter == dLetter) > 0;

					if (!isRegDrive)
					{
						string path = Subst.GetDriveMapping(char.Parse(dLetter));

						if (path.StartsWith(@"UNC"))
						{
							string tURL = "";
							tURL = path.Substring(3, path.Length - 3).Replace("DavWWWRoot", "").Replace(@"\", "/").Replace("@", ":");

							tURL = "http:/" + tURL;




							// A DavWWWRoot target means the drive points at the server root.
							if (path.Contains("DavWWWRoot"))
							{
								path = "/";
							}
							else
							{
								// The cloud path starts at the first backslash after "UNC\host[@port]".
								int startIndex = path.IndexOf('\\', 4);
								// For "UNC\host\dir%20a" the search starts at the host, finds the
								// '\' after it, and yields "/dir%20a", which unescapes to "/dir
								// a".
								int length = path.Length - startIndex;
								path = path.Substring(startIndex, length).Replace(@"\", "/");
								path = Uri.UnescapeDataString(path);
							}

							// A stored entry has its letter and URL refreshed from the live
							// mapping; without one, a new entry is built with an empty name and
							// the current customer's ID.
							DirInfo sDir = dataList.FirstOrDefault(va => va.driveType == DirInfo.DirType.Subst && va.cloudPath.ToLower() == path.ToLower());
							if (sDir != null)
							{
								if (sDir.driveLetter != dLetter)
									sDir.driveLetter = dLetter;
								if (string.Compare(sDir.driveURL.ToLower(), tURL.ToLower(), true) != 0)
									sDir.driveURL = tURL;
							}
							else
							{
								sDir = new DirInfo();
								sDir.driveLetter = dLetter;
								sDir.cloudPath = path;
								sDir.driveURL = tURL;
								sDir.driveName = "";
								sDir.customerID = Singleton<WebDAVSystem>.Instance.CurrentCustomer.CustomerID.ToString();
								sDir.driveType = DirInfo.DirType.Subst;
							}

							try
							{
								DriveInfo dInfo2 = new DriveInfo(sDir.driveLetter + ":");

								if (dInfo2.IsReady && !driveList.Contains(sDir))
								{
									driveList.Add(sDir);
								}
							}
							catch (Exception ex)
							{
								LogUtil.LogError(ex);
							}
						}
					}
				}
				catch (Exception exe)
				{
					LogUtil.LogError(exe.Message + "\r" + exe.StackTrace);
				}
			}

			return driveList;
		}

		public static bool isHaveSubstDrive()
		{
			// Runs a full ScanDrive, including the readiness checks, on each call.
			return new WindowsWebDAV().ScanDrive().Count(va => va.driveType == DirInfo.DirType.Subst) > 0;
		}

		/// <summary>
		/// Map the drive and regitry for the name entry
		/// </summary>
		/// <param name="driveLetter"></param>
		/// <param name="url"></param>
		/// <param name="name"></param>
		private bool MapDrive(string url, string name, char driveLetter, bool isEnableSubst)
		{
			// Throws when mapping fails, and returns early when the letter's icon already points
			// at this assembly's Icon.ico.
			RegistryHelper registry = new RegistryHelper();

			// Label keys are recorded before mapping so the subst branch can tell which keys
			// Windows added during it.
			string[] oldKeies = registry.GetSubEntries(Registry.CurrentUser, DRIVELABELROOTKEY);
			// Stays 'Z' when every letter probed below is taken.
			char availableDriveName = 'Z';

			if (driveLetter == '\0')
			{
				// First check what drives are exists, then find out an available drive for mapping.

				DriveInfo[] driveInfoList = DriveInfo.GetDrives();
				int startChar = 68; // Start with 'D'

				// 68 + 21 probes cover 'D' (68) through 'X' (88); 'Y' and 'Z' are never probed.
				for (int sequence = startChar; sequence < startChar + 21; sequence++)
				{
					DriveInfo driveInfo = driveInfoList.FirstOrDefault(drive =>
					{
						return drive.Name.StartsWith(((char)sequence).ToString(), StringComparison.OrdinalIgnoreCase);
					});
					if (driveInfo == null) // It is free
					{
						availableDriveName = (char)sequence;
						break;
					}
				}
			}
			else
			{
				availableDriveName = driveLetter;
			}

			// UninstallByLetter applies the same %20-to-space step, so the label keys built from
			// both match.
			url = url.Replace("%20", " ");
			try
			{
				NetworkDriveHelper myMapper = new NetworkDriveHelper();
				myMapper.Force = true;
				// In subst mode the share is connected with no local letter, and the letter is
				// then attached to its UNC form through Subst.
				if (isEnableSubst)
					myMapper.LocalDrive = "";
				else
					myMapper.LocalDrive = availableDriveName.ToString();
				myMapper.ShareName = url;
				myMapper.Persistent = true;
				myMapper.MapDrive();
				myMapper = null;

				if (isEnableSubst)
				{
					string substURL = "";
					if (url.ToLower().StartsWith("https:"))
						substURL = url.ToLower().Replace("https:", "").Replace("/", "\\").Replace(":", "@");
					else
						substURL = url.ToLower().Replace("http:", "").Replace("/", "\\").Replace(":", "@");

					Uri url2 = new Uri(url);
					if (string.Compare(url2.AbsolutePath, "/") == 0)
						substURL += "DavWWWRoot";
					Subst.MapDrive(availableDriveName, substURL);
					// Waits four seconds before the registry step reads the label keys.
					Thread.Sleep(4000);
				}
			}
			catch (Exception e)
			{
				Uri uri = new Uri(url);
				string err = ResManager.GetResString("mapdriveFailed");
				// The rethrown message carries the letter, the path with backslashes and the
				// original message; the stack trace goes only to the log.
				err = string.Format(err, availableDriveName, uri.AbsolutePath.Replace("/", "\\"), e.Message);
				LogUtil.LogError("Catch err in WindowsWebDAV.MapDrive / NetworkDriveHelper: " + e.Message + "---" + e.StackTrace);
				throw new Exception(err);
			}

			try
			{
				if (isEnableSubst)
				{
					string[] currentKies = registry.GetSubEntries(Registry.CurrentUser, DRIVELABELROOTKEY);

					// Need to fix bug for Win10, clear the regirstry, otherwise window will show tons of folder under this pc
					if (oldKeies.Count() != currentKies.Count())
					{
						foreach (string key in currentKies)
						{
							if (oldKeies.Count(va => va == key) == 0)
							{
								registry.SetStringValue(Registry.CurrentUser, DRIVELABELROOTKEY + @"\" + key, "_LabelFromReg", name);
								registry.CreateSubKey(Registry.CurrentUser, DRIVELABELROOTKEY + @"\" + key + @"\WellaNo");
							}
						}
					}
				}
				else
				{
					// Both label values are written for every key variant GetDriveMountPoints
					// builds, so whichever form Explorer uses shows the name.
					string[] Kies = GetDriveMountPoints(url);

					foreach (string key in Kies)
					{
						registry.SetStringValue(Registry.CurrentUser, "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\MountPoints2\\" + key, "_LabelFromReg", name);
						registry.SetStringValue(Registry.CurrentUser, "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\MountPoints2\\" + key, "_LabelFromDesktopINI", name);
					}

					FileExplorerMgr.Refresh();

					registry.SetStringValue(Registry.CurrentUser, "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\MountPoints2\\" + GetURLTag(url), "_DriveLetter", availableDriveName.ToString());

					// ScanDrive reads _DriveName back as the drive's display name.
					registry.SetStringValue(Registry.CurrentUser, "Network\\" + availableDriveName.ToString(), "_DriveName", name);

					if (!string.IsNullOrEmpty(_extensionStr))
					{
						registry.SetStringValue(Registry.CurrentUser, "Network\\" + availableDriveName.ToString(), "ExtensionStr", _extensionStr);
					}
				}

				string exeFilePath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
				string iconPath = Path.Combine(exeFilePath, "Icon.ico");

				try
				{
					// If the letter's defaulticon already equals this icon path, the elevated
					// command is skipped; read errors are only logged and the command runs anyway.
					string[] regIconStores = registry.GetSubEntries(Registry.LocalMachine, ICONROOTKEY);
					string iconRegStore = regIconStores.FirstOrDefault(va => va == availableDriveName.ToString());
					if (!string.IsNullOrEmpty(iconRegStore))
					{
						string[] keys = registry.GetSubEntries(Registry.LocalMachine, ICONROOTKEY + @"\" + iconRegStore);
						if (keys.Contains("defaulticon"))
						{
							string iconPathStr = registry.GetStringValue(Registry.LocalMachine, ICONROOTKEY + @"\" + iconRegStore + @"\" + "defaulticon", null);
							if (iconPathStr == iconPath)
							{
								return true;
							}
						}
					}
				}
				catch (Exception ex)
				{
					LogUtil.LogError(ex.Message + " --- " + ex.StackTrace);
				}
				string cmdline1 = string.Format(AddIconForDrive, availableDriveName, iconPath);
				string cmdline2 = string.Format(@"Reg add ""HKLM\{0}{1}\WellaNo"" /f", ICONROOTKEY, availableDriveName);

				WindowsWebDAV.RunCMDAsAdmin(cmdline1 + "|" + cmdline2);
			}
			catch (Exception x)
			{
				// Rethrows with the message only.
				throw new Exception(x.Message);
			}

			return true;
		}

		public string GetDriveLetter()
		{
			return GetDriveLetterByURL(_webDAVURL);
		}

		private string GetDriveLetterByURL(string url)
		{
			// Returns the first HKCU\Network letter whose http(s) RemotePath equals url once both
			// are parsed by Uri and compared case-insensitively; no match, or any exception such
			// as a null or malformed url, gives "".
			RegistryHelper registry = new RegistryHelper();

			try
			{
				string[] driveKeys = registry.GetSubEntries(Registry.CurrentUser, "Network");

				if (driveKeys != null && driveKeys.Length > 0)
				{
					foreach (string key in driveKeys)
					{
						string remotePath = registry.GetStringValue(Registry.CurrentUser, "Network\\" + key, "RemotePath");

						if (!string.IsNullOrEmpty(remotePath) && remotePath.StartsWith("http", StringComparison.CurrentCultureIgnoreCase))
						{
							Uri uri1 = new Uri(url);
							string str1 = uri1.AbsoluteUri;

							Uri uri2 = new Uri(remotePath);
							string str2 = uri2.AbsoluteUri;
							if (string.Compare(str1, str2, true) == 0)
							{
								return key;
							}
						}
					}
				}

				return "";
			}
			catch (Exception)
			{
				return "";
			}
		}

		private string GetURLTag(string url)
		{
			// The tag is built from string.GetHashCode of the URL text, e.g. a hash of -1234 gives
			// "-1234.webdav.talroro". MapDrive writes this key and UninstallByLetter deletes it,
			// so both must hash exactly the same string. DeleteExpiredWebDAVReg removes keys by
			// this suffix.
			string urlTag = (url.GetHashCode()).ToString() + ".webdav.talroro";
			return urlTag;
		}

		/// <summary>
		/// return all string as the Kies for mapping location
		/// </summary>
		private string[] GetDriveMountPoints(string url)
		{
			OperatingSystem os = Environment.OSVersion;
			string exStr = "#DavWWWRoot";

			if (os.Version.Major <= 5)
				exStr = "";

			RegistryHelper reg = new RegistryHelper();

			string[] splitChars = new string[] { "", "#DavWWWRoot" ,url};
			List<string> listKies = new List<string>();

			string encriptURL = "";

			// The trailing '/' is removed before parsing so that AbsolutePath is "/dir/sub", not
			// "/dir/sub/"; a root URL gives "/", which adds no suffix.
			if (url.EndsWith("/"))
				url = url.Substring(0, url.Length - 1);

			Uri uri = new Uri(url);

			for (int i = 0; i < splitChars.Length; i++)
			{
				encriptURL = "##" + uri.Host;

				if (uri.Port != 80)
				{
					encriptURL += "@" + uri.Port.ToString();
				}

				encriptURL += splitChars[i] +
					(string.IsNullOrEmpty(uri.AbsolutePath) || uri.AbsolutePath != "/"
						? uri.AbsolutePath.Replace("/", "#") : "");

				AddMappingURL(listKies, encriptURL);
				if (url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
				{
					encriptURL = "##" + uri.Host + "@SSL" + splitChars[i] +
					(string.IsNullOrEmpty(uri.AbsolutePath) || uri.AbsolutePath != "/"
						? uri.AbsolutePath.Replace("/", "#") : "");

					AddMappingURL(listKies, encriptURL);
				}
			}

			AddMappingURL(listKies, url);

			if (!url.EndsWith("/"))
				url += "/";

			AddMappingURL(listKies, url);

			return listKies.ToArray();
		}

		private void AddMappingURL(List<string> listKies, string url)
		{
			// Spaces replace %20 in every key, matching the space form MapDrive passes in.
			if (url.IndexOf("%20") > 0)
			{
				url = url.Replace("%20", " ");
			}

			listKies.Add(url);
		}

		public static bool CheckWebClientService()
		{
			try
			{
				// "NotInstalled" from ProxyServer becomes a localized exception; any other result
				// runs the fixes below, and every exception is rethrown with its message only.
				string result = ProxyServer.ExecRemoteMethod("CheckIfInstalled", "");

				if (string.Compare(result, "NotInstalled", true) == 0)
				{
					throw new Exception(ResManager.GetResString("MapDriveNativeNoWebClient"));
				}

				CheckWebClientServiceInternal();

				return true;
			}
			catch (Exception ex)
			{
				throw new Exception(ex.Message);
			}
		}

		public static void CheckWebClientServiceInternal()
		{
			ProxyServer.ExecRemoteMethod("FixWindowsBug", "");
			ProxyServer.ExecRemoteMethod("RestartWebClient", "");

			OfficeHelper helper = new OfficeHelper();
			helper.FixWebDAVIssues();
		}


		public static bool RunCMDAsAdmin(string command)
		{
			try
			{
				// Returns true only for "Success", compared case-insensitively; any other result
				// sends a message, and exceptions are logged, both returning false.
				string result = ProxyServer.ExecRemoteMethod("RunCMDAsAdmin", command);

				if (string.Compare("Success", result, true) == 0)
				{
					return true;
				}
				else
				{ 
					Win32APIUtil.SendMessage("WellaNo WebDAV Drive Mapping Tool", "MMessage");
				}
			}
			catch (Exception ex)
			{
				LogUtil.LogError(command + " /r Exception: " + ex.Message);
			}

			return false;
		}

		public static void DeleteExpiredWebDAVReg(List<DirInfo> MappedList)
		{
			// Builds every label key for the currently mapped URLs, then deletes other label keys
			// that contain one of the listed port fragments or the tag suffix.
			List<string> storedURL = new List<string>();

			MappedList?.ForEach(d =>
			{
				string remotePath = d.driveURL;
				string[] regCheckURLs = new WindowsWebDAV().GetDriveMountPoints(remotePath);
				storedURL.AddRange(regCheckURLs);
			});

			// A key is skipped when the whole key matches a braced five-part group such as
			// "{a1-b2-c3-d4-e5}"; \w* also admits empty parts.
			string directoryRegex = @"({\w*-\w*-\w*-\w*-\w*})";

			RegistryHelper reg = new RegistryHelper();
			string[] keys = reg.GetSubEntries(Registry.CurrentUser, DRIVELABELROOTKEY);

			foreach (string key in keys)
			{
				if (storedURL.Count(va => va == key) != 0)
					continue;

				Match matchValue = Regex.Match(key, directoryRegex);
				bool isMatch = matchValue.Value == key;

				if (isMatch)
					continue;

				if (key.Contains("@40960") || key.Contains("@79") || key.Contains(":40960") || key.Contains(":79") || key.Contains("webdav.talroro"))
				{
					string regPath = "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\MountPoints2\\" + key;
					reg.DeleteSubKeyTree(Registry.CurrentUser, regPath);
					LogUtil.LogInfo("Reg delete " + regPath);
				}
			}
		}

		public static void DeleteLabelInReg()
		{
			// Works only on label keys named wholly as a braced GUID that carry the marker subkey
			// and at least one value.
			string directoryRegex = @"({\w*-\w*-\w*-\w*-\w*})";

			RegistryHelper reg = new RegistryHelper();
			string[] keys = reg.GetSubEntries(Registry.CurrentUser, DRIVELABELROOTKEY);

			foreach (string key in keys)
			{
				Match matchValue = Regex.Match(key, directoryRegex);
				bool isMatch = matchValue.Value == key;

				//Director with Reg value GUID
				if (!isMatch)
				{
					continue;
				}

				string[] regSub_Keys = reg.GetSubEntries(Registry.CurrentUser, DRIVELABELROOTKEY + @"\" + key);
				string[] valueName = reg.GetValueNames(Registry.CurrentUser, DRIVELABELROOTKEY + @"\" + key);

				if (regSub_Keys.Contains("WellaNo") && valueName.Count() >= 1)
				{
					reg.DeleteSubKeyTree(Registry.CurrentUser, DRIVELABELROOTKEY + @"\" + key);

					string srcLablLable = valueName[0];
					string valueStr = reg.GetStringValue(Registry.CurrentUser, DRIVELABELROOTKEY + @"\" + key, srcLablLable);

					if (string.Compare(srcLablLable, "_LabelFromDesktopINI", true) == 0 && string.IsNullOrEmpty(valueStr))
					{
						reg.DeleteSubKeyTree(Registry.CurrentUser, DRIVELABELROOTKEY + @"\" + key);
						LogUtil.LogInfo("Reg delete " + DRIVELABELROOTKEY + @"\" + key);
					}
				}
			}
		}

		public static void ChangeLabelInReg(string driveName)
		{
			// Labels braced-GUID keys without the marker whose first value is an empty
			// _LabelFromDesktopINI, then adds the marker so DeleteLabelInReg can later remove
			// them; an empty name becomes "My Cloud Drive".
			string directoryRegex = @"({\w*-\w*-\w*-\w*-\w*})";
			if (string.IsNullOrEmpty(driveName))
				driveName = "My Cloud Drive";

			RegistryHelper reg = new RegistryHelper();
			string[] keys = reg.GetSubEntries(Registry.CurrentUser, DRIVELABELROOTKEY);

			foreach (string key in keys)
			{
				Match matchValue = Regex.Match(key, directoryRegex);
				bool isMatch = matchValue.Value == key;

				//Director with Reg value GUID
				if (!isMatch)
					continue;

				string[] regSub_Keys = reg.GetSubEntries(Registry.CurrentUser, DRIVELABELROOTKEY + @"\" + key);
				string[] valueName = reg.GetValueNames(Registry.CurrentUser, DRIVELABELROOTKEY + @"\" + key);

				if (!regSub_Keys.Contains("WellaNo"))
				{
					if (valueName == null || valueName.Length == 0)
						continue;

					string srcLablLable = valueName[0];
					string valueStr = reg.GetStringValue(Registry.CurrentUser, DRIVELABELROOTKEY + @"\" + key, srcLablLable);

					if (string.Compare(srcLablLable, "_LabelFromDesktopINI", true) == 0 && string.IsNullOrEmpty(valueStr))
					{
						reg.SetStringValue(Registry.CurrentUser, DRIVELABELROOTKEY + @"\" + key, "_LabelFromReg", driveName);
						reg.CreateSubKey(Registry.CurrentUser, DRIVELABELROOTKEY + @"\" + key + @"\WellaNo");
					}
				}
			}
		}

		/// <summary>
		/// Maps each WebDAV drive again as a subst drive over the same address; the drives that
		/// failed come back by name.
		/// </summary>
		public static List<string> ConvertToSubstDrives()
		{
			List<string> failed = new List<string>();
			// The drive list is taken once before the loop; each drive is unmapped by letter and
			// installed again in subst mode at the same letter.
			foreach (DirInfo dir in new WindowsWebDAV().ScanDrive().Where(d => d.driveType == DirInfo.DirType.WebDAV))
			{
				try
				{
					WindowsWebDAV web = new WindowsWebDAV();
					web.SetupWebDAVURL(dir.driveURL);
					web.UninstallByLetter(dir.driveLetter);
					web.Install(dir.driveName, dir.driveLetter[0], true);
				}
				catch (Exception ex)
				{
					LogUtil.LogError(ex);
					// Failures are reported as "Name (X:)" and do not stop the remaining drives.
					failed.Add(dir.driveName + " (" + dir.driveLetter + ":)");
				}
			}
			return failed;
		}

		/// <summary>
		/// Repairs each subst drive; the drives that failed come back by name.
		/// </summary>
		public static List<string> RepairSubstDrives()
		{
			List<string> failed = new List<string>();
			foreach (DirInfo dir in new WindowsWebDAV().ScanDrive().Where(d => d.driveType == DirInfo.DirType.Subst))
			{
				WindowsWebDAV web = new WindowsWebDAV();
				web.SetupWebDAVURL(dir.driveURL);
				// Repair(char) catches its own exceptions and returns false, so a failing drive is
				// only added to the list.
				if (!web.Repair(dir.driveLetter[0]))
					failed.Add(dir.driveName + " (" + dir.driveLetter + ":)");
			}
			return failed;
		}

		public static void RuninService(string methodName)
		{
		}
	}
}
