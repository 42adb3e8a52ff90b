/*
 * The alert blocks inside MessageBox.Show and then returns a completed task; a ContentDialog shows
 * itself.
 */
using System.Windows;
using Wpf.Ui.Controls;

namespace Norrelio.Services;

public static class DialogService
{
    public static Task ShowAlertAsync(string title, string message)
    {
        System.Windows.MessageBox.Show(message, title);
        return Task.CompletedTask;
    }

    public static Task<ContentDialogResult> ShowCustomDialogAsync(ContentDialog dialog) => dialog.ShowAsync();
}
