using System.Windows;

// Los estilos por defecto de los controles propios (los que fijan DefaultStyleKey) están en
// Themes/Generic.xaml de este ensamblado; no hay diccionarios por tema de Windows.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
