using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelriVik.Core.Models;
using PelriVik.Core.Repositories;
using PelriVik.Core.Respaldo;

namespace PelriVik.Windows.App.ViewModels;

public sealed partial class DispositivosViewModel : ObservableObject, IFormularioDialogo
{
    private static readonly string[] RolesTecnico = ["TECNICO", "ADMIN", "PROPIETARIO"];

    private static readonly string[] AccesoriosComunes = ["Funda", "Cargador", "Cable", "Audífonos", "SIM", "Memoria SD", "Caja", "Mica"];

    private readonly DispositivoRepository _repo;
    private readonly ClienteRepository _clienteRepo;
    private readonly CredencialRpcRepository _credenciales;
    private readonly UsuarioRepository _usuarioRepo;
    // Fábrica del detalle: el contenedor resuelve una VM nueva cada vez.
    private readonly Func<DispositivoDetalleViewModel> _crearDetalle;

    private readonly List<Dispositivo> _todos = [];
    private Dispositivo? _dispositivoEnEdicion;
    private bool _credencialCargada;
    // «Guardar y nota» guarda y, una vez cerrado el formulario, abre el
    // detalle y pulsa «Generar nota» ahí mismo.
    private bool _abrirNotaTrasGuardar;
    // El usuario eligió «Otro» en el combo de garantía, aunque los días
    // escritos coincidan con un plazo sugerido.
    private bool _garantiaOtro;

    public ObservableCollection<Dispositivo> Dispositivos { get; } = [];
    public ObservableCollection<Cliente> Clientes { get; } = [];
    public ObservableCollection<string> MarcasDisponibles { get; } = [];
    // Quiénes pueden atender una orden: los usuarios activos con rol técnico.
    public ObservableCollection<Opcion> TecnicosDisponibles { get; } = [];

    public ObservableCollection<AccesorioOpcion> AccesoriosOpciones { get; } =
        new(AccesoriosComunes.Select(a => new AccesorioOpcion(a)));

    // Opciones etiquetadas de cada combo y catálogo del formulario.
    public static IReadOnlyList<Opcion> EstadosDispositivoOpciones { get; } =
    [
        new("RECIBIDO", "Recibido"),
        new("DIAGNOSTICO", "Diagnóstico"),
        new("REPARANDO", "Reparando"),
        new("TERMINADO", "Terminado"),
        new("ENTREGADO", "Entregado"),
        new("SIN_REPARACION", "Sin reparación")
    ];

    // El filtro suma los grupos: «En proceso» agrupa los estados activos de
    // taller y «Todos» no filtra nada.
    public static IReadOnlyList<Opcion> EstadosFiltroOpciones { get; } =
        new[] { new Opcion(string.Empty, "Todos"), new Opcion("EN_PROCESO", "En proceso (diagnóstico + reparando)") }
            .Concat(EstadosDispositivoOpciones)
            .ToList();

    /// <summary>
    /// The tipo options come from the TipoEquipoOpcion catalog rather than a list here.
    /// </summary>
    public static IReadOnlyList<TipoEquipoOpcion> TiposDispositivoOpciones => TipoEquipoOpcion.Todas;

    public static IReadOnlyList<Opcion> OrdenOpciones { get; } =
    [
        new("FECHA_DESC", "Más reciente"),
        new("FECHA_ASC", "Más antiguo"),
        new("MARCA_AZ", "Marca A-Z")
    ];

    // Garantía externa con la que llega el equipo.
    public static IReadOnlyList<Opcion> TiposGarantiaOpciones { get; } =
    [
        new(string.Empty, "Sin garantía externa"),
        new("Garantía del fabricante", "Garantía del fabricante"),
        new("Garantía de reparación anterior", "Garantía de reparación anterior")
    ];

    public static IReadOnlyList<Opcion> TiposBloqueoOpciones { get; } =
    [
        new("NINGUNO", "Sin bloqueo"),
        new("PIN", "PIN"),
        new("CONTRASENA", "Contraseña"),
        new("PATRON", "Patrón")
    ];

    public static IReadOnlyList<string> DiasGarantiaSugeridos { get; } =
        new[] { "7", "15", "30", "60", "90", "180", "365" };

    // Garantía del servicio: el combo maneja sin garantía, los plazos
    // sugeridos y «Otro», que deja escribir los días.
    public static IReadOnlyList<Opcion> GarantiaOpciones { get; } =
    [
        new("0", "Sin garantía"),
        new("7", "7 días"),
        new("15", "15 días"),
        new("30", "30 días"),
        new("60", "60 días"),
        new("90", "90 días"),
        new("180", "6 meses"),
        new("365", "1 año"),
        new("OTRO", "Otro")
    ];

    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private string _filtroEstado = string.Empty;
    [ObservableProperty] private string _ordenSeleccionado = "FECHA_DESC";
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private bool _isBusy;
    // No se derivan de Dispositivos (filtrada): serían los KPIs del taller
    // según la búsqueda. Se calculan sobre _todos y solo cambian al recargar
    // o al guardar.
    [ObservableProperty] private int _totalDispositivos;
    [ObservableProperty] private int _porRevisar;
    [ObservableProperty] private int _enProceso;
    [ObservableProperty] private int _listos;
    [ObservableProperty] private bool _modoEdicion;
    [ObservableProperty] private bool _mostrandoFormulario;

