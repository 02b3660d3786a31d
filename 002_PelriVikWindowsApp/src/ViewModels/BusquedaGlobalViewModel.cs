using System.Collections.ObjectModel;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelriVik.Core.Models;
using PelriVik.Core.Repositories;
using PelriVik.Windows.App.Converters;
using PelriVik.Windows.App.Services;

namespace PelriVik.Windows.App.ViewModels;

/// <summary>
/// Un acierto de la búsqueda global, ya aplanado: cliente y orden comparten vuelo para que
/// el cascarón y la página los lleven por el mismo carril sin tener que saber de qué tipo
/// son. Solo uno de los dos está presente, que es también la única forma de saber a cuál
/// ir cuando el usuario lo elige.
/// </summary>
public sealed record ResultadoBusqueda(
    string Grupo,
    string Glyph,
    string Titulo,
    string Subtitulo,
    Cliente? Cliente,
    Dispositivo? Dispositivo);

/// <summary>
/// La caja de la parte de arriba del cascarón: busca por nombre de cliente, marca o modelo.
///
/// Carga la lista entera de clientes y la de ordenes una sola vez y luego filtra en memoria
/// con un tiempo de espera de un cuarto de segundo. Por red habria que mandar una peticion por tecla:
/// el cliente suele teclear rapido y cada letra verian dos o tres peticiones encimadas que
/// devolverian en cualquier orden.
/// </summary>
public sealed partial class BusquedaGlobalViewModel : ObservableObject
{
    private readonly ClienteRepository _clientes;
    private readonly DispositivoRepository _dispositivos;
    private List<Cliente> _cacheClientes = new();
    private List<Dispositivo> _cacheDispositivos = new();
    private DateTime _cacheDesde = DateTime.MinValue;

    // No aparecerá alguien nuevo en esa ventana sin el campo de busqueda cerrarse antes.
    private static readonly TimeSpan VidaCache = TimeSpan.FromSeconds(60);

    // El convertidor de estados ya traduce el código a su etiqueta; una instancia suya basta
    // para consultarla.
    private static readonly EstadoDispositivoLabelConverter Estados = new();

    // Cuantos resultados por grupo se enseñan antes de pedirle al equipo que afine. Un listado
    // sin tope obligaba a desplazarse para llegar a algo que vive a tres pulsaciones del teclado.
    private const int MaxPorGrupo = 6;

    [ObservableProperty]
    private string _texto = string.Empty;

    [ObservableProperty]
    private bool _mostrandoResultados;

    [ObservableProperty]
    private bool _buscando;

    /// <summary>
    /// Cuando llegan mas resultados de los que se enseñan, o ninguno, el panel lo dice en vez de
    /// quedarse callado: que el usuario no crea que la busqueda no funciona.
    /// </summary>
    [ObservableProperty]
    private string? _aviso;

    public ObservableCollection<ResultadoBusqueda> Resultados { get; } = new();

    public event EventHandler<ResultadoBusqueda>? ResultadoElegido;

    public BusquedaGlobalViewModel(ClienteRepository clientes, DispositivoRepository dispositivos)
    {
        _clientes = clientes;
        _dispositivos = dispositivos;
        _espera = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        // Every keystroke restarts this timer, so a search only runs once typing has paused for
        // 250 ms.
        _espera.Tick += async (_, _) =>
        {
            // The timer is stopped before the await so that it fires once per pause instead of
            // repeating every 250 ms while the search is still running.
            _espera.Stop();
            await BuscarAsync();
        };
    }

    /// <summary>Deja la caja limpia para cuando se cierre el buscador sin haber elegido nada.</summary>
    public void Limpiar()
    {
        Texto = string.Empty;
        // This resets the cache age, so the next search reloads both lists instead of reusing data
        // that can be up to a minute old.
        _cacheDesde = DateTime.MinValue;
    }

    // Temporizador con el que se espera a que el usuario deje de teclear.
    private readonly DispatcherTimer _espera;

