/*
 * Maps one cash-register movement stored in cash_movements, along with the fixed set of type codes
 * it may carry. Each of the nine codes is in exactly one of two groups, income or outgoing, so a
 * caller can classify a movement by looking up its Type in either set.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace PelriVik.Core.Models
{
    // -----------------------------------------------------------------
    // Catálogo cerrado de tipos de movimiento de caja.
    // -----------------------------------------------------------------
    public static class CashMovementTypes
    {
        public const string Sale               = "SALE";
        public const string Expense            = "EXPENSE";
        public const string Withdrawal         = "WITHDRAWAL";
        public const string Adjustment         = "ADJUSTMENT";
        public const string AportacionCapital  = "APORTACION_CAPITAL";
        public const string RetiroCapital      = "RETIRO_CAPITAL";
        public const string Anticipo           = "ANTICIPO";
        public const string TraspasoSalida     = "TRASPASO_SALIDA";
        public const string TraspasoEntrada    = "TRASPASO_ENTRADA";

        /// <summary>
        /// Adjustment and incoming transfers count as income here. Lookups use the default string
        /// comparer, so codes must match in case: "sale" is in neither set.
        /// </summary>
        public static readonly HashSet<string> Ingresos = new()
        {
            Sale, Adjustment, AportacionCapital, Anticipo, TraspasoEntrada
        };

        public static readonly HashSet<string> Gastos = new()
        {
            Expense, Withdrawal, RetiroCapital, TraspasoSalida
        };
    }

    [Table("cash_movements")]
    public class CashMovement : BaseModel
    {
        /// <summary>
        /// The false flag leaves the id out of inserts, so a new row is sent without it and the
        /// database assigns it.
        /// </summary>
        [PrimaryKey("id", false)]
        public long? Id { get; set; }

        [Column("empresa_id")]
        public string? EmpresaId { get; set; }

        [Column("sessionid")]
        public long SessionId { get; set; }

        /// <summary>
        /// A new movement defaults to a sale paid in CASH.
        /// </summary>
        [Column("type")]
        public string Type { get; set; } = CashMovementTypes.Sale;

        [Column("amount")]
        public double Amount { get; set; }

        [Column("paymentmethod")]
        public string PaymentMethod { get; set; } = "CASH";

        [Column("referenceid")]
        public long? ReferenceId { get; set; }

        [Column("nota")]
        public string? Nota { get; set; }

        [Column("createdat")]
        public string CreatedAt { get; set; } = "";

        [Column("sync_id")]
        public string? SyncId { get; set; }
    }
}
