/*
 * Drives a WPF window that finds wrapper DLLs shipped beside the executable, scans a chosen folder
 * tree for plugins and their wrappers, and copies the selected wrapper build over ticked rows. On
 * first render ScanAvailable fills the wrapper ComboBox, and only wrapper versions that have both
 * a 32 and a 64 bit build are offered. A scan runs DoScan on a worker task: one producer walks the
 * tree, several ScanDll consumers scan wrapped plugins, and each result is merged into main_vsts,
 * temp_vstexs and VSTItems on the UI thread. Extifying then reads the checked rows and copies
 * files. The shared Cancel token, selectedVSTExInfo and the scan button's caption link the
 * handlers, so their start/finish helpers must run in pairs.
 */
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using VSTScan;

namespace VSTExtifier
{
	public partial class MainWindow : Window
	{
		/// <summary>
		/// Holds modifier keys set by the key handlers and read by ListViewSorter. Each sort click
		/// consumes its flag by resetting it, so a held modifier affects only one header click.
		/// </summary>
		private class KeyPressed
		{
			public bool IsCtrlPressed = false;
			public bool IsShiftPressed = false;
			public bool IsAltPressed = false;
		}

		/// <summary>
		/// Drives multi-level sorting of the list through its SortDescriptions. A plain click sorts
		/// by one column, Ctrl adds a further level, Shift removes a level, and Alt makes a new
		/// level start descending. Headers of secondary levels carry a " (n)" suffix and the sorted
		/// columns show an arrow template.
		/// </summary>
		private class ListViewSorter
		{
			/// <summary>
			/// Strips a trailing " (n)" sort-order suffix so that lookups see the bare header text;
			/// for example "Name (2)" becomes "Name", and a header without the suffix is returned
			/// unchanged.
			/// </summary>
			private static string getColumnNameOriFromActualColumnName(string actualColumnName)
			{
				if (actualColumnName.EndsWith(')') && actualColumnName.Contains(" ("))
					actualColumnName = actualColumnName.Substring(0, actualColumnName.LastIndexOf(" ("));
				return actualColumnName;
			}
			/// <summary>
			/// Maps header text to the sort property for columns that have no DisplayMemberBinding;
			/// the suffix is stripped first, so "VeeSTeeEx version (3)" still maps to
			/// VSTExVersionAsString.
			/// </summary>
			private static string getSortPropertyFromColumnName(string columnName)
			{
				columnName = getColumnNameOriFromActualColumnName(columnName);
				if ("VeeSTeeEx version" == columnName)
					return "VSTExVersionAsString";
				else if ("Scan duration" == columnName)
					return "ScanTime";
				else if ("VST version" == columnName)
					return "VstVersion";
				else
					return columnName;
			}
			public static void Sort(ListView listView, GridViewColumnHeader headerClicked, KeyPressed keyPressed)
			{
				if (headerClicked == null)
					return;

				if (headerClicked.Role == GridViewColumnHeaderRole.Padding)
					return;

				// The checkbox column has no string header, so clicking it never sorts.
				if (!(headerClicked.Column.Header is string columnName))
					return;

				// The bound property path is preferred, which gives "Name" for the Name column;
				// the header-based mapping is only the fallback.
				string sortPropertyName = (headerClicked.Column.DisplayMemberBinding as Binding)?.Path.Path ?? getSortPropertyFromColumnName(columnName);
				// DeferRefresh batches all the removals and inserts below into a single re-sort of
				// the view.
				using (listView.Items.DeferRefresh())
				{
					// Looks for an existing sort level on this property, because clicking an
					// already sorted column edits that level in place rather than adding a new
					// one.
					for (int i = 0; i < listView.Items.SortDescriptions.Count; i++)
					{
						SortDescription s_tmp = listView.Items.SortDescriptions.ElementAt(i);
						if (s_tmp.PropertyName == sortPropertyName)
						{
							// Shift on a sorted column drops its level, clears its arrow and, if
							// it had a suffix, trims it; the other sorted headers are then
							// renumbered to match their new positions.
							if (keyPressed.IsShiftPressed)
							{
								headerClicked.Column.HeaderTemplate = null;

								//remove sorter order from header
								if (listView.Items.SortDescriptions.Count > 1 && i > 0)
								{
									string actualHeader_tmp = columnName.Substring(0, columnName.Length - (" (" + i + ")").Length);
									headerClicked.Column.Header = actualHeader_tmp;
								}
								listView.Items.SortDescriptions.RemoveAt(i);

								// Renumbering is needed only when the removed level was not the
								// last one, since only later levels change their index.
								if (i != listView.Items.SortDescriptions.Count)
								{
									for (int j = 0; j < listView.Items.SortDescriptions.Count; j++)
									{
										s_tmp = listView.Items.SortDescriptions.ElementAt(j);
										foreach (var column_tmp in ((GridView)listView.View).Columns)
										{
											if (column_tmp.Header is string actualHeader_tmp)
											{
												string sortPropertyName_tmp = (column_tmp.DisplayMemberBinding as Binding)?.Path.Path ?? getSortPropertyFromColumnName(actualHeader_tmp);
												if (s_tmp.PropertyName == sortPropertyName_tmp)
												{
													actualHeader_tmp = getColumnNameOriFromActualColumnName(actualHeader_tmp);
													// A level that is now first gets its bare header,
													// because the primary sort never shows a number.
													if (j == 0)
													{
														column_tmp.Header = actualHeader_tmp;
														break;
													}
													else
													{
														string newHeader_tmp = actualHeader_tmp + " (" + (j + 1) + ")";
														column_tmp.Header = newHeader_tmp;
														break;
													}
												}
											}
										}
									}
								}
								keyPressed.IsShiftPressed = false;
								return;
							}
							else if (keyPressed.IsCtrlPressed)
							{
								// Ctrl on an already sorted column only consumes the flag and
								// leaves the sort unchanged.
								keyPressed.IsCtrlPressed = false;
								return;
							}

							// Flips the direction but keeps the level's position, so the priority
							// of a secondary sort survives a repeated click.
							ListSortDirection listSortDirection_tmp = s_tmp.Direction == ListSortDirection.Descending ? ListSortDirection.Ascending : ListSortDirection.Descending;

							if (listSortDirection_tmp == ListSortDirection.Ascending)
								headerClicked.Column.HeaderTemplate = listView.Resources["HeaderTemplateArrowUp"] as DataTemplate;
							else
								headerClicked.Column.HeaderTemplate = listView.Resources["HeaderTemplateArrowDown"] as DataTemplate;

							//replace old sorter with one of the new sort direction at the same position
							listView.Items.SortDescriptions.RemoveAt(i);
							listView.Items.SortDescriptions.Insert(i, new SortDescription(sortPropertyName, listSortDirection_tmp));
							return;
						}
					}
					// Shift on an unsorted column has nothing to remove, so the flag is cleared
					// and nothing changes.
					if (keyPressed.IsShiftPressed)
					{
						keyPressed.IsShiftPressed = false;
						return;
					}
					if (keyPressed.IsCtrlPressed)
					{
						// Ctrl appends a new level. With one level present the header becomes
						// "Name (2)"; the first level never gets a suffix.
						if (listView.Items.SortDescriptions.Count > 0)
						{
							columnName = columnName + " (" + (listView.Items.SortDescriptions.Count + 1) + ")";
							headerClicked.Column.Header = columnName;
						}
						keyPressed.IsCtrlPressed = false;
					}
					else
					{
						// A plain click replaces every level, so arrows and suffixes are first
						// removed from all sorted columns before the list is cleared.
						for (int j = 0; j < listView.Items.SortDescriptions.Count; j++)
						{
							SortDescription s_tmp = listView.Items.SortDescriptions.ElementAt(j);
							foreach (var column_tmp in ((GridView)listView.View).Columns)
							{
								if (column_tmp.Header is string actualHeader_tmp)
								{
									string sortPropertyName_tmp = (column_tmp.DisplayMemberBinding as Binding)?.Path.Path ?? getSortPropertyFromColumnName(actualHeader_tmp);
									if (s_tmp.PropertyName == sortPropertyName_tmp)
									{
										column_tmp.HeaderTemplate = null;

										//remove sorter order from header
										if (j == 0)
										{
											break;
										}
										else
										{
											string actualHeader2_tmp = actualHeader_tmp.Substring(0, actualHeader_tmp.Length - (" (" + j + ")").Length);
											column_tmp.Header = actualHeader2_tmp;
											break;
										}
									}
								}
							}
						}
						listView.Items.SortDescriptions.Clear();
					}

					// Alt gives a new level a descending start; otherwise it is ascending, and a
					// later click toggles it.
					ListSortDirection newDir = keyPressed.IsAltPressed ? ListSortDirection.Descending : ListSortDirection.Ascending;
					if (keyPressed.IsAltPressed)
						keyPressed.IsAltPressed = false;

					if (newDir == ListSortDirection.Ascending)
						headerClicked.Column.HeaderTemplate = listView.Resources["HeaderTemplateArrowUp"] as DataTemplate;
					else
						headerClicked.Column.HeaderTemplate = listView.Resources["HeaderTemplateArrowDown"] as DataTemplate;

					listView.Items.SortDescriptions.Add(new SortDescription(sortPropertyName, newDir));
				}
			}
		}

