// Stand-in for the host's WPF foundation assembly (SDM.UI.Foundation.*): the members that
// Plugin.Platform.Point calls. WPF compiles here but does not run.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Prism.Dialogs;

namespace SDM.UI.Foundation
{
    /// <summary>The host's base for themed views.</summary>
    public class ThemedUserControl : UserControl
    {
        protected static T? FindVisualParent<T>(DependencyObject? child) where T : DependencyObject
        {
            while (child is not null and not T)
                child = VisualTreeHelper.GetParent(child);
            return child as T;
        }
    }
}

namespace SDM.UI.Foundation.Mvvm
{
    public abstract class ObservableObject : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
    }

    /// <summary>A command whose CanExecuteChanged follows WPF's CommandManager requery.</summary>
    public sealed class RelayCommand : ICommand
    {
        private readonly Action _execute;
        private readonly Func<bool>? _canExecute;

        public RelayCommand(Action execute, Func<bool>? canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler? CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

        public void Execute(object? parameter) => _execute();
    }
}

namespace SDM.UI.Foundation.Localization
{
    public sealed record Language(string CultureName);

    public static class Loc
    {
        /// <summary>The translation of key; this stand-in loads no translation table, so the fallback.</summary>
        public static string T(string key, string fallback) => fallback;
    }
}

namespace SDM.UI.Foundation.Dialogs
{
    /// <summary>Message, error and confirmation dialogs through the host's dialog service.</summary>
    public static class DialogServiceExtensions
    {
        public static Task<IDialogResult> ShowConfirmAsync(this IDialogService dialogs, string message, string title) =>
            Show(dialogs, "Confirm", message, title);

        public static Task ShowErrorAsync(this IDialogService dialogs, string message, string title) =>
            Show(dialogs, "Error", message, title);

        public static Task ShowMessageAsync(this IDialogService dialogs, string message, string title) =>
            Show(dialogs, "Message", message, title);

        private static Task<IDialogResult> Show(IDialogService dialogs, string name, string message, string title)
        {
            var completion = new TaskCompletionSource<IDialogResult>();
            dialogs.ShowDialog(name, new Dictionary<string, object> { ["message"] = message, ["title"] = title }, completion.SetResult);
            return completion.Task;
        }
    }
}
