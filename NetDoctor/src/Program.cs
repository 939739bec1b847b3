/*
 * Sets up the console and a Ctrl+C cancellation source, then passes the console streams,
 * interactivity flags, Windows engine factory and version string to NetDoctorApp.RunAsync. Any
 * exception escaping that call becomes a length-bounded, escaped stderr message and exit code 1.
 */
using System.Reflection;
using System.Text;
using NetDoctor.Cli;
using NetDoctor.Core;
using NetDoctor.Contracts;
using NetDoctor.Windows;

internal class Program
{
    private static async Task<int> Main(string[] args)
    {
        NativeLibraryPolicy.RestrictToSystem32();
        if (!Console.IsOutputRedirected && !Console.IsErrorRedirected)
        {
            Console.OutputEncoding = new UnicodeEncoding(bigEndian: false, byteOrderMark: false);
        }

        using var cancellation = new CancellationTokenSource();
        Console.CancelKeyPress += (_, eventArgs) =>
        {
            // The first Ctrl+C keeps the process alive so the run can unwind through the token. A
            // second press, once cancellation is already requested, leaves Cancel false and the
            // process terminates.
            eventArgs.Cancel = !cancellation.IsCancellationRequested;
            cancellation.Cancel();
        };

        try
        {
            return await NetDoctorApp.RunAsync(
                args,
                Console.Out,
                Console.Error,
                Console.In,
                Console.IsInputRedirected == false,
                Console.IsErrorRedirected == false,
                WindowsNetDoctorEngine.Create,
                GetVersion(),
                cancellation.Token);
        }
        catch (Exception exception)
        {
            await Console.Error.WriteLineAsync($"netdoctor: internal error: {exception.GetType().Name}: {DisplayText.Escape(exception.Message, 256)}");
            await Console.Error.WriteLineAsync("netdoctor: no network setting was changed.");
            return ExitCodes.InternalError;
        }
    }

    internal static string GetVersion()
    {
        string? informational = typeof(NetDoctorApp).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        // Drops build metadata after '+', so "1.2.3+abc" yields "1.2.3". Without the attribute the
        // result is "0.0.0".
        return informational?.Split('+')[0] ?? "0.0.0";
    }
}
