/*
 * Turns each pricing-screen button click into a web address and opens it in the default browser.
 * The plan button reads its Tag to choose a registration URL, while the contact and website
 * buttons use fixed addresses. All three go through OpenUrl.
 */
using System.Windows;
using System.Windows.Controls;

namespace StreamBoss.Views.Pricing
{
    public partial class PricingView : UserControl
    {
        public PricingView()
        {
            InitializeComponent();
        }

        private void BtnElegirPlan_Click(object sender, RoutedEventArgs e)
        {
            // Only Button senders carry the Tag read below; clicks from any other sender do
            // nothing.
            if (sender is Button btn)
            {
                // Determina la URL según el plan seleccionado usando el Tag del botón
                string planTag = btn.Tag?.ToString() ?? "";
                string url;
                switch (planTag)
                {
                    case "plan-34":  url = "https://hosting.example/register?plan=34"; break;
                    case "plan-36":  url = "https://hosting.example/register?plan=36"; break;
                    case "plan-26":  url = "https://hosting.example/register?plan=26"; break;
                    case "plan-33":  url = "https://hosting.example/register?plan=33"; break;
                    case "plan-27":  url = "https://hosting.example/register?plan=27"; break;
                    case "plan-28":  url = "https://hosting.example/register?plan=28"; break;
                    case "plan-29":  url = "https://hosting.example/register?plan=29"; break;
                    // A missing Tag becomes an empty string and, like any unrecognised tag, falls
                    // through to the home page instead of a registration page.
                    default:         url = "https://hosting.example";  break;
                }
                
                OpenUrl(url);
            }
        }
        
        private void BtnContactar_Click(object sender, RoutedEventArgs e)
        {
            OpenUrl("https://hosting.example/contacto");
        }
        
        private void BtnVerWebsite_Click(object sender, RoutedEventArgs e)
        {
            OpenUrl("https://hosting.example");
        }

        private static void OpenUrl(string url)
        {
            try
            {
                // UseShellExecute must be true so the shell hands the URL to the default browser;
                // on .NET Core and later it defaults to false, and a URL cannot be started as an
                // executable.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch { }
        }
    }
}
