/*
 * Hooks the three global exception sources when the application starts and unhooks them on exit.
 * Every failure is logged through DiagnosticLogService. Exceptions from the WPF dispatcher also
 * show the user the log path and close the app with exit code -1. Unobserved task exceptions are
 * marked observed after logging, and app-domain exceptions are only logged.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using RENTATRO.Recovery.App.Services;

namespace RENTATRO.Recovery.App
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            // Handlers are attached before base.OnStartup runs, so exceptions raised while the
            // Startup event is handled are logged too.
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

            DiagnosticLogService.Info("WELNETIX BIOS Recovery iniciado.");

            base.OnStartup(e);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            DiagnosticLogService.Info($"WELNETIX BIOS Recovery finalizado. ExitCode={e.ApplicationExitCode}.");

            // Handlers are removed in reverse order of attachment; the AppDomain and TaskScheduler
            // events are static and would otherwise keep referring to them.
            TaskScheduler.UnobservedTaskException -= OnUnobservedTaskException;
            DispatcherUnhandledException -= OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException -= OnUnhandledException;

            base.OnExit(e);
        }

        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject may not be an Exception, in which case the cast yields null and only
            // the message is passed.
            DiagnosticLogService.Error(
                "Excepción no controlada del dominio de aplicación.",
                e.ExceptionObject as Exception);
        }

        private static void OnUnobservedTaskException(
            object? sender,
            UnobservedTaskExceptionEventArgs e)
        {
            DiagnosticLogService.Error(
                "Excepción no observada de una tarea.",
                e.Exception);

            // Marking the exception observed stops the runtime from escalating it any further.
            e.SetObserved();
        }

        private void OnDispatcherUnhandledException(
            object sender,
            DispatcherUnhandledExceptionEventArgs e)
        {
            DiagnosticLogService.Error(
                "Excepción no controlada de la interfaz WPF.",
                e.Exception);

            MessageBox.Show(
                "WELNETIX BIOS Recovery encontró un error inesperado.\n\n" +
                "Se guardó información técnica en:\n" +
                DiagnosticLogService.CurrentLogPath + "\n\n" +
                "La aplicación se cerrará de forma segura.",
                "WELNETIX BIOS Recovery",
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            // Marking it handled keeps WPF from tearing the process down itself; Shutdown(-1) then
            // exits cleanly, and OnExit logs ExitCode=-1.
            e.Handled = true;

            Current.Shutdown(-1);
        }
    }
}