		/// <summary>
		/// Single shared instance, which is why the sorter can reset flags after it uses them.
		/// </summary>
		private readonly KeyPressed keyPressed = new KeyPressed();

		/// <summary>
		/// Flags mark the categories to hide, the inverse of the "Show" checkboxes, so that None
		/// means nothing is filtered.
		/// </summary>
		[Flags]
		private enum Filter
		{
			None = 0,
			Extified = 1,
			NotExtified = 2,
			/// <summary>
			/// Combined values such as Extified | StandaloneEx (1 | 4 = 5) hide both categories at
			/// once.
			/// </summary>
			StandaloneEx = 0b_0100,
		}

		private Filter filter;

		/// <summary>
		/// Key under which the last scanned folder is kept across runs.
		/// </summary>
		private const string RegistryPath = @"HKEY_CURRENT_USER\Software\TelleTix\VSTExtifier";

		/// <summary>
		/// Plugin rows keyed by lowercased full path. The wrapper lookups build lowercased paths to
		/// match these keys, and a duplicate key makes Add throw, which the scan uses to skip
		/// repeats.
		/// </summary>
		private Dictionary<string, VST> main_vsts = new Dictionary<string, VST>();

		private readonly ObservableCollection<VST> VSTItems = new ObservableCollection<VST>();
		private readonly ObservableCollection<Error> ErrorItems = new ObservableCollection<Error>();

		/// <summary>
		/// Wrappers seen before their plugin, keyed by lowercased path; a later plugin scan claims
		/// them, and the ones left over are shown as standalone rows when the scan finishes.
		/// </summary>
		private Dictionary<string, VST> temp_vstexs = new Dictionary<string, VST>();

		/// <summary>
		/// Replaced after each scan and extify run, because a cancelled source cannot be reset.
		/// </summary>
		private CancellationTokenSource Cancel = new CancellationTokenSource();

		/// <summary>
		/// Wrapper choices bound to the ComboBox, so SelectedIndex indexes straight into this
		/// collection.
		/// </summary>
		private readonly ObservableCollection<VSTExForUpdate> available_vstexes_for_update = new ObservableCollection<VSTExForUpdate>();

		/// <summary>
		/// A single instance is handed to every plugin row created by a scan and is re-initialised
		/// in place when the ComboBox selection changes, so all rows see the current choice.
		/// </summary>
		private readonly VSTExInfo selectedVSTExInfo;
		
		/// <summary>
		/// Folder beside the executable that is passed to the scanner and checked before every
		/// scan.
		/// </summary>
		private readonly string checkExesDirPath = "";
		private readonly bool onlyUpdateMode;

		public MainWindow()
		{
			InitializeComponent();

			// Update-only mode scans just for wrappers and their wrapped plugins and hides the
			// filter and "Not extified" controls; the code below relabels the buttons to match.
			onlyUpdateMode = true;

			Title += $" (v. {Assembly.GetExecutingAssembly().GetName().Version!})";

			if (onlyUpdateMode)
			{
				LaFilter.Visibility = Visibility.Hidden;
				CbShowExtified.Visibility = Visibility.Hidden;
				CbShowNotExtified.Visibility = Visibility.Hidden;
				CbShowStandaloneEx.Visibility = Visibility.Hidden;

				HlCheckExtified.Inlines.Clear();
				HlCheckExtified.Inlines.Add(new Run() { Text = "All" });
				TbCheckNotExtified.Visibility = Visibility.Hidden;
				HlUncheckExtified.Inlines.Clear();
				HlUncheckExtified.Inlines.Add(new Run() { Text = "All" });
				TbUncheckNotExtified.Visibility = Visibility.Hidden;

				PbScanVSTs.Content = "Scan";
				PbExtify.Content = "Update";
			}

			selectedVSTExInfo = new VSTExInfo(0, false, false, VSTExInfo.BuildTypeInvalid, false);

			// The helper folder path stays empty if the process path yields no directory.
			string processDir = Path.GetDirectoryName(Environment.ProcessPath!)!;
			if (processDir != null)
			{
				checkExesDirPath = Path.Combine(processDir, "VSTCheck");
			}

			LvVSTs.ItemsSource = VSTItems;
			LvErrors.ItemsSource = ErrorItems;

			// Registry.GetValue gives the default when the value is missing and null when the key
			// is missing, so the box keeps its text in both cases.
			string? scanDir = GetScanDirFromRegistry(TbScanDir.Text);
			if (scanDir != null)
				TbScanDir.Text = scanDir;
			// Attached only after the saved folder is loaded, so restoring it does not write it
			// straight back.
			TbScanDir.TextChanged += OnScanDirChanged;
		}

		/// <summary>
		/// Filter predicate for the list view: returning false hides a row. A standalone wrapper is
		/// neither extified nor "not extified", so only the StandaloneEx flag hides it.
		/// </summary>
		private bool DoFilter(object obj)
		{
			if (!(obj is VST currentVST))
				return false;

			if (filter.HasFlag(Filter.Extified) && currentVST.IsVSTExtified)
				return false;

			if (filter.HasFlag(Filter.NotExtified) && !currentVST.IsVSTExtified && !currentVST.IsVSTEx)
				return false;

			if (filter.HasFlag(Filter.StandaloneEx) && currentVST.IsVSTEx)
				return false;

			return true;
		}

		/// <summary>
		/// Left and right variants of each modifier set the same flag.
		/// </summary>
		private void setKeyPressed(Key key, bool pressed)
		{
			if (key is Key.LeftCtrl or Key.RightCtrl)
				keyPressed.IsCtrlPressed = pressed;
			if (key is Key.LeftAlt or Key.RightAlt)
				keyPressed.IsAltPressed = pressed;
			if (key is Key.LeftShift or Key.RightShift)
				keyPressed.IsShiftPressed = pressed;
		}

		private void OnKeyDownHandler(object sender, KeyEventArgs e)
		{
			setKeyPressed(e.Key == Key.System ? e.SystemKey : e.Key, true);
		}

		public void OnKeyUpHandler(object sender, KeyEventArgs e)
		{
			setKeyPressed(e.Key == Key.System ? e.SystemKey : e.Key, false);
		}

		/// <summary>
		/// The check and uncheck links work only while Extify is enabled and their category is
		/// shown, so they never change rows the user cannot see.
		/// </summary>
		private void EnDisableUnCheckControls()
		{
			HlCheckExtified.IsEnabled = PbExtify.IsEnabled && CbShowExtified.IsChecked == true;
			HlCheckNotExtified.IsEnabled = PbExtify.IsEnabled && CbShowNotExtified.IsChecked == true;
			HlUncheckExtified.IsEnabled = PbExtify.IsEnabled && CbShowExtified.IsChecked == true;
			HlUncheckNotExtified.IsEnabled = PbExtify.IsEnabled && CbShowNotExtified.IsChecked == true;
		}

