/*
 * Loads the WebView2 Core and Wpf assemblies at run time and builds the WPF WebView2 control
 * through reflection, with no compile-time reference to their types. It first reuses assemblies
 * already in the AppDomain, then searches a list of candidate folders. TryCreateControl must run
 * first: it creates the control, gives it a per-user data folder and hooks its events by name. A
 * navigation or script requested before CoreWebView2 is ready is held in pendingHtmlPath or
 * pendingScripts. It is replayed on Loaded or NavigationCompleted. The page talks back through
 * custom-scheme navigations and web messages, both raised as MessageReceived strings, while other
 * navigations and new windows are blocked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;

namespace SheetBatch.UI
{
    /// <summary>
    /// WebView2 assembly'lerini sadece bu eklenti yüklüyken çözer.
    /// Böylece Revit ilk başlarken Core/Wpf assembly'leri ana AppDomain'e kilitlenmez.
    /// </summary>
    public sealed class WebView2Bridge : IDisposable
    {
        /// <summary>
        /// These fields are shared by all instances, so once both assemblies are found later
        /// bridges skip the search, and the resolver below hands out these same objects.
        /// </summary>
        private static Assembly coreAssembly;
        private static Assembly wpfAssembly;
        /// <summary>
        /// This keeps the AssemblyResolve handler from being added to the AppDomain more than once,
        /// however many bridges are created.
        /// </summary>
        private static bool handlersRegistered;

        /// <summary>
        /// This is null until TryCreateControl succeeds and again after Dispose, and most members
        /// return early while it is null.
        /// </summary>
        private FrameworkElement control;
        /// <summary>
        /// This holds the CoreWebView2 taken from the control after a successful initialization,
        /// typed as object because its type is only known through reflection.
        /// </summary>
        private object coreWebView2;
        /// <summary>
        /// This is the last path given to NavigateToHtmlFile; it is replayed on Loaded and also
        /// defines the only page OnNavigationStarting lets through.
        /// </summary>
        private string pendingHtmlPath;
        /// <summary>
        /// These scripts were requested before the core was ready; OnNavigationCompleted runs them
        /// in the order they were added.
        /// </summary>
        private readonly List<string> pendingScripts = new List<string>();
        private bool initialized;
        private bool disposed;

        /// <summary>
        /// This loads the native WebView2Loader.dll from the folder where the managed DLLs were
        /// found, before those assemblies are loaded.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibrary(string lpFileName);

        public FrameworkElement Control => control;
        /// <summary>
        /// The same test lets NavigateToHtmlFile and ExecuteScript choose between calling the core
        /// directly and deferring.
        /// </summary>
        public bool IsReady => initialized && coreWebView2 != null;

        /// <summary>HTML sayfasından gelen mesajları iletir.</summary>
        public event Action<string> MessageReceived;

        /// <summary>WebView2 başlatılamazsa fallback'e geçmek için gerekçe verir.</summary>
        public event Action<string> InitializationFailed;

        /// <summary>CoreWebView2 hazır olduğunda tetiklenir.</summary>
        public event Action Initialized;

        /// <summary>
        /// On any failure this returns false with a reason instead of throwing, so the caller can
        /// fall back to another view.
        /// </summary>
        public bool TryCreateControl(out string failureReason)
        {
            failureReason = string.Empty;

            try
            {
                if (!EnsureAssembliesLoaded(out failureReason))
                    return false;

                // The true argument makes GetType throw if the type is missing, and the outer
                // catch turns that into failureReason.
                Type controlType = wpfAssembly.GetType("Microsoft.Web.WebView2.Wpf.WebView2", true);
                Type creationPropertiesType = wpfAssembly.GetType(
                    "Microsoft.Web.WebView2.Wpf.CoreWebView2CreationProperties",
                    true);

                FrameworkElement element = (FrameworkElement)Activator.CreateInstance(controlType);
                object creationProperties = Activator.CreateInstance(creationPropertiesType);

                // The temp folder is used when LocalApplicationData is unavailable, and the folder
                // is created up front so WebView2 can write its profile there.
                string userData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (string.IsNullOrWhiteSpace(userData))
                    userData = System.IO.Path.GetTempPath();

                string userDataFolder = System.IO.Path.Combine(
                    userData,
                    "Contoso",
                    "Zalvovio",
                    "WebView2_UserData");

                System.IO.Directory.CreateDirectory(userDataFolder);

                // The null-conditional calls skip any property the loaded assembly does not have,
                // instead of failing creation.
                creationPropertiesType.GetProperty("UserDataFolder")
                    ?.SetValue(creationProperties, userDataFolder);
                controlType.GetProperty("CreationProperties")
                    ?.SetValue(element, creationProperties);

                // The background color only affects looks, so any reflection error here is ignored
                // and creation continues.
                try
                {
                    PropertyInfo backgroundProperty = controlType.GetProperty("DefaultBackgroundColor");
                    if (backgroundProperty != null)
                    {
                        MethodInfo fromArgb = backgroundProperty.PropertyType.GetMethod(
                            "FromArgb",
                            new[] { typeof(int), typeof(int), typeof(int), typeof(int) });

                        if (fromArgb != null)
                        {
                            object backgroundColor = fromArgb.Invoke(null, new object[] { 255, 244, 246, 250 });
                            backgroundProperty.SetValue(element, backgroundColor);
                        }
                    }
                }
                catch { }

                // Handlers are bound by name because the event argument types exist only in the
                // assembly loaded at run time.
                AttachEvent(element, "CoreWebView2InitializationCompleted", nameof(OnCoreWebView2InitializationCompleted));
                AttachEvent(element, "WebMessageReceived", nameof(OnWebMessageReceived));
                AttachEvent(element, "NavigationStarting", nameof(OnNavigationStarting));

                // The pending page is applied on Loaded, so NavigateToHtmlFile may be called
                // before the control is shown.
                element.Loaded += OnControlLoaded;
                control = element;
                return true;
            }
            catch (Exception ex)
            {
                // Reflection wraps errors in TargetInvocationException, so the inner message is
                // preferred when there is one.
                failureReason = ex.InnerException?.Message ?? ex.Message;
                return false;
            }
        }

        /// <summary>
        /// The path is stored even without a control so a later Loaded can use it; a relative path
        /// makes the Uri constructor throw, which is reported through InitializationFailed.
        /// </summary>
        public void NavigateToHtmlFile(string htmlFilePath)
        {
            pendingHtmlPath = htmlFilePath;
            if (control == null)
                return;

            try
            {
                var uri = new Uri(htmlFilePath, UriKind.Absolute);

                // When the core is ready, Navigate gets the URI string directly; otherwise the
                // control's Source property is set instead.
                if (initialized && coreWebView2 != null)
                {
                    MethodInfo navigateMethod = coreWebView2.GetType().GetMethod(
                        "Navigate",
                        new[] { typeof(string) });

                    if (navigateMethod != null)
                    {
                        navigateMethod.Invoke(coreWebView2, new object[] { uri.AbsoluteUri });
                        return;
                    }
                }

                control.GetType().GetProperty("Source")?.SetValue(control, uri);
            }
            catch (Exception ex)
            {
                InitializationFailed?.Invoke(ex.InnerException?.Message ?? ex.Message);
            }
        }

        /// <summary>
        /// Blank scripts are dropped, and scripts sent before the core is ready are queued. Errors
        /// from a real run are swallowed, so callers get neither a result nor a failure signal.
        /// </summary>
        public void ExecuteScript(string js)
        {
            if (disposed || string.IsNullOrWhiteSpace(js))
                return;

            if (!initialized || coreWebView2 == null)
            {
                pendingScripts.Add(js);
                return;
            }

            try
            {
                MethodInfo executeMethod = coreWebView2.GetType().GetMethod(
                    "ExecuteScriptAsync",
                    new[] { typeof(string) });

                // The task returned by ExecuteScriptAsync is not awaited, so the script's result
                // is discarded.
                executeMethod?.Invoke(coreWebView2, new object[] { js });
            }
            catch { }
        }

        private void OnControlLoaded(object sender, RoutedEventArgs e)
        {
            if (control == null)
                return;

            // The handler unsubscribes itself, so the pending page is applied on the first Loaded
            // only.
            control.Loaded -= OnControlLoaded;
            try
            {
                if (!string.IsNullOrWhiteSpace(pendingHtmlPath))
                {
                    control.GetType().GetProperty("Source")
                        ?.SetValue(control, new Uri(pendingHtmlPath, UriKind.Absolute));
                }
            }
            catch (Exception ex)
            {
                InitializationFailed?.Invoke(ex.InnerException?.Message ?? ex.Message);
            }
        }

        private void OnCoreWebView2InitializationCompleted(object sender, object args)
        {
            if (disposed || control == null || args == null)
                return;

            try
            {
                // A missing IsSuccess property counts as failure, and a null value reads as false.
                PropertyInfo successProperty = args.GetType().GetProperty("IsSuccess");
                if (successProperty == null || !((bool)(successProperty.GetValue(args) ?? false)))
                {
                    Exception initException = args.GetType()
                        .GetProperty("InitializationException")
                        ?.GetValue(args) as Exception;

                    InitializationFailed?.Invoke(initException?.Message ?? "WebView2 çalışma ortamı başlatılamadı.");
                    return;
                }

                // Once the core object is taken here, later calls can skip the Source property and
                // use its methods directly.
                coreWebView2 = control.GetType().GetProperty("CoreWebView2")?.GetValue(control);
                if (coreWebView2 == null)
                {
                    InitializationFailed?.Invoke("CoreWebView2 nesnesi alınamadı.");
                    return;
                }

                // Web messages are enabled so OnWebMessageReceived receives page messages, and
                // context menus, dev tools and script dialogs are switched off.
                object settings = coreWebView2.GetType().GetProperty("Settings")?.GetValue(coreWebView2);
                if (settings != null)
                {
                    Type settingsType = settings.GetType();
                    settingsType.GetProperty("IsWebMessageEnabled")?.SetValue(settings, true);
                    settingsType.GetProperty("AreDefaultContextMenusEnabled")?.SetValue(settings, false);
                    settingsType.GetProperty("AreDevToolsEnabled")?.SetValue(settings, false);
                    settingsType.GetProperty("AreDefaultScriptDialogsEnabled")?.SetValue(settings, false);
                }

                // These handlers are attached before initialized is set, so the next
                // NavigationCompleted can flush the queued scripts.
                AttachEvent(coreWebView2, "NewWindowRequested", nameof(OnNewWindowRequested));
                AttachEvent(coreWebView2, "NavigationCompleted", nameof(OnNavigationCompleted));

                // Only this line sets initialized, after every earlier step succeeded; any
                // exception above leaves the bridge not ready and raises InitializationFailed.
                initialized = true;
                Initialized?.Invoke();
            }
            catch (Exception ex)
            {
                InitializationFailed?.Invoke(ex.InnerException?.Message ?? ex.Message);
            }
        }

        private void OnNavigationCompleted(object sender, object args)
        {
            // The queue is flushed after every completed navigation, not only the first.
            if (disposed || !initialized || coreWebView2 == null)
                return;

            if (pendingScripts.Count > 0)
            {
                // Copying and clearing first keeps the list from changing while it is enumerated.
                // Since initialized is true here, ExecuteScript runs each script directly rather
                // than queuing it again.
                string[] scripts = pendingScripts.ToArray();
                pendingScripts.Clear();
                foreach (string script in scripts)
                    ExecuteScript(script);
            }
        }

        /// <summary>
        /// HTML tarafından atılan revit:// ve parametrically:// şemalarını tarayıcı navigasyonunu
        /// iptal ederek MessageReceived olayına iletir; yerel sayfa dışındaki gezinmeleri engeller.
        /// </summary>
        private void OnNavigationStarting(object sender, object args)
        {
            if (args == null)
                return;

            try
            {
                string uri = args.GetType().GetProperty("Uri")?.GetValue(args)?.ToString() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(uri))
                    return;

                if (uri.StartsWith("revit://", StringComparison.OrdinalIgnoreCase) ||
                    uri.StartsWith("parametrically://", StringComparison.OrdinalIgnoreCase))
                {
                    args.GetType().GetProperty("Cancel")?.SetValue(args, true);
                    MessageReceived?.Invoke(uri);
                    return;
                }

                // With no page set, every other navigation passes. Otherwise only the local page,
                // ignoring query and fragment, and data: or about: URIs are allowed.
                if (pendingHtmlPath != null)
                {
                    string localPage = new Uri(pendingHtmlPath, UriKind.Absolute).AbsoluteUri
                        .Split('#')[0].Split('?')[0];
                    string target = uri.Split('#')[0].Split('?')[0];

                    bool isSamePage = target.Equals(localPage, StringComparison.OrdinalIgnoreCase);
                    bool isAllowedInline = target.StartsWith("data:", StringComparison.OrdinalIgnoreCase)
                                         || target.StartsWith("about:", StringComparison.OrdinalIgnoreCase);

                    if (!isSamePage && !isAllowedInline)
                        args.GetType().GetProperty("Cancel")?.SetValue(args, true);
                }
            }
            catch { }
        }

        private void OnNewWindowRequested(object sender, object args)
        {
            if (args == null)
                return;

            try
            {
                // Marking the request handled stops WebView2 from opening its own window, and the
                // requested URI is not opened anywhere else.
                args.GetType().GetProperty("Handled")?.SetValue(args, true);
            }
            catch { }
        }

        private void OnWebMessageReceived(object sender, object args)
        {
            if (disposed || args == null)
                return;

            try
            {
                string message = string.Empty;
                // TryGetWebMessageAsString is tried first and raw JSON is used only when that
                // gives nothing or throws for a message that is not a string, so string messages
                // reach listeners without JSON quotes.
                MethodInfo stringMethod = args.GetType().GetMethod("TryGetWebMessageAsString", Type.EmptyTypes);
                if (stringMethod != null)
                    try { message = stringMethod.Invoke(args, null)?.ToString() ?? string.Empty; }
                    catch (TargetInvocationException) { }

                // A blank string result also falls back to JSON, so a message made only of spaces
                // still arrives, in its quoted JSON form.
                if (string.IsNullOrWhiteSpace(message))
                    message = args.GetType().GetProperty("WebMessageAsJson")?.GetValue(args)?.ToString() ?? string.Empty;

                if (!string.IsNullOrWhiteSpace(message))
                    MessageReceived?.Invoke(message);
            }
            catch { }
        }

        /// <summary>
        /// This binds a private instance handler of this class to an event found by name on target.
        /// With throwOnBindFailure false, a signature mismatch yields null, so a missing event,
        /// missing method or mismatch is skipped silently. The object-typed handler parameters let
        /// one signature bind to the runtime's generic handler types.
        /// </summary>
        private void AttachEvent(object target, string eventName, string methodName)
        {
            EventInfo eventInfo = target.GetType().GetEvent(eventName);
            if (eventInfo?.EventHandlerType == null)
                return;

            MethodInfo method = typeof(WebView2Bridge).GetMethod(
                methodName,
                BindingFlags.Instance | BindingFlags.NonPublic);

            if (method == null)
                return;

            Delegate handler = Delegate.CreateDelegate(eventInfo.EventHandlerType, this, method, false);
            if (handler != null)
                eventInfo.AddEventHandler(target, handler);
        }

        /// <summary>
        /// The search stops at the first step that yields both assemblies: cached statics, then
        /// assemblies already loaded in the AppDomain, then candidate folders.
        /// </summary>
        private static bool EnsureAssembliesLoaded(out string reason)
        {
            reason = string.Empty;

            if (coreAssembly != null && wpfAssembly != null)
                return true;

            if (!handlersRegistered)
            {
                handlersRegistered = true;
                // Later requests for either assembly get the cached instance, and while that field
                // is still null the handler returns null for it.
                AppDomain.CurrentDomain.AssemblyResolve += (_, e) =>
                {
                    if (e.Name.StartsWith("Microsoft.Web.WebView2.Core", StringComparison.OrdinalIgnoreCase))
                        return coreAssembly;
                    if (e.Name.StartsWith("Microsoft.Web.WebView2.Wpf", StringComparison.OrdinalIgnoreCase))
                        return wpfAssembly;
                    return null;
                };
            }

            // Copies already loaded in the process are reused, so no file is loaded when both are
            // found here.
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                string name = assembly.GetName().Name ?? string.Empty;
                if (name.Equals("Microsoft.Web.WebView2.Core", StringComparison.OrdinalIgnoreCase))
                    coreAssembly = assembly;
                else if (name.Equals("Microsoft.Web.WebView2.Wpf", StringComparison.OrdinalIgnoreCase))
                    wpfAssembly = assembly;
            }

            if (coreAssembly != null && wpfAssembly != null)
                return true;

            // Folder order sets priority: the process folder, the AppDomain base, a per-user
            // folder under ApplicationData, then the host install folders from newest year to
            // oldest.
            var candidateDirectories = new List<string>();

            try
            {
                // Reading MainModule can throw, and the catch then leaves this folder out.
                string currentProcessDirectory = System.IO.Path.GetDirectoryName(
                    System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName);

                if (!string.IsNullOrWhiteSpace(currentProcessDirectory))
                    candidateDirectories.Add(currentProcessDirectory);
            }
            catch { }

            candidateDirectories.Add(AppDomain.CurrentDomain.BaseDirectory);

            string applicationData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            if (!string.IsNullOrWhiteSpace(applicationData))
                candidateDirectories.Add(System.IO.Path.Combine(applicationData, "pyRevit-Master", "bin", "netcore"));

            foreach (string revitYear in new[] { "2027", "2026", "2025", "2024", "2023" })
                candidateDirectories.Add($@"C:\Program Files\Autodesk\Revit {revitYear}");

            candidateDirectories.Add(@"C:\Program Files\Autodesk\FormIt\DynamoSandbox");

            // Distinct drops repeats, such as when the process folder equals the base directory,
            // and keeps each folder at its first position.
            foreach (string directory in candidateDirectories.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (!System.IO.Directory.Exists(directory))
                    continue;

                string coreDll = System.IO.Path.Combine(directory, "Microsoft.Web.WebView2.Core.dll");
                string wpfDll = System.IO.Path.Combine(directory, "Microsoft.Web.WebView2.Wpf.dll");
                // A folder is tried only when both managed DLLs exist in it.
                if (!System.IO.File.Exists(coreDll) || !System.IO.File.Exists(wpfDll))
                    continue;

                try
                {
                    string loader = System.IO.Path.Combine(directory, "WebView2Loader.dll");
                    string runtimeLoader = System.IO.Path.Combine(
                        directory,
                        "runtimes",
                        "win-x64",
                        "native",
                        "WebView2Loader.dll");

                    // The return value of LoadLibrary is not checked, so a native load failure
                    // does not stop the managed loads below.
                    if (System.IO.File.Exists(loader))
                        LoadLibrary(loader);
                    else if (System.IO.File.Exists(runtimeLoader))
                        LoadLibrary(runtimeLoader);

                    // Each assembly is kept once loaded, so if the Wpf load throws, Core from this
                    // folder stays cached and a later folder supplies only Wpf.
                    if (coreAssembly == null)
                        coreAssembly = Assembly.LoadFrom(coreDll);

                    if (wpfAssembly == null)
                        wpfAssembly = Assembly.LoadFrom(wpfDll);

                    if (coreAssembly != null && wpfAssembly != null)
                        return true;
                }
                catch
                {
                    continue;
                }
            }

            reason = "Microsoft.Web.WebView2 bileşenleri bulunamadı; klasik WPF görünümü kullanılıyor.";
            return false;
        }

        public void Dispose()
        {
            // Repeated calls do nothing. disposed also makes ExecuteScript, the initialization
            // handler and the message handler ignore later calls, while the static assemblies and
            // the resolver stay for other instances.
            if (disposed)
                return;

            disposed = true;

            try
            {
                (control as IDisposable)?.Dispose();
            }
            catch { }

            control = null;
            coreWebView2 = null;
        }
    }
}
