using System.Diagnostics;
using System.Reflection;
using System.Windows;

namespace cyvoLio.Views;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        Version? v = Assembly.GetExecutingAssembly().GetName().Version;
        // Shows three version parts, falling back to 1.0.0 when none is set.
        VersionText.Text = "Version " + (v?.ToString(3) ?? "1.0.0");
        // The year comes from the local clock each time the dialog opens.
        CopyrightText.Text = $"© {DateTime.Now.Year} SARL SYVETOR — Tous droits réservés.";
    }

    private void Link_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        OpenUrl(e.Uri.ToString());
        // Setting Handled marks the navigation request as processed once the URL has been opened.
        e.Handled = true;
    }

    private void Visit_Click(object sender, RoutedEventArgs e) => OpenUrl(AppInfo.Website);
    private void Donate_Click(object sender, RoutedEventArgs e) => OpenUrl(AppInfo.DonationUrl);
    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private static void OpenUrl(string url)
    {
        // Shell execution opens the URL with its default handler. Any launch failure is ignored.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { }
    }
}
