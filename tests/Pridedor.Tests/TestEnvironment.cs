using System;
using System.IO;
using System.Runtime.CompilerServices;

// The tests share the program's credential and token files, so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Pridedor.Tests;

/// <summary>
/// Points the user folders the program uses (local application data, PUBLIC, the KSeF stand-in's
/// folder, the print spool) at a fresh temporary folder before any test runs.
/// </summary>
internal static class TestEnvironment
{
    public static string Root { get; } = Path.Combine(Path.GetTempPath(), "pridedor-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Path.Combine(Root, "data"));
        Directory.CreateDirectory(Path.Combine(Root, "public"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("PUBLIC", Path.Combine(Root, "public"));
        Environment.SetEnvironmentVariable("KSEF_STANDIN_DIR", Path.Combine(Root, "ksef"));
        Environment.SetEnvironmentVariable("PRIDEDOR_PRINT_SPOOL", Path.Combine(Root, "spool"));
    }
}
