using System.Text;
using PelriVik.Core.Auth;
using PelriVik.Core.Models;
using PelriVik.Core.Repositories;

namespace PelriVik.Core.Respaldo;

/// <summary>
/// <para>
/// Respaldo por módulo: del <b>vivo</b> al <b>archivo</b> y a la inversa. No restaura la
/// base entera; el cliente exporta los módulos que quiera, le manda ese archivo a otra
/// sucursal y allá lo importa.
/// </para>
/// <para>
/// La importación nunca es a ciegas: compara cada registro contra lo que ya hay, primero
/// por el <c>sync_id</c>, que es único y el mismo aquí y en la nube, y si no, por código o
/// por nombre. Al fusionar, lo que coincide se enlaza y se deja como está; lo demás se agrega.
/// </para>
/// </summary>
public sealed class ServicioRespaldo
{
    private readonly AuthService _auth;
    private readonly EmpresaRepository _empresa;
    private readonly ClienteRepository _clientes;
    private readonly DispositivoRepository _dispositivos;
    private readonly ProveedorRepository _proveedores;
    private readonly PiezaRepository _piezas;
    private readonly AccesorioRepository _accesorios;
    private readonly InsumoRepository _insumos;
    private readonly CompraRepository _compras;

    // Para no volver a leerlos: el mismo refaccionario puede traer cientos de compras.
    private List<Pieza>? _cachePiezas;
    private List<Accesorio>? _cacheAccesorios;
    private List<Insumo>? _cacheInsumos;

    public ServicioRespaldo(
        AuthService auth,
        EmpresaRepository empresa,
        ClienteRepository clientes,
        DispositivoRepository dispositivos,
        ProveedorRepository proveedores,
        PiezaRepository piezas,
        AccesorioRepository accesorios,
        InsumoRepository insumos,
        CompraRepository compras)
    {
        _auth = auth;
        _empresa = empresa;
        _clientes = clientes;
        _dispositivos = dispositivos;
        _proveedores = proveedores;
        _piezas = piezas;
        _accesorios = accesorios;
        _insumos = insumos;
        _compras = compras;
    }

    // ------------------------------------------------------------------
    // Exportar: del vivo al archivo
    // ------------------------------------------------------------------

