/*
 * WPF application class that, on startup, routes three global exception sources to the logger,
 * logs the start with the assembly version, prunes old logs, stores the command-line arguments and
 * runs repair and localization setup before the base startup. UI-thread exceptions are logged,
 * shown to the user and marked handled so the app keeps running. AppDomain exceptions are only
 * logged. Unobserved task exceptions are logged and marked observed.
 */
using Microsoft.Win32;
using MapPhotoExplorer.Services;
using System;
using System.Windows;
using System.Reflection;

namespace MapPhotoExplorer
{
    /// <summary>
    /// アプリケーションのエントリ ポイントを提供します。
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Startup 時に渡されたコマンドライン引数を保持します。
        /// MainWindow でフォルダ引数やファイル引数を処理する際に利用します。
        /// </summary>
        public static string[] StartupPaths { get; private set; } = Array.Empty<string>();

        /// <summary>
        /// アプリケーション起動時の共通初期化処理です。
        /// 独自の Main は定義せず、Application.StartupUri から MainWindow を表示します。
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            // The handlers are attached first, so failures in the later startup steps are logged
            // as well.
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += OnAppDomainUnhandledException;
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

            AppLogger.Info($"Application starting (v{System.Reflection.Assembly.GetExecutingAssembly().GetName().Version})");
            AppLogger.CleanupOldLogs(30);

            // The ?? fallback keeps StartupPaths non-null, so its readers can iterate it without a
            // null check.
            StartupPaths = e.Args ?? Array.Empty<string>();
            SendToHelper.RepairIfNeeded();
            LocalizationHelper.Initialize(null);
            base.OnStartup(e);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            AppLogger.Info($"Application exiting (code={e.ApplicationExitCode})");
            base.OnExit(e);
        }

        private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            AppLogger.Error("Unhandled UI exception", e.Exception);
            // Showing the dialog is wrapped so that a failure while building or displaying it
            // cannot skip the Handled assignment below.
            try
            {
                var message = LocalizationHelper.JpEn(
                    $"予期しないエラーが発生しました。\n\n{e.Exception.Message}\n\n処理を継続しますが、動作が不安定な場合はアプリを再起動してください。",
                    $"An unexpected error occurred.\n\n{e.Exception.Message}\n\nThe application will try to continue, but please restart it if it becomes unstable.");
                var title = LocalizationHelper.JpEn("エラー", "Error");
                MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch
            {
            }
            // Marking the exception handled keeps the dispatcher from ending the application.
            e.Handled = true;
        }

        private void OnAppDomainUnhandledException(object sender, System.UnhandledExceptionEventArgs e)
        {
            // The exception object is not guaranteed to be an Exception; in that case `as` passes
            // null to the logger.
            AppLogger.Error("Unhandled AppDomain exception", e.ExceptionObject as Exception);
        }

        private void OnUnobservedTaskException(object? sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
        {
            AppLogger.Error("Unobserved task exception", e.Exception);
            // Marking the exception observed keeps it from being rethrown under an
            // unobserved-task-exception escalation policy.
            e.SetObserved();
        }
    }
}
