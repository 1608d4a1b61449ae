/*
 * Builds the endpoint connection editor entirely in code, as a bordered stack of labelled fields.
 * Each field is bound by property name to the current DataContext, so the same panel follows
 * whichever endpoint object is set there. The SQL credential fields appear and disappear together
 * with UsaAutenticacionSql. The test result line is driven by two resource converters looked up at
 * build time.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using NorveDor.App.ViewModels;

namespace NorveDor.App.Views;

public partial class ProjectEditorView : UserControl
{
    private Control BuildEndpointEditor()
    {
        // Local helper so that every field label gets the shared "etiqueta" style class.
        static TextBlock Etiqueta(string texto)
        {
            var tb = new TextBlock { Text = texto };
            tb.Classes.Add("etiqueta");
            return tb;
        }

        // FindResource searches this control and its ancestors' resources. If a key is missing or
        // is not a converter, `as` yields null and the bindings below run without conversion.
        var noEsNulo = this.FindResource("NoEsNulo") as IValueConverter;
        var pruebaAPincel = this.FindResource("PruebaAPincel") as IValueConverter;

        var root = new Border();
        root.Classes.Add("panel");

        var stack = new StackPanel { Spacing = 4 };
        root.Child = stack;

        // Cabecera
        var titulo = new TextBlock { FontWeight = FontWeight.SemiBold, Foreground = Brushes.White };
        titulo.Bind(TextBlock.TextProperty, new Binding("Titulo"));
        var cabecera = new Border
        {
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(8, 4),
            Margin = new Thickness(0, 0, 0, 10),
            Child = titulo
        };
        // A dynamic resource binding rather than a fixed brush, so the header colour follows
        // changes to that resource, such as a theme switch.
        cabecera.Bind(Border.BackgroundProperty, new DynamicResourceExtension("SystemAccentColorDark2"));
        stack.Children.Add(cabecera);

        // Tipo
        stack.Children.Add(Etiqueta("Tipo"));
        // Holds a single fixed item and is not bound. Selecting index 0 just makes "SQL Server"
        // show.
        var tipo = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        tipo.Items.Add(new ComboBoxItem { Content = "SQL Server" });
        tipo.SelectedIndex = 0;
        stack.Children.Add(tipo);

        // Servidor
        stack.Children.Add(Etiqueta("Servidor"));
        var servidor = new TextBox { Watermark = "localhost  ·  (localdb)\\MSSQLLocalDB  ·  servidor\\instancia" };
        servidor.Bind(TextBox.TextProperty, new Binding("Servidor"));
        stack.Children.Add(servidor);

        // Autenticación
        stack.Children.Add(Etiqueta("Autenticación"));
        var autenticacion = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemsSource = EndpointViewModel.Autenticaciones,
            ItemTemplate = CrearPlantillaAutenticacion()
        };
        // The options come from the static EndpointViewModel.Autenticaciones list. The bound
        // Autenticacion value appears selected only when it is one of those items.
        autenticacion.Bind(ComboBox.SelectedItemProperty, new Binding("Autenticacion"));
        stack.Children.Add(autenticacion);

        // Credenciales SQL
        var credenciales = new StackPanel { Spacing = 4 };
        // One visibility binding on the container hides both user and password fields as a group.
        credenciales.Bind(Visual.IsVisibleProperty, new Binding("UsaAutenticacionSql"));
        credenciales.Children.Add(Etiqueta("Usuario"));
        var usuario = new TextBox();
        usuario.Bind(TextBox.TextProperty, new Binding("Usuario"));
        credenciales.Children.Add(usuario);
        credenciales.Children.Add(Etiqueta("Contraseña"));
        // PasswordChar only masks what is displayed. The bound Contrasena value still carries the
        // plain text.
        var contrasena = new TextBox { PasswordChar = '●' };
        contrasena.Bind(TextBox.TextProperty, new Binding("Contrasena"));
        credenciales.Children.Add(contrasena);
        stack.Children.Add(credenciales);

        // Base de datos
        stack.Children.Add(Etiqueta("Base de datos"));
        var baseDatos = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            IsTextSearchEnabled = true
        };
        baseDatos.Bind(ItemsControl.ItemsSourceProperty, new Binding("BasesDatos"));
        baseDatos.Bind(ComboBox.SelectedItemProperty, new Binding("BaseDatos"));
        stack.Children.Add(baseDatos);

        // Certificado
        var confiar = new CheckBox
        {
            Margin = new Thickness(0, 8, 0, 0),
            Content = "Confiar en el certificado del servidor"
        };
        confiar.Bind(CheckBox.IsCheckedProperty, new Binding("ConfiarCertificado"));
        stack.Children.Add(confiar);

        // Resultado de la prueba
        var resultado = new TextBlock
        {
            Margin = new Thickness(0, 8, 0, 0),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap
        };
        resultado.Bind(TextBlock.TextProperty, new Binding("MensajePrueba"));
        // The same MensajePrueba property also drives visibility through the NoEsNulo converter.
        resultado.Bind(Visual.IsVisibleProperty, new Binding("MensajePrueba") { Converter = noEsNulo });
        // The colour comes from PruebaExitosa through the PruebaAPincel converter, separate from
        // the message text.
        resultado.Bind(TextBlock.ForegroundProperty, new Binding("PruebaExitosa") { Converter = pruebaAPincel });
        stack.Children.Add(resultado);

        // Returns the outer Border, which holds the whole stack.
        return root;
    }
}
