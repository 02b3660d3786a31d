/*
 * Tests the synchronization engine against the in-process LC server. They cover four cases: rows
 * saved offline and uploaded when the server returns, rows written by another PC that arrive
 * before the engine's periodic pass, a rejected sign-in, and a queue entry that cannot upload.
 * They also cover a delete that races an upload and device photos making a round trip through
 * storage and the local cache. Most tests use the shared fixture f and its open owner session. The
 * offline test builds its own NucleoEnProceso so that switching the server off does not touch the
 * shared one.
 */
using System.Text.Json.Nodes;
using PelriVik.Core.Models;
using PelriVik.Core.Offline;
using PelriVik.Core.Repositories;
using Supabase.Gotrue.Exceptions;
using Xunit;

namespace PelriVik.Tests;

/// <summary>
/// Lo que sostiene a los trabajos: la subida de lo guardado sin conexión, la bajada de lo que
/// escribe otra PC, y los errores que el programa tiene que reconocer.
/// </summary>
[Collection(ColeccionNucleo.Nombre)]
public sealed class NucleoSyncTests(NucleoEnProceso f)
{
    [Fact]
    public async Task SinServidor_LoGuardadoSubeAlVolver_ConSusReferencias()
    {
        // A separate core with its own server, because this test stops and restarts that server.
        var n = new NucleoEnProceso();
        await n.InitializeAsync();
        try
        {
            // Drain whatever sign-in queued, so that Pendientes below counts only the two rows
            // created here.
            await n.Motor.SincronizarAsync();
            await n.Servidor.ApagarAsync();
            // Re-check connectivity at once so the engine sees the server as down before the
            // writes that follow.
            await n.Monitor.VerificarAsync();
            Assert.False(n.Motor.EnLinea);

            var cliente = await n.Clientes.CrearAsync(new Cliente { Nombre = "Sin Red" });
            var orden = await n.Dispositivos.CrearAsync(new Dispositivo { ClienteId = cliente.Id!.Value, Marca = "Moto", Modelo = "G8" });
            // A row saved offline gets a negative local id, yet the order still receives a folio
            // built from the local date.
            Assert.True(cliente.Id < 0);
            Assert.StartsWith($"FS-{DateTime.Now:yyyyMMdd}-", orden.NumeroOrden);
            // One queue entry per row created: the client and the order.
            Assert.Equal(2, n.Motor.Pendientes);

            await n.Servidor.EncenderAsync();
            await n.Monitor.VerificarAsync();
            // After the upload, the device row's clienteid no longer holds the client's negative
            // local id. The server has the client's real id, as the server reads and the local
            // list below confirm.
            await n.Motor.SincronizarAsync();

            Assert.Equal(0, n.Motor.Pendientes);
            var idCliente = (await n.FilaAsync("clientes", "sync_id=eq." + cliente.SyncId))["id"]!.GetValue<long>();
            Assert.Equal(idCliente, (await n.FilaAsync("dispositivos", "sync_id=eq." + orden.SyncId))["clienteid"]!.GetValue<long>());
            Assert.Equal(idCliente, Assert.Single(await n.Dispositivos.ListarAsync()).ClienteId);
        }
        finally
        {
            await n.DisposeAsync();
        }
    }

    [Fact]
    public async Task LoQueEscribeOtraPc_BajaSinEsperarLaVuelta()
    {
        // Completed by the repository's CambiosRecibidos event; TrySetResult lets later firings
        // pass without throwing.
        var recibidos = new TaskCompletionSource();
        f.Clientes.CambiosRecibidos += (_, _) => recibidos.TrySetResult();
        var syncId = Guid.NewGuid().ToString();

        // Written straight to the REST endpoint with the owner's token, the way another PC of the
        // same business would, without going through Core.
        await f.PedirAsync(HttpMethod.Post, "/rest/v1/clientes", new JsonObject
        {
            ["nombre"] = "Desde Otra PC", ["sync_id"] = syncId, ["empresa_id"] = await f.Auth.ObtenerEmpresaIdActualAsync(),
            ["deleted_at"] = null, ["updated_at"] = DateTime.UtcNow.ToString("o")
        });

        // El vigilante sondea cada pocos segundos; la vuelta del motor es de un minuto.
        await recibidos.Task.WaitAsync(TimeSpan.FromSeconds(15));
        // A positive Id in the local base means the row came down from the server.
        Assert.True(ClienteRepository.Sync.PorClave(f.Motor.Base, syncId)?.Id > 0);
    }

