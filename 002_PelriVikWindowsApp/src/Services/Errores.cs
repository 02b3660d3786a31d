namespace PelriVik.Windows.App.Services;

public static class Errores
{
    /// "La base de datos rechazó la operación: permiso_denegado:crear_clientes" → "Tu rol no tiene permiso para agregar clientes."
    public static string Amigable(Exception ex)
    {
        var msg = ex.Message ?? string.Empty;
        // Ordinal search. Only the first occurrence of the marker is used.
        var i = msg.IndexOf("permiso_denegado:", StringComparison.Ordinal);
        if (i >= 0)
        {
            var rest = msg[(i + "permiso_denegado:".Length)..];
            // The key stops at the first character that is not a letter or underscore, so text
            // after it (such as a period or space) is dropped.
            var key = new string(rest.TakeWhile(c => char.IsLetter(c) || c == '_').ToArray());
            return $"Tu rol no tiene permiso para {Sesion.Accion(key)}.";
        }
        // Messages without the marker pass through unchanged.
        return msg;
    }
}