		/// <summary>
		/// Rebuilds the hide flags from the checkboxes. It returns early while controls are still
		/// null, because the XAML Checked events can fire during InitializeComponent before the
		/// later elements exist.
		/// </summary>
		private void ReactOnFilterChanges()
		{
			if (CbShowExtified == null)
				return;
			if (CbShowNotExtified == null)
				return;
			if (CbShowStandaloneEx == null)
				return;

			filter = Filter.None;
			if (CbShowExtified.IsChecked != true)
				filter |= Filter.Extified;
			if (CbShowNotExtified.IsChecked != true)
				filter |= Filter.NotExtified;
			if (CbShowStandaloneEx.IsChecked != true)
				filter |= Filter.StandaloneEx;

			if (LvVSTs == null)
				return;

			EnDisableUnCheckControls();

			if (filter.HasFlag(Filter.None))
				LvVSTs.Items.Filter = null;
			// Reassigning the predicate makes the view re-evaluate every row against the new
			// flags.
			LvVSTs.Items.Filter = DoFilter;
		}

		private void ShowExtifiedChangedHandler(object sender, RoutedEventArgs e)
		{
			ReactOnFilterChanges();
		}

		private void ShowNotExtifiedChangedHandler(object sender, RoutedEventArgs e)
		{
			ReactOnFilterChanges();
		}

		private void ShowStandaloneExChangedHandler(object sender, RoutedEventArgs e)
		{
			ReactOnFilterChanges();
		}

		private enum VSTType
		{
			Extified = 1,
			NotExtified = 2,
		}
		/// <summary>
		/// Walks LvVSTs.Items, the filtered view, so rows hidden by the filter are not touched.
		/// "Not extified" means neither extified nor a standalone wrapper.
		/// </summary>
		private void UnCheckVSTItems(VSTType type, bool check)
		{
			foreach (var item in LvVSTs.Items)
			{
				if (!(item is VST currentVST))
					continue;

				switch (type)
				{
					case VSTType.Extified: if (currentVST.IsVSTExtified) currentVST.IsChecked = check; break;
					case VSTType.NotExtified: if (!currentVST.IsVSTExtified && !currentVST.IsVSTEx) currentVST.IsChecked = check; break;
				}
			}
		}

		private void Check_ExtifiedClickedHandler(object sender, RoutedEventArgs e)
		{
			UnCheckVSTItems(VSTType.Extified, true);
		}

		private void Check_NotExtifiedClickedHandler(object sender, RoutedEventArgs e)
		{
			UnCheckVSTItems(VSTType.NotExtified, true);
		}

		private void Uncheck_ExtifiedClickedHandler(object sender, RoutedEventArgs e)
		{
			UnCheckVSTItems(VSTType.Extified, false);
		}

		private void Uncheck_NotExtifiedClickedHandler(object sender, RoutedEventArgs e)
		{
			UnCheckVSTItems(VSTType.NotExtified, false);
		}

		/// <summary>
		/// OriginalSource is the clicked header; clicks elsewhere in the header row are ignored.
		/// </summary>
		private void LvVSTsColumnHeaderClickedHandler(object sender, RoutedEventArgs e)
		{
			if (e.OriginalSource is GridViewColumnHeader columnHeader)
				ListViewSorter.Sort(LvVSTs, columnHeader, keyPressed);
		}

		/// <summary>
		/// Parses the wrapper's version-resource comment into build flags and returns false when
		/// the text does not match. A newer comment such as "XP-32-U-D-abcd-1-1.0" gives IsXP,
		/// Is32Bit, ReportsOwnUID, IsDebug and BuildType "abcd"; the older format has no O/U field,
		/// so the later groups shift down by one.
		/// </summary>
		private bool ParseFileVersionInfoComments(string Comments, bool FileVersionInfoCommentSupportsReportsOwnUID,
			out bool Is32Bit, out bool IsXP, out bool ReportsOwnUID, out bool IsDebug, out string BuildType)
		{
			// The outs are set to defaults first so that every early return leaves them defined.
			Is32Bit = false;
			IsXP = false;
			ReportsOwnUID = false;
			IsDebug = false;
			BuildType = VSTExInfo.BuildTypeInvalid;

			if (Comments == null) return false;

			Regex rx;
			if (FileVersionInfoCommentSupportsReportsOwnUID)
			{
				rx = new Regex(@"^(XP|AL)-(32|64)-(O|U)-(R|D)-(\w{4,12})-(\d{1,2})-([0-9\.]+)$", RegexOptions.Compiled);
			}
			else
			{
				rx = new Regex(@"^(XP|AL)-(32|64)-(R|D)-(\w{4,12})-(\d{1,2})-([0-9\.]+)$", RegexOptions.Compiled);
			}
			var matches = rx.Matches(Comments);

			// Groups.Count includes group 0, so the 7-field pattern gives 8 groups and the 6-field
			// pattern gives 7.
			if (matches.Count != 1 || (FileVersionInfoCommentSupportsReportsOwnUID && matches[0].Groups.Count != 8) || (!FileVersionInfoCommentSupportsReportsOwnUID && matches[0].Groups.Count != 7)) return false;

			if (matches[0].Groups[1].Value == "XP") IsXP = true;
			if (matches[0].Groups[2].Value == "32") Is32Bit = true;
			if (FileVersionInfoCommentSupportsReportsOwnUID && matches[0].Groups[3].Value == "U") ReportsOwnUID = true;
			if (matches[0].Groups[FileVersionInfoCommentSupportsReportsOwnUID ? 4 : 3].Value == "D") IsDebug = true;
			BuildType = matches[0].Groups[FileVersionInfoCommentSupportsReportsOwnUID ? 5 : 4].Value;

			return true;
		}

