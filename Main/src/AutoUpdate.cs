/*
 * Checks a remote version list for a newer build of a named widget, and offers and runs the
 * update. Start launches a worker thread (StartThread) that decides whether to check, reads the
 * remote list and publishes the result through the lock-guarded StateClass. A one-second UI timer
 * polls that state until it leaves VS_None, then stops itself and the thread and shows either the
 * update dialog or an up-to-date message. StartProcess later downloads the package with a progress
 * dialog, launches a temporary copy of the updater and exits the application. Static fields carry
 * the version strings, package address and changelog from the worker to the UI code.
 */
using System;
using System.IO;
using System.Net;
using System.Windows.Forms;
using System.Diagnostics;
using System.ComponentModel;
using System.Reflection;
using System.Threading;
using Microsoft.Win32.SafeHandles;

using XnaUtils;

namespace Main
{
	//////////////////////////////////////////////////////////////////////
	// Class StateClass                                                 //
	//////////////////////////////////////////////////////////////////////
	public class StateClass : SharedResource
	{
		private VersionState m_updateState = VersionState.VS_None;
		public enum VersionState { VS_None, VS_Uptodate, VS_Obsolete, VS_Unknown };
		public VersionState UpdateState 
		{ 
			get 
			{
				VersionState returnValue;
				// The value is copied to a local inside the read lock, so the return happens after
				// the lock is released.
				using (ReaderLock)
				{
					returnValue = m_updateState;
				}
				return returnValue;
			} 
			set
			{
				using (WriterLock)
				{
					m_updateState = value;
				}
			}
		}
	}

	//////////////////////////////////////////////////////////////////////
	// Class AutoUpdate                                                 //
	//////////////////////////////////////////////////////////////////////
	static class AutoUpdate
	{
		static string m_changelog = "";
		static string m_urladdress = "";
		static string m_widgetName = "";
		static string m_localFile = "";
		static string m_oldVersion = "";
		static string m_newVersion = "";
		/// <summary>
		/// True for an automatic check at startup. It adds a 5 s delay and suppresses the
		/// "up-to-date" and "not found" messages.
		/// </summary>
		static Boolean m_auto = false;
		static IWin32Window m_parent;
		static System.Windows.Forms.Timer m_timer = null;
		/// <summary>
		/// Together with m_myThread, this keeps Start from launching a second check while one is
		/// pending.
		/// </summary>
		static Boolean m_timerOn = false;
		static System.Threading.Thread m_myThread = null;
		static StateClass m_sc = new StateClass();
		static WebClient m_dlClient;
		static DownLoadProcess m_progressDlg;
		/// <summary>
		/// Polled by the waiting worker; StopThread clears it so the wait ends early.
		/// </summary>
		static Boolean m_isThreadRunning = true;

		//////////////////////////////////////////////////////////////////
		// public static void Start(Boolean p_auto, string p_name)      //
		//////////////////////////////////////////////////////////////////
		public static void Start(Boolean p_auto, string p_name)
		{
			// Fullscreen is left and the arguments are recorded on every call, even when a check
			// is already running and no new thread is started.
			NotFullScreen();
			m_widgetName = p_name;
			m_parent = Controller.g_mainForm;
			m_auto = p_auto;

			if(m_myThread == null && m_timerOn == false)
			{
				m_isThreadRunning = true;
				m_myThread = new System.Threading.Thread(new System.Threading.ThreadStart(StartThread));
				m_myThread.Name = "Update Thread";
				m_myThread.Start();

                // Registered with StopThread as its stop callback, so the thread manager can end
                // the wait at shutdown.
                Controller.g_threadManager.RegisterThread(m_myThread, StopThread);

				// VS_None is the "not finished" value that TimerTick waits on.
				m_sc.UpdateState = StateClass.VersionState.VS_None;
				StartTimer();
			}
		}

		//////////////////////////////////////////////////////////////////
		// private static void NotFullScreen()                          //
		//////////////////////////////////////////////////////////////////
		private static void NotFullScreen()
		{
			if(Controller.g_renderingManager.IsFullScreen)
			{
				Controller.g_controller.MainFormToggleFullscreen();
			}
		}

