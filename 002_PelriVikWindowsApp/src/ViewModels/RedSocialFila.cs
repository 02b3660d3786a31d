using PelriVik.Core.Models;

namespace PelriVik.Windows.App.ViewModels;

/// <summary>Una red social del negocio con su nombre, su detalle y si se incluye su QR.</summary>
public sealed record RedSocialFila(RedSocialNegocio Red, string Nombre, string Detalle, bool IncluirQr);
