using System;

namespace PelriVik.Diagnostico.Proveedores;

/// <summary>
/// Qué pruebas se corren y con qué tanto rigor.
/// </summary>
public sealed record OpcionesDiagnostico(
    bool Comunicacion = true,
    bool Transferencia = true,
    bool Estabilidad = true,
    TimeSpan? DuracionEstabilidad = null,
    int IntentosComunicacion = 10,
    int BytesTransferencia = 4 * 1024 * 1024
);