    private async Task BuscarAsync()
    {
        // The query is trimmed here and again after loading, so results are compared against the
        // same form of the text.
        var q = Texto.Trim();
        if (q.Length == 0) return;

        // El menú del usuario libera cada grupo: una cuenta que no puede ver clientes no debe
        // encontrarlos desde aquí.
        bool verClientes = Sesion.Puede("VER_CLIENTES");
        bool verOrdenes = Sesion.Puede("VER_ORDENES");

        try
        {
            // Los nombres van aparte: las ordenes solo llevan el id y sin el aparato no se sabe
            // de quien es la reparacion.
            if ((DateTime.UtcNow - _cacheDesde) > VidaCache)
            {
                // The busy flag is only raised when the lists are fetched; filtering the cached
                // lists is fast enough to run without it.
                Buscando = true;
                // Las dos listas se piden a la vez.
                var tClientes = verClientes ? _clientes.ListarAsync() : Task.FromResult(new List<Cliente>());
                // A group the user cannot see is never requested and is cached as an empty list.
                // Note that the cache does not record which permissions it was loaded with.
                var tOrdenes = verOrdenes ? _dispositivos.ListarAsync() : Task.FromResult(new List<Dispositivo>());
                await Task.WhenAll(tClientes, tOrdenes);
                // After WhenAll, Result returns without blocking. If either fetch faults, WhenAll
                // throws first, and the catch block below handles it.
                _cacheClientes = tClientes.Result;
                _cacheDispositivos = tOrdenes.Result;
                _cacheDesde = DateTime.UtcNow;
            }

            // Si el texto ha cambiado mientras se cargaba, este resultado llega viejo.
            if (Texto.Trim() != q) return;

            // Clients without an Id are skipped so the dictionary keys are never null. A repeated
            // Id would make ToDictionary throw, and that lands in the catch block.
            var nombres = _cacheClientes.Where(c => c.Id is not null)
                                        .ToDictionary(c => c.Id!.Value, c => c.Nombre);

            // A null field never matches, so an order with no brand or serial simply isn't found
            // by that field.
            bool CoincideCampo(string? campo) => campo?.Contains(q, StringComparison.CurrentCultureIgnoreCase) ?? false;

            var clientes = verClientes
                ? _cacheClientes.Where(c => CoincideCampo(c.Nombre) || CoincideCampo(c.Telefono)).ToList()
                : new List<Cliente>();
            var ordenes = verOrdenes
                ? _cacheDispositivos.Where(d => CoincideCampo(d.NumeroOrden)
                    || CoincideCampo(d.Marca) || CoincideCampo(d.Modelo)
                    || CoincideCampo(d.ImeiSerie)
                    || CoincideCampo(nombres.GetValueOrDefault(d.ClienteId)))
                    .ToList()
                : new List<Dispositivo>();

            Resultados.Clear();
            foreach (var c in clientes.Take(MaxPorGrupo))
                Resultados.Add(new("Clientes", "\uE77B", c.Nombre,
                    string.IsNullOrWhiteSpace(c.Telefono) ? "Sin teléfono" : c.Telefono!, c, null));
            foreach (var d in ordenes.Take(MaxPorGrupo))
                Resultados.Add(new("Órdenes", "\uE8EA", $"{d.NumeroOrden} · {d.Marca} {d.Modelo}".Trim(),
                    nombres.GetValueOrDefault(d.ClienteId, "Cliente") + " · " + EstadoLegible(d.Estado), null, d));

            // This counts the hidden items from both groups. For example, 9 clients and 4 orders
            // give 3 + 0 = 3, so the notice reads "y 3 más".
            int ocultos = Math.Max(0, clientes.Count - MaxPorGrupo) + Math.Max(0, ordenes.Count - MaxPorGrupo);
            Aviso = Resultados.Count == 0 ? $"Sin resultados para “{q}”"
                  : ocultos > 0 ? $"y {ocultos} más: escribe más para afinar la búsqueda"
                  : null;
            MostrandoResultados = true;
        }
        catch (Exception ex)
        {
            Resultados.Clear();
            // On failure the panel stays open with the error message, so the search doesn't just
            // appear empty.
            Aviso = "No se pudo buscar: " + ex.Message;
            MostrandoResultados = true;
        }
        finally
        {
            // This runs on every path, including the early return for stale text, so the busy
            // indicator never stays on.
            Buscando = false;
        }
    }

    [RelayCommand]
    private void Elegir(ResultadoBusqueda? resultado)
    {
        if (resultado is null) return;
        // Lo que decide cómo usar el resultado lo escucha el cascarón; la búsqueda sólo avisa.
        MostrandoResultados = false;
        Texto = string.Empty;
        ResultadoElegido?.Invoke(this, resultado);
    }

    /// <summary>
    /// Elige el primer resultado de la lista, si hay alguno.
    /// </summary>
    public void ElegirPrimero()
    {
        if (Resultados.Count > 0) Elegir(Resultados[0]);
    }

    /// <summary>
    /// El estado guardado es un codigo interno ("ENTREGADO") pensado para filtrar; donde se
    /// muestra al tecnico tiene que leerse como el resto del cascarón.
    /// </summary>
    private static string EstadoLegible(string? estado) =>
        (string)Estados.Convert(estado, typeof(string), null!,
            System.Globalization.CultureInfo.CurrentCulture);

    partial void OnTextoChanged(string value)
    {
        // Any pending search is cancelled first, so emptying the box can't be followed by a late
        // search.
        _espera.Stop();
        // Vaciar la caja cierra el panel sin esperar al temporizador.
        if (string.IsNullOrWhiteSpace(value))
        {
            Resultados.Clear();
            MostrandoResultados = false;
            return;
        }
        _espera.Start();
    }
}
