/*
 * Drives a self-update of an installation that keeps one subdirectory per version under a base
 * directory. IsUpdateNeeded first compares a hash with the hash stored in configuration. The hash
 * is built from the remote manifest's Last-Modified header, the installed version and the
 * subscription names. Only when the hashes differ does it download and deserialize the manifest to
 * compare versions and file lists. RunUpdater then takes a lock file, adds default and ensured
 * subscriptions, downloads changed files to a temp directory, stops affected services, copies
 * files into the new version directory, the Library directory and the base directory, repoints or
 * installs services, and writes the new version and hash back. The cached manifest, header date
 * and force-reinstall flag are fields shared by every step, so the manifest must be fetched before
 * any method that reads _manifest.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Net;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using Solnenia.Services;
using Solnenia.Logging;
using System.Threading;

namespace Solnenia.Update
{
	/// <summary>
	/// This class provides the functionality for self updating the application
	/// through a series of steps
	/// </summary>
	public class ApplicationUpdater
	{
		#region Constructors

		/// <summary>
		/// Uses the shared local settings; _isCustomConfig stays false, so UpdateConfigFile
		/// persists changes through _config.Update().
		/// </summary>
		public ApplicationUpdater()
		{
            _config = SolneniaConfiguration.LocalSettings;
		}

		/// <summary>
		/// With a supplied configuration, UpdateConfigFile changes it in memory only and never
		/// calls Update() on it.
		/// </summary>
		public ApplicationUpdater(SolneniaConfiguration solneniaConfig)
		{
			_config = solneniaConfig;
			_isCustomConfig = true;
		}

		#endregion

		#region Private Properties

		private SolneniaConfiguration _config;
		/// <summary>
		/// Deserialized manifest, null until GetServerManififest first runs; after that it is
		/// reused for the rest of this instance's life.
		/// </summary>
		private ServerApplicationInfo _manifest;
		/// <summary>
		/// Cached Last-Modified header of the remote manifest; null means it has not been requested
		/// yet.
		/// </summary>
		private string _manifestUpdateDate;
		/// <summary>
		/// Backing field for the Downloader property, created lazily on first read.
		/// </summary>
		private IDownloader _downloader;
		private bool _isCustomConfig;
        /// <summary>
        /// Appended to the configured update location to form the manifest address.
        /// </summary>
        private const string MANIFEST_FILENAME = "SolneniaManifest.xml";

        /// <summary>
        /// Module or service names that must end up subscribed; any entry forces IsUpdateNeeded to
        /// report true.
        /// </summary>
        private List<string> _ensureSubscriptions = new List<string>();
        public void EnsureSubscriptions(List<string> subscriptionList)
        {
            // Stores the caller's list object itself, so later changes the caller makes to that
            // list are seen here.
            this._ensureSubscriptions = subscriptionList;
        }

		#endregion

		#region Public Methods

		/// <summary>
		/// Check the update location to determine if a new manifest is available
		/// </summary>
		/// <returns></returns>
		public bool IsNewMainifestAvailable()
		{
			//if the update hash is blank, this is a first time run, definately new mainifest
			if (_config.Updater.UpdateHash == "")
			{
				// An empty stored hash means nothing was recorded yet, so no header request is
				// made here.
				return true;
			}
            // May issue an HTTP request for the manifest header if it has not been cached yet.
            string checkHash = GetCheckSumHash();
			return (checkHash != _config.Updater.UpdateHash);
		}

		/// <summary>
		/// Get the update hash value to check into the application config file
		/// </summary>
		/// <returns></returns>
		private string GetCheckSumHash()
		{
            // If the response had no Last-Modified header this is null, and appending to null in
            // C# just yields the appended text.
            string checkValue = GetManifestUpdatedHeader();
            checkValue += _config.InstalledVersion;
            
            // The hash depends on the names and their enumeration order, so adding or removing any
            // subscription changes it.
            foreach (SubscriptionSettings s in _config.ServiceSubscriptions)
            {
                checkValue += s.Name;
            }
            foreach (SubscriptionSettings m in _config.ModuleSubscriptions)
            {
                checkValue += m.Name;
            }

            return checkValue.GetHashCode().ToString();
        }
        
        private string GetManifestUpdatedHeader()
        {
            // The header is fetched at most once per instance; later calls reuse the cached value.
            if (_manifestUpdateDate == null)
            {
                //get remote manifest server time stamp
                HttpWebRequest webReq = (HttpWebRequest)HttpWebRequest.Create(GetRemoteManifestUrl());
                // A failed request throws from GetResponse, and the exception propagates to
                // whoever asked for the hash.
                using (HttpWebResponse webResp = (HttpWebResponse)webReq.GetResponse())
                {
                    for (int i = 0; i < webResp.Headers.Count; i++)
                    {
                        // The key is matched case-insensitively by lowering it; if several match,
                        // the last one wins.
                        if (webResp.Headers.Keys[i].ToLower() == "last-modified")
                        {
                            //get mainifest updated date
                            _manifestUpdateDate = webResp.Headers[i];
                        }
                    }
                }
            }
            return _manifestUpdateDate;
        }

		/// <summary>
		/// This method determines if an update is needed to proceed
		/// </summary>
		public bool IsUpdateNeeded()
		{
            // When either condition holds, the maintenance steps below are skipped, because
            // RunUpdater goes on to a full update.
            if (_ensureSubscriptions.Count > 0 || ComplexCheckNeedUpdate())
                return true;

            //always ensure services were running, if an update has happened earlier, they might be down
            EnsureServicesAreRunning();
            // Has no effect unless ForceReinstall is set.
            TryCleanDirectory();
            
            //also run a queue of updates
            TryProcessUpdateQueue();

            // Reaching here means the service-start, cleanup and queue steps above have already
            // run.
            return false;
        }

        private bool ComplexCheckNeedUpdate()
        {
            // The cheap hash comparison runs first, so the manifest is downloaded only when the
            // hash has changed.
            if (!IsNewMainifestAvailable())
                return false;

            // Fills _manifest, which the version comparison and file list below read.
            GetServerManififest();
            if (_manifest.AvailableVersion != _config.InstalledVersion)
                return true;
            // Even with equal versions, a subscribed package whose recorded version differs, or a
            // missing current version directory, yields files to fetch.
            if (GetFullDownloadFileList().Length > 0)
                return true;

            return false;
        }

        /// <summary>
        /// Checks to see if the updater is already updating or not 
        /// </summary>
        /// <returns></returns>
        public bool IsUpdating()
        {
            // Same lock file path that PlaceUpdateLock writes and RemoveUpdateLock deletes.
            FileInfo runCheck = new FileInfo(Path.Combine(_config.Updater.BaseDirectory, "updating.txt"));
            if (!runCheck.Exists)
                return false;

            //if it was created more than 2 hours ago...delete it
            if (runCheck.LastWriteTime < DateTime.Now.AddHours(-2))
            {
                // A lock last written more than two hours ago counts as stale. For example, one
                // written at 10:00 and checked at 12:01 is deleted and treated as absent.
                runCheck.Delete();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Remove all services and all application directories
        /// </summary>
        public void UninstallAll()
        {
            try
            {
                // The manifest supplies the list of service names to remove.
                GetServerManififest();
                UnistallAllServices();
                // Deletes every subdirectory of the base directory, which includes version
                // directories, Library and UpdateQueue.
                RemoveAllSubDirectories();
            }
            catch (Exception exUninstall)
            {
                LogManager.WriteError(exUninstall, "Error running updater");
                // Logged here and then rethrown to the caller.
                throw exUninstall;
            }
        }
		
		/// <summary>
		/// This method excutes the application update process
		/// </summary>
		public void RunUpdater()
		{
            // Set only after this call writes the lock, so the finally block never removes a lock
            // that belongs to another run.
            bool lockPlaced = false;
            try
            {
                // When no update is needed, IsUpdateNeeded has already run its maintenance steps;
                // ForceReinstall bypasses this early exit.
                if (!IsUpdateNeeded() && !ForceReinstall)
                {
                    Console.WriteLine("Solnenia is curretnly up to date, no updates are needed at this time.");
                    return;
                }

                // The lock is checked only after the need check, so an up-to-date run never looks
                // at it.
                if (IsUpdating())
                {
                    throw new Exception("There is another update currently in progress, please try again later");
                }

                // Returns the cached manifest if ComplexCheckNeedUpdate already fetched it.
                GetServerManififest();

                PlaceUpdateLock();
                lockPlaced = true;

                //subscribe to core
                ValidateCoreSubscriptions();
                ValidateEnsuredSubscriptions();

                //evaluate if we need to update all
                EvaluateIfUpdateAll();

                //begin downloading remote files
                Guid jobID = StartFileDownloads();

                // Created while the downloads run, because the transfer step below writes into it.
                EnsureNewApplicationDirectory();

                //wait for downloads
                WaitForDownloadsToComplete(jobID);

                // Services are stopped only after the downloads finish, so they keep running for
                // the whole download.
                StopNeededServices();

                //move copys and downloads from temp
                TransferFilesFromTempToLocation();

                //cleanup temp directory
                CleanupTempDirectory();

                // Every subscribed service is pointed at the new version directory before new
                // services are installed.
                UpdateServiceLocation();

                //install new services
                InstallNewServices();

                //do we have a queue 'in cue' of updates we should process?
                TryProcessUpdateQueue();

                // Runs after installation so the manifest's unsubscribed services are removed
                // last.
                UnistallNonSubscribedServices();

                //write new configuration values
                UpdateConfigFile();

                //turn on all services
                EnsureServicesAreRunning();

                //try to cleanup old directories
                TryCleanDirectory();
            }
            catch (Exception exUpdate)
            {
                // Every failure in the steps above lands here, is logged, and is then rethrown.
                LogManager.WriteError(exUpdate, "Error running updater");
                throw exUpdate;
            }
            finally
            {
                // The lock is released whether the update succeeded or threw, but only if this
                // call placed it.
                if (lockPlaced)
                    RemoveUpdateLock();
            }
        }

        /// <summary>
        /// See if we are needing to do a full update if we are ensuring core modules
        /// </summary>
        private void EvaluateIfUpdateAll()
        {
            bool doUpdateAll = true;

            foreach(ServicePackage service in _manifest.Services)
            {
                if(_config.ServiceSubscriptions.ContainsKey(service.Name))
                {
                    if (service.Version == _config.ServiceSubscriptions[service.Name].InstalledVersion)
                        doUpdateAll = false;
                }
            }

            // Only ever sets the flag and never clears it; the flag then widens every file list
            // and enables TryCleanDirectory.
            if (doUpdateAll)
                _forceReInstall = true;
        }

        /// <summary>
        /// Place a lock so no other updates can run at this time
        /// </summary>
        private void PlaceUpdateLock()
        {
            // Overwrites any existing lock; its write time is what IsUpdating checks against the
            // two-hour limit.
            File.WriteAllText(Path.Combine(_config.Updater.BaseDirectory, "updating.txt"), "update in progress...");
        }
        /// <summary>
        /// Remover update lock for other updates
        /// </summary>
        private void RemoveUpdateLock()
        {
            FileInfo runCheck = new FileInfo(Path.Combine(_config.Updater.BaseDirectory, "updating.txt"));
            if (runCheck.Exists)
                runCheck.Delete();
        }

		/// <summary>
		/// Enumerate the subscribed services and ensure they are running at the end of an update
		/// </summary>
		private void EnsureServicesAreRunning()
		{
            // A failure for one service is logged and the loop continues with the next.
            foreach (SubscriptionSettings s in _config.ServiceSubscriptions)
            {
                try
                {
                    // A true result is reported on the console as a start.
                    if (ServiceUtil.EnsureServiceIsRunning(s.Name))
                    {
                        Console.WriteLine("Starting service " + s.Name);
                    }
                }
                catch (Exception ex)
                {
                    LogManager.WriteError(ex, "Error trying to startup service " + s.Name);
                }
            }
		}

        /// <summary>
        /// Remove any services that are not part of the core or modules the client has subscribed to
        /// </summary>
        private void UnistallNonSubscribedServices()
        {
            // Services listed in the manifest that have no subscription entry.
            foreach (string service in GetNonSubscribedServices())
            {
                if (ServiceUtil.ServiceExists(service))
                {
                    try
                    {
                        ServiceUtil.TryStopService(service);
                        ServiceUtil.UnInstallService(service);
                    }
                    catch (Exception ex)
                    {
                        LogManager.WriteError(ex, "Error uninstalling service " + service);
                    }
                }
            }
        }

        /// <summary>
        /// Remove all services that are part of the core or any modules
        /// </summary>
        private void UnistallAllServices()
        {
            // Covers every service in the manifest, subscribed or not.
            foreach (string service in GetAllServices())
            {
                if (ServiceUtil.ServiceExists(service))
                {
                    try
                    {
                        ServiceUtil.TryStopService(service);
                        ServiceUtil.UnInstallService(service);
                    }
                    catch (Exception ex)
                    {
                        LogManager.WriteError(ex, "Error uninstalling service " + service);
                    }
                }
            }
        }

		/// <summary>
		/// This method begins the file downloads for updated files
		/// </summary>
		private Guid StartFileDownloads()
		{
			// The temp directory is wiped and recreated on every run, even when nothing needs
			// downloading.
			DirectoryInfo tempDir = new DirectoryInfo(_config.Updater.TempDirectory);
			if (tempDir.Exists)
				tempDir.Delete(true);
			tempDir.Create();

            string[] downloadList = GetFullDownloadFileList();
            // Guid.Empty tells WaitForDownloadsToComplete that there is no job to wait for.
            if (downloadList.Length == 0)
                return Guid.Empty;

            string basePath = _config.Updater.UpdateLocation;
            // Ensures a trailing separator, so a base location joined with a name such as
            // bin/A.dll gets exactly one separator between them.
            basePath = FileUtility.AppendSlashURLorUNC(basePath);

			string[] downloadURLs = new string[downloadList.Length];
            string[] downloadFilenames = new string[downloadList.Length];

			for (int i = 0; i < downloadList.Length; i++)
			{
                    downloadURLs[i] = basePath + downloadList[i];
                    // Throws IOException if a manifest file name such as ..\x.dll would resolve
                    // outside the temp directory.
                    downloadFilenames[i] = CombineWithin(_config.Updater.TempDirectory, downloadList[i]);
			}

            Console.WriteLine("Downloading {0} files.", downloadURLs.Length);
            // Passes parallel arrays: URL i is saved to file name i.
            return Downloader.BeginDownload(downloadURLs, downloadFilenames);
		}

		/// <summary>
		/// Create a new directory that will be used in this update
		/// </summary>
		/// <returns></returns>
		private void EnsureNewApplicationDirectory()
		{
			// Named after the manifest's available version, for example BaseDirectory\2.0.0.0.
			DirectoryInfo directory = new DirectoryInfo(CombineWithin(_config.Updater.BaseDirectory, _manifest.AvailableVersion));
			if (!directory.Exists)
				directory.Create();
		}

		/// <summary>
		/// Move local copys and downloaded files from temp dir to new app dir
		/// </summary>
		private void TransferFilesFromTempToLocation()
		{
            // Unchanged files from the old version are copied first, then downloads overwrite.
            // Library and Root files are additionally placed in their own locations.
            CopyLocalFiles();
            CopyDownloadedFiles();
            CopyLibraryDownloadedFiles();
            CopyRootDownloadedFiles();
        }
        private void CopyLocalFiles()
        {
            // When the versions are equal, old and new directories are the same folder, so there
            // is nothing to carry over.
            if (_manifest.AvailableVersion == _config.InstalledVersion)
                return;
            
            // Covers unchanged Core or LibraryUpdater module files and every unchanged service
            // file.
            string[] copyFile = GetLocalCopyFileList();
            if (copyFile.Length == 0)
                return;

            Console.WriteLine("Keeping {0} files that were up to date", copyFile.Length);
            foreach (string strF in copyFile)
            {
                FileInfo info = new FileInfo(CombineWithin(CombineWithin(_config.Updater.BaseDirectory, _config.InstalledVersion), strF));
                // Files missing from the old directory are skipped without any message.
                if (info.Exists)
                    info.CopyTo(CombineWithin(CombineWithin(_config.Updater.BaseDirectory, _manifest.AvailableVersion), strF), true);
            }
        }
        private void CopyDownloadedFiles()
        {
            // Every downloaded file, of any package type, goes into the version directory.
            string[] copyFile = GetFullDownloadFileList();
            if (copyFile.Length == 0)
                return;

            Console.WriteLine("Updating {0} files that were downloaded", copyFile.Length);

            try
            {
                foreach (string strF in copyFile)
                {
                    FileInfo info = new FileInfo(CombineWithin(_config.Updater.TempDirectory, strF));
                    if (info.Exists)
                    {
                        try
                        {
                            info.CopyTo(CombineWithin(CombineWithin(_config.Updater.BaseDirectory, _manifest.AvailableVersion), strF), true);
                        }
                        catch (Exception ex)
                        {
                            // A file that cannot be overwritten, for example one still in use, is
                            // queued under the version name, and TryProcessUpdateQueue copies it
                            // into that version directory on a later run.
                            SendFileToUpdateQueue(info.FullName, _manifest.AvailableVersion);
                            LogManager.WriteError(ex, "Error in CopyDownloadedFiles");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.WriteError(ex, "Error in CopyDownloadedFiles");
            }
        }
        private void CopyLibraryDownloadedFiles()
        {
            try
            {
                // The filtered list is rebuilt again for the loop below; both calls apply the same
                // rules.
                if (GetFilteredDownloadFileList(PackageType.Library).Length == 0)
                    return;

                // Library files live in a fixed Library folder beside the version directories, not
                // inside them.
                DirectoryInfo dir = new DirectoryInfo(Path.Combine(_config.Updater.BaseDirectory, "Library"));
                if (!dir.Exists)
                    dir.Create();

                foreach (string file in GetFilteredDownloadFileList(PackageType.Library))
                {
                    FileInfo info = new FileInfo(CombineWithin(_config.Updater.TempDirectory, file));
                    if (info.Exists)
                    {
                        try
                        {
                            info.CopyTo(CombineWithin(Path.Combine(_config.Updater.BaseDirectory, "Library"), file), true);
                        }
                        catch (Exception ex)
                        {
                            LogManager.WriteError(ex, "Error in CopyLibraryDownloadedFiles");
                            // Queued under Library, so the queue processor copies it into
                            // BaseDirectory\Library later.
                            SendFileToUpdateQueue(info.FullName, "Library");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.WriteError(ex, "Error in CopyLibraryDownloadedFiles");
            }
        }
        private void CopyRootDownloadedFiles()
        {
            if (GetFilteredDownloadFileList(PackageType.Root).Length == 0)
                return;

            try
            {
                foreach (string file in GetFilteredDownloadFileList(PackageType.Root))
                {
                    FileInfo info = new FileInfo(CombineWithin(_config.Updater.TempDirectory, file));
                    if (info.Exists)
                    {
                        try
                        {
                            // Root-type files are placed directly in the base directory.
                            info.CopyTo(CombineWithin(_config.Updater.BaseDirectory, file), true);
                        }
                        catch (Exception ex)
                        {
                            LogManager.WriteError(ex, "Error in CopyRootDownloadedFiles");
                            // An empty subdirectory queues the file at the top of UpdateQueue,
                            // which TryProcessUpdateQueue copies to the base directory.
                            SendFileToUpdateQueue(info.FullName, "");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.WriteError(ex, "Error in CopyRootDownloadedFiles");
            }
        }

		/// <summary>
		/// Bock until downloads are complete
		/// </summary>
		private void WaitForDownloadsToComplete(Guid jobID)
		{
            if (jobID == Guid.Empty)
                return;

			bool isComplete = false;
			while (!isComplete)
			{
				// Polls once a second until the job reports Ready or Validating; Error and
				// Cancelled abort the update by throwing.
				JobStatus status = Downloader.GetJobStatus(jobID);
				switch (status)
				{
					case JobStatus.Error:
						throw new Exception("Error downloading files");
					case JobStatus.Cancelled:
						throw new Exception("Job cancelled");
					case JobStatus.Ready:
					// Validating counts as finished, the same as Ready.
					case JobStatus.Validating:
						isComplete = true;
						break;
					default:
                        Thread.Sleep(1000);
						break;
				}
			}
		}

		/// <summary>
		/// Cleanup our temp directory after moving files to the appdirectory
		/// </summary>
		private void CleanupTempDirectory()
		{
			DirectoryInfo tempInfo = new DirectoryInfo(_config.Updater.TempDirectory);
			if (tempInfo.Exists)
				tempInfo.Delete(true);
		}

		/// <summary>
		/// Try to cleanup the directory to reclaim space
		/// </summary>
		private void TryCleanDirectory()
		{
            // Cleanup happens only under a forced reinstall; otherwise old directories are kept.
            if (ForceReinstall)
            {
                try
                {
                    DirectoryInfo appsDir = new DirectoryInfo(_config.Updater.BaseDirectory);
                    if (appsDir.Exists)
                    {
                        foreach (DirectoryInfo dir in appsDir.GetDirectories())
                        {
                            try
                            {
                                // The unanchored pattern matches any name containing four
                                // dot-separated numbers, such as 2.1.0.0. At the end of
                                // RunUpdater, InstalledVersion already holds the new version, so
                                // only older version folders are deleted.
                                Match ver = Regex.Match(dir.Name, @"[0-9]+\.[0-9]+\.[0-9]+\.[0-9]+");
                                if (ver.Success && dir.Name != _config.InstalledVersion)
                                {
                                    dir.Delete(true);
                                }

                                // A folder named Services is also removed under a forced
                                // reinstall.
                                if (dir.Name == "Services")
                                    dir.Delete(true);
                            }
                            catch { }
                        }
                    }
                }
                catch { }
            }
		}
        private void RemoveAllSubDirectories()
        {
            try
            {
                // The first directory that fails to delete stops the loop, and the failure is
                // wrapped with a general message.
                DirectoryInfo appsDir = new DirectoryInfo(_config.Updater.BaseDirectory);
                if (appsDir.Exists)
                {
                    foreach (DirectoryInfo dir in appsDir.GetDirectories())
                    {
                        dir.Delete(true);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error removing the application directories", ex);
            }
        }

        /// <summary>
        /// Ensure the services associated with download files are stopped
        /// </summary>
        private void StopNeededServices()
        {
            // Each running updated service is stopped, followed by a fixed three-second pause
            // before the next one.
            foreach (string service in GetUpdatedServices())
            {
                try
                {
                    if (ServiceUtil.ServiceExists(service))
                    {
                        Console.WriteLine("Stopping service " + service);
                        ServiceUtil.TryStopService(service);
                        Thread.Sleep(3000);
                    }
                }
                catch (Exception ex)
                {
                    LogManager.WriteError(ex, "Error updating/installing service {0}", service);
                }
            }
        }

		/// <summary>
		/// Install the updated services that are not installed yet
		/// </summary>
		private void InstallNewServices()
		{
            // Only updated services that are not installed yet are installed; existing ones were
            // repointed by UpdateServiceLocation.
            foreach (string service in GetUpdatedServices())
            {
                try
                {
                    if (!ServiceUtil.ServiceExists(service))
                    {
                        Console.WriteLine("Installing new service: " + service);
                        LogManager.WriteInfo("Installing new service: " + service);
                        // The service executable is taken to be the first file listed for that
                        // service in the manifest.
                        ServiceUtil.InstallService(GetNewServiceFileName(service));
                    }
                }
                catch (Exception ex)
                {
                    LogManager.WriteError(ex, "Error updating/installing service {0}", service);
                }
            }
		}

		/// <summary>
		/// Rebuild the service location for the subscribed services
		/// </summary>
		private void UpdateServiceLocation()
		{
            // Applies to every subscribed service, not only the updated ones.
            foreach (SubscriptionSettings s in _config.ServiceSubscriptions)
            {
                ServiceUtil.UpdateServiceLocation(s.Name, CombineWithin(_config.Updater.BaseDirectory, _manifest.AvailableVersion));
            }
		}

        /// <summary>
        /// Top-level queued files go to the base directory. Each queued subfolder goes to the base
        /// subfolder of the same name if that exists; otherwise the subfolder and its files are
        /// discarded.
        /// </summary>
        private void TryProcessUpdateQueue()
        {
            //do we have a queue 'in cue' of updates we should process?
            DirectoryInfo dir = new DirectoryInfo(Path.Combine(_config.Updater.BaseDirectory, "UpdateQueue"));
            if (!dir.Exists)
                return;

            foreach (FileInfo file in dir.GetFiles())
            {
                try
                {
                    // Copy first, then delete; a copy that still fails leaves the file queued for
                    // the next run.
                    file.CopyTo(Path.Combine(_config.Updater.BaseDirectory, file.Name),true);
                    file.Delete();
                }
                catch { }
            }

            foreach (DirectoryInfo q in dir.GetDirectories())
            {
                string destination = Path.Combine(_config.Updater.BaseDirectory, q.Name);
                if (Directory.Exists(destination))
                {
                    foreach (FileInfo file in q.GetFiles())
                    {
                        try
                        {
                            file.CopyTo(Path.Combine(destination, file.Name), true);
                            file.Delete();
                        }
                        catch { }
                    }

                    try
                    {
                        // A non-recursive delete, which fails while any file is still queued, so
                        // leftovers wait for another run.
                        q.Delete();
                    }
                    catch { }
                }
                else
                {
                    // The destination no longer exists, for example a removed version folder, so
                    // its queue is dropped.
                    q.Delete(true);
                }
            }

            try
            {
                // Also non-recursive, so the queue folder survives while anything is left in it.
                dir.Delete();
            }
            catch { }
        }

		/// <summary>
		/// Write new info to the config file
		/// </summary>
		private void UpdateConfigFile()
		{
			// Set before the hash is computed so the stored hash includes the new version.
			_config.InstalledVersion = _manifest.AvailableVersion;
			// An update location in the manifest redirects future checks and downloads to it.
			if (!string.IsNullOrEmpty(_manifest.UpdateLocation))
				_config.Updater.UpdateLocation = _manifest.UpdateLocation;

            UpdateModuleSettings();
            UpdateServiceSettings();

			// Reuses the cached header when present; if the first-run path skipped it, the request
			// is made here.
			_config.Updater.UpdateHash = GetCheckSumHash();
			
			//only write if its the default config file, write to local config
			if(!_isCustomConfig)
				_config.Update();
		}

        /// <summary>
        /// Only modules that are already subscribed are updated; other manifest modules are
        /// ignored.
        /// </summary>
        private void UpdateModuleSettings()
        {
            foreach (ModulePackage module in _manifest.Modules)
            {
                if (_config.ModuleSubscriptions.ContainsKey(module.Name))
                {
                    _config.ModuleSubscriptions[module.Name].InstalledVersion = module.Version;
                    _config.ModuleSubscriptions[module.Name].DisplayName = module.DisplayName;
                }
            }
        }

        private void UpdateServiceSettings()
        {
            foreach (ServicePackage service in _manifest.Services)
            {
                if (_config.ServiceSubscriptions.ContainsKey(service.Name))
                {
                    SubscriptionSettings current = _config.ServiceSubscriptions[service.Name];
                    current.InstalledVersion = service.Version;
                    current.DisplayName = service.DisplayName;
                    current.Port = service.Port;

                    // Settings declared by the manifest are merged into the matching setting
                    // group.
                    if (service.Settings.Length > 0)
                        TransferSettings(service);
                }
            }
        }

        private void TransferSettings(ServicePackage service)
        {
            // Finds the setting group named after the service, or creates and registers one.
            SettingGroup group = null;
            if (_config.SettingGroups.ContainsKey(service.Name))
            {
                group = _config.SettingGroups[service.Name];
            }
            else
            {
                group = new SettingGroup();
                group.Name = service.Name;
                _config.SettingGroups.Add(group);
            }

            foreach (SettingConfig setting in service.Settings)
            {
                SettingItem item = null;

                // Existing items keep their current Value; new items start with the manifest
                // default. In both cases DefaultValue is refreshed below.
                if (group.Items.ContainsKey(setting.Name))
                {
                    foreach (SettingItem i in group.Items)
                    {
                        if (i.Name == setting.Name)
                        {
                            item = i;
                            break;
                        }
                    }
                }
                else
                {
                    item = new SettingItem();
                    item.Name = setting.Name;
                    item.Value = setting.DefaultValue;
                    group.Items.Add(item);
                }
                item.DefaultValue = setting.DefaultValue;
            }
        }

		/// <summary>
		/// Get the application manifest
		/// </summary>
        private ServerApplicationInfo GetServerManififest()
        {
            // Downloaded once per instance; later calls return the same object.
            if (_manifest == null)
            {
                // A random file in the system temp folder holds the manifest only while it is
                // being parsed.
                string manifestName = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                try
                {
                    // The download is given a five-minute limit.
                    Downloader.Download(GetRemoteManifestUrl(), manifestName, TimeSpan.FromMinutes(5));

                    //download remote manifest
                    _manifest = ServerApplicationInfo.Deserialize(manifestName);
                }
                finally
                {
                    // The temp copy is removed whether or not deserialization succeeded.
                    FileInfo tmpManifest = new FileInfo(manifestName);
                    if (tmpManifest.Exists)
                        tmpManifest.Delete();
                }
            }
            return _manifest;
        }

        private string GetRemoteManifestUrl()
        {
            return FileUtility.AppendSlashURLorUNC(_config.Updater.UpdateLocation) + MANIFEST_FILENAME;
        }

		/// <summary>
		/// Get a list of the files needed to download for a user based on its subscribeded services/modules
		/// </summary>
		/// <returns></returns>
		private string[] GetFullDownloadFileList()
        {
            // A subscribed package contributes its files when a reinstall is forced, the current
            // version folder is missing, or its version differs. Names are de-duplicated, so a
            // file shared by two packages is downloaded once.
            DirectoryInfo currentDir = new DirectoryInfo(Path.Combine(_config.Updater.BaseDirectory, _config.InstalledVersion));
            List<string> fileList = new List<string>();
            
            foreach(ModulePackage module in _manifest.Modules)
            {
                if(_config.ModuleSubscriptions.ContainsKey(module.Name))
                {
                    if (_forceReInstall || !currentDir.Exists || module.Version != _config.ModuleSubscriptions[module.Name].InstalledVersion)
                    {
                        foreach (FileConfig fileInfo in module.Files)
                        {
                            if (!fileList.Contains(fileInfo.Name))
                                fileList.Add(fileInfo.Name);
                        }
                    }
                }
            }
            foreach (ServicePackage service in _manifest.Services)
            {
                if (_config.ServiceSubscriptions.ContainsKey(service.Name))
                {
                    if (_forceReInstall || !currentDir.Exists || service.Version != _config.ServiceSubscriptions[service.Name].InstalledVersion)
                    {
                        foreach (FileConfig fileInfo in service.Files)
                        {
                            if (!fileList.Contains(fileInfo.Name))
                                fileList.Add(fileInfo.Name);
                        }
                    }
                }
            }

            return fileList.ToArray();
		}

        /// <summary>
        /// Filter download results based on a package type
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
		private string[] GetFilteredDownloadFileList(PackageType type)
		{
            // Same selection rules as GetFullDownloadFileList, restricted to packages of the given
            // type.
            DirectoryInfo currentDir = new DirectoryInfo(Path.Combine(_config.Updater.BaseDirectory, _config.InstalledVersion));
            List<string> fileList = new List<string>();

            foreach (ModulePackage module in _manifest.Modules)
            {
                if (_config.ModuleSubscriptions.ContainsKey(module.Name) && module.Type == type)
                {
                    if (_forceReInstall || !currentDir.Exists || module.Version != _config.ModuleSubscriptions[module.Name].InstalledVersion)
                    {
                        foreach (FileConfig fileInfo in module.Files)
                        {
                            if (!fileList.Contains(fileInfo.Name))
                                fileList.Add(fileInfo.Name);
                        }
                    }
                }
            }
            foreach (ServicePackage service in _manifest.Services)
            {
                if (_config.ServiceSubscriptions.ContainsKey(service.Name) && service.Type == type)
                {
                    if (_forceReInstall || !currentDir.Exists || service.Version != _config.ServiceSubscriptions[service.Name].InstalledVersion)
                    {
                        foreach (FileConfig fileInfo in service.Files)
                        {
                            if (!fileList.Contains(fileInfo.Name))
                                fileList.Add(fileInfo.Name);
                        }
                    }
                }
            }

            return fileList.ToArray();
        }

		/// <summary>
		/// Get a list of files that can be copied locally from the existing installation
		/// </summary>
		/// <returns></returns>
		private string[] GetLocalCopyFileList()
		{
			List<string> copyFileList = new List<string>();

            // A forced reinstall downloads everything, so nothing is carried over from the old
            // folder.
            if (_forceReInstall)
                return copyFileList.ToArray();

            DirectoryInfo currentDir = new DirectoryInfo(Path.Combine(_config.Updater.BaseDirectory, _config.InstalledVersion));
            // Without an old version folder there is nothing to copy from.
            if (!currentDir.Exists)
                return copyFileList.ToArray();

            foreach (ModulePackage module in _manifest.Modules)
            {
                if (_config.ModuleSubscriptions.ContainsKey(module.Name) && module.Version == _config.ModuleSubscriptions[module.Name].InstalledVersion)
                {
                    // Modules are carried over only for the Core or LibraryUpdater types, while
                    // unchanged services of any type are.
                    if(module.Type == PackageType.Core || module.Type == PackageType.LibraryUpdater)
                    {
                        foreach (FileConfig fileInfo in module.Files)
                        {
                            if (!copyFileList.Contains(fileInfo.Name))
                                copyFileList.Add(fileInfo.Name);
                        }
                    }
                }
            }
            foreach (ServicePackage service in _manifest.Services)
            {
                if (_config.ServiceSubscriptions.ContainsKey(service.Name) && service.Version == _config.ServiceSubscriptions[service.Name].InstalledVersion)
                {
                    foreach (FileConfig fileInfo in service.Files)
                    {
                        if (!copyFileList.Contains(fileInfo.Name))
                            copyFileList.Add(fileInfo.Name);
                    }
                }
            }
            
            return copyFileList.ToArray();
		}

        /// <summary>
        /// Get all services needed to update/install
        /// </summary>
        /// <returns></returns>
        private string[] GetUpdatedServices()
        {
            // Unlike the file lists, this ignores whether the current version folder exists and
            // depends only on the flag and the versions.
            List<string> services = new List<string>();
            foreach (ServicePackage service in _manifest.Services)
            {
                if (_config.ServiceSubscriptions.ContainsKey(service.Name))
                {
                    if (_forceReInstall || service.Version != _config.ServiceSubscriptions[service.Name].InstalledVersion)
                    {
                        services.Add(service.Name);
                    }
                }
            }
            return services.ToArray();
        }
        /// <summary>
        /// Gt all services available
        /// </summary>
        /// <returns></returns>
        private string[] GetAllServices()
        {
            // Includes every service in the manifest, whether subscribed or not.
            List<string> services = new List<string>();
            foreach (ServicePackage service in _manifest.Services)
            {
                services.Add(service.Name);
            }
            return services.ToArray();
        }

        /// <summary>
        /// Get all services that are not subscribed
        /// </summary>
        /// <returns></returns>
        private string[] GetNonSubscribedServices()
        {
            // Manifest services with no subscription entry; these are the ones
            // UnistallNonSubscribedServices removes.
            List<string> services = new List<string>();
            foreach (ServicePackage service in _manifest.Services)
            {
                if (!_config.ServiceSubscriptions.ContainsKey(service.Name))
                {
                    services.Add(service.Name);
                }
            }
            return services.ToArray();
        }


		/// <summary>
		/// Retrieves the assembly file name for the new application service
		/// </summary>
		/// <returns></returns>
		private string GetNewServiceFileName(string serviceName)
		{
            // Returns the first file of the named service inside the new version folder; an
            // unknown name throws.
            foreach (ServicePackage service in _manifest.Services)
            {
                if (service.Name == serviceName)
                {
                    return CombineWithin(CombineWithin(_config.Updater.BaseDirectory, _manifest.AvailableVersion), service.Files[0].Name);
                }
            }
            throw new Exception("Could not fine file name for service " + serviceName);
		}

        /// <summary>
        /// Retrieves the assembly file name for the old application service
        /// </summary>
        /// <returns></returns>
        private string GetOldServiceFileName(string serviceName)
        {
            // Same lookup as GetNewServiceFileName, but resolved inside the currently installed
            // version folder.
            foreach (ServicePackage service in _manifest.Services)
            {
                if (service.Name == serviceName)
                {
                    return CombineWithin(CombineWithin(_config.Updater.BaseDirectory, _config.InstalledVersion), service.Files[0].Name);
                }
            }
            throw new Exception("Could not fine file name for service " + serviceName);
        }

        /// <summary>
        /// Combine a relative path with a base directory, keeping the result inside the base directory
        /// </summary>
        private static string CombineWithin(string baseDirectory, string relativePath)
        {
            // An empty base resolves to the current directory. Both paths are made absolute so
            // that .. segments are collapsed before the check.
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(baseDirectory) ? "." : baseDirectory);
            string combined = Path.GetFullPath(Path.Combine(basePath, relativePath));
            // The separator is appended so that C:\apps2 does not pass as inside C:\apps. As a
            // result an empty relative path, which resolves to the base itself, is rejected.
            string prefix = basePath.EndsWith(Path.DirectorySeparatorChar.ToString()) ? basePath : basePath + Path.DirectorySeparatorChar;
            // Example: base C:\apps with ..\x resolves to C:\x, which lacks the prefix C:\apps\
            // and throws. A rooted relative path replaces the base in Path.Combine and is checked
            // the same way.
            if (!combined.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Path '" + relativePath + "' is outside of " + basePath);
            return combined;
        }


        /// <summary>
        /// Subscription to core module is default
        /// </summary>
        private void ValidateCoreSubscriptions()
        {
            foreach (ModulePackage module in _manifest.Modules)
            {
                if(module.Type == PackageType.Core || module.Type == PackageType.Root)
                    if (!_config.ModuleSubscriptions.ContainsKey(module.Name))
                    {
                        SubscriptionSettings s = new SubscriptionSettings();
                        s.Name = module.Name;
                        s.DisplayName = module.DisplayName;
                        s.InstalledVersion = "1.0.0.0";
                        _config.ModuleSubscriptions.Add(s);
                    }
            }
            foreach (ServicePackage service in _manifest.Services)
            {
                if(service.Type == PackageType.Core)
                    if (!_config.ServiceSubscriptions.ContainsKey(service.Name))
                    {
                        SubscriptionSettings s = new SubscriptionSettings();
                        s.Name = service.Name;
                        s.DisplayName = service.DisplayName;
                        s.InstalledVersion = "1.0.0.0";
                        s.Port = service.Port;
                        _config.ServiceSubscriptions.Add(s);
                    }
            }
        }

        private void ValidateEnsuredSubscriptions()
        {
            // Nothing to add when no names were supplied through EnsureSubscriptions.
            if (_ensureSubscriptions.Count == 0)
                return;

            foreach (ModulePackage module in _manifest.Modules)
            {
                if (_ensureSubscriptions.Contains(module.Name))
                    if (!_config.ModuleSubscriptions.ContainsKey(module.Name))
                    {
                        SubscriptionSettings s = new SubscriptionSettings();
                        s.Name = module.Name;
                        s.DisplayName = module.DisplayName;
                        s.InstalledVersion = "1.0.0.0";
                        _config.ModuleSubscriptions.Add(s);
                    }
            }
            foreach (ServicePackage service in _manifest.Services)
            {
                if(_ensureSubscriptions.Contains(service.Name))
                    if (!_config.ServiceSubscriptions.ContainsKey(service.Name))
                    {
                        SubscriptionSettings s = new SubscriptionSettings();
                        s.Name = service.Name;
                        s.DisplayName = service.DisplayName;
                        s.InstalledVersion = "1.0.0.0";
                        s.Port = service.Port;
                        _config.ServiceSubscriptions.Add(s);
                    }
            }
        }

        /// <summary>
        /// Send a file to an update queue to copy next update cycle
        /// </summary>
        /// <param name="sourceFile"></param>
        private void SendFileToUpdateQueue(string sourceFile, string subDirectory)
        {
            // Files queued here are applied by TryProcessUpdateQueue on a later IsUpdateNeeded or
            // RunUpdater call.
            string updateQueue = Path.Combine(_config.Updater.BaseDirectory, "UpdateQueue");
            if (!Directory.Exists(updateQueue))
                Directory.CreateDirectory(updateQueue);

            if (subDirectory != "")
            {
                updateQueue = Path.Combine(updateQueue, subDirectory);
                if (!Directory.Exists(updateQueue))
                    Directory.CreateDirectory(updateQueue);
            }

            // Only the file name is kept, so bin\A.dll is queued as A.dll. A queued file with the
            // same name is overwritten.
            File.Copy(sourceFile, Path.Combine(updateQueue, Path.GetFileName(sourceFile)), true);
        }

		#endregion

		#region Public Properties

		/// <summary>
		/// Falls back to HttpDownloader on first read. Assign another IDownloader before any
		/// manifest or file download for it to be used.
		/// </summary>
		public IDownloader Downloader
		{
			get
			{
				if (_downloader == null)
					_downloader = new HttpDownloader();
				return _downloader;
			}
			set
			{
				_downloader = value;
			}
		}

		/// <summary>
		/// Besides the public setter, EvaluateIfUpdateAll can turn this on during RunUpdater. It
		/// then widens the download, service and cleanup selections.
		/// </summary>
		private bool _forceReInstall;
		public bool ForceReinstall
		{
			get { return _forceReInstall; }
			set { _forceReInstall = value; }
		}

		#endregion
    }
}
