using System.Runtime.CompilerServices;
using LightVoice.Services;

// Settings and Log are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LightVoice.Tests;

internal static class TestSetup
{
    public const string Profile = "tests";

    /// <summary>Every test works in its own profile folder, never in the user's own settings.</summary>
    [ModuleInitializer]
    internal static void UseTestProfile() => Settings.UseProfile(Profile);
}
