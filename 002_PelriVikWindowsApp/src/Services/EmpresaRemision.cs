namespace PelriVik.Windows.App.Services;

/// <summary>Datos de la empresa para la remisión.</summary>
public sealed record EmpresaRemision(
    string Nombre, string? RazonSocial, string? Rfc, string? Direccion, string? Telefono, string? Correo, byte[]? LogoPng);
