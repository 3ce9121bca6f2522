using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using System.Globalization;
using System.Net;
using Decal.Adapter;
using Microsoft.Win32;
using Decal.Interop.Controls;

namespace TrophyHunter2
{
	// Online enabled Trophy Hunter Features
	class Online
	{
		/// <summary>
		/// Third index of a list cell: the text, or the icon value that holds a check column's
		/// state.
		/// </summary>
		private const int LIST_TEXT = 0;
		private const int LIST_ICON = 1;

		private const int ONLINE_COLUMN_NUMBER = 0;
		private const int ONLINE_COLUMN_NAME = 1;
		private const int ONLINE_COLUMN_NOTIFY = 2;

		/// <summary>
		/// lastRequest holds one of these. Anything but REQUEST_NONE means a request is running,
		/// and PerformRequest refuses new ones.
		/// </summary>
		private const int REQUEST_NONE = 0;
		private const int REQUEST_VERSION = 1;
		private const int REQUEST_TROPHIES = 2;
		private const int REQUEST_ONLINE = 3;
		private const int REQUEST_SEND_UPDATE = 4;
		private List m_list;
		private Timer webTimer;
		private int lastResponseCode;
		private string lastResponseText;

		/// <summary>
		/// Counts the kills and trophies queued since the last update was sent. More than 25 sends
		/// one.
		/// </summary>
		private int waitingUpdates = 0;

		private const string WEBSITE = "http://www.trophies.example/";

		private int lastRequest = REQUEST_NONE;
		/// <summary>
		/// "0" means not enabled. The website's replies replace it, and IsEnabled treats any key
		/// starting with '0' as disabled.
		/// </summary>
		private string onlineKey = "0";
		private DateTime requestStartTime = DateTime.Now;

		/*
		 * Online Constructor
		 * 
		 * theList	=	the List GUI object used to store the trophies
		 */
		public Online(List theList)
		{
			m_list = theList;
			// listClicked saves the notify check of a trophy row to the registry.
			m_list.Change += listClicked;
		}

		/*
		 *	LoadSettings
		 *	
		 *	Asks the website whether the online features are enabled
		 *	for this character, unless an online key is already held.
		 */
		public void LoadSettings()
		{
			// Asks again only while the key is "0", as it is after a failed request.
			if (onlineKey == "0")
			{
				NameValueCollection nv = new NameValueCollection();
				nv.Add("rand", new Random().Next().ToString());
				PerformRequest(REQUEST_ONLINE, "isenabled.php", "POST", nv, true);
			}
			else
			{
				EntryPoint.DEBUG("Not connecting, online key is already set");
			}
		}

		/*
		 * CheckVersion
		 * 
		 * Asks the website for the current version
		 */
		public void CheckVersion()
		{
			NameValueCollection nv = new NameValueCollection();
			nv.Add("rand", new Random().Next().ToString());
			PerformRequest(REQUEST_VERSION, "version.php", "POST", nv, true);
		}

