// Stand-in del cliente de Supabase para C# (ningún registro lo sirve aquí): habla por HTTP con el servidor LC (003).
// Aquí van los atributos que ligan cada modelo con su tabla y sus columnas.
using Newtonsoft.Json;

namespace Supabase.Postgrest.Attributes;

[AttributeUsage(AttributeTargets.Class)]
public sealed class TableAttribute(string name) : Attribute
{
    public string Name { get; } = name;
}

/// <summary>Solo las propiedades con este atributo (o PrimaryKey) viajan al servidor.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class ColumnAttribute(string columnName, NullValueHandling nullValueHandling = NullValueHandling.Include,
    bool ignoreOnUpdate = false) : Attribute
{
    public string ColumnName { get; } = columnName;

    /// <summary>Con Ignore, un valor nulo no se manda.</summary>
    public NullValueHandling NullValueHandling { get; set; } = nullValueHandling;

    /// <summary>La columna no va en Update(modelo).</summary>
    public bool IgnoreOnUpdate { get; } = ignoreOnUpdate;
}

[AttributeUsage(AttributeTargets.Property)]
public sealed class PrimaryKeyAttribute(string columnName, bool shouldInsert = false) : Attribute
{
    public string ColumnName { get; } = columnName;

    /// <summary>Sin esto la llave la pone el servidor y no se manda al insertar.</summary>
    public bool ShouldInsert { get; } = shouldInsert;
}
