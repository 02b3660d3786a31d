using System.Collections.ObjectModel;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelriVik.Core.Models;
using PelriVik.Core.Repositories;
using static PelriVik.Core.CuentasPorCobrar;
using PelriVik.Windows.App.Converters;
using PelriVik.Windows.App.Controls;
using PelriVik.Windows.App.Helpers;
using PelriVik.Windows.App.Services;
using PelriVik.Windows.App.Views;

namespace PelriVik.Windows.App.ViewModels;

/// <summary>Una fila del reporte de cuentas por cobrar.</summary>
public sealed class CuentaFila
{
    public required Cuenta Cuenta { get; init; }

    public string Cliente => Cuenta.Cliente.Nombre;
    public string Telefono => Cuenta.Cliente.Telefono;
    public double Deuda => Cuenta.Deuda;
    /// <summary>
    /// A missing date becomes -1, so sorting or binding on Dias puts undated accounts below every
    /// dated one.
    /// </summary>
    public int Dias => Cuenta.Dias ?? -1;
    public bool Moroso => Cuenta.Moroso;
    public IReadOnlyList<Cargo> Cargos => Cuenta.Cargos;
    public bool SinRegistro => Cuenta.SinRegistro;

    /// <summary>Teléfono para mostrar en la fila; si el cliente no está en el registro, se marca ("Sin registrar" si no hay teléfono).</summary>
    public string TelefonoTexto => !SinRegistro ? Telefono
        : string.IsNullOrWhiteSpace(Telefono) ? "Sin registrar" : Telefono + "  · sin registrar";

    /// <summary>True si esta cuenta trae deuda de Remisiones.</summary>
    public bool TieneRemisiones => Cuenta.DeudaRemisiones > 0.009;

    /// <summary>Aviso de la tarjeta: qué parte de esta deuda es de Remisiones y dónde se abonan.</summary>
    public string NotaRemisiones => Cuenta.SinRegistro
        ? "Cliente sin registrar: lo que debe son remisiones. Los abonos se registran en Negocio → Remisiones."
        : $"{MonedaMxConverter.Formatear(Cuenta.DeudaRemisiones)} son de remisiones: se abonan en Negocio → Remisiones; el resto se cobra en el perfil del cliente.";

    /// <summary>El tipo del cargo si solo hay uno; si hay varios, cuántos son.</summary>
    public string Concepto => Cuenta.Cargos.Count == 1
        ? Cuenta.Cargos[0].TipoTexto
        : $"{Cuenta.Cargos.Count} cargos";

    public string DesdeTexto => Cuenta.Desde is DateTime d ? $"Desde {d:dd/MM/yyyy}" : "Sin fecha";

    public string DiasTexto => Cuenta.Dias is int d
        ? (Moroso ? $"Moroso · {d} días" : $"{d} días")
        : "Sin fecha";

    /// <summary>Moroso = error; con 30 días o más = advertencia; si no, informativo.</summary>
    public TipoEstado DiasTipo => Moroso ? TipoEstado.Error
        : Cuenta.Dias.GetValueOrDefault() >= 30 ? TipoEstado.Warning : TipoEstado.Info;
}

/// <summary>
/// Cuentas por cobrar — solo consulta: a quiénes se les ha fiado, cuánto deben y quiénes
/// son morosos. Cobrar se hace en el perfil del cliente.
/// </summary>
public sealed partial class CuentasPorCobrarViewModel : ObservableObject
{
    private readonly ClienteRepository _clientes;
    private readonly DispositivoRepository _dispositivos;
    private readonly VentaRepository _ventas;
    private readonly EmpresaRepository _empresa;
    private readonly RemisionRepository _remisiones;
    private List<CuentaFila> _todas = new();
    private string _nombreEmpresa = string.Empty;

    public ObservableCollection<CuentaFila> Cuentas { get; } = new();

    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string? _errorMessage;

    /// <summary>Aviso aparte cuando no se pudieron leer las remisiones: el resto del reporte sigue valiendo.</summary>
    [ObservableProperty] private string? _avisoRemisiones;
    [ObservableProperty] private CuentaFila? _seleccionada;

    /// <summary>Búsqueda sobre el reporte: nombre del cliente, teléfono o descripción del cargo.</summary>
    [ObservableProperty] private string _searchText = string.Empty;

    /// <summary>Segmento del reporte: TODOS, MOROSOS o AL_CORRIENTE.</summary>
    [ObservableProperty] private string _filtro = "TODOS";

    // Resumen del encabezado: TODAS las cuentas (no el filtrado de la lista).
    [ObservableProperty] private double _totalPorCobrar;
    [ObservableProperty] private int _totalClientes;
    [ObservableProperty] private double _montoMorosos;
    [ObservableProperty] private int _totalMorosos;
    [ObservableProperty] private double _montoAlCorriente;

    public CuentasPorCobrarViewModel(ClienteRepository clientes, DispositivoRepository dispositivos, VentaRepository ventas, EmpresaRepository empresa, RemisionRepository remisiones)
    {
        _remisiones = remisiones;
        _clientes = clientes;
        _dispositivos = dispositivos;
        _ventas = ventas;
        _empresa = empresa;
    }

    /// <summary>Días que se muestran como límite para considerar moroso a un cliente.</summary>
    public int DiasMoroso => 60;

    /// <summary>"N clientes" con pluralización correcta para el resumen del encabezado.</summary>
    public string PieClientes => TotalClientes == 1 ? "1 cliente" : $"{TotalClientes} clientes";

