/*
 * Avalonia dialog content that displays a script-confirmation view model and reports the user's
 * decision through Cerrado. The constructor sets the DataContext and wires three handlers: the
 * acknowledgement checkbox toggles Apply, Apply raises Cerrado with the chosen options, and Cancel
 * raises Cerrado as a refusal.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Data.Core;
using Avalonia.Data.Core.Plugins;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Metadata;
using Avalonia.Threading;
using NorveDor.App.Services;
using NorveDor.App.ViewModels;
using NorveDor.Core.Security;

namespace NorveDor.App.Views;

public partial class ConfirmApplyDialog : UserControl, IDialogContent
{
    public string TituloDialogo => "Confirmar la aplicación del script";

    public double AnchoPreferido => 1000;

    public double AltoPreferido => 760;

    /// <summary>
    /// Carries a ConfirmApplyResult typed as object; with no subscriber, raising it does nothing.
    /// </summary>
    public event System.EventHandler<object>? Cerrado;

    /// <summary>
    /// Supplies a placeholder model with zero batches, an empty script and no risks.
    /// </summary>
    public ConfirmApplyDialog() : this(new ConfirmApplyViewModel
    {
        Servidor = "(sin servidor)",
        BaseDatos = "(sin base)",
        TotalLotes = 0,
        Script = string.Empty,
        Riesgos = [],
        NivelRiesgo = RiskLevel.Ninguno
    }) { }

    public ConfirmApplyDialog(ConfirmApplyViewModel modelo)
    {
        // Must run before the handlers, since it assigns the named controls they use.
        InitializeComponent();
        DataContext = modelo;

        // El botón Aplicar solo se habilita cuando se marca la última confirmación.
        CasillaEntiendo.IsCheckedChanged += delegate
        {
            // IsChecked is bool?, so a null state counts as unchecked.
            BotonAplicar.IsEnabled = CasillaEntiendo.IsChecked == true;
        };

        BotonAplicar.Click += delegate
        {
            // Backup and transaction choices are read when Apply is clicked.
            Cerrado?.Invoke(this, new ConfirmApplyResult
            {
                Confirmado = true,
                CrearRespaldo = CasillaRespaldo.IsChecked == true,
                UsarTransaccion = CasillaTransaccion.IsChecked == true
            });
        };

        BotonCancelar.Click += delegate
        {
            // Only Confirmado is set, so the other options keep their defaults.
            Cerrado?.Invoke(this, new ConfirmApplyResult { Confirmado = false });
        };
    }
}