		/// <summary>
		/// Collects the wrapper builds shipped beside the executable. It scans that folder at depth
		/// 0 for DLLs named in the wrapper scheme, keeps only those whose version resource agrees
		/// with the scanned version, and groups matching builds so that only versions with both a
		/// 32 and a 64 bit DLL are offered.
		/// </summary>
		private void ScanAvailable()
		{
			if (string.IsNullOrWhiteSpace(Environment.ProcessPath))
			{
				MessageBox.Show("Something went severly wrong here." + Environment.NewLine +
					"The current process path seems to be void.");
				return;
			}
			string currentDirectory;
			try
			{
				currentDirectory = Path.GetDirectoryName(Environment.ProcessPath)!;
			}
			catch (Exception exc)
			{
				MessageBox.Show($"Something went severly wrong here.{Environment.NewLine}" +
					$"The following exception was thrown when trying to get the directory for the current process path \'{Environment.ProcessPath!}\':{Environment.NewLine}" +
					$"{exc}");
				return;
			}

			if (currentDirectory == null)
			{
				MessageBox.Show($"Something went severly wrong here.{Environment.NewLine}" +
					$"The directory of the current process path \'{Environment.ProcessPath!}\' could not be retrieved although that should have been perfectly possible.");
				return;
			}

			OnScanAvailableStarted();

			List<VST> vstexesFound = new List<VST>();

			SortedSet<VSTExForUpdate> shownVSTExInfoItems = new SortedSet<VSTExForUpdate>();
			foreach (var info in VSTScan.VSTScan.ScanDir(currentDirectory, VSTScan.ScanType.Both32And64Bit, VSTScan.ScanDirectories.TopOnly, false, null,
				new string[]
				{
					"^VeeSTeeEx(XP)?-\\d{2}-\\w{1}-\\w{1}-\\d{1,2}.\\d{1,2}.\\d{1,2}.\\d{1,4}M? \\(\\w{4,12}\\)-\\d{8}-\\d{6}$",
					"^VeeSTeeEx(XP)?-\\d{2}-\\w{1}-\\w{1}-\\d{1,2}.\\d{1,2}.\\d{1,2}.\\d{1,4}$",
					"^VeeSTeeEx(XP)?-\\d{2}-\\w{1}-\\d{1,2}.\\d{1,2}.\\d{1,2}.\\d{1,4}M? \\(\\w{4,12}\\)-\\d{8}-\\d{6}$",
					"^VeeSTeeEx(XP)?-\\d{2}-\\w{1}-\\d{1,2}.\\d{1,2}.\\d{1,2}.\\d{1,4}"
				},
				false, true, false, 0, null, null, default, null, "", "DLL", 500))
			{
				// No selected build is passed, because these rows only describe available wrappers
				// and not scanned plugins.
				vstexesFound.Add(new VST(info, null));
			}

			if (vstexesFound.Count < 1)
			{
				// With no wrappers found, the error list replaces the plugin list, and
				// OnScanAvailableFinished then leaves the scan button disabled.
				ErrorItems.Add(new Error("The directory '" + currentDirectory + "' was scanned for available VeeSTeeEx wrappers, but no VeeSTeeEx wrapper could be found!"));
				LvVSTs.Visibility = Visibility.Hidden;
				LvErrors.Visibility = Visibility.Visible;

				OnScanAvailableFinished();
				return;
			}

			foreach (var item in vstexesFound)
			{
				// A version of 0 means the scanner found no wrapper version, so the resource check
				// is skipped.
				if (item.ExtifiedInfo.Version != 0)
				{
					FileVersionInfo info = FileVersionInfo.GetVersionInfo(item.FullName);

					// Product and company names must match; a DLL that only follows the naming
					// scheme is not accepted.
					if (info.CompanyName != null
						&& info.FileVersion != null
						&& info.ProductName != null)
					{
						if (info.ProductName.Equals("VeeSTeeEx") || info.ProductName.Equals("VSTEx"))
						{
							if (info.CompanyName != null
								&& (info.CompanyName.Equals("TelleTix Productions") || info.CompanyName.StartsWith("TelleTix")))
							{
								bool versionAsIntWorks = false;
								if (info.FilePrivatePart > 544)
								{
									//newer versions use additional version digits
									if ((info.FileMajorPart * 100000000 + info.FileMinorPart * 1000000 + info.FileBuildPart * 10000 + info.FilePrivatePart) == item.ExtifiedInfo.Version)
										versionAsIntWorks = true;
								}
								else
								{
									//older versions did not have 4 version number digits, means the old calculation with 3 digits must be used
									if ((info.FileMajorPart * 10000000 + info.FileMinorPart * 100000 + info.FileBuildPart * 1000 + info.FilePrivatePart) == item.ExtifiedInfo.Version)
										versionAsIntWorks = true;
								}

								//has version support
								if (versionAsIntWorks)
								{
									// A trailing 'M' on the resource version is dropped before it
									// is compared with the scanned version string.
									string fileversion = info.FileVersion.TrimEnd('M');

									if (fileversion == item.VSTExVersionAsString)
									{
										// True exactly when an 'M' was trimmed, that is, when the
										// two lengths differ.
										bool VersionAsIntFitsLengthOfVersionAsString = !(fileversion.Length == info.FileVersion.Length);

										// Private parts above 833 use the comment format that
										// includes the O/U field.
										if (ParseFileVersionInfoComments(info.Comments, info.FilePrivatePart > 833,
												out bool Is32Bit, out bool IsXP, out bool ReportsOwnUID, out bool isDebug, out string? buildType))
										{
											VSTExForUpdate tmpItem = new VSTExForUpdate(item.ExtifiedInfo.Version, VersionAsIntFitsLengthOfVersionAsString, ReportsOwnUID, isDebug, buildType, IsXP);

											// The set orders by VSTExForUpdate comparison, so a 32
											// and a 64 bit build with equal fields land in the
											// same entry, one in each bitness slot.
											var newItem = shownVSTExInfoItems.FirstOrDefault(item => item.CompareTo(tmpItem) == 0);
											if (newItem != null)
											{
												if (Is32Bit)
													newItem.VST32 = item;
												else
													newItem.VST64 = item;
											}
											else
											{
												if (Is32Bit)
													tmpItem.VST32 = item;
												else
													tmpItem.VST64 = item;
												shownVSTExInfoItems.Add(tmpItem);
											}
										}
									}
								}
							}
						}
					}
				}
			}

			foreach (var available_vstex_for_update in shownVSTExInfoItems)
			{
				// Only complete pairs are offered, because extifying copies whichever bitness each
				// row needs.
				if (available_vstex_for_update.VST32 != null && available_vstex_for_update.VST64 != null)
				{
					available_vstexes_for_update.Add(available_vstex_for_update);
				}
			}

			OnScanAvailableFinished();
		}

		/// <summary>
		/// Saves the folder only if it exists. Since this runs on every keystroke, half-typed paths
		/// are not stored, and a path that DirectoryInfo rejects returns quietly.
		/// </summary>
		private void SetScanDirToRegistry(string scanDir)
		{
			DirectoryInfo? scanDirInfo = null;
			try
			{
				scanDirInfo = new DirectoryInfo(scanDir);
			}
			catch (Exception)
			{
				return;
			}
			if (scanDir != null && scanDirInfo.Exists)
				Registry.SetValue(RegistryPath, "ScanDir", scanDir, RegistryValueKind.String);
		}

		private string? GetScanDirFromRegistry(string scanDirDefault)
		{
			var val = Registry.GetValue(RegistryPath, "ScanDir", scanDirDefault);
			if (val == null)
				return null;
			return (string)val;
		}

		private void BrowseDirButton_Click(object sender, RoutedEventArgs e)
		{
			// The WinForms dialog is disposed by the using block, and a picked folder reaches the
			// registry through the TextChanged handler.
			using (System.Windows.Forms.FolderBrowserDialog dlg = new System.Windows.Forms.FolderBrowserDialog())
			{
				dlg.Description = "Select a folder to scan for VeeSTeeEx wrappers";
				dlg.UseDescriptionForTitle = true;
				dlg.InitialDirectory = TbScanDir.Text;
				dlg.ShowNewFolderButton = false;
				if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
				{
					TbScanDir.Text = dlg.SelectedPath;
				}
			}
		}

		/// <summary>
		/// returns the wrapped vst for the given vstex dll file or null if not available
		/// sets wrappedVSTIsInParentDir to true if wrapped vst is available in parent dir of vstex
		/// sets it to false if wrapped vst is available in vstex dir
		/// </summary>
		private VST? GetWrappedVSTFromMainVSTs(string VSTExDllFullNameLowered, bool VSTExIs32Bit, ref bool wrappedVSTIsInParentDir)
		{
			if (main_vsts.Count < 1)
				return null;
			FileInfo vstEx_info = new FileInfo(VSTExDllFullNameLowered);
			if (vstEx_info.DirectoryName == null || vstEx_info.Directory == null)
				return null;

			string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(vstEx_info.Name);
			string dirNameWithoutEx = fileNameWithoutExtension;
			// "ex" is tried before the bitness suffix; "synthex64" does not end with "ex", so it
			// falls through to "ex64" and yields "synth".
			List<string> exInFilenameToTry = new List<string>() { "ex" };
			exInFilenameToTry.Add(VSTExIs32Bit ? "ex32" : "ex64");
			bool fileNameEndedWithEx = false;
			foreach (string exInFilenameToTry_tmp in exInFilenameToTry)
			{
				if (fileNameWithoutExtension.EndsWith(exInFilenameToTry_tmp))
				{
					// A name that is nothing but the suffix, such as "ex.dll", would leave an
					// empty plugin name and is rejected.
					if (fileNameWithoutExtension.Length < exInFilenameToTry_tmp.Length+1)
						return null;
					fileNameWithoutExtension = fileNameWithoutExtension.Substring(0, fileNameWithoutExtension.Length - exInFilenameToTry_tmp.Length);
					fileNameEndedWithEx = true;
					break;
				}
			}
			if (!fileNameEndedWithEx)
				// filename didn't end with any of the given possibilities for the vst name (e.g. ends with ex32 but vst is 64 bit)
				return null;
			fileNameWithoutExtension += Path.GetExtension(vstEx_info.Name);
			VST? retValue = null;
			if (main_vsts.TryGetValue(Path.Combine(vstEx_info.DirectoryName, fileNameWithoutExtension), out retValue))
			{
				wrappedVSTIsInParentDir = false;
				return retValue;
			}
			else if (vstEx_info.Directory.Name != dirNameWithoutEx || vstEx_info.Directory.Parent == null)
				return null; //vstEx is in a custom dir without placeholder in its name or is not in a vstEx sub dir
			else if (main_vsts.TryGetValue(Path.Combine(vstEx_info.Directory.Parent.FullName, fileNameWithoutExtension), out retValue))
			{
				wrappedVSTIsInParentDir = true;
				return retValue;
			}
			else
				return null; //vstEx is in a custom dir without placeholder in its name or is not in a vstEx sub dir
		}

