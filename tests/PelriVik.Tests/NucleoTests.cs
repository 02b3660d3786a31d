/*
 * Runs one business task per test through the shared fixture f and checks the stored result by
 * reading server tables with FilaAsync and FilasAsync. All tests share one server, company and
 * owner session. Where other tests also write, such as cash balance, store income and row counts,
 * assertions compare against a baseline read before the action instead of absolute totals.
 * Settings a test changes, like prices including tax, are restored in finally blocks. Ahora and Eq
 * build the timestamps and equality filters the requests need.
 */
using System.Net;
using System.Text.Json.Nodes;
using PelriVik.Core;
using PelriVik.Core.Models;
using PelriVik.Core.Repositories;
using PelriVik.Core.Respaldo;
using Xunit;

namespace PelriVik.Tests;

/// <summary>
/// Un trabajo del programa por prueba, por Core como lo une App, contra el servidor LC. Lo que
/// queda guardado se comprueba leyendo el servidor directamente.
/// </summary>
[Collection(ColeccionNucleo.Nombre)]
public sealed class NucleoTests(NucleoEnProceso f)
{
    /// <summary>
    /// Round-trip ISO 8601 UTC timestamp, the form the tests send for date fields.
    /// </summary>
    private static string Ahora() => DateTime.UtcNow.ToString("o");

    /// <summary>
    /// PostgREST equality filter with the value URL-escaped, and an empty value for null. For
    /// example, a value of luis+taller becomes eq.luis%2Btaller, so the plus is not read as a
    /// space.
    /// </summary>
    private static string Eq(string? valor) => "eq." + Uri.EscapeDataString(valor ?? "");

    [Fact]
    public async Task Sesion_CerrarRevocaLaRenovacion_YVolverAEntrar()
    {
        var uid = f.Auth.CurrentUid;
        // The refresh token is kept to prove below that sign-out revoked it.
        var renovacion = f.Proveedor.Client.Auth.CurrentSession!.RefreshToken;

        await f.Auth.SignOutAsync();
        Assert.Null(f.Auth.CurrentUid);
        Assert.False(f.Sesion.HaySesion);
        // With the token revoked, the server answers 400, and EnsureSuccessStatusCode inside
        // PedirAsync turns that into HttpRequestException carrying the status.
        var gastada = await Assert.ThrowsAsync<HttpRequestException>(() => f.PedirAsync(HttpMethod.Post,
            "/auth/v1/token?grant_type=refresh_token", new JsonObject { ["refresh_token"] = renovacion }));
        Assert.Equal(HttpStatusCode.BadRequest, gastada.StatusCode);

        await f.Auth.SignInWithEmailAsync(ServidorEnProceso.Correo, ServidorEnProceso.Contrasena);
        Assert.Equal(uid, f.Auth.CurrentUid);
        // After signing in again, the session manager reports a valid session and the owner role
        // is readable.
        Assert.True(await f.Sesion.AsegurarVigenteAsync());
        Assert.Equal("PROPIETARIO", (await f.Usuarios.ObtenerActualAsync())!.Rol);
    }

    [Fact]
    public async Task Clientes_AltaYEdicion_LleganAlServidor()
    {
        var cliente = await f.Clientes.CrearAsync(new Cliente { Nombre = "Luis Pérez", Correo = "luis+taller@correo.test" });
        // A positive Id shows the create was uploaded while online.
        Assert.True(cliente.Id > 0);

        cliente.Telefono = "5512345678";
        await f.Clientes.ActualizarAsync(cliente);

        // Read from the server by sync_id to confirm the edit reached it, not only the local copy.
        var fila = await f.FilaAsync("clientes", "sync_id=" + Eq(cliente.SyncId));
        Assert.Equal(cliente.Id, fila["id"]!.GetValue<long>());
        Assert.Equal("luis+taller@correo.test", fila["correo"]!.GetValue<string>());
        Assert.Equal("5512345678", fila["telefono"]!.GetValue<string>());
        Assert.Contains(await f.Clientes.ListarAsync(), c => c.Id == cliente.Id);
    }

