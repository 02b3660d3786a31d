using CommunityToolkit.Mvvm.ComponentModel;
using PelriVik.Core.Models;
using PelriVik.Windows.App.Helpers;

namespace PelriVik.Windows.App.ViewModels;

/// <summary>Item de tarjeta de acceso: datos + estado UI (mostrar/ocultar, cargando, seleccionada).</summary>
public sealed partial class PasswordCardItem : ObservableObject
{
    public PasswordCardItem(PasswordCard card) => Card = card;

    /// <summary>
    /// Replacing Card raises no notification; call NotificarServicioCambiado afterwards so Servicio
    /// is re-read.
    /// </summary>
    public PasswordCard Card { get; set; }

    /// <summary>Servicio detectado por categoría guardada (o inferida al leer).</summary>
    public ServicioCuentaInfo Servicio => ServicioCuentaInfo.For(Card.Servicio);

    [ObservableProperty] private string? _contrasenaRevelada;
    [ObservableProperty] private bool _mostrandoContrasena;
    [ObservableProperty] private bool _cargandoContrasena;
    [ObservableProperty] private bool _seleccionada;

    /// <summary>Texto a mostrar en la tarjeta: la contraseña real al revelar, o 8 puntos.</summary>
    public string ContrasenaMostrada => MostrandoContrasena ? (ContrasenaRevelada ?? "") : "••••••••";

    /// <summary>Notifica que el servicio cambió (al aplicar una corrección o marca).</summary>
    public void NotificarServicioCambiado() => OnPropertyChanged(nameof(Servicio));

    /// <summary>
    /// ContrasenaMostrada is computed, so the toolkit raises no change for it; without this call
    /// the card keeps showing the old text after the password is loaded.
    /// </summary>
    partial void OnContrasenaReveladaChanged(string? value) => OnPropertyChanged(nameof(ContrasenaMostrada));

    /// <summary>
    /// Same reason: toggling visibility must refresh the displayed text, or the dots stay up after
    /// revealing.
    /// </summary>
    partial void OnMostrandoContrasenaChanged(bool value) => OnPropertyChanged(nameof(ContrasenaMostrada));
}