		//////////////////////////////////////////////////////////////////
		// private static void StartTimer()                             //
		//////////////////////////////////////////////////////////////////
		private static void StartTimer()
		{
			if(m_timer == null)
			{
				m_timer = new System.Windows.Forms.Timer();
				// The timer polls the shared state once a second.
				m_timer.Interval = 1000; // 1 mp
				m_timer.Tick += new EventHandler(TimerTick);	
			}

			if(m_timerOn == false)
			{
				m_timerOn = true;
				m_timer.Start();
			}
		}

		//////////////////////////////////////////////////////////////////
		// private static void TimerTick(Object sender, EventArgs eArgs)//
		//////////////////////////////////////////////////////////////////
		private static void TimerTick(Object sender, EventArgs eArgs)
		{
			if(sender == m_timer )
			{
				// The worker has not published a result yet, so polling continues.
				if(m_sc.UpdateState == StateClass.VersionState.VS_None)
					return;

				m_timerOn = false;
				m_timer.Stop();
				// Clearing the thread reference here lets a later Start launch a new check.
				StopThread();

				// VS_Unknown shows nothing here; for manual checks the worker has already shown
				// its own message.
				if(m_sc.UpdateState == StateClass.VersionState.VS_Obsolete)
				{
					new DlgUpdate(m_parent, m_oldVersion, m_newVersion, m_widgetName);
				}
				else if(m_auto == false &&
						m_sc.UpdateState == StateClass.VersionState.VS_Uptodate)
					MessageBoxDialog.Show("SphereBrowser", "Your version is up-to-date!", MessageBoxDialog.IconType.Information);
			}
		}
		
		//////////////////////////////////////////////////////////////////
		// public static void StartThread()                             //
		//////////////////////////////////////////////////////////////////
		public static void StartThread()
		{
			// Auto mode waits 10 × 500 ms = 5 s, returning early if StopThread runs, and then
			// checks at most once per day. Manual mode always checks and stamps today's date. The
			// settings are saved so that date persists, and the result goes into m_sc for
			// TimerTick.
			Boolean needcheck = true;

			if(m_auto)
			{
				int i;
				for(i = 0; i < 10; i++)
				{
					if(m_isThreadRunning == false)
						return;

					System.Threading.Thread.Sleep(500);
				}
				// False when today's date string does not sort after the stored one, meaning a
				// check already ran today; the result is then reported as up-to-date without a
				// request.
				needcheck = NeedChecking(false);
			}
			else
			{
				NeedChecking(true);
			}

			Main.Properties.Settings.Default.Save();

			if(needcheck)
			{
				// Also fills m_urladdress (the package address) through the ref parameter;
				// StartProcess later downloads from it.
				m_sc.UpdateState = NewerVersionExists(ref m_urladdress);
			}
			else
				m_sc.UpdateState = StateClass.VersionState.VS_Uptodate;
		}
		
		//////////////////////////////////////////////////////////////////
		// private static void StopThread()                             //
		//////////////////////////////////////////////////////////////////
		private static void StopThread()
		{
			// Only a flag is set and the reference cleared; the thread is not joined and finishes
			// on its own.
			m_isThreadRunning = false;
			m_myThread = null;
		}

		//////////////////////////////////////////////////////////////////
		// public static void CallAboutUrl()                            //
		//////////////////////////////////////////////////////////////////
		public static void CallAboutUrl()
		{
			String version = "";
			String urladdress = "";
			String urlHtml = "";
			String changelog = "";

			// The remote list is read again, and its fifth field is opened only if IsWebPage
			// accepts it.
			if(ReadDataFromFarFile(ref version, ref urladdress, ref changelog, ref urlHtml) && IsWebPage(urlHtml))
			{
					Launch(urlHtml, "", "");
			}
			else
			{
				MessageBoxDialog.Show("SphereBrowser", "Information not found!", MessageBoxDialog.IconType.Exclamation);
			}
		}

		//////////////////////////////////////////////////////////////////
		// public static void StartProcess()                            //
		//////////////////////////////////////////////////////////////////
		public static void StartProcess()
		{
            // The updater is copied to the temp folder first and launched from there. It is given
            // the quoted uninstall script path and the quoted downloaded file, and the application
            // exits once the launch has been requested.
            Assembly asm = Assembly.GetExecutingAssembly();
            String ExePath = Path.GetDirectoryName(asm.Location);

            String UninstallNameOnly = "Uninstall.bat";
            String UpdaterPath = CopyUpdater(ExePath);

            String UninstallPath = Path.Combine(ExePath, UninstallNameOnly);
            // Quotes are added so that paths containing spaces stay single command-line arguments.
            Quoting(ref UninstallPath);

            if (LocalCopy())
            {
                Quoting(ref m_localFile);
                Launch(UpdaterPath, UninstallPath, m_localFile);
                Application.Exit();
            }
            else
            {
                MessageBoxDialog.Show("SphereBrowser", "Unsuccessful Downloading!", MessageBoxDialog.IconType.Exclamation);
            }
		}
		