    /// <summary>
    /// Arma el archivo con los módulos pedidos. Lo que haga falta para reconocer lo
    /// exportado (los clientes de los dispositivos, los proveedores y artículos de las
    /// compras) va también, acotado a lo que se usa.
    /// </summary>
    public async Task<(ArchivoRespaldo Archivo, List<string> Avisos)> ExportarAsync(
        IReadOnlyCollection<ModuloRespaldo> modulos,
        IProgress<string>? progreso = null)
    {
        var archivo = new ArchivoRespaldo
        {
            EmpresaId = await _auth.ObtenerEmpresaIdActualAsync(),
        };
        var avisos = new List<string>();

        // Only the business name is read here, and only as a label in the file. If that read fails
        // the backup still goes out, with an empty name and no warning.
        try { archivo.Negocio = (await _empresa.ObtenerConfigAsync())?.Nombre ?? string.Empty; }
        catch { /* el nombre es de adorno */ }

        // A set, so a module asked for twice is handled once. An empty request gives a file with
        // no modules and no records.
        var pide = new HashSet<ModuloRespaldo>(modulos);

        List<Cliente>? clientes = null;
        List<Proveedor>? proveedores = null;
        List<Pieza>? piezas = null;
        List<Accesorio>? accesorios = null;
        List<Insumo>? insumos = null;

        // Un módulo que no se puede leer no tira todo el respaldo: se queda fuera y se avisa.
        // Así el cliente se lleva lo que sí fue y sabe qué faltó.
        // Proveedores se lee también si se exportan refacciones: sin él no se sabe de
        // quién son las piezas.
        if (pide.Contains(ModuloRespaldo.Proveedores)
            || pide.Contains(ModuloRespaldo.Compras)
            || pide.Contains(ModuloRespaldo.Refacciones))
            proveedores = await LeerSiSePidioAsync(ModuloRespaldo.Proveedores, _proveedores.ListarAsync);

        // Clients are read even when only devices were asked for, because every device points at a
        // client and the import needs that client to attach the device to.
        if (pide.Contains(ModuloRespaldo.Clientes)
            || pide.Contains(ModuloRespaldo.Dispositivos))
            clientes = await LeerSiSePidioAsync(ModuloRespaldo.Clientes, _clientes.ListarAsync);

        // Parts, accessories and supplies are read for purchases too, so each purchase line can
        // name the item it bought. Without those records the other branch could only match the
        // item by the name on the line.
        if (pide.Contains(ModuloRespaldo.Refacciones)
            || pide.Contains(ModuloRespaldo.Compras))
            piezas = await LeerSiSePidioAsync(ModuloRespaldo.Refacciones, _piezas.ListarAsync);

        if (pide.Contains(ModuloRespaldo.Accesorios)
            || pide.Contains(ModuloRespaldo.Compras))
            accesorios = await LeerSiSePidioAsync(ModuloRespaldo.Accesorios, _accesorios.ListarAsync);

        if (pide.Contains(ModuloRespaldo.Insumos)
            || pide.Contains(ModuloRespaldo.Compras))
            insumos = await LeerSiSePidioAsync(ModuloRespaldo.Insumos, _insumos.ListarAsync);

        // Devices and purchases go straight into the file. Each one is marked as a module only if
        // its read worked. When the read fails, the module stays out of Modulos and the warning
        // tells the user why.
        if (pide.Contains(ModuloRespaldo.Dispositivos)
            && await LeerSiSePidioAsync(ModuloRespaldo.Dispositivos, _dispositivos.ListarAsync) is { } dispositivos)
        {
            archivo.Dispositivos = dispositivos;
            archivo.Modulos.Add(ModuloRespaldo.Dispositivos);
        }

        if (pide.Contains(ModuloRespaldo.Compras))
        {
            if (await LeerSiSePidioAsync(ModuloRespaldo.Compras, async () =>
            {
                // Todas de una vez: una consulta por compra eran cientos de viajes.
                var compras = await _compras.ListarAsync();
                var items = await _compras.ListarTodosLosItemsAsync();
                var porCompra = items.GroupBy(i => i.CompraId).ToDictionary(g => g.Key, g => g.ToList());

                // A purchase with no lines, or one with no Id, gets an empty list and never a null
                // one. The import loops over Items without checking for null.
                return compras.Select(c => new CompraRespaldo
                {
                    Compra = c,
                    Items = c.Id is { } id && porCompra.TryGetValue(id, out var its) ? its : [],
                }).ToList();
            }) is { } comprasRespaldo)
            {
                archivo.Compras = comprasRespaldo;
                archivo.Modulos.Add(ModuloRespaldo.Compras);
            }
        }

        // Cada catálogo lleva solo lo que va a servir. El de refacciones en especial es
        // enorme y casi todo ajeno: arrastrarlo entero pondría en riesgo la subida de un
        // archivo de respaldo por un límite del servidor, y dejaría al otro lado miles de
        // registros que nada menciona.
        if (clientes is not null)
        {
            if (pide.Contains(ModuloRespaldo.Clientes))
            {
                archivo.Clientes = clientes;
                archivo.Modulos.Add(ModuloRespaldo.Clientes);
            }
            else // solo los clientes de los dispositivos que van en el archivo
            {
                // This runs after devices were added to the file. If the device read failed,
                // Dispositivos is empty and no client is sent.
                var usados = archivo.Dispositivos.Select(d => d.ClienteId).ToHashSet();
                archivo.Clientes = clientes.Where(c => c.Id is { } id && usados.Contains(id)).ToList();
            }
        }

        if (proveedores is not null)
        {
            if (pide.Contains(ModuloRespaldo.Proveedores))
            {
                archivo.Proveedores = proveedores;
                archivo.Modulos.Add(ModuloRespaldo.Proveedores);
            }
            else
            {
                // Proveedor ids from purchases and, only when parts were asked for, from parts.
                // Null ids drop out at OfType. A part read just to name purchase items does not
                // pull in its supplier.
                var usados = archivo.Compras.Select(c => c.Compra.ProveedorId)
                    .Concat(pide.Contains(ModuloRespaldo.Refacciones) ? piezas?.Select(p => p.ProveedorId) ?? [] : [])
                    .OfType<long>()
                    .ToHashSet();
                archivo.Proveedores = proveedores.Where(p => p.Id is { } id && usados.Contains(id)).ToList();
            }
        }

        // This must come after the purchases are set. The three catalogs below are cut down to the
        // items these lines mention.
        var itemsComprados = archivo.Compras.SelectMany(c => c.Items).ToList();

        if (piezas is not null)
            archivo.Refacciones = Acotar(piezas, ModuloRespaldo.Refacciones, p => p.Id, itemsComprados.Select(i => i.PiezaId));

        if (accesorios is not null)
            archivo.Accesorios = Acotar(accesorios, ModuloRespaldo.Accesorios, a => a.Id, itemsComprados.Select(i => i.AccesorioId));

        if (insumos is not null)
            archivo.Insumos = Acotar(insumos, ModuloRespaldo.Insumos, i => i.Id, itemsComprados.Select(i => i.InsumoId));

        // Acotar and the branches above can add the same module more than once. This removes the
        // repeats and sorts by the enum's value, so the list comes out the same for the same
        // choice.
        archivo.Modulos = archivo.Modulos.Distinct().OrderBy(m => m).ToList();
        return (archivo, avisos);

        // Una lectura que no se puede hacer no tira todo el respaldo: se queda fuera y se
        // avisa, para que el cliente se lleve lo que sí fue y sepa qué le faltó.
        async Task<List<T>?> LeerSiSePidioAsync<T>(ModuloRespaldo modulo, Func<Task<List<T>>> leer)
        {
            progreso?.Report($"Leyendo {ArchivoRespaldo.Nombre(modulo).ToLowerInvariant()}…");
            try { return await leer(); }
            catch (Exception ex) { avisos.Add($"{ArchivoRespaldo.Nombre(modulo)}: no se pudo leer ({MensajeCorto(ex)})."); return null; }
        }

        // El catálogo entero si se pidió, o solo lo que mencionan las compras.
        List<T> Acotar<T>(List<T> todos, ModuloRespaldo modulo, Func<T, long?> id, IEnumerable<long?> referencias)
        {
            // A catalog asked for by name goes out whole and counts as a module. One read only for
            // purchases goes out trimmed and does not count, so on import it cannot be chosen as a
            // module of its own.
            if (pide.Contains(modulo)) { archivo.Modulos.Add(modulo); return todos; }
            var usados = referencias.OfType<long>().ToHashSet();
            return todos.Where(x => id(x) is { } i && usados.Contains(i)).ToList();
        }
    }