		/// <summary>
		/// Mirror of GetWrappedVSTFromMainVSTs, starting from the plugin. For a 32 bit
		/// "c:\p\synth.dll" it tries "c:\p\synthex.dll", "c:\p\synthex\synthex.dll",
		/// "c:\p\synthex32.dll" and "c:\p\synthex32\synthex32.dll" in that order, and the first hit
		/// wins.
		/// </summary>
		private VST? GetVSTExFromTempVSTExs(string VSTDllFullNameLowered, bool VSTIs32Bit, ref bool VSTExIsInSubDir)
		{
			if (temp_vstexs.Count < 1)
				return null;
			FileInfo vst_info = new FileInfo(VSTDllFullNameLowered);
			if (vst_info.DirectoryName == null || vst_info.Directory == null)
				return null;

			string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(vst_info.Name);
			List<string> exInFilenameToTry = new List<string>() { "ex" };
			exInFilenameToTry.Add(VSTIs32Bit ? "ex32" : "ex64");

			foreach (string exInFilenameToTry_tmp in exInFilenameToTry)
			{
				string vstExFile_tmp_noExt = fileNameWithoutExtension;
				vstExFile_tmp_noExt += exInFilenameToTry_tmp;

				string vstExFile_tmp = vstExFile_tmp_noExt;
				vstExFile_tmp += Path.GetExtension(vst_info.Name);
				VST? vstEx_tmp = null;

				temp_vstexs.TryGetValue(Path.Combine(vst_info.DirectoryName, vstExFile_tmp), out vstEx_tmp);
				if (vstEx_tmp != null)
				{
					VSTExIsInSubDir = false;
					return vstEx_tmp;
				}

				temp_vstexs.TryGetValue(Path.Combine(vst_info.Directory.FullName, vstExFile_tmp_noExt, vstExFile_tmp), out vstEx_tmp);
				if (vstEx_tmp != null)
				{
					VSTExIsInSubDir = true;
					return vstEx_tmp;
				}
			}
			return null;
		}

		/// <summary>
		/// Accepts whole numbers 0 to 9; "10", "-1" and non-digits all fail the test.
		/// </summary>
		public static bool IsScanDepthValid(string str)
		{
			if (UInt16.TryParse(str, out UInt16 val) && val < 10)
				return true;
			else
				return false;
		}

		private void ScanDepthValidation(object sender, TextCompositionEventArgs e)
		{
			// The typed text is appended to the current text before the check, so typing "5" after
			// "9" tests "95" and is rejected.
			e.Handled = !IsScanDepthValid(((TextBox)sender).Text + e.Text);
		}

		protected void OnScanDirChanged(object sender, TextChangedEventArgs e)
		{
			SetScanDirToRegistry(TbScanDir.Text);
		}

		/// <summary>
		/// Called from scan worker threads; BeginInvoke at Background priority posts the text
		/// update without blocking the worker and lets it yield to input and rendering.
		/// </summary>
		protected void ProgressInfoCallback(VSTScan.ProgressInfo progressInfo)
		{
			string message = "";

			string actionWhat = string.IsNullOrWhiteSpace(progressInfo.what) ? "file" : progressInfo.what;
			string dirOrFileName = string.IsNullOrWhiteSpace(progressInfo.dirOrFileName) ? "file" : progressInfo.dirOrFileName;

			switch (progressInfo.action)
			{
				case VSTScan.ProgressInfo.Action.SearchingDir: message = "Scanning dir: " + dirOrFileName; break;
				case VSTScan.ProgressInfo.Action.QueuingFile: message = "Queuing " + actionWhat + " for scan: " + dirOrFileName; break;
				case VSTScan.ProgressInfo.Action.ScanningFile: message = "Scanning " + actionWhat + ": " + dirOrFileName; break;
			}

			Dispatcher.BeginInvoke(new Action(() => { TbProgress.Text = message; }), System.Windows.Threading.DispatcherPriority.Background);
		}

		/// <summary>
		/// Consumer loop. It polls the input with a 10 ms timeout until adding has completed and
		/// the queue is empty. An entry with a wrapped-plugin path has that plugin scanned at the
		/// wrapper's bitness; every entry is forwarded, with a null result when there was nothing
		/// to scan.
		/// </summary>
		private static void ScanDll(BlockingCollection<Tuple<VSTInfo, string?, string?>> dllsToScan, BlockingCollection<Tuple<VSTInfo, VSTInfo?>> dllsScanned, VSTScan.ScanType ScanType, CancellationToken cancellationToken, VSTScan.ProgressInfoCallback? progressInfoCallback, string checkExesDirPath)
		{
			while (!dllsToScan.IsCompleted)
			{
				Tuple<VSTInfo, string?, string?>? dll = null;
				try
				{
					// Cancellation or a completed, drained collection ends the loop through the
					// caught exceptions.
					dllsToScan.TryTake(out dll, 10, cancellationToken);
				}
				catch (InvalidOperationException) { break; }
				catch (OperationCanceledException) { break; }

				if (dll != null)
				{
					VSTInfo? info = null;

					//only scan the wrapped vst of a vstex
					if (dll.Item2 != null)
					{
						progressInfoCallback?.Invoke(new ProgressInfo(ProgressInfo.Action.ScanningFile, dll.Item3 != null ? dll.Item3 : "???", "VST plugin"));

						// A plugin that cannot be checked, as when its helper fails to start, is
						// handled like one that is no plugin, so this consumer goes on.
						try
						{
							info = VSTScan.VSTScan.Scan(
								dll.Item2,
								dll.Item1.Is32Bit ? VSTScan.ScanType.Only32Bit : VSTScan.ScanType.Only64Bit,
								false,
								true,
								false,
								true,
								default,
								checkExesDirPath,
								"VST plugin",
								1000);
						}
						catch (Exception) { }
					}

					dllsScanned.Add(new Tuple<VSTInfo, VSTInfo?>(dll.Item1, info));
				}
			}
		}