		//////////////////////////////////////////////////////////////////
		// private static Boolean LocalCopy()                           //
		//////////////////////////////////////////////////////////////////
		private static Boolean LocalCopy()
		{
			// Downloads the package into the temp folder under the last segment of its address and
			// reports whether a local file remains. ShowDialog is modal, so the method waits until
			// DownloadFileCallback closes the dialog. Any failure, whether a throw here or an
			// error or cancel in the callback, clears m_localFile, and the result is read from
			// that field.
			Boolean success = false;

			try
			{
				String localfolder = Path.GetTempPath();
				m_localFile = Path.Combine(localfolder, Path.GetFileName(m_urladdress));

				m_dlClient = new WebClient();

				// No cache is used, so the package is fetched from the server every time.
				System.Net.Cache.RequestCachePolicy rcp = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
				m_dlClient.CachePolicy = rcp;

				m_progressDlg = new DownLoadProcess();

                Uri uri = new Uri(m_urladdress);

                m_dlClient.DownloadFileCompleted += new AsyncCompletedEventHandler(DownloadFileCallback);
                m_dlClient.DownloadProgressChanged += new DownloadProgressChangedEventHandler(DownloadProgressCallback);
                m_dlClient.DownloadFileAsync(uri, m_localFile);
                m_progressDlg.ShowDialog(m_parent);
			}
			catch
			{
				m_localFile = "";

				if(m_progressDlg.Visible) 
					m_progressDlg.Close();
			}
			finally
			{
				success = m_localFile.Length > 0;
			}

			return success;
		}

		//////////////////////////////////////////////////////////////////
		// void DownloadFileCallback(Object sender, AsyncCompletedEventArg e) //
		//////////////////////////////////////////////////////////////////
		private static void DownloadFileCallback(Object sender, AsyncCompletedEventArgs e)
		{
			// UserCancel leads here with Cancelled set, which makes LocalCopy report failure.
			if(e.Cancelled || e.Error != null)
			{
				m_localFile = "";
			}
			// Closing the dialog is what returns control from ShowDialog in LocalCopy.
			if(m_progressDlg.Visible) 
				m_progressDlg.Close();
		}

		//////////////////////////////////////////////////////////////////
		// void DownloadProgressCallback(Object sender, DownloadProgressChangedEventArgs e)
		//////////////////////////////////////////////////////////////////
		private static void DownloadProgressCallback(Object sender, DownloadProgressChangedEventArgs e)
		{
			// Percentages from the client are passed straight to the progress bar.
			m_progressDlg.SetProgressBar(e.ProgressPercentage);
		}

		//////////////////////////////////////////////////////////////////
		// public static void UserCancel()                              //
		//////////////////////////////////////////////////////////////////
		public static void UserCancel()
		{
			// Valid only after LocalCopy has created m_dlClient.
			m_dlClient.CancelAsync();
		}

		//////////////////////////////////////////////////////////////////
		// public static void ShowChangelog()                           //
		//////////////////////////////////////////////////////////////////
		public static void ShowChangelog()
		{
			// m_changelog is filled only after a successful version read.
			if(IsWebPage(m_changelog))
				Launch(m_changelog, "", "");
		}

