/*
 * Reads the command lines of running blender.exe processes through WMI and splits a command line
 * into arguments using shell32's Windows parsing rules. Off Windows the reader returns an empty
 * map and the splitter returns the input as one token.
 */
using System.Runtime.InteropServices;

namespace BlendDock.Infrastructure.Processes;

internal static class WindowsCommandLineReader
{
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint CommandLineToArgvW(
        string commandLine,
        out int argumentCount);

    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint memory);

    /// <summary>
    /// Returns an empty map when the scripting locator is not registered or a COM or access error
    /// occurs. Processes with a blank or unreadable command line are left out.
    /// </summary>
    public static IReadOnlyDictionary<int, string> ReadBlenderCommandLines()
    {
        if (!OperatingSystem.IsWindows())
        {
            return new Dictionary<int, string>();
        }

        var commandLines = new Dictionary<int, string>();
        dynamic? locatorObject = null;
        dynamic? services = null;
        dynamic? results = null;
        try
        {
            var locatorType = Type.GetTypeFromProgID("WbemScripting.SWbemLocator");
            if (locatorType is null)
            {
                return commandLines;
            }

            locatorObject = Activator.CreateInstance(locatorType);
            services = locatorObject!.ConnectServer(".", "root\\cimv2");
            results = services!.ExecQuery(
                "SELECT ProcessId, CommandLine FROM Win32_Process WHERE Name = 'blender.exe'");
            foreach (var item in results)
            {
                dynamic process = item;
                var commandLine = (string?)process.CommandLine;
                if (!string.IsNullOrWhiteSpace(commandLine))
                {
                    // WMI returns the id as an unsigned value, so it is unboxed to uint before
                    // narrowing to int.
                    commandLines[(int)(uint)process.ProcessId] = commandLine;
                }

                // Each enumerated item is released at once rather than left to the garbage
                // collector.
                Marshal.FinalReleaseComObject(item);
            }

            Marshal.FinalReleaseComObject(locatorObject);
        }
        catch (Exception exception) when (
            exception is COMException or UnauthorizedAccessException)
        {
        }
        finally
        {
            // Releases the query results and the service connection whether or not the query
            // succeeded.
            if (results is not null && Marshal.IsComObject(results))
            {
                Marshal.FinalReleaseComObject(results);
            }

            if (services is not null && Marshal.IsComObject(services))
            {
                Marshal.FinalReleaseComObject(services);
            }
        }

        return commandLines;
    }

    /// <summary>
    /// Off Windows the whole line is one token, so FindAsync's Skip(1) sees no arguments.
    /// </summary>
    public static IReadOnlyList<string> Split(string commandLine)
    {
        if (!OperatingSystem.IsWindows())
        {
            return [commandLine];
        }

        // Returns a single block holding the pointer array and the strings, and sets count to the
        // number of arguments.
        var pointer = CommandLineToArgvW(commandLine, out var count);
        if (pointer == nint.Zero)
        {
            // A null pointer means parsing failed, so no tokens are returned.
            return [];
        }

        try
        {
            var values = new string[count];
            for (var index = 0; index < count; index++)
            {
                // Each entry is a pointer stored at offset index times the pointer size.
                values[index] = Marshal.PtrToStringUni(
                    Marshal.ReadIntPtr(pointer, index * nint.Size)) ?? string.Empty;
            }
            return values;
        }
        finally
        {
            // The strings have already been copied into managed memory, so the block can be freed
            // with LocalFree.
            LocalFree(pointer);
        }
    }
}
