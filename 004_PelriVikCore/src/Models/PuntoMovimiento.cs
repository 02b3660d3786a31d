/*
 * Records one change to a client's loyalty points: Puntos is the signed change and Saldo the
 * balance after it. The JsonIgnore properties only build display text from those columns. Each new
 * instance gets a fresh SyncId and a UTC timestamp in round-trip format, which Detalle later
 * parses and shows in local time.
 */
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace PelriVik.Core.Models;

[Table("puntos_movimientos")]
public class PuntoMovimiento : BaseModel
{
    [PrimaryKey("id", false)]
    public long? Id { get; set; }
    [Column("empresa_id")] public string? EmpresaId { get; set; }
    [Column("clienteid")] public long ClienteId { get; set; }
    [Column("sync_id")] public string SyncId { get; set; } = Guid.NewGuid().ToString();
    /// <summary>
    /// New movements default to a manual adjustment until Tipo is set.
    /// </summary>
    [Column("tipo")] public string Tipo { get; set; } = Ajuste;
    /// <summary>Número de venta o folio de reparación que originó el movimiento.</summary>
    [Column("referencia")] public string Referencia { get; set; } = string.Empty;
    [Column("puntos")] public double Puntos { get; set; }
    [Column("saldo")] public double Saldo { get; set; }
    [Column("nota")] public string Nota { get; set; } = string.Empty;
    [Column("fecha")] public string Fecha { get; set; } = DateTime.UtcNow.ToString("o");
    [Column("usuario_id")] public string? UsuarioId { get; set; }

    // Tipos definidos por la app
    public const string Venta = "VENTA";
    public const string Reparacion = "REPARACION";
    public const string CanjeVenta = "CANJE_VENTA";
    public const string CanjeReparacion = "CANJE_REPARACION";
    public const string Ajuste = "AJUSTE";
    public const string Reversion = "REVERSION";

    /// <summary>
    /// JsonIgnore keeps these computed values out of the serialized row sent to the table.
    /// </summary>
    [JsonIgnore]
    public string TipoTexto => Tipo switch
    {
        Venta => "Compra en Tienda",
        Reparacion => "Reparación entregada",
        CanjeVenta => "Canje en compra",
        CanjeReparacion => "Canje en reparación",
        Reversion => "Reversión",
        _ => "Ajuste manual"
    };

    [JsonIgnore]
    public string PuntosTexto => (Puntos > 0 ? "+" : string.Empty) + Puntos.ToString("N0");

    [JsonIgnore]
    public bool EsPositivo => Puntos >= 0;

    [JsonIgnore]
    public string Detalle
    {
        get
        {
            // An unparseable Fecha yields an empty string, which the filter below then drops.
            var fecha = DateTime.TryParse(Fecha, null,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var d)
                ? d.ToLocalTime().ToString("dd/MM/yy HH:mm")
                : string.Empty;
            // Empty parts are skipped: with no Nota and Referencia "V-12" the text is "05/03/24
            // 14:30 · V-12".
            return string.Join(" · ", new[] { fecha, Referencia, Nota }.Where(s => !string.IsNullOrWhiteSpace(s)));
        }
    }

    [JsonIgnore]
    public string SaldoTexto => $"Saldo: {Saldo:N0}";
}
