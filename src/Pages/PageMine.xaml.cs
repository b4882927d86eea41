/*
 * Shows two lists of installed apps, one of apps flagged for update and one of apps that can be
 * uninstalled, and lets the user update, uninstall, open or inspect them. A background refresh
 * thread loads app data through AppInsUtils and builds TheUpAppList and TheUnAppList as new lists.
 * It then copies them, on the UI dispatcher, into the BindingLists that the two list boxes are
 * bound to. Download progress reaches DownloadUpdate, which either restarts the full refresh or
 * patches one app's state and percent. Uninstalls run the app's uninstaller on a worker thread,
 * follow any processes it spawns, then refresh. SetMainWindow must be called first, because it
 * registers the download callback and binds both list boxes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using AppStore.Control;
using AppStore.DB;
using AppStore.NetWork;
using AppStore.Pages;
using AppStore.Utils;
using AppStore.WinPage;

namespace AppStore.Pages
{
	public partial class PageMine : UserControl
	{
		/// <summary>
		/// Apps shown on the uninstall list. ResetUnAppList replaces the whole list rather than
		/// editing it, and uninstall and open actions look names up here.
		/// </summary>
		private List<AppInfo> TheUnAppList = new List<AppInfo>();

		/// <summary>
		/// Apps whose updateFlg is 1, replaced whole by ResetUpAppList. Worker threads read it
		/// through DownloadUpdate, DealUpAppOP and UpAllBtn_Click.
		/// </summary>
		private List<AppInfo> TheUpAppList = new List<AppInfo>();

		/// <summary>
		/// Bound to UpAppListBox in SetMainWindow. It is only refilled through
		/// AppListInfo.ResetShowAppList or cleared.
		/// </summary>
		private BindingList<AppListInfo> TheUpAppShowList = new BindingList<AppListInfo>();

		private BindingList<AppListInfo> TheUnAppShowList = new BindingList<AppListInfo>();

		/// <summary>
		/// Tick time of the last press on an app tile, compared with the next press to detect a
		/// double click.
		/// </summary>
		private long LastBtnDownTicks = 0L;

		private long LastBtnUpTicks = 0L;

		/// <summary>
		/// Set when the last press came within 0.8 s of the previous press on the same tile.
		/// Together with BtnUpSet it decides between opening the app and showing its info page.
		/// </summary>
		private bool BtnDownSet = false;

		private bool BtnUpSet = false;

		/// <summary>
		/// The tile that received the last press or release; a double click needs both clicks on
		/// the same sender.
		/// </summary>
		private object LastBtnView = null;

		private bool DoingAllUp = false;

		/// <summary>
		/// Latest app data, written by the refresh thread. ResetUpAppList dereferences it without a
		/// null check, so it must be loaded first.
		/// </summary>
		private AppHasData TheAppHasData = null;

		private MainWindow MainWindow = null;

		/// <summary>
		/// UpAllBtn_Click only proceeds while this is zero or below.
		/// </summary>
		private int PreStartAppCount = 0;

		private Thread ResetUpAppListThread = null;

		/// <summary>
		/// The running refresh thread. StartTheAppShowThread aborts it before starting another one.
		/// </summary>
		private Thread RefreshListThread = null;

		public PageMine()
		{
			InitializeComponent();
			// Binds the page to the shared data context object, whose tab data also carries
			// UninstallState.
			base.DataContext = PageDataContext.GetThePageDataContext();
		}

		/// <summary>
		/// Registers DownloadUpdate with the main window's DownloadCard and binds both list boxes
		/// to their shown lists.
		/// </summary>
		public void SetMainWindow(MainWindow window)
		{
			MainWindow = window;
			MainWindow.DownloadCard.AddTheCallBack(DownloadUpdate);
			UpAppListBox.ItemsSource = TheUpAppShowList;
			UnAppListBox.ItemsSource = TheUnAppShowList;
		}

		/// <summary>
		/// Applies one download event to a shown list. A null or empty list is cleared on the UI
		/// thread, and state 4 only rebuilds the shown list. Any other state is written into the
		/// first app whose name matches, or the first app at all when name is null, with 3 stored
		/// as 5. Example: name "X", state 3, precent 40 sets X.State to 5 and upPercent to 40, then
		/// rebuilds.
		/// </summary>
		private void RefreshMyApps(List<AppInfo> apps, BindingList<AppListInfo> appListInfos, string name, int state, int precent)
		{
			if(apps == null || (apps.Count == 0 && Application.Current != null))
			{
				Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (ThreadStart)delegate
				{
					appListInfos.Clear();
				});
			}
			else if(4 == state)
			{
				AppListInfo.ResetShowAppList(appListInfos, apps);
			}
			else
			{
				for(int i = 0; i < apps.Count; i++)
				{
					if(name == null || apps[i].appName.Equals(name))
					{
						apps[i].State = ((3 == state) ? 5 : state);
						apps[i].upPercent = precent;
						// With no running application the new state stays on the AppInfo, but the
						// shown list is not rebuilt.
						if(Application.Current == null)
						{
							break;
						}
						AppListInfo.ResetShowAppList(appListInfos, apps);
						break;
					}
				}
			}
		}

		/// <summary>
		/// Collects the apps with updateFlg 1 from TheAppHasData.myApps, keeping their order.
		/// </summary>
		private void ResetUpAppList(bool refresh, bool checkVisible)
		{
			//建好新表再换上，别的线程正在遍历的旧表不变
			List<AppInfo> upAppList = new List<AppInfo>();
			// With no apps the update list becomes empty rather than keeping earlier entries.
			if(TheAppHasData.myApps == null || TheAppHasData.myApps.Count == 0)
			{
				TheUpAppList = upAppList;
				return;
			}
			foreach(AppInfo myApp in TheAppHasData.myApps)
			{
				if(myApp.updateFlg == 1)
				{
					upAppList.Add(myApp);
				}
			}
			TheUpAppList = upAppList;
		}

		/// <summary>
		/// Callback from DownloadCard, ignored while the page is collapsed. State 4, or state 0
		/// when not canceled, restarts the full refresh. Any other event patches TheUpAppList
		/// through RefreshMyApps on a new background thread.
		/// </summary>
		public void DownloadUpdate(string name, int state, int precent, bool canceled)
		{
			//回调来自下载和安装线程，Visibility 只能在界面线程读
			if(!Dispatcher.CheckAccess())
			{
				Dispatcher.BeginInvoke(DispatcherPriority.Normal, (ThreadStart)delegate
				{
					DownloadUpdate(name, state, precent, canceled);
				});
				return;
			}
			if(Visibility != Visibility.Collapsed)
			{
				if(4 == state || (!canceled && 0 == state))
				{
					StartTheAppShowThread();
					return;
				}
				// The patch runs off the UI thread and works on whichever TheUpAppList is current
				// when the thread starts.
				new Thread((ThreadStart)delegate
				{
					RefreshMyApps(TheUpAppList, TheUpAppShowList, name, state, precent);
				})
				{
					IsBackground = true
				}.Start();
			}
		}

		/// <summary>
		/// Called from uninstall threads and the error dialog. It reruns the full refresh so a
		/// removed app drops off the list, except when the application is gone.
		/// </summary>
		private void RemoveTheUnAppAndCheck()
		{
			if(Application.Current != null)
			{
				StartTheAppShowThread();
			}
		}

		/// <summary>
		/// Adds info unless an entry with the same appName already exists; first puts it at the
		/// front. Equals is an ordinal, case-sensitive match, so the first app added under a name
		/// stays.
		/// </summary>
		private void AddIfHasNot(List<AppInfo> list, AppInfo info, bool first)
		{
			foreach(AppInfo item in list)
			{
				if(item.appName.Equals(info.appName))
				{
					return;
				}
			}
			if(first)
			{
				list.Insert(0, info);
			}
			else
			{
				list.Add(info);
			}
		}

		/// <summary>
		/// Builds the uninstall list from installed programs. It skips names containing
		/// PubDef.AppName or "Microsoft Edge", entries without UninstallPath, and entries with
		/// HasGetMenu set but no StartUp. A program is tied to a known app either through an
		/// AppInfoMap entry (localName to packageName) or by identical name; such apps go to the
		/// front.
		/// </summary>
		private void ResetUnAppList(bool checkVisible)
		{
			if(checkVisible && Visibility != Visibility.Visible)
			{
				return;
			}
			//建好新表再换上，同 ResetUpAppList
			List<AppInfo> unAppList = new List<AppInfo>();
			List<AppInfoRes> theAppsFromRes = AppInsUtils.GetTheAppsFromRes(includeNoIco: false);
			foreach(AppInfoRes item in theAppsFromRes)
			{
				if(!item.packageName.Contains(PubDef.AppName) && !item.packageName.Contains("Microsoft Edge") && item.UninstallPath != null && (item.StartUp != null || !item.HasGetMenu))
				{
					bool isFind = false;
					if(TheAppHasData != null && TheAppHasData.myApps != null)
					{
						foreach(AppInfo myApp in TheAppHasData.myApps)
						{
							// For each known app the map is searched for an entry linking this
							// program's name to that app's name; the first hit ends both loops.
							if(AppInsUtils.TheAppInfoMaps != null && AppInsUtils.TheAppInfoMaps.Count > 0)
							{
								foreach(AppInfoMap theAppInfoMap in AppInsUtils.TheAppInfoMaps)
								{
									if(theAppInfoMap.localName.Equals(item.packageName) && theAppInfoMap.packageName.Equals(myApp.appName) && (item.HasGetMenu || !string.IsNullOrEmpty(item.StartUp)))
									{
										AddIfHasNot(unAppList, myApp, first: true);
										isFind = true;
										break;
									}
								}
								if(isFind)
								{
									break;
								}
							}
							// Fallback when no map entry linked this program to myApp: a direct
							// name match, marked IconType 0.
							if(!isFind && myApp.appName.Equals(item.packageName) && (item.HasGetMenu || !string.IsNullOrEmpty(item.StartUp)))
							{
								myApp.IconType = 0;
								AddIfHasNot(unAppList, myApp, first: true);
								isFind = true;
								break;
							}
						}
					}
					// Programs tied to no known app still appear as IconType 1 entries at the back
					// if they have an icon path, except Visual C++ runtime entries.
					if(!isFind && item.iconPath != null && !item.packageName.StartsWith("Microsoft Visual C++"))
					{
						AddIfHasNot(unAppList, new AppInfo
						{
							IconType = 1,
							appName = item.packageName,
							versionNo = item.versionNo,
							iconImg = item.iconPath
						}, first: false);
					}
				}
			}
			TheUnAppList = unAppList;
		}

		/// <summary>
		/// Aborts any running refresh, then on a new background thread loads cached app data,
		/// rebuilds both lists and pushes them to the UI. Data not from the server leads, after a
		/// one-second wait, to the uninstall tab with the error panel shown. Otherwise the update
		/// panel is shown and the Update All button is set from the update list.
		/// </summary>
		private void StartTheAppShowThread()
		{
			if(RefreshListThread != null)
			{
				try
				{
					RefreshListThread.Abort();
				}
				catch
				{
				}
				RefreshListThread = null;
			}
			RefreshListThread = new Thread((ThreadStart)delegate
			{
				TheAppHasData = AppInsUtils.GetTheAppHasData(useCache: true);
				if(Application.Current == null)
				{
					return;
				}
				// Replacing a null myApps with an empty list lets the list builders iterate it.
				if(TheAppHasData.myApps == null)
				{
					TheAppHasData.myApps = new List<AppInfo>();
				}
				if(!TheAppHasData.fromServer)
				{
					try
					{
						Thread.Sleep(1000);
					}
					catch
					{
					}
					if(Application.Current == null)
					{
						return;
					}
					// Both lists are built and swapped in on this worker thread before the
					// dispatched delegate reads them.
					ResetUpAppList(refresh: false, checkVisible: false);
					ResetUnAppList(checkVisible: false);
					Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (ThreadStart)delegate
					{
						PageDataContext.ThePageTabData.UninstallState = 1;
						PageDataContext.SetUninstallState(1);
						AppListInfo.ResetShowAppList(TheUnAppShowList, TheUnAppList);
						AppZone.Visibility = Visibility.Visible;
						((MainWindow)Application.Current.MainWindow).MineLoadingEnd();
						PageError.Visibility = Visibility.Visible;
						PageUp.Visibility = Visibility.Collapsed;
					});
				}
				else
				{
					ResetUpAppList(refresh: false, checkVisible: false);
					ResetUnAppList(checkVisible: false);
					Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (ThreadStart)delegate
					{
						List<AppInfo> installApps = ((MainWindow)Application.Current.MainWindow).DownloadCard.GetInstallApps();
						if(installApps != null && installApps.Count > 0)
						{
							// Update entries that DownloadCard is already installing get State 5
							// before the shown list is rebuilt, so they show that state at once.
							foreach(AppInfo item in TheUpAppList)
							{
								foreach(AppInfo installApp in installApps)
								{
									if(item.appName.Equals(installApp.appName))
									{
										item.State = 5;
										break;
									}
								}
							}
						}
						PageError.Visibility = Visibility.Collapsed;
						PageUp.Visibility = Visibility.Visible;
						AppListInfo.ResetShowAppList(TheUnAppShowList, TheUnAppList);
						AppListInfo.ResetShowAppList(TheUpAppShowList, TheUpAppList);
						// An empty update list shows "暂无更新" and disables the button; otherwise it
						// shows "全部更新".
						UpdateAllBtn.Content = ((TheUpAppList.Count == 0) ? "暂无更新" : "全部更新");
						UpdateAllBtn.IsEnabled = TheUpAppList.Count > 0;
						((MainWindow)Application.Current.MainWindow).MineLoadingEnd();
					});
					//已经换上新的刷新线程时不能清掉它
					Interlocked.CompareExchange(ref RefreshListThread, null, Thread.CurrentThread);
				}
			});
			RefreshListThread.Name = "AppShow";
			RefreshListThread.IsBackground = true;
			RefreshListThread.Start();
		}

		/// <summary>
		/// Only true clears DoingAllUp and starts a refresh; false does nothing.
		/// </summary>
		public void SetTheMinePage(bool refresh)
		{
			if(refresh)
			{
				DoingAllUp = false;
				StartTheAppShowThread();
			}
		}

		/// <summary>
		/// True while some installed program still has exactly appInfo.appName, meaning the app is
		/// still present.
		/// </summary>
		private bool CheckAppNotUninstall(AppInfo appInfo)
		{
			foreach(AppInfoRes item in AppInsUtils.GetTheAppsFromRes())
			{
				if(item.packageName.Equals(appInfo.appName))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Runs the uninstaller on a background thread. GetTheUninstallPath returns the program in
		/// slot 0 and its arguments in slot 1. MSI entries run through msiexec, other uninstallers
		/// with their own arguments. If the app is still present after the process exits, the
		/// thread follows newly started processes for up to 15 minutes, then refreshes the lists.
		/// </summary>
		private void UninstallApp(AppInfo appInfo)
		{
			new Thread((ThreadStart)delegate
			{
				long startTime = DateTime.Now.Ticks;
				string[] theUninstallPath = AppInsUtils.GetTheUninstallPath(appInfo.appName.Trim());
				try
				{
					ProcessStartInfo processStartInfo = new ProcessStartInfo();
					// The runas verb requests elevated start of the uninstaller.
					processStartInfo.Verb = "runas";
					// Snapshot of the processes running before launch, so processes started later
					// by the uninstaller can be told apart.
					List<Process> oldProcess = Process.GetProcesses().ToList();
					if(theUninstallPath != null && theUninstallPath[0] != null)
					{
						if(theUninstallPath[0].ToLower().StartsWith("msiexec.exe"))
						{
							processStartInfo.FileName = "msiexec";
							// An MSI entry without arguments cannot be run, so the error window is
							// shown instead.
							if(string.IsNullOrEmpty(theUninstallPath[1]))
							{
								ShowErrorWind(appInfo);
								return;
							}
							// Arguments are lowercased before the swap, so "/I{A1}" becomes
							// "/x{a1}".
							processStartInfo.Arguments = theUninstallPath[1].ToLower().Replace("/i", "/x");
						}
						else if(theUninstallPath[1] == null)
						{
							processStartInfo.FileName = theUninstallPath[0];
						}
						else
						{
							if(!string.IsNullOrEmpty(theUninstallPath[1]))
							{
								// Each check strips one two-character suffix, in the order /S, /s,
								// -s, -S; for example "--mode /S" becomes "--mode " with the space
								// kept.
								if(theUninstallPath[1].EndsWith("/S"))
								{
									theUninstallPath[1] = theUninstallPath[1].Substring(0, theUninstallPath[1].Length - 2);
								}
								if(theUninstallPath[1].EndsWith("/s"))
								{
									theUninstallPath[1] = theUninstallPath[1].Substring(0, theUninstallPath[1].Length - 2);
								}
								if(theUninstallPath[1].EndsWith("-s"))
								{
									theUninstallPath[1] = theUninstallPath[1].Substring(0, theUninstallPath[1].Length - 2);
								}
								if(theUninstallPath[1].EndsWith("-S"))
								{
									theUninstallPath[1] = theUninstallPath[1].Substring(0, theUninstallPath[1].Length - 2);
								}
							}
							processStartInfo.FileName = theUninstallPath[0];
							processStartInfo.Arguments = theUninstallPath[1];
						}
						// The wait covers only the launched process; the one-second pause before
						// the check gives the installed-program list time to change.
						Process.Start(processStartInfo).WaitForExit();
						Thread.Sleep(1000);
						if(CheckAppNotUninstall(appInfo))
						{
							Process process = ProcessUrl.CheckProcessRe(oldProcess);
							// Each round waits for the newer process, checks twice a second apart
							// whether the app is gone, then looks for processes newer than the
							// snapshot taken at the start of that round.
							while(process != null)
							{
								// Ticks divided by TicksPerMillisecond give elapsed milliseconds;
								// past 900000 ms, which is 15 minutes, the loop stops following
								// processes.
								if((DateTime.Now.Ticks - startTime) / TimeSpan.TicksPerMillisecond > 900000)
								{
									if(!CheckAppNotUninstall(appInfo))
									{
										RemoveTheUnAppAndCheck();
										break;
									}
									break;
								}
								List<Process> oldProcessNow = Process.GetProcesses().ToList();
								try
								{
									process.WaitForExit();
								}
								catch
								{
								}
								Thread.Sleep(1000);
								if(!CheckAppNotUninstall(appInfo))
								{
									break;
								}
								Thread.Sleep(1000);
								if(!CheckAppNotUninstall(appInfo))
								{
									break;
								}
								process = ProcessUrl.CheckProcessRe(oldProcessNow);
							}
						}
						// The lists are refreshed here whether or not the app was removed.
						RemoveTheUnAppAndCheck();
					}
					else
					{
						ShowErrorWind(appInfo);
					}
				}
				catch(ThreadAbortException ex)
				{
					Console.WriteLine(ex.ToString());
				}
				catch(Win32Exception ex)
				{
					// Native error 1223 shows no error window; any other Win32 failure does.
					if(ex.NativeErrorCode != 1223)
					{
						ShowErrorWind(appInfo);
					}
				}
				catch(SystemException)
				{
					// Win32Exception derives from SystemException, so the handler above takes it
					// before this one.
					ShowErrorWind(appInfo);
				}
				catch(Exception ex)
				{
					// Other exceptions show their message, then the lists are refreshed after a
					// second if the app is gone.
					MessageUtils.ShowNetBox(ex.Message, "错误");
					try
					{
						Thread.Sleep(1000);
					}
					catch
					{
					}
					if(Application.Current != null && !CheckAppNotUninstall(appInfo))
					{
						RemoveTheUnAppAndCheck();
					}
				}
			})
			{
				Name = "UninstallApp=>" + appInfo.appName,
				IsBackground = true
			}.Start();
		}

		private void ShowErrorWind(AppInfo appInfo)
		{
			// Shows ErrorInWindow modally on the UI thread, and refreshes the lists when it
			// returns true.
			if(Application.Current != null)
			{
				Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (ThreadStart)delegate
				{
					if(new ErrorInWindow
					{
						AppName = appInfo.appName,
						Owner = Application.Current.MainWindow
					}.ShowDialog() == true)
					{
						RemoveTheUnAppAndCheck();
					}
				});
			}
		}

		private void Deal_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// The tile's Tag holds the app name.
			string name = (string)((Grid)sender).Tag;
			DealUpAppOP(name);
		}

		/// <summary>
		/// Hands the app's id to DownloadCard.DealWebBtnClick; names not in TheUpAppList are
		/// ignored. Update All passes pauseEnable false.
		/// </summary>
		private void DealUpAppOP(string name, bool pauseEnable = true)
		{
			foreach(AppInfo item in TheUpAppList)
			{
				if(item.appName.Equals(name))
				{
					MainWindow.DownloadCard.DealWebBtnClick(item.appId, name, pauseEnable);
					break;
				}
			}
		}

		private void AppListBox_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
		{
			// Re-raises the wheel input as a new MouseWheel event on UpAppListBox, whatever
			// element sent it.
			MouseWheelEventArgs mouseWheelEventArgs = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta);
			mouseWheelEventArgs.RoutedEvent = UIElement.MouseWheelEvent;
			mouseWheelEventArgs.Source = sender;
			UpAppListBox.RaiseEvent(mouseWheelEventArgs);
		}

		private void UnstallBtn_Click(object sender, RoutedEventArgs e)
		{
			// Marks Click handled so it stops bubbling, then uninstalls only after UninstallWindow
			// returns true.
			e.Handled = true;
			string name = (string)((Button)sender).Tag;
			AppInfo info = null;
			foreach(AppInfo item in TheUnAppList)
			{
				if(item.appName.Equals(name))
				{
					info = item;
					break;
				}
			}
			if(info != null && new UninstallWindow
			{
				appInfo = info,
				Owner = Application.Current.MainWindow
			}.ShowDialog() == true)
			{
				UninstallApp(info);
			}
		}

		private void UpBtn_Click(object sender, RoutedEventArgs e)
		{
			string name = (string)((Button)sender).Tag;
			DealUpAppOP(name);
		}

		private void ProcessBtn_MouseEnter(object sender, MouseEventArgs e)
		{
			((Grid)sender).Opacity = 0.75;
		}

		private void ProcessBtn_MouseLeave(object sender, MouseEventArgs e)
		{
			((Grid)sender).Opacity = 1.0;
		}

		private void UpAllBtn_Click(object sender, RoutedEventArgs e)
		{
			// Runs only off the uninstall tab. It reloads uncached data, but DealUpAppOP still
			// looks each name up in TheUpAppList.
			if(PageDataContext.ThePageTabData.UninstallState != 1 && PreStartAppCount <= 0)
			{
				AppHasData theAppHasData = AppInsUtils.GetTheAppHasData(useCache: false);
				if(theAppHasData.needUpCount > 0)
				{
					int count = 0;
					foreach(AppInfo app in theAppHasData.myApps)
					{
						if(app.updateFlg == 1)
						{
							//错开启动：每个应用先等各自的时间
							int delay = 100 * count++;
							// delay is a new local each iteration, so each thread keeps its own
							// value: the first three flagged apps wait 0, 100 and 200 ms.
							new Thread((ThreadStart)delegate
							{
								try
								{
									Thread.Sleep(delay);
									DealUpAppOP(app.appName, pauseEnable: false);
								}
								catch
								{
								}
							})
							{
								IsBackground = true
							}.Start();
						}
					}
				}
			}
		}

		private void Button_Click(object sender, RoutedEventArgs e)
		{
			// Reload button on the error panel.
			MainWindow.ReloadByErrPage(false);
		}

		private void GoInfoPage(string name, List<AppInfo> list, bool non)
		{
			if(list == null)
			{
				return;
			}
			foreach(AppInfo item in list)
			{
				if(item.appName == name)
				{
					// non forces state 0. Otherwise State 5 maps to 3, State 0 maps to 5 with
					// updateFlg 1 and to 4 without, and any other State passes through; for
					// example State 0 with updateFlg 1 opens as 5.
					int state = non ? 0 : ((item.State == 5) ? 3 : ((item.State == 0) ? ((item.updateFlg == 1) ? 5 : 4) : item.State));
					MainWindow.GoInfoPage(new JSAppData
					{
						appId = item.appId,
						name = item.appName,
						precent = item.upPercent,
						state = state
					});
					break;
				}
			}
		}

		/// <summary>
		/// Starts the app from its start-up path. A missing path or a failed start shows an error
		/// box and calls AppInsUtils.ResetAppThread.
		/// </summary>
		private void OpenApp(string name)
		{
			bool started = true;
			string theStartUpPath = AppInsUtils.GetTheStartUpPath(name.Trim());
			if(theStartUpPath == null)
			{
				MessageUtils.ShowNetBox("没有获取到应用安装路径，启动失败", "错误");
				started = false;
			}
			else
			{
				try
				{
					Process.Start(theStartUpPath);
				}
				catch(Exception ex)
				{
					MessageUtils.ShowNetBox(ex.Message, "错误");
					started = false;
				}
			}
			if(!started)
			{
				AppInsUtils.ResetAppThread();
			}
		}

		private void StackPanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// 8000000 ticks of 100 ns are 0.8 s, so only a press within 0.8 s of the previous
			// press on the same tile counts.
			bool downTickCheck = DateTime.Now.Ticks - LastBtnDownTicks <= 8000000;
			bool viewCheck = LastBtnView == sender;
			BtnDownSet = (downTickCheck && viewCheck);
			Console.WriteLine("X downTickCheck==>" + downTickCheck + ";viewCheck==>" + viewCheck);
			LastBtnView = sender;
			LastBtnDownTicks = DateTime.Now.Ticks;
		}

		private void StackPanel_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			// Opens the app when both this release and its press were second clicks. Otherwise a
			// thread waits 800 ms and opens the info page only if no later double click has set
			// both flags, so a double click does not also open the info page.
			bool upTickCheck = DateTime.Now.Ticks - LastBtnUpTicks <= 8000000;
			bool viewCheck = LastBtnView == sender;
			BtnUpSet = (upTickCheck && viewCheck);
			Console.WriteLine("X upTickCheck==>" + upTickCheck + ";viewCheck==>" + viewCheck);
			LastBtnUpTicks = DateTime.Now.Ticks;
			LastBtnView = sender;
			string name = (string)((Grid)sender).Tag;
			Console.WriteLine("X BtnUpSet==>" + BtnUpSet + ";BtnDownSet==>" + BtnDownSet);
			if(BtnUpSet && BtnDownSet)
			{
				OpenApp(name);
			}
			else
			{
				new Thread((ThreadStart)delegate
				{
					try
					{
						Thread.Sleep(800);
					}
					catch
					{
					}
					if(Application.Current != null)
					{
						Console.WriteLine("Y BtnUpSet==>" + BtnUpSet + ";BtnDownSet==>" + BtnDownSet);
						if(!BtnUpSet || !BtnDownSet)
						{
							AppHasData theAppHasData = AppInsUtils.GetTheAppHasData(useCache: false);
							GoInfoPage(name, theAppHasData.myApps, non: false);
						}
					}
				})
				{
					Name = "GoInfoPage=>" + name,
					IsBackground = true
				}.Start();
			}
		}

		private void UnBtnTab_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			// UnBtnTab stores 1 and UpBtnTab stores 0, in both the tab data and through
			// SetUninstallState.
			PageDataContext.ThePageTabData.UninstallState = 1;
			PageDataContext.SetUninstallState(1);
		}

		private void UpBtnTab_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			PageDataContext.ThePageTabData.UninstallState = 0;
			PageDataContext.SetUninstallState(0);
		}

		private void Canvas_MouseEnter(object sender, MouseEventArgs e)
		{
		}

		private void Canvas_MouseLeave(object sender, MouseEventArgs e)
		{
		}

		private void AppZone_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// Any press in the app zone is reported to the main window with false; the preview
			// handler below does the same.
			MainWindow.PageClick(false);
		}

		private void Image_ImageFailed(object sender, ExceptionRoutedEventArgs e)
		{
		}

		private void Image_Loaded(object sender, RoutedEventArgs e)
		{
		}

		private void AppZone_PreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			MainWindow.PageClick(false);
		}
	}
}