    // ------------------------------------------------------------------
    // Importar: del archivo al vivo
    // ------------------------------------------------------------------

    public async Task<List<ResultadoModulo>> ImportarAsync(
        ArchivoRespaldo archivo,
        IReadOnlyCollection<ModuloRespaldo> modulos,
        ModoImportacion modo,
        IProgress<string>? progreso = null)
    {
        // Only modules that were both asked for and actually in the file are imported. Asking for
        // a module the file lacks is quietly skipped and gets no result line.
        var importar = new HashSet<ModuloRespaldo>(modulos.Where(archivo.Modulos.Contains));
        var resultados = new List<ResultadoModulo>();

        // El caché es de esta corrida: de una importación a la otra el inventario cambia.
        _cachePiezas = null;
        _cacheAccesorios = null;
        _cacheInsumos = null;

        var empresaActual = await _auth.ObtenerEmpresaIdActualAsync();
        // An empty EmpresaId is never treated as the same company, even when the current one is
        // empty too. Pictures and paths are dropped in that case.
        var mismaEmpresa = !string.IsNullOrEmpty(archivo.EmpresaId) && archivo.EmpresaId == empresaActual;

        var ctx = new Contexto(archivo, modo, mismaEmpresa);

        foreach (var modulo in ArchivoRespaldo.Todos)
        {
            if (!importar.Contains(modulo)) continue;

            var r = new ResultadoModulo { Modulo = modulo };
            resultados.Add(r);

            try
            {
                // El orden no es capricho: cada módulo necesita que los anteriores ya estén
                // de este lado, para enlazarse a lo que reconozcan.
                // Quien no tiene nada que enlazar va antes: las compras son quien más
                // referencias necesita y, con diferencia, quien más tarda.
                switch (modulo)
                {
                    case ModuloRespaldo.Proveedores:
                        await ImportarProveedoresAsync(ctx, archivo.Proveedores, r, progreso);
                        break;
                    case ModuloRespaldo.Clientes:
                        await ImportarClientesAsync(ctx, archivo.Clientes, r, progreso);
                        break;
                    case ModuloRespaldo.Refacciones:
                        await ImportarPiezasAsync(ctx, r, progreso);
                        break;
                    case ModuloRespaldo.Accesorios:
                        await ImportarAccesoriosAsync(ctx, r, progreso);
                        break;
                    case ModuloRespaldo.Insumos:
                        await ImportarInsumosAsync(ctx, r, progreso);
                        break;
                    case ModuloRespaldo.Dispositivos:
                        await ImportarDispositivosAsync(ctx, r, progreso);
                        break;
                    case ModuloRespaldo.Compras:
                        await ImportarComprasAsync(ctx, r, progreso);
                        break;
                }
            }
            catch (Exception ex)
            {
                // A module that fails as a whole is logged on its own result. The loop then moves
                // on to the next module.
                r.Errores.Add($"No se pudo importar el módulo: {MensajeCorto(ex)}");
            }
        }

        return resultados;
    }

    // ------------------------------------------------------------------
    // Proveedores
    // ------------------------------------------------------------------

    private async Task ImportarProveedoresAsync(Contexto ctx, List<Proveedor> lista, ResultadoModulo r, IProgress<string>? progreso)
    {
        // ProveedoresLocales may already exist: ResolverProveedorAsync can build it first, and new
        // suppliers are added to it as they are created. ProveedoresExistentes is a snapshot taken
        // on first use. Records created in this run are kept out of it, so in Duplicar two
        // matching records from the file both get added.
        ctx.ProveedoresLocales ??= await _proveedores.ListarAsync();
        ctx.ProveedoresExistentes ??= [.. ctx.ProveedoresLocales];

        var n = 0;
        foreach (var origen in lista)
        {
            progreso?.Report($"Proveedores: {++n} de {lista.Count}");

            var existente = BuscarProveedor(ctx.ProveedoresExistentes, origen);
            if (existente is not null && ctx.Modo == ModoImportacion.Fusionar)
            {
                // The match is recorded even when nothing is written. Parts and purchases imported
                // later use the mapped local id to find the supplier.
                Mapear(ctx.Proveedores, origen.Id, existente.Id);
                r.Omitidos++;   // existentes intactos: fusionar completa, no machaca
                continue;
            }

            // En Duplicar, aunque coincida, se agrega otro.
            try
            {
                // This is reached both when nothing matched and in Duplicar mode. In Duplicar a
                // matching supplier is added again rather than topped up.
                var nuevo = await CrearProveedorAsync(ctx, origen);
                Mapear(ctx.Proveedores, origen.Id, nuevo.Id);
                r.Nuevos++;
            }
            catch (Exception ex)
            {
                r.Errores.Add($"{origen.Nombre}: {MensajeCorto(ex)}");
            }
        }
    }