    [Fact]
    public async Task OrdenDeReparacion_FolioCodigoHistorialYPiezas()
    {
        var cliente = await f.Clientes.CrearAsync(new Cliente { Nombre = "Marta Gil" });
        var pieza = await f.Piezas.CrearAsync(new Pieza { Nombre = "Pantalla A10", StockActual = 3, CostoUnitario = 300, PrecioVenta = 650 });
        var orden = await f.Dispositivos.CrearAsync(new Dispositivo
        {
            ClienteId = cliente.Id!.Value, Tipo = "CELULAR", Marca = "Samsung", Modelo = "A10", FallaReportada = "No enciende"
        });
        await f.Historial.RegistrarAsync(orden.Id!.Value, "RECIBIDO", "REPARANDO", "Cambio de pantalla");
        // Taking one piece from inventory for the order should lower the server stock from 3 to 2,
        // as checked below.
        await f.PiezasOrden.AgregarDelInventarioAsync(orden.Id.Value, pieza, 1, orden.NumeroOrden);

        // Folio shape is FS-, the local date as yyyyMMdd, and a three-digit counter.
        Assert.Matches($"^FS-{DateTime.Now:yyyyMMdd}-\\d{{3}}$", orden.NumeroOrden);
        var fila = await f.FilaAsync("dispositivos", "id=" + Eq(orden.Id.ToString()));
        Assert.Equal(orden.NumeroOrden, fila["numeroorden"]!.GetValue<string>());
        Assert.Equal(orden.CodigoSeguimiento, fila["codigo_seguimiento"]!.GetValue<string>());
        Assert.False(string.IsNullOrEmpty(orden.CodigoSeguimiento));
        Assert.Equal("REPARANDO", (await f.FilaAsync("estado_historial", "dispositivoid=" + Eq(orden.Id.ToString())))["estadonuevo"]!.GetValue<string>());
        Assert.Equal(pieza.Id, (await f.FilaAsync("piezas_orden", "dispositivoid=" + Eq(orden.Id.ToString())))["piezaid"]!.GetValue<long>());
        Assert.Equal(2, (await f.FilaAsync("piezas", "id=" + Eq(pieza.Id.ToString())))["stockactual"]!.GetValue<int>());

        // El folio que da el servidor no repite el de una orden hecha antes sin red.
        var generador = new OrdenGenerator();
        // An empty list of local folios yields the next folio the server proposes.
        var deServidor = await generador.GenerarAsync(f.Proveedor.Client, []);
        // Builds the folio an offline order would have taken right after it. For example, a server
        // suffix of 005 produces 006 here.
        var hechoSinRed = $"FS-{DateTime.Now:yyyyMMdd}-{int.Parse(deServidor[^3..]) + 1:D3}";
        // Once told that folio already exists locally, the generator must return a different one.
        Assert.NotEqual(hechoSinRed, await generador.GenerarAsync(f.Proveedor.Client, [hechoSinRed]));
    }

    [Fact]
    public async Task Piezas_EntradaYSalida_MuevenElStockDelServidor()
    {
        var pieza = await f.Piezas.CrearAsync(new Pieza { Nombre = "Batería J7", StockActual = 5, CostoUnitario = 120, PrecioVenta = 250 });
        // Stock 5 plus 4 is 9, and the unit cost becomes 110; selling 3 then leaves 6.
        pieza = await f.Piezas.RegistrarEntradaAsync(pieza, 4, 110, "Compra de lote");
        pieza = await f.Piezas.RegistrarVentaAsync(pieza, 3, 250, "POS #77");

        Assert.Equal(6, pieza.StockActual);
        var fila = await f.FilaAsync("piezas", "sync_id=" + Eq(pieza.SyncId));
        Assert.Equal(6, fila["stockactual"]!.GetValue<int>());
        Assert.Equal(110, fila["costounitario"]!.GetValue<double>());
        // Exactly two movements appear, in id order, so creating the piece with initial stock logs
        // none.
        Assert.Equal(["ENTRADA", "SALIDA_VENTA"],
            (await f.FilasAsync("movimientos_pieza", "order=id.asc&piezaid=" + Eq(pieza.Id.ToString()))).Select(m => m!["tipo"]!.GetValue<string>()));
        // Every write in this test has already reached the server.
        Assert.Equal(0, f.Motor.Pendientes);
    }