    // Filtro por cliente: se activa al abrir el historial desde la card de un
    // cliente. null muestra los dispositivos de todos los clientes.
    [ObservableProperty] private long? _clienteIdFiltro;
    [ObservableProperty] private string? _nombreClienteFiltro;

    [ObservableProperty] private Cliente? _clienteSeleccionado;
    [ObservableProperty] private string _nuevoTipo = "CELULAR";
    [ObservableProperty] private string _nuevaMarca = string.Empty;
    [ObservableProperty] private string _nuevoModelo = string.Empty;
    [ObservableProperty] private string _nuevoImeiSerie = string.Empty;
    [ObservableProperty] private string _nuevaFallaReportada = string.Empty;
    // En alta es el estado inicial del proceso; al editar no se guarda desde
    // el formulario.
    [ObservableProperty] private string _nuevoEstado = "RECIBIDO";
    [ObservableProperty] private string _nuevoColor = string.Empty;
    [ObservableProperty] private string _nuevoEstadoFisicoInicial = string.Empty;
    [ObservableProperty] private string _nuevoTecnicoAsignado = string.Empty;
    [ObservableProperty] private string _nuevoCostoReparacion = "0";
    [ObservableProperty] private string _nuevoCostoMateriales = "0";
    [ObservableProperty] private string _nuevasObservaciones = string.Empty;
    [ObservableProperty] private bool _nuevoEsGarantia;
    [ObservableProperty] private string _nuevoGarantiaTipo = string.Empty;
    // El texto queda preparado por si el selector pasa a «Otro».
    [ObservableProperty] private string _nuevoDiasGarantia = "30";
    [ObservableProperty] private bool _nuevoSinGarantia = true;
    [ObservableProperty] private string _nuevoTiempoEstimadoHoras = "0";
    [ObservableProperty] private string _nuevoDesbloqueoRed = string.Empty;
    // Varios accesorios y notas internas privadas.
    [ObservableProperty] private string _nuevoAccesorioOtro = string.Empty;
    [ObservableProperty] private string _nuevasNotasInternas = string.Empty;
    [ObservableProperty] private string _nuevaCotizacionAproximada = string.Empty;
    [ObservableProperty] private DateTime? _nuevaFechaPrometida;
    [ObservableProperty] private DateTime? _nuevaFechaEstimadaEntrega;

    // Credenciales del equipo: PIN, contraseña o patrón de Android.
    [ObservableProperty] private string _nuevoTipoBloqueo = "NINGUNO";
    [ObservableProperty] private string _nuevoValorBloqueo = string.Empty;
    // Patrón tocado: las posiciones marcadas, en orden. Al guardar se
    // serializa como PATRON:0-1-2-5-8.
    public ObservableCollection<int> PatronIndices { get; } = [];

    public DispositivosViewModel(DispositivoRepository repo, ClienteRepository clienteRepo, CredencialRpcRepository credenciales, UsuarioRepository usuarioRepo, Func<DispositivoDetalleViewModel> crearDetalle)
    {
        _repo = repo;
        _clienteRepo = clienteRepo;
        _credenciales = credenciales;
        _usuarioRepo = usuarioRepo;
        _crearDetalle = crearDetalle;
    }

    /// <summary>
    /// Any change to search, state, order or client refilters in memory without touching the base.
    /// </summary>
    partial void OnSearchTextChanged(string value) => AplicarFiltro();
    partial void OnFiltroEstadoChanged(string value) => AplicarFiltro();
    partial void OnOrdenSeleccionadoChanged(string value) => AplicarFiltro();
    partial void OnClienteIdFiltroChanged(long? value) => AplicarFiltro();

    // El combo y el resumen de garantía dependen de los dos campos a la vez.
    partial void OnNuevoDiasGarantiaChanged(string value) => AvisarGarantia();
    partial void OnNuevoSinGarantiaChanged(bool value) => AvisarGarantia();

    public string GarantiaSeleccion
    {
        get
        {
            if (NuevoSinGarantia) return "0";
            // Unless "Otro" was chosen explicitly, a trimmed day count that matches a suggested
            // term selects that term; any other count shows as "OTRO". For example, "30" selects
            // "30", and "45" selects "OTRO".
            return !_garantiaOtro && DiasGarantiaSugeridos.Contains(NuevoDiasGarantia.Trim())
                ? NuevoDiasGarantia.Trim()
                : "OTRO";
        }
        set
        {
            if (value is null) return;
            if (value == "0")
            {
                _garantiaOtro = false;
                NuevoSinGarantia = true;
            }
            else if (value == "OTRO")
            {
                _garantiaOtro = true;
                NuevoSinGarantia = false;
                // Switching to "Otro" clears a suggested value so the user types a new count. If
                // the count was already custom, it stays.
                if (DiasGarantiaSugeridos.Contains(NuevoDiasGarantia.Trim())) NuevoDiasGarantia = string.Empty;
            }
            else
            {
                _garantiaOtro = false;
                NuevoSinGarantia = false;
                // The combo value doubles as the day count, because every suggested option's value
                // is its number of days.
                NuevoDiasGarantia = value;
            }
            // This raises the notifications again after setting the flag, since _garantiaOtro
            // alone does not fire any change.
            AvisarGarantia();
        }
    }

