// Stand-in for Capturix.Editor.exe, a separate program: it prints the path it was started with,
// then listens on EditorPipe's pipe and prints each path it receives.
using System.IO.Pipes;
using Capturix.Common.Ipc;

foreach (var arg in args) Console.WriteLine($"editor: abrir {arg}");
while (true)
{
    using var pipe = new NamedPipeServerStream(EditorPipe.PipeName, PipeDirection.In);
    pipe.WaitForConnection();
    using var reader = new StreamReader(pipe);
    Console.WriteLine($"editor: recibido {reader.ReadLine()}");
}
