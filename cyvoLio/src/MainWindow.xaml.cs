/*
 * Code-behind for the main window. It creates a MainViewModel, loads its data and fills the
 * password, Google Drive and Nextcloud fields from stored settings, then checks for updates once
 * the window has loaded. Job and history actions go through the view model's repository and reload
 * methods. Service buttons relaunch this executable elevated with a verb that App routes to
 * ServiceCommandHandler. Cloud settings are saved through the static GoogleDriveBackup and
 * NextcloudBackup classes, followed by a view-model status refresh.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using cyvoLio.Core;
using cyvoLio.Core.GoogleDrive;
using cyvoLio.Core.Models;
using cyvoLio.Core.Nextcloud;
using cyvoLio.Core.Service;
using cyvoLio.Core.Update;
using cyvoLio.ViewModels;
using cyvoLio.Views;

namespace cyvoLio;

public partial class MainWindow : Window
{
    private readonly MainViewModel _vm;

    public MainWindow()
    {
        InitializeComponent();
        _vm = new MainViewModel();
        DataContext = _vm;
        _vm.LoadAll();
        // PasswordBox.Password is not bindable, so the stored default password is copied in by
        // hand after LoadAll.
        DefaultPwBox.Password = _vm.GetDefaultPasswordPlain();
        GdClientId.Text = GoogleDriveBackup.GetClientId();
        NcUrl.Text = NextcloudBackup.GetUrl();
        NcUser.Text = NextcloudBackup.GetUser();
        NcAllowCert.IsChecked = NextcloudBackup.GetAllowInvalidCert();
        // The silent check runs once the window is shown. Its errors stay quiet, and only an
        // available update produces a dialog.
        Loaded += async (_, _) => await CheckUpdatesAsync(silent: true);
    }

    // ----- Jobs -----
    private void AddJob_Click(object sender, RoutedEventArgs e)
    {
        // Null opens the editor for a new job. The insert happens only when the dialog is
        // confirmed and returns a job.
        var win = new JobEditorWindow(null) { Owner = this };
        if (win.ShowDialog() == true && win.SavedJob is { } job)
        {
            _vm.JobsRepo.Insert(job);
            _vm.LoadJobs();
        }
    }

    private void EditJob_Click(object sender, RoutedEventArgs e) => EditSelected();
    private void JobsGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) => EditSelected();

    /// <summary>
    /// Shared by the Edit button and a grid double-click. The edited job is written with Update,
    /// and the list then reloads.
    /// </summary>
    private void EditSelected()
    {
        if (_vm.SelectedJob == null) { Info("Sélectionnez d'abord une tâche."); return; }
        var win = new JobEditorWindow(_vm.SelectedJob) { Owner = this };
        if (win.ShowDialog() == true && win.SavedJob is { } job)
        {
            _vm.JobsRepo.Update(job);
            _vm.LoadJobs();
        }
    }

    private void DeleteJob_Click(object sender, RoutedEventArgs e)
    {
        if (_vm.SelectedJob is not { } job) { Info("Sélectionnez d'abord une tâche."); return; }
        // Only an explicit Yes continues. Deleting the job leaves its existing archives on disk,
        // as the prompt says.
        if (MessageBox.Show($"Supprimer la tâche « {job.Name} » ?\n(les archives déjà créées ne sont pas supprimées)",
            "Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        _vm.JobsRepo.Delete(job.Id);
        _vm.LoadJobs();
    }

    private async void RunNow_Click(object sender, RoutedEventArgs e)
    {
        if (_vm.SelectedJob is not { } job) { Info("Sélectionnez d'abord une tâche."); return; }
        // Awaiting keeps the UI thread free while the view model runs the job.
        await _vm.RunJobAsync(job);
    }

    private void RefreshJobs_Click(object sender, RoutedEventArgs e) => _vm.LoadJobs();

    // ----- History -----
    private void RefreshHistory_Click(object sender, RoutedEventArgs e) => _vm.LoadHistory();

    private void OpenZipFolder_Click(object sender, RoutedEventArgs e)
    {
        // Three conditions must hold: a BackupRun is selected, a path is recorded and the file
        // still exists. Explorer's /select argument opens the folder with the ZIP highlighted.
        if (HistoryGrid.SelectedItem is BackupRun run && !string.IsNullOrEmpty(run.ZipPath) && File.Exists(run.ZipPath))
            Process.Start("explorer.exe", $"/select,\"{run.ZipPath}\"");
        else Info("Sélectionnez une exécution dont le fichier ZIP existe encore.");
    }

    // ----- Service -----
    private void RefreshServiceStatus_Click(object sender, RoutedEventArgs e) => _vm.RefreshServiceStatus();

    /// <summary>
    /// Each service button relaunches the app elevated with its verb, which App.OnStartup hands to
    /// ServiceCommandHandler.
    /// </summary>
    private void InstallService_Click(object sender, RoutedEventArgs e) => RunElevated("--install-service");
    private void UninstallService_Click(object sender, RoutedEventArgs e) => RunElevated("--uninstall-service");
    private void StartService_Click(object sender, RoutedEventArgs e) => RunElevated("--start-service");
    private void StopService_Click(object sender, RoutedEventArgs e) => RunElevated("--stop-service");

    private void SavePoll_Click(object sender, RoutedEventArgs e)
    {
        _vm.SavePollSeconds();
        Info("Fréquence enregistrée.");
    }

    // ----- Default password -----
    private void DefaultPwShow_Changed(object sender, RoutedEventArgs e)
    {
        // Copies the value between the PasswordBox and the TextBox before swapping which one is
        // visible, so the shown control always holds the current text.
        if (DefaultPwShow.IsChecked == true)
        {
            DefaultPwText.Text = DefaultPwBox.Password;
            DefaultPwText.Visibility = Visibility.Visible;
            DefaultPwBox.Visibility = Visibility.Collapsed;
        }
        else
        {
            DefaultPwBox.Password = DefaultPwText.Text;
            DefaultPwBox.Visibility = Visibility.Visible;
            DefaultPwText.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Reads whichever control is visible, since only that one holds the latest edits.
    /// </summary>
    private string CurrentDefaultPassword =>
        DefaultPwShow.IsChecked == true ? DefaultPwText.Text : DefaultPwBox.Password;

    private void SaveDefaultPw_Click(object sender, RoutedEventArgs e)
    {
        _vm.SaveDefaultPassword(CurrentDefaultPassword);
        Info("Mot de passe par défaut enregistré.");
    }

    private void ClearDefaultPw_Click(object sender, RoutedEventArgs e)
    {
        // Clears both controls, then saves an empty string to remove the stored default.
        DefaultPwBox.Password = ""; DefaultPwText.Text = "";
        _vm.SaveDefaultPassword("");
        Info("Mot de passe par défaut effacé.");
    }

    // Installing/managing the service requires elevation: relaunch ourselves with the
    // verb and the UAC "runas" verb so Windows shows the elevation prompt.
    private async void RunElevated(string verb)
    {
        try
        {
            // Environment.ProcessPath is the running executable, so the elevated child is this
            // same app started with the verb.
            var psi = new ProcessStartInfo(Environment.ProcessPath!)
            {
                UseShellExecute = true,
                Verb = "runas",
                Arguments = verb,
            };
            using var p = Process.Start(psi);
            // Waiting for exit lets the refresh reflect what the child did. p is null when no new
            // process was started.
            if (p != null) await p.WaitForExitAsync();
        }
        catch (System.ComponentModel.Win32Exception) { /* UAC refused */ }
        // Also runs after a refused UAC prompt, so the status is re-read in every case.
        _vm.RefreshServiceStatus();
    }

    // ----- About / donation / updates -----
    private void About_Click(object sender, RoutedEventArgs e)
    {
        new AboutWindow { Owner = this }.ShowDialog();
    }

    private void Donate_Click(object sender, RoutedEventArgs e) => AppInfo.OpenUrl(AppInfo.DonationUrl);

    private async void CheckUpdates_Click(object sender, RoutedEventArgs e) => await CheckUpdatesAsync(silent: false);

    private async Task CheckUpdatesAsync(bool silent)
    {
        // A missing assembly version is compared as 1.0.0.0.
        Version current = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0, 0);
        UpdateInfo info = await UpdateChecker.CheckAsync(AppInfo.UpdateManifestUrl, current);
        // Errors are shown only for a manual check. The startup check drops them.
        if (info.Error != null)
        {
            if (!silent) Error("Impossible de vérifier les mises à jour :\n" + info.Error);
            return;
        }
        if (info.UpdateAvailable)
        {
            string msg = $"Une nouvelle version est disponible : {info.LatestVersion}\n" +
                         $"(vous avez la version {info.CurrentVersion}).";
            if (!string.IsNullOrWhiteSpace(info.Notes)) msg += "\n\nNouveautés :\n" + info.Notes;
            msg += "\n\nTélécharger maintenant ?";
            // A blank download link falls back to the website.
            if (MessageBox.Show(msg, "Mise à jour disponible", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                AppInfo.OpenUrl(string.IsNullOrWhiteSpace(info.DownloadUrl) ? AppInfo.Website : info.DownloadUrl!);
        }
        else if (!silent) Info($"Vous utilisez déjà la dernière version ({info.CurrentVersion}).");
    }

    private static void Info(string msg) => MessageBox.Show(msg, "cyvoLio", MessageBoxButton.OK, MessageBoxImage.Information);
    private static void Error(string msg) => MessageBox.Show(msg, "cyvoLio", MessageBoxButton.OK, MessageBoxImage.Warning);

    // ----- Google Drive destination -----
    private void SaveGoogleClient_Click(object sender, RoutedEventArgs e)
    {
        GoogleDriveBackup.SaveClientConfig(GdClientId.Text, GdClientSecret.Password);
        // Clears the secret field after saving so the secret is not left in the window.
        GdClientSecret.Clear();
        _vm.RefreshCloudStatus();
        Info("Identifiants Google enregistrés.");
    }

    private async void ConnectGoogle_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Returns the account name shown in the confirmation. Any exception from authorization
            // is reported by the catch below.
            string account = await GoogleDriveBackup.AuthorizeAsync();
            _vm.RefreshCloudStatus();
            Info($"Connecté à Google Drive : {account}");
        }
        catch (Exception ex) { Error("Connexion Google Drive échouée :\n" + ex.Message); }
    }

    private void DisconnectGoogle_Click(object sender, RoutedEventArgs e)
    {
        GoogleDriveBackup.Disconnect();
        _vm.RefreshCloudStatus();
        Info("Google Drive déconnecté.");
    }

    // ----- Nextcloud destination -----
    private void NcPwdShow_Changed(object sender, RoutedEventArgs e)
    {
        // Same show/hide swap as the default password, for the Nextcloud password.
        if (NcPwdShow.IsChecked == true)
        {
            NcPwdText.Text = NcPwd.Password;
            NcPwdText.Visibility = Visibility.Visible;
            NcPwd.Visibility = Visibility.Collapsed;
        }
        else
        {
            NcPwd.Password = NcPwdText.Text;
            NcPwd.Visibility = Visibility.Visible;
            NcPwdText.Visibility = Visibility.Collapsed;
        }
    }

    private string CurrentNcPassword => NcPwdShow.IsChecked == true ? NcPwdText.Text : NcPwd.Password;

    private void SaveNextcloud_Click(object sender, RoutedEventArgs e)
    {
        // An unchecked or indeterminate box counts as false for allowing invalid certificates.
        NextcloudBackup.SaveConfig(NcUrl.Text, NcUser.Text, CurrentNcPassword, NcAllowCert.IsChecked == true);
        NcPwd.Clear(); NcPwdText.Text = "";
        _vm.RefreshCloudStatus();
        Info("Configuration Nextcloud enregistrée.");
    }

    private async void TestNextcloud_Click(object sender, RoutedEventArgs e)
    {
        // Saves the current fields before testing, so a test also persists them. Unlike a plain
        // save, it keeps the password fields filled.
        NextcloudBackup.SaveConfig(NcUrl.Text, NcUser.Text, CurrentNcPassword, NcAllowCert.IsChecked == true);
        _vm.RefreshCloudStatus();
        try
        {
            await NextcloudBackup.TestConnectionAsync();
            Info("Connexion Nextcloud réussie.");
        }
        catch (Exception ex) { Error("Connexion Nextcloud échouée :\n" + ex.Message); }
    }
}