    /// <summary>
    /// "Otro" is the only case that enables the free day field.
    /// </summary>
    public bool GarantiaEsOtro => GarantiaSeleccion == "OTRO";

    public string GarantiaResumen
    {
        get
        {
            if (NuevoSinGarantia) return "La nota y el ticket no mencionarán garantía.";
            // Zero, negative or non-numeric text asks for the days instead of promising a
            // warranty.
            return int.TryParse(NuevoDiasGarantia.Trim(), out var dias) && dias > 0
                ? $"El cliente tendrá {dias} días de garantía; se imprime en la nota de recepción y en el ticket."
                : "Escribe cuántos días de garantía das.";
        }
    }

    private void AvisarGarantia()
    {
        OnPropertyChanged(nameof(GarantiaSeleccion));
        OnPropertyChanged(nameof(GarantiaEsOtro));
        OnPropertyChanged(nameof(GarantiaResumen));
    }

    public string TituloFormulario => ModoEdicion ? "Editar orden" : "Nueva orden de servicio";

    public void CerrarFormulario() => LimpiarFormulario();

    public bool BloqueoConTexto => NuevoTipoBloqueo is "PIN" or "CONTRASENA";

    public bool BloqueoConPatron => NuevoTipoBloqueo == "PATRON";

    /// <summary>
    /// Points are stored from 0 but shown from 1. For example, indices 0, 4, 8 display as "1 → 5 →
    /// 9".
    /// </summary>
    public string PatronTexto => PatronIndices.Count != 0
        ? "Orden: " + string.Join(" → ", PatronIndices.Select(i => i + 1))
        : "Haz clic en los puntos en el orden del patrón";

    public event EventHandler<Dispositivo>? DispositivoGuardado;
    public event EventHandler<DispositivoDetalleViewModel>? AbrirDetalleSolicitado;

    // Muestra los dispositivos de un cliente desde su detalle. El filtro se
    // mantiene en cada recarga mientras no se limpie.
    public async Task FiltrarPorClienteAsync(Cliente cliente)
    {
        if (cliente.Id is null) return;
        // The full list loads first. Setting ClienteIdFiltro last runs the filter, and by then the
        // client's name is already in place for the header.
        await CargarAsync();
        NombreClienteFiltro = cliente.Nombre;
        ClienteIdFiltro = cliente.Id;
    }

    [RelayCommand]
    private void LimpiarFiltros()
    {
        SearchText = string.Empty;
        FiltroEstado = string.Empty;
        AplicarFiltro();
    }

    // Recibe "" (TODOS), el prefijo "EN_PROCESO" o un estado concreto desde los
    // KPIs o los chips del encabezado.
    [RelayCommand]
    private void FiltrarPorEstado(string? estado) => FiltroEstado = estado ?? string.Empty;

    [RelayCommand]
    private void LimpiarFiltroCliente()
    {
        ClienteIdFiltro = null;
        NombreClienteFiltro = null;
    }

    [RelayCommand]
    private Task ExportarRespaldoAsync() => Services.RespaldoUi.ExportarAsync([ModuloRespaldo.Dispositivos], "Dispositivos");

    [RelayCommand]
    private async Task ImportarRespaldoAsync()
    {
        if (await Services.RespaldoUi.ImportarAsync([ModuloRespaldo.Dispositivos], false)) await CargarAsync();
    }