    private async Task<Proveedor> CrearProveedorAsync(Contexto ctx, Proveedor origen)
    {
        var copia = Clonar(origen);

        // El logo de otra empresa (la ruta de su disco y su copia en la nube) no sirve
        // en este equipo: se descarta.
        if (!ctx.MismaEmpresa)
        {
            copia.LogoPath = null;
            copia.LogoUri = null;
        }

        var creado = await _proveedores.CrearAsync(copia, true);
        // Anything created is also added to the local list. A later supplier with the same sync_id
        // or name then finds it instead of creating a second copy.
        ctx.ProveedoresLocales!.Add(creado);
        return creado;
    }

    /// <summary>
    /// El local del proveedor al que apunta un identificador del archivo. Si todavía no
    /// está enlazado, lo busca entre los locales por sync_id o por nombre y, si no está,
    /// lo crea. Si el archivo no lo trae, queda sin proveedor.
    /// </summary>
    private async Task<long?> ResolverProveedorAsync(Contexto ctx, long? idArchivo)
    {
        // Unlike the import loop, this searches ProveedoresLocales, which includes suppliers
        // already created in this run. A reference from a part or a purchase therefore never adds
        // the same supplier twice.
        if (idArchivo is not long id) return null;
        if (ctx.Proveedores.TryGetValue(id, out var local)) return local;

        var origen = ctx.Archivo.Proveedores.FirstOrDefault(p => p.Id == id);
        if (origen is null) return null;   // el respaldo no lo traía: queda sin proveedor

        ctx.ProveedoresLocales ??= await _proveedores.ListarAsync();
        var encontrado = BuscarProveedor(ctx.ProveedoresLocales, origen) ?? await CrearProveedorAsync(ctx, origen);

        Mapear(ctx.Proveedores, id, encontrado.Id);
        return encontrado.Id;
    }

    /// <summary>
    /// sync_id wins, and the name is the fallback. Two suppliers whose names differ only in case,
    /// accents or spacing are taken as the same one.
    /// </summary>
    private static Proveedor? BuscarProveedor(List<Proveedor> locales, Proveedor origen) =>
        locales.FirstOrDefault(p => MismoSync(p.SyncId, origen.SyncId))
        ?? locales.FirstOrDefault(p => Clave(p.Nombre) == Clave(origen.Nombre));

    // ------------------------------------------------------------------
    // Clientes
    // ------------------------------------------------------------------

    private async Task ImportarClientesAsync(Contexto ctx, List<Cliente> lista, ResultadoModulo r, IProgress<string>? progreso)
    {
        // This works like suppliers: Existentes is the snapshot from the start, and Locales keeps
        // growing with clients created in this run.
        ctx.ClientesLocales ??= await _clientes.ListarAsync();
        ctx.ClientesExistentes ??= [.. ctx.ClientesLocales];

        var n = 0;
        foreach (var origen in lista)
        {
            progreso?.Report($"Clientes: {++n} de {lista.Count}");

            var existente = BuscarCliente(ctx.ClientesExistentes, origen);
            if (existente is not null && ctx.Modo == ModoImportacion.Fusionar)
            {
                Mapear(ctx.Clientes, origen.Id, existente.Id);
                r.Omitidos++;
                continue;
            }

            try
            {
                var nuevo = await CrearClienteAsync(ctx, origen);
                Mapear(ctx.Clientes, origen.Id, nuevo.Id);
                r.Nuevos++;
            }
            catch (Exception ex)
            {
                r.Errores.Add($"{origen.Nombre}: {MensajeCorto(ex)}");
            }
        }
    }

    private async Task<Cliente> CrearClienteAsync(Contexto ctx, Cliente origen)
    {
        var copia = Clonar(origen);

        // La foto de otra empresa apunta a un almacenamiento que no es de aquí: no se copia.
        if (!ctx.MismaEmpresa)
            copia.FotoUri = null;

        // La tarjeta debe ser única: si ya hay una en este refaccionario con el mismo código
        // —y no se reconoció como el mismo cliente, que ya se fusionó antes— se la quitamos.
        // El cliente entra igual; perderlo por una tarjeta repetida sería tonto.
        if (!string.IsNullOrEmpty(copia.TarjetaCodigo)
            && ctx.ClientesLocales!.Any(c => string.Equals(c.TarjetaCodigo, copia.TarjetaCodigo, StringComparison.OrdinalIgnoreCase)))
            copia.TarjetaCodigo = string.Empty;

        var creado = await _clientes.CrearAsync(copia, true);
        ctx.ClientesLocales!.Add(creado);
        return creado;
    }

    private async Task<long?> ResolverClienteAsync(Contexto ctx, long idArchivo)
    {
        // The same client can be resolved many times by different devices. The map makes sure it
        // is looked up and created only once.
        if (ctx.Clientes.TryGetValue(idArchivo, out var local)) return local;

        var origen = ctx.Archivo.Clientes.FirstOrDefault(c => c.Id == idArchivo);
        // If the file lacks the client, this returns null and the device is reported as an error
        // instead of being created.
        if (origen is null) return null;

        ctx.ClientesLocales ??= await _clientes.ListarAsync();
        var encontrado = BuscarCliente(ctx.ClientesLocales, origen) ?? await CrearClienteAsync(ctx, origen);

        Mapear(ctx.Clientes, idArchivo, encontrado.Id);
        return encontrado.Id;
    }

