/*
 * Keeps per-user settings in config.json under the roaming ApplicationData folder's ValvaNix
 * directory, with nothing cached in memory. Every getter calls Leer, which deserializes the whole
 * file. Every setter reads the file, changes one field and writes the whole Datos object back, so
 * the other settings survive and the last write wins. The Tema getter runs a one-time migration.
 * Numeric settings are clamped both when saved and when read, so a hand-edited file still yields
 * usable values.
 */
using System.IO;
using System.Text.Json;

namespace PelriVik.Windows.App.Services;

public static class ConfiguracionLocal
{
    /// <summary>
    /// If the write fails, the exception is swallowed and the previous value stays on disk with no
    /// signal to the caller.
    /// </summary>
    public static string RutaPlatformTools { get => Leer().RutaPlatformTools; set { var datos = Leer(); datos.RutaPlatformTools = value.Trim(); try { File.WriteAllText(Archivo, JsonSerializer.Serialize(datos)); } catch { } } }
    /// <summary>
    /// The getter reads the file twice. An empty stored value falls back to "Azul".
    /// </summary>
    public static string TemaMenu { get => string.IsNullOrEmpty(Leer().TemaMenu) ? "Azul" : Leer().TemaMenu; set { var datos = Leer(); datos.TemaMenu = value; try { File.WriteAllText(Archivo, JsonSerializer.Serialize(datos)); } catch { } } }
    public static bool MenuCompacto { get => Leer().MenuCompacto; set { var datos = Leer(); datos.MenuCompacto = value; try { File.WriteAllText(Archivo, JsonSerializer.Serialize(datos)); } catch { } } }
    /// <summary>
    /// There is no try around this write, so an I/O error reaches the caller. The same holds for
    /// the TamanoCodigoEtiqueta, Tema and TiendaStoreUrl setters.
    /// </summary>
    public static string TextoIntroSocial { get => Leer().TextoIntroSocial; set { var d = Leer(); d.TextoIntroSocial = value.Trim(); File.WriteAllText(Archivo, JsonSerializer.Serialize(d)); } }

    // Tamaño del QR de la etiqueta de equipo.
    public const int TamanoCodigoMin = 40;
    public const int TamanoCodigoMax = 100;
    public const int TamanoCodigoPorDefecto = 100;
    public static int TamanoCodigoEtiqueta
    {
        // Zero or a negative value means unset and becomes the default. For example, 0 gives 100,
        // 20 gives 40 and 150 gives 100.
        get { var v = Leer().TamanoCodigoEtiqueta; return Math.Clamp(v > 0 ? v : TamanoCodigoPorDefecto, TamanoCodigoMin, TamanoCodigoMax); }
        set { var d = Leer(); d.TamanoCodigoEtiqueta = Math.Clamp(value, TamanoCodigoMin, TamanoCodigoMax); File.WriteAllText(Archivo, JsonSerializer.Serialize(d)); }
    }

    /// <summary>
    /// The default stored name is an empty string, which fails to parse and gives Mediana. An
    /// unknown name also gives Mediana.
    /// </summary>
    public static FormatoEtiquetaEquipo EtiquetaEquipoFormato
        => Enum.TryParse<FormatoEtiquetaEquipo>(Leer().EtiquetaEquipoFormato, out var formato) ? formato : FormatoEtiquetaEquipo.Mediana;

    public static bool EtiquetaEquipoBlancoNegro => Leer().EtiquetaEquipoBlancoNegro;
    /// <summary>
    /// Copies are clamped to the range from 1 to EtiquetaEquipo.CopiasMax, so a hand-edited 0 reads
    /// as 1.
    /// </summary>
    public static int EtiquetaEquipoCopias => Math.Clamp(Leer().EtiquetaEquipoCopias, 1, EtiquetaEquipo.CopiasMax);

    public static void GuardarEtiquetaEquipo(FormatoEtiquetaEquipo formato, bool blancoNegro, int copias)
    {
        var datos = Leer();
        datos.EtiquetaEquipoFormato = formato.ToString();
        datos.EtiquetaEquipoBlancoNegro = blancoNegro;
        datos.EtiquetaEquipoCopias = Math.Clamp(copias, 1, EtiquetaEquipo.CopiasMax);
        try { File.WriteAllText(Archivo, JsonSerializer.Serialize(datos)); } catch { }
    }

    public static FormatoTarjetaContrasena TarjetaContrasenaFormato
        => Enum.TryParse<FormatoTarjetaContrasena>(Leer().TarjetaContrasenaFormato, out var formato)
            ? formato
            : FormatoTarjetaContrasena.Tarjeta;

    public static bool TarjetaContrasenaBlancoNegro => Leer().TarjetaContrasenaBlancoNegro;
    /// <summary>
    /// The margin is kept between 0 and 8. A new file starts at 2.
    /// </summary>
    public static int TarjetaContrasenaMargen => Math.Clamp(Leer().TarjetaContrasenaMargen, 0, 8);