		/// <summary>
		/// yields the vsts scanned and the wrapped vst if the vst is a valid vstex or null if the vst is not a vstex; will also yield invalid vstex wrappers and wrapped vsts for valid vstex wrappers
		/// </summary>
		private static IEnumerable<Tuple<VSTInfo, VSTInfo?>> DoScan(string scanDir, short scanDepth, VSTScan.ScanType scanType, string[] include,
			bool getExtendedInfo, bool getBasicInfo, bool onlyUpdateMode, VSTScan.ProgressInfoCallback? progressInfoCallback, string checkExesDirPath, string what, CancellationToken cancellationToken)
		{
			BlockingCollection<Tuple<VSTInfo, string?, string?>> wrappedVSTsToScan = new BlockingCollection<Tuple<VSTInfo, string?, string?>>();
			// Two thirds of the cores, at least one: 8 cores give 16 / 3 = 5 workers, and 1 core
			// gives 0, which is raised to 1.
			ushort numScanThreads = (ushort)(Environment.ProcessorCount * 2 / 3);
			if (numScanThreads < 1) numScanThreads = 1;

			BlockingCollection<Tuple<VSTInfo, VSTInfo?>> wrappedVSTsScanned = new BlockingCollection<Tuple<VSTInfo, VSTInfo?>>();

			var Tasks = new Task[numScanThreads];


			for (var ii = 0; ii < numScanThreads; ii++)
			{
				Tasks[ii] = Task.Run(() => ScanDll(wrappedVSTsToScan, wrappedVSTsScanned, scanType, cancellationToken, progressInfoCallback, checkExesDirPath), cancellationToken);
			}

			Task.Run(() =>
			{
				try
				{
					foreach (var info in VSTScan.VSTScan.ScanDir(scanDir, scanType, scanDepth, false, null,
						include,
						getExtendedInfo, true, getBasicInfo, 0, null, null, cancellationToken, progressInfoCallback, checkExesDirPath, what, 1000))
					{
						if (cancellationToken.IsCancellationRequested)
						{
							// Completing the input here, and again in finally, lets idle consumers
							// leave their loop.
							wrappedVSTsToScan.CompleteAdding();
							return;
						}
						string? pathToScan = null;
						string? filenameOfVSTToScan = null;
						if (info.IsVSTEx())
						{
							//user whishes to only update vstexes, so we start scanning here for the wrapped vst right away
							if (onlyUpdateMode)
							{
								//remove ex identifier
								var vstEx_info = new FileInfo(info.Name);
								string wrapped_vst_name_tmp = Path.GetFileNameWithoutExtension(vstEx_info.Name);
								int wrapped_vst_name_length_tmp = wrapped_vst_name_tmp.Length;
								if (wrapped_vst_name_tmp.EndsWith("Ex", StringComparison.OrdinalIgnoreCase))
									wrapped_vst_name_tmp = wrapped_vst_name_tmp.Substring(0, wrapped_vst_name_tmp.Length - 2);
								else if ((info.Is32Bit && wrapped_vst_name_tmp.EndsWith("Ex32", StringComparison.OrdinalIgnoreCase)) ||
									(!info.Is32Bit && wrapped_vst_name_tmp.EndsWith("Ex64", StringComparison.OrdinalIgnoreCase)))
									wrapped_vst_name_tmp = wrapped_vst_name_tmp.Substring(0, wrapped_vst_name_tmp.Length - 4);
								// The search runs only if a suffix was actually removed; a wrapper
								// whose name lacks a matching suffix is queued without a plugin
								// path.
								if (wrapped_vst_name_tmp.Length < wrapped_vst_name_length_tmp)
								{
									//search for wrapped vst in vstex directory
									FileInfo wrapped_vst_info_tmp = new FileInfo(Path.Combine(vstEx_info.DirectoryName ?? "", wrapped_vst_name_tmp + vstEx_info.Extension));
									if (!wrapped_vst_info_tmp.Exists)
									{
										//search for wrapped in parent dir of the vstex now
										DirectoryInfo? vstEx_parent_info_tmp = System.IO.Directory.GetParent(vstEx_info.DirectoryName ?? "");
										if (vstEx_parent_info_tmp != null)
											wrapped_vst_info_tmp = new FileInfo(Path.Combine(vstEx_parent_info_tmp.FullName, wrapped_vst_name_tmp + vstEx_info.Extension));
									}
									//search over, now analyze search results
									if (wrapped_vst_info_tmp.Exists)
									{
										//wrapped vst found!
										pathToScan = wrapped_vst_info_tmp.FullName;
										filenameOfVSTToScan = wrapped_vst_info_tmp.Name;
										progressInfoCallback?.Invoke(new ProgressInfo(ProgressInfo.Action.QueuingFile, filenameOfVSTToScan, "VST plugin"));
									}
								}
							}
						}
						Tuple<VSTInfo, string?, string?> VSTInfo_tmp = new Tuple<VSTInfo, string?, string?>(info, pathToScan, filenameOfVSTToScan);
						wrappedVSTsToScan.Add(VSTInfo_tmp);
					}
				}
				catch (Exception)
				{
					throw;
				}
				finally
				{
					// CompleteAdding in finally runs on success, failure and cancellation alike,
					// so consumers always terminate.
					wrappedVSTsToScan.CompleteAdding();
				}
			}, cancellationToken);

			Tuple<VSTInfo, VSTInfo?>? scanned;
			while (!wrappedVSTsScanned.IsCompleted)
			{
				try
				{
					wrappedVSTsScanned.TryTake(out scanned, 10, cancellationToken);
				}
				catch (InvalidOperationException) { break; }
				catch (OperationCanceledException) { break; }
				if (scanned != null)
					yield return scanned;
				// Once all consumers are done nothing more can arrive, so the output is completed
				// and IsCompleted turns true after the last queued items are drained.
				if (Tasks.All(task => task.IsCompleted))
				{
					wrappedVSTsScanned.CompleteAdding();
				}
			}
		}

		/// <summary>
		/// One button both starts and cancels, telling the two apart by its caption. Results arrive
		/// on a worker task and are merged on the UI thread; OnScanningFinished runs even after
		/// failure or cancellation.
		/// </summary>
		private async void ScanVSTsButton_Click(object sender, RoutedEventArgs e)
		{
			if (PbScanVSTs.Content as string == "Cancel Scan")
			{
				PbScanVSTs.IsEnabled = false;
				Cancel.Cancel();
				return;
			}

			bool is32Bit = CbBit32.IsChecked.GetValueOrDefault();
			bool is64Bit = CbBit64.IsChecked.GetValueOrDefault();

			if (!is32Bit && !is64Bit)
			{
				MessageBox.Show("Please check at least one of '32 bit' and '64 bit'.");
				return;
			}

			// A filter predicate is installed before the first scan, so the filter checkboxes take
			// effect from the start.
			if (LvVSTs.Items.Filter == null)
				ReactOnFilterChanges();

			string scanDir = TbScanDir.Text;

			if (scanDir.Length < 1)
			{
				MessageBox.Show("Please specify the directory to scan." + Environment.NewLine +
					"Either enter it manually (maybe also via copy/paste) or browse for it.");
				return;
			}

			DirectoryInfo? scanDirInfo = null;
			try
			{
				scanDirInfo = new DirectoryInfo(scanDir);
			}
			catch (Exception exc)
			{
				MessageBox.Show($"The directory to scan ('{scanDir}') is invalid." + Environment.NewLine +
					"Either it contains invalid characters or you don't have permission to access it." + Environment.NewLine +
					"Please enter a valid existing directory to which you have access or browse for one." + Environment.NewLine +
					$"The following exception has been thrown:{Environment.NewLine}{exc}");
				return;
			}

			if (!scanDirInfo.Exists)
			{
				MessageBox.Show($"The directory to scan ('{scanDir}') does not exist." + Environment.NewLine +
					"Please enter an existing directory or browse for one.");
				return;
			}

			// At least one box is ticked by now, so the remaining combinations map to the three
			// scan types.
			VSTScan.ScanType scanType = is32Bit ? (is64Bit ? ScanType.Both32And64Bit : ScanType.Only32Bit) : ScanType.Only64Bit;

			try
			{
				VSTScan.VSTScan.VerifyCheckExesDirPath(checkExesDirPath, scanType);
			}
			catch (Exception ex)
			{
				MessageBox.Show("Scanning cannot be done, because:" + Environment.NewLine + ex.Message);
				return;
			}

			OnScanningStarted();
			try
			{
				// Only safe because ScanDepthValidation keeps the box to 0–9, which fits a short.
				short scanDepth = Convert.ToInt16(TbScanDepth.Text);//already checked with IsScanDepthValid() before

				string[]? include = null;
				bool getExtendedInfo = true;
				bool getBasicInfo = true;

				if (onlyUpdateMode)
				{
					getExtendedInfo = false;
					getBasicInfo = false;

					include = new string[1];
					// Builds a name pattern for wrappers of the chosen bitness: both give
					// "^.*[E|e][x|X](32|64|)$", 32 only gives "(32|)$", and 64 only gives
					// "(64|)$".
					include[0] = @"^.*[E|e][x|X](";
					if (scanType != ScanType.Only64Bit)
					{
						include[0] += @"32";
						if (scanType == ScanType.Both32And64Bit)
							include[0] += @"|";
					}
					if (scanType != ScanType.Only32Bit)
					{
						include[0] += @"64";
					}
					include[0] += @"|)$";
				}

				await Task.Run(() =>
				{
					foreach (var scanned in DoScan(scanDir, scanDepth, scanType, include,
						getExtendedInfo, getBasicInfo, onlyUpdateMode, this.ProgressInfoCallback, checkExesDirPath, onlyUpdateMode ? "VeeSTeeEx" : "DLL",
						Cancel.Token))
					{
						if (Cancel.Token.IsCancellationRequested)
							break;
						// Dispatcher.Invoke blocks the worker until the UI thread has applied each
						// result, so the dictionaries and the bound collection are only touched on
						// the UI thread.
						Dispatcher.Invoke(() =>
						{
							if (scanned.Item2 != null)
							{
								//add wrapped VST first (no matter if it's a valid VST wrapper)
								var vst_tmp = scanned.Item2;
								// The wrapped plugin is added first, so the wrapper lookup just
								// below can find it in main_vsts by its lowercased path.
								string wrapped_vst_path_tmp = vst_tmp.Name.ToLowerInvariant();
								VST wrapped_vst_item_tmp = new VST(vst_tmp, selectedVSTExInfo);
								try
								{
									// Keep in mind, that references in main_vsts get altered if ExtifiedInfo is changed for an vst added
									main_vsts.Add(wrapped_vst_path_tmp, wrapped_vst_item_tmp);
									VSTItems.Add(wrapped_vst_item_tmp);
								}
								catch (ArgumentException)
								{
									//already added: don't add it twice to queue but continue;
								}
								catch (Exception exc)
								{
									MessageBox.Show($"Something went wrong when adding found VST '{wrapped_vst_item_tmp}' to dictionary with key '{wrapped_vst_path_tmp}'!{Environment.NewLine}The following exception has been thrown:{Environment.NewLine}{exc}");
								}
							}

							var info_tmp = scanned.Item1;
							var scanned_path_tmp = scanned.Item1.Name.ToLowerInvariant();
							if (info_tmp.IsVSTEx())
							{
								//item is a valid VST wrapper

								bool vstExIsInSubDir_tmp = false;
								var wrapped_vst_tmp = GetWrappedVSTFromMainVSTs(scanned_path_tmp, info_tmp.Is32Bit, ref vstExIsInSubDir_tmp);
								if (wrapped_vst_tmp != null)
								{
									//found wrapped VST item

									if (wrapped_vst_tmp.IsVSTExtified)
									{
										//create VST copy, because it reversely affects the registry content if the ExtifiedInfo of wrapped_vst_item_tmp gets changed:
										wrapped_vst_tmp = new VST(wrapped_vst_tmp);
										VSTItems.Add(wrapped_vst_tmp);
									}
									//sets VSTEx variables of wrapped vst to what we scanned and thereby makes the item into a valid VST wrapper:
									wrapped_vst_tmp.ExtifiedInfo = new VSTExInfo((info_tmp.VSTExVersion ?? 0) != 0 ? info_tmp.VSTExVersion ?? 1 : 1, info_tmp.VSTExReportsOwnUID, info_tmp.VSTExIsDebug, info_tmp.VSTExBuildType ?? VSTExInfo.BuildTypeInvalid, info_tmp.VSTExIsXP);
									wrapped_vst_tmp.VSTExName = Path.GetFileNameWithoutExtension(info_tmp.Name);
									wrapped_vst_tmp.IsVSTExInSubDir = vstExIsInSubDir_tmp;
								}
								else
								{
									//couldn't find wrapped VST item!
									temp_vstexs.Add(scanned_path_tmp, new VST(info_tmp, null));
								}
							}
							else
							{
								//item is not a valid VST wrapper, so (maybe) set wrapper data to it

								VST vst_tmp = new VST(info_tmp, selectedVSTExInfo);
								bool vstExIsInSubDir_tmp = false;
								var vstEx_item_tmp = GetVSTExFromTempVSTExs(scanned_path_tmp, info_tmp.Is32Bit, ref vstExIsInSubDir_tmp);
								if (vstEx_item_tmp != null)
								{
									// clear from temp (found vstex dictionary)
									uint vstExVersion_tmp = vstEx_item_tmp.ExtifiedInfo.Version == 0 ? 1u : vstEx_item_tmp.ExtifiedInfo.Version;
									vst_tmp.ExtifiedInfo = new VSTExInfo(vstExVersion_tmp, vstEx_item_tmp.ExtifiedInfo.ReportsOwnUID, vstEx_item_tmp.ExtifiedInfo.IsDebug, vstEx_item_tmp.ExtifiedInfo.BuildType, vstEx_item_tmp.ExtifiedInfo.IsXP);
									vst_tmp.VSTExName = vstEx_item_tmp.Name;
									vst_tmp.IsVSTExInSubDir = vstExIsInSubDir_tmp;
									// Removed by its own lowercased full path, the same form as
									// its key, so it is not also listed as standalone when the
									// scan finishes.
									temp_vstexs.Remove(vstEx_item_tmp.FullName.ToLowerInvariant());
								}

								//try to add to list of scanned vsts
								try
								{
									main_vsts.Add(scanned_path_tmp, vst_tmp);
									VSTItems.Add(vst_tmp);
								}
								catch (ArgumentException)
								{
									//already added: don't add it twice to queue but continue;
								}
								catch (Exception exc)
								{
									MessageBox.Show($"Something went wrong when adding found VST '{vst_tmp}' to dictionary with key '{scanned_path_tmp}'!{Environment.NewLine}The following exception has been thrown:{Environment.NewLine}{exc}");
								}
							}
						});
					}
				}, Cancel.Token);
			}
			catch (Exception exc)
			{
				MessageBox.Show($"Scanning failed with the following exception:{Environment.NewLine}{exc}");
			}
			OnScanningFinished();
		}

