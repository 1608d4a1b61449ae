/*
 * Shows a title, a message and one button per label, and raises Cerrado with the clicked label so
 * the host can react.
 */
using System;
using Avalonia.Controls;
using NorveDor.App.Services;

namespace NorveDor.App.Views;

public partial class MessageDialog : UserControl, IDialogContent
{
    public MessageDialog() : this("DravonixSQL Studio", string.Empty, new[] { "Aceptar" })
    {
    }

    public MessageDialog(string titulo, string mensaje, string[] botones)
    {
        InitializeComponent();
        TituloDialogo = titulo;
        TituloTexto.Text = titulo;
        MensajeTexto.Text = mensaje;

        for (var i = 0; i < botones.Length; i++)
        {
            // Copied to a local so each handler captures its own label instead of the shared loop
            // index.
            var texto = botones[i];
            // The first button is default; the last is cancel only when there are several, so a
            // single button is not also cancel.
            var button = new Button { Content = texto, MinWidth = 96, IsDefault = i == 0, IsCancel = i == botones.Length - 1 && botones.Length > 1 };
            button.Click += (_, _) => Cerrado?.Invoke(this, texto);
            PanelBotones.Children.Add(button);
        }
    }

    public event EventHandler<object?>? Cerrado;
    public string TituloDialogo { get; }
    public double AnchoPreferido => 520;
    public double AltoPreferido => double.NaN;
}
