/*
 * Lets the user create or edit a backup job through a view model set as the data context, with
 * folder pickers writing the source, destination and exclusion paths into it. The password sits in
 * either a masked box or a plain text box, depending on the show toggle. On OK, the view model
 * validates that password before building the job, which is then exposed through SavedJob with a
 * true dialog result.
 */
using System.Windows;
using Microsoft.Win32;
using cyvoLio.Core.Models;
using cyvoLio.ViewModels;

namespace cyvoLio.Views;

/// <summary>
/// Formulaire de création / modification d'un <see cref="BackupJob"/>.
/// </summary>
public partial class JobEditorWindow : Window
{
    private readonly JobEditorViewModel _vm;

    /// <summary>
    /// Set only by a successful OK; it stays null after cancel.
    /// </summary>
    public BackupJob? SavedJob { get; private set; }

    public JobEditorWindow(BackupJob? existing)
    {
        InitializeComponent();
        // A null job means creation, and the title below is chosen the same way.
        _vm = new JobEditorViewModel(existing);
        DataContext = _vm;
        Title = existing == null ? "Nouvelle tâche de sauvegarde" : "Modifier la tâche";
    }

    private void BrowseSource_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = "Choisir le dossier source" };
        // The picker opens at the current source when one is filled in; cancelling the picker
        // leaves the path unchanged.
        if (!string.IsNullOrWhiteSpace(_vm.SourcePath)) dlg.InitialDirectory = _vm.SourcePath;
        if (dlg.ShowDialog() == true) _vm.SourcePath = dlg.FolderName;
    }

    private void BrowseDest_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = "Choisir le dossier de destination" };
        if (!string.IsNullOrWhiteSpace(_vm.DestinationPath)) dlg.InitialDirectory = _vm.DestinationPath;
        if (dlg.ShowDialog() == true) _vm.DestinationPath = dlg.FolderName;
    }

    private void AddExclusion_Click(object sender, RoutedEventArgs e)
        => _vm.AddExclusion();

    private void BrowseExclusionFolder_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = "Choisir un dossier à exclure" };
        if (!string.IsNullOrWhiteSpace(_vm.SourcePath)) dlg.InitialDirectory = _vm.SourcePath;
        if (dlg.ShowDialog() != true) return;

        // A non-null return is a message to show the user; null means there is nothing to report.
        var error = _vm.TryAddExclusionFromFolder(dlg.FolderName);
        if (error != null)
            MessageBox.Show(error, "Exclusion", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void RemoveExclusion_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when no row is selected.
        if (ExclList.SelectedItem is Exclusion sel)
            _vm.Exclusions.Remove(sel);
    }

    private void ShowPw_Changed(object sender, RoutedEventArgs e)
    {
        if (ShowPw.IsChecked == true)
        {
            // The text is copied across before the visibility swap so both controls hold the same
            // password and toggling loses nothing typed.
            PwText.Text = PwBox.Password;
            PwText.Visibility = Visibility.Visible;
            PwBox.Visibility = Visibility.Collapsed;
        }
        else
        {
            PwBox.Password = PwText.Text;
            PwBox.Visibility = Visibility.Visible;
            PwText.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Reads whichever control is shown, since only that one holds the latest edits.
    /// </summary>
    private string CurrentPassword => ShowPw.IsChecked == true ? PwText.Text : PwBox.Password;

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // On failure the window stays open and SavedJob is left unchanged.
        if (!_vm.Validate(CurrentPassword, out string? error))
        {
            MessageBox.Show(error, "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        SavedJob = _vm.BuildJob(CurrentPassword);
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