		/*
		 * SendUpdate
		 * 
		 * Sends the collected kill, trophy and location data to the website
		 */
		public void SendUpdate(bool async)
		{
			try
			{
				// When nothing is queued or a request is still running, the queued data stays for
				// a later call.
				if (updatedMobs.Count == 0 || lastRequest != REQUEST_NONE) return;

				EntryPoint.DEBUG("Creating update...");
				StringBuilder sb = new StringBuilder();
				sb.Append("<mobs>");
				foreach (Mob m in updatedMobs.Values)
				{
					sb.Append(String.Format("<mob name=\"{0}\" count=\"{1:d}\">", m.name, m.kills));
					if (m.trophies.Count > 0)
					{
						foreach (Trophy t in m.trophies.Values)
						{
							sb.Append(String.Format("<trophy name=\"{0}\" count=\"{1:d}\" />", t.name, t.count));
						}
					}

					foreach (PointF loc in m.locations.Keys)
					{
						int count = m.locations[loc];
						// Invariant culture keeps '.' as the separator. X is north-south and Y
						// east-west; 12.34 rounds to 12.3 and prints as "12.30".
						sb.Append(String.Format(CultureInfo.InvariantCulture, "<loc ns=\"{0:f}\" ew=\"{1:f}\"", Math.Round(loc.X, 1), Math.Round(loc.Y, 1)));
						// A location without a count stands for one kill there.
						if (count > 1)
						{
							sb.Append(String.Format(" count=\"{0:d}\"", count));
						}
						sb.Append(" />");
					}

					sb.Append("</mob>");
				}
				sb.Append("</mobs>");

				String message = sb.ToString();
				EntryPoint.USER_DEBUG("Starting WebClient Request...");

				NameValueCollection postData = new NameValueCollection();
				// The update sends the current online key under "rand", where the other requests
				// send a random number.
				postData.Add("rand", onlineKey);
				postData.Add("update", message);
				postData.Add("key", "" + sb.Length);
				postData.Add("len", "" + message.Length);
				postData.Add("version", EntryPoint.getInstance().getVersion());
				// Only the background send carries level and monarch.
				if (async)
				{
					postData.Add("level", EntryPoint.getInstance().getCharacterLevel());
					postData.Add("monarch", EntryPoint.getInstance().getMonarch());
				}
				// what is queued from here on waits for the next update
				updatedMobs.Clear();
				waitingUpdates = 0;
				// The queue is already empty here, so a failed send does not restore these counts.
				PerformRequest(REQUEST_SEND_UPDATE, "update.php", "POST", postData, async);
			}
			catch (Exception e)
			{
				EntryPoint.DEBUG(e);
			}
		}

		/*
		 * IsEnabled
		 * return:	true if the online features are enabled, false otherwise
		 * 
		 * Returns true if the player has logged in online enabled features
		 */
		public bool IsEnabled()
		{
			// Null, empty and any key starting with '0', such as "0", count as disabled.
			return (!String.IsNullOrEmpty(onlineKey) && onlineKey[0] != '0');
		}

		/*
		 * IsTrophy
		 * return:	true if the name is a trophy, false otherwise
		 * 
		 * Returns true if trophies includes the name as a key
		 */
		public bool IsTrophy(string name)
		{
			return trophies.ContainsKey(name);
		}

		/*
		 * IsNotifyTrophy
		 * return:	true if the name is a trophy AND its enable checkbox is checked,
		 *  false otherwise
		 * 
		 * Returns true if trophies includes the name as a key and the checkbox for notification is checked
		 */
		public bool IsNotifyTrophy(string name)
		{
			bool bCheck = false;
			if (IsTrophy(name))
			{
				int index = trophies[name];
				// Reads the check state of the notify column; an empty cell converts to false.
				bCheck = Convert.ToBoolean(m_list[ONLINE_COLUMN_NOTIFY, index, LIST_ICON]);
			}
			return bCheck;
		}

		/// <summary>
		/// Maps a trophy name to its row in m_list, filled from the website's trophy list.
		/// </summary>
		protected Dictionary<string, int> trophies = new Dictionary<string, int>();
		protected Dictionary<string, Mob> updatedMobs = new Dictionary<string, Mob>();

		/*
		 *	GetMob
		 * param:	name	=	the mob's name
		 * return:	the mob instance for that mob name
		 * 
		 * Gets the Mob object for this mob name from the updatedMobs collection, or
		 * creates a new mob object and returns that.
		 * 
		 */
		protected Mob GetMob(string name)
		{
			Mob m = null;
			if (updatedMobs.ContainsKey(name))
				m = updatedMobs[name];
			else
			{
				m = new Mob(name);
				updatedMobs[name] = m;
			}
			return m;
		}

		/*
		 *	IncrementKillCount
		 * param:	name = the name of the killed mob
		 * 
		 *	Increments the kill count for this mob name, records the kill
		 * location and queues the change for the website
		 */
		public void IncrementKillCount(string name, double coordNS, double coordEW)
		{
			try
			{
				Mob m = GetMob(name);
				m.kills++;
				// NaN coordinates stand for an unknown position, so the kill is counted without a
				// location.
				if (!Double.IsNaN(coordNS) && !Double.IsNaN(coordEW))
				{
					m.addLocation(coordNS, coordEW);
				}

				waitingUpdates++;
				updateText();
			}
			catch (Exception e)
			{
				EntryPoint.DEBUG(e);
			}
		}