		//////////////////////////////////////////////////////////////////
		// private static Boolean IsWebPage(string p_url)               //
		//////////////////////////////////////////////////////////////////
		// the pages the update host names are opened only as web pages: the shell would start
		// any other file or program they named
		private static Boolean IsWebPage(string p_url)
		{
			Uri uri;
			// A relative address, a file path or any scheme other than http or https gives false.
			return Uri.TryCreate(p_url, UriKind.Absolute, out uri) &&
				(uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
		}

		//////////////////////////////////////////////////////////////////
		// private static Boolean NeedChecking()                        //
		//////////////////////////////////////////////////////////////////
		private static Boolean NeedChecking(Boolean p_force)
		{
			Boolean returnValue;

			// Builds today's date as an eight-digit year-month-day string, zero-padded by "{0:0#}"
			// (3 becomes "03"). Equal length and zero padding let an ordinal string comparison
			// order the dates.
			DateTime today = DateTime.Now;
			
			string todayString = today.Year.ToString();
			todayString += String.Format("{0:0#}{1:0#}", today.Month, today.Day);

			String lastdate = Main.Properties.Settings.Default.LastUpDate;

			// A null stored value compares as earlier, so it counts as needing a check.
			Int32 compareValue = todayString.CompareTo(lastdate);
			returnValue = (compareValue > 0);

			// The stored date is overwritten only when a check is due or when the call is forced.
			if(returnValue == false && p_force == false)
				return returnValue;
			
			Main.Properties.Settings.Default.LastUpDate = todayString;
			return returnValue;
		}

		//////////////////////////////////////////////////////////////////
		// public static string GetWWFileVersion()                      //
		//////////////////////////////////////////////////////////////////
		public static string GetWWFileVersion()
		{
			// "0.0" is returned when the assembly has no file-version attribute.
			string fileversion = "0.0";
			Assembly asm = Assembly.GetExecutingAssembly();
			object[] attributes = asm.GetCustomAttributes(typeof(AssemblyFileVersionAttribute), false);

			foreach (object attr in attributes)
			{
				if (attr is AssemblyFileVersionAttribute)
				{
					AssemblyFileVersionAttribute productAttr = 
						(AssemblyFileVersionAttribute)attr;

					fileversion = productAttr.Version;
					break;
				}
			}
			return(fileversion);
		}

		//////////////////////////////////////////////////////////////////
		// private static StateClass.VersionState NewerVersionExists()  //
		//////////////////////////////////////////////////////////////////
		private static StateClass.VersionState  NewerVersionExists(ref string p_path)
		{
			StateClass.VersionState returnValue = StateClass.VersionState.VS_Unknown;
			String myVersion = GetWWFileVersion();

			String lc_farversion = "";
			String lc_urlHtml = "";

			// On success this also fills the package address and m_changelog through the ref
			// parameters, and stores both version strings for the update dialog.
			if(ReadDataFromFarFile(ref lc_farversion, ref p_path, ref m_changelog, ref lc_urlHtml))
			{
				m_oldVersion = myVersion;
				m_newVersion = lc_farversion;

				// Obsolete means the remote version is strictly newer; an equal or older remote
				// version, or one that cannot be parsed, counts as up-to-date.
				returnValue = (CompareSpecStrings(myVersion, lc_farversion))
										? StateClass.VersionState.VS_Obsolete
										: StateClass.VersionState.VS_Uptodate;
			}
			else
			{
				returnValue = StateClass.VersionState.VS_Unknown;
                if (!m_auto)
                    MessageBoxDialog.Show("SphereBrowser", "Version information not found!",
                    MessageBoxDialog.IconType.Exclamation);
			}
			return returnValue;
		}

		//////////////////////////////////////////////////////////////////
		// private static Boolean CompareSpecStrings(String p_str1, String p_str2)   //
		//////////////////////////////////////////////////////////////////
		private static Boolean CompareSpecStrings(String p_str1, String p_str2)
		{
			try
			{
				int part1, part2;
				for(int i = 1; i < 5; i++)
				{
					part1 = SpecStringToNumber(p_str1, i);
					part2 = SpecStringToNumber(p_str2, i);

					if(part1 > part2)
						return false;

					if(part1 < part2)
						return true;
				}
			}
			catch
			{
				// A version with fewer than four numeric parts throws in SpecStringToNumber and is
				// treated as not newer.
				return false;
			}
			return false;
		}

		//////////////////////////////////////////////////////////////////
		// private static int SpecStringToNumber(String p_str, int p_which)   //
		//////////////////////////////////////////////////////////////////
		private static int SpecStringToNumber(String p_str, int p_which)
		{
			int[] indx = new int[5];
			
			indx[0] = 0;
			indx[1] = 1 + p_str.IndexOf('.', indx[0]);
			indx[2] = 1 + p_str.IndexOf('.', indx[1]);
			indx[3] = 1 + p_str.IndexOf('.', indx[2]);
			indx[4] = 1 + p_str.Length;

			string tmpnum = p_str.Substring(indx[p_which - 1], indx[p_which] - indx[p_which - 1]-1);
			return (Convert.ToInt32(tmpnum));
		}

		//////////////////////////////////////////////////////////////////
		// private static Boolean ReadDataFromFarFile(String p_version, String p_path)//
		//////////////////////////////////////////////////////////////////
		private static Boolean ReadDataFromFarFile(ref string p_version, ref string p_path, ref string p_change, ref String p_html)
		{
			Boolean returnValue = false;

			try
			{
                // Each line of the remote list holds five double-quoted fields: widget name,
                // version, package address, changelog page and info page. The first line whose
                // name matches m_widgetName fills the ref parameters.
                String urladdress = Main.Properties.Settings.Default.VersionsUrl;

				WebClient dlClient;
				System.IO.Stream stream;
			
				dlClient = new WebClient();
				System.Net.Cache.RequestCachePolicy rcp = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
				dlClient.CachePolicy = rcp;

				// Caching is disabled here too, so every check sees the current list.
				stream = dlClient.OpenRead(urladdress);
				using (StreamReader SR = new StreamReader(stream))
				{
					string record;
					string[] tmpDataArray = new string[5];
					int pos_end, pos_beg;
					char pos_separator = '"';

					do
					{
						record = SR.ReadLine();
						pos_beg = -1;
						
						for(int i = 0; i < 5; i++)
						{
							// pos_end finds an opening quote and pos_beg the matching closing
							// quote. For "W" "1.0" the first pass gives 0 and 2, so the field is
							// "W".
							pos_end = record.IndexOf(pos_separator, pos_beg + 1);
							pos_beg = record.IndexOf(pos_separator, pos_end + 1);
							// A line with fewer than five quoted fields leaves pos_beg negative,
							// which also ends the outer loop, so scanning stops at the first such
							// line.
							if(pos_beg < 0)
							{
								break;
							}

							tmpDataArray[i] = record.Substring(pos_end + 1, pos_beg - pos_end - 1);
						} 

						// Reaching the end of the stream without a match makes record null; the
						// next IndexOf then throws, and the catch returns false.
						if(pos_beg > 0 && (tmpDataArray[0] == m_widgetName))
						{
							p_version = tmpDataArray[1];
							p_path = tmpDataArray[2];
							p_change = tmpDataArray[3];
							p_html = tmpDataArray[4];
							returnValue = true;
							break;
						}
					}	while (pos_beg > 0);
					
					SR.Close();
				}	
			}
			catch
			{
				return false;
			}
			
			return returnValue;
		}

		//////////////////////////////////////////////////////////////////
		// private static void  Launch()                                //
		//////////////////////////////////////////////////////////////////
		private static void Launch(string p_path, string p_param1, string p_param2)
		{
			try
			{
				ProcessStartInfo psi = new ProcessStartInfo(p_path);

				// Arguments are set only when the first one is non-empty, and the two are joined
				// with a single space.
				if(p_param1.Length > 0)
					psi.Arguments = p_param1 + " " + p_param2;

				psi.RedirectStandardOutput = false;
				psi.UseShellExecute = true;
				psi.WindowStyle = ProcessWindowStyle.Normal;
				// Shell execute lets a web address open in the default browser as well as start a
				// program; any failure is shown in a message box.
				FileUtils.ShellStart(psi);
			}
			catch (Exception e)
			{
				MessageBoxDialog.Show("SphereBrowser", "Launch \n" + e.ToString(), MessageBoxDialog.IconType.Exclamation);
            }
		}

		//////////////////////////////////////////////////////////////////
		// private static string CopyUpdater(string p_exeFolder)                      //
		//////////////////////////////////////////////////////////////////
		private static string CopyUpdater(string p_exeFolder)
		{
            try
            {
                const String exeName = "Updater.exe";
                string tempPath = Path.GetTempPath();
                string source = Path.Combine(p_exeFolder, exeName);
                string target = Path.Combine(tempPath, exeName);

                // Any existing temp copy is overwritten. After an error the empty return value
                // makes the later Launch fail and report it.
                File.Copy(source, target, true);
                return target;
            }
            catch (Exception e)
            {
                MessageBoxDialog.Show("SphereBrowser", "CopyUpdater\n" + e.ToString(), MessageBoxDialog.IconType.Exclamation);
            }
            return "";
        }
		
		//////////////////////////////////////////////////////////////////
		// void Quoting(ref string p_str)                               //
		//////////////////////////////////////////////////////////////////
		private static void Quoting(ref string p_str)
		{
			string dm = "\"";
			p_str = dm + p_str + dm;
		}
	}
}
