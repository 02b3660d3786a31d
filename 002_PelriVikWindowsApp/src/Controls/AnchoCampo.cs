namespace PelriVik.Windows.App.Controls;

/// <summary>Ancho horizontal de un campo en la grilla del formulario, relativo a una columna.</summary>
public enum AnchoCampo
{
    /// <summary>Una columna (la mayoría de los campos).</summary>
    Normal,
    /// <summary>Dos columnas (descripciones largas).</summary>
    Doble,
    /// <summary>Todo el ancho útil (Observaciones, tablas internas).</summary>
    Completo
}
