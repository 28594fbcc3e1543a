/*
 * Stand-in for the MAUI platform host (the Windows/Android app shell), which does not exist for
 * plain net10.0. It does only the platform's part: it puts working Essentials implementations
 * behind the static calls that throw here (Preferences kept in a JSON file so settings survive a
 * restart; DeviceInfo, AppInfo, DeviceDisplay, Connectivity, FileSystem, Browser, FilePicker and
 * Share log or record what they are asked), runs a main thread with a dispatcher, builds
 * MauiProgram.CreateMauiApp(), creates the App's window and starts it the way the platform does,
 * shows each page that Shell navigation reaches and the items of its items views (HostItems, which
 * also taps a view the way a user's tap does), answers a page's alerts by printing them and
 * recording them in HostAlerts (the first button is pressed only for an answer queued in
 * HostAlerts.Answers), and runs until the app quits
 * (App.QuitAll, or Ctrl+C, which stops the app's worker hosts).
 * BRINEREX_DATA names the data folder (default: ~/.local/share/BrineRex).
 */
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Runtime.CompilerServices;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;
using BrineRex;
using BrineRex.Host;

var dataDir = Environment.GetEnvironmentVariable("BRINEREX_DATA") is { Length: > 0 } d
    ? d : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrineRex");
Directory.CreateDirectory(dataDir);