    [Fact]
    public async Task Accesorios_StockEdicionYBaja()
    {
        var acc = await f.Accesorios.CrearAsync(new Accesorio { Nombre = "Cargador USB-C", Stock = 4, PrecioCosto = 60, PrecioVenta = 150 });
        // Stock 4 plus 6 gives 10, checked on the server below.
        acc = await f.Accesorios.AgregarStockAsync(acc, 6);
        acc.PrecioVenta = 180;
        acc = await f.Accesorios.ActualizarAsync(acc);

        var fila = await f.FilaAsync("accesorios", "sync_id=" + Eq(acc.SyncId));
        Assert.Equal(10, fila["stock"]!.GetValue<int>());
        Assert.Equal(180, fila["precioventa"]!.GetValue<double>());

        // A soft delete: the row leaves the list but stays on the server with deleted_at set.
        await f.Accesorios.EliminarAsync(acc);
        Assert.DoesNotContain(await f.Accesorios.ListarAsync(), a => a.Id == acc.Id);
        Assert.NotNull((await f.FilaAsync("accesorios", "sync_id=" + Eq(acc.SyncId)))["deleted_at"]);
    }

    [Fact]
    public async Task VentaDeMostrador_YSuDeshacer()
    {
        var acc = await f.Accesorios.CrearAsync(new Accesorio { Nombre = "Funda A10", Stock = 10, PrecioCosto = 50, PrecioVenta = 120 });
        // Baselines, because other tests in the collection also move cash and income.
        var saldo = await f.Caja.SaldoEfectivoActualAsync();
        var tienda = (await f.Finanzas.ObtenerResumenAsync(DateTime.UtcNow.Date)).IngresosTienda;

        // Two units at 120 paid in cash add 240 to both the cash balance and the day's store
        // income.
        var venta = await f.Ventas.InsertarVentaConItemsAsync(new Venta { FechaVenta = Ahora(), Subtotal = 240, Total = 240 },
            [new VentaItem { AccesorioId = acc.Id!.Value, NombreAccesorio = acc.Nombre, Cantidad = 2, PrecioUnitario = 120, PrecioCosto = 50 }], "CASH");
        // The stock discount is a separate call from recording the sale.
        acc = await f.Accesorios.DescontarStockAsync(acc, 2);

        Assert.True(venta.Id > 0);
        Assert.Equal(240, (await f.FilaAsync("venta_items", "ventaid=" + Eq(venta.Id.ToString())))["subtotal"]!.GetValue<double>());
        Assert.Equal(8, (await f.FilaAsync("accesorios", "id=" + Eq(acc.Id.ToString())))["stock"]!.GetValue<int>());
        Assert.Equal(saldo + 240, await f.Caja.SaldoEfectivoActualAsync());
        Assert.Equal(tienda + 240, (await f.Finanzas.ObtenerResumenAsync(DateTime.UtcNow.Date)).IngresosTienda);

        // Undoing the sale soft-deletes it, returns the 2 units and takes the 240 back out of
        // cash.
        await f.Deshacer.DeshacerAsync((await f.Ventas.ListarConItemsAsync()).Single(v => v.Venta.Id == venta.Id));

        Assert.NotNull((await f.FilaAsync("ventas", "id=" + Eq(venta.Id.ToString())))["deleted_at"]);
        Assert.Equal(10, (await f.FilaAsync("accesorios", "id=" + Eq(acc.Id.ToString())))["stock"]!.GetValue<int>());
        Assert.Equal(saldo, await f.Caja.SaldoEfectivoActualAsync());
        Assert.DoesNotContain(await f.Ventas.ListarConItemsAsync(), v => v.Venta.Id == venta.Id);
    }