		/*
		 *	IncrementTrophyCount
		 * param:	mob		=	the name of the mob
		 *			trophy	= the name of that trophy
		 *	 
		 *	Called when a relevant trophy message was found by the Chat Filter.
		 *	Checks to see if this name is known to be a trophy, then queues
		 * the new find for the website and updates the waiting count
		 */
		public void IncrementTrophyCount(string mob, string trophy)
		{
			// Names outside the website's trophy list are ignored, so nothing is queued before
			// that list arrives.
			if (IsTrophy(trophy))
			{
				Mob theMob = GetMob(mob);
				theMob.addTrophy(trophy, 1);
				waitingUpdates++;
				updateText();
			}
		}

		protected void updateText()
		{
			EntryPoint.getInstance().setUpdateText("Waiting: " + waitingUpdates);
			// The 26th queued event sends in the background. If a request is running, SendUpdate
			// returns and the next event tries again.
			if (waitingUpdates > 25)
				SendUpdate(true);
		}

		/*
		 *	listClicked
		 * param:	list	ignored
		 *			col		if 2, the notify trophy column was clicked
		 *			row		the row selected
		 *	
		 *	Handles mouse clicks on the online trophy list
		 */
		private void listClicked(int list, int col, int row)
		{
			if (col == ONLINE_COLUMN_NOTIFY)
			{
				String trophyName = (String)m_list[ONLINE_COLUMN_NAME, row, LIST_TEXT];
				// Rows whose name is not a known trophy, such as the error rows, are not saved.
				if (IsTrophy(trophyName))
				{
					RegistryKey onlineTrophies = EntryPoint.getInstance().getStatsKey().CreateSubKey("Online Trophies");
					RegistryKey trophy = onlineTrophies.CreateSubKey(trophyName);
					// Read back as the notify setting when the trophy list is next built.
					trophy.SetValue("Notify", Convert.ToBoolean(m_list[ONLINE_COLUMN_NOTIFY, row, LIST_ICON]));
					trophy.Close();
					onlineTrophies.Close();
				}
			}
		}

		/*
		 *	ChatOut
		 * param	msg	the string to output to the chat window
		 * 
		 * Outputs this string to the chat window, if the player
		 * wants the output
		 */
		private void ChatOut(string msg)
		{
			EntryPoint.getInstance().ChatOut(msg);
		}

		/*
		 *	TrophyOut
		 * param	msg	the string to output to the chat window
		 * 
		 * Outputs this string to the chat window, if the player
		 * wants the output
		 */
		private void TrophyOut(string msg)
		{
			EntryPoint.getInstance().TrophyOut(msg);
		}

		/*
		 *	PerformRequest
		 * param	type		the kind of request
		 *			page		the page on the website
		 *			method		the HTTP method
		 *			collection	the values to post
		 *			async		true to run the request in the background
		 * 
		 *	Posts the values to the website page; only one request
		 * may be running at a time
		 */
		protected void PerformRequest(int type, string page, string method, NameValueCollection collection, bool async)
		{
			try
			{
				if (lastRequest != REQUEST_NONE)
				{
					EntryPoint.USER_DEBUG("last web request has not finished.  last request was " + lastRequest);
					return;
				}

				// Every request carries server and player. Set replaces the version SendUpdate
				// already added, so it is sent once.
				collection.Add("server", EntryPoint.getInstance().getServerName());
				collection.Add("player", EntryPoint.getInstance().getCharacterName());
				collection.Set("version", EntryPoint.getInstance().getVersion());

				ServicePointManager.MaxServicePointIdleTime = 5000;
				requestStartTime = DateTime.Now;
				lastRequest = type;
				// Null text marks the reply as pending; webRequest_Check waits until it is set.
				lastResponseCode = 400;
				lastResponseText = null;

				string requestURL = WEBSITE + page;
				WebClient webRequest = new WebClient();

				if (async)
				{
					EntryPoint.DEBUG("Async request starting: " + requestURL);
					// The completion handler only stores code and text. This timer polls every 100
					// ms and passes them on to Webrequest_End.
					webTimer = new Timer();
					webTimer.Interval = 100;
					webTimer.Tick += new EventHandler(webRequest_Check);
					webTimer.Start();

					webRequest.UploadValuesCompleted += new UploadValuesCompletedEventHandler(webRequest_Completed);
					webRequest.UploadValuesAsync(new Uri(requestURL), method, collection);
				}
				else
				{
					EntryPoint.DEBUG("Sync request starting: " + requestURL);

					byte[] bytes = webRequest.UploadValues(requestURL, method, collection);

					// ASCII decoding turns any non-ASCII byte into '?'.
					string responseAsString = System.Text.Encoding.ASCII.GetString(bytes);
					Webrequest_End((int)HttpStatusCode.OK, responseAsString);
				}
			}
			catch (WebException we)
			{
				// We get the status code.
				EntryPoint.USER_DEBUG(we);
				HttpWebResponse errorResponse = we.Response as HttpWebResponse;

				// A failure without an HTTP response, such as an unreachable host, reports 400 and
				// takes the error path.
				Webrequest_End(errorResponse != null ? (int)errorResponse.StatusCode : 400, we.Response != null ? we.Response.ToString() : we.Message);
			}
			catch (Exception e)
			{
				EntryPoint.USER_DEBUG(e);
				lastRequest = REQUEST_NONE;
				lastResponseCode = 400;
				lastResponseText = null;
			}
		}

