/*
 * Finds label files in a chosen folder whose formulas call GS1AIdata( and also contain a doubled
 * quote, and lists them as checkable entries. It then rewrites the checked files by turning each
 * doubled quote into a single one. The window is its own DataContext, so its notifying properties
 * feed the XAML bindings, and it keeps one label application object for opening documents. Find
 * runs FillCheckBoxList, which scans every file through FindErrorsInLabelAndFix in detect mode.
 * Fix runs FixLabels, which calls the same method in fix mode and removes each fixed entry. Both
 * steps run on the UI thread, so the window is disabled while they work.
 */
namespace LVFix
{
    #region

    using Annotations;
    using JetBrains.Annotations;
    using System;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Windows;
    using System.Windows.Controls.Primitives;
    using Forms = System.Windows.Forms;
	using Lppx2Helper;
	using LabelManager2;

	#endregion

	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
    public partial class MainWindow : INotifyPropertyChanged
	{
		/// <summary>
		/// Matched case-insensitively inside formula expressions; the trailing parenthesis limits
		/// matches to calls of the function.
		/// </summary>
		private const string Gs1FunctionName = "GS1AIdata(";
		private string _directoryPath = string.Empty;
		private readonly LabelManager2.Application _lvApp;
        private bool _isLookInSubfolders;
			
		/// <summary>
		/// Has the same shape as DependencyObject.SetValue, so the progress bar's Value can be set
		/// through Dispatcher.Invoke.
		/// </summary>
		delegate void UpdateProgressBarDelegate(DependencyProperty dp, Object value);
		private readonly UpdateProgressBarDelegate _updatePbDelegate;

		private ObservableCollection<LabelStruct> _labelsNamesCollection;
		private double _progressBarValue;
		private double _progressBarMax;
		#region Public methods

		/// <summary>
		/// Raises a change notification only when the new path differs from the stored one.
		/// </summary>
		public string DirectoryPath 
		{
			get
			{
				return _directoryPath;
			}
			set
			{
				if (_directoryPath != value)
				{
					_directoryPath = value;
					OnPropertyChanged("DirectoryPath");
				}
			}
		}

		/// <summary>
		/// Unlike DirectoryPath, this raises a notification on every set, even when the value is
		/// unchanged.
		/// </summary>
		public bool IsLookInSubfolder
		{
			get
			{
				return _isLookInSubfolders;
			}
			set
			{
                _isLookInSubfolders = value;
                OnPropertyChanged("IsLookInSubfolder");
            }
        }

		/// <summary>
		/// GetApplication() passes a null path, so _lvApp comes from the registration lookup rather
		/// than from launching an executable. The folder starts at the application's default file
		/// path.
		/// </summary>
		public MainWindow()
		{
			InitializeComponent();
			DataContext = this;
			
			_lvApp = Lppx2Helper.GetApplication();
            _labelsNamesCollection = new ObservableCollection<LabelStruct>();
			_updatePbDelegate = ProcessProgressBar.SetValue;
			DirectoryPath = _lvApp.DefaultFilePath;
        }

		private void BrowseButton_Click(object sender, RoutedEventArgs e)
		{
			var folderBrowserDialog = new Forms.FolderBrowserDialog {SelectedPath = DirectoryPath};

            if (folderBrowserDialog.ShowDialog() != Forms.DialogResult.OK)
                return;

            // Prevent invoke the FindButton automatically after changing of path  
            if (_directoryPath == folderBrowserDialog.SelectedPath)
                return;
            // A different folder makes the current list stale, so the list is cleared and Fix
            // stays disabled until Find runs again.
            DirectoryPath = folderBrowserDialog.SelectedPath;
            SetEnableForFixButton(false);
            _labelsNamesCollection.Clear();     
		}

