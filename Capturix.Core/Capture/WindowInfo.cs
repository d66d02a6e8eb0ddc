namespace Capturix.Core.Capture;

/// <summary>Ventana de nivel superior: título y límites en coordenadas de pantalla.</summary>
public sealed record WindowInfo(string Title, Rectangle Bounds);