		/// <summary>
		/// Copies the chosen wrapper build over each checked row in the list view, picking the 32
		/// or 64 bit file by the row's bitness. Copy and folder failures are collected in the error
		/// list, which is shown once the run ends.
		/// </summary>
		private async void ExtifyButton_Click(object sender, RoutedEventArgs e)
		{
			if (LvVSTs.Items.Count < 1)
			{
				MessageBox.Show("No VSTs scanned which could be VST-extified.");
				return;
			}

			if (CbAvailableVSTExs.Items.Count < 1)
			{
				MessageBox.Show("No VSTEx available which could be used for VST-extifying/updating.");
				return;
			}

			if (CbAvailableVSTExs.SelectedIndex == -1)
			{
				MessageBox.Show("No VSTEx selected which should be used for VST-extifying/updating. Please select one from the ComboBox first.");
				return;
			}

			// ComboBox indexes line up with available_vstexes_for_update because it is the
			// ItemsSource.
			VSTExForUpdate vstex_for_update_to_use = available_vstexes_for_update.ElementAt(CbAvailableVSTExs.SelectedIndex);

			if (vstex_for_update_to_use.VST32 != null && vstex_for_update_to_use.VST64 != null)
			{
				OnExtifyingStarted();

				bool optionUseBitnessInExName = false;
				bool optionUseSubDirForEx = true;
				// LvVSTs.Items is the filtered view, so rows hidden by the filter are not
				// processed even when checked. It belongs to the UI thread, so its rows are
				// taken here and the worker walks that copy.
				var items = LvVSTs.Items.Cast<object>().ToList();
				await Task.Run(() =>
				{
					foreach (var item in items)
					{
						if (item is VST VSTOrVSTEx)
						{
							Dispatcher.Invoke(() =>
							{
								if (VSTOrVSTEx.IsChecked)
								{
									if (VSTOrVSTEx.VSTExShouldNotGetUpdated)
										//no need to update, Extified VersionAsInt was already higher than the vstex to embed
										return;

									string directory_tmp = VSTOrVSTEx.DirectoryName;
									string vstExName_tmp = VSTOrVSTEx.Name;
									bool createSubDir = false;

									if (!VSTOrVSTEx.IsVSTEx)
									{
										//VST dll

										if (VSTOrVSTEx.IsVSTExtified)
										{
											//VST already equipped with a vstex => update it
											if (VSTOrVSTEx.IsVSTExInSubDir)
												directory_tmp = Path.Combine(directory_tmp, VSTOrVSTEx.VSTExName);
											vstExName_tmp = VSTOrVSTEx.VSTExName;
										}
										else
										{
											//VST not equipped with a vstex yet => add new vstex to it (and maybe create dir)

											vstExName_tmp += "Ex";
											if (optionUseBitnessInExName)
												vstExName_tmp += VSTOrVSTEx.Is32Bit ? "32" : "64";

											if (optionUseSubDirForEx && (new DirectoryInfo(VSTOrVSTEx.DirectoryName).Name.ToLowerInvariant() != vstExName_tmp.ToLowerInvariant()))
											{
												directory_tmp = Path.Combine(VSTOrVSTEx.DirectoryName, vstExName_tmp);
												createSubDir = true;
											}
										}
									}

									if (createSubDir)
									{
										//we want the directory to be created
										//so first we check if it's not already there
										if (!Directory.Exists(directory_tmp))
										{
											//it isn't: so let's create it!
											try
											{
												Directory.CreateDirectory(directory_tmp);
											}
											catch (IOException ex_tmp)
											{
												ErrorItems.Add(new Error($"The directory '{directory_tmp}' could not be created.{Environment.NewLine}Reason: {ex_tmp.Message}"));
												return;
											}
											catch (UnauthorizedAccessException ex_tmp)
											{
												ErrorItems.Add(new Error($"The directory '{directory_tmp}' could not be created.{Environment.NewLine}Reason: {ex_tmp.Message}"));
												return;
											}
										}
									}
									string vstExName_with_ext_tmp = vstExName_tmp + ".dll";
									string dstFilename_tmp = Path.Combine(directory_tmp, vstExName_with_ext_tmp);
									try
									{
										// The copy overwrites an existing wrapper, which is how
										// updates replace older builds.
										File.Copy(VSTOrVSTEx.Is32Bit ? vstex_for_update_to_use.VST32.FullName : vstex_for_update_to_use.VST64.FullName, dstFilename_tmp, true);
										if (!VSTOrVSTEx.IsVSTEx && !VSTOrVSTEx.IsVSTExtified)
										{
											VSTOrVSTEx.VSTExName = vstExName_tmp;
											VSTOrVSTEx.IsVSTExInSubDir = createSubDir;
										}

										// A copy of the selection is stored, so later selection
										// changes do not alter this row's recorded version.
										VSTOrVSTEx.ExtifiedInfo = new VSTExInfo(selectedVSTExInfo);
									}
									catch (IOException ex_tmp)
									{
										ErrorItems.Add(new Error($"{(VSTOrVSTEx.Is32Bit ? vstex_for_update_to_use.VST32.Name : vstex_for_update_to_use.VST64.Name)} couldn't be copied to '{dstFilename_tmp}'.{Environment.NewLine}Reason: {ex_tmp.Message}"));
									}
									catch (UnauthorizedAccessException ex_tmp)
									{
										ErrorItems.Add(new Error($"{(VSTOrVSTEx.Is32Bit ? vstex_for_update_to_use.VST32.Name : vstex_for_update_to_use.VST64.Name)} couldn't be copied to '{dstFilename_tmp}'.{Environment.NewLine}Reason: {ex_tmp.Message}"));
									}
								}
							});
						}
					}
				});

				OnExtifyingFinished();
			}
		}

