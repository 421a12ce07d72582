using Avalonia;
using Avalonia.Headless;
using Avalonia.ReactiveUI;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(Cynero.Tests.TestAppBuilder))]
// The tests set the process's HOME, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Cynero.Tests
{
    public class TestAppBuilder
    {
        public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions())
            .UseReactiveUI();
    }
}