		private void FillCheckBoxList()
		{
			if (_labelsNamesCollection != null)
				_labelsNamesCollection.Clear();
			else
				_labelsNamesCollection = new ObservableCollection<LabelStruct>();

			// For a default extension ".ext" the search pattern becomes "*.ext".
			var defaultExtension = '*' + _lvApp.Documents.DefaultExt;
			string[] labelsFullNames;
			
			// Any failure to list files lands in this catch, not only access denial, and returns
			// with the list left empty.
			try
			{
				if(!IsLookInSubfolder) 
                    labelsFullNames = Directory.GetFiles(DirectoryPath, defaultExtension);
				else
                    labelsFullNames = Directory.GetFiles(DirectoryPath, defaultExtension, SearchOption.AllDirectories);
			}
			catch (Exception)
			{
				MessageBox.Show("Can't open folder. Aceess is denied!");
				return;
			}

			if (labelsFullNames == null) 
				return;
			
			_labelsNamesCollection.Clear();

			double index = 0;
			// The bar gets one step per file found, whether or not the file is listed.
			ProgressBarMax = labelsFullNames.Count();
			foreach (var labelName in labelsFullNames)
			{
				// Detect mode only. When scanning subfolders the full path is shown, which keeps
				// names distinct when two folders hold the same file name; the checkbox handlers
				// rely on this because they match entries by that text.
				if (FindErrorsInLabelAndFix(labelName))
					_labelsNamesCollection.Add(new LabelStruct
					{
						FullLabelName = labelName,
                        ShortLabelName = IsLookInSubfolder ? labelName : Path.GetFileName(labelName), 
                        IsChecked = true
					});
				// Invoking at Background priority lets the dispatcher handle queued render work
				// first, so the bar redraws while this loop holds the UI thread.
				Dispatcher.Invoke(_updatePbDelegate, System.Windows.Threading.DispatcherPriority.Background, RangeBase.ValueProperty, ++index);
			}
		}

		/// <summary>
		/// Walks the list by position. Removing an entry shifts later entries down, so index only
		/// advances past unchecked entries. Example with three entries where only the first is
		/// checked: at i=0 index 0 is fixed and removed; at i=1 index 0 is now the old second
		/// entry; it is unchecked, so index becomes 1 for i=2. The walk assumes the list box shows
		/// its items in the same order as _labelsNamesCollection.
		/// </summary>
		private void FixLabels()
		{
			if (_labelsNamesCollection.Count <= 0) 
				return;

			var labelsCount = _labelsNamesCollection.Count;
			ProgressBarMax = labelsCount;

			var index = 0;
			for (int i = 0; i < labelsCount; ++i)
			{
				var labelStruct = (LabelStruct)LabelsNamesListBox.Items[index];
				if (labelStruct.IsChecked)
				{
					FindErrorsInLabelAndFix(labelStruct.FullLabelName, true);
					_labelsNamesCollection.RemoveAt(index);
				}
				else
					++index;

				// Progress counts every entry visited, both fixed and skipped.
				Dispatcher.Invoke(_updatePbDelegate, System.Windows.Threading.DispatcherPriority.Background, RangeBase.ValueProperty, i + 1.0);
			}

			MessageBox.Show("Operation has been completed");
		}

		private void FixButton_Click(object sender, RoutedEventArgs e)
		{
			// Disabling the whole window blocks further clicks while the synchronous fix runs.
			IsEnabled = false;
			ResetProgressBar(Visibility.Visible);
			FixLabels();
			IsEnabled = true;

			// show invisible progressBar
			ResetProgressBar(Visibility.Hidden);
            // Fix stays enabled only while unchecked entries remain in the list.
            SetEnableForFixButton(_labelsNamesCollection.Any());
        }

		/// <summary>
		/// Finds the first entry whose ShortLabelName equals the checkbox text. If no entry
		/// matches, the index reaches Count and the indexer throws; the catch only writes the stack
		/// trace, so no entry changes.
		/// </summary>
		private void CheckBoxZone_Checked(object sender, RoutedEventArgs e)
		{
            var checkedBox = (System.Windows.Controls.CheckBox)sender;
			try
			{
				var numberLabelName = 0;
                while (numberLabelName < _labelsNamesCollection.Count && (string)checkedBox.Content != _labelsNamesCollection[numberLabelName].ShortLabelName)
					++numberLabelName;
				_labelsNamesCollection[numberLabelName].IsChecked = true;
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.StackTrace);
			}
		}

