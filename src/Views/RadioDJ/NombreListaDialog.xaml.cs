/*
 * A dialog that asks for a name, optionally opening with a caption and preselected text. Create or
 * Enter copies the typed text into NombreLista and closes with true, and Cancel or Escape closes
 * with false.
 */
using System.Windows;
using System.Windows.Input;

namespace StreamBoss.Views.RadioDJ;

/// <summary>
/// Dialogo para pedir el nombre de una lista de reproducción nueva.
/// </summary>
public partial class NombreListaDialog : Window
{
    public string NombreLista { get; private set; } = "";

    public NombreListaDialog()
    {
        InitializeComponent();
    }

    public NombreListaDialog(string title, string initialText)
        : this()
    {
        Title = title;
        TxtNombre.Text = initialText;
        TxtNombre.SelectAll();
    }

    private void BtnCrear_Click(object sender, RoutedEventArgs e)
    {
        // The text is copied before DialogResult is set, because setting DialogResult on a window
        // shown with ShowDialog closes it.
        NombreLista = TxtNombre.Text;
        DialogResult = true;
    }

    private void BtnCancelar_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void TxtNombre_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) BtnCrear_Click(sender, new RoutedEventArgs());
        if (e.Key == Key.Escape) BtnCancelar_Click(sender, new RoutedEventArgs());
    }
}
