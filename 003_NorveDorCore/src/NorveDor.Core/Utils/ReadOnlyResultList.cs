using System.Collections.ObjectModel;

namespace NorveDor.Core.Utils;

/// <summary>Lista de solo lectura que devuelven las consultas de metadatos.</summary>
public sealed class ReadOnlyResultList<T>(IList<T> elementos) : ReadOnlyCollection<T>(elementos);