    [Fact]
    public async Task VentaConImpuesto_EntraACajaLoCobrado_EncimaODentroDelPrecio()
    {
        var saldo = await f.Caja.SaldoEfectivoActualAsync();
        // Como TiendaViewModel con IVA 16 % encima de los precios: cobró 255.20.
        var encima = await f.Ventas.InsertarVentaConItemsAsync(new Venta { FechaVenta = Ahora(), Subtotal = 220, Total = 220, Impuesto = 35.2 }, [], "CASH");
        // 220 plus 35.2 of tax added on top puts 255.2 into cash, compared to two decimals.
        Assert.Equal(saldo + 255.2, await f.Caja.SaldoEfectivoActualAsync(), 2);

        // Switches the company to prices that include tax; finally sets it back so later tests see
        // the default.
        await f.Empresa.ActualizarAsync(new() { ["p_precios_incluyen_impuesto"] = true });
        try
        {
            // Con el IVA dentro del precio, 116 cobrados llevan 16 de impuesto.
            await f.Ventas.InsertarVentaConItemsAsync(new Venta { FechaVenta = Ahora(), Subtotal = 116, Total = 116, Impuesto = 16 }, [], "CASH");
            // With tax inside the price only the 116 total enters cash: 255.2 plus 116 is 371.2.
            Assert.Equal(saldo + 371.2, await f.Caja.SaldoEfectivoActualAsync(), 2);
        }
        finally { await f.Empresa.ActualizarAsync(new() { ["p_precios_incluyen_impuesto"] = false }); }

        // Undoing the first sale removes its 255.2, which leaves 116 above the baseline.
        await f.Deshacer.DeshacerAsync((await f.Ventas.ListarConItemsAsync()).Single(v => v.Venta.Id == encima.Id));
        Assert.Equal(saldo + 116, await f.Caja.SaldoEfectivoActualAsync(), 2);
    }

    [Fact]
    public async Task Caja_MovimientosYCorte()
    {
        var saldo = await f.Caja.SaldoEfectivoActualAsync();
        await f.Caja.InsertarMovimientoAsync("SALE", "CASH", 500, nota: "Cobro de reparación");
        var gasto = await f.Gastos.CrearAsync(new Gasto { Concepto = "Luz", Monto = 120, Fecha = Ahora() });
        await f.Caja.TraspasoEntreCajasAsync(100, "CASH", "TRANSFER");
        const long orden = 990001;
        await f.Caja.InsertarMovimientoAsync("SALE", "CASH", 30, orden);
        // 500 in, 120 for the expense, 100 moved from cash to transfer, 30 in: net 310 above the
        // baseline.
        var esperado = saldo + 500 - 120 - 100 + 30;
        Assert.Equal(esperado, await f.Caja.SaldoEfectivoActualAsync());

        var sesion = (await f.Caja.ObtenerSesionActivaAsync())!;
        // Closes with 10 more counted than expected and opens a new session at 50.
        var nueva = await f.Caja.CerrarSesionYAbrirNuevaAsync(sesion.Id!.Value, esperado + 10, 50, "Sobran 10");

        var cerrada = await f.FilaAsync("cash_sessions", "sync_id=" + Eq(sesion.SyncId));
        Assert.Equal("CLOSED", cerrada["status"]!.GetValue<string>());
        // The closed session keeps the expected cash and the difference of 10.
        Assert.Equal(esperado, cerrada["efectivoesperado"]!.GetValue<double>());
        Assert.Equal(10, cerrada["diferencia"]!.GetValue<double>());
        Assert.Equal(50, await f.Caja.SaldoEfectivoActualAsync());
        Assert.Equal(nueva.SyncId, (await f.Caja.ObtenerSesionActivaAsync())!.SyncId);
        // The expense movement remains in the session where it was recorded, now closed.
        var egreso = await f.FilaAsync("cash_movements", "type=eq.EXPENSE&referenceid=" + Eq(gasto.Id.ToString()));
        Assert.Equal(cerrada["id"]!.GetValue<long>(), egreso["sessionid"]!.GetValue<long>());

        // Deshacer dos veces la entrega cobrada en la sesión cerrada la compensa una vez en la nueva.
        await f.Caja.RevertirIngresoDispositivoAsync(orden);
        await f.Caja.RevertirIngresoDispositivoAsync(orden);
        // The new session's 50 minus the single 30 reversal leaves 20. The second call took
        // nothing more.
        Assert.Equal(20, await f.Caja.SaldoEfectivoActualAsync());
        var cobro = await f.FilaAsync("cash_movements", "type=eq.SALE&referenceid=" + Eq(orden.ToString()));
        // The original charge of 30 stays in the closed session.
        Assert.Equal(cerrada["id"]!.GetValue<long>(), cobro["sessionid"]!.GetValue<long>());
    }

