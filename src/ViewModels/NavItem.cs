namespace StreamBoss.ViewModels;

/// <summary>Entrada de la barra lateral (o cabecera de sección si IsSeparator).</summary>
public class NavItem
{
    /// <summary>
    /// Key used by MainViewModel.NavigateTo; separators use a "_sep" prefix.
    /// </summary>
    public string  Id          { get; set; } = "";
    public string  Label       { get; set; } = "";
    public string  Icon        { get; set; } = "";
    public bool    IsSeparator { get; set; }
    public string? Badge       { get; set; }
}