    /// <summary>"N clientes · no darles crédito" — callout del resumen: morosos sin pluralizar mal.</summary>
    public string PieMorosos => TotalMorosos == 1 ? "1 cliente · no darle crédito" : $"{TotalMorosos} clientes · no darles crédito";

    partial void OnSearchTextChanged(string value) => Aplicar();
    partial void OnFiltroChanged(string value) => Aplicar();

    [RelayCommand]
    private void Filtrar(string? filtro) => Filtro = filtro ?? "TODOS";

    [RelayCommand]
    private async Task CargarAsync()
    {
        // Guards against a second load starting while one is running; IsBusy is cleared in finally
        // even when loading fails.
        if (IsBusy) return;
        IsBusy = true;
        ErrorMessage = null;

        try
        {
            var clientes = await _clientes.ListarAsync();
            var dispositivos = await _dispositivos.ListarAsync();
            var ventas = await _ventas.ListarConItemsAsync();

            // Las remisiones se suman a la deuda; si no se pueden leer, el reporte
            // sigue con ventas y dispositivos y avisa.
            IEnumerable<Remision>? remisiones = null;
            // The inner try keeps a failed remisiones read from aborting the whole load:
            // remisiones stays null, Calcular runs with ventas and dispositivos only, and the
            // warning stays on screen until a later load reads them.
            try { remisiones = await _remisiones.ListarAsync(); AvisoRemisiones = null; }
            catch { AvisoRemisiones = "Sin conexión: no se incluyen las remisiones. Se suman al volver la conexión."; }

            _todas = PelriVik.Core.CuentasPorCobrar.Calcular(clientes, dispositivos, ventas, remisiones: remisiones)
                .Select(c => new CuentaFila { Cuenta = c })
                .ToList();

            // Resumen sobre TODAS (los morosos globales), no sobre el filtrado de la lista.
            TotalPorCobrar = _todas.Sum(c => c.Deuda);
            TotalClientes = _todas.Count;
            TotalMorosos = _todas.Count(c => c.Moroso);
            MontoMorosos = _todas.Where(c => c.Moroso).Sum(c => c.Deuda);
            // Derived rather than summed again, so the two amounts always add up to the total; for
            // example 12,500 total with 4,000 overdue gives 8,500 current.
            MontoAlCorriente = TotalPorCobrar - MontoMorosos;
            // These are computed properties, so they are raised by hand after TotalClientes and
            // TotalMorosos change.
            OnPropertyChanged(nameof(PieClientes));
            OnPropertyChanged(nameof(PieMorosos));

            Aplicar();

            // Nombre de la empresa de la configuración, para los mensajes de WhatsApp.
            try { var empresaCfg = await _empresa.ObtenerConfigAsync(); _nombreEmpresa = empresaCfg?.Nombre ?? string.Empty; }
            catch { /* best-effort — los mensajes omiten el nombre si no se pudo leer */ }
        }
        catch (Exception ex)
        {
            ErrorMessage = $"No se pudieron cargar las cuentas por cobrar: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void Aplicar()
    {
        // Called on every SearchText or Filtro change and after each load, it rebuilds Cuentas
        // from _todas, so the header totals never depend on the current filter.
        var q = SearchText.Trim();
        // Se busca por nombre, por los dígitos del teléfono o por la descripción del cargo.
        var digitos = new string(q.Where(char.IsDigit).ToArray());
        Cuentas.Clear();
        // Filtro and search combine with AND. An empty query matches every row, so only the
        // segment filter applies. A query with no digits, such as "ana", never matches on phone.
        foreach (var c in _todas.Where(c =>
                     (Filtro != "MOROSOS" || c.Moroso) &&
                     (Filtro != "AL_CORRIENTE" || !c.Moroso) &&
                     (q.Length == 0
                      || c.Cliente.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                      || (digitos.Length > 0 && new string(c.Telefono.Where(char.IsDigit).ToArray()).Contains(digitos))
                      || c.Cargos.Any(g => g.Descripcion.Contains(q, StringComparison.CurrentCultureIgnoreCase)))))
        {
            Cuentas.Add(c);
        }
    }

    [RelayCommand]
    private void VerCliente(CuentaFila? fila)
    {
        if (fila is null) return;
        // If there is no main window or its DataContext is another type, main is null and the
        // command does nothing.
        var main = System.Windows.Application.Current?.MainWindow?.DataContext as MainWindowViewModel;

        // El cliente no está en el registro: no hay perfil que abrir.
        if (fila.Cuenta.SinRegistro)
        {
            main?.NavegarA("Remisiones"); // Los abonos a sus remisiones se registran en Remisiones.
            return;
        }

        main?.AbrirCliente(fila.Cuenta.Cliente);
    }

    /// <summary>Manda por WhatsApp un recordatorio de pago.</summary>
    [RelayCommand]
    private void Recordar(CuentaFila? fila)
    {
        if (fila is null) return;
        if (string.IsNullOrWhiteSpace(fila.Telefono))
        {
            Toast.Mostrar("Este cliente no tiene teléfono.", TipoToast.Info, 4);
            return;
        }

        // When the company name is blank or could not be read, the message says "con nosotros".
        var emp = string.IsNullOrWhiteSpace(_nombreEmpresa) ? "nosotros" : _nombreEmpresa;

        Compartir.WhatsApp(fila.Telefono, $"Hola {fila.Cliente}, te recordamos que tienes un saldo pendiente de {MonedaMxConverter.Formatear(fila.Deuda)} con {emp}. ¡Gracias!");
    }
}