    [Fact]
    public async Task Compras_RecepcionYDevolucion()
    {
        var pieza = await f.Piezas.CrearAsync(new Pieza { Nombre = "Flex de carga", StockActual = 0, CostoUnitario = 40 });
        var compra = await f.Compras.CrearAsync(new Compra { ProveedorNombre = "Refacciones MX", Fecha = Ahora(), Folio = "F-77", Total = 200 });
        var item = await f.Compras.AgregarItemAsync(new CompraItem
        {
            CompraId = compra.Id!.Value, PiezaId = pieza.Id, TipoItem = "PIEZA", Nombre = pieza.Nombre, Cantidad = 5, CostoUnitario = 40
        });

        // Recibir, como ComprasViewModel.MarcarRecibida.
        pieza = await f.Piezas.RegistrarEntradaAsync(pieza, item.Cantidad, item.CostoUnitario, "Compra folio F-77", compra.ProveedorId);
        compra.Recibida = true;
        compra = await f.Compras.ActualizarAsync(compra);

        var devolucion = await f.Compras.SolicitarDevolucionAsync(compra, item, 2);
        // Returning 2 leaves stock 3, and the refund is 2 × 40 = 80.
        pieza = await f.Piezas.RegistrarDevolucionAsync(pieza, devolucion.Cantidad);
        devolucion = await f.Compras.MarcarDevolucionCompletadaAsync(devolucion);

        Assert.True((await f.FilaAsync("compras", "id=" + Eq(compra.Id.ToString())))["recibida"]!.GetValue<bool>());
        Assert.Equal(3, (await f.FilaAsync("piezas", "id=" + Eq(pieza.Id.ToString())))["stockactual"]!.GetValue<int>());
        var fila = await f.FilaAsync("devoluciones_compra", "id=" + Eq(devolucion.Id.ToString()));
        Assert.True(fila["completada"]!.GetValue<bool>());
        Assert.Equal(80, fila["montoreembolso"]!.GetValue<double>());
        // The purchase lists only the one item added above.
        Assert.Equal(item.Id, Assert.Single(await f.Compras.ListarItemsAsync(compra.Id!.Value)).Id);
    }

