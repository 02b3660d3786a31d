/*
 * Turns the sync engine's connection state and counters into three bound strings for a status
 * indicator: a short text, a state kind (ok, offline, sync or error) and a longer detail. The
 * constructor subscribes to the engine's change event, which queues each refresh on the UI
 * dispatcher, then refreshes once right away. A refresh picks one case in priority order: offline,
 * rejected changes, pending changes, fully synced.
 */
using System;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelriVik.Core.Offline;
using PelriVik.Windows.App.Services;

namespace PelriVik.Windows.App.ViewModels;

/// <summary>
/// Indicador del estado de sincronización. Suscrito a
/// EstadoCambiado del MotorSync; el handler se despacha al hilo UI
/// explícitamente.
/// </summary>
public sealed partial class EstadoSyncViewModel : ObservableObject
{
    private readonly MotorSync _motor;

    /// <summary>Este equipo es el servidor del negocio.</summary>
    private static bool EsServidor => ArranqueLC.ConexionActual?.EsServidor ?? false;

    private static string TextoOk => EsServidor ? "Servidor" : "Conectado";

    public EstadoSyncViewModel(MotorSync motor)
    {
        _motor = motor;
        // BeginInvoke only queues the refresh; when there is no current Application, the event is
        // ignored.
        _motor.EstadoCambiado += (_, _) =>
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(Actualizar));
        Actualizar();
    }

    /// <summary>
    /// This initial text is replaced by the refresh the constructor runs.
    /// </summary>
    [ObservableProperty] private string _texto = TextoOk;
    [ObservableProperty] private string _tipo = "ok"; // ok | offline | sync | error
    [ObservableProperty] private string _detalle = string.Empty;

    private void Actualizar()
    {
        // Singular only for exactly one: 1 gives "1 cambio", 3 gives "3 cambios".
        string Cambios(int n) => n == 1 ? "1 cambio" : $"{n} cambios";

        int pend = _motor.Pendientes;
        int err = _motor.ConError;

        // Offline is checked first, so rejected or pending counts never show while disconnected.
        if (!_motor.EnLinea)
        {
            Tipo = "offline";
            Texto = pend > 0 ? $"Sin servidor · {pend} pendiente{(pend == 1 ? "" : "s")}" : "Sin servidor";
            Detalle = "Sin conexión con el servidor del negocio. Lo que agregues o modifiques " +
                      "se guarda en esta PC y se sube solo al servidor en cuanto vuelva la " +
                      "conexión.\nNecesitan conexión con el servidor: Compras, Insumos, Usuarios, " +
                      "Auditoría y Chat.";
        }
        else if (err > 0)
        {
            Tipo = "error";
            Texto = Cambios(err) + " sin subir";
            string? motivo = null;
            // Shows the error of the first queue entry that has one; any failure reading the queue
            // is swallowed and the detail simply omits the reason.
            try { motivo = _motor.Base.Cola().FirstOrDefault(e => e.Error != null)?.Error; }
            catch { }
            Detalle = "El servidor rechazó estos cambios; se reintentan cada minuto." +
                      (motivo == null ? string.Empty : "\nMotivo: " + motivo) +
                      "\nClic para reintentar ahora.";
        }
        else if (pend > 0)
        {
            Tipo = "sync";
            Texto = _motor.Sincronizando ? "Subiendo " + Cambios(pend) + "…" : Cambios(pend) + " por subir";
            Detalle = "Clic para sincronizar ahora.";
        }
        else
        {
            Tipo = "ok";
            Texto = TextoOk;
            var con = ArranqueLC.ConexionActual;
            string rol = EsServidor
                ? "Este equipo es el servidor del negocio: guarda los datos y no necesita internet."
                : $"Conectado al servidor del negocio ({con?.Ip}:{con?.Puerto}).";
            // The time of the last sync is added only once a sync has completed.
            Detalle = rol + (_motor.UltimaSincronizacion is { } ult
                ? $"\nTodo sincronizado · última vez {ult:HH:mm}."
                : string.Empty) + "\nClic para sincronizar ahora.";
        }

        // Diagnóstico: último error de red, aun estando conectado.
        var ultErr = _motor.UltimoError;
        // Added after any case except offline.
        if (ultErr != null && _motor.EnLinea)
            Detalle = Detalle + "\nÚltimo error: " + ultErr;
    }

    /// <summary>
    /// The sync task is discarded, not awaited.
    /// </summary>
    [RelayCommand]
    private void SincronizarAhora() => _ = _motor.SincronizarAsync(false);
}