    [Fact]
    public async Task ContrasenaEquivocada_TraeElMotivoDelServidor_YNoTocaLaSesion()
    {
        var uid = f.Auth.CurrentUid;
        // A wrong password surfaces as GotrueException, not as a network failure.
        var ex = await Assert.ThrowsAsync<GotrueException>(() => f.Auth.SignInWithEmailAsync(ServidorEnProceso.Correo, "otra-clave"));

        // The server's status and reason travel in the exception, and EsErrorDeRed does not take
        // it for a connection problem. The current uid stays as it was.
        Assert.Equal(400, ex.StatusCode);
        Assert.Contains("invalid_credentials", ex.Content);
        Assert.False(MonitorConexion.EsErrorDeRed(ex));
        Assert.Equal(uid, f.Auth.CurrentUid);
    }

    [Fact]
    public async Task FilaQueNoPuedeSubir_QuedaConSuMotivo_YNoDetieneLaCola()
    {
        // Un historial cuya orden ya no existe en esta PC nunca tendrá a qué apuntar.
        var huerfano = await f.Historial.RegistrarAsync(-987654, null, "RECIBIDO");
        try
        {
            // This client still uploads and receives a server id even though an unsendable entry
            // sits ahead of it in the queue.
            var cliente = await f.Clientes.CrearAsync(new Cliente { Nombre = "Sigue Subiendo" });

            Assert.True(cliente.Id > 0);
            // Only the orphan history entry stays queued, and it keeps its reason in Error.
            var entrada = Assert.Single(f.Motor.Base.Cola());
            Assert.Equal((EstadoHistorialRepository.Tabla, huerfano.SyncId), (entrada.Tabla, entrada.Clave));
            Assert.Equal("Espera a que se suba su registro de dispositivos.", entrada.Error);
            Assert.Equal(1, f.Motor.ConError);
        }
        finally
        {
            // «Ignorar error» del indicador de sincronización.
            f.Motor.Base.QuitarDeCola(EstadoHistorialRepository.Tabla, huerfano.SyncId!);
        }
    }

    [Fact]
    public void BorrarLoQueSeEstaSubiendo_ElBorradoSigueEnLaCola()
    {
        // A standalone local base under a unique name, with no engine or server involved.
        using var db = new BaseLocal();
        db.Abrir("borrado-" + Guid.NewGuid().ToString("N"));
        // Saved with local id -7; the returned version identifies this write when the upload
        // answer comes back.
        var version = db.GuardarLocal(ClienteRepository.Tabla, "c1", -7, "{}");

        // La alta ya va camino del servidor cuando se borra; su respuesta llega después.
        db.BorrarLocal(ClienteRepository.Tabla, "c1");
        // The answer for the earlier version brings server id 70. The row takes that id but stays
        // deleted, and its deletion remains queued for upload.
        db.MarcarSubida(ClienteRepository.Tabla, "c1", version, 70, "{}", json => json);

        var fila = Assert.Single(db.ListarConBorradas(ClienteRepository.Tabla));
        Assert.True(fila.Borrado);
        Assert.Equal(70, fila.Id);
        Assert.Equal("c1", Assert.Single(db.Cola()).Clave);
    }

    [Fact]
    public async Task FotoDeLaOrden_SubeYSeVuelveABajar_YLaQueNoExisteNoSeGuarda()
    {
        // A small payload that is compared byte for byte after the round trip.
        var bytes = new byte[] { 0x52, 0x49, 0x46, 0x46, 1, 2, 3, 4 };
        var foto = await f.Fotos.SubirAsync(1, bytes);
        var cache = await f.Fotos.ObtenerArchivoLocalAsync(foto);
        // Removing the cached copy forces the next call to download the file from the server
        // again.
        File.Delete(cache!);

        Assert.Equal(bytes, await File.ReadAllBytesAsync((await f.Fotos.ObtenerArchivoLocalAsync(foto))!));
        Assert.Equal(foto.FotoPath, (await f.FilaAsync("fotos_dispositivo", "sync_id=eq." + foto.SyncId))["foto_path"]!.GetValue<string>());

        var perdida = new FotoDispositivo { FotoPath = "no-existe/" + Guid.NewGuid() + ".webp" };
        // A path the server does not have returns null and leaves no file in the cache folder used
        // above.
        Assert.Null(await f.Fotos.ObtenerArchivoLocalAsync(perdida));
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(cache!)!, Path.GetFileName(perdida.FotoPath))));
    }
}
