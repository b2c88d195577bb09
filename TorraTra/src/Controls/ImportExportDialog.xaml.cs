/*
 * Drives device list import and export from one window bound to DeviceMonitorViewModel. File
 * pickers store the chosen paths in the view model, and the start commands read them back. Export
 * writes the device list to an SDM file. Import picks CSV or SDM by extension, parses the file and
 * adds the devices, and a third path feeds an XML import through the view model. Each start
 * command closes the window afterwards.
 */
using TorraTra.Utils;
using TorraTra.ViewModel;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace TorraTra.Controls
{
    public partial class ImportExportDialog : Window
    {
        /// <summary>
        /// These are compared without the dot, in lower case, against the text after the path's
        /// last dot.
        /// </summary>
        private const string EXT_SDM = "sdm";
        private const string EXT_CSV = "csv";

        public ImportExportDialog(DeviceMonitorViewModel aViewModel)
        {
            InitializeComponent();
            DataContext = aViewModel;
            this.PreviewKeyDown += new KeyEventHandler(HandleEsc);
            ((DeviceMonitorViewModel)DataContext).ImputFilePath = string.Empty;
            ((DeviceMonitorViewModel)DataContext).OutputFilePath = string.Empty;
            ((DeviceMonitorViewModel)DataContext).ImputFilePSSPath = string.Empty;
        }

        private void HandleEsc(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
                Close();
        }

        private void OpenOutputFilePathDialog_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Windows Forms dialog starting in the user's documents folder; cancelling leaves
            // OutputFilePath unchanged.
            System.Windows.Forms.SaveFileDialog fileDialog = new System.Windows.Forms.SaveFileDialog();
            fileDialog.Filter = "SDM file (*.sdm)|*.sdm";
            fileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

            if (fileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                ((DeviceMonitorViewModel)DataContext).OutputFilePath = fileDialog.FileName;
            }
        }

        private void OpenImputFilePathDialog_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            System.Windows.Forms.OpenFileDialog fileDialog = new System.Windows.Forms.OpenFileDialog();
            fileDialog.Filter = "CSV file (*.csv)|*.csv|SDM file (*.sdm)|*.sdm";
            fileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

            if (fileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                ((DeviceMonitorViewModel)DataContext).ImputFilePath = fileDialog.FileName;
            }
        }

        private void StartExport_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            string s = ((DeviceMonitorViewModel)DataContext).OutputFilePath.Substring(((DeviceMonitorViewModel)DataContext).OutputFilePath.LastIndexOf('.') + 1);
           
            // Task.Run only moves to a pool thread, which then waits on Dispatcher.Invoke. The
            // export itself runs on the UI thread, and only after this handler, including its
            // Close, has returned.
            _ = Task.Run(() =>
            {
                this.Dispatcher.Invoke(() =>
                {
                    try
                    {
                        ImportExportManager.DeviceListToSdmFile(((DeviceMonitorViewModel)DataContext).OutputFilePath);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message, Globals.PRODUCT_NAME, MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                });
            });
            Close();
        }

        private void StartImport_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Takes the text after the last dot: "D:\lists\cams.csv" gives "csv". With no dot,
            // LastIndexOf returns -1, so the whole path is used.
            string fileType = ((DeviceMonitorViewModel)DataContext).ImputFilePath.Substring(((DeviceMonitorViewModel)DataContext).ImputFilePath.LastIndexOf('.') + 1);
            
            // SDM is the fallback: an extension matching neither constant in any case is read as
            // an SDM file.
            ImportExportManager.FILETYPE enumFileType = ImportExportManager.FILETYPE.SDM;
            switch (fileType.ToLowerInvariant())
            {
                case EXT_CSV:
                    enumFileType = ImportExportManager.FILETYPE.CSV;
                    break;

                case EXT_SDM:
                    enumFileType = ImportExportManager.FILETYPE.SDM;
                    break;
            }

            // Unlike export, import runs synchronously here, and the window closes only after the
            // devices have been added, or after a file that cannot be read has been reported.
            try
            {
                var importedDeviceList = ImportExportManager.FileToDeviceList(enumFileType, ((DeviceMonitorViewModel)DataContext).ImputFilePath);

                ((DeviceMonitorViewModel)DataContext).AddImportedDeviceList(importedDeviceList);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Globals.PRODUCT_NAME, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            
            Close();
        }

        private void OpenImputFilePSSPathDialog_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            System.Windows.Forms.OpenFileDialog fileDialog = new System.Windows.Forms.OpenFileDialog();
            fileDialog.Filter = "XML file (*.xml)|*.xml";
            fileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

            if (fileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                ((DeviceMonitorViewModel)DataContext).ImputFilePSSPath = fileDialog.FileName;
            }
        }

        private void StartImportPSS_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Same dispatch pattern as export: ImportFromSmartPSS runs on the UI thread after this
            // handler has closed the window.
            _ = Task.Run(() =>
            {
                this.Dispatcher.Invoke(() =>
                {
                    try
                    {
                        ((DeviceMonitorViewModel)DataContext).ImportFromSmartPSS();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message, Globals.PRODUCT_NAME, MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                });
            });
            Close();
        }
    }
}