    public static void GuardarTarjetaContrasena(FormatoTarjetaContrasena formato, bool blancoNegro, int margen)
    {
        var datos = Leer();
        datos.TarjetaContrasenaFormato = formato.ToString();
        datos.TarjetaContrasenaBlancoNegro = blancoNegro;
        datos.TarjetaContrasenaMargen = Math.Clamp(margen, 0, 8);
        try { File.WriteAllText(Archivo, JsonSerializer.Serialize(datos)); } catch { }
    }

    /// <summary>
    /// The directory is created on every call, so Archivo always names a path whose folder exists
    /// before any write.
    /// </summary>
    private static string Carpeta()
    {
        var ruta = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "ValvaNix");
        Directory.CreateDirectory(ruta);
        return ruta;
    }

    private static string Archivo => Path.Combine(Carpeta(), "config.json");

    /// <summary>
    /// A missing file, unreadable JSON or a literal null all yield a fresh Datos with its defaults,
    /// so reading never throws. Properties absent from the JSON keep their initializer values.
    /// </summary>
    private static Datos Leer()
    {
        try
        {
            return File.Exists(Archivo)
                ? JsonSerializer.Deserialize<Datos>(File.ReadAllText(Archivo)) ?? new Datos()
                : new Datos();
        }
        catch { return new Datos(); }
    }

    /// <summary>
    /// Properties are serialized by name. Renaming one makes its saved value read back as the
    /// default.
    /// </summary>
    private sealed class Datos
    {
        public int VersionDiseno { get; set; }
        public bool MenuCompacto { get; set; }
        public string Tema { get; set; } = "Oscuro";
        // URL de la tienda del negocio. Vacía, se usa la tienda por defecto.
        public string TiendaStoreUrl { get; set; } = string.Empty;
        // Texto que precede a las ligas en los mensajes de WhatsApp y Facebook.
        public string TextoIntroSocial { get; set; } = string.Empty;
        // Tamaño del QR en la etiqueta de equipo.
        public int TamanoCodigoEtiqueta { get; set; } = ConfiguracionLocal.TamanoCodigoPorDefecto;
        public string EtiquetaEquipoFormato { get; set; } = string.Empty;
        public bool EtiquetaEquipoBlancoNegro { get; set; }
        public int EtiquetaEquipoCopias { get; set; } = 1;
        public string TarjetaContrasenaFormato { get; set; } = string.Empty;
        public bool TarjetaContrasenaBlancoNegro { get; set; }
        public int TarjetaContrasenaMargen { get; set; } = 2;
        public string RutaPlatformTools { get; set; } = string.Empty;
        public string TemaMenu { get; set; } = "Azul";
    }

    public static string Tema
    {
        get
        {
            var datos = Leer();
            // Files written before VersionDiseno existed deserialize it as 0 and land here. Their
            // Tema is reset to Oscuro once and stamped 2, so later reads return whatever the user
            // picks.
            if (datos.VersionDiseno < 2)
            {
                // La primera vez que se abre la versión nueva, el tema vuelve a Oscuro (el de diseño y la
                // base por defecto); un cambio de tema posterior en Configuración sí se respeta.
                datos.VersionDiseno = 2;
                datos.Tema = "Oscuro";
                try { File.WriteAllText(Archivo, JsonSerializer.Serialize(datos)); } catch { }
            }
            return string.IsNullOrEmpty(datos.Tema) ? "Oscuro" : datos.Tema;
        }
        // The setter stamps version 2 so that a theme chosen here is never undone by the migration
        // in the getter.
        set { var datos = Leer(); datos.Tema = value; datos.VersionDiseno = 2; File.WriteAllText(Archivo, JsonSerializer.Serialize(datos)); }
    }
    public const string TiendaStoreUrlPorDefecto = "https://tienda.example";
    /// <summary>
    /// An empty stored URL means the default store is used. Values are trimmed before saving.
    /// </summary>
    public static string TiendaStoreUrl { get => string.IsNullOrEmpty(Leer().TiendaStoreUrl) ? TiendaStoreUrlPorDefecto : Leer().TiendaStoreUrl; set { var d = Leer(); d.TiendaStoreUrl = value.Trim(); File.WriteAllText(Archivo, JsonSerializer.Serialize(d)); } }
    public const int VersionDisenoActual = 2;

    /// <summary>
    /// Each order id maps to one PNG in the firmas subfolder, so the same id always gives the same
    /// path.
    /// </summary>
    public static string RutaFirma(string syncIdOrden)
    {
        var carpeta = Path.Combine(Carpeta(), "firmas");
        Directory.CreateDirectory(carpeta);
        return Path.Combine(carpeta, $"{syncIdOrden}.png");
    }

    /// <summary>
    /// Carpeta de Documentos donde se dejan sueltas las tarjetas y etiquetas
    /// generadas, para poder reutilizarlas sin volver a imprimir de cero.
    /// Se crea la primera vez que hace falta.
    /// </summary>
    public static string CarpetaDocumentos()
    {
        var carpeta = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), "ValvaNix");
        Directory.CreateDirectory(carpeta);
        return carpeta;
    }
}