		private void webRequest_Check(object sender, EventArgs e)
		{
			if (lastResponseText != null && webTimer != null)
			{
				EntryPoint.DEBUG("Result returned [" + lastResponseCode + "] " + lastResponseText.Length + " bytes.");
				// Unhooked, stopped and cleared before Webrequest_End, so a later tick cannot hand
				// on the same reply twice.
				webTimer.Tick -= new EventHandler(webRequest_Check);
				webTimer.Stop();
				webTimer = null;

				Webrequest_End(lastResponseCode, lastResponseText);
			}
		}

		private void webRequest_Completed(object sender, UploadValuesCompletedEventArgs e)
		{
			try
			{
				// Both branches set a non-null text, which is what webRequest_Check waits for.
				if (e.Error != null)
				{
					WebException we = e.Error as WebException;
					HttpWebResponse errorResponse = we != null ? we.Response as HttpWebResponse : null;
					lastResponseCode = errorResponse != null ? (int)errorResponse.StatusCode : 400;
					lastResponseText = e.Error.ToString();
				}
				else
				{
					// Retrieve the results from the HTML file.
					Byte[] bytes = e.Result;
					String responseAsString = System.Text.Encoding.ASCII.GetString(bytes);

					lastResponseCode = (int)HttpStatusCode.OK;
					lastResponseText = responseAsString;
				}
			}
			catch (Exception ex)
			{
				EntryPoint.DEBUG(ex);
			}
		}