		/// <summary>
		/// Running state comes from the button caption set by OnScanningStarted and restored by
		/// OnScanningFinished.
		/// </summary>
		private bool IsVSTScanRunning
		{
			get
			{
				return (PbScanVSTs.Content.ToString() == "Cancel Scan");
			}
		}

		public bool IsScanDirEnabled
		{
			get
			{
				return !IsVSTScanRunning;
			}
		}
		public bool IsBrowseDirEnabled
		{
			get
			{
				return !IsVSTScanRunning;
			}
		}
		public bool IsBit32Enabled
		{
			get
			{
				return !IsVSTScanRunning;
			}
		}
		public bool IsBit64Enabled
		{
			get
			{
				return !IsVSTScanRunning;
			}
		}
		public bool IsExtifyEnabled
		{
			get
			{
				return !IsVSTScanRunning;
			}
		}

		private void EnDisableControls(bool enable)
		{
			PbBrowseDir.IsEnabled = enable;
			TbScanDir.IsEnabled = enable;
			TbScanDepth.IsEnabled = enable;
			CbBit32.IsEnabled = enable;
			CbBit64.IsEnabled = enable;
			CbAvailableVSTExs.IsEnabled = enable;
		}

		/// <summary>
		/// Clears every result store before a new scan, so rows and parked wrappers from an earlier
		/// scan never mix with new ones.
		/// </summary>
		private void OnScanningStarted()
		{
			Mouse.OverrideCursor = Cursors.Wait;

			LaProgress.Visibility = Visibility.Visible;
			TbProgress.Visibility = Visibility.Visible;

			EnDisableControls(false);
			PbExtify.IsEnabled = false;

			PbScanVSTs.Content = "Cancel Scan";

			VSTItems.Clear();
			LvVSTs.Visibility = Visibility.Visible;
			main_vsts.Clear();
			temp_vstexs.Clear();
			LvErrors.Visibility = Visibility.Hidden;
			ErrorItems.Clear();
		}

		private void OnScanningFinished()
		{
			LaProgress.Visibility = Visibility.Hidden;
			TbProgress.Visibility = Visibility.Hidden;
			TbProgress.Text = "";

			//show the vstexes for which no wrapped vst was found
			foreach (var item in temp_vstexs)
			{
				VSTItems.Add(item.Value);
			}
			temp_vstexs.Clear();

			if (onlyUpdateMode)
				PbScanVSTs.Content = "Scan";
			else
				PbScanVSTs.Content = "Scan VSTs";
			PbScanVSTs.IsEnabled = true;

			EnDisableControls(true);

			if (LvVSTs.Items.Count > 0)
				PbExtify.IsEnabled = true;

			EnDisableUnCheckControls();

			Mouse.OverrideCursor = Cursors.Arrow;

			// The message is suppressed after a cancel, which is why this check must come before
			// Cancel is replaced below.
			if (LvVSTs.Items.Count < 1 && !Cancel.IsCancellationRequested)
			{
				MessageBox.Show($"Not a single VeeSTeeEx wrapper properly wrapping a VST plugin could be found in the specified directory '{TbScanDir.Text}' or any sub directories with scan depth '{TbScanDepth.Text}'." + Environment.NewLine +
					"Please either specify another directory or adjust the number of sub directories to scan to a higher number.");
			}

			Cancel = new CancellationTokenSource();
		}

		private void OnExtifyingStarted()
		{
			Mouse.OverrideCursor = Cursors.Wait;

			EnDisableControls(false);
			PbScanVSTs.IsEnabled = false;
			PbExtify.IsEnabled = false;
			EnDisableUnCheckControls();
		}

		private void OnExtifyingFinished()
		{
			Cancel = new CancellationTokenSource();

			EnDisableControls(true);
			PbScanVSTs.IsEnabled = true;
			if (LvVSTs.Items.Count > 0)
				PbExtify.IsEnabled = true;

			if (LvErrors.Items.Count > 0)
			{
				LvVSTs.Visibility = Visibility.Hidden;
				LvErrors.Visibility = Visibility.Visible;
			}
			EnDisableUnCheckControls();

			Mouse.OverrideCursor = Cursors.Arrow;
		}

		private void OnScanAvailableStarted()
		{
			Mouse.OverrideCursor = Cursors.Wait;

			EnDisableControls(false);
			PbScanVSTs.IsEnabled = false;
			PbExtify.IsEnabled = false;
		}

		/// <summary>
		/// If wrappers were found the error list is still hidden and scanning is enabled; otherwise
		/// scanning stays disabled, and Extify is enabled only if rows already exist.
		/// </summary>
		private void OnScanAvailableFinished()
		{
			EnDisableControls(true);
			if (LvErrors.Visibility == Visibility.Hidden)
				PbScanVSTs.IsEnabled = true;
			else
				if (LvVSTs.Items.Count > 0)
				PbExtify.IsEnabled = true;

			Mouse.OverrideCursor = Cursors.Arrow;
		}

		/// <summary>
		/// Runs after the first render so the wait cursor and any message boxes appear over a
		/// visible window; the ComboBox is bound once the list has been filled.
		/// </summary>
		private void OnWindowContentRendered(object sender, EventArgs e)
		{
			ScanAvailable();
			CbAvailableVSTExs.ItemsSource = available_vstexes_for_update;
		}

		/// <summary>
		/// Re-initialises the shared info in place instead of replacing it, because every scanned
		/// row holds a reference to it; the refresh makes the list re-read the bound values. With
		/// no selection it falls back to version 0, "Invalid".
		/// </summary>
		private void CbAvailableVSTExs_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (CbAvailableVSTExs.SelectedIndex == -1)
			{
				selectedVSTExInfo.Init(0, false, false, VSTExInfo.BuildTypeInvalid, false);
				return;
			}

			VSTExForUpdate available_vstexforupdate_tmp = available_vstexes_for_update.ElementAt(CbAvailableVSTExs.SelectedIndex);
			selectedVSTExInfo.Init(available_vstexforupdate_tmp.Version, available_vstexforupdate_tmp.ReportsOwnUID, available_vstexforupdate_tmp.IsDebug, available_vstexforupdate_tmp.BuildType, available_vstexforupdate_tmp.IsXP);
			LvVSTs.Items.Refresh();
		}
	}
}