    private static Cliente? BuscarCliente(List<Cliente> locales, Cliente origen)
    {
        var porSync = locales.FirstOrDefault(c => MismoSync(c.SyncId, origen.SyncId));
        if (porSync is not null) return porSync;

        // Nombre y teléfono tienen que coincidir; sin teléfono, nombre y correo.
        var nombre = Clave(origen.Nombre);
        // Only the last ten digits are compared, so a number with a country prefix still matches.
        // Example: "+52 55 1234 5678" becomes "5512345678".
        var tel = Digitos(origen.Telefono);
        // With no phone in the file, a match needs the name and the email to agree. Two empty
        // emails count as equal, so a same-named client with no email matches.
        return locales.FirstOrDefault(c => Clave(c.Nombre) == nombre && (tel.Length == 0 ? Clave(c.Correo) == Clave(origen.Correo) : Digitos(c.Telefono) == tel));
    }

    // ------------------------------------------------------------------
    // Refacciones (refaccionario)
    // ------------------------------------------------------------------

    private async Task ImportarPiezasAsync(Contexto ctx, ResultadoModulo r, IProgress<string>? progreso)
    {
        // Locales grows with every part created here and feeds the check for duplicate codes.
        // Existentes stays the starting snapshot. So in this module a later file part whose code
        // matches an earlier new one is created again, with its code cleared, rather than merged.
        var locales = await _piezas.ListarAsync();
        var existentes = locales.ToList();

        var lista = ctx.Archivo.Refacciones;
        var n = 0;
        foreach (var origen in lista)
        {
            progreso?.Report($"Refacciones: {++n} de {lista.Count}");

            try
            {
                var existente = existentes.FirstOrDefault(p => MismoSync(p.SyncId, origen.SyncId))
                    ?? existentes.FirstOrDefault(p => MismoCodigo(p.CodigoPelrivik, origen.CodigoPelrivik))
                    ?? existentes.FirstOrDefault(p => Clave(p.Nombre) == Clave(origen.Nombre));
                if (existente is not null)
                {
                    // In both modes a matched part is only mapped and never cloned. Duplicar adds
                    // the stock in; Fusionar leaves it as it is.
                    Mapear(ctx.Piezas, origen.Id, existente.Id);

                    if (ctx.Modo == ModoImportacion.Duplicar && origen.StockActual > 0)
                    {
                        // En Duplicar el stock se suma a la pieza que ya existe.
                        var actualizado = await _piezas.RegistrarEntradaAsync(existente, origen.StockActual, existente.CostoUnitario, "Importado de respaldo");
                        // The record after the stock entry replaces the old one in both lists.
                        // Later lookups then see the new stock and not the old copy.
                        Reemplazar(locales, existente, actualizado);
                        Reemplazar(existentes, existente, actualizado);
                        r.StockSumado++;
                    }
                    else
                    {
                        r.Omitidos++;
                    }
                    continue;
                }

                var copia = Clonar(origen);
                // This can create a supplier even if the Proveedores module was not picked. It
                // happens when the file carries the supplier because a part or a purchase points
                // at it.
                copia.ProveedorId = await ResolverProveedorAsync(ctx, origen.ProveedorId);

                // El código interno es único por refaccionario. Si el de la pieza ya existe
                // aquí (dos negocios que asignaron el mismo) se le quita y la app le genera
                // uno nuevo, en vez de rechazar la pieza entera.
                if (locales.Any(p => MismoCodigo(p.CodigoPelrivik, copia.CodigoPelrivik)))
                    copia.CodigoPelrivik = null;

                var nueva = await _piezas.CrearAsync(copia, true);
                locales.Add(nueva);
                Mapear(ctx.Piezas, origen.Id, nueva.Id);
                r.Nuevos++;
            }
            catch (Exception ex)
            {
                r.Errores.Add($"{origen.Nombre}: {MensajeCorto(ex)}");
            }
        }
    }

    // ------------------------------------------------------------------
    // Accesorios
    // ------------------------------------------------------------------

    private async Task ImportarAccesoriosAsync(Contexto ctx, ResultadoModulo r, IProgress<string>? progreso)
    {
        var locales = await _accesorios.ListarAsync();
        var existentes = locales.ToList();

        var lista = ctx.Archivo.Accesorios;
        var n = 0;
        foreach (var origen in lista)
        {
            progreso?.Report($"Accesorios: {++n} de {lista.Count}");

            try
            {
                // The checks run in order of confidence: sync_id, then the internal code, then the
                // barcode, then name plus variant. The first one that matches wins.
                var existente = existentes.FirstOrDefault(a => MismoSync(a.SyncId, origen.SyncId))
                    ?? existentes.FirstOrDefault(a => MismoCodigo(a.CodigoPelrivik, origen.CodigoPelrivik))
                    ?? existentes.FirstOrDefault(a => MismoCodigo(a.CodigoBarras, origen.CodigoBarras))
                    ?? existentes.FirstOrDefault(a => Clave(a.Nombre) == Clave(origen.Nombre) && Clave(a.Variante) == Clave(origen.Variante));
                if (existente is not null)
                {
                    Mapear(ctx.Accesorios, origen.Id, existente.Id);

                    if (ctx.Modo == ModoImportacion.Duplicar && origen.Stock > 0)
                    {
                        var actualizado = await _accesorios.AgregarStockAsync(existente, origen.Stock);
                        Reemplazar(locales, existente, actualizado);
                        Reemplazar(existentes, existente, actualizado);
                        r.StockSumado++;
                    }
                    else
                    {
                        r.Omitidos++;
                    }
                    continue;
                }

                var copia = Clonar(origen);

                // La foto de otra empresa no sirve en este equipo: se descarta.
                if (!ctx.MismaEmpresa)
                {
                    copia.FotoPath = null;
                    copia.FotoUri = null;
                }

                // Las variantes no se copian: la copia entra como accesorio suelto.
                copia.TieneVariantes = false;

                if (locales.Any(a => MismoCodigo(a.CodigoPelrivik, copia.CodigoPelrivik)))
                    copia.CodigoPelrivik = null;

                var nuevo = await _accesorios.CrearAsync(copia, true);
                locales.Add(nuevo);
                Mapear(ctx.Accesorios, origen.Id, nuevo.Id);
                r.Nuevos++;
            }
            catch (Exception ex)
            {
                r.Errores.Add($"{origen.Nombre}: {MensajeCorto(ex)}");
            }
        }
    }

