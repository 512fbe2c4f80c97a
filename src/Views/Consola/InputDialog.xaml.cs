/*
 * Modal prompt that hands back one non-blank line through Value, trimmed, with DialogResult true.
 * Enter or Aceptar accepts; Escape or Cancelar sets DialogResult false.
 */
using System.Windows;
using System.Windows.Input;

namespace StreamBoss.Views.Consola;

public partial class InputDialog : Window
{
    public string Value { get; private set; } = "";

    public InputDialog(string label, string initialValue = "")
    {
        InitializeComponent();
        TxtLabel.Text = label;
        TxtValue.Text = initialValue;
        // Focusing and selecting after load lets typing replace the initial value at once.
        Loaded += (_, _) =>
        {
            TxtValue.Focus();
            TxtValue.SelectAll();
        };
    }

    private void TxtValue_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)  Accept();
        else if (e.Key == Key.Escape) DialogResult = false;
    }

    private void BtnAceptar_Click(object sender, RoutedEventArgs e) => Accept();

    private void Accept()
    {
        // Blank or whitespace-only input is ignored, and the dialog stays open.
        if (string.IsNullOrWhiteSpace(TxtValue.Text)) return;
        Value = TxtValue.Text.Trim();
        DialogResult = true;
    }

    private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        => DialogResult = false;
}
