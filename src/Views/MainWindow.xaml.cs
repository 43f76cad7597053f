/*
 * Forwards the window's drag-and-drop and folder-browse input to a MainViewModel, which it creates
 * and sets as DataContext so bindings reach it. DragOver accepts file drops or text. Drop takes
 * the first file path or the dropped text and awaits ProcessInputAsync. The folder dialog writes
 * its choice back into OutputDirectory, which raises a change notification for the bound controls.
 */
using CocatApp.ViewModels;
using System.Windows;

namespace CocatApp.Views
{
    public partial class MainWindow : Window
    {
        private readonly MainViewModel _viewModel;

        public MainWindow()
        {
            InitializeComponent();
            _viewModel = new MainViewModel();
            this.DataContext = _viewModel;
        }

        private void Window_DragOver(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop) || e.Data.GetDataPresent(DataFormats.Text))
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            // Marking the event handled keeps the Effects chosen above from being changed by later
            // handlers.
            e.Handled = true;
        }

        /// <summary>
        /// An event handler has to be async void. ProcessInputAsync catches its own exceptions, so
        /// an awaited failure does not escape here.
        /// </summary>
        private async void Window_Drop(object sender, DragEventArgs e)
        {
            string? inputTarget = null;
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                // Only the first dropped file is processed. An empty array leaves inputTarget
                // null, so nothing runs.
                if (files.Length > 0) inputTarget = files[0];
            }
            else if (e.Data.GetDataPresent(DataFormats.Text))
            {
                // Dropped text, such as a dragged web address, arrives as a string; the as-cast
                // gives null for any other type.
                inputTarget = e.Data.GetData(DataFormats.Text) as string;
            }

            if (!string.IsNullOrEmpty(inputTarget))
            {
                await _viewModel.ProcessInputAsync(inputTarget);
            }
        }

        private void BrowseFolder_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFolderDialog
            {
                Title = "保存先フォルダを選択してください",
                InitialDirectory = _viewModel.OutputDirectory
            };

            // ShowDialog returns a nullable bool and only true means a folder was picked.
            // Cancelling leaves OutputDirectory unchanged.
            if (dialog.ShowDialog() == true)
            {
                _viewModel.OutputDirectory = dialog.FolderName;
            }
        }

        private void BtnSupport_Click(object sender, RoutedEventArgs e)
        {
            var url = "https://donate.example/support";
            // UseShellExecute hands the address to the shell so the default browser opens it,
            // rather than trying to run it as an executable.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
    }
}