    // ------------------------------------------------------------------
    // Insumos
    // ------------------------------------------------------------------

    private async Task ImportarInsumosAsync(Contexto ctx, ResultadoModulo r, IProgress<string>? progreso)
    {
        var locales = await _insumos.ListarAsync();
        var existentes = locales.ToList();

        var lista = ctx.Archivo.Insumos;
        var n = 0;
        foreach (var origen in lista)
        {
            progreso?.Report($"Insumos: {++n} de {lista.Count}");

            try
            {
                var existente = existentes.FirstOrDefault(i => MismoSync(i.SyncId, origen.SyncId))
                    ?? existentes.FirstOrDefault(i => Clave(i.Nombre) == Clave(origen.Nombre));
                if (existente is not null)
                {
                    Mapear(ctx.Insumos, origen.Id, existente.Id);

                    if (ctx.Modo == ModoImportacion.Duplicar && origen.Stock > 0)
                    {
                        var actualizado = await _insumos.AgregarStockAsync(existente, origen.Stock);
                        Reemplazar(locales, existente, actualizado);
                        Reemplazar(existentes, existente, actualizado);
                        r.StockSumado++;
                    }
                    else
                    {
                        r.Omitidos++;
                    }
                    continue;
                }

                // Supplies are created without the second argument that the other CrearAsync calls
                // pass.
                var nuevo = await _insumos.CrearAsync(Clonar(origen));
                locales.Add(nuevo);
                Mapear(ctx.Insumos, origen.Id, nuevo.Id);
                r.Nuevos++;
            }
            catch (Exception ex)
            {
                r.Errores.Add($"{origen.Nombre}: {MensajeCorto(ex)}");
            }
        }
    }

    // ------------------------------------------------------------------
    // Dispositivos
    // ------------------------------------------------------------------

    private async Task ImportarDispositivosAsync(Contexto ctx, ResultadoModulo r, IProgress<string>? progreso)
    {
        var locales = await _dispositivos.ListarAsync();
        var existentes = locales.ToList();

        // Devices with no source order go first. That way, when a device that points at another
        // one comes up, its source is usually already in ctx.Dispositivos. This holds only one
        // level deep: a source that itself has a source may still come later.
        var lista = ctx.Archivo.Dispositivos.OrderBy(d => d.OtOrigenId is null ? 0 : 1).ToList();
        var n = 0;
        foreach (var origen in lista)
        {
            progreso?.Report($"Dispositivos: {++n} de {lista.Count}");

            try
            {
                var existente = existentes.FirstOrDefault(d => MismoSync(d.SyncId, origen.SyncId))
                    ?? existentes.FirstOrDefault(d => MismoCodigo(d.NumeroOrden, origen.NumeroOrden));
                // In Duplicar a matching device is created again. Its order number, which is now
                // repeated, is then cleared below.
                if (existente is not null && ctx.Modo == ModoImportacion.Fusionar)
                {
                    Mapear(ctx.Dispositivos, origen.Id, existente.Id);
                    r.Omitidos++;
                    continue;
                }

                var cliente = await ResolverClienteAsync(ctx, origen.ClienteId);
                if (cliente is null)
                {
                    r.Errores.Add($"{origen.NumeroOrden}: el archivo no trae a su cliente.");
                    continue;
                }

                var copia = Clonar(origen);
                copia.ClienteId = cliente.Value;

                // La firma no se copia: su referencia no sirve en este equipo.
                copia.FirmaUri = null;

                if (origen.OtOrigenId is { } otOrigen && ctx.Dispositivos.TryGetValue(otOrigen, out var otLocal))
                    copia.OtOrigenId = otLocal;
                else
                    copia.OtOrigenId = null;  // la OT de origen no vino o no se importó

                // Without a local link, the source's order number is kept as plain text so the
                // link stays readable.
                if (copia.OtOrigenId is null) copia.OtOrigenNumero = origen.OtOrigenNumero;

                // Un número de orden o un código de seguimiento que ya existen aquí se quitan.
                if (locales.Any(d => MismoCodigo(d.NumeroOrden, copia.NumeroOrden))) copia.NumeroOrden = string.Empty;
                if (locales.Any(d => MismoCodigo(d.CodigoSeguimiento, copia.CodigoSeguimiento))) copia.CodigoSeguimiento = null;

                var nuevo = await _dispositivos.CrearAsync(copia, true);
                locales.Add(nuevo);
                Mapear(ctx.Dispositivos, origen.Id, nuevo.Id);
                r.Nuevos++;
            }
            catch (Exception ex)
            {
                r.Errores.Add($"{origen.NumeroOrden}: {MensajeCorto(ex)}");
            }
        }
    }

