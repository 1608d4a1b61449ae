/*
 * Builds in code, not markup, the editing panel for one connection endpoint: a bordered stack of
 * labelled fields. Their bindings name no source, so each one resolves against the data context
 * the panel inherits from where it is placed. The service provider passed in lets the dynamic and
 * static resource extensions find the accent brush and the two converters. CrearTextoAutenticacion
 * ignores that provider, which is why CrearPlantillaAutenticacion can pass null. Each call returns
 * a new control tree.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using NorveDor.App.ViewModels;

namespace NorveDor.App.Views;

public partial class ProjectEditorView : UserControl
{
    private partial class PlantillasExtremo
    {
        /// <summary>
        /// Returns object rather than Control, so callers cast; the value returned is always the
        /// Border built here.
        /// </summary>
        public static object CrearPanelExtremo(System.IServiceProvider servicios)
        {
            // Local helper that gives each field label the "etiqueta" style class, so the label's
            // look comes from styles.
            static TextBlock Etiqueta(string texto)
            {
                var etiqueta = new TextBlock { Text = texto };
                etiqueta.Classes.Add("etiqueta");
                return etiqueta;
            }

            var panel = new Border();
            panel.Classes.Add("panel");

            var campos = new StackPanel { Spacing = 4 };
            panel.Child = campos;

            var cabecera = new Border
            {
                CornerRadius = new CornerRadius(3, 3, 3, 3),
                Padding = new Thickness(8, 4, 8, 4),
                Margin = new Thickness(0, 0, 0, 10)
            };
            // A dynamic resource binding, so the header background follows later changes to that
            // resource after the panel is built.
            cabecera.Bind(Border.BackgroundProperty, new DynamicResourceExtension("SystemAccentColorDark2").ProvideValue(servicios));
            campos.Children.Add(cabecera);

            var titulo = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                Foreground = new ImmutableSolidColorBrush(Colors.White)
            };
            titulo.Bind(TextBlock.TextProperty, new Binding("Titulo"));
            cabecera.Child = titulo;

            campos.Children.Add(Etiqueta("Tipo"));
            // Not bound to the view model; it only offers one preselected choice.
            var tipo = new ComboBox
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                Items = { new ComboBoxItem { Content = "SQL Server" } },
                SelectedIndex = 0
            };
            campos.Children.Add(tipo);

            campos.Children.Add(Etiqueta("Servidor"));
            var servidor = new TextBox();
            servidor.Bind(TextBox.TextProperty, new Binding("Servidor"));
            campos.Children.Add(servidor);

            campos.Children.Add(Etiqueta("Autenticación"));
            var autenticacion = new ComboBox
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                ItemsSource = EndpointViewModel.Autenticaciones,
                ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)CrearTextoAutenticacion(servicios))
            };
            autenticacion.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("Autenticacion"));
            campos.Children.Add(autenticacion);

            var credencialesSql = new StackPanel { Spacing = 4 };
            // The SQL user and password rows show only while EsAutenticacionSql is true.
            credencialesSql.Bind(Visual.IsVisibleProperty, new Binding("EsAutenticacionSql"));
            campos.Children.Add(credencialesSql);

            credencialesSql.Children.Add(Etiqueta("Usuario"));
            var usuario = new TextBox();
            usuario.Bind(TextBox.TextProperty, new Binding("UsuarioSql"));
            credencialesSql.Children.Add(usuario);

            credencialesSql.Children.Add(Etiqueta("Contraseña"));
            var contrasena = new TextBox { PasswordChar = '●' };
            contrasena.Bind(TextBox.TextProperty, new Binding("Contrasena"));
            credencialesSql.Children.Add(contrasena);

            campos.Children.Add(Etiqueta("Base de datos"));
            var baseDatos = new ComboBox
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                IsTextSearchEnabled = true
            };
            // Items come from the view model's BasesDatos, so the list stays empty until it is
            // filled there; text search lets typing jump to a matching entry.
            baseDatos.Bind(ItemsControl.ItemsSourceProperty, new Binding("BasesDatos"));
            baseDatos.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("BaseDatosSeleccionada"));
            campos.Children.Add(baseDatos);

            var confiarCertificado = new CheckBox
            {
                Margin = new Thickness(0, 8, 0, 0),
                Content = "Confiar en el certificado del servidor"
            };
            // The checked state is linked to the Encrypt property.
            confiarCertificado.Bind(ToggleButton.IsCheckedProperty, new Binding("Encrypt"));
            campos.Children.Add(confiarCertificado);

            var resultado = new TextBlock
            {
                Margin = new Thickness(0, 8, 0, 0),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap
            };
            resultado.Bind(TextBlock.TextProperty, new Binding("ResultadoPrueba"));
            // Hidden while the NoEsNulo converter reports ResultadoPrueba as null; if that
            // resource is not an IValueConverter, the as cast yields null and the binding runs
            // without a converter.
            resultado.Bind(Visual.IsVisibleProperty, new Binding("ResultadoPrueba")
            {
                Converter = new StaticResourceExtension("NoEsNulo").ProvideValue(servicios) as IValueConverter
            });
            // The PruebaAPincel converter turns PruebaOk into the text brush, so the colour
            // follows that flag.
            resultado.Bind(TextBlock.ForegroundProperty, new Binding("PruebaOk")
            {
                Converter = new StaticResourceExtension("PruebaAPincel").ProvideValue(servicios) as IValueConverter
            });
            campos.Children.Add(resultado);

            return panel;
        }

        /// <summary>La plantilla de cada modo de autenticación del combo: su nombre.</summary>
        public static object CrearTextoAutenticacion(System.IServiceProvider servicios)
        {
            var texto = new TextBlock();
            // A binding with no path targets the data context itself, here the authentication
            // item, shown through its text conversion.
            texto.Bind(TextBlock.TextProperty, new Binding());
            return texto;
        }
    }

    /// <summary>
    /// Builds the authentication item template without a service provider; this works because
    /// CrearTextoAutenticacion never reads that argument.
    /// </summary>
    private static FuncDataTemplate<object> CrearPlantillaAutenticacion() =>
        new((_, _) => (Control)PlantillasExtremo.CrearTextoAutenticacion(null!));
}
