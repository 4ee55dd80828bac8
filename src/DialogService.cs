using System.Windows;

namespace ZENTATIX;

/// <summary>
/// Messages to the user, owned by the window so they stay on top of it.
/// </summary>
internal sealed class DialogService
{
    private readonly Window _owner;

    public DialogService(Window owner)
    {
        _owner = owner;
    }

    public void ShowError(string message)
    {
        MessageBox.Show(_owner, message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
    }
}
