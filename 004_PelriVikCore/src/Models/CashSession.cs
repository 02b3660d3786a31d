/*
 * Holds one cash-register session from cash_sessions, with its opening data, nullable closing
 * totals and the counted difference. A new session starts with Status "OPEN", no ClosedAt and a
 * zero opening amount. The balance check reads only Diferencia.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace PelriVik.Core.Models
{
    [Table("cash_sessions")]
    public class CashSession : BaseModel
    {
        /// <summary>
        /// The false flag keeps the id out of inserts, so it comes from the database.
        /// </summary>
        [PrimaryKey("id", false)]
        public long? Id { get; set; }

        [Column("userid")]       public string UserId { get; set; } = "default";
        [Column("openedat")]     public string OpenedAt { get; set; } = "";
        [Column("closedat")]     public string? ClosedAt { get; set; }
        [Column("openingamount")] public double OpeningAmount { get; set; }
        /// <summary>
        /// The four totals and the expected, counted and difference amounts are nullable, so an
        /// open session can leave them unset instead of holding zeros.
        /// </summary>
        [Column("totalingresosefectivo")] public double? TotalIngresosEfectivo { get; set; }
        [Column("totalingresosnoefectivo")] public double? TotalIngresosNoEfectivo { get; set; }
        [Column("totalgastosefectivo")]  public double? TotalGastosEfectivo { get; set; }
        [Column("totalgastosnoefectivo")] public double? TotalGastosNoEfectivo { get; set; }
        [Column("efectivoesperado")]  public double? EfectivoEsperado { get; set; }
        [Column("efectivocontado")]   public double? EfectivoContado { get; set; }
        /// <summary>
        /// While Diferencia is null, EstaBalanceada is false. A value of -0.75 has an absolute
        /// value of 0.75 and passes, while 1.5 fails.
        /// </summary>
        [Column("diferencia")]        public double? Diferencia { get; set; }
        [Column("observaciones")]     public string Observaciones { get; set; } = "";
        [Column("status")]            public string Status { get; set; } = "OPEN";
        [Column("sync_id")]           public string? SyncId { get; set; }
        [Column("empresa_id")]        public string? EmpresaId { get; set; }
        [Column("created_at")]        public string? CreatedAt { get; set; }
        [Column("updated_at")]        public string? UpdatedAt { get; set; }

        /// <summary>True si la caja cuadró (tolerancia por redondeo ≤ $1).</summary>
        public bool EstaBalanceada => Diferencia.HasValue
            && Math.Abs(Diferencia.Value) <= 1.0;
    }
}
