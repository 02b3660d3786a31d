using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace PelriVik.Core.Models
{
    /// <summary>
    /// Maps to the "accesorios" table. Stock is left out of updates, so a saved edit never changes
    /// stored stock.
    /// </summary>
    [Table("accesorios")]
    public class Accesorio : BaseModel
    {
        /// <summary>
        /// The second argument false keeps the id out of insert payloads, so the database assigns
        /// it. Null means the row has not been inserted yet.
        /// </summary>
        [PrimaryKey("id", false)]
        public long? Id { get; set; }

        [Column("nombre")]              public string Nombre { get; set; } = "";
        [Column("marca")]               public string Marca { get; set; } = "";
        [Column("modelocompatible")]    public string ModeloCompatible { get; set; } = "";
        [Column("categoria")]           public string Categoria { get; set; } = "OTROS";
        [Column("preciocosto")]         public double PrecioCosto { get; set; }
        [Column("precioventa")]         public double PrecioVenta { get; set; }
        /// <summary>
        /// ignoreOnUpdate keeps this value out of update payloads. Changing Stock and saving an
        /// edit does not alter stored stock. It is still sent on insert.
        /// </summary>
        [Column("stock", ignoreOnUpdate: true)]
        public int Stock { get; set; }
        /// <summary>
        /// A new accessory starts with a minimum of 1 unless it is set otherwise.
        /// </summary>
        [Column("stockminimo")]         public int StockMinimo { get; set; } = 1;

        [Column("proveedor")] public string Proveedor { get; set; } = "";
        [Column("color")]     public string Color { get; set; } = "";
        [Column("variante")]  public string Variante { get; set; } = "";
        [Column("codigobarras")] public string CodigoBarras { get; set; } = "";
        [Column("descripcion")] public string Descripcion { get; set; } = "";
        [Column("fotouri")]     public string? FotoUri { get; set; }
        [Column("fotopath")]    public string? FotoPath { get; set; }
        [Column("activo")] public bool Activo { get; set; } = true;
        [Column("publicado_en_tienda")]  public bool PublicadoEnTienda { get; set; }
        [Column("tiene_variantes")]      public bool TieneVariantes { get; set; }
        [Column("codigopelrivik")]        public string? CodigoPelrivik { get; set; }
        [Column("fechageneracioncodigo")] public string? FechaGeneracionCodigo { get; set; }

        /// <summary>
        /// Stored as text, separate from created_at below. The two columns are set independently.
        /// </summary>
        [Column("fechacreacion")] public string FechaCreacion { get; set; } = "";
        [Column("sync_id")]    public string? SyncId { get; set; }
        [Column("deleted_at")] public string? DeletedAt { get; set; }
        [Column("empresa_id")] public string? EmpresaId { get; set; }
        [Column("usuario_id")] public string? UsuarioId { get; set; }
        [Column("created_at")] public string? CreatedAt { get; set; }
        [Column("updated_at")] public string? UpdatedAt { get; set; }
    }

    // -----------------------------------------------------------------
    // Galería de fotos extra del accesorio.
    // -----------------------------------------------------------------
    [Table("accesorio_imagenes")]
    public class AccesorioImagen : BaseModel
    {
        /// <summary>
        /// The database assigns the id on insert, because the false flag keeps it out of the
        /// payload.
        /// </summary>
        [PrimaryKey("id", false)]
        public long? Id { get; set; }

        /// <summary>
        /// Each new instance gets a fresh GUID. Rows read back from the database replace it with
        /// the stored value.
        /// </summary>
        [Column("sync_id")]       public string SyncId { get; set; } = Guid.NewGuid().ToString();
        [Column("accesorio_id")]  public long AccesorioId { get; set; }
        [Column("empresa_id")]    public string? EmpresaId { get; set; }
        [Column("storage_path")]  public string StoragePath { get; set; } = "";
        [Column("orden")]         public int Orden { get; set; }
        /// <summary>
        /// Si vale NULL esta foto pertenece al accesorio matriz
        /// (accesorios.id == AccesorioId). Si tiene valor, es una foto específica
        /// de la variante con ese id (accesorio_variantes.id).
        /// </summary>
        [Column("variante_id")]   public long? VarianteId { get; set; }
        /// <summary>
        /// Defaults to the creation moment in round-trip UTC text, for example
        /// "2024-05-01T12:00:00.0000000Z".
        /// </summary>
        [Column("created_at")]    public string CreatedAt { get; set; } = DateTime.UtcNow.ToString("o");
    }

    // -----------------------------------------------------------------
    // Variantes tipo color (Verde Pacífico, Azul Profundo...) o tipo
    // modelo (Tungsteno 40mm/44mm...) de un accesorio.
    // -----------------------------------------------------------------
    [Table("accesorio_variantes")]
    public class AccesorioVariante : BaseModel
    {
        /// <summary>
        /// The database generates the id. Photos link to a variant through it, via
        /// AccesorioImagen.VarianteId.
        /// </summary>
        [PrimaryKey("id", false)]
        public long? Id { get; set; }

        [Column("sync_id")]         public string? SyncId { get; set; }
        [Column("accesorio_id")]    public long AccesorioId { get; set; }
        [Column("empresa_id")]      public string? EmpresaId { get; set; }
        [Column("color")]           public string? Color { get; set; }       // "Verde Pacífico"
        [Column("modelo")]          public string? Modelo { get; set; }      // "Tungsteno 40mm 2023"

        /// <summary>
        /// Nullable, unlike the parent's prices, so a variant can leave its price unset.
        /// </summary>
        [Column("precio_venta")]    public double? PrecioVenta { get; set; }
        [Column("precio_costo")]    public double? PrecioCosto { get; set; }
        /// <summary>
        /// Stock is not written on update, the same as on the parent accessory.
        /// </summary>
        [Column("stock", ignoreOnUpdate: true)]
        public int Stock { get; set; }
        [Column("stock_minimo")]    public int StockMinimo { get; set; }
        [Column("codigo_barras")]   public string? CodigoBarras { get; set; }

        [Column("activo")]              public bool Activo { get; set; } = true;
        /// <summary>
        /// Por defecto una variante recién creada sale publicada en tienda.
        /// </summary>
        [Column("publicado_en_tienda")] public bool PublicadoEnTienda { get; set; } = true;
        /// <summary>
        /// Ordering value for the variant. It defaults to 0, so new variants tie until this is set.
        /// </summary>
        [Column("orden")]               public int Orden { get; set; }
        /// <summary>
        /// Indica que la variante comparte la misma imagen que el accesorio padre.
        /// </summary>
        [Column("misma_imagen_padre")]  public bool MismaImagenQuePadre { get; set; } = true;

        [Column("created_at")]          public string? CreatedAt { get; set; }
        [Column("updated_at")]          public string? UpdatedAt { get; set; }

        /// <summary>
        /// Etiqueta corta para el picker del POS y la tienda.
        /// Combina los campos no-null así funciona igual en variantes por color
        /// ("Verde Pacífico") y por modelo ("Tungsteno 40mm 2023").
        /// </summary>
        [JsonIgnore]
        public string Etiqueta => string.Join(" ",
            new[] { Color, Modelo }.Where(s => !string.IsNullOrWhiteSpace(s)));
    }
}