		/// <summary>
		/// Same lookup as the Checked handler, but this one clears IsChecked.
		/// </summary>
		private void CheckBoxZone_Unchecked(object sender, RoutedEventArgs e)
		{
            var checkedBox = (System.Windows.Controls.CheckBox)sender;
			try
			{
				var numberLabelName = 0;
                while (numberLabelName < _labelsNamesCollection.Count && (string)checkedBox.Content != _labelsNamesCollection[numberLabelName].ShortLabelName)
					++numberLabelName;
				_labelsNamesCollection[numberLabelName].IsChecked = false;
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.StackTrace);
			}
		}
        #endregion
			
        #region Overrides
        /// <summary>
        /// After the base handling, this kills the label application's process by its PID and then
        /// kills this process. As a result, a Closing handler that sets Cancel cannot keep the
        /// window open.
        /// </summary>
        protected sealed override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);

			if (_lvApp != null)
			{
				var proc = Process.GetProcessById(_lvApp.PID);
				proc.Kill();
			}
			
			Process.GetCurrentProcess().Kill();
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Opens the label hidden and inspects its formulas. In detect mode (bFix false) it stops
        /// at the first matching formula and closes without saving. In fix mode it rewrites every
        /// matching formula, saves the document, and closes it. Read-only or null documents are
        /// skipped and give false. Any exception shows a message and gives false, even if a match
        /// was already found.
        /// </summary>
        private bool FindErrorsInLabelAndFix(string fullLabelName, bool bFix = false)
        {
			var foundErrors = false;
			try
			{
				if (fullLabelName != string.Empty && _lvApp != null)
				{
					Document doc = _lvApp.Documents.Open(fullLabelName, false);
					if (doc != null && !doc.ReadOnly)
					{
						if (doc.Variables.Formulas != null && doc.Variables.Formulas.Count > 0)
						{
							// The formula collection is indexed from 1 to Count.
							for (int i = 1; i <= doc.Variables.Formulas.Count; ++i)
							{
								Formula formula = doc.Variables.Formulas.Item(i);
								// Example: an expression containing GS1AIdata(""01"") matches, and
								// in fix mode becomes GS1AIdata("01"). Every doubled quote in that
								// expression is replaced, not only those inside the call.
								if (formula.Expression.IndexOf(Gs1FunctionName, StringComparison.CurrentCultureIgnoreCase) != -1 
									&& formula.Expression.IndexOf("\"\"", StringComparison.CurrentCultureIgnoreCase) != -1)
								{
									foundErrors = true;
									if (bFix)
										formula.Expression = formula.Expression.Replace("\"\"", "\"");
									else
									{
										// One match is enough to list the file, so the formula is
										// released here before the loop ends early.
										Marshal.ReleaseComObject(formula);
										break;
									}
								}
								// Each formula fetched from the collection is released on every
								// pass.
								Marshal.ReleaseComObject(formula);
							}
						}
						
						// Only fix mode saves; Close gets the same flag.
						if (bFix)
							doc.Save();

						doc.Close(bFix);
						Marshal.ReleaseComObject(doc);
					}
				}
			}
			catch (Exception)
			{
				// The file name is included so the user can tell which label could not be
				// processed.
				MessageBox.Show(string.Format("Can't convert {0} label", fullLabelName));
				return false;
			}

			return foundErrors;
        }

		private void SetEnableForFixButton(bool bEnable)
		{
			FixButton.IsEnabled = bEnable;
		}

		/// <summary>
		/// Scans the folder, then enables Fix only if something was listed; an empty result is
		/// reported as all labels being correct.
		/// </summary>
		private void FindButton_Click(object sender, RoutedEventArgs e)
		{
			IsEnabled = false;
			ResetProgressBar(Visibility.Visible);
			FillCheckBoxList();
			ResetProgressBar(Visibility.Hidden);

			IsEnabled = true;
            SetEnableForFixButton(_labelsNamesCollection.Any());

			if (!_labelsNamesCollection.Any())
				System.Windows.MessageBox.Show("All labels are correct");
		}
		#endregion
		
		#region INotifyPropertyChanged members

		public event PropertyChangedEventHandler PropertyChanged;

		[NotifyPropertyChangedInvocator]
		protected virtual void OnPropertyChanged(string propertyName)
		{
			var handler = PropertyChanged;
			if (handler != null)
				handler(this, new PropertyChangedEventArgs(propertyName));
		}

		/// <summary>
		/// Assigning a new collection raises the notification, but FillCheckBoxList and the
		/// handlers work on the backing field directly.
		/// </summary>
		public ObservableCollection<LabelStruct> LabelsNamesCollection
		{
			get
			{
				return _labelsNamesCollection;
			}
			set
			{
				_labelsNamesCollection = value;
				OnPropertyChanged("LabelsNamesCollection");
			}
		}

		public double ProgressBarValue
		{
			get
			{
				return _progressBarValue;
			}
			set
			{
				_progressBarValue = value;
				OnPropertyChanged("ProgressBarValue");
			}
		}

		public double ProgressBarMax
		{
			get
			{
				return _progressBarMax;
			}
			set
			{
				_progressBarMax = value;
				OnPropertyChanged("ProgressBarMax");
			}
		}

		/// <summary>
		/// Shows or hides the bar and resets its bound maximum and value to zero before and after
		/// each operation.
		/// </summary>
		private void ResetProgressBar(Visibility newVisibility)
		{
			ProcessProgressBar.Visibility = newVisibility;
			ProgressBarMax = 0;
			ProgressBarValue = 0.0;
		}
		#endregion

	}
}
