namespace NorveDor.Core.Utils;

/// <summary>
/// Orden topológico de tablas según sus llaves foráneas: cada tabla va después de las que referencia.
/// Los ciclos no bloquean: las tablas que quedan se añaden al final en su orden original.
/// </summary>
public static class DependencySorter
{
    /// <param name="tablas">Tablas en su orden original.</param>
    /// <param name="dependencias">Pares (dependiente, referida).</param>
    public static IReadOnlyList<string> Sort(IEnumerable<string> tablas, IEnumerable<(string Dependiente, string Referida)> dependencias)
    {
        var lista = tablas.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var conocidas = new HashSet<string>(lista, StringComparer.OrdinalIgnoreCase);
        var pendientes = lista.ToDictionary(t => t, _ => new HashSet<string>(StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);
        foreach (var (dependiente, referida) in dependencias)
        {
            if (conocidas.Contains(dependiente) && conocidas.Contains(referida) &&
                !string.Equals(dependiente, referida, StringComparison.OrdinalIgnoreCase))
                pendientes[dependiente].Add(referida);
        }

        var resultado = new List<string>(lista.Count);
        var colocadas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        bool avanzo;
        do
        {
            avanzo = false;
            foreach (var tabla in lista)
            {
                if (!colocadas.Contains(tabla) && pendientes[tabla].All(colocadas.Contains))
                {
                    resultado.Add(tabla);
                    colocadas.Add(tabla);
                    avanzo = true;
                }
            }
        } while (avanzo);

        resultado.AddRange(lista.Where(t => !colocadas.Contains(t)));
        return resultado;
    }
}