    [Fact]
    public async Task Remision_AbonosLlevanSaldoYEstado()
    {
        // One line of 500, so the balance starts at 500.
        var remision = await f.Remisiones.CrearAsync(new Remision { ClienteNombre = "Taller Vecino" },
            [new RemisionItem { Nombre = "Cambio de pantalla", Precio = 500 }]);
        Assert.StartsWith("R-", remision.FolioTexto);

        remision = await f.Remisiones.AbonarAsync(remision, 200, "CASH", "Primer pago");
        // Paying 200 leaves 300 and a partial state.
        Assert.Equal(("PARCIAL", 300.0), (remision.Estado, remision.Saldo));
        // 301 exceeds the balance of 300 and is rejected.
        await Assert.ThrowsAsync<InvalidOperationException>(() => f.Remisiones.AbonarAsync(remision, 301, "CASH", ""));
        // Paying 300 settles it, and the server row shows PAGADA with 500 paid.
        remision = await f.Remisiones.AbonarAsync(remision, 300, "CASH", "Liquida");

        var fila = await f.FilaAsync("remisiones", "id=" + Eq(remision.Id.ToString()));
        Assert.Equal("PAGADA", fila["estado"]!.GetValue<string>());
        Assert.Equal(500, fila["pagado"]!.GetValue<double>());
        var abonos = await f.Remisiones.AbonosAsync(remision.Id!.Value);
        Assert.Equal(2, abonos.Count);
        // Cada abono entró como venta, para el corte del día.
        Assert.Equal(abonos.Select(a => a.VentaSyncId).Order(),
            (await f.Ventas.ListarConItemsAsync()).Where(v => v.Venta.Notas == "Remisión " + remision.FolioTexto + " · abono")
                .Select(v => v.Venta.SyncId).Order());

        // Per the saldo assert, abonos[1] is the 300 payment. Removing it goes back to PARCIAL
        // with 300 due, and its sale is soft-deleted.
        remision = await f.Remisiones.QuitarAbonoAsync(remision, abonos[1]);
        Assert.Equal(("PARCIAL", 300.0), (remision.Estado, remision.Saldo));
        Assert.NotNull((await f.FilaAsync("ventas", "sync_id=" + Eq(abonos[1].VentaSyncId)))["deleted_at"]);
    }

    [Fact]
    public async Task CuentasPorCobrar_VentaACreditoSumaALaDeuda()
    {
        var cliente = await f.Clientes.CrearAsync(new Cliente { Nombre = "Deudor Uno" });
        var saldo = await f.Caja.SaldoEfectivoActualAsync();

        // Como TiendaViewModel.ConfirmarVenta a crédito.
        await f.Ventas.InsertarVentaConItemsAsync(new Venta
        {
            ClienteId = cliente.Id, FechaVenta = Ahora(), Subtotal = 350, Total = 350,
            Notas = VentaRepository.ConCredito(string.Empty, 350), Entregado = true
        }, [], "CASH");
        // The client's debt is raised in a separate call, matching the credit sale.
        cliente = (await f.Clientes.AjustarDeudaAsync(cliente.Id!.Value, 350))!;

        Assert.Equal(saldo, await f.Caja.SaldoEfectivoActualAsync());
        var ventas = (await f.Ventas.ListarConItemsAsync()).Where(v => v.Venta.ClienteId == cliente.Id);
        // Computed from this client's orders and sales; expect one account with a single store
        // charge of 350.
        var cuenta = Assert.Single(CuentasPorCobrar.Calcular([cliente], await f.Dispositivos.ListarPorClienteAsync(cliente.Id!.Value), ventas));
        Assert.Equal(350, cuenta.Deuda);
        var cargo = Assert.Single(cuenta.Cargos);
        Assert.Equal((CuentasPorCobrar.TipoCargo.Tienda, 350.0), (cargo.Tipo, cargo.Monto));
        Assert.Equal(350, (await f.FilaAsync("clientes", "id=" + Eq(cliente.Id.ToString())))["deudaactual"]!.GetValue<double>());
    }