    // ------------------------------------------------------------------
    // Compras
    // ------------------------------------------------------------------

    private async Task ImportarComprasAsync(Contexto ctx, ResultadoModulo r, IProgress<string>? progreso)
    {
        var locales = await _compras.ListarAsync();
        var existentes = locales.ToList();

        var lista = ctx.Archivo.Compras;
        var n = 0;
        foreach (var origen in lista)
        {
            var c = origen.Compra;
            progreso?.Report($"Compras: {++n} de {lista.Count}");

            try
            {
                // Purchases have no id map. No other module points at them, so a purchase that
                // matches is just skipped.
                var existente = existentes.FirstOrDefault(l => MismoSync(l.SyncId, c.SyncId))
                    // Sin sync_id en común: mismo proveedor, misma fecha, mismo total y mismo
                    // folio es la misma compra.
                    ?? existentes.FirstOrDefault(l => Clave(l.ProveedorNombre) == Clave(c.ProveedorNombre)
                                                   && DiaDe(l.Fecha) == DiaDe(c.Fecha)
                                                   && Math.Abs(l.Total - c.Total) < 0.005
                                                   && Clave(l.Folio) == Clave(c.Folio));
                if (existente is not null && ctx.Modo == ModoImportacion.Fusionar)
                {
                    r.Omitidos++;
                    continue;
                }

                var copia = Clonar(c);

                var proveedor = await ResolverProveedorAsync(ctx, c.ProveedorId);
                // An id of zero or less is treated as no supplier.
                copia.ProveedorId = proveedor is > 0 ? proveedor : null;

                // The purchase is saved before its lines because every line needs its id. If a
                // line fails, the purchase stays with the lines added so far, and the error is
                // counted for the whole purchase.
                var nueva = await _compras.CrearAsync(copia);

                foreach (var item in origen.Items)
                {
                    var ci = Clonar(item);
                    ci.CompraId = nueva.Id!.Value;

                    // Every one of the three references is resolved. A line normally uses only one
                    // of them; the others stay null.
                    ci.PiezaId = await ResolverInventarioAsync(ctx.Piezas, item.PiezaId, () => BuscarPiezaAsync(ctx, item));
                    ci.AccesorioId = await ResolverInventarioAsync(ctx.Accesorios, item.AccesorioId, () => BuscarAccesorioAsync(ctx, item));
                    ci.InsumoId = await ResolverInventarioAsync(ctx.Insumos, item.InsumoId, () => BuscarInsumoAsync(ctx, item));

                    await _compras.AgregarItemAsync(ci);
                }

                locales.Add(nueva);
                r.Nuevos++;
            }
            catch (Exception ex)
            {
                r.Errores.Add($"{(string.IsNullOrEmpty(c.ProveedorNombre) ? "Compra" : c.ProveedorNombre)} {DiaDe(c.Fecha)}: {MensajeCorto(ex)}");
            }
        }
    }

    /// <summary>
    /// El identificador local del artículo al que apunta el del archivo: primero por lo ya
    /// enlazado y, si no, buscándolo. Uno de 0 o menos se toma como ninguno.
    /// </summary>
    private static async Task<long?> ResolverInventarioAsync(Dictionary<long, long> mapa, long? idArchivo, Func<Task<long?>> buscar)
    {
        if (idArchivo is not long id) return null;

        if (mapa.TryGetValue(id, out var local))
            return local <= 0 ? null : local;

        var encontrado = await buscar();
        // A hit is saved to the map. A miss is not saved, so the next line with the same id
        // searches again.
        if (encontrado is long x) mapa[id] = x;

        return encontrado is long i && i > 0 ? encontrado : null;
    }

    private async Task<long?> BuscarPiezaAsync(Contexto ctx, CompraItem item)
    {
        // This cache is loaded once per run, so items created by the Refacciones module after it
        // was filled are not in it. Those are normally found first through ctx.Piezas.
        _cachePiezas ??= await _piezas.ListarAsync();
        var origen = ctx.Archivo.Refacciones.FirstOrDefault(p => p.Id == item.PiezaId);
        var hallada = _cachePiezas.FirstOrDefault(p => origen is not null && (MismoSync(p.SyncId, origen.SyncId) || MismoCodigo(p.CodigoPelrivik, origen.CodigoPelrivik)))
            ?? _cachePiezas.FirstOrDefault(p => Clave(p.Nombre) == Clave(origen?.Nombre ?? item.Nombre));
        return hallada?.Id;
    }

    private async Task<long?> BuscarAccesorioAsync(Contexto ctx, CompraItem item)
    {
        _cacheAccesorios ??= await _accesorios.ListarAsync();
        var origen = ctx.Archivo.Accesorios.FirstOrDefault(a => a.Id == item.AccesorioId);
        var hallado = _cacheAccesorios.FirstOrDefault(a => origen is not null && (MismoSync(a.SyncId, origen.SyncId) || MismoCodigo(a.CodigoPelrivik, origen.CodigoPelrivik)))
            ?? _cacheAccesorios.FirstOrDefault(a => Clave(a.Nombre) == Clave(origen?.Nombre ?? item.Nombre));
        return hallado?.Id;
    }

