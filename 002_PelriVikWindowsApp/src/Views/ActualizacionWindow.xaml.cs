/*
 * Shows a modal update dialog. The constructor fills in the current version, the new version and
 * the release notes from Actualizador. Actualizar_Click installs through
 * Actualizador.InstalarAsync and reports progress as it goes. The _instalando flag makes the
 * Closing handler cancel any close while an install is running. Only a thrown exception clears
 * that flag, which also re-enables both buttons and shows the message in CajaError.
 */
using System;
using System.Windows;
using PelriVik.Windows.App.Services;
using Velopack;

namespace PelriVik.Windows.App.Views;

/// <summary>Modal de actualización: versiones, novedades y avance de la instalación.</summary>
public partial class ActualizacionWindow : Window
{
    private readonly UpdateInfo _info;
    private bool _instalando;

    private ActualizacionWindow(UpdateInfo info)
    {
        InitializeComponent();
        _info = info;
        Versiones.Text = $"Tienes la {Actualizador.VersionActual} · nueva: {Actualizador.VersionNueva(info)}";
        Notas.Text = Actualizador.Novedades(info);
        // No se puede cerrar a la mitad de la descarga.
        Closing += (_, e) => e.Cancel = _instalando;
    }

    public static void Mostrar(Window? duena, UpdateInfo info)
    {
        var ventana = new ActualizacionWindow(info);
        // The owner is set only when it is visible; without one, the dialog centres on the screen.
        if (duena is { IsVisible: true }) ventana.Owner = duena;
        else ventana.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ventana.ShowDialog();
    }

    private void Despues_Click(object sender, RoutedEventArgs e) => Close();

    private async void Actualizar_Click(object sender, RoutedEventArgs e)
    {
        _instalando = true;
        BotonActualizar.IsEnabled = BotonDespues.IsEnabled = false;
        CajaError.Visibility = Visibility.Collapsed;
        PanelAvance.Visibility = Visibility.Visible;
        try
        {
            // Progress callbacks go through Dispatcher.BeginInvoke before touching Barra and
            // TextoAvance. At 100 the text changes from the download percentage to the installing
            // message.
            await Actualizador.InstalarAsync(_info, p => Dispatcher.BeginInvoke(() =>
            {
                Barra.Value = p;
                TextoAvance.Text = p < 100 ? $"Descargando… {p} %" : "Instalando y reiniciando…";
            }));
            // Velopack reinicia la app enseguida al instalar.
            TextoAvance.Text = "Reiniciando…";
        }
        catch (Exception ex)
        {
            // Clearing the flag first lets the user close the dialog or retry after a failure.
            _instalando = false;
            BotonActualizar.IsEnabled = BotonDespues.IsEnabled = true;
            PanelAvance.Visibility = Visibility.Collapsed;
            TextoError.Text = "No se pudo actualizar. Revisa tu conexión a internet e inténtalo de nuevo. (" + ex.Message + ")";
            CajaError.Visibility = Visibility.Visible;
        }
    }
}