    [Fact]
    public async Task Auditoria_ListaLoQueCambioYLoRegistrado()
    {
        var cliente = await f.Clientes.CrearAsync(new Cliente { Nombre = "Auditada Ruiz" });
        await f.Auditoria.RegistrarAsync("EXPORTAR", "Exportó clientes");
        // Time window around the actions above, widened to allow for clock differences.
        var desde = DateTime.UtcNow.AddMinutes(-5);
        var hasta = DateTime.UtcNow.AddMinutes(1);

        var altas = await f.Auditoria.ListarAsync(new FiltroAuditoria
        {
            DesdeUtc = desde, HastaUtc = hasta, Tablas = ["clientes"], Acciones = ["CREAR"]
        }, 0, 200);
        // Client creations are logged automatically with the record id and the client's name as
        // label.
        Assert.Contains(altas, r => r.RegistroId == cliente.Id.ToString() && r.Etiqueta == "Auditada Ruiz");
        Assert.All(altas, r => Assert.Equal(("clientes", "CREAR"), (r.Tabla, r.Accion)));

        // Entries added by hand with RegistrarAsync can be listed by their own action.
        var manual = Assert.Single(await f.Auditoria.ListarAsync(new FiltroAuditoria
        {
            DesdeUtc = desde, HastaUtc = hasta, Acciones = ["EXPORTAR"]
        }, 0, 200));
        Assert.Equal("Exportó clientes", manual.Descripcion);
        // Offset 1, page size 1: at least two entries fall in the window, so one row comes back.
        Assert.Single(await f.Auditoria.ListarAsync(new FiltroAuditoria { DesdeUtc = desde, HastaUtc = hasta }, 1, 1));
    }

    [Fact]
    public async Task Usuarios_PermisosPorRol_YAltaLimitadaPorLaPrueba()
    {
        Assert.Contains(await f.Usuarios.ListarAsync(), u => u.Correo == ServidorEnProceso.Correo && u.Rol == "PROPIETARIO");

        // A duplicate in the list yields one permission row; results are sorted before comparing.
        await f.Usuarios.ReemplazarPermisosRolAsync("TECNICO", ["VER_ORDENES", "VER_CLIENTES", "VER_ORDENES"]);
        Assert.Equal(["VER_CLIENTES", "VER_ORDENES"], (await f.Usuarios.PermisosDeRolAsync("TECNICO")).Order());
        // A second call replaces the set instead of adding to it.
        await f.Usuarios.ReemplazarPermisosRolAsync("TECNICO", ["VER_ORDENES"]);
        Assert.Equal(["VER_ORDENES"], await f.Usuarios.PermisosDeRolAsync("TECNICO"));
        // Con permisos ya configurados, un rol sin filas no tiene ninguno.
        Assert.Empty(await f.Usuarios.PermisosDeRolAsync("VENTAS"));

        // Adding a collaborator fails with the license user-limit message from the test server.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            f.Usuarios.CrearColaboradorAsync("tecnico@taller.test", "secreto123", "Tomás", "Luna", "TECNICO"));
        Assert.Equal("licencia_limite_usuarios", ex.Message);
    }

    [Fact]
    public async Task Chat_LlegaUnMensaje_SeAvisaYSeContesta()
    {
        // The other user's address in lowercase, used both for the incoming message and for the
        // thread.
        const string otro = "tecnico+1@taller.test";
        var aviso = new TaskCompletionSource();
        f.EscuchaChat.Cambio += (_, _) => aviso.TrySetResult();
        f.EscuchaChat.Iniciar();
        try
        {
            // Lo escribe otra PC: la escucha se entera por los contadores del servidor.
            await f.PedirAsync(HttpMethod.Post, "/rest/v1/chat_mensajes", new JsonObject
            {
                ["empresa_id"] = await f.Auth.ObtenerEmpresaIdActualAsync(), ["de_correo"] = otro,
                ["de_nombre"] = "Tomás", ["para_correo"] = ServidorEnProceso.Correo, ["texto"] = "¿Ya quedó el A10?"
            });
            await aviso.Task.WaitAsync(TimeSpan.FromSeconds(20));
        }
        finally { f.EscuchaChat.Detener(); }

        // The message from the other PC counts as one unread.
        Assert.Equal(1, await f.Chat.ContarNoLeidosAsync());
        // The recipient is padded and mixed-case and the text is padded; the thread below still
        // matches and shows the trimmed text.
        var respuesta = await f.Chat.EnviarAsync(" Tecnico+1@Taller.test ", "  Sí, ya quedó.  ", "Ana");
        Assert.True(respuesta.Id > 0);
        Assert.Equal(["¿Ya quedó el A10?", "Sí, ya quedó."], (await f.Chat.HiloAsync(otro)).Select(m => m.Texto));
        // Marking the thread as read brings the unread count back to zero.
        await f.Chat.MarcarLeidosAsync(otro);
        Assert.Equal(0, await f.Chat.ContarNoLeidosAsync());
    }

