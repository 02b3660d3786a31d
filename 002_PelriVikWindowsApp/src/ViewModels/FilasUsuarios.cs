using System.Globalization;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelriVik.Core;
using PelriVik.Core.Models;
using PelriVik.Windows.App.Helpers;

namespace PelriVik.Windows.App.ViewModels;

/// <summary>Un tipo de equipo tal como se muestra en el selector.</summary>
public sealed class TipoEquipoOpcion
{
    public TipoEquipoOpcion(TiposEquipo.Tipo tipo)
    {
        Valor    = tipo.Codigo;
        Etiqueta = tipo.Etiqueta;
        var geo = Geometry.Parse(tipo.Trazo);
        // A frozen Geometry cannot change afterwards and can be shared across threads, so one
        // instance serves every selector that binds this option.
        geo.Freeze();                                    // compartido por todos los que lo enlazan
        Icono   = geo;
    }

    public string         Valor    { get; }
    public string         Etiqueta { get; }
    public Geometry       Icono    { get; }

    public static IReadOnlyList<TipoEquipoOpcion> Todas { get; } =
        TiposEquipo.Todos.Select(t => new TipoEquipoOpcion(t)).ToList();
}

/// <summary>
/// Usuario listo para pintar: lo que viene en <see cref="Usuario"/> más la foto ya
/// cargada y los campos derivados (iniciales, fecha en texto).
/// </summary>
public sealed class UsuarioFila
{
    /// <summary>
    /// Month and day abbreviations for es-MX carry a trailing dot, which the date texts strip with
    /// Replace.
    /// </summary>
    private static readonly CultureInfo Mx = CultureInfo.GetCultureInfo("es-MX");

    public required Usuario Usuario { get; init; }

    /// <summary>Foto del colaborador; null si no tiene (la tarjeta pinta las iniciales).</summary>
    public ImageSource? Foto { get; init; }

    /// <summary>Nombre y apellido en un solo texto.</summary>
    public string NombreCompleto => $"{Usuario.Nombre} {Usuario.Apellido}".Trim();

    /// <summary>
    /// NombreCompleto is trimmed first, so a missing first or last name leaves no stray space
    /// before the initials are taken.
    /// </summary>
    public string Iniciales => AvatarHelper.Initials(NombreCompleto);

    /// <summary>Rol en la forma de mostrar (no en la de guardar).</summary>
    public string RolEtiqueta => UsuariosViewModel.EtiquetaRol(Usuario.Rol);

    /// <summary>Color del pill del rol.</summary>
    public string ColorRol => Usuario.Rol switch
    {
        "PROPIETARIO" or "ADMIN" => "#DC2626",
        "TECNICO"                => "#0A84FF",
        "VENTAS"                 => "#16A34A",
        _                        => "#FF9F0A",
    };

    /// <summary>El dueño no se toca: no lo desactiva ni le cambia el rol.</summary>
    public bool EsPropietario => Usuario.Rol == "PROPIETARIO";

    /// <summary>True si se puede editar (el dueño no, ni quien está fuera de la licencia).</summary>
    public bool Editable => !EsPropietario && !FueraDeLicencia;

    /// <summary>
    /// La licencia paga tiene un tope de usuarios. Este está <b>fuera</b> de ese tope:
    /// activo, pero la licencia no tiene lugar para él. Tiene que cambiar algo para que
    /// entre: o agrega un usuario a la licencia, o desactiva a otro. Si no, el login lo
    /// rebota — esto le digo <i>antes</i>, no cuando ya intentó entrar.
    /// </summary>
    public bool FueraDeLicencia { get; init; }

    /// <summary>Alta del usuario para mostrar, o null si no se pudo leer.</summary>
    public DateTime? FechaAlta =>
        DateTime.TryParse(Usuario.CreatedAt, CultureInfo.InvariantCulture,
                          DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                          out var d)
            ? d.ToLocalTime()      // igual que las fechas de la app; creado_at viene en UTC
            : null;

    /// <summary>"Mié, 27 May 2026" — a la mexicana, sin el punto de la abreviatura.</summary>
    public string FechaAltaTexto =>
        FechaAlta is { } f
            ? Mx.TextInfo.ToTitleCase(f.ToString("ddd, dd MMM yyyy", Mx).Replace(".", ""))
            : "—";

    /// <summary>
    /// Última entrada del usuario a la app. Null si no se conoce — la tarjeta lo muestra como "—".
    /// </summary>
    public DateTime? UltimoAcceso { get; init; }

    /// <summary>Texto relativo: "Hoy, 10:42", "Ayer, 18:03", "Hace 3 días", o la fecha.</summary>
    public string UltimoAccesoTexto
    {
        get
        {
            if (UltimoAcceso is not { } t) return "—";

            // The value is used as already local time; unlike FechaAlta it is never converted from
            // UTC here.
            var local = t;
            if      (local.Date == DateTime.Today)            return $"Hoy, {local:HH:mm}";
            if      (local.Date == DateTime.Today.AddDays(-1)) return $"Ayer, {local:HH:mm}";
            // Counts whole calendar days, not elapsed hours: a last access at 23:59 two days ago
            // shows "Hace 2 días". Anything seven or more days back falls through to the plain
            // date, and a future date gives a negative span and "Hace -n días".
            if      ((DateTime.Today - local.Date).TotalDays < 7)
                                                              return $"Hace {(int)(DateTime.Today - local.Date).TotalDays} días";
            return local.ToString("dd MMM yyyy", Mx).Replace(".", "");
        }
    }

    /// <summary>
    /// The licence check only applies to active users: an inactive one reads "Inactivo" even when
    /// FueraDeLicencia is set.
    /// </summary>
    public string EstadoEtiqueta => Usuario.Activo
        ? (FueraDeLicencia ? "Sin lugar en licencia" : "Activo")
        : "Inactivo";

    public string EstadoColor => Usuario.Activo
        ? (FueraDeLicencia ? "#F59E0B" : "#16A34A")
        : "#DC2626";

    /// <summary>Explica por qué está así, para la tarjeta.</summary>
    public string? EstadoAyuda => FueraDeLicencia
        ? "La licencia no tiene lugar para este colaborador: no puede entrar hasta que agregues usuarios a la licencia."
        : null;
}

/// <summary>Una fila de la matriz de permisos, con su casilla ya armada.</summary>
public sealed partial class PermisoFila : ObservableObject
{
    public required string Clave         { get; init; }
    public required string Titulo        { get; init; }
    public required string Descripcion   { get; init; }
    public required string Grupo         { get; init; }
    /// <summary>
    /// Marks the first row of each group, where the group heading is drawn.
    /// </summary>
    public          bool   EsInicioDeGrupo { get; init; }

    [ObservableProperty] private bool _activo;

    /// <summary>
    /// Starts true; when false the checkbox is locked even though Activo still holds its value.
    /// </summary>
    [ObservableProperty] private bool _editable = true;

    public bool Bloqueado => !Editable;
}