		private void Webrequest_End(int nResultCode, string strText)
		{
			TimeSpan duration = DateTime.Now - requestStartTime;
			EntryPoint.DEBUG("Last web request took " + duration.TotalMilliseconds + "ms (" + duration.TotalSeconds + "s)");
			// Only 200 counts as success. Any other code drops the queue and resets the key below.
			if (nResultCode == (int)HttpStatusCode.OK)
			{
				switch (lastRequest)
				{
					case REQUEST_NONE:
						break;

					case REQUEST_VERSION:
						strText = strText.Trim();
						// The trimmed reply must equal the running version exactly.
						if (EntryPoint.getInstance().getVersion().Equals(strText))
						{
							ChatOut("You are running the current version of Trophy Hunter " + strText);
						}
						else
						{
							ChatOut("A newer version of Trophy Hunter is available!  Upgrade to " + strText + " at " + WEBSITE);
						}
						lastRequest = REQUEST_NONE;
						break;

					case REQUEST_TROPHIES:
						// Text up to the first ':' is dropped; without one, IndexOf gives -1 and
						// the whole reply is kept. "x:A~B~~C" gives rows A, B and C, with the
						// blank entry skipped.
						int cpos = strText.IndexOf(':');
						strText = strText.Substring(cpos + 1);
						String[] trophies = strText.Split('~');
						int nRow = 0;
						try
						{
							RegistryKey onlineTrophies = EntryPoint.getInstance().getStatsKey().CreateSubKey("Online Trophies");
							m_list.Clear();
							foreach (string trophyName in trophies)
							{
								if (trophyName.Trim().Length > 0)
								{
									nRow = m_list.AddRow();
									this.trophies[trophyName] = nRow;
									// The number column counts from 1.
									Object Col = nRow + 1;
									m_list[ONLINE_COLUMN_NUMBER, nRow, LIST_TEXT] = Col;
									Col = trophyName;
									m_list[ONLINE_COLUMN_NAME, nRow, LIST_TEXT] = Col;

									RegistryKey trophy = onlineTrophies.OpenSubKey(trophyName);
									// With no stored setting the notify check starts as 1, that is
									// on.
									Col = 1;
									if (trophy != null)
									{
										Col = trophy.GetValue("Notify");
										if (Col == null) Col = 1;
										trophy.Close();
									}
									m_list[ONLINE_COLUMN_NOTIFY, nRow, LIST_ICON] = Col;
								}
							}
						}
						catch (Exception e)
						{
							EntryPoint.DEBUG(e);
						}
						lastRequest = REQUEST_NONE;
						break;

					case REQUEST_ONLINE:
						onlineKey = strText;
						string player = EntryPoint.getInstance().getCharacterName();
						if (IsEnabled())
						{
							ChatOut("Welcome to Trophy Hunter Online!");
							EntryPoint.getInstance().setOnlineEnabled(true);

							// Marked free first; otherwise PerformRequest would refuse the
							// trophy-list request while this one still counts as running.
							lastRequest = REQUEST_NONE;
							NameValueCollection nv = new NameValueCollection();
							nv.Add("rand", new Random().Next().ToString());
							PerformRequest(REQUEST_TROPHIES, "trophy_list.php", "POST", nv, true);
						}
						else
						{
							TrophyOut("This version of Trophy Hunter is Online enabled, but this character, \"" + player + "\",");
							TrophyOut("is not authorized to use it.  None of the online features will be enabled.");
							TrophyOut("Please see the Trophy Hunter website at http://www.trophies.example for more information.");
							EntryPoint.USER_DEBUG("response was " + strText);
							EntryPoint.getInstance().setOnlineEnabled(false);
							lastRequest = REQUEST_NONE;
						}
						break;
					case REQUEST_SEND_UPDATE:
						EntryPoint.DEBUG("Server received your update, sends back a new key");
						// The reply becomes the key sent as "rand" with the next update.
						onlineKey = strText;
						lastRequest = REQUEST_NONE;
						// Shows what was queued while this request was running.
						EntryPoint.getInstance().setUpdateText("Waiting: " + waitingUpdates);
						break;
					default:
						EntryPoint.DEBUG("Unknown web request " + lastRequest + " was performed");
						lastRequest = REQUEST_NONE;
						break;
				}
			}
			else
			{
				EntryPoint.DEBUG("An error occurred during the webrequest:  http error " + nResultCode);
				// The trophy list is replaced by three message rows in the name column.
				m_list.Clear();
				int nRow = m_list.AddRow();
				m_list[ONLINE_COLUMN_NAME, nRow, LIST_TEXT] = "Could not connect to website";

				nRow = m_list.AddRow();
				m_list[ONLINE_COLUMN_NAME, nRow, LIST_TEXT] = "Error was: " + nResultCode;

				nRow = m_list.AddRow();
				m_list[ONLINE_COLUMN_NAME, nRow, LIST_TEXT] = "Please try again later.";

				ChatOut("A " + nResultCode + " error occurred during a Trophy Hunter Online request.");
				ChatOut("Further automatic online attempts disabled.  Press 'connect' on the 'Online' tab to try to reconnect");
				EntryPoint.getInstance().setUpdateText("");
				// Queued kills and trophies are dropped, not kept for a retry.
				updatedMobs.Clear();
				waitingUpdates = 0;

				// Back to "0", so LoadSettings will ask the website again.
				onlineKey = "0";
				EntryPoint.getInstance().setOnlineEnabled(false);
				lastRequest = REQUEST_NONE;
			}
		}
	}
}