    private async Task<long?> BuscarInsumoAsync(Contexto ctx, CompraItem item)
    {
        _cacheInsumos ??= await _insumos.ListarAsync();
        var origen = ctx.Archivo.Insumos.FirstOrDefault(i => i.Id == item.InsumoId);
        var hallado = _cacheInsumos.FirstOrDefault(i => origen is not null && MismoSync(i.SyncId, origen.SyncId))
            ?? _cacheInsumos.FirstOrDefault(i => Clave(i.Nombre) == Clave(origen?.Nombre ?? item.Nombre));
        return hallado?.Id;
    }

    // ------------------------------------------------------------------
    // Comparación
    // ------------------------------------------------------------------

    /// <summary>
    /// Copia profunda por serialización, con los mismos ajustes del archivo.
    /// </summary>
    private static T Clonar<T>(T modelo) =>
        Newtonsoft.Json.JsonConvert.DeserializeObject<T>(Newtonsoft.Json.JsonConvert.SerializeObject(modelo, ArchivoRespaldo.Ajustes), ArchivoRespaldo.Ajustes)!;

    private static void Mapear(Dictionary<long, long> mapa, long? idArchivo, long? idLocal)
    {
        if (idArchivo is { } a && idLocal is { } b) mapa[a] = b;
    }

    private static void Reemplazar<T>(List<T> lista, T viejo, T nuevo)
    {
        var i = lista.IndexOf(viejo);
        if (i >= 0) lista[i] = nuevo;
    }

    /// <summary>
    /// Empty sync_ids never match. Otherwise every record without one would look like the same
    /// record.
    /// </summary>
    private static bool MismoSync(string? a, string? b) => !string.IsNullOrEmpty(a) && a == b;

    /// <summary>
    /// A blank code on the local side never matches. Case and outer spaces are ignored: " ab1 "
    /// matches "AB1".
    /// </summary>
    private static bool MismoCodigo(string? a, string? b) => !string.IsNullOrWhiteSpace(a) && string.Equals(a.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

    private static string Clave(string? texto)
    {
        if (string.IsNullOrWhiteSpace(texto)) return string.Empty;
        var sb = new StringBuilder();
        // The text is split into base letters and accent marks so the marks can be dropped. "Ángel
        // Pérez" gives "angel perez", with the inner spaces collapsed by the Join below.
        foreach (var c in texto.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD))
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                sb.Append(c);
        return string.Join(' ', sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    private static string Digitos(string? telefono)
    {
        var d = new string((telefono ?? string.Empty).Where(char.IsDigit).ToArray());
        return d.Length > 10 ? d[^10..] : d;
    }

    /// <summary>
    /// Only the first ten characters are kept, so "2024-03-05T10:00" and "2024-03-05" count as the
    /// same day. This works only if the dates are stored with the date first.
    /// </summary>
    private static string DiaDe(string? fecha) => fecha is { Length: >= 10 } ? fecha[..10] : fecha ?? string.Empty;

    /// <summary>
    /// La primera línea del mensaje y nada más. "Error en la respuesta: TooManyRequests
    /// StatusCode: 429 ReasonPhrase: Too Many Requests Headers: {...}" hacía el resumen
    /// ilegible y dejaba a la gente sin entender qué falló.
    /// </summary>
    private static string MensajeCorto(Exception ex)
    {
        var linea = ex.Message.Split('\n')[0].Trim();
        // The message is cut at 140 characters plus an ellipsis, so the error list stays to one
        // line per record.
        return linea.Length <= 140 ? linea : linea[..140] + "…";
    }

    /// <summary>Los mapas de correspondencia viven aquí y se pasan a cada módulo.</summary>
    private sealed class Contexto
    {
        public Contexto(ArchivoRespaldo archivo, ModoImportacion modo, bool mismaEmpresa) { Archivo = archivo; Modo = modo; MismaEmpresa = mismaEmpresa; }

        public ArchivoRespaldo Archivo { get; }
        public ModoImportacion Modo { get; }

        /// <summary>
        /// Si el archivo es del mismo refaccionario (mismo <c>EmpresaId</c>). Entonces sus
        /// imágenes y rutas son de aquí y se llevan completas. Si no, esas referencias no
        /// sirven aquí: se descartan en vez de copiarse rotas.
        /// </summary>
        public bool MismaEmpresa { get; }

        /// <summary>
        /// Each map goes from an id in the file to a local id. Only records with an id on both
        /// sides get an entry.
        /// </summary>
        public Dictionary<long, long> Clientes { get; } = new();
        public Dictionary<long, long> Proveedores { get; } = new();
        public Dictionary<long, long> Piezas { get; } = new();
        public Dictionary<long, long> Accesorios { get; } = new();
        public Dictionary<long, long> Insumos { get; } = new();
        public Dictionary<long, long> Dispositivos { get; } = new();

        public List<Cliente>? ClientesLocales { get; set; }
        public List<Cliente>? ClientesExistentes { get; set; }
        public List<Proveedor>? ProveedoresLocales { get; set; }
        public List<Proveedor>? ProveedoresExistentes { get; set; }
    }
}
