using System.Windows;
using System.Windows.Navigation;
using cyvoLio.Core.Identity;

namespace cyvoLio.Views;

/// <summary>
/// Fenêtre d'accueil au premier démarrage.
/// Elle enregistre le nom et l'e-mail de l'utilisateur
/// via une connexion Google (OAuth, code flow). Rien n'est enregistré avant la
/// validation de la connexion Google et la case de consentement. Si la connexion Google échoue, rien n'est enregistré
/// et la fenêtre reste ouverte pour que l'utilisateur puisse réessayer.
/// </summary>
public partial class FirstRunWindow : Window
{
    /// <summary>
    /// Stays null until a Google sign-in succeeds; the consent and continue handlers both check it
    /// before anything is saved.
    /// </summary>
    private string? _email;
    private string? _name;

    public FirstRunWindow()
    {
        InitializeComponent();
        PrivacyLink.NavigateUri = new Uri("https://www.privacy-portal.example/confidentialite");
    }

    private async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        SignInBtn.IsEnabled = false;
        StatusText.Text = "Connexion en cours…";

        try
        {
            // 1) Connexion Google (OAuth, code flow). On n'enregistre RIEN avant que la
            //    connexion soit réussie.
            var (email, name) = await SignInService.SignInWithGoogleAsync(
                AppInfo.SignInGoogleClientId,
                AppInfo.SignInGoogleClientSecret);

            // 2) Connexion réussie → on retient l'e-mail et le nom, et l'écran passe à
            //    l'état « connecté » (prochaine étape : cocher le consentement).
            _email = email;
            _name = name;
            StatusText.Text = $"Connecté : {email}";
            // Consent is only possible after sign-in succeeds, so the checkbox never enables
            // Continue for an unsigned user.
            ConsentCheck.IsEnabled = true;
        }
        catch (Exception ex)
        {
            // A failed sign-in leaves the fields unset, so a later Continue still saves nothing.
            StatusText.Text = "Échec de la connexion.";
            MessageBox.Show("Connexion Google échouée :\n" + ex.Message,
                            "Connexion", MessageBoxButton.OK, MessageBoxImage.Warning);
            // Rien n'a été enregistré : l'utilisateur peut réessayer.
            SignInBtn.IsEnabled = true;
        }
    }

    /// <summary>
    /// Runs on both Checked and Unchecked; unticking consent disables Continue again.
    /// </summary>
    private void ConsentCheck_Changed(object sender, RoutedEventArgs e)
        => ContinueBtn.IsEnabled = ConsentCheck.IsChecked == true && _email != null;

    private void Continue_Click(object sender, RoutedEventArgs e)
    {
        // Guards against Continue being reached without a successful sign-in, whatever the button
        // state.
        if (_email == null) return;

        // 3) Consentement + connexion réussie → seulement à ce
        //    moment-là le nom et l'e-mail sont enregistrés.
        Registration.Save(_email, _name ?? "");
        DialogResult = true;
    }

    private void Quit_Click(object sender, RoutedEventArgs e)
        => DialogResult = false;

    private void Privacy_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        // Marking the event handled stops the Hyperlink from navigating on its own as well.
        AppInfo.OpenUrl(e.Uri.ToString());
        e.Handled = true;
    }
}