    [RelayCommand]
    private async Task CargarAsync()
    {
        // A load already in progress ignores the new request instead of reloading twice at once.
        if (IsBusy) return;
        IsBusy = true;
        ErrorMessage = null;

        try
        {
            var clientes = await _clienteRepo.ListarAsync();
            // Vaciar la lista suelta el cliente del formulario: se vuelve a elegir el mismo, o el de
            // la orden en edición si se abrió antes de que la lista lo tuviera.
            var elegido = ClienteSeleccionado?.Id ?? _dispositivoEnEdicion?.ClienteId;
            Clientes.Clear();
            foreach (var c in clientes) Clientes.Add(c);
            ClienteSeleccionado = Clientes.FirstOrDefault(c => elegido != null && c.Id == elegido);

            // Technicians load before the orders, and a failure here is swallowed, so the list
            // still loads.
            await CargarTecnicosAsync();

            var lista = await _repo.ListarAsync();
            _todos.Clear();
            _todos.AddRange(lista);
            RecalcularEstadisticas();
            AplicarFiltro();
            ActualizarMarcasDisponibles();
        }
        catch (Exception ex)
        {
            ErrorMessage = "No se pudo cargar la lista de dispositivos: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    // Filtro local sobre _todos: carga la lista completa una sola vez y la
    // búsqueda responde sin competir con escrituras en la base.
    private void AplicarFiltro()
    {
        IEnumerable<Dispositivo> filtrada = _todos;

        if (ClienteIdFiltro is long clienteId)
            filtrada = filtrada.Where(d => d.ClienteId == clienteId);

        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            var texto = SearchText.Trim();
            filtrada = filtrada.Where(d =>
                d.NumeroOrden.Contains(texto, StringComparison.OrdinalIgnoreCase) ||
                d.Marca.Contains(texto, StringComparison.OrdinalIgnoreCase) ||
                d.Modelo.Contains(texto, StringComparison.OrdinalIgnoreCase) ||
                (d.CodigoSeguimiento?.Contains(texto, StringComparison.OrdinalIgnoreCase) ?? false));
        }

        if (!string.IsNullOrEmpty(FiltroEstado))
        {
            filtrada = FiltroEstado == "EN_PROCESO"
                ? filtrada.Where(d => d.Estado is "DIAGNOSTICO" or "REPARANDO")
                : filtrada.Where(d => d.Estado == FiltroEstado);
        }

        // El orden se aplica aquí, no en el SQL: el repositorio trae la lista
        // completa de un golpe y ordenar en memoria evita una consulta por
        // cada cambio del desplegable.
        IOrderedEnumerable<Dispositivo> ordenada = OrdenSeleccionado switch
        {
            "FECHA_ASC" => filtrada.OrderBy(d => d.FechaIngreso, StringComparer.Ordinal),
            "MARCA_AZ" => filtrada.OrderBy(d => d.Marca, StringComparer.OrdinalIgnoreCase),
            _ => filtrada.OrderByDescending(d => d.FechaIngreso, StringComparer.Ordinal)
        };
        filtrada = ordenada;

        Dispositivos.Clear();
        foreach (var d in filtrada) Dispositivos.Add(d);
    }

    // Sobre todos los dispositivos, no sobre la vista filtrada: los KPIs son
    // el resumen del taller, no el eco de la búsqueda.
    private void RecalcularEstadisticas()
    {
        TotalDispositivos = _todos.Count;
        PorRevisar = _todos.Count(d => d.Estado == "RECIBIDO");
        EnProceso = _todos.Count(d => d.Estado is "DIAGNOSTICO" or "REPARANDO");
        Listos = _todos.Count(d => d.Estado == "TERMINADO");
    }

    private void ActualizarMarcasDisponibles()
    {
        var marcas = _todos
            .Select(d => d.Marca)
            .Where(m => !string.IsNullOrWhiteSpace(m))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(m => m, StringComparer.OrdinalIgnoreCase);

        MarcasDisponibles.Clear();
        foreach (var m in marcas) MarcasDisponibles.Add(m);
    }

    // Sustituye el dispositivo cambiado en la lista, para que nunca queden
    // dos tarjetas de la misma orden y los KPIs sigan al día sin recargar de
    // la base.
    private void Reemplazar(Dispositivo actualizado)
    {
        var indice = _todos.FindIndex(d => d.Id == actualizado.Id);
        // An order that is not in the list is appended, as happens when it was just created.
        if (indice >= 0) _todos[indice] = actualizado;
        else _todos.Add(actualizado);

        RecalcularEstadisticas();
        AplicarFiltro();
    }

    // Dispositivos siempre se abre el detalle (el botón «Editar» es el que
    // pasa por EditarDispositivoCommand, con su permiso propio).
    [RelayCommand]
    private void AbrirDetalle(Dispositivo dispositivo) => AbrirDetalleDe(dispositivo, false);

    private void AbrirDetalleDe(Dispositivo dispositivo, bool generarNota)
    {
        var detalle = PrepararDetalle(dispositivo, generarNota);
        if (detalle is not null)
            AbrirDetalleSolicitado?.Invoke(this, detalle);
    }

    // Prepara el detalle y deja la carga en marcha, sin avisar al contenedor.
    public DispositivoDetalleViewModel? PrepararDetalle(Dispositivo dispositivo, bool generarNota = false)
    {
        // A device without an id has no detail to load, so null is returned and nothing opens.
        if (dispositivo?.Id is not long id) return null;

        var detalle = _crearDetalle();
        // Changes made from the detail replace the card in place and refresh the KPIs.
        detalle.DispositivoCambiado += (_, d) => Reemplazar(d);
        detalle.DispositivoEliminado += (_, d) =>
        {
            _todos.RemoveAll(x => x.Id == d.Id);
            RecalcularEstadisticas();
            AplicarFiltro();
        };
        // El botón «Editar» del detalle abre el formulario de la card.
        detalle.EditarSolicitado += (_, d) => EditarDispositivoCommand.Execute(d);
        // Cuando la orden se guarda desde el formulario, el detalle ya
        // abierto se recarga para no enseñar el estado de antes.
        EventHandler<Dispositivo> recargar = async (_, d) =>
        {
            // Only the detail showing this same order reloads. Other open details ignore the save.
            if (d.Id == detalle.Dispositivo.Id)
                await detalle.CargarAsync(d.Id.Value);
        };
        DispositivoGuardado += recargar;
        // The handler is unsubscribed when the detail closes. Otherwise every detail ever opened
        // would keep reloading on each save.
        detalle.Cerrado += (_, _) => DispositivoGuardado -= recargar;

        // Sin await: el modal de detalle se abre enseguida y el contenido se
        // rellena al terminar la carga.
        _ = CargarDetalleAsync(detalle, id, generarNota);
        return detalle;
    }

    private static async Task CargarDetalleAsync(DispositivoDetalleViewModel detalle, long id, bool generarNota)
    {
        await detalle.CargarAsync(id);
        // The note is generated only after the load finishes, so it is built from the loaded
        // order.
        if (generarNota) await detalle.CompartirNotaCommand.ExecuteAsync(null);
    }

    [RelayCommand]
    private async Task EditarDispositivoAsync(Dispositivo dispositivo)
    {
        // The permission check runs before anything else. Without it, the form is never filled.
        if (!Services.Sesion.Exigir("EDITAR_ORDENES")) return;
        if (dispositivo is null) return;
        // A delivered order cannot be edited here. It must first change state from the detail.
        if (dispositivo.Estado == "ENTREGADO")
        {
            ErrorMessage = "La orden ya fue entregada: cambia su estado desde el detalle para poder editarla.";
            return;
        }
        _dispositivoEnEdicion = dispositivo;
        _credencialCargada = false;
        ClienteSeleccionado = Clientes.FirstOrDefault(c => c.Id == dispositivo.ClienteId);
        NuevoTipo = dispositivo.Tipo;
        NuevaMarca = dispositivo.Marca;
        NuevoModelo = dispositivo.Modelo;
        NuevoImeiSerie = dispositivo.ImeiSerie;
        NuevaFallaReportada = dispositivo.FallaReportada;
        NuevoEstado = dispositivo.Estado;
        NuevoColor = dispositivo.Color;
        NuevoEstadoFisicoInicial = dispositivo.EstadoFisicoInicial;
        NuevoTecnicoAsignado = dispositivo.TecnicoAsignado;
        NuevoCostoReparacion = dispositivo.CostoReparacion.ToString(CultureInfo.InvariantCulture);
        NuevoCostoMateriales = dispositivo.CostoMateriales.ToString(CultureInfo.InvariantCulture);
        NuevasObservaciones = dispositivo.Observaciones;
        NuevoEsGarantia = dispositivo.EsGarantia;
        NuevoGarantiaTipo = dispositivo.GarantiaTipo;
        // Zero or negative stored days mean no warranty. The text field then falls back to "30",
        // ready in case the user picks a term.
        NuevoSinGarantia = dispositivo.DiasGarantia <= 0;
        NuevoDiasGarantia = dispositivo.DiasGarantia > 0
            ? dispositivo.DiasGarantia.ToString(CultureInfo.InvariantCulture)
            : "30";
        // The flag is recomputed from the stored days. A saved 45 opens as "Otro", while a saved
        // 30 opens as the "30 días" option.
        _garantiaOtro = dispositivo.DiasGarantia > 0 && !DiasGarantiaSugeridos.Contains(NuevoDiasGarantia);
        AvisarGarantia();
        NuevoTiempoEstimadoHoras = dispositivo.TiempoEstimadoHoras.ToString(CultureInfo.InvariantCulture);
        NuevoDesbloqueoRed = dispositivo.DesbloqueoRed;
        // Se carga la fecha prometida para que la nota la mantenga.
        NuevaFechaPrometida = ParsearFecha(dispositivo.FechaPrometida);
        CargarAccesorios(dispositivo.ListaAccesorios);
        NuevasNotasInternas = dispositivo.NotasInternas;
        NuevaCotizacionAproximada = dispositivo.CotizacionAproximada;
        NuevaFechaEstimadaEntrega = ParsearFecha(dispositivo.FechaEstimadaEntrega);
        // The lock fields start empty and are filled only when the asynchronous read below
        // completes.
        NuevoTipoBloqueo = "NINGUNO";
        NuevoValorBloqueo = string.Empty;
        LimpiarPatron();
        ModoEdicion = true;
        ErrorMessage = null;
        MostrandoFormulario = true;

        // Las credenciales se cargan solo al editar.
        if (dispositivo.Id is long idEquipo)
        {
            try
            {
                var credencial = await _credenciales.ObtenerAsync(idEquipo);
                // Si el formulario se cerró o pasó a otra orden mientras se
                // leía, no se toca.
                if (_dispositivoEnEdicion == dispositivo) _credencialCargada = true;
                // The result is applied under the same check, so one order's lock never lands in
                // another order's fields.
                if (credencial is (var tipo, var valor) && _dispositivoEnEdicion == dispositivo)
                {
                    NuevoTipoBloqueo = tipo;
                    if (tipo == "PATRON")
                    {
                        // The stored value looks like "PATRON:0-1-2-5-8". The prefix is stripped
                        // and each number becomes a point; pieces that do not parse are skipped.
                        foreach (var punto in valor.Replace("PATRON:", string.Empty).Split('-', StringSplitOptions.RemoveEmptyEntries))
                            if (int.TryParse(punto, out var i)) PatronIndices.Add(i);
                        OnPropertyChanged(nameof(PatronTexto));
                    }
                    else
                    {
                        NuevoValorBloqueo = valor;
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorMessage = "No se pudo leer el bloqueo del equipo: " + ex.Message;
            }
        }
    }

    // Los usuarios activos que pueden atender una orden, por rol y nombre.
    // Si falla, la lista queda como está.
    private async Task CargarTecnicosAsync()
    {
        try
        {
            var lista = (await _usuarioRepo.ListarAsync())
                .Where(u => u.Activo && RolesTecnico.Contains(u.Rol))
                .OrderBy(u => Array.IndexOf(RolesTecnico, u.Rol))
                .ThenBy(u => u.Nombre)
                .Select(u => (Nombre: (u.Nombre + " " + u.Apellido).Trim(), u.Rol))
                .Where(t => t.Nombre.Length > 0)
                .Select(t => new Opcion(t.Nombre, t.Nombre + " — " + UsuariosViewModel.EtiquetaRol(t.Rol)));
            TecnicosDisponibles.Clear();
            foreach (var t in lista) TecnicosDisponibles.Add(t);
        }
        catch
        {
            // Sin red se conserva la lista anterior.
        }
    }

    [RelayCommand]
    private void NuevoRegistro()
    {
        if (!Services.Sesion.Exigir("CREAR_ORDENES")) return;
        LimpiarFormulario();
        // A new order suggests the first technician in the list, or none if the list is empty.
        NuevoTecnicoAsignado = TecnicosDisponibles.FirstOrDefault()?.Valor ?? string.Empty;
        // When the view is filtered by client, the new order starts with that client.
        if (ClienteIdFiltro is long clienteId)
            ClienteSeleccionado = Clientes.FirstOrDefault(c => c.Id == clienteId);
        ErrorMessage = null;
        MostrandoFormulario = true;
    }

    [RelayCommand]
    private void CancelarEdicion()
    {
        LimpiarFormulario();
    }

    private void LimpiarFormulario()
    {
        _dispositivoEnEdicion = null;
        ModoEdicion = false;
        MostrandoFormulario = false;
        ClienteSeleccionado = null;
        NuevoTipo = "CELULAR";
        NuevaMarca = string.Empty;
        NuevoModelo = string.Empty;
        NuevoImeiSerie = string.Empty;
        NuevaFallaReportada = string.Empty;
        NuevoEstado = "RECIBIDO";
        NuevoColor = string.Empty;
        NuevoEstadoFisicoInicial = string.Empty;
        NuevoTecnicoAsignado = string.Empty;
        NuevoCostoReparacion = "0";
        NuevoCostoMateriales = "0";
        NuevasObservaciones = string.Empty;
        NuevoEsGarantia = false;
        NuevoGarantiaTipo = string.Empty;
        NuevoSinGarantia = true;
        NuevoDiasGarantia = "30";
        _garantiaOtro = false;
        AvisarGarantia();
        NuevoTiempoEstimadoHoras = "0";
        NuevoDesbloqueoRed = string.Empty;
        NuevaFechaPrometida = null;
        CargarAccesorios(string.Empty);
        NuevasNotasInternas = string.Empty;
        NuevaCotizacionAproximada = string.Empty;
        NuevaFechaEstimadaEntrega = null;
        NuevoTipoBloqueo = "NINGUNO";
        NuevoValorBloqueo = string.Empty;
        LimpiarPatron();
    }

    /// <summary>
    /// The text is read as UTC and shown in local time. "2024-05-10T18:00:00Z" reads as 12:00 on
    /// the same day in UTC−6. Null, empty or unparseable text gives null.
    /// </summary>
    private static DateTime? ParsearFecha(string? valor) =>
        DateTime.TryParse(valor, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var f) ? f.ToLocalTime() : null;

    // Mediodía del día elegido en la zona del taller, persistido en UTC: un
    // DatePicker a medianoche local enviado tal cual se devuelve al día
    // anterior en las tiendas con huso horario positivo.
    private static string? AIso(DateTime? fecha) => fecha is DateTime f
        ? DateTime.SpecifyKind(f.Date.AddHours(12), DateTimeKind.Local)
            .ToUniversalTime()
            .ToString("o", CultureInfo.InvariantCulture)
        : null;

    /// <summary>
    /// Commas become dots, so "12,5" is 12.5. Any text that still does not parse counts as 0.
    /// </summary>
    private static double ParsearDouble(string valor) =>
        double.TryParse(valor.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var n) ? n : 0;

    /// <summary>
    /// Text that does not parse as an integer counts as 0. Callers treat 0 as "no value", for
    /// example for days of warranty.
    /// </summary>
    private static int ParsearEntero(string valor) =>
        int.TryParse(valor, NumberStyles.Any, CultureInfo.InvariantCulture, out var n) ? n : 0;

    // Guarda el formulario y abre el detalle de la orden para imprimir la
    // nota. GuardarAsync ya sale por su camino de error si falla, y
    // _abrirNotaTrasGuardar se reinicia para que un guardado posterior no
    // reabra el detalle por sorpresa.
    [RelayCommand]
    private async Task GuardarYNotaAsync()
    {
        _abrirNotaTrasGuardar = true;
        await GuardarAsync();
        _abrirNotaTrasGuardar = false;
    }

    [RelayCommand]
    private async Task GuardarAsync()
    {
        if (IsBusy) return;
        if (ClienteSeleccionado?.Id is null || string.IsNullOrWhiteSpace(NuevaMarca) || string.IsNullOrWhiteSpace(NuevoModelo) || string.IsNullOrWhiteSpace(NuevaFallaReportada))
        {
            ErrorMessage = "Cliente, marca, modelo y falla reportada son obligatorios.";
            return;
        }
        // «Otro» exige escribir los días; vacío o cero no admite guardar.
        if (!NuevoSinGarantia && ParsearEntero(NuevoDiasGarantia) <= 0)
        {
            ErrorMessage = "Escribe cuántos días de garantía das, o elige «Sin garantía».";
            return;
        }

        IsBusy = true;
        ErrorMessage = null;
        // The order being edited is captured now. The error message and the create-or-update
        // choice then use the value from the start of the save, even if the form changes while it
        // awaits.
        var enEdicion = _dispositivoEnEdicion;

        try
        {
            var dispositivo = enEdicion ?? new Dispositivo();
            dispositivo.ClienteId = ClienteSeleccionado.Id.Value;
            dispositivo.Tipo = NuevoTipo;
            dispositivo.Marca = NuevaMarca.Trim();
            dispositivo.Modelo = NuevoModelo.Trim();
            dispositivo.ImeiSerie = NuevoImeiSerie.Trim();
            dispositivo.FallaReportada = NuevaFallaReportada.Trim();
            dispositivo.Color = NuevoColor.Trim();
            dispositivo.EstadoFisicoInicial = NuevoEstadoFisicoInicial.Trim();
            dispositivo.TecnicoAsignado = NuevoTecnicoAsignado.Trim();
            dispositivo.CostoReparacion = ParsearDouble(NuevoCostoReparacion);
            dispositivo.CostoMateriales = ParsearDouble(NuevoCostoMateriales);
            dispositivo.Observaciones = NuevasObservaciones.Trim();
            dispositivo.EsGarantia = NuevoEsGarantia;
            dispositivo.GarantiaTipo = NuevoGarantiaTipo.Trim();
            // Negative days are stored as 0. A non-numeric value was already rejected above, so in
            // practice only positive counts reach here.
            dispositivo.DiasGarantia = NuevoSinGarantia ? 0 : Math.Max(0, ParsearEntero(NuevoDiasGarantia));
            dispositivo.TiempoEstimadoHoras = ParsearEntero(NuevoTiempoEstimadoHoras);
            dispositivo.DesbloqueoRed = NuevoDesbloqueoRed.Trim();
            dispositivo.FechaPrometida = AIso(NuevaFechaPrometida);
            dispositivo.ListaAccesorios = ListaAccesorios();
            dispositivo.NotasInternas = NuevasNotasInternas.Trim();
            dispositivo.CotizacionAproximada = NuevaCotizacionAproximada.Trim();
            dispositivo.FechaEstimadaEntrega = AIso(NuevaFechaEstimadaEntrega);

            var valorBloqueo = ValorBloqueo();
            var conCredencial = NuevoTipoBloqueo != "NINGUNO" && valorBloqueo.Length > 0;
            // For an existing order the lock is written before the device update. A new order has
            // no id yet, so its lock waits until after creation.
            if (enEdicion is not null && dispositivo.Id is long idEquipo)
            {
                if (conCredencial) await _credenciales.GuardarAsync(idEquipo, NuevoTipoBloqueo, valorBloqueo);
                else if (_credencialCargada) await _credenciales.EliminarAsync(idEquipo); // Se quitó el bloqueo.
            }

            Dispositivo guardado;
            if (enEdicion is null)
            {
                // The initial state is taken from the form only on creation. An update keeps
                // whatever state the device object already had.
                dispositivo.Estado = NuevoEstado;
                guardado = await _repo.CrearAsync(dispositivo);
            }
            else
            {
                guardado = await _repo.ActualizarAsync(dispositivo);
            }

            // A technician name made only of spaces is not registered as an assignment.
            if (guardado.Id is long idGuardado && guardado.TecnicoAsignado.Trim().Length > 0)
                Services.AvisosAsignacion.RegistrarPropia(idGuardado, guardado.TecnicoAsignado);

            // Si se está creando un equipo nuevo y trae credenciales, ahora que conocemos su id.
            string? errorBloqueo = null;
            if (enEdicion is null && conCredencial)
            {
                try
                {
                    await _credenciales.GuardarAsync(guardado.Id!.Value, NuevoTipoBloqueo, valorBloqueo);
                }
                catch (Exception ex)
                {
                    // La orden ya existe: se avisa sin dejar el formulario abierto para otra alta.
                    errorBloqueo = "La orden se creó, pero no se pudo guardar el bloqueo del equipo: " + ex.Message;
                }
            }

            // This is computed before LimpiarFormulario. Only a new order opens the note; editing
            // through "Guardar y nota" just saves.
            var abrirNota = _abrirNotaTrasGuardar && enEdicion is null;

            // The form is cleared first, so the detail opened afterwards does not sit on top of
            // the still-open form.
            LimpiarFormulario();
            Reemplazar(guardado);
            ActualizarMarcasDisponibles();
            DispositivoGuardado?.Invoke(this, guardado);
            if (errorBloqueo is not null) ErrorMessage = errorBloqueo;

            if (abrirNota) AbrirDetalleDe(guardado, true);
        }
        catch (Exception ex)
        {
            ErrorMessage = enEdicion is null
                ? "No se pudo crear la orden: " + ex.Message
                : "No se pudo actualizar la orden: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task EliminarAsync(Dispositivo dispositivo)
    {
        if (!Services.Sesion.Exigir("ELIMINAR_ORDENES")) return;
        if (IsBusy || dispositivo is null) return;

        IsBusy = true;
        ErrorMessage = null;

        try
        {
            await _repo.EliminarAsync(dispositivo);
            // Removal is by reference, so the card must be the same instance held in _todos.
            _todos.Remove(dispositivo);
            Dispositivos.Remove(dispositivo);
            RecalcularEstadisticas();
        }
        catch (Exception ex)
        {
            ErrorMessage = "No se pudo eliminar el dispositivo: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    // Los puntos del patrón se numeran del 0 al 8 y se marcan en el orden en
    // que se recorren.
    [RelayCommand]
    private void MarcarPuntoPatron(string? indice)
    {
        // A point that is already marked is ignored, because a pattern does not pass through the
        // same point twice.
        if (int.TryParse(indice, out var i) && !PatronIndices.Contains(i))
        {
            PatronIndices.Add(i);
            OnPropertyChanged(nameof(PatronTexto));
            OnPropertyChanged(nameof(PatronIndices));
        }
    }

    [RelayCommand]
    private void LimpiarPatron()
    {
        PatronIndices.Clear();
        OnPropertyChanged(nameof(PatronTexto));
        OnPropertyChanged(nameof(PatronIndices));
    }

    private string ValorBloqueo() => NuevoTipoBloqueo switch
    {
        "PATRON" => PatronIndices.Count > 0 ? "PATRON:" + string.Join('-', PatronIndices) : string.Empty,
        "NINGUNO" => string.Empty,
        _ => NuevoValorBloqueo.Trim()
    };

    // Accesorios marcados + texto libre del «Otro», en ;.
    private string ListaAccesorios()
    {
        var lista = AccesoriosOpciones.Where(a => a.Seleccionado).Select(a => a.Nombre).ToList();
        if (!string.IsNullOrWhiteSpace(NuevoAccesorioOtro)) lista.Add("Otro: " + NuevoAccesorioOtro.Trim());
        // An empty selection with no "Otro" text saves an empty string.
        return string.Join(';', lista);
    }

    // Inverso de ListaAccesorios: se usa al cargar el dispositivo y lo que no
    // está en el catálogo acaba en «Otro».
    private void CargarAccesorios(string lista)
    {
        List<string> guardados = [.. lista.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)];
        // Remove takes each catalog name out of the list and reports whether it was there, so only
        // the leftovers go to "Otro".
        foreach (var a in AccesoriosOpciones) a.Seleccionado = guardados.Remove(a.Nombre);
        // "Funda;Otro: Pluma;Llavero" loads as Funda checked and "Pluma, Llavero" in Otro. A bare
        // "Otro" entry is dropped.
        NuevoAccesorioOtro = string.Join(", ", guardados.Where(i => i != "Otro")
            .Select(i => i.StartsWith("Otro:", StringComparison.Ordinal) ? i["Otro:".Length..].Trim() : i)
            .Where(i => i.Length > 0));
    }

    partial void OnNuevoTipoBloqueoChanged(string value)
    {
        OnPropertyChanged(nameof(BloqueoConTexto));
        OnPropertyChanged(nameof(BloqueoConPatron));
    }
}
