namespace Capturix.Common.Storage;

/// <summary>
/// Un destino posible para las capturas. <see cref="Warning"/> explica por qué la nube no
/// sincronizará (la app no tiene sesión iniciada); null si no hay nada que advertir.
/// </summary>
public sealed record StorageTarget(string Kind, string DisplayName, string Folder, bool IsAvailable, string? Warning);
