// Stand-in for MaterialDesignThemes (the open-source WPF theme library): its XAML namespace.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]