    [Fact]
    public async Task Respaldo_ExportarEImportarProveedores()
    {
        // A random suffix keeps the name unique, so the count of 2 at the end counts only this
        // provider.
        var proveedor = await f.Proveedores.CrearAsync(new Proveedor { Nombre = "Refaccionaria Sur " + Guid.NewGuid().ToString("N")[..6] });
        var (archivo, avisos) = await f.Respaldo.ExportarAsync([ModuloRespaldo.Proveedores]);
        Assert.Empty(avisos);
        var ruta = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ArchivoRespaldo.Extension);
        // Written to a file and read back, so the import uses what was actually saved to disk.
        archivo.Guardar(ruta);
        var leido = ArchivoRespaldo.Leer(ruta);
        File.Delete(ruta);
        Assert.Contains(leido.Proveedores, p => p.SyncId == proveedor.SyncId);

        // In merge mode every exported provider already exists: none is new and all are skipped.
        var fusion = Assert.Single(await f.Respaldo.ImportarAsync(leido, [ModuloRespaldo.Proveedores], ModoImportacion.Fusionar));
        Assert.Equal((0, leido.Proveedores.Count), (fusion.Nuevos, fusion.Omitidos));
        // Duplicate mode creates every exported row again, giving the second row with the same
        // name.
        var duplicar = Assert.Single(await f.Respaldo.ImportarAsync(leido, [ModuloRespaldo.Proveedores], ModoImportacion.Duplicar));
        Assert.Equal(leido.Proveedores.Count, duplicar.Nuevos);
        Assert.Empty(duplicar.Errores);
        Assert.Equal(2, (await f.FilasAsync("proveedores", "nombre=" + Eq(proveedor.Nombre))).Count);
    }

    [Fact]
    public async Task TarjetasDeContrasenas_CadaTarjetaGuardaSuSecreto()
    {
        var cliente = await f.Clientes.CrearAsync(new Cliente { Nombre = "Con cuentas" });
        var gmail = await f.Tarjetas.CrearAsync(new PasswordCard { ClienteId = cliente.Id!.Value, Servicio = "Gmail", Usuario = "a@gmail.test" });
        var banco = await f.Tarjetas.CrearAsync(new PasswordCard { ClienteId = cliente.Id.Value, Servicio = "Banco", Usuario = "b@banco.test" });

        // Each card stores its own username and password, keyed by card id.
        await f.Secretos.GuardarAsync(gmail.Id!.Value, "a@gmail.test", "clave-a", gmail.SyncId, gmail.EmpresaId);
        await f.Secretos.GuardarAsync(banco.Id!.Value, "b@banco.test", "clave-b", banco.SyncId, banco.EmpresaId);
        Assert.Equal(("a@gmail.test", "clave-a"), await f.Secretos.ObtenerAsync(gmail.Id.Value));
        Assert.Equal(("b@banco.test", "clave-b"), await f.Secretos.ObtenerAsync(banco.Id.Value));

        // Deleting one card's secret leaves the other card's secret intact.
        await f.Secretos.EliminarAsync(gmail.Id.Value);
        Assert.Null(await f.Secretos.ObtenerAsync(gmail.Id.Value));
        Assert.NotNull(await f.Secretos.ObtenerAsync(banco.Id.Value));

        // Las tarjetas que se imprimen toman folios seguidos, sin repetir.
        var primero = await f.Empresa.ReservarFoliosTarjetaAsync(3);
        // Reserving 3 returns the first of a block; the next reservation starts right after it.
        Assert.Equal(primero + 3, await f.Empresa.ReservarFoliosTarjetaAsync(2));
    }
}