var loop = new MainLoop();
SetEssential(typeof(Preferences), new FilePreferences(Path.Combine(dataDir, "preferences.json")));
SetEssential(typeof(DeviceInfo), new HostDeviceInfo());
SetEssential(typeof(AppInfo), new HostAppInfo());
SetEssential(typeof(DeviceDisplay), new HostDeviceDisplay());
SetEssential(typeof(Connectivity), new HostConnectivity());
SetEssential(typeof(FileSystem), new HostFileSystem(dataDir));
SetEssential(typeof(Browser), new HostBrowser());
SetEssential(typeof(FilePicker), new HostFilePicker());
SetEssential(typeof(Share), new HostShare());
typeof(MainThread).GetMethod("SetCustomImplementation", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!
    .Invoke(null, [(Func<bool>)(() => loop.IsMainThread), (Action<Action>)(a => loop.Post(_ => a(), null))]);
DispatcherProvider.SetCurrent(new HostDispatcherProvider(loop));
DependencyService.RegisterSingleton<IFontNamedSizeService>(new HostFontSizes());

loop.Post(_ =>
{
    var mauiApp = MauiProgram.CreateMauiApp();
    var application = mauiApp.Services.GetRequiredService<IApplication>();
    // The platform gives the application and the window handlers; here they only carry the
    // services (pages are built from them) and the quit request.
    var context = new MauiContext(new HostServices(mauiApp.Services));
    ((Application)application).Handler = new HostHandler(loop, context);
    var window = application.CreateWindow(new ActivationState(context));
    ((Window)window).Handler = new HostHandler(loop, context);
    // The platform's window handler subscribes the window to its pages' alerts and gives each page
    // that enters the window a handler, so that its alerts are shown; each items view that enters
    // it shows its items.
    var alerts = typeof(Window).GetProperty("AlertManager", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(window)!;
    alerts.GetType().GetMethod("Subscribe")!.Invoke(alerts, null);
    ((Window)window).DescendantAdded += (_, e) =>
    {
        if (e.Element is Page page) page.Handler ??= new HostHandler(loop, context);
        if (e.Element is ItemsView items) HostItems.Show(items);
    };
    window.Created();
    window.Activated();
    // The platform then shows the shell's first page, which raises its Appearing and Loaded.
    var shell = (Shell)((Window)window).Page!;
    ShowPage(CurrentContent(shell));
    // After each Shell navigation the platform shows the page it reached.
    shell.Navigated += (_, _) => ShowPage(CurrentContent(shell));
    Console.WriteLine("host: window created, app started");
}, null);
loop.Run();
Console.WriteLine("host: app quit");

static Page CurrentContent(Shell shell) => ((IShellContentController)shell.CurrentItem.CurrentItem.CurrentItem).GetOrCreateContent();

static void ShowPage(Page page)
{
    ((IPageController)page).SendAppearing();
    typeof(VisualElement).GetMethod("SendLoaded", BindingFlags.Instance | BindingFlags.NonPublic, Type.EmptyTypes)!.Invoke(page, null);
}

static void SetEssential(Type type, object implementation)
{
    var setter = type.GetMethods(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
        .First(m => m.Name is "SetCurrent" or "SetDefault");
    setter.Invoke(null, [implementation]);
}

namespace BrineRex.Host
{
    /// <summary>The platform's UI thread: a queue of callbacks run on the thread that calls Run.</summary>
    public sealed class MainLoop : SynchronizationContext
    {
        private readonly BlockingCollection<(SendOrPostCallback, object?)> _queue = new();
        private int _threadId;

        public bool IsMainThread => Environment.CurrentManagedThreadId == _threadId;

        public override void Post(SendOrPostCallback d, object? state) => _queue.Add((d, state));

        public override void Send(SendOrPostCallback d, object? state)
        {
            if (IsMainThread) { d(state); return; }
            using var done = new ManualResetEventSlim();
            Post(s => { try { d(s); } finally { done.Set(); } }, state);
            done.Wait();
        }

        public void Stop() => _queue.CompleteAdding();

        public void Run()
        {
            _threadId = Environment.CurrentManagedThreadId;
            SetSynchronizationContext(this);
            foreach (var (callback, state) in _queue.GetConsumingEnumerable())
            {
                try { callback(state); }
                catch (Exception ex) { Console.Error.WriteLine($"host: unhandled on main thread: {ex}"); }
            }
        }
    }

    public sealed class HostDispatcherProvider(MainLoop loop) : IDispatcherProvider
    {
        private readonly HostDispatcher _dispatcher = new(loop);
        public IDispatcher? GetForCurrentThread() => _dispatcher;
    }

    public sealed class HostDispatcher(MainLoop loop) : IDispatcher
    {
        public bool IsDispatchRequired => !loop.IsMainThread;
        public bool Dispatch(Action action) { loop.Post(_ => action(), null); return true; }
        public bool DispatchDelayed(TimeSpan delay, Action action)
        {
            _ = Task.Delay(delay).ContinueWith(_ => Dispatch(action));
            return true;
        }
        public IDispatcherTimer CreateTimer() => new HostDispatcherTimer(this);
    }

    public sealed class HostDispatcherTimer(HostDispatcher dispatcher) : IDispatcherTimer
    {
        private Timer? _timer;
        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => _timer is not null;
        public event EventHandler? Tick;

        public void Start()
        {
            Stop();
            _timer = new Timer(_ => dispatcher.Dispatch(() =>
            {
                if (!IsRepeating) Stop();
                Tick?.Invoke(this, EventArgs.Empty);
            }), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }

    /// <summary>The platform's items view handler: builds a view for each item from the item
    /// template, again whenever the items change; and the platform's tap on a view.</summary>
    public static class HostItems
    {
        private static readonly ConditionalWeakTable<ItemsView, object> Shown = new();

        public static void Show(ItemsView view)
        {
            if (!Shown.TryAdd(view, view)) return;
            List<Element> built = [];
            INotifyCollectionChanged? source = null;
            void Build()
            {
                foreach (var element in built) view.RemoveLogicalChild(element);
                built = view.ItemTemplate is null ? [] : (view.ItemsSource?.Cast<object>() ?? []).Select(item =>
                {
                    var content = (Element)view.ItemTemplate.CreateContent();
                    content.BindingContext = item;
                    return content;
                }).ToList();
                foreach (var element in built) view.AddLogicalChild(element);
            }
            void Changed(object? sender, NotifyCollectionChangedEventArgs e) => Build();
            void Watch()
            {
                if (source is not null) source.CollectionChanged -= Changed;
                source = view.ItemsSource as INotifyCollectionChanged;
                if (source is not null) source.CollectionChanged += Changed;
                Build();
            }
            view.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(ItemsView.ItemsSource)) Watch(); };
            Watch();
        }

        public static void Tap(View view)
        {
            foreach (var tap in view.GestureRecognizers.OfType<TapGestureRecognizer>())
                typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(tap, [view, null]);
        }
    }

    /// <summary>The platform's named font sizes ("Small" and the like).</summary>
    public sealed class HostFontSizes : IFontNamedSizeService
    {
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) =>
            size switch { NamedSize.Micro => 10, NamedSize.Small => 12, NamedSize.Large => 22, _ => 14 };
    }

    /// <summary>What the pages' alerts said, as "title: message", in order; and the user's next
    /// answers (true presses the first button).</summary>
    public static class HostAlerts
    {
        public static readonly ConcurrentQueue<string> Shown = new();
        public static readonly ConcurrentQueue<bool> Answers = new();
    }

    /// <summary>The app's services, plus the alert that the platform shows (looked up by its key).</summary>
    public sealed class HostServices(IServiceProvider services) : IKeyedServiceProvider
    {
        private static readonly Func<Page, AlertArguments, Task<bool>> Alert = (_, alert) =>
        {
            HostAlerts.Shown.Enqueue($"{alert.Title}: {alert.Message}");
            Console.WriteLine($"host: alert {alert.Title}: {alert.Message} [{alert.Cancel}]");
            return Task.FromResult(HostAlerts.Answers.TryDequeue(out var answer) && answer);
        };

        public object? GetService(Type serviceType) => services.GetService(serviceType);

        public object? GetKeyedService(Type serviceType, object? serviceKey) =>
            serviceKey is "Microsoft.Maui.Controls.DisplayAlert" ? Alert : services.GetKeyedService(serviceType, serviceKey);

        public object GetRequiredKeyedService(Type serviceType, object? serviceKey) =>
            GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"no service {serviceType} for {serviceKey}");
    }

    /// <summary>The handler that the platform gives the application, the window and each shown page;
    /// there is no platform view to lay out. Application.Quit sends it Terminate, which ends the main
    /// loop.</summary>
    public sealed class HostHandler(MainLoop loop, IMauiContext context) : IViewHandler
    {
        public object? PlatformView => null;
        public object? ContainerView => null;
        public bool HasContainer { get; set; }
        public IElement? VirtualView { get; private set; }
        IView? IViewHandler.VirtualView => VirtualView as IView;
        public IMauiContext? MauiContext { get; private set; } = context;
        public void SetMauiContext(IMauiContext mauiContext) => MauiContext = mauiContext;
        public void SetVirtualView(IElement view) => VirtualView = view;
        public void UpdateValue(string property) { }
        public void DisconnectHandler() { }
        public Size GetDesiredSize(double widthConstraint, double heightConstraint) => Size.Zero;
        public void PlatformArrange(Rect frame) { }

        public void Invoke(string command, object? args = null)
        {
            if (command == "Terminate")
                loop.Stop();
        }
    }
}
