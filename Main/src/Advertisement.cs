/*
 * Shows up to two stacked, animated banner bars in a rendering view. Director shows entries from a
 * bundled default XML list, starts a timer and returns the bars' height. Each timer tick drives a
 * small state machine. The first tick starts an asynchronous download of the advertiser XML, and
 * once its callback reports success, a later tick parses the file into the shared m_bannersList
 * and starts the image downloads. Each successful image callback restarts the timer and redraws.
 * Redraws choose banners by a priority-weighted random pick, but only while m_needToDownload
 * equals m_downloaded. The static g_advertisement is how other code resizes and stops the
 * instance.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;

using XnaUtils;
using XnaRM;
using System.Runtime.InteropServices;
using System.Xml;

namespace Main
{
	/// <summary>
	/// One advertiser entry, filled from the attributes of an XML element. m_priority is a weight
	/// for the random pick; an entry at 0 gets no weight and is not downloaded. m_count is the
	/// number of animation frames, and m_time is handed to the bar as its per-frame time.
	/// </summary>
	public class BannersData
	{
		public String m_name;
		public String m_banner;
		/// <summary>
		/// Not set by the constructor. It stays null until DownloadBanners or CreateDefaultBanners
		/// gives it a local path, so bars built earlier get a null image path.
		/// </summary>
		public String m_bannerFullpath;
		public String m_link;
		public double m_priority;
		public double m_time;
		public ushort m_count;
		/// <summary>
		/// True only for the bundled entries marked by CreateDefaultBanners; their link is resolved
		/// through the media folder instead of being used as written.
		/// </summary>
		public Boolean m_default = false;

		public BannersData()
		{
			m_name = "";
			m_banner = "";
			m_link = "";
			m_priority = 0;
			m_time = 0;
			m_count = 1;
			m_default = false;
		}
	}

	//////////////////////////////////////////////////////////////////
	// class Advertisement                                          //
	//////////////////////////////////////////////////////////////////
	internal class Advertisement
	{
		/// <summary>
		/// Progress of the advertiser XML: none, then started when the download is requested, then
		/// downloaded or false from the callback, then localcopyRead after parsing. Nothing in this
		/// class moves the state out of AXSfalse, so a failed download is not requested again.
		/// </summary>
		private enum AdXmlState	{	AXSnone, AXSstarted, AXSfalse, AXSdownloaded, AXSlocalcopyRead	};

		private string m_adXmlLocalCopy;
		private string m_adXmlUrl_default = "Banners\\advertisers_default.xml";
		private string m_bannersUrl_default = "Banners\\";
		private string m_adXmlUrl = "http://www.vendor.example/Advertisement/advertisers.xml";
		private string m_bannersUrl = "http://www.vendor.example/Advertisement";
		private string m_bannerRoot = @"c:\Temp";
		private List<BannersData> m_bannersList;
		/// <summary>
		/// The two counters are compared by StartToCreating: a random redraw happens only while
		/// they are equal, which is also the case before DownloadBanners first resets them.
		/// </summary>
		private int m_needToDownload;
		private int m_downloaded;
		private int m_interval;
		/// <summary>
		/// Height returned by StartToCreating when it draws nothing.
		/// </summary>
		private int m_top = 180;
		private Boolean m_bBannersDownloaded;

		private BannerBar m_banner1		= null;
		private BannerBar m_banner2		= null;
		private XnaRM.RenderingView m_renderingView = null;
		private System.Windows.Forms.Timer m_timer = null;
		public static Advertisement g_advertisement;
		/// <summary>
		/// Neither interval is used until Init scales it; after that, only the long one is assigned
		/// to m_interval.
		/// </summary>
		private int m_intervalShort = 30*1000;
		private int m_intervalLong = 3*60*1000;
		private AdXmlState m_adXmlState = AdXmlState.AXSnone;

		//////////////////////////////////////////////////////////////////

		public Advertisement(string p_xml)
		{
			// p_xml is a base address: the list is fetched from base + "/advertisers.xml" and each
			// image from base + "/" + image name.
			m_adXmlUrl = p_xml + "/advertisers.xml";
			m_bannersUrl = p_xml;
			Init();
		}

		//////////////////////////////////////////////////////////////////

		void Init()
		{
			// With a factor of 1 the intervals stay as declared; a larger factor divides both (2
			// gives 15 s and 90 s).
			int factor = 1;
			m_intervalShort /= factor;
			m_intervalLong /= factor;
			// Published before anything else, so the most recently constructed instance is the one
			// the rest of the program reaches.
			g_advertisement = this;
			m_bannersList = new List<BannersData>();
			m_interval = m_intervalLong;
			m_timer = new System.Windows.Forms.Timer();
			m_timer.Interval = m_interval;
			m_timer.Tick += new EventHandler(TimerTick);	
		}

		//////////////////////////////////////////////////////////////////

		void TimerTick(Object sender, EventArgs eArgs)
		{
			// Restoring m_interval here replaces the 2000 ms first delay that Director sets. After
			// the first tick the timer runs on the long interval.
			m_timer.Interval = m_interval;
			TryToDownload();
			StartToCreating(false);
		}

		//////////////////////////////////////////////////////////////////

		public void Finish()
		{
			// Only the timer is stopped; downloads already started still call back, and their
			// success path restarts the timer.
			m_timer.Stop();
		}

		//////////////////////////////////////////////////////////////////

		public int Director(XnaRM.RenderingView p_renderingView)
		{
			// The view has to be stored before CreateDefaultBanners, because the bars are created
			// inside it.
			m_renderingView = p_renderingView;
			// A short first delay, so the first download attempt comes soon after startup rather
			// than after the full interval.
			m_timer.Interval = 2000;
			m_timer.Start();

			CreateDefaultBanners();

			m_bBannersDownloaded = false;
			// The counters are both 0 here, so this goes to CreateRandomBannerBars. That path
			// removes the default bars just created and rebuilds them from the list, and the
			// returned value becomes the bottom edge of the last bar.
			return StartToCreating(true);
		}

		//////////////////////////////////////////////////////////////////
		void TryToDownload()
		{
			if(m_adXmlState == AdXmlState.AXSnone)
			{
				// The state is set before the download starts, so a tick that comes before the
				// callback does not request the file a second time.
				m_adXmlState = AdXmlState.AXSstarted;
				DownloadAdXmlFile();
			}

			// Parsing happens on the first tick after the callback reports success, not inside the
			// callback. The flag makes sure the list is read and the images are requested only
			// once.
			if(	m_adXmlState == AdXmlState.AXSdownloaded &&
			    m_bBannersDownloaded == false)
			{
				// New entries are appended after the bundled defaults already in the list. The
				// defaults keep priority 0, so they carry no weight and are skipped by
				// DownloadBanners.
				ReadAdXmlFile(m_adXmlLocalCopy);
				m_adXmlState = AdXmlState.AXSlocalcopyRead;
				DownloadBanners();
				m_bBannersDownloaded = true;
			}

			m_interval = m_intervalLong;
		}

		//////////////////////////////////////////////////////////////////

		int StartToCreating(Boolean p_default)
		{
			// Three cases. Equal counters give a random redraw. Unequal counters with p_default
			// give the first two entries. Unequal counters without it change nothing and return
			// m_top (180). For example, with 3 images counted and 1 finished, a tick leaves the
			// current bars as they are.
			int top = m_top;

			if(m_needToDownload == m_downloaded)
				top = CreateRandomBannerBars();
			else if(p_default)
				top = CreateBannerBars(0, 1);

			return top;
		}
		
		//////////////////////////////////////////////////////////////////
		// void ReadOpenedXmlStream(Stream p_stream)                    //
		//////////////////////////////////////////////////////////////////
		void ReadOpenedXmlStream(Stream p_stream)
		{
			// Walks every node of the document. An Advertisement element with attributes starts a
			// new entry. The attributes of any element that has attributes are then copied into
			// the current entry by name, and unknown names are ignored. Entries go into
			// m_bannersList in document order.
			Boolean bSuccess = true;
			XmlTextReader reader = null;

			// Starts at -1 so that the first Advertiser element does not push the empty entry
			// created below; every later Advertiser pushes the one before it.
			int indx = -1;

			BannersData bandata = new BannersData();

			try
			{
				reader = new XmlTextReader (p_stream);
				// With no resolver, external entities and DTDs are not fetched.
				reader.XmlResolver = null;
                // Skips the declaration and whitespace, so the first check already sees the root
                // element.
                reader.MoveToContent();

				do
				{
					if (reader.HasAttributes)
					{
						if(reader.Name == "Advertiser")
						{
							if(indx >= 0)
								m_bannersList.Add(bandata);

							bandata = new BannersData();
							indx++;
						}
						// The Advertiser element's own attributes land in the entry that was just
						// created, because the new entry is made before this loop.
						for(int i = 0; i < reader.AttributeCount; i++)
						{
							reader.MoveToAttribute(i);
							switch(reader.Name)
							{
								case "Name":
									bandata.m_name = reader.Value;
									break;
								case "Priority":
									// Parses the attribute text as an XML double. A malformed
									// value throws, which sends control to the catch and drops the
									// entry being built.
									bandata.m_priority = reader.ReadContentAsDouble();
									break;
								case "BannerImage":
									bandata.m_banner = reader.Value;
									break;
								case "Link":
									bandata.m_link = reader.Value;
									break;
								case "FrameCount":
									// The cast keeps the low 16 bits: 70000 becomes 4464, and a
									// negative count wraps to a large one.
									bandata.m_count = (ushort)reader.ReadContentAsInt();
									break;
								case "TimestepInSeconds":
									bandata.m_time = reader.ReadContentAsDouble();
									break;
								default:
									break;
							}
						}
						// Returns from the last attribute to its element, so the next Read
						// continues from the element rather than from an attribute.
						reader.MoveToElement();
					}
				}while (reader.Read());
			}
			catch
			{
				// Entries pushed before the error stay in the list; only the one being built is
				// lost.
				bSuccess = false;
			}
			finally
			{
				if(reader != null)
					reader.Close();

				// The stream passed in is closed here as well, so callers must not use it
				// afterwards.
				if(p_stream != null)
					p_stream.Close();

				// success or failure add last entry if there is one
				// if false don't add;
				if(bSuccess)
					m_bannersList.Add(bandata);
			}
		}

		//////////////////////////////////////////////////////////////////

		void ReadAdXmlFile(string p_xmlFile)
		{
			try
			{
				// A missing or locked file throws here and is swallowed below, leaving the list
				// unchanged.
				Stream stream = File.Open(p_xmlFile, FileMode.Open);
				ReadOpenedXmlStream(stream);
			}
			catch
			{
				
			}
		}

		//////////////////////////////////////////////////////////////////
		// int CreateRandomBannerBars()                                 //
		//////////////////////////////////////////////////////////////////
		int CreateRandomBannerBars()
		{
			// Chooses the two list indexes to show, with -1 meaning no choice. With 0 entries no
			// bar is built. With 1 entry only index 0 is shown. With 2 equal priorities both are
			// shown, and with 3 entries indexes 0 and 2 are shown. Any other case uses two
			// independent weighted draws, which can land on the same entry.
			int index1 = -1;
			int index2 = -1;

			Double sumPriority = 0;
			Double random = 0;

			Boolean dDone = false;
			Boolean mergeEqualPrior = false;


			if(m_bannersList.Count < 1)
				dDone = true;

			if(dDone == false &&
				m_bannersList.Count == 1)
			{
				index1 = 0;
				dDone = true;
			}

			if(dDone == false &&
				m_bannersList.Count == 2)
			{
				if(	m_bannersList[0].m_priority == m_bannersList[1].m_priority ||
					mergeEqualPrior)
				{
					index1 = 0;
					index2 = 1;
					dDone = true;
				}
			}

			if(dDone == false &&
				m_bannersList.Count == 3)
			{
				index1 = 0;
				index2 = 2;
				dDone = true;
			}

			if(dDone == false)
			{
				// Total weight for the draws. If all priorities are 0, both draws are 0 and the
				// walks below stop at index 0.
				foreach (BannersData bd in m_bannersList)
				{
					sumPriority += bd.m_priority; 
				}

				Double midnight = FrameworkTimer.GetMyAbsoluteTime();

				// Keeps the distance to the nearest whole number, to five places. For a time of
				// 1234.567891 this is 1234.56789 - 1235 = -0.43211, so the seed is -43211; seeds
				// fall between -50000 and 50000.
				midnight = Math.Round(midnight, 5) - Math.Round(midnight);
				int seed = (int)(midnight * 100000);
				Random rnd = new Random(seed);

				// get the random index1
				Double sum = 0;
				// Roulette pick: the random point lies in [0, sumPriority), and the walk stops at
				// the first entry whose running total reaches it. With priorities 1, 3, 0, 2 (sum
				// 6) and a point of 2.5, the totals are 1 and then 4, so index 1 is chosen.
				random = sumPriority * rnd.NextDouble();
				
				sum = 0;
				index1 = -1; // last fit
				do
				{
					index1++;
					sum += m_bannersList[index1].m_priority;

				} while((sum < random) && (index1 < m_bannersList.Count - 1));

				// get the random index2
				random = sumPriority * rnd.NextDouble();
				
				// The second draw uses the same generator and is independent of the first, so a
				// heavily weighted entry can fill both bars.
				sum = 0;
				index2 = -1; // last fit
				do
				{
					index2++;
					sum += m_bannersList[index2].m_priority;

				} while((sum < random) && (index2 < m_bannersList.Count - 1));

				if(	mergeEqualPrior &&
					index1 == index2)
				{
					index2 = index1 + 1;
					
					if(m_bannersList.Count == index2)
						index2 = 0;
				}
			}
			
			// Indexes that are still -1 are replaced inside CreateBannerBars.
			return CreateBannerBars(index1, index2);
		}

		//////////////////////////////////////////////////////////////////
		// void RemoveOldBanners()
		//////////////////////////////////////////////////////////////////
		void RemoveOldBanners()
		{
			// Both old dialogs are removed and their fields cleared before new bars are built, so
			// at most two bars exist at a time.
			if(m_banner1 != null)
			{
				m_banner1.RemoveDialog();
				m_banner1 = null;
			}

			if(m_banner2 != null)
			{
				m_banner2.RemoveDialog();
				m_banner2 = null;
			}
		}

		//////////////////////////////////////////////////////////////////
		// int CreateBannerBars(int p_index1, int p_index2)             //
		//////////////////////////////////////////////////////////////////
		int CreateBannerBars(int p_index1, int p_index2)
		{
			// Rebuilds the bars for two indexes and returns the height they use. Invalid indexes
			// are repaired first, then each valid one gets a bar, the second stacked under the
			// first. The old bars are always removed first, even when the list is empty and 0 is
			// returned.
			RemoveOldBanners();

			if(	m_bannersList == null ||
				m_bannersList.Count < 1)
				return (0);
			
			Boolean b1, b2;

			// An index is usable only when it lies in 0..Count-1.
			b1 = (m_bannersList.Count > p_index1) && (p_index1 >= 0);
			b2 = (m_bannersList.Count > p_index2) && (p_index2 >= 0);

			// Repairs invalid indexes. If both are invalid, the bars use 0, or 0 and 1 when there
			// are several entries. If only one is valid, the other becomes its next neighbour,
			// wrapping to 0. For example, with Count 4 and indexes (3, -1), the second becomes 4,
			// which wraps to 0.
			if(!b1 && !b2 && (m_bannersList.Count == 1))
				p_index1 = 0;
			else if(!b1 && !b2 && (m_bannersList.Count > 1))
			{
				p_index1 = 0;
				p_index2 = 1;
			}
			else if((!b1 || !b2) && m_bannersList.Count > 1 )
			{
				if(b1)
				{
					p_index2 = p_index1 + 1;
					if(m_bannersList.Count == p_index2)
						p_index2 = 0;
				}

				if(b2)
				{
					p_index1 = p_index2 + 1;
					if(m_bannersList.Count == p_index1)
						p_index1 = 0;
				}
			}

			// top is threaded through each BannerBar's out parameter. The first bar starts at 0,
			// the second starts where the first ends, and the final value is the total height.
			int top = 0;
			string banner;
			string link;

			if(m_bannersList.Count > p_index1 &&
				p_index1 >= 0)
			{
				banner = m_bannersList[p_index1].m_bannerFullpath;
				// For bundled entries the link is looked up as a media file; downloaded entries
				// pass their link text unchanged.
				if(m_bannersList[p_index1].m_default)
					link = Base.FindMediaFileNoException(m_bannersList[p_index1].m_link);
				else
					link = m_bannersList[p_index1].m_link;

				m_banner1 = new BannerBar(m_renderingView, 
										     false, false,
										     banner,
											link,
										    0, top, out top);

				// Frame timing and frame count come from the entry, so one-frame entries use the
				// BannersData defaults (count 1, time 0).
				m_banner1.DeltaFrameTime = m_bannersList[p_index1].m_time;
				m_banner1.FrameNumber = m_bannersList[p_index1].m_count;
			}
			

			if(m_bannersList.Count > p_index2 &&
				p_index2 >= 0 )
			{
				banner = m_bannersList[p_index2].m_bannerFullpath;
				if(m_bannersList[p_index2].m_default)
					link = Base.FindMediaFileNoException(m_bannersList[p_index2].m_link);
				else
					link = m_bannersList[p_index2].m_link;

				m_banner2 = new BannerBar(m_renderingView,
											false, false,
											banner,
											 link,
											0, top, out top);
				m_banner2.DeltaFrameTime = m_bannersList[p_index2].m_time;
				m_banner2.FrameNumber = m_bannersList[p_index2].m_count;
			}

			return top;
		}

		//////////////////////////////////////////////////////////////////
		// void DownloadBanners()                                       //
		//////////////////////////////////////////////////////////////////
		void DownloadBanners()
		{
			// Every image goes into the same temporary folder, and m_bannerFullpath is built from
			// it below.
			m_bannerRoot = Path.Combine(Path.GetTempPath(), "SphereBrowser\\Ad");

			// Both counters start again from zero for the new round of requests.
			m_needToDownload = 0;
			m_downloaded = 0;

			string downloadAddress;
			
			foreach (BannersData data in m_bannersList)
			{
				// Entries with near-zero priority, including the bundled defaults, are neither
				// requested nor given a full path.
				if(data.m_priority < 0.0001)
				{}
				else
				{
					downloadAddress = m_bannersUrl + "/" + data.m_banner;

					if(data.m_count > 1)
					{
						// find index of "_"
						int tmpPos1 = data.m_banner.LastIndexOf('_') + 1, tmpPos2 = tmpPos1 + 3, tmpLen = data.m_banner.Length;
						// Splits a frame name around the last underscore and drops the three
						// characters after it. For example, "ad_000.gif" with 3 frames gives the
						// base "ad_" and the extension ".gif", and requests ad_000.gif, ad_001.gif
						// and ad_002.gif.
						string base_filename = data.m_banner.Substring(0, tmpPos1), base_ext = data.m_banner.Substring(tmpPos2, tmpLen-tmpPos2);

						// Register gif download
						for (int i = 0; i < data.m_count; ++i) 
						{
							// Pads to three digits, so frame 7 becomes "007", which matches the
							// three characters dropped above.
							string num_string = String.Format("{0:000}", i);
							downloadAddress = m_bannersUrl + "/" + base_filename + num_string + base_ext;

							// Each callback carries the entry it was started for, so a failure can
							// zero that entry's priority. Only calls that return false add to
							// m_needToDownload.
							if(FileUtils.FileDownloadAsync(downloadAddress,
										m_bannerRoot, 
										false,
										new AsyncCompletedEventHandler(delegate(Object sender, AsyncCompletedEventArgs e) { DownloadFileCallback(data, e); })) == false)
							m_needToDownload++;
						}
					}
					else
					{
						downloadAddress = m_bannersUrl + "/" + data.m_banner;
						if(FileUtils.FileDownloadAsync(downloadAddress,
										m_bannerRoot, 
										false,
										new AsyncCompletedEventHandler(delegate(Object sender, AsyncCompletedEventArgs e) { DownloadFileCallback(data, e); })) == false)
						m_needToDownload++;
					}

					// The local path is the folder plus the listed name. For animated entries this
					// is the name as listed in the XML, such as the frame-000 file.
					data.m_bannerFullpath = Path.Combine(m_bannerRoot, data.m_banner);
				}
			}
		}

		//////////////////////////////////////////////////////////////////
		// void DownloadFileCallback(Object p_bannerData, AsyncCompletedEventArg e) //
		//////////////////////////////////////////////////////////////////
		void DownloadFileCallback(Object p_bannerData, AsyncCompletedEventArgs e)
		{
			// Runs once per requested file, so an animated entry produces one call per frame.
			if (e.Cancelled || e.Error != null)
			{
				// the banner is not shown, and the others rotate without it
				((BannersData)p_bannerData).m_priority = 0;
				// Setting the priority to 0 takes the entry out of the weighted draws.
				m_needToDownload--;
			}
			else
			{
				m_downloaded++;
				// Stopping and restarting the timer begins a new full interval, so the next tick
				// does not come right after this redraw.
				m_timer.Stop();
				m_timer.Start();
				// Redraws only if the counters are equal at this point; otherwise the current bars
				// stay.
				StartToCreating(false);
			}
		}

		//////////////////////////////////////////////////////////////////
		// void CreateDefaultBanners()
		//////////////////////////////////////////////////////////////////
		void CreateDefaultBanners()
		{
			string fullpath;
            
			// The bundled list and its images are looked up in the media folder, and an empty
			// result means the list is absent, so nothing is shown.
			fullpath = Base.FindMediaFileNoException(m_adXmlUrl_default);
			if(fullpath.Length < 1)
				return;

			ReadAdXmlFile(fullpath);
			
			// Both bars are built from the first two entries, so fewer than two leaves the screen
			// empty; any single entry already read stays in the list.
			if(m_bannersList.Count < 2)
				return;

			int top = 0;

			BannersData lc_bandata = m_bannersList[0];
			// Priority 0 keeps these entries out of DownloadBanners and out of the weighted draws,
			// and m_default makes CreateBannerBars resolve their link locally.
			lc_bandata.m_priority = 0;
			lc_bandata.m_default = true;
			// Image paths for bundled entries are resolved under the local Banners folder instead
			// of the download folder.
			lc_bandata.m_bannerFullpath = Base.FindMediaFileNoException(m_bannersUrl_default + lc_bandata.m_banner);

			// The bars are created directly in the stored view, so m_renderingView must be set
			// before this runs, as Director does.
			m_banner1 = new BannerBar(m_renderingView, 
										  false, false,
										  lc_bandata.m_bannerFullpath,
										 lc_bandata.m_link,
									     0, top, out top);
			m_banner1.DeltaFrameTime = lc_bandata.m_time;
			m_banner1.FrameNumber = lc_bandata.m_count;

			lc_bandata = m_bannersList[1];
			lc_bandata.m_priority = 0;
			lc_bandata.m_default = true;
			lc_bandata.m_bannerFullpath = Base.FindMediaFileNoException(m_bannersUrl_default + lc_bandata.m_banner);

			m_banner2 = new BannerBar(m_renderingView, 
										 false, false,
										 lc_bandata.m_bannerFullpath,
										 lc_bandata.m_link,
										 0, top, out top);
			m_banner2.DeltaFrameTime = lc_bandata.m_time;
			m_banner2.FrameNumber = lc_bandata.m_count;
        }
		
		//////////////////////////////////////////////////////////////////

		public void OnSize(System.Drawing.Size p_size)
		{
			// Each bar that exists gets the new size; a missing bar is skipped.
			if(m_banner1 != null)
				m_banner1.OnSize(p_size);

			if(m_banner2 != null)
				m_banner2.OnSize(p_size);
		}
		
		//////////////////////////////////////////////////////////////////
		// public void DownloadAdXmlFile()                              //
		//////////////////////////////////////////////////////////////////
		public void DownloadAdXmlFile()
		{
			// The download is given the folder only. The field then becomes the full path to
			// advertisers.xml in that folder, which is the file TryToDownload parses.
			m_adXmlLocalCopy = Path.Combine(Path.GetTempPath(), "SphereBrowser\\Ad");

			// start  download
			FileUtils.FileDownloadAsync(m_adXmlUrl,
										m_adXmlLocalCopy, 
										true,
										new AsyncCompletedEventHandler(DownloadAdXmlFileCallback));

			m_adXmlLocalCopy = Path.Combine(m_adXmlLocalCopy, "advertisers.xml");
		}
		
		//////////////////////////////////////////////////////////////////
		// void DownloadAdXmlFileCallback(Object sender, AsyncCompletedEventArg e) //
		//////////////////////////////////////////////////////////////////
		void DownloadAdXmlFileCallback(Object sender, AsyncCompletedEventArgs e)
		{
			// Only the state changes here; parsing waits for the next TryToDownload call from the
			// timer.
			if (e.Cancelled || e.Error != null)
			{
				m_adXmlState = AdXmlState.AXSfalse;
			}
			else
			{
				m_adXmlState = AdXmlState.AXSdownloaded;
			}

		}
	}
}
